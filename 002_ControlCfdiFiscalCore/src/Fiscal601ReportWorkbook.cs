/*
 * Turns a list of Fiscal601Sheet tables into an xlsx zip package. Write checks the sheet names,
 * then emits the content types, package and workbook relationships, core properties, the shared
 * style sheet and one worksheet part per sheet. Worksheet builds each sheet's cells, column
 * widths, merges, hyperlinks and frozen pane, picking a style through Style and a cell body
 * through Cell. The style constants are positions in the cellXfs list of StylesXml, so the two
 * must change together. SaveNewCopy wraps any writer in a temporary file and moves it to a name
 * that is not yet taken.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// The one xlsx writer of the project: each Fiscal601Sheet becomes a SpreadsheetML worksheet in a
/// plain zip package. Text is written as inline strings and numbers as &lt;v&gt;, so readers that
/// skip the shared-string table still see every value.
/// </summary>
internal static class Fiscal601ReportWorkbook
{
    /// <summary>
    /// S is the worksheet and workbook namespace and R supplies the r:id attribute and the
    /// relationship Type prefixes. P and T are the package-level relationship and content-type
    /// namespaces.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace T = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Invariant culture keeps numbers and dates the same on every machine, for example a decimal
    /// point rather than a comma inside &lt;v&gt;.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Style ids, in the order of cellXfs in StylesXml.
    const int Plain = 0, TitleStyle = 1, HeaderStyle = 2, NoteStyle = 3, SectionStyle = 4, Money = 5, Coefficient = 6, Total = 7, Link = 8;

    /// <summary>1 → "A", 26 → "Z", 27 → "AA".</summary>
    internal static string Column(int n)
    {
        // Zero and negative values have no column letter.
        if (n < 1) throw new ArgumentOutOfRangeException(nameof(n));
        var text = "";
        // Works as bijective base 26, taking (n - 1) % 26 as the last letter each round. For n =
        // 28, 27 % 26 = 1 gives 'B' and n becomes 27 / 26 = 1. Then 0 % 26 = 0 gives 'A', so the
        // result is "AB".
        for (; n > 0; n = (n - 1) / 26) text = (char)('A' + (n - 1) % 26) + text;
        return text;
    }

    /// <summary>
    /// Writes a workbook through a temporary file in the destination folder and moves it to the
    /// chosen name, or "-copia-N" beside it when that name is taken, so no file is replaced; returns
    /// the path used.
    /// </summary>
    internal static string SaveNewCopy(string path, string temporaryPrefix, Action<Stream> write)
    {
        // A relative path resolves against the current directory, so the folder, stem and
        // extension below all come from the resolved path.
        var destination = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(folder);
        // The temporary file sits in the destination folder, so the later File.Move stays in one
        // folder. The 32-hex-digit Guid with FileMode.CreateNew never opens an existing file.
        var temp = Path.Combine(folder, temporaryPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The stream is closed before the move, because the file cannot be moved while it is
            // still open for writing.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                write(stream);
            var stem = Path.GetFileNameWithoutExtension(destination);
            var extension = Path.GetExtension(destination);
            // Tries the chosen name first, then stem-copia-1 up to stem-copia-999. If report.xlsx
            // and report-copia-1.xlsx exist, the move lands on report-copia-2.xlsx. File.Move does
            // not overwrite, and the filter swallows its IOException only when the target exists,
            // so other IO errors propagate.
            for (var i = 0; i < 1000; i++)
            {
                var target = i == 0 ? destination : Path.Combine(folder, $"{stem}-copia-{i}{extension}");
                try { File.Move(temp, target); return target; }
                catch (IOException) when (File.Exists(target)) { }
            }
            // Reached only after all 1000 names were taken. The finally block then removes the
            // temporary file.
            throw new IOException("No hay un nombre libre para guardar otra copia del Excel.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// For key "ABC" and month 3 the document title is "Precarga ABC · mes 03".
    /// </summary>
    internal static void Write(Stream stream, IReadOnlyList<Fiscal601Sheet> sheets, int month, string key)
        => Write(stream, sheets, $"Precarga {key} · mes {month:00}");

    internal static void Write(Stream stream, IReadOnlyList<Fiscal601Sheet> sheets, string title)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A workbook with no sheets is rejected. Names that are empty, longer than 31 characters,
        // contain []:*?/\ or repeat ignoring case are rejected before anything is written.
        if (sheets.Count == 0) throw new ArgumentException("El libro necesita al menos una hoja.");
        // Names must be unique without regard to case, as Excel requires.
        if (sheets.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sheets.Count || sheets.Any(x => x.Name.Length is 0 or > 31 || x.Name.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0))
            throw new ArgumentException("Nombre de hoja inválido o repetido.");
        // The brand is read once and applied to every worksheet below.
        var office = OfficeReportBrand.Current();
        // leaveOpen is true, so disposing the archive finishes the zip but leaves the caller's
        // stream open.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        // Each entry is written as UTF-8 without a byte-order mark and disposed before the next
        // one is created. A ZipArchive in Create mode allows only one open entry at a time.
        void Part(string path, XElement root) { using var entry = zip.CreateEntry(path, CompressionLevel.Optimal).Open(); using var writer = System.Xml.XmlWriter.Create(entry, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) }); new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer); }
        // Sheet numbers 1..n are shared by the content-type overrides, sheetId, the rId values and
        // the sheet{i}.xml part names. All four must agree.
        var range = Enumerable.Range(1, sheets.Count).ToArray();
        Part("[Content_Types].xml", new XElement(T + "Types",
            new XElement(T + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(T + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(T + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(T + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
            new XElement(T + "Override", new XAttribute("PartName", "/docProps/core.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.core-properties+xml")),
            range.Select(i => new XElement(T + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        // The package root relationships point to the workbook part and the core properties.
        Part("_rels/.rels", new XElement(P + "Relationships",
            new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")),
            new XElement(P + "Relationship", new XAttribute("Id", "rId2"), new XAttribute("Type", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties"), new XAttribute("Target", "docProps/core.xml"))));
        XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties", dc = "http://purl.org/dc/elements/1.1/", dcterms = "http://purl.org/dc/terms/", xsi = "http://www.w3.org/2001/XMLSchema-instance";
        // The title passes through Clean like cell text, and the creation time is stamped in UTC.
        Part("docProps/core.xml", new XElement(cp + "coreProperties", new XAttribute(XNamespace.Xmlns + "cp", cp), new XAttribute(XNamespace.Xmlns + "dc", dc), new XAttribute(XNamespace.Xmlns + "dcterms", dcterms), new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XElement(dc + "title", Clean(title)), new XElement(dc + "creator", "Importador CFDI"),
            new XElement(dcterms + "created", new XAttribute(xsi + "type", "dcterms:W3CDTF"), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv))));
        // activeTab 0 matches the first sheet, which Worksheet marks as tabSelected.
        Part("xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "bookViews", new XElement(S + "workbookView", new XAttribute("activeTab", 0))),
            new XElement(S + "sheets", range.Select(i => new XElement(S + "sheet", new XAttribute("name", sheets[i - 1].Name), new XAttribute("sheetId", i), new XAttribute(R + "id", "rId" + i)))),
            // Cached values are written, yet Excel recalculates every formula when the book opens.
            new XElement(S + "calcPr", new XAttribute("calcId", 191029), new XAttribute("fullCalcOnLoad", 1))));
        // The styles relationship takes rId n+1 so it never collides with the worksheet ids
        // rId1..rIdn.
        Part("xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
            range.Select(i => new XElement(P + "Relationship", new XAttribute("Id", "rId" + i), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", $"worksheets/sheet{i}.xml"))),
            new XElement(P + "Relationship", new XAttribute("Id", "rId" + (sheets.Count + 1)), new XAttribute("Type", R.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml"))));
        Part("xl/styles.xml", StylesXml());
        for (int i = 0; i < sheets.Count; i++)
        {
            var worksheet = Worksheet(sheets[i], i == 0);
            // The office header is added to the finished worksheet element before Part serializes
            // it.
            ExcelOfficeHeader.Apply(worksheet, office);
            Part($"xl/worksheets/sheet{i + 1}.xml", worksheet);
        }
    }

    /// <summary>
    /// Cells are numbered from row 1 and column 1 in the order of the sheet's rows and cells, so
    /// row r, cell c becomes reference Column(c)+r, for example C5.
    /// </summary>
    static XElement Worksheet(Fiscal601Sheet sheet, bool selected)
    {
        var data = new XElement(S + "sheetData");
        // widths is keyed by column number and keeps the widest text seen in that column.
        var merges = new List<string>(); var links = new List<XElement>(); var widths = new Dictionary<int, int>();
        for (int r = 1; r <= sheet.Rows.Count; r++)
        {
            var row = sheet.Rows[r - 1]; var cells = new List<XElement>();
            for (int c = 1; c <= row.Cells.Count; c++)
            {
                var cell = row.Cells[c - 1]; var reference = Column(c) + r;
                var element = Cell(reference, cell.Value, Style(row.Kind, cell));
                // Cells that produce no element get neither a hyperlink nor a width entry.
                if (element is null) continue;
                cells.Add(element);
                // A bare sheet name as location points to that sheet's A1.
                if (cell.Location is { Length: > 0 } location) links.Add(new XElement(S + "hyperlink", new XAttribute("ref", reference), new XAttribute("location", location.Contains('!') ? location : "'" + location.Replace("'", "''") + "'!A1"), new XAttribute("display", Clean(Text(cell.Value)))));
                // Merged text rows do not widen their first column.
                if (!row.Merge) widths[c] = Math.Max(widths.GetValueOrDefault(c), Math.Min(60, Text(cell.Value is Fiscal601Formula f ? f.Cached : cell.Value).Length + 2));
            }
            // A merged row spans from A to the sheet's last column. With Columns = 4 on row 2 this
            // gives "A2:D2". A one-column sheet needs no merge.
            if (row.Merge && sheet.Columns > 1) merges.Add($"A{r}:{Column(sheet.Columns)}{r}");
            // Rows without cells are left out. The r attribute keeps the later rows in their
            // positions.
            if (cells.Count > 0) data.Add(new XElement(S + "row", new XAttribute("r", r), cells));
        }
        var view = new XElement(S + "sheetView", new XAttribute("workbookViewId", 0));
        if (selected) view.Add(new XAttribute("tabSelected", 1));
        // A pane is added only when there are rows below the frozen ones. With FrozenRows = 2
        // scrolling starts at A3.
        if (sheet.FrozenRows > 0 && sheet.Rows.Count > sheet.FrozenRows)
            view.Add(new XElement(S + "pane", new XAttribute("ySplit", sheet.FrozenRows), new XAttribute("topLeftCell", "A" + (sheet.FrozenRows + 1)), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")));
        // Children follow the schema order: sheetViews, cols, sheetData, mergeCells, hyperlinks,
        // pageMargins. Null entries are skipped by XElement. Column widths run from 10 to 60
        // characters.
        return new XElement(S + "worksheet", new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheetViews", view),
            widths.Count == 0 ? null : new XElement(S + "cols", widths.OrderBy(x => x.Key).Select(x => new XElement(S + "col", new XAttribute("min", x.Key), new XAttribute("max", x.Key), new XAttribute("width", Math.Max(10, x.Value)), new XAttribute("customWidth", 1)))),
            data,
            merges.Count == 0 ? null : new XElement(S + "mergeCells", new XAttribute("count", merges.Count), merges.Select(x => new XElement(S + "mergeCell", new XAttribute("ref", x)))),
            links.Count == 0 ? null : new XElement(S + "hyperlinks", links),
            new XElement(S + "pageMargins", new XAttribute("left", 0.5), new XAttribute("right", 0.5), new XAttribute("top", 0.75), new XAttribute("bottom", 0.75), new XAttribute("header", 0.3), new XAttribute("footer", 0.3)));
    }

    /// <summary>
    /// The order of the arms decides ties. A row kind of Title, Header, Note or Section wins over
    /// any cell flag, and a coefficient wins over a Quantity row. A link style applies only to
    /// non-numeric values. Only decimal, double or float values, or formulas caching one, get the
    /// money format, so integers stay plain.
    /// </summary>
    static int Style(Fiscal601RowKind kind, Fiscal601Cell cell) => kind switch
    {
        Fiscal601RowKind.Title => TitleStyle,
        Fiscal601RowKind.Header => HeaderStyle,
        Fiscal601RowKind.Note => NoteStyle,
        Fiscal601RowKind.Section => SectionStyle,
        _ when cell.Coefficient => Coefficient,
        Fiscal601RowKind.Quantity => Total,
        _ when cell.Location is { Length: > 0 } && !IsNumber(cell.Value is Fiscal601Formula f ? f.Cached : cell.Value) => Link,
        _ when cell.Value is decimal or double or float || cell.Value is Fiscal601Formula { Cached: decimal or double or float } => Money,
        _ => Plain
    };

    /// <summary>
    /// Null and empty text give no cell. Numbers go to &lt;v&gt;, everything else is an inline
    /// string; a formula keeps its cached value beside it.
    /// </summary>
    static XElement? Cell(string reference, object? value, int style)
    {
        // The s attribute is omitted for Plain because style 0 is the default.
        var cell = new XElement(S + "c", new XAttribute("r", reference));
        if (style != Plain) cell.Add(new XAttribute("s", style));
        if (value is Fiscal601Formula formula)
        {
            // The cached value is stored beside the formula: as a number in <v>, as t="str" text,
            // or not at all when empty. fullCalcOnLoad makes Excel recompute it either way.
            cell.Add(new XElement(S + "f", formula.Text));
            if (IsNumber(formula.Cached)) cell.Add(new XElement(S + "v", Number(formula.Cached!)));
            else if (Text(formula.Cached) is { Length: > 0 } cached) { cell.Add(new XAttribute("t", "str")); cell.Add(new XElement(S + "v", Clean(cached))); }
            return cell;
        }
        // NaN and infinities fail IsNumber, so they fall through and are written as text.
        if (IsNumber(value)) { cell.Add(new XElement(S + "v", Number(value!))); return cell; }
        var text = Text(value);
        // An empty header or section cell is still emitted so its fill covers the whole band.
        if (text.Length == 0) return style is HeaderStyle or SectionStyle ? cell : null;
        // xml:space="preserve" keeps leading and trailing spaces in the text.
        cell.Add(new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(text))));
        return cell;
    }

    /// <summary>
    /// Only finite numeric values count as numbers. A double NaN, for example, is treated as text
    /// instead.
    /// </summary>
    static bool IsNumber(object? value) => value is decimal or int or long or short or byte or double or float && !(value is double d && !double.IsFinite(d)) && !(value is float f && !float.IsFinite(f));

    // Decimals drop trailing zeros, so 116.00 is written as 116.
    static string Number(object value) => value switch
    {
        decimal d => d.ToString("0.############################", Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        _ => Convert.ToString(value, Inv)!
    };

    /// <summary>Display text of any value the report tables carry.</summary>
    internal static string Text(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "Sí" : "No",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss 'UTC'zzz", Inv),
        DateOnly d => d.ToString("yyyy-MM-dd", Inv),
        Fiscal601Formula f => Text(f.Cached),
        IFormattable f => f.ToString(null, Inv),
        IEnumerable<string> list => string.Join("; ", list),
        System.Collections.IEnumerable list => string.Join("; ", list.Cast<object?>().Select(Text)),
        _ => value.ToString() ?? ""
    };

    /// <summary>Drops characters XML cannot carry and clips to Excel's 32,767-character cell limit.</summary>
    static string Clean(string text)
    {
        // The capacity never exceeds the 32,767-character limit that the loop enforces.
        var builder = new StringBuilder(Math.Min(text.Length, 32767));
        for (int i = 0; i < text.Length && builder.Length < 32767; i++)
        {
            // Tab, LF, CR, U+0020 to U+D7FF and U+E000 to U+FFFD are kept. Other control
            // characters, U+FFFE and U+FFFF are dropped.
            char c = text[i];
            // A surrogate pair is copied only whole and only when both halves fit. At 32,766
            // characters the pair would pass the limit, so the loop stops. Lone surrogates are
            // dropped.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { if (builder.Length < 32766) builder.Append(c).Append(text[++i]); else break; }
            else if (c is '\t' or '\n' or '\r' || c >= ' ' && c < '\uD800' || c >= '\uE000' && c <= '\uFFFD') builder.Append(c);
        }
        return builder.ToString();
    }

    static XElement StylesXml()
    {
        // The fonts are built in index order: 0 default, 1 bold 14 for titles, 2 bold white for
        // headers, 3 italic 9 gray for notes, 4 bold, 5 blue for links.
        XElement Font(bool bold = false, bool italic = false, int size = 11, string? color = null) => new(S + "font", bold ? new XElement(S + "b") : null, italic ? new XElement(S + "i") : null, new XElement(S + "sz", new XAttribute("val", size)), color is null ? null : new XElement(S + "color", new XAttribute("rgb", color)), new XElement(S + "name", new XAttribute("val", "Calibri")));
        // Fill 2 is the dark blue header background and fill 3 the light blue used by section and
        // total rows.
        XElement Fill(string? rgb) => new(S + "fill", rgb is null ? new XElement(S + "patternFill", new XAttribute("patternType", "none")) : new XElement(S + "patternFill", new XAttribute("patternType", "solid"), new XElement(S + "fgColor", new XAttribute("rgb", rgb))));
        // The apply flags are set only when a font, fill or number format differs from the default
        // id 0.
        XElement Xf(int font, int fill, int numFmt = 0, bool wrap = false) => new(S + "xf", new XAttribute("numFmtId", numFmt), new XAttribute("fontId", font), new XAttribute("fillId", fill), new XAttribute("borderId", 0), new XAttribute("xfId", 0),
            numFmt != 0 ? new XAttribute("applyNumberFormat", 1) : null, font != 0 ? new XAttribute("applyFont", 1) : null, fill != 0 ? new XAttribute("applyFill", 1) : null,
            wrap ? new XElement(S + "alignment", new XAttribute("wrapText", 1), new XAttribute("vertical", "top")) : null);
        // Number format ids from 164 up are custom ones: 164 is money with thousands separators
        // and two decimals, and 165 is a coefficient with four decimals.
        return new XElement(S + "styleSheet",
            new XElement(S + "numFmts", new XAttribute("count", 2),
                new XElement(S + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "#,##0.00")),
                new XElement(S + "numFmt", new XAttribute("numFmtId", 165), new XAttribute("formatCode", "0.0000"))),
            new XElement(S + "fonts", new XAttribute("count", 6), Font(), Font(bold: true, size: 14), Font(bold: true, color: "FFFFFFFF"), Font(italic: true, size: 9, color: "FF595959"), Font(bold: true), Font(color: "FF0563C1")),
            // The first two fills are reserved by Excel (none and gray125).
            new XElement(S + "fills", new XAttribute("count", 4), Fill(null), new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "gray125"))), Fill("FF1F4E79"), Fill("FFDDEBF7")),
            new XElement(S + "borders", new XAttribute("count", 1), new XElement(S + "border", new XElement(S + "left"), new XElement(S + "right"), new XElement(S + "top"), new XElement(S + "bottom"), new XElement(S + "diagonal"))),
            new XElement(S + "cellStyleXfs", new XAttribute("count", 1), new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            // Same order as the style constants: plain, title, header, note, section, money,
            // coefficient, total, link.
            new XElement(S + "cellXfs", new XAttribute("count", 9), Xf(0, 0), Xf(1, 0), Xf(2, 2, wrap: true), Xf(3, 0), Xf(4, 3), Xf(0, 0, 164), Xf(0, 0, 165), Xf(4, 3, 164), Xf(5, 0)),
            new XElement(S + "cellStyles", new XAttribute("count", 1), new XElement(S + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
    }
}
