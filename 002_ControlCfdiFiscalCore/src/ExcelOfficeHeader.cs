using System;
using System.Linq;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

public static class ExcelOfficeHeader
{
    /// <summary>Límite de oddHeader en caracteres.</summary>
    public const int MaxLength = 255;

    private static string Clip(string value, int max)
    {
        var text = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Over-long text keeps max-1 characters plus an ellipsis, so the result is never longer
        // than max. With max 80 and 100 characters, it keeps 79 plus "…".
        return text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>Un '&amp;' literal se escribe duplicado para que no se lea como código de sección.</summary>
    private static string Code(string value, int max) => Clip(value, max).Replace("&", "&&");

    public static string CenterSection(OfficeReportBrandInfo office, bool withContact = true)
    {
        string name = office.HasName ? "&B" + Code(office.Name, 80) + "&B" : "";
        string contact = withContact && office.ContactLine.Length > 0 ? Code(office.ContactLine, 110) : "";
        string center = name.Length > 0 && contact.Length > 0 ? name + "  ·  " + contact : name + contact;
        return center.Length == 0 ? "" : "&C" + center;
    }

    public static void Apply(XElement worksheet) => Apply(worksheet, OfficeReportBrand.Current());

    public static void Apply(XElement worksheet, OfficeReportBrandInfo? office)
    {
        // Only a spreadsheetml worksheet element is changed; other elements are left unchanged.
        if (office is null || !office.HasText || worksheet.Name != S + "worksheet") return;
        XElement? headerFooter = worksheet.Element(S + "headerFooter");
        XElement? odd = headerFooter?.Element(S + "oddHeader");
        string header = odd?.Value ?? "";
        if (HasCenterSection(header)) return; // ya centrado, p. ej. otra serialización previa
        // Si con contacto no cabe, se degrada a solo el nombre antes de tocar la hoja.
        var newHeader = header + CenterSection(office);
        if (newHeader.Length > MaxLength) newHeader = header + CenterSection(office, withContact: false);
        // Nothing is written when even the name alone exceeds 255 characters or the centre section
        // is empty.
        if (newHeader.Length > MaxLength || newHeader.Length == header.Length) return;

        // A new headerFooter goes before the first element that follows it in schema order, so the
        // worksheet keeps its required child order.
        if (headerFooter is null)
        {
            headerFooter = new XElement(S + "headerFooter");
            XElement? after = worksheet.Elements()
                .FirstOrDefault(e => e.Name.Namespace == S && AfterHeaderFooter.Contains(e.Name.LocalName));
            if (after is not null)
                after.AddBeforeSelf(headerFooter);
            else
                worksheet.Add(headerFooter);
        }
        if (odd is null)
            headerFooter.AddFirst(new XElement(S + "oddHeader", newHeader));
        else
            odd.Value = newHeader;
    }

    /// <summary>&amp;&amp; es el escape de un '&amp;' literal, no un centrado.</summary>
    private static bool HasCenterSection(string header)
    {
        // The scan stops one short of the end because every code is '&' plus one character.
        for (int i = 0; i < header.Length - 1; i++)
            if (header[i] == '&')
            {
                if (header[i + 1] == '&') { i++; continue; }
                if (header[i + 1] == 'C') return true;
            }
        return false;
    }

    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>Elementos que van después de headerFooter. Ausentes → se añade al final del worksheet.</summary>
    private static readonly System.Collections.Generic.HashSet<string> AfterHeaderFooter = new(StringComparer.Ordinal)
    {
        "rowBreaks", "colBreaks", "customProperties", "cellWatches", "ignoredErrors", "smartTags",
        "drawing", "legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls",
        "webPublishItems", "tableParts", "extLst"
    };
}
