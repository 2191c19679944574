using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// CFDI 3.3: el Importador conserva el comprobante completo; las calculadoras y la precarga trabajan sólo
/// con CFDI 4.0.
/// </summary>
internal static class Cfdi33View
{
    internal static readonly XNamespace Cfdi33 = "http://www.sat.gob.mx/cfd/3";
    internal static readonly XNamespace Cfdi40 = "http://www.sat.gob.mx/cfd/4";
    internal static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";

    /// <summary>
    /// This depends on an earlier step having recorded a "CFDI_33" finding; it does not inspect the
    /// XML.
    /// </summary>
    internal static bool IsVersion33(CfdiDocument document) =>
        document.Findings.Any(f => f.Code == "CFDI_33");

    internal static bool Is33(XElement root) =>
        root.Name == Cfdi33 + "Comprobante" && (string?)root.Attribute("Version") == "3.3";

    internal const string PreloadExcluded =
        "CFDI 3.3: el Importador lo incluye en el Excel y el PDF; la precarga y las calculadoras trabajan sólo con CFDI 4.0 (tablas 2025 y 2026), por eso no se agregó.";

    /// <summary>
    /// Copia en memoria de un 3.3 con los elementos del comprobante llevados al espacio de nombres 4.0;
    /// el XML en disco no se toca.
    /// </summary>
    internal static XElement For40Projection(XElement root)
    {
        if (!Is33(root)) return root;
        return Rename(root);
    }

    private static XElement Rename(XElement element)
    {
        // Only elements in the 3.3 namespace are moved to 4.0; complements such as Pagos10 keep
        // their own namespace.
        var output = new XElement(element.Name.Namespace == Cfdi33 ? Cfdi40 + element.Name.LocalName : element.Name,
            element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a)));
        foreach (var node in element.Nodes())
        {
            if (node is XElement child) output.Add(Rename(child));
            else if (node is XText text) output.Add(new XText(text.Value));
        }
        return output;
    }
}
