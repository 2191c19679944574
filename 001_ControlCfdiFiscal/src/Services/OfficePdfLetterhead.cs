using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Encabezado de marca de despacho (logo + nombre + RFC) para los reportes gerenciales y
/// las vistas HTML. Vacío cuando el despacho no está configurado.
/// </summary>
internal static class OfficePdfLetterhead
{
    /// <summary>Alto máximo del logo en el encabezado.</summary>
    internal const double LogoHeightMm = 11;
    /// <summary>Ancho máximo del logo en una marca apaisada.</summary>
    internal const double LogoMaxWidthMm = 36;

    private static readonly Color Ink = new Color(16, 59, 82);

    /// <summary>
    /// Ancho destinado al logo en el encabezado de 11 mm (proporcional, con tope).
    /// </summary>
    internal static double LogoWidthMm(OfficeReportBrandInfo office)
        => office.HasLogo
            ? Math.Min(LogoHeightMm * office.LogoWidth / office.LogoHeight, LogoMaxWidthMm)
            : 0;

    /// <summary>
    /// Encabezado MigraDoc: logo + nombre + RFC a la izquierda y el nombre del programa a la
    /// derecha, con filete inferior. Sin despacho configurado usa el encabezado histórico.
    /// </summary>
    internal static void Header(Section section, OfficeReportBrandInfo? office, string? programText,
        double usableWidthMm)
    {
        // Without an office only the gray program line is added, and the page margins are left
        // unchanged. With no program text either, the header stays empty.
        if (office is null)
        {
            if (programText is null) return;
            var plain = section.Headers.Primary.AddParagraph(programText);
            plain.Format.Font.Size = 7;
            plain.Format.Font.Color = Colors.Gray;
            return;
        }

        // El encabezado baja hasta el filete sin invadir el contenido de la página.
        section.PageSetup.HeaderDistance = Unit.FromMillimeter(6);
        // The 22 mm top margin keeps body content below the 11 mm logo row and its bottom rule.
        section.PageSetup.TopMargin = Unit.FromMillimeter(22);

        double logoW = LogoWidthMm(office);
        // The program column takes 36% of the usable width, rounded to 0.1 mm. For example, 170 mm
        // gives 61.2 mm, and it is 0 when there is no program text.
        double programW = programText is null ? 0 : Math.Round(usableWidthMm * 0.36, 1);
        var table = section.Headers.Primary.AddTable();
        table.Rows.LeftIndent = Unit.Zero;
        table.TopPadding = Unit.Zero;
        table.BottomPadding = Unit.FromMillimeter(1.2);
        // The logo column is 3 mm wider than the logo to leave a gap before the text.
        if (logoW > 0) table.AddColumn(Unit.FromMillimeter(logoW + 3));
        // The text column gets whatever is left. A 4:1 logo gives 44 mm, capped to 36, so its
        // column is 39 mm; with 170 mm usable the text gets 170 - 39 - 61.2 = 69.8 mm.
        table.AddColumn(Unit.FromMillimeter(usableWidthMm - (logoW > 0 ? logoW + 3 : 0) - programW));
        if (programW > 0) table.AddColumn(Unit.FromMillimeter(programW));
        var row = table.AddRow();
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Borders.Bottom.Width = 0.6;
        row.Borders.Bottom.Color = new Color(212, 224, 230);

        int c = 0;
        if (logoW > 0)
        {
            // A logo file on disk is preferred; otherwise the PNG bytes are embedded through
            // MigraDoc's base64 image source.
            ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            var imageSource = office.LogoPath is { } p && File.Exists(p)
                ? ImageSource.FromFile(p)
                : ImageSource.FromBinary("logo-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(office.LogoPng!)) + ".png", () => office.LogoPng!);
            var image = row.Cells[c++].AddImage(imageSource);
            image.LockAspectRatio = true;
            // This recomputes the uncapped width. When the cap applied, the image width is fixed;
            // otherwise the height is fixed. The locked aspect ratio derives the other dimension.
            if (LogoHeightMm * office.LogoWidth / office.LogoHeight > LogoMaxWidthMm)
                image.Width = Unit.FromMillimeter(logoW);
            else
                image.Height = Unit.FromMillimeter(LogoHeightMm);
        }
        if (office.HasName)
        {
            var name = row.Cells[c].AddParagraph(office.Name!);
            name.Format.Font.Size = 10;
            name.Format.Font.Bold = true;
            name.Format.Font.Color = Ink;
            name.Format.SpaceAfter = 0;
        }
        // Without a name, the contact line takes the name's larger size and ink color.
        if (office.ContactLine.Length > 0)
        {
            var contact = row.Cells[c].AddParagraph(office.ContactLine);
            contact.Format.Font.Size = office.HasName ? 7.5 : 9;
            contact.Format.Font.Color = office.HasName ? Colors.Gray : Ink;
            contact.Format.SpaceBefore = office.HasName ? 1 : 0;
            contact.Format.SpaceAfter = 0;
        }
        // The index moves past the text cell even when it is empty, so the program text always
        // lands in the last column.
        c++;
        if (programW > 0)
        {
            var program = row.Cells[c].AddParagraph(programText!);
            program.Format.Font.Size = 7;
            program.Format.Font.Color = Colors.Gray;
            program.Format.Alignment = ParagraphAlignment.Right;
            program.Format.SpaceAfter = 0;
        }
    }

    /// <summary>
    /// Dibuja logo + nombre + RFC en un encabezado PdfSharp: logo a la izquierda y, a su derecha,
    /// nombre en negrita con el RFC debajo; sin nombre va todo el texto de identificación en una línea.
    /// </summary>
    internal static void Draw(XGraphics gfx, OfficeReportBrandInfo office, XImage? logo,
        double left, double top, double height, double maxWidth,
        XColor nameColor, XColor mutedColor, string family)
    {
        double x = left;
        if (logo is not null && office.HasLogo)
        {
            // The logo width follows its aspect ratio, capped at 3.4 times the height. The height
            // is then recomputed so a capped logo keeps its proportions and is centered
            // vertically.
            double logoW = Math.Min(height * office.LogoWidth / office.LogoHeight, 3.4 * height);
            double logoH = logoW * office.LogoHeight / office.LogoWidth;
            gfx.DrawImage(logo, x, top + (height - logoH) / 2, logoW, logoH);
            x += logoW + 8;
        }
        // The text always gets at least 40 points, even if the logo uses up the available width.
        double width = Math.Max(40, left + maxWidth - x);
        var nameFont = new XFont(family, 10, XFontStyleEx.Bold);
        var contactFont = new XFont(family, 7.5);
        string contact = office.ContactLine;
        if (!office.HasName)
        {
            if (contact.Length > 0)
                gfx.DrawString(Fit(gfx, contact, new XFont(family, 9), width), new XFont(family, 9), new XSolidBrush(nameColor),
                    new XPoint(x, top + height / 2 + 3));
            return;
        }
        // With a contact line, the name sits slightly above center so both lines fit. Alone, the
        // name is centered on its baseline.
        double baseline = contact.Length > 0 ? top + height / 2 - 1 : top + height / 2 + 3.5;
        gfx.DrawString(Fit(gfx, office.Name!, nameFont, width), nameFont, new XSolidBrush(nameColor), new XPoint(x, baseline));
        if (contact.Length > 0)
            gfx.DrawString(Fit(gfx, contact, contactFont, width), contactFont, new XSolidBrush(mutedColor),
                new XPoint(x, baseline + 10));
    }

    /// <summary>
    /// Recorta el texto con "…" hasta que quepa en el ancho indicado.
    /// </summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        if (gfx.MeasureString(text, font).Width <= width) return text;
        // One character is removed per measurement, stopping at a single character, so very narrow
        // widths can still overflow.
        while (text.Length > 1 && gfx.MeasureString(text + "…", font).Width > width)
            text = text[..^1];
        // Trailing spaces are removed so the ellipsis does not follow a blank.
        return text.TrimEnd() + "…";
    }

    /// <summary>Bloque HTML del membrete para los reportes de vista (vacío sin despacho).</summary>
    internal static string Html(OfficeReportBrandInfo? office)
    {
        if (office is null)
            return "";
        // The HTML always embeds the PNG bytes and ignores the logo path.
        string logo = office.HasLogo
            ? $"<img class='office-logo' alt='' src='data:image/png;base64,{Convert.ToBase64String(office.LogoPng!)}'>"
            : "";
        string contact = office.ContactLine;
        // The name and contact line are HTML-encoded before insertion into the markup.
        return $"<div class='office-brand'>{logo}<div class='office-text'>" +
               (office.HasName ? $"<b>{System.Net.WebUtility.HtmlEncode(office.Name!)}</b>" : "") +
               (contact.Length > 0
                   ? $"<span{(office.HasName ? "" : " class='alone'")}>{System.Net.WebUtility.HtmlEncode(contact)}</span>"
                   : "") +
               "</div></div>";
    }

    /// <summary>CSS del membrete HTML (encabezado de página fijo).</summary>
    internal const string HtmlCss =
        ".office-brand{position:absolute;top:8pt;left:36pt;right:36pt;height:30pt;display:flex;align-items:center;gap:8pt;overflow:hidden}" +
        ".office-brand .office-logo{max-height:28pt;max-width:96pt;object-fit:contain}" +
        ".office-text{display:flex;flex-direction:column;min-width:0;line-height:1.15}" +
        ".office-text b{font-size:10pt;color:#103b52;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}" +
        ".office-text span{font-size:7.5pt;color:#60716b;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}" +
        ".office-text span.alone{font-size:9pt;color:#103b52}";
}
