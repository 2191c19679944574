/*
 * Builds a PDF representation of a stamped CFDI from the imported XML bytes, laying it out with
 * MigraDoc and adding a QRCoder verification image. Render first checks the bytes against the
 * stored SHA-256 fingerprint and re-reads them to confirm the UUID. It then loads the XML with
 * DTDs prohibited and walks the Comprobante: a payroll layout when a Nomina complement is present,
 * a general invoice layout otherwise, and extra sections for Pagos 2.0, related CFDI and any other
 * complements. Static helpers format attributes, amounts, rates and catalog codes, with catalog
 * labels read lazily from a workbook embedded in the assembly. The local functions inside Render
 * all append to one section, so content appears in call order; the result is rendered, rejected
 * above 250 pages and returned as bytes.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QRCoder;

namespace ControlCfdiFiscal.Services;

internal static class CfdiInvoicePdfRenderer
{
    /// <summary>
    /// Element lookups below match only these namespaces, so elements of the root, stamp, payroll
    /// and payments complements in any other namespace are not found by name.
    /// </summary>
    private static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace T = "http://www.sat.gob.mx/TimbreFiscalDigital";
    private static readonly XNamespace N = "http://www.sat.gob.mx/nomina12";
    private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// Used only when formatting output amounts and rates; parsing always uses the invariant
    /// culture, because XML numeric values use a dot as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// Lazy, so the embedded workbook is opened at most once, on the first Catalog call, and the
    /// same dictionaries serve every later render; the default Lazy mode is thread-safe.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalogs = new(LoadCatalogs);
    /// <summary>
    /// Never returns null: a missing node or missing attribute both give an empty string, so
    /// callers cannot tell absent from empty.
    /// </summary>
    private static string A(XElement? node, string name)
    {
        return (string?)node?.Attribute(name) ?? "";
    }
    /// <summary>
    /// Same lookup as A, but an empty or missing value is fatal; the message names the element, or
    /// "Comprobante" when the node itself is null. Used for values without which the printed
    /// invoice would be incomplete, such as Rfc, Fecha and Total.
    /// </summary>
    private static string Need(XElement? node, string name)
    {
        var value = A(node, name);
        if (value.Length <= 0)
        {
            throw new FormatException("Falta " + (node?.Name.LocalName ?? "Comprobante") +
                "/" + name + " en el XML; no se genera una factura incompleta.");
        }

        return value;
    }
    /// <summary>
    /// Null, empty or whitespace-only values become a visible placeholder, so table cells never
    /// render blank.
    /// </summary>
    private static string Display(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "No indicado en XML" : value;
    }
    /// <summary>
    /// A found label is shown with its code, e.g. code "01" with label L becomes "L (01)". An
    /// unknown kind or code is shown as the bare code, and an empty code gives the placeholder
    /// text. When the embedded workbook is absent every lookup misses, so only raw codes appear.
    /// </summary>
    private static string Catalog(string kind, string code)
    {
        if (code.Length == 0) return "No indicado en XML";
        return Catalogs.Value.GetValueOrDefault(kind)?.GetValueOrDefault(code) is { } value ? $"{value} ({code})" : code;
    }
    /// <summary>
    /// Any code other than these three passes through unchanged, and callers append the code in
    /// parentheses where they need it.
    /// </summary>
    private static string Tax(string code) => code switch { "001" => "ISR", "002" => "IVA", "003" => "IEPS", _ => code };
    /// <summary>
    /// Captions for payment and payroll attribute names shown by Fields and TaxTable; any name not
    /// listed is printed as its raw local name.
    /// </summary>
    private static string FieldLabel(string name) => name switch
    {
        "MontoTotalPagos" => "Monto total de pagos", "FechaPago" => "Fecha de pago",
        "FormaDePagoP" => "Forma de pago", "MonedaP" => "Moneda de pago",
        "TipoCambioP" => "Tipo de cambio del pago", "NumOperacion" => "Número de operación",
        "IdDocumento" => "Id. documento", "MonedaDR" => "Moneda del documento",
        "EquivalenciaDR" => "Equivalencia del documento", "NumParcialidad" => "Número de parcialidad",
        "ImpSaldoAnt" => "Saldo anterior", "ImpPagado" => "Importe pagado",
        "ImpSaldoInsoluto" => "Saldo insoluto", "ObjetoImpDR" => "Objeto de impuesto",
        "TotalPercepciones" => "Total percepciones", "TotalDeducciones" => "Total deducciones",
        "TotalOtrosPagos" => "Total otros pagos", "TotalSueldos" => "Total sueldos",
        "TotalGravado" => "Total gravado", "TotalExento" => "Total exento",
        "TotalOtrasDeducciones" => "Otras deducciones", "TotalImpuestosRetenidos" => "Impuestos retenidos",
        "SubsidioCausado" => "Subsidio causado", "TipoNomina" => "Tipo de nómina",
        "NumDiasPagados" => "Días pagados", "FechaInicialPago" => "Inicio del periodo",
        "FechaFinalPago" => "Fin del periodo", _ => name
    };
    /// <summary>
    /// Chooses formatting by attribute name: payment form and currencies through the catalogs, tax
    /// codes as name plus code such as "IVA (002)", payroll type letters spelled out. Every other
    /// value, amounts included, is returned verbatim.
    /// </summary>
    private static string FieldValue(string name, string value) => name switch
    {
        "FormaDePagoP" => Catalog("Forma", value), "MonedaP" or "MonedaDR" => Catalog("Moneda", value),
        "ImpuestoP" or "ImpuestoDR" => Tax(value) + " (" + value + ")",
        "TipoNomina" => value switch { "O" => "Ordinaria (O)", "E" => "Extraordinaria (E)", _ => value },
        _ => value
    };
    /// <summary>
    /// Adds a 1-based position only when same-named siblings exist: the third of three Traslado
    /// elements becomes "Traslado [3]", while a lone element keeps its bare name. An element
    /// without a parent uses an empty sibling array and also stays bare. Complement uses this to
    /// build readable paths.
    /// </summary>
    internal static string ElementName(XElement x)
    {
        var siblings = x.Parent?.Elements(x.Name).ToArray() ?? [];
        return x.Name.LocalName + (siblings.Length > 1 ?
            $" [{Array.IndexOf(siblings, x) + 1}]" : "");
    }
    /// <summary>
    /// Spells out the TipoDeComprobante letter; unknown letters pass through.
    /// </summary>
    private static string Type(string code) => code switch
    {
        "I" => "Ingreso", "E" => "Egreso", "N" => "Nómina", "P" => "Pago", "T" => "Traslado", _ => code
    };
    /// <summary>
    /// Spells out the ObjetoImp code; unknown codes pass through.
    /// </summary>
    private static string ObjectTax(string code) => code switch
    {
        "01" => "No objeto de impuesto", "02" => "Sí objeto de impuesto",
        "03" => "Sí objeto; sin desglose", "04" => "Sí objeto; no causa", _ => code
    };
    /// <summary>
    /// Text that does not parse goes through Display, so an empty amount shows the placeholder and
    /// a non-number is printed as given.
    /// </summary>
    private static string Money(string text)
    {
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return Display(text);
        // Keeps as many decimals as the source text has after its last dot, clamped to 2..12:
        // "1234.5" gives 1, raised to 2, printed "1,234.50"; "10.123456" keeps 6; "7" has no dot
        // and gets 2, printed "7.00".
        var decimals = Math.Clamp(text.Contains('.') ? text.Length - text.LastIndexOf('.') - 1 : 2, 2, 12);
        return value.ToString("#,##0." + new string('0', decimals), Es);
    }
    /// <summary>
    /// Treats the value as a fraction and prints a percentage with up to six decimals, trailing
    /// zeros dropped: "0.160000" becomes "16%" and "0.0125" becomes "1.25%". Unparsable text goes
    /// through Display.
    /// </summary>
    private static string Rate(string text)
    {
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return Display(text);
        return (value * 100).ToString("0.######", Es) + "%";
    }
    /// <summary>
    /// True when any character falls in U+2E80..U+9FFF, which spans CJK radicals through the
    /// unified ideographs; callers then switch that paragraph to a font able to draw these glyphs.
    /// </summary>
    private static bool NeedsCjk(string value)
    {
        return value.Any(ch => ch >= '\u2E80' && ch <= '\u9FFF');
    }
    /// <summary>
    /// Reads the embedded .xlsx directly as a zip of Open XML parts, without a spreadsheet library:
    /// sheet name, then relationship id, then target part, then sheetData rows, with shared strings
    /// resolved by index. Any missing resource, part or sheet returns the five empty catalogs, so
    /// Catalog falls back to raw codes instead of failing.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> LoadCatalogs()
    {
        // All five catalogs exist from the start, so the result[...] writes below never fail even
        // if the sheet lacks some columns.
        var result = new Dictionary<string, Dictionary<string, string>>
        {
            ["Regimen"] = [], ["Uso"] = [], ["Forma"] = [], ["Relacion"] = [], ["Moneda"] = []
        };
        // The resource is looked up in the assembly that contains CfdiReader; a null stream means
        // it is not embedded.
        using var stream = typeof(CfdiReader).Assembly.GetManifestResourceStream("ImportadorCfdi.xlsx");
        if (stream == null) return result;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        const string officeRelationshipsUri = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var officeRelationships = (XNamespace)officeRelationshipsUri;
        var package = (XNamespace)"http://schemas.openxmlformats.org/package/2006/relationships";
        var workbook = ZipXml(zip, "xl/workbook.xml");
        var rels = ZipXml(zip, "xl/_rels/workbook.xml.rels");
        // Finds the sheet by its display name and reads its r:id attribute, which is in the
        // office-document relationships namespace, not the spreadsheet one.
        var id = (string?)workbook?.Descendants(s + "sheet").FirstOrDefault(x =>
            (string?)x.Attribute("name") == "Catálogos SAT")?.Attribute(officeRelationships + "id");
        // The workbook relationships part maps that id to the sheet's part path.
        var target = (string?)rels?.Elements(package + "Relationship")
            .FirstOrDefault(x => (string?)x.Attribute("Id") == id)?.Attribute("Target");
        if (target == null) return result;
        // Targets may be absolute or relative to xl/; both become a zip entry name, e.g.
        // "/xl/worksheets/sheet2.xml" and "worksheets/sheet2.xml" both give
        // "xl/worksheets/sheet2.xml".
        var part = target.TrimStart('/');
        if (!part.StartsWith("xl/", StringComparison.Ordinal)) part = "xl/" + part;
        var data = ZipXml(zip, part)?.Element(s + "sheetData");
        if (data == null) return result;
        // Shared strings are indexed by position; x.Value joins all text inside an si entry, so
        // rich-text runs come out as one string. A missing part gives an empty array.
        var strings = ZipXml(zip, "xl/sharedStrings.xml")?.Elements(s + "si").Select(x => x.Value).ToArray() ?? [];
        // Prefers an inline string over the stored value, and returns empty for a missing cell.
        static string Text(XElement? x)
        {
            return x?.Element("{http://schemas.openxmlformats.org/spreadsheetml/2006/main}is")?.Value ??
                   x?.Element("{http://schemas.openxmlformats.org/spreadsheetml/2006/main}v")?.Value ?? "";
        }
        // Builds the cell reference from the column and the row's r attribute, e.g. column "D" on
        // row "7" gives "D7". A cell typed "s" holds a shared-string index; an unparsable or
        // out-of-range index falls back to the raw text.
        string Cell(XElement x, string column)
        {
            var number = (string?)x.Attribute("r");
            var cell = x.Elements(s + "c").FirstOrDefault(c => (string?)c.Attribute("r") == column + number);
            var value = Text(cell);
            return (string?)cell?.Attribute("t") == "s" && int.TryParse(value, out var index) && index >= 0 && index < strings.Length
                ? strings[index] : value;
        }
        // Each row feeds all five code/label column pairs at once, and a pair is stored only when
        // both cells are non-empty. A code repeated in a later row overwrites the earlier label.
        foreach (var row in data.Elements(s + "row"))
        foreach (var mapping in new[]
                 {
                     ("Regimen", "A", "B"), ("Uso", "D", "E"), ("Forma", "G", "H"), ("Relacion", "M", "N"), ("Moneda", "R", "S")
                 })
        {
            var code = Cell(row, mapping.Item2);
            var label = Cell(row, mapping.Item3);
            if (code.Length > 0 && label.Length > 0) result[mapping.Item1][code] = label;
        }
        return result;
    }
    /// <summary>
    /// Inserts a newline once a run of non-whitespace characters exceeds max, so long unbroken
    /// tokens such as seals wrap inside narrow cells; any whitespace resets the run. With max 3,
    /// "abcdefg" becomes "abc\ndef\ng".
    /// </summary>
    private static string Break(string text, int max = 90)
    {
        var output = new StringBuilder();
        var run = 0;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character)) { run = 0; }
            else if (++run > max) { output.Append('\n'); run = 1; }
            output.Append(character);
        }
        return output.ToString();
    }
    /// <summary>
    /// Produces the PDF bytes for one imported document. Cancellation is checked at the start, for
    /// each concept, inside the generic walkers and just before the costly render step. Any missing
    /// mandatory data throws, so no partial PDF is returned.
    /// </summary>
    internal static byte[] Render(ImportedDocument source, CancellationToken token = default)
    {
        // Runs before any parsing, so nothing is read or built if this call throws.
        LicensingAccess.RequirePdfOrPrint();
        token.ThrowIfCancellationRequested();
        var original = source.OriginalXml;
        // Empty bytes, or a hex SHA-256 that differs from the stored one, stop the render. The
        // comparison ignores case because Convert.ToHexString yields uppercase, so the PDF only
        // ever represents the exact fingerprinted bytes.
        if (original.Length == 0 || !Convert.ToHexString(SHA256.HashData(original))
                .Equals(source.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El XML original no coincide con su huella; no se generó el PDF.");
        // A fresh read of the same bytes must give the stored UUID; this result also supplies Type
        // and the Findings used below.
        var current = new CfdiReader().Read(original);
        if (current.Uuid != source.Document.Uuid)
            throw new InvalidDataException("La identidad del XML cambió; no se generó el PDF.");
        using var content = new MemoryStream(original, false);
        // DTDs are prohibited, no resolver is set and the character count is capped by
        // CfdiReader.MaxFileBytes, so entity expansion and external fetches are refused while
        // loading.
        using var reader = XmlReader.Create(content, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes
        });
        // After the Cfdi33View projection, only a root named Comprobante in the 4.0 namespace is
        // accepted.
        var rootElement = Cfdi33View.For40Projection(XDocument.Load(reader).Root ?? throw new FormatException("XML sin comprobante."));
        if (rootElement.Name != C + "Comprobante") throw new FormatException("Sólo CFDI 4.0 y 3.3 pueden representarse en este formato.");
        // The reader's "CFDI_33" finding marks a 3.3 document; it only relaxes the Nombre
        // requirement in Person.
        var v33 = current.Findings.Any(f => f.Code == "CFDI_33");
        var emisor = rootElement.Element(C + "Emisor") ?? throw new FormatException("Falta Emisor en el XML.");
        var receptor = rootElement.Element(C + "Receptor") ?? throw new FormatException("Falta Receptor en el XML.");
        // In 3.3 documents a missing Nombre prints the placeholder; in any other document Nombre
        // is required and its absence throws.
        string Person(XElement node) => v33 ?
            Display((string?)node.Attribute("Nombre") ?? "") : Need(node, "Nombre");
        // The stamp is mandatory, and its UUID must match the reader's UUID ignoring case.
        var stamp = rootElement.Element(C + "Complemento")?.Element(T + "TimbreFiscalDigital")
            ?? throw new FormatException("Falta el timbre fiscal en el XML; se conserva el original sin crear una certificación.");
        var uuid = Need(stamp, "UUID");
        if (!uuid.Equals(current.Uuid, StringComparison.OrdinalIgnoreCase)) throw new FormatException("UUID del timbre distinto del documento.");
        // At least one Concepto is required, because an invoice without concepts would be printed
        // incomplete.
        var conceptos = (rootElement.Element(C + "Conceptos")?.Elements(C + "Concepto") ?? []).ToArray();
        if (conceptos.Length == 0) throw new FormatException("El XML no contiene conceptos; no se genera una factura incompleta.");
        var document = new Document();
        document.Info.Title = "Representación CFDI " + uuid;
        document.Info.Subject = "XML SHA256 " + source.Sha256;
        // Normal style is Arial 7.5 pt with no space after, so paragraphs without their own format
        // are compact.
        var base0 = document.Styles["Normal"]!;
        base0.Font.Name = "Arial"; base0.Font.Size = 7.5; base0.Font.Color = Colors.Black;
        base0.ParagraphFormat.SpaceAfter = 0;
        var section = document.AddSection();
        // 648 x 792 points is 9 x 11 inches. With 28.8 pt side margins the usable width is 590.4
        // pt, about 20.83 cm, which is the total every table below divides among its columns.
        section.PageSetup.PageWidth = Unit.FromPoint(648);
        section.PageSetup.PageHeight = Unit.FromPoint(792);
        section.PageSetup.LeftMargin = Unit.FromPoint(28.8); section.PageSetup.RightMargin = Unit.FromPoint(28.8);
        section.PageSetup.TopMargin = Unit.FromPoint(43); section.PageSetup.BottomMargin = Unit.FromPoint(42);
        // Non-payroll documents carry a repeating RFC/UUID header on later pages only. The first
        // page gets its own empty header because DifferentFirstPageHeaderFooter is set, which is
        // also why its footer is added separately near the end.
        if (current.Type != "N")
        {
            section.PageSetup.DifferentFirstPageHeaderFooter = true;
            section.PageSetup.HeaderDistance = Unit.FromPoint(13);

            var header = section.Headers.Primary.AddTable();
            // 6.3 + 6.3 + 8.23 = 20.83 cm, the full text width.
            foreach (var width in new[]{6.3,6.3,8.23}) header.AddColumn(Unit.FromCentimeter(width));
            var headerRow = header.AddRow();
            var headerValues = new[]{"RFC emisor: " + Need(emisor, "Rfc"),
                "RFC receptor: " + Need(receptor, "Rfc"), "Folio fiscal: " + uuid};
            for (var i = 0; i < headerValues.Length; i++)
            {
                var p = headerRow.Cells[i].AddParagraph(headerValues[i]);
                p.Format.Font.Size = 7; p.Format.Font.Bold = true;
            }
        }
        // A Nomina complement alone selects the payroll layout; the payments complement is handled
        // independently of that choice.
        var payroll = rootElement.Element(C + "Complemento")?.Element(N + "Nomina");
        var payments = rootElement.Element(C + "Complemento")?.Element(P + "Pagos");
        if (payroll != null)
        {
            Title("Recibo de pago de nómina");
            Title("Emisor");
            var issuer = payroll.Element(N + "Emisor");
            var companyTable = section.AddTable();
            // Four columns of label, value, label, value summing to 20.83 cm; the receiver and
            // general tables below reuse the same widths.
            foreach (var width in new[] { 3.8, 6.1, 4.3, 6.63 }) companyTable.AddColumn(Unit.FromCentimeter(width));
            Pair(companyTable, "RFC:", Need(emisor, "Rfc"), "Folio fiscal:", uuid);
            Pair(companyTable, "Nombre:", Person(emisor), "No. de serie del CSD:", A(rootElement, "NoCertificado"));
            Pair(companyTable, "Registro patronal:", A(issuer, "RegistroPatronal"), "Lugar y fecha de emisión:",
                A(rootElement, "LugarExpedicion") + " " + A(rootElement, "Fecha"));
            Pair(companyTable, "Régimen fiscal:", Catalog("Regimen", A(emisor, "RegimenFiscal")),
                "Efecto de comprobante:", Type(A(rootElement, "TipoDeComprobante")));
            // Serie and Folio are joined with " / " after dropping empties: Serie "A" with no
            // Folio prints "A", and when both are empty Pair shows the placeholder.
            Pair(companyTable, "RFC Patrón Origen:", A(issuer, "RfcPatronOrigen"),
                "Serie / folio:", string.Join(" / ", new[] { A(rootElement, "Serie"), A(rootElement, "Folio") }.Where(x => x.Length > 0)));
            Line();
            Title("Receptor");
            var employee = payroll.Element(N + "Receptor");
            var receiverTable = section.AddTable();
            foreach (var width in new[] { 3.8, 6.1, 4.3, 6.63 }) receiverTable.AddColumn(Unit.FromCentimeter(width));
            Pair(receiverTable, "Nombre:", Person(receptor), "No. Seguridad Social:", A(employee, "NumSeguridadSocial"));
            Pair(receiverTable, "RFC:", Need(receptor, "Rfc"), "CURP:", A(employee, "Curp"));
            Pair(receiverTable, "No. Empleado:", A(employee, "NumEmpleado"), "Puesto:", A(employee, "Puesto"));
            Pair(receiverTable, "Riesgo puesto:", A(employee, "RiesgoPuesto"), "Antigüedad:", A(employee, "Antigüedad"));
            Pair(receiverTable, "Fecha de inicio relación laboral:", A(employee, "FechaInicioRelLaboral"),
                "Tipo contrato:", A(employee, "TipoContrato"));
            Pair(receiverTable, "Régimen de contratación:", A(employee, "TipoRegimen"), "Periodicidad de pago:", A(employee, "PeriodicidadPago"));
            Pair(receiverTable, "Clave Entidad Federativa:", A(employee, "ClaveEntFed"), "Salario diario:", A(employee, "SalarioDiarioIntegrado"));
            Pair(receiverTable, "Uso CFDI:", Catalog("Uso", A(receptor, "UsoCFDI")), "Salario base:", A(employee, "SalarioBaseCotApor"));
            Pair(receiverTable, "Código postal del receptor:", A(receptor, "DomicilioFiscalReceptor"),
                "Régimen fiscal receptor:", Catalog("Regimen", A(receptor, "RegimenFiscalReceptor")));
            Line();
            Title("Datos generales");
            var generalTable = section.AddTable();
            foreach (var width in new[] { 3.8, 6.1, 4.3, 6.63 }) generalTable.AddColumn(Unit.FromCentimeter(width));
            // Payroll attributes here are printed as raw codes, without the FieldValue expansions.
            Pair(generalTable, "Tipo nómina:", A(payroll, "TipoNomina"), "No. de días pagados:", A(payroll, "NumDiasPagados"));
            Pair(generalTable, "Fecha pago:", A(payroll, "FechaPago"), "Fecha final de pago:", A(payroll, "FechaFinalPago"));
            Pair(generalTable, "Fecha inicial de pago:", A(payroll, "FechaInicialPago"), "Método de pago:", A(rootElement, "MetodoPago"));
            Pair(generalTable, "Forma pago:", Catalog("Forma", A(rootElement, "FormaPago")), "Moneda:", A(rootElement, "Moneda"));
        }
        else
        {
            // General layout: 3.05 + 6.35 + 5.35 + 6.08 = 20.83 cm. Unlike the payroll layout,
            // Fecha and TipoDeComprobante are mandatory here.
            var identity = section.AddTable();
            foreach (var width in new[] { 3.05, 6.35, 5.35, 6.08 }) identity.AddColumn(Unit.FromCentimeter(width));
        Pair(identity, "RFC emisor:", Need(emisor, "Rfc"), "Folio fiscal:", uuid);
        Pair(identity, "Nombre emisor:", Person(emisor), "No. de serie del CSD:", A(rootElement, "NoCertificado"));
        Pair(identity, "RFC receptor:", Need(receptor, "Rfc"), "Código postal, fecha y hora de emisión:",
            A(rootElement, "LugarExpedicion") + " " + Need(rootElement, "Fecha"));
        Pair(identity, "Nombre receptor:", Person(receptor), "Efecto de comprobante:", Type(Need(rootElement, "TipoDeComprobante")));
        Pair(identity, "Código postal del receptor:", A(receptor, "DomicilioFiscalReceptor"),
            "Régimen fiscal:", Catalog("Regimen", A(emisor, "RegimenFiscal")));
        // Known export codes are spelled out, and any other value is printed as given.
        Pair(identity, "Régimen fiscal receptor:", Catalog("Regimen", A(receptor, "RegimenFiscalReceptor")),
            "Exportación:", A(rootElement, "Exportacion") switch
            {"01" => "No aplica (01)", "02" => "Definitiva (02)", "03" => "Temporal (03)", var x => x});
        Pair(identity, "Uso CFDI:", Catalog("Uso", A(receptor, "UsoCFDI")), "Serie / folio:", string.Join(" / ",
            new[] { A(rootElement, "Serie"), A(rootElement, "Folio") }.Where(x => x.Length > 0)));
        }
        Title("Conceptos");
        // Nine columns for the general concept table, one per caption below.
        var widths = new[] { 2.03, 2.03, 2.03, 2.03, 2.03, 2.29, 2.79, 2.79, 2.79 };
        foreach (var concept in conceptos)
        {
            token.ThrowIfCancellationRequested();
            // Payroll concepts get a single ten-column table with the description inline (widths
            // sum to 20.83 cm), and no per-concept taxes or extra data; continue skips the general
            // layout.
            if (payroll != null)
            {
                var itemTable = section.AddTable();
                foreach (var width in new[] { 2.05, 2.05, 1.35, 1.6, 1.75, 3.65, 2.08, 2.08, 2.08, 2.14 })
                    itemTable.AddColumn(Unit.FromCentimeter(width));
                itemTable.Borders.Width = 0.3;
                var itemHeader = itemTable.AddRow();
                itemHeader.Shading.Color = Colors.LightGray;
                itemHeader.HeadingFormat = true;
                var itemCaptions = new[] { "Clave producto/servicio", "No. identificación", "Cantidad",
                    "Clave unidad", "Unidad", "Descripción", "Valor unitario", "Importe", "Descuento", "Objeto impuesto" };
                for (var i = 0; i < itemCaptions.Length; i++)
                {
                    var p = itemHeader.Cells[i].AddParagraph(itemCaptions[i]);
                    p.Format.Font.Bold = true; p.Format.Font.Size = 5.8;
                }
                var itemValues = new[]
                {
                    A(concept, "ClaveProdServ"), A(concept, "NoIdentificacion"), A(concept, "Cantidad"),
                    A(concept, "ClaveUnidad"), A(concept, "Unidad"), A(concept, "Descripcion"),
                    Money(A(concept, "ValorUnitario")), Money(A(concept, "Importe")),
                    A(concept, "Descuento").Length == 0 ? "" : Money(A(concept, "Descuento")), ObjectTax(A(concept, "ObjetoImp"))
                };
                var itemRow = itemTable.AddRow();
                for (var i = 0; i < itemValues.Length; i++)
                    itemRow.Cells[i].AddParagraph(Break(itemValues[i], 24)).Format.Font.Size = 6;
                continue;
            }
            var table = section.AddTable();
            foreach (var width in widths) table.AddColumn(Unit.FromCentimeter(width));
            table.Borders.Width = 0.3;
            var row = table.AddRow();
            row.Shading.Color = Colors.LightGray; row.HeadingFormat = true;
            var captions = new[] { "Clave del producto y/o servicio", "No. identificación", "Cantidad",
                "Clave de unidad", "Unidad", "Valor unitario", "Importe", "Descuento", "Objeto impuesto" };
            for (var i = 0; i < captions.Length; i++)
            {
                var p = row.Cells[i].AddParagraph(captions[i]);
                p.Format.Font.Bold = true; p.Format.Font.Size = 6.1;
            }
            var values = new[]{A(concept,"ClaveProdServ"),A(concept,"NoIdentificacion"),
                A(concept,"Cantidad"),A(concept,"ClaveUnidad"),A(concept,"Unidad"),
                Money(A(concept,"ValorUnitario")),Money(A(concept,"Importe")),
                A(concept,"Descuento").Length == 0 ? "" : Money(A(concept,"Descuento")),
                ObjectTax(A(concept,"ObjetoImp"))};
            var valueRow = table.AddRow();
            for (var i = 0; i < values.Length; i++) valueRow.Cells[i].AddParagraph(Break(values[i], 22));
            // Cells 0..4 merge for the description and cells 5..8 for the taxes, splitting the
            // nine columns five and four.
            var description = table.AddRow();
            description.Shading.Color = Colors.LightGray;
            description.Cells[0].MergeRight = 4;
            description.Cells[5].MergeRight = 3;
            description.Cells[0].AddParagraph("Descripción").Format.Font.Bold = true;
            description.Cells[5].AddParagraph("Impuestos por concepto").Format.Font.Bold = true;
            var impuestos = concept.Element(C + "Impuestos");
            var taxes = new List<string>();
            // Each transfer and withholding line becomes one text: tax name, kind, base, factor
            // type, rate as a percentage and amount, separated by bars.
            foreach (var item in new[] { ("Traslado", impuestos?.Element(C + "Traslados")?.Elements(C + "Traslado")),
                ("Retención", impuestos?.Element(C + "Retenciones")?.Elements(C + "Retencion")) })
                foreach (var tax in item.Item2 ?? [])
                    taxes.Add(Tax((string?)tax.Attribute("Impuesto") ?? "") + " | " + item.Item1 + " | " +
                              "Base " + A(tax, "Base") + " | " + A(tax, "TipoFactor") + " | " +
                              Rate(A(tax, "TasaOCuota")) + " | " + A(tax, "Importe"));
            // The description is cut into pieces of at most 750 characters, each its own table
            // row, so a page break can fall between pieces.
            var descripcion = (string?)concept.Attribute("Descripcion") ?? "";
            var segments = new List<string>();
            for (var i = 0; i < descripcion.Length;)
            {
                var size = Math.Min(750, descripcion.Length - i);
                // Only pieces that are not the last look for a space, searching backward within
                // the window, and a cut there is used only if it keeps at least 250 characters.
                // For 1000 characters with the last space at index 600, the first piece is 601
                // characters (space included) and the second 399; with the only space at index 100
                // the cut stays at 750.
                if (i + size < descripcion.Length)
                {
                    var split = descripcion.LastIndexOf(' ', i + size - 1, size);
                    if (split >= i + 250) size = split - i + 1;
                }
                segments.Add(descripcion.Substring(i, size));
                i += size;
            }
            // An empty description still yields one row, so the taxes cell is always printed.
            if (segments.Count == 0) segments.Add("");
            for (var i = 0; i < segments.Count; i++)
            {
                var row2 = table.AddRow(); row2.VerticalAlignment = VerticalAlignment.Top;
                row2.Cells[0].MergeRight = 4; row2.Cells[5].MergeRight = 3;
                var text = (i == 0 ? "" : "Descripción (continuación): ") + segments[i];
                var paragraph = row2.Cells[0].AddParagraph(Break(text, 90));
                if (NeedsCjk(text)) paragraph.Format.Font.Name = "Malgun Gothic";
                // Taxes go only beside the first description piece; continuation rows leave that
                // cell empty.
                if (i == 0) row2.Cells[5].AddParagraph(taxes.Count == 0 ? "Sin desglose de impuestos en este concepto"
                    : string.Join("\n", taxes));
            }
            var extras = new List<string>();
            foreach (var predial in concept.Elements(C + "CuentaPredial"))
                extras.Add("Cuenta predial: " + A(predial, "Numero"));
            foreach (var customs in concept.Elements(C + "InformacionAduanera"))
                extras.Add("Pedimento: " + A(customs, "NumeroPedimento"));
            // Parte elements are printed with every attribute as "name value", joined by
            // semicolons.
            foreach (var part in concept.Elements(C + "Parte"))
                extras.Add("Parte: " + string.Join("; ",
                    part.Attributes().Select(a => a.Name.LocalName + " " + a.Value)));
            if (extras.Count > 0)
            {
                var extraRow = table.AddRow();
                extraRow.Cells[0].MergeRight = 8;
                extraRow.Cells[0].AddParagraph(Break(string.Join(" | ", extras), 90));
            }
            // The table is held on one page only when small: a single description piece, at most
            // 12 tax lines and at most 400 characters of extra data. Larger tables may break, but
            // KeepWith keeps the caption row with the values row and the description header.
            table.KeepTogether = descripcion.Length <= 750 && taxes.Count <= 12 &&
                extras.Sum(x => x.Length) <= 400;
            row.KeepWith = 2;
        }
        // Amounts block for non-payroll layouts only; the two columns of 10.41 and 10.42 cm fill
        // the 20.83 cm width.
        if (payroll == null)
        {
            Title("Importes y pago");
            var sum = section.AddTable();
            sum.AddColumn(Unit.FromCentimeter(10.41)); sum.AddColumn(Unit.FromCentimeter(10.42));
            var r = sum.AddRow(); r.VerticalAlignment = VerticalAlignment.Top;
            var currency = A(rootElement, "Moneda");
            r.Cells[0].AddParagraph("Moneda: " + Catalog("Moneda", currency));
            r.Cells[0].AddParagraph("Forma de pago: " + Catalog("Forma", A(rootElement, "FormaPago")));
            r.Cells[0].AddParagraph("Método de pago: " + A(rootElement, "MetodoPago") switch
            {"PUE" => "Pago en una sola exhibición (PUE)","PPD" => "Pago en parcialidades o diferido (PPD)",var x => Display(x)});
            // Writes one right-aligned "name    $ amount" line into the right-hand cell,
            // formatting the amount with Money.
            void Add(string name, string value, bool bold = false)
            {
                var p = r.Cells[1].AddParagraph(name + "    $ " + Money(value));
                p.Format.Alignment = ParagraphAlignment.Right; p.Format.Font.Bold = bold;
            }
            Add("Subtotal", Need(rootElement, "SubTotal"));
            if (A(rootElement, "Descuento").Length > 0) Add("Descuento", A(rootElement, "Descuento"));
            var taxes = rootElement.Element(C + "Impuestos");
            // Every document-level tax line is listed separately with its rate, e.g. a transfer of
            // tax 002 at 0.160000 is labeled "Impuestos trasladados IVA 16%".
            foreach (var item in new (string Kind, IEnumerable<XElement>? Items)[]
                     { ("Impuestos trasladados", taxes?.Element(C + "Traslados")?.Elements(C + "Traslado")),
                         ("Impuestos retenidos", taxes?.Element(C + "Retenciones")?.Elements(C + "Retencion")) })
                foreach (var tax in item.Items ?? [])
                    Add(item.Kind + " " + Tax(A(tax, "Impuesto")) + " " + Rate(A(tax, "TasaOCuota")),
                        A(tax, "Importe"));
            // Total is mandatory; only its label changes for payment CFDI.
            Add(current.Type == "P" ? "Total del CFDI de pago" : "Total", Need(rootElement, "Total"), true);
        }
        // The summary prints the document Total beside MontoTotalPagos from the complement without
        // combining them, and the fixed note below states that amounts in different currencies are
        // not added.
        if (payments != null)
        {
            Title("Resumen de pagos 2.0");
            var totals = payments.Element(P + "Totales");
            section.AddParagraph("Total documental del CFDI de pago: " + Money(A(rootElement, "Total")) + " " +
                Display(A(rootElement, "Moneda")) + ". MontoTotalPagos del complemento (MXN): " +
                Display(A(totals, "MontoTotalPagos")) + ".").Format.Font.Bold = true;
            section.AddParagraph("Cada Pago conserva su MonedaP y cada DoctoRelacionado su MonedaDR. Los impuestos DR y P se muestran por separado; no se suman monedas diferentes ni se interpreta el total documental cero como pago cero.");
        }
        if (payments != null)
        {
            // Fields prints only each element's own attributes; child elements are handled by the
            // calls that follow. Payments are numbered from 1 and related documents as
            // payment.document, so the second related document of the first payment is titled
            // "Documento relacionado 1.2 — " plus its IdDocumento.
            Fields("Montos totales de los pagos (MXN)", payments.Element(P + "Totales"));
            foreach (var pagoValue in payments.Elements(P + "Pago").Select((x, i) => (x, i + 1)))
            {
                var pago = pagoValue.x;
                var n = pagoValue.Item2;
                Fields("Información del pago " + n + " — importe en " + Display(A(pago, "MonedaP")), pago);
                var pi = pago.Element(P + "ImpuestosP");
                // separated=true draws each value as its own boxed cell with thin spacer columns
                // between them.
                TaxTable("Traslados del pago " + n,
                    pi?.Element(P + "TrasladosP")?.Elements(P + "TrasladoP") ?? [],
                    ["BaseP", "ImpuestoP", "TipoFactorP", "TasaOCuotaP", "ImporteP"],
                    ["Base", "Impuesto", "Tipo factor", "Tasa o cuota", "Importe"], true);
                TaxTable("Retenciones del pago " + n,
                    pi?.Element(P + "RetencionesP")?.Elements(P + "RetencionP") ?? [],
                    ["ImpuestoP", "ImporteP"], ["Impuesto", "Importe"], true);
                foreach (var docValue in pago.Elements(P + "DoctoRelacionado").Select((x, i) => (x, i + 1)))
                {
                    var doc = docValue.x;
                    var m = docValue.Item2;
                    Fields("Documento relacionado " + n + "." + m + " — " + A(doc, "IdDocumento"), doc);
                    var di = doc.Element(P + "ImpuestosDR");
                    TaxTable("Traslados del documento relacionado " + n + "." + m,
                        di?.Element(P + "TrasladosDR")?.Elements(P + "TrasladoDR") ?? [],
                        ["BaseDR", "ImpuestoDR", "TipoFactorDR", "TasaOCuotaDR", "ImporteDR"],
                        ["Base", "Impuesto", "Tipo factor", "Tasa o cuota", "Importe"], true);
                    TaxTable("Retenciones del documento relacionado " + n + "." + m,
                        di?.Element(P + "RetencionesDR")?.Elements(P + "RetencionDR") ?? [],
                        ["BaseDR", "ImpuestoDR", "ImporteDR"], ["Base", "Impuesto", "Importe"], true);
                }
            }
        }
        // Payroll amounts appear in order: perceptions, deductions, other payments, then a
        // grand-totals table whose net line is the Comprobante Total.
        if (payroll != null)
        {
            var p = payroll.Element(N + "Percepciones"); var d = payroll.Element(N + "Deducciones");
            var other = payroll.Element(N + "OtrosPagos");
            Line();
            // TaxTable serves here as a generic attribute table; with no Percepciones the list is
            // empty and nothing, not even the title, is printed.
            TaxTable("Percepciones", p?.Elements(N + "Percepcion") ?? [],
                ["TipoPercepcion", "Clave", "Concepto", "ImporteGravado", "ImporteExento"],
                ["Tipo de percepción", "Clave", "Concepto", "Importe gravado", "Importe exento"]);
            if (p != null)
            {
                var totalP = section.AddParagraph("Total percepciones: $ " + Money(A(payroll, "TotalPercepciones")));
                totalP.Format.Alignment = ParagraphAlignment.Right; totalP.Format.Font.Bold = true;
                Totals("Total percepciones", [("Total sueldos", A(p, "TotalSueldos")),
                    ("Total exento", A(p, "TotalExento")), ("Total gravado", A(p, "TotalGravado"))]);
            }
            if (d != null)
            {
                Line();
                TaxTable("Deducciones", d.Elements(N + "Deduccion"), ["TipoDeduccion", "Clave", "Concepto", "Importe"],
                    ["Tipo de deducción", "Clave", "Concepto", "Importe"]);
                var totalD = section.AddParagraph("Total deducciones: $ " + Money(A(payroll, "TotalDeducciones")));
                totalD.Format.Alignment = ParagraphAlignment.Right; totalD.Format.Font.Bold = true;
                Totals("Total deducciones", [("Otras deducciones", A(d, "TotalOtrasDeducciones")),
                    ("Impuestos retenidos", A(d, "TotalImpuestosRetenidos"))]);
            }
            if (other != null)
            {
                Line();
                TaxTable("Otros pagos", other.Elements(N + "OtroPago"), ["TipoOtroPago", "Clave", "Concepto", "Importe"],
                    ["Tipo otro pago", "Clave", "Concepto", "Importe"]);
                var total = section.AddParagraph("Total otros pagos: $ " + Money(A(payroll, "TotalOtrosPagos")));
                total.Format.Alignment = ParagraphAlignment.Right; total.Format.Font.Bold = true;
                // Descendants finds SubsidioAlEmpleo at any depth under OtrosPagos, and each one
                // gets its own totals table.
                foreach (var subsidio in other.Descendants(N + "SubsidioAlEmpleo"))
                    Totals("Subsidio al empleo", [("Subsidio causado", A(subsidio, "SubsidioCausado"))]);
            }
            Line();
            // The net amount uses Need, so a payroll document without Total throws here.
            Totals("Totales nómina", [("Total percepciones", A(payroll, "TotalPercepciones")),
                ("Total otros pagos", A(payroll, "TotalOtrosPagos")), ("Total deducciones", A(payroll, "TotalDeducciones"))],
                Need(rootElement, "Total"));
        }
        // Each CfdiRelacionados group gets its own title, relation type and list of UUIDs.
        foreach (var related in rootElement.Elements(C + "CfdiRelacionados"))
        {
            Title("CFDI relacionados (distintos de DoctoRelacionado del pago)");
            section.AddParagraph("Tipo de relación: " + Catalog("Relacion", A(related, "TipoRelacion")));
            foreach (var uuidNode in related.Elements(C + "CfdiRelacionado"))
                section.AddParagraph("UUID relacionado: " + A(uuidNode, "UUID"));
        }
        // Prints only the attributes not already shown elsewhere, compared by local name, by
        // handing Fields a temporary element that carries just those leftovers. Nothing is printed
        // for a null element or when no attributes remain.
        void Optional(string title, XElement? element, params string[] shown)
        {
            if (element == null) return;
            var attrs = element.Attributes().Where(a => !a.IsNamespaceDeclaration && !shown.Contains(a.Name.LocalName, StringComparer.Ordinal)).ToArray();
            if (attrs.Length != 0) Fields(title, new XElement(element.Name, attrs));
        }
        // Walks the element and all its descendants: one with attributes gets a Fields table, a
        // text-only leaf gets a paragraph, and an element holding only child elements prints
        // nothing of its own.
        void Unexpected(XElement branch)
        {
            foreach (var node in branch.DescendantsAndSelf())
            {
                token.ThrowIfCancellationRequested();
                if (node.Attributes().Any(a => !a.IsNamespaceDeclaration))
                    Fields("Dato adicional: " + node.Name.LocalName, node);
                else if (!node.HasElements && !string.IsNullOrWhiteSpace(node.Value))
                    section.AddParagraph(node.Name.LocalName + ": " + Break(node.Value, 90));
            }
        }
        if (payments != null)
        {
            Optional("Otros datos de Pagos 2.0", payments, "Version");
            // Names already rendered by the payments section; any other descendant that is not
            // under one of them is printed through Unexpected, so payment data is not silently
            // dropped.
            var paid = new HashSet<XName> { P + "Totales", P + "Pago", P + "DoctoRelacionado", P + "ImpuestosP",
                P + "TrasladosP", P + "TrasladoP", P + "RetencionesP", P + "RetencionP", P + "ImpuestosDR",
                P + "TrasladosDR", P + "TrasladoDR", P + "RetencionesDR", P + "RetencionDR" };
            foreach (var node in payments.Descendants().Where(x => !paid.Contains(x.Name) && !x.Ancestors().Any(a => paid.Contains(a.Name))))
                Unexpected(node);
        }
        if (payroll != null)
        {
            // Each list names the attributes already printed in the payroll tables, so only the
            // remaining ones appear.
            Optional("Otros datos generales de nómina", payroll, "Version", "TipoNomina", "FechaPago",
                "FechaInicialPago", "FechaFinalPago", "NumDiasPagados", "TotalPercepciones", "TotalDeducciones",
                "TotalOtrosPagos");
            Optional("Otros datos del emisor de nómina", payroll.Element(N + "Emisor"), "RegistroPatronal", "RfcPatronOrigen");
            Optional("Otros datos del receptor de nómina", payroll.Element(N + "Receptor"), "NumSeguridadSocial", "Curp",
                "NumEmpleado", "Puesto", "RiesgoPuesto", "Antigüedad", "FechaInicioRelLaboral", "TipoContrato",
                "TipoRegimen", "PeriodicidadPago", "ClaveEntFed", "SalarioDiarioIntegrado", "SalarioBaseCotApor");
            Optional("Otras clases de percepciones", payroll.Element(N + "Percepciones"), "TotalSueldos", "TotalGravado", "TotalExento");
            Optional("Otros totales de deducciones", payroll.Element(N + "Deducciones"), "TotalOtrasDeducciones", "TotalImpuestosRetenidos");
            var represented = new HashSet<XName> { N + "Emisor", N + "Receptor", N + "Percepciones", N + "Percepcion",
                N + "Deducciones", N + "Deduccion", N + "OtrosPagos", N + "OtroPago", N + "SubsidioAlEmpleo" };
            // Only direct children of Nomina outside the represented set are passed on, so unknown
            // payroll branches are printed once from their top element.
            foreach (var node in payroll.Descendants().Where(x => x.Parent == payroll && !represented.Contains(x.Name) &&
                         !x.Ancestors().Any(a => a != payroll && represented.Contains(a.Name))))
                Unexpected(node);
        }
        // Every other complement besides the stamp, payroll and payments is printed as a generic
        // path table.
        foreach (var node in rootElement.Element(C + "Complemento")?.Elements() ?? [])
            if (node != stamp && node != payroll && node != payments)
                Complement("Complemento: " + node.Name.LocalName, node);
        Title("Sellos y certificación");
        // Prints a bold label and the seal value wrapped every 86 characters, showing the
        // placeholder when the seal is missing.
        void Seal(string label, string value)
        {
            var p = section.AddParagraph();
            p.AddFormattedText(label + "\n", TextFormat.Bold);
            p.AddText(Break(Display(value), 86));
            p.Format.SpaceAfter = Unit.FromPoint(7);
            p.Format.Font.Size = 6.4;
        }
        Seal("Sello digital del CFDI:", A(rootElement, "Sello"));
        Seal("Sello digital del SAT:", A(stamp, "SelloSAT"));
        var qrTable = section.AddTable();
        // 3.53 cm for the QR image and 17.3 cm for the stamp details, together the 20.83 cm width.
        qrTable.AddColumn(Unit.FromCentimeter(3.53)); qrTable.AddColumn(Unit.FromCentimeter(17.3));
        var qrRow = qrTable.AddRow(); qrRow.VerticalAlignment = VerticalAlignment.Top;
        // The QR encodes the verification URI built from the original bytes at error-correction
        // level M, rendered as PNG at 4 pixels per module.
        using (var qrData = QRCodeGenerator.GenerateQrCode(SatQueryExpression.FromXml(original).VerificationUri.AbsoluteUri,
            QRCodeGenerator.ECCLevel.M))
        using (var qrGraphic = new PngByteQRCode(qrData))
        {
            var png = qrGraphic.GetGraphic(4);
            // ??= sets the process-wide image loader only once; MigraDoc needs it to load images
            // from in-memory bytes. The image name derives from the PNG's SHA-256, so each
            // distinct image gets its own name.
            ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            var image = qrRow.Cells[0].AddImage(ImageSource.FromBinary("qr-" + Convert.ToHexString(SHA256.HashData(png)) + ".png", () => png));
            image.Width = Unit.FromCentimeter(2.7); image.Height = Unit.FromCentimeter(2.7);
        }
        // The certification chain text comes from CfdiPdfRenderer.Chain over the stamp and is
        // wrapped every 92 characters.
        var chain = CfdiPdfRenderer.Chain(stamp);
        qrRow.Cells[1].AddParagraph("Cadena original del complemento de certificación digital del SAT:").Format.Font.Bold = true;
        qrRow.Cells[1].AddParagraph(Break(chain, 92));
        qrRow.Cells[1].AddParagraph("RFC proveedor de certificación: " + Display(A(stamp, "RfcProvCertif")) + "    Fecha y hora de certificación: " + Display(A(stamp, "FechaTimbrado")));
        qrRow.Cells[1].AddParagraph("No. serie certificado SAT: " + Display(A(stamp, "NoCertificadoSAT")));
        var note = section.AddParagraph("Representación local del XML; vigencia SAT no consultada. QR de consulta del propio comprobante.");
        note.Format.Font.Size = 6.4; note.Format.SpaceBefore = Unit.FromPoint(6);
        // Adds the centered legend and a right-aligned "Página X de Y" whose page fields are
        // filled in at render time.
        void Footer(HeaderFooter destination)
        {
            var legend = destination.AddParagraph("Este documento es una representación impresa de un CFDI");
            legend.Format.Alignment = ParagraphAlignment.Center; legend.Format.Font.Size = 6.5;
            var page = destination.AddParagraph("Página "); page.Format.Alignment = ParagraphAlignment.Right;
            page.Format.Font.Size = 6.5; page.AddPageField(); page.AddText(" de "); page.AddNumPagesField();
        }
        Footer(section.Footers.Primary);
        // Needed because a different first page was enabled for non-payroll documents; otherwise
        // page one would have no footer.
        if (current.Type != "N") Footer(section.Footers.FirstPage);
        token.ThrowIfCancellationRequested();
        // true requests Unicode font encoding, which accented and CJK text need.
        var renderer = new PdfDocumentRenderer(true) { Document = document }; renderer.RenderDocument();
        // The page limit is checked only after the full layout, since the page count is known only
        // then.
        if (renderer.PdfDocument.PageCount > 250)
            throw new FormatException("El comprobante supera 250 páginas; se conserva el XML original.");
        using var memory = new MemoryStream();
        // false leaves the stream open so its bytes can be copied out.
        renderer.PdfDocument.Save(memory, false);
        return memory.ToArray();

        // One four-column row: bold labels in cells 0 and 2, values in 1 and 3 passed through
        // Display and wrapped at 90. The font switch tests the raw value, so placeholders never
        // trigger it.
        void Pair(Table table, string leftLabel, string leftValue, string rightLabel, string rightValue)
        {
            var row = table.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            row.Cells[0].AddParagraph(leftLabel).Format.Font.Bold = true;
            var left = row.Cells[1].AddParagraph(Break(Display(leftValue), 90));
            if (NeedsCjk(leftValue)) left.Format.Font.Name = "Malgun Gothic";
            row.Cells[2].AddParagraph(rightLabel).Format.Font.Bold = true;
            var right = row.Cells[3].AddParagraph(Break(Display(rightValue), 90));
            if (NeedsCjk(rightValue)) right.Format.Font.Name = "Malgun Gothic";
        }

        // KeepWithNext keeps a heading on the same page as the content it introduces.
        void Title(string title)
        {
            var p = section.AddParagraph(title);
            p.Format.Font.Size = 9; p.Format.Font.Bold = true;
            p.Format.SpaceBefore = Unit.FromPoint(9); p.Format.SpaceAfter = Unit.FromPoint(5);
            p.Format.KeepWithNext = true;
        }

        // Lists every non-namespace attribute of the element, two label/value pairs per row;
        // widths 4.6 + 5.8 + 4.6 + 5.83 = 20.83 cm. The heading stays with up to four rows: 5
        // attributes give 3 rows, so KeepWith 3, while 20 give 10, capped at 4. The table is kept
        // whole only with at most 12 attributes totalling under 1500 characters, and an odd count
        // leaves the last right-hand pair empty.
        void Fields(string title, XElement? element)
        {
            if (element == null) return;
            var attrs = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray();
            var table = section.AddTable();
            foreach (var width in new[] { 4.6, 5.8, 4.6, 5.83 })
                table.AddColumn(Unit.FromCentimeter(width));
            var header = table.AddRow(); header.Cells[0].MergeRight = 3; header.HeadingFormat = true;
            var titleParagraph = header.Cells[0].AddParagraph(title);
            titleParagraph.Format.Font.Bold = true;
            titleParagraph.Format.Font.Size = 9;
            titleParagraph.Format.SpaceBefore = Unit.FromPoint(9);
            titleParagraph.Format.SpaceAfter = Unit.FromPoint(5);
            header.KeepWith = Math.Min(4, (attrs.Length + 1) / 2);
            table.KeepTogether = attrs.Length <= 12 && attrs.Sum(a => a.Value.Length) < 1500;
            foreach (var chunk in attrs.Chunk(2))
            {
                var row = table.AddRow(); row.VerticalAlignment = VerticalAlignment.Top;
                for (var i = 0; i < chunk.Length; i++)
                {
                    row.Cells[i * 2].AddParagraph(FieldLabel(chunk[i].Name.LocalName) + ":").Format.Font.Bold = true;
                    var paragraph = row.Cells[i * 2 + 1].AddParagraph(Break(FieldValue(chunk[i].Name.LocalName, chunk[i].Value), 50));
                    if (NeedsCjk(chunk[i].Value)) paragraph.Format.Font.Name = "Malgun Gothic";
                }
            }
        }

        // Tabulates the chosen attributes of each node under a title, returning before the title
        // when there are no nodes. In separated mode 0.24 cm spacers sit between data columns:
        // five attributes give (20.83 - 4 x 0.24) / 5 = 3.974 cm each, and data cells sit at even
        // indexes. Attributes outside the chosen list go into a full-width row under their node,
        // so none are dropped.
        void TaxTable(string title, IEnumerable<XElement> nodes, string[] attrs, string[] captions, bool separated = false)
        {
            var nodeList = nodes.ToArray(); if (nodeList.Length == 0) return;
            Title(title);
            var table = section.AddTable();
            var spacerWidth = separated ? .24 : 0;
            for (var i = 0; i < attrs.Length; i++)
            {
                table.AddColumn(Unit.FromCentimeter((20.83 - spacerWidth * (attrs.Length - 1)) / attrs.Length));
                if (separated && i < attrs.Length - 1) table.AddColumn(Unit.FromCentimeter(spacerWidth));
            }
            // Only the non-separated table has table-wide borders; separated mode borders each
            // data cell on its own so the spacers stay unboxed.
            if (!separated) table.Borders.Width = 0.3;
            var r = table.AddRow(); r.HeadingFormat = true; r.Shading.Color = Colors.LightGray;
            for (var i = 0; i < attrs.Length; i++)
            {
                var cell = r.Cells[separated ? i * 2 : i];
                if (separated) cell.Borders.Width = 0.3;
                var paragraph = cell.AddParagraph(captions[i]);
                paragraph.Format.Font.Bold = true; paragraph.Format.Font.Size = 6.4;
            }
            foreach (var n in nodeList)
            {
                var row = table.AddRow();
                for (var i = 0; i < attrs.Length; i++)
                {
                    var value = A(n, attrs[i]);
                    var cell = row.Cells[separated ? i * 2 : i];
                    if (separated) cell.Borders.Width = 0.3;
                    var valueParagraph = cell.AddParagraph(Break(FieldValue(attrs[i], value), 35));
                    valueParagraph.Format.Font.Size = 6.4;
                    if (NeedsCjk(value)) valueParagraph.Format.Font.Name = "Malgun Gothic";
                }
                var extras = n.Attributes().Where(a => !a.IsNamespaceDeclaration && !attrs.Contains(a.Name.LocalName)).ToArray();
                if (extras.Length != 0)
                {
                    var extra = table.AddRow();
                    // Spans every column, spacers included.
                    extra.Cells[0].MergeRight = table.Columns.Count - 1;
                    extra.Cells[0].AddParagraph(Break(string.Join("  |  ", extras.Select(a => FieldLabel(a.Name.LocalName) + ": " + a.Value)), 90));
                }
            }
        }
        // Draws a horizontal rule as an empty paragraph with a bottom border.
        void Line()
        {
            var p = section.AddParagraph();
            p.Format.SpaceBefore = Unit.FromPoint(8); p.Format.SpaceAfter = Unit.FromPoint(5);
            p.Format.Borders.Bottom.Width = 1; p.Format.Borders.Bottom.Color = Colors.Black;
        }
        // Builds one table kept on a single page: a merged heading, a row of centered names and a
        // row of Money-formatted amounts in equal columns dividing 20.83 cm. An optional
        // right-aligned net line is added, and an empty values array prints nothing.
        void Totals(string title, (string Name, string Value)[] values, string? net = null)
        {
            if (values.Length == 0) return;
            var table = section.AddTable();
            foreach (var _ in values) table.AddColumn(Unit.FromCentimeter(20.83 / values.Length));
            table.Borders.Width = .3; table.KeepTogether = true;
            var heading = table.AddRow(); heading.Cells[0].MergeRight = values.Length - 1;
            heading.HeadingFormat = true;
            var paragraph = heading.Cells[0].AddParagraph(title);
            paragraph.Format.Font.Bold = true; paragraph.Format.Font.Size = 9;
            paragraph.Format.SpaceBefore = Unit.FromPoint(8); paragraph.Format.SpaceAfter = Unit.FromPoint(4);
            var names = table.AddRow();
            var amounts = table.AddRow();
            for (var i = 0; i < values.Length; i++)
            {
                var name = names.Cells[i].AddParagraph(values[i].Name);
                name.Format.Font.Bold = true; name.Format.Alignment = ParagraphAlignment.Center;
                var amount = amounts.Cells[i].AddParagraph(Money(values[i].Value));
                amount.Format.Alignment = ParagraphAlignment.Center;
            }
            if (net != null)
            {
                var row = table.AddRow(); row.Cells[0].MergeRight = values.Length - 1;
                var p = row.Cells[0].AddParagraph("IMPORTE NETO     $ " + Money(net));
                p.Format.Alignment = ParagraphAlignment.Right; p.Format.Font.Bold = true;
                p.Format.SpaceBefore = Unit.FromPoint(7);
            }
        }
        // Prints every element of the complement, itself included, as rows of path and data.
        // Attributes appear as "name: value", a text-only leaf as "Texto: ...", and elements with
        // neither are skipped. Entries go five per row, so an element with 12 attributes fills
        // three rows, each repeating its path.
        void Complement(string title, XElement node)
        {
            Title(title);
            var table = section.AddTable();
            table.AddColumn(Unit.FromCentimeter(5)); table.AddColumn(Unit.FromCentimeter(15.83));
            table.Borders.Width = 0.3;
            var header = table.AddRow();
            header.Shading.Color = Colors.LightGray;
            header.Cells[0].AddParagraph("Sección").Format.Font.Bold = true;
            header.Cells[1].AddParagraph("Datos presentes en XML").Format.Font.Bold = true;
            foreach (var item in node.DescendantsAndSelf())
            {
                token.ThrowIfCancellationRequested();
                // The path runs from the topmost ancestor down to the item, with ElementName
                // numbering repeated siblings, e.g. "... / Complemento / X / Y [2]".
                var path = string.Join(" / ", item.AncestorsAndSelf().Reverse().Select(ElementName));
                var entries = item.Attributes().Where(x => !x.IsNamespaceDeclaration)
                    .Select(x => x.Name.LocalName + ": " + x.Value).ToArray();
                if (entries.Length == 0 && !item.HasElements && !string.IsNullOrWhiteSpace(item.Value))
                    entries = ["Texto: " + item.Value];
                if (entries.Length == 0) continue;
                foreach (var chunk in entries.Chunk(5))
                {
                    var row = table.AddRow();
                    row.Cells[0].AddParagraph(Break(path, 42));
                    row.Cells[1].AddParagraph(Break(string.Join(" | ", chunk), 90));
                }
            }
        }
    }
    /// <summary>
    /// Returns null when the entry is missing, so callers treat absent parts as empty; malformed
    /// XML in an existing entry still throws from XElement.Load.
    /// </summary>
    internal static XElement? ZipXml(ZipArchive z, string path)
    {
        var e = z.GetEntry(path);
        if (e == null) return null;
        using var s = e.Open();
        return XElement.Load(s);
    }
}
