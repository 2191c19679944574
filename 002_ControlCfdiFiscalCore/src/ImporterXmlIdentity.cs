/*
 * Equivalent compares raw bytes first and parses only when they differ. Read loads each file with
 * DTDs banned and whitespace preserved. Normalize then rebuilds each element recursively, sorting
 * attributes and dropping whitespace-only text from element-only content, and XNode.DeepEquals
 * settles the result. Exceptions from Read propagate out of Equivalent.
 */
namespace ControlCfdiFiscal.Core;

using System.Xml;
using System.Xml.Linq;
/// <summary>Exact logical identity used by the desktop importer. Byte-identical files are
/// equivalent; otherwise attributes are compared in ordinal order and indentation-only
/// whitespace is ignored, honoring xml:space.
/// </summary>
/// <remarks>Unlike <see cref="ImportService.Normalize"/>, this identity keeps namespace
/// declarations.</remarks>
public static class ImporterXmlIdentity
{
    public const int MaxEntries = 20_000;
    public const long MaxBytes = 512L * 1024 * 1024;

    public static bool Equivalent(byte[] first, byte[] second)
        => first.AsSpan().SequenceEqual(second)
            || XNode.DeepEquals(Normalize(Read(first), 0), Normalize(Read(second), 0));

    internal static XElement Read(byte[] bytes)
    {
        // Oversized files are refused before any parsing.
        if (bytes.Length > CfdiReader.MaxFileBytes) throw new XmlException("XML excede el límite por archivo.");
        using var memory = new MemoryStream(bytes);
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes };
        using var reader = XmlReader.Create(memory, settings);
        // Whitespace is kept at load time so Normalize, not the loader, decides which whitespace
        // is indentation.
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root ?? throw new XmlException("XML sin raíz.");
    }

    internal static XElement Normalize(XElement node, int depth, bool preserve = false)
    {
        // The depth limit here is 64 levels, half the limit of ImportService.Normalize.
        if (depth > 64) throw new XmlException("XML demasiado profundo.");
        var space = (string?)node.Attribute(XNamespace.Xml + "space");
        // xml:space is inherited: "preserve" turns preservation on and "default" turns it off.
        // Without the attribute the parent's setting applies, so a preserving parent with an
        // xml:space="default" child gives false for that child.
        preserve = space == "preserve" || (space != "default" && preserve);
        // Whitespace counts as indentation only in elements that have child elements and no
        // non-blank text. In <a>\n  <b/>\n</a> both newline texts are dropped, while <a> x
        // <b/></a> keeps every text node.
        var indentation = !preserve && node.HasElements
            && !node.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value));
        // new XAttribute(a) copies every attribute, namespace declarations included, so differing
        // declarations make files unequal.
        return new XElement(node.Name,
            node.Attributes().OrderBy(a => a.Name.ToString(), StringComparer.Ordinal).Select(a => new XAttribute(a)),
            node.Nodes().Where(n => !indentation || n is not XText t || !string.IsNullOrWhiteSpace(t.Value))
                .Select(n => n is XElement child ? (object)Normalize(child, depth + 1, preserve) : n));
    }
};
