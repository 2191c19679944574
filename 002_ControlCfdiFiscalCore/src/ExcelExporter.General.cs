/*
 * Builds the general CFDI workbook from a dossier and writes it through Fiscal601ReportWorkbook.
 * ExportGeneral, ExportGeneralDownload and WriteGeneral differ only in whether download coverage
 * and a reference RFC are passed to General. General fills one importer row per document and the
 * per-concept, tax, payment, relation and finding tables from the same document list. Emitidos,
 * Recibidos and Resumen Fiscal hold formulas over the importer's fixed cells, so the importer
 * layout (row 2 for the RFC, data from row 5, heading order) must not move. Every formula also
 * carries a cached value computed here from the same rows, so the workbook shows results before
 * Excel recalculates.
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// The general CFDI workbook: always fourteen sheets, "Importador CFDI" second with its headings on
/// row 4 and one row per UUID from row 5 (total in L, UUID in AD), and the reference RFC in D2.
/// </summary>
public static partial class ExcelExporter
{
    /// <summary>
    /// The three selectable formats with the name and description shown to the user; General looks
    /// up the chosen format's name here, so a format missing from this list makes that lookup
    /// throw.
    /// </summary>
    public static IEnumerable<GeneralExcelFormatChoice> GeneralFormats { get; } = Array.AsReadOnly(new GeneralExcelFormatChoice[]
    {
        new(GeneralExcelFormat.Summary, "Resumen", "Un renglón por CFDI con importes, pagos, relaciones, hallazgos y resumen fiscal; sin detalle de conceptos ni impuestos."),
        new(GeneralExcelFormat.Concepts, "Con conceptos", "El resumen más un renglón por concepto de cada CFDI."),
        new(GeneralExcelFormat.Complete, "Completo", "El resumen, los conceptos y cada impuesto trasladado o retenido por comprobante, concepto y pago.")
    });

    /// <summary>
    /// Plain local conversion: no download coverage and no reference RFC, so D2 stays blank and the
    /// cover asks the user to fill it.
    /// </summary>
    public static void ExportGeneral(Stream stream, Dossier dossier, GeneralExcelFormat format) => WriteGeneral(stream, dossier, format, null, null);

    /// <summary>
    /// Download variant: coverage fills the cover line and the coverage and metadata sheets, while
    /// the reference RFC is still left for the user.
    /// </summary>
    internal static void ExportGeneralDownload(Stream stream, Dossier dossier, GeneralExcelFormat format, GeneralDownloadCoverage coverage) => WriteGeneral(stream, dossier, format, coverage, null);

    /// <summary>
    /// Shared entry for every general export; the reference RFC arrives here already trimmed and
    /// upper-cased when it comes from the approved export.
    /// </summary>
    internal static void WriteGeneral(Stream stream, Dossier dossier, GeneralExcelFormat format, GeneralDownloadCoverage? coverage, string? referenceRfc)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        Fiscal601ReportWorkbook.Write(stream, General(dossier, format, coverage, referenceRfc), "Importador CFDI");
    }

    static readonly string[] ImporterHeadings =
    [
        "#", "Fecha emisión", "Tipo", "Tipo de comprobante", "RFC emisor", "Nombre emisor", "RFC receptor", "Nombre receptor", "Subtotal", "Descuento",
        "Impuestos trasladados", "Total", "Impuestos retenidos", "Moneda", "Tipo de cambio", "Total MXN", "Método de pago", "Forma de pago", "Uso CFDI", "Conceptos",
        "CFDI relacionados", "Pagos", "Complementos", "Hallazgos", "Bloquea revisión", "Revisión", "Motivo de revisión", "Archivo", "SHA-256", "UUID"
    ];

    internal static List<Fiscal601Sheet> General(Dossier dossier, GeneralExcelFormat format, GeneralDownloadCoverage? coverage, string? referenceRfc)
    {
        var docs = dossier.Documents;
        // last is the final importer data row: with 3 documents data fills rows 5 to 7, so last is
        // 7; with none it stays 5 so ranges such as $C$5:$C$5 are never inverted.
        int n = docs.Count, last = Math.Max(5, n + 4);
        // First throws InvalidOperationException when the format is not one of the three listed
        // choices.
        string choice = GeneralFormats.First(x => x.Value == format).Name;
        // Every detail table gets a title, a note, the format note and then its headings, which
        // puts the headings on row 4 and the data from row 5.
        Fiscal601Sheet Table(string name, string title, string note, params string[] headings)
        {
            var sheet = new Fiscal601Sheet(name, headings.Length);
            sheet.Text(Fiscal601RowKind.Title, title);
            sheet.Text(Fiscal601RowKind.Note, note);
            sheet.Text(Fiscal601RowKind.Note, "Formato " + choice + " · datos locales del XML; no confirma vigencia, pago ni deducibilidad.");
            sheet.Add(Fiscal601RowKind.Header, headings);
            return sheet;
        }
        // Adds only document-level taxes of the given kind and skips null amounts; the seed is
        // null, so with no amount at all the cell stays blank instead of showing 0. Amounts 16,
        // null and 4 give 20.
        static decimal? Sum(IEnumerable<TaxLine> taxes, string kind) => taxes.Where(t => t.Level == "Comprobante" && t.Kind == kind).Select(t => t.Amount).Aggregate((decimal?)null, (a, b) => b is null ? a : (a ?? 0) + b);

        var cover = new Fiscal601Sheet("Portada", 2, 3);
        cover.Text(Fiscal601RowKind.Title, "IMPORTADOR CFDI · LIBRO GENERAL");
        cover.Text(Fiscal601RowKind.Note, "Un renglón por UUID en Importador CFDI; las demás hojas detallan y resumen esos mismos renglones.");
        cover.Add(Fiscal601RowKind.Header, "Dato", "Valor");
        cover.Add(Fiscal601RowKind.Normal, "Formato", choice);
        cover.Add(Fiscal601RowKind.Normal, "Comprobantes (UUID únicos)", n);
        cover.Add(Fiscal601RowKind.Normal, "Entradas registradas", dossier.Outcomes.Count);
        // Without a reference RFC the cover carries the instruction to type one into D2.
        cover.Add(Fiscal601RowKind.Normal, "RFC de referencia", referenceRfc ?? "Sin referencia; escribe un RFC en 'Importador CFDI'!D2 para llenar Emitidos y Recibidos.");
        cover.Add(Fiscal601RowKind.Normal, "Cobertura de descarga", coverage is null ? "Conversión local sin descarga SAT" : "RFC " + coverage.Rfc + " · " + coverage.Rows.Count + " consultas");
        cover.Add(Fiscal601RowKind.Normal, "Generado UTC", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        cover.Add(Fiscal601RowKind.Normal, "Alcance", "Lectura documental de CFDI. Los importes se muestran en la moneda de cada comprobante; Total MXN usa el tipo de cambio del XML.");

        // Row order in the importer is fixed: title on row 1, the label and reference RFC on row 2
        // (the RFC lands in D2), the note on row 3, headings on row 4 and data from row 5.
        var importer = new Fiscal601Sheet("Importador CFDI", ImporterHeadings.Length);
        importer.Text(Fiscal601RowKind.Title, "IMPORTADOR CFDI");
        importer.Add(Fiscal601RowKind.Normal, "", "", "RFC de referencia", referenceRfc ?? "");
        importer.Text(Fiscal601RowKind.Note, "Datos desde la fila 5, un renglón por UUID. D2 elige el RFC que ordenan las hojas Emitidos y Recibidos.");
        importer.Add(Fiscal601RowKind.Header, ImporterHeadings);
        for (int i = 0; i < n; i++)
        {
            var e = docs[i]; var d = e.Document;
            // Values must follow ImporterHeadings one for one. Total MXN equals Total for MXN;
            // otherwise, with a positive exchange rate, it is Total times the rate rounded to two
            // places away from zero (1,000.50 at 17.1234 gives 17,131.96); with no usable rate the
            // cell is left blank.
            importer.Add(Fiscal601RowKind.Normal, i + 1, d.IssuedAt, d.Type, d.TypeLabel, d.IssuerRfc, d.IssuerName, d.ReceiverRfc, d.ReceiverName, d.Subtotal, d.Discount,
                Sum(d.Taxes, "Traslado"), d.Total, Sum(d.Taxes, "Retención"), d.Currency, d.ExchangeRate, d.Currency == "MXN" ? d.Total : d.ExchangeRate is > 0 ? Math.Round(d.Total * d.ExchangeRate.Value, 2, MidpointRounding.AwayFromZero) : null,
                d.PaymentMethod, d.PaymentForm, d.Usage, d.Concepts.Count, d.Relations.Count, d.Payments.Count, string.Join(", ", d.Complements),
                string.Join("; ", e.Findings.Select(f => f.Code)), e.BlocksReview, e.Review.ToString(), e.ReviewReason, e.FileName, e.Sha256, d.Uuid);
        }

        // Emitidos and Recibidos are live: a helper column A gathers the rows whose issuer or
        // receiver equals D2, and the other columns read those rows back. Cached values follow the
        // reference RFC given here.
        Fiscal601Sheet Direction(string name, string partyColumn, string counterRfc, string counterName)
        {
            // The direction sheets have no title rows: headings sit on row 1 and each result row k
            // on row k + 1.
            var sheet = new Fiscal601Sheet(name, 9, 1);
            sheet.Add(Fiscal601RowKind.Header, "Índice", "Fecha emisión", "Tipo", "RFC contraparte", "Nombre contraparte", "Subtotal", "Total", "Moneda", "UUID");
            // partyColumn picks the importer column compared with D2: E (issuer) for Emitidos, G
            // (receiver) for Recibidos.
            var parties = docs.Select(x => partyColumn == "E" ? x.Document.IssuerRfc : x.Document.ReceiverRfc).ToArray();
            // The returned values are positions in docs of the rows whose party matches the
            // reference RFC; they only feed the cached values, because the formulas themselves
            // read D2.
            int[] matches = DirectionSheetIndex.Matches(parties, referenceRfc ?? "");
            (string Column, Func<CfdiDocument, object?> Value)[] columns = [("B", d => d.IssuedAt), ("C", d => d.Type), (counterRfc, d => counterRfc == "E" ? d.IssuerRfc : d.ReceiverRfc), (counterName, d => counterName == "F" ? d.IssuerName : d.ReceiverName), ("I", d => d.Subtotal), ("L", d => d.Total), ("N", d => d.Currency), ("AD", d => d.Uuid)];
            // One formula row per document, at least one, so the formulas have room for every
            // match whichever RFC is typed into D2 later. With 4 documents and 1 match, rows 2 to
            // 5 are written, and only row 2 has a cached value.
            for (int k = 1; k <= Math.Max(1, n); k++)
            {
                int row = k + 1; var found = k <= matches.Length ? docs[matches[k - 1]].Document : null;
                // Column A holds the index formula; its cached value is the match's 1-based
                // position, the same number as the importer's # column, so docs index 2 caches 3.
                var cells = new List<Fiscal601Cell> { new(new Fiscal601Formula(DirectionSheetIndex.IndexFormula(partyColumn, row, n, "A"), found is null ? "" : matches[k - 1] + 1)) };
                // The other columns read the matched importer row back; dates are cached through
                // Fiscal601ReportWorkbook.Text instead of as a DateTime, and rows past the last
                // match cache an empty string.
                cells.AddRange(columns.Select(c => new Fiscal601Cell(new Fiscal601Formula(DirectionSheetIndex.ValueFormula(c.Column, row, n, "A"), found is null ? "" : c.Value(found) is DateTime t ? Fiscal601ReportWorkbook.Text(t) : c.Value(found)))));
                sheet.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Normal, cells));
            }
            return sheet;
        }

        var concepts = Table("Conceptos", "CONCEPTOS", "Un renglón por concepto.", "UUID", "Fecha emisión", "Tipo", "RFC emisor", "RFC receptor", "No.", "Clave producto/servicio", "Descripción", "Cantidad", "Valor unitario", "Importe", "Descuento", "Objeto de impuesto");
        var taxes = Table("Impuestos", "IMPUESTOS", "Traslados y retenciones por comprobante, concepto, pago y complemento local.", "UUID", "Nivel", "Concepto", "Tipo", "Impuesto", "Factor", "Base", "Tasa o cuota", "Importe");
        // This note is added after the headings, so in Resumen it sits where the concept rows
        // would be.
        if (format == GeneralExcelFormat.Summary) concepts.Text(Fiscal601RowKind.Note, "El formato Resumen no desglosa conceptos.");
        // Likewise, every format other than Completo leaves the tax table with this note under its
        // headings.
        if (format != GeneralExcelFormat.Complete) taxes.Text(Fiscal601RowKind.Note, "Sólo el formato Completo desglosa impuestos.");
        var payments = Table("Pagos", "PAGOS (REP)", "Documentos relacionados de cada complemento de pago.", "UUID REP", "No. pago", "Fecha de pago", "Moneda del pago", "Monto del pago", "UUID factura", "Moneda factura", "Parcialidad", "Saldo anterior", "Importe pagado", "Saldo insoluto");
        var relations = Table("Relacionados", "CFDI RELACIONADOS", "Relaciones declaradas en el XML; no prueban que el CFDI relacionado exista en el lote.", "UUID", "Tipo", "Tipo de relación", "UUID relacionado");
        var findings = Table("Hallazgos", "HALLAZGOS", "Hallazgos de lectura y de lote por UUID.", "UUID", "Archivo", "Código", "Mensaje", "Bloquea revisión");
        foreach (var e in docs)
        {
            var d = e.Document;
            // Concept rows are written for Con conceptos and Completo; payments, relations and
            // findings below are written in every format.
            if (format != GeneralExcelFormat.Summary)
                foreach (var c in d.Concepts) concepts.Add(Fiscal601RowKind.Normal, d.Uuid, d.IssuedAt, d.Type, d.IssuerRfc, d.ReceiverRfc, c.Number, c.ProductCode, c.Description, c.Quantity, c.UnitValue, c.Amount, c.Discount, c.TaxObject);
            if (format == GeneralExcelFormat.Complete)
                foreach (var t in d.Taxes) taxes.Add(Fiscal601RowKind.Normal, d.Uuid, t.Level, t.ConceptNumber, t.Kind, t.Tax, t.Factor, t.Base, t.Rate, t.Amount);
            foreach (var p in d.Payments) payments.Add(Fiscal601RowKind.Normal, d.Uuid, p.PaymentNumber, p.Date, p.PaymentCurrency, p.PaymentAmount, p.InvoiceUuid, p.InvoiceCurrency, p.Installment, p.PreviousBalance, p.Paid, p.Remaining);
            foreach (var r in d.Relations) relations.Add(Fiscal601RowKind.Normal, d.Uuid, d.Type, r.RelationType, r.Uuid);
            foreach (var f in e.Findings) findings.Add(Fiscal601RowKind.Normal, d.Uuid, e.FileName, f.Code, f.Message, f.BlocksReview);
        }

        // The fiscal summary counts and adds the importer rows by type with live formulas.
        var summary = Table("Resumen Fiscal", "RESUMEN FISCAL", "Conteo e importes por tipo de comprobante, en la moneda de cada CFDI salvo Total MXN.", "Tipo", "Descripción", "Comprobantes", "Subtotal", "Descuento", "Total", "Total MXN");
        // Absolute range over the importer data rows, for example 'Importador CFDI'!$C$5:$C$7 with
        // three documents.
        string Range(string column) => $"'Importador CFDI'!${column}$5:${column}${last}";
        // Five fixed types, one summary row each, which occupy summary rows 5 to 9 under the
        // table's four leading rows.
        foreach (var (type, label) in new[] { ("I", "Ingreso"), ("E", "Egreso / nota de crédito"), ("P", "Pago"), ("N", "Nómina"), ("T", "Traslado") })
        {
            // Skip(4) passes over the importer's title, RFC row, note and headings; cell 2 is
            // column C, the type code.
            var rows = importer.Rows.Skip(4).Where(r => Equals(r.Cells[2].Value, type)).ToArray();
            // Only decimal cells are added, so blank Total MXN cells are skipped just as SUMIF
            // skips them. Indexes 8, 9, 11 and 15 are columns I, J, L and P.
            object Total(int index) => rows.Select(r => r.Cells[index].Value).OfType<decimal>().Sum();
            summary.Add(Fiscal601RowKind.Normal, type, label, new Fiscal601Formula($"COUNTIF({Range("C")},\"{type}\")", rows.Length),
                new Fiscal601Formula($"SUMIF({Range("C")},\"{type}\",{Range("I")})", Total(8)), new Fiscal601Formula($"SUMIF({Range("C")},\"{type}\",{Range("J")})", Total(9)),
                new Fiscal601Formula($"SUMIF({Range("C")},\"{type}\",{Range("L")})", Total(11)), new Fiscal601Formula($"SUMIF({Range("C")},\"{type}\",{Range("P")})", Total(15)));
        }
        // Totals row over summary columns C to G (3 to 7), each a SUM of rows 5 to 9; its cached
        // value adds the cached values of the five type rows, and Convert.ToDecimal accepts both
        // the integer counts and the decimal sums.
        summary.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Quantity, [new("Total"), new(""), .. Enumerable.Range(3, 5).Select(c => new Fiscal601Cell(new Fiscal601Formula($"SUM({Fiscal601ReportWorkbook.Column(c)}5:{Fiscal601ReportWorkbook.Column(c)}9)",
            summary.Rows.Skip(4).Sum(r => Convert.ToDecimal(((Fiscal601Formula)r.Cells[c - 1].Value!).Cached, CultureInfo.InvariantCulture)))))]));

        var outcomes = Table("Importaciones", "IMPORTACIONES", "Cada entrada leída: aceptada, duplicada o rechazada, con su huella.", "Archivo", "Estado", "Detalle", "Huella");
        foreach (var o in dossier.Outcomes) outcomes.Add(Fiscal601RowKind.Normal, o.FileName, o.Status, o.Detail, o.Hash);
        var coverageSheet = Table("Cobertura descarga", "COBERTURA DE DESCARGA SAT", coverage is null ? "Conversión local: sin cobertura de descarga SAT." : "RFC " + coverage.Rfc + "; cada consulta con su rango, paquete y estado.", "Consulta", "Dirección", "Contenido", "Desde", "Hasta", "Paquete", "Estado", "Detalle");
        // Without coverage, both the coverage and metadata sheets keep only their headings.
        foreach (var r in coverage?.Rows ?? []) coverageSheet.Add(Fiscal601RowKind.Normal, r.Query, r.Direction, r.Content, r.From, r.Through, r.Package, r.State, r.Detail);
        var metadata = Table("Metadatos SAT", "METADATOS SAT", "Registros de metadatos de la descarga; XML importado indica si el UUID está en Importador CFDI.", "UUID", "RFC emisor", "RFC receptor", "Emisión", "Certificación SAT", "Monto", "Efecto", "Estatus", "Cancelación", "Dirección", "Fuente", "Registro", "XML importado");
        // UUIDs are compared without regard to case, so a metadata UUID still counts as imported
        // when its letter case differs from the XML's.
        var imported = docs.Select(x => x.Document.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var m in coverage?.Metadata ?? [])
            metadata.Add(Fiscal601RowKind.Normal, m.Document.Uuid, m.Document.IssuerRfc, m.Document.ReceiverRfc, m.Document.IssuedAt, m.Document.CertifiedAt, m.Document.Amount, m.Document.Type, m.Document.Status, m.Document.CancelledAt, m.Direction.ToString(), m.Source, m.RecordNumber, imported.Contains(m.Document.Uuid));

        // Sheet order puts Importador CFDI second; Emitidos matches on the issuer and shows the
        // receiver (G, H) as the counterparty, and Recibidos does the reverse (E, F).
        return [cover, importer, Direction("Emitidos", "E", "G", "H"), Direction("Recibidos", "G", "E", "F"), concepts, taxes, payments, relations, summary, findings, outcomes, coverageSheet, metadata, Catalogs()];
    }

    /// <summary>
    /// SAT catalogue labels side by side: régimen in A:B, uso in D:E, forma de pago in G:H, tipo de
    /// relación in M:N and moneda in R:S, the columns the invoice PDF reads.
    /// </summary>
    static Fiscal601Sheet Catalogs()
    {
        // Each list alternates code and label, so a list of 2k strings fills k rows.
        string[][] lists =
        [
            ["601", "General de Ley Personas Morales", "603", "Personas Morales con Fines no Lucrativos", "605", "Sueldos y Salarios e Ingresos Asimilados a Salarios", "606", "Arrendamiento", "607", "Régimen de Enajenación o Adquisición de Bienes", "608", "Demás ingresos", "610", "Residentes en el Extranjero sin Establecimiento Permanente en México", "611", "Ingresos por Dividendos (socios y accionistas)", "612", "Personas Físicas con Actividades Empresariales y Profesionales", "614", "Ingresos por intereses", "615", "Régimen de los ingresos por obtención de premios", "616", "Sin obligaciones fiscales", "620", "Sociedades Cooperativas de Producción que optan por diferir sus ingresos", "621", "Incorporación Fiscal", "622", "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras", "623", "Opcional para Grupos de Sociedades", "624", "Coordinados", "625", "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas", "626", "Régimen Simplificado de Confianza"],
            ["G01", "Adquisición de mercancías", "G02", "Devoluciones, descuentos o bonificaciones", "G03", "Gastos en general", "I01", "Construcciones", "I02", "Mobiliario y equipo de oficina por inversiones", "I03", "Equipo de transporte", "I04", "Equipo de computo y accesorios", "I05", "Dados, troqueles, moldes, matrices y herramental", "I06", "Comunicaciones telefónicas", "I07", "Comunicaciones satelitales", "I08", "Otra maquinaria y equipo", "D01", "Honorarios médicos, dentales y gastos hospitalarios", "D02", "Gastos médicos por incapacidad o discapacidad", "D03", "Gastos funerales", "D04", "Donativos", "D05", "Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)", "D06", "Aportaciones voluntarias al SAR", "D07", "Primas por seguros de gastos médicos", "D08", "Gastos de transportación escolar obligatoria", "D09", "Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones", "D10", "Pagos por servicios educativos (colegiaturas)", "S01", "Sin efectos fiscales", "CP01", "Pagos", "CN01", "Nómina"],
            ["01", "Efectivo", "02", "Cheque nominativo", "03", "Transferencia electrónica de fondos", "04", "Tarjeta de crédito", "05", "Monedero electrónico", "06", "Dinero electrónico", "08", "Vales de despensa", "12", "Dación en pago", "13", "Pago por subrogación", "14", "Pago por consignación", "15", "Condonación", "17", "Compensación", "23", "Novación", "24", "Confusión", "25", "Remisión de deuda", "26", "Prescripción o caducidad", "27", "A satisfacción del acreedor", "28", "Tarjeta de débito", "29", "Tarjeta de servicios", "30", "Aplicación de anticipos", "31", "Intermediario pagos", "99", "Por definir"],
            ["01", "Nota de crédito de los documentos relacionados", "02", "Nota de débito de los documentos relacionados", "03", "Devolución de mercancía sobre facturas o traslados previos", "04", "Sustitución de los CFDI previos", "05", "Traslados de mercancías facturados previamente", "06", "Factura generada por los traslados previos", "07", "CFDI por aplicación de anticipo"],
            ["MXN", "Peso Mexicano", "USD", "Dólar americano", "EUR", "Euro", "CAD", "Dólar Canadiense", "GBP", "Libra Esterlina", "JPY", "Yen", "XXX", "Los códigos asignados para las transacciones en que intervenga ninguna moneda"]
        ];
        // Start column of each list: A, D, G, M and R, each followed by its description column,
        // inside the 19 columns A to S.
        int[] at = [0, 3, 6, 12, 17];
        var sheet = new Fiscal601Sheet("Catálogos SAT", 19, 2);
        sheet.Text(Fiscal601RowKind.Title, "CATÁLOGOS SAT (CFDI 4.0)");
        var heading = new object?[19];
        foreach (var (column, label) in at.Zip(new[] { "Régimen fiscal", "Uso CFDI", "Forma de pago", "Tipo de relación", "Moneda" })) { heading[column] = label; heading[column + 1] = "Descripción"; }
        sheet.Add(Fiscal601RowKind.Header, heading);
        // Row count follows the longest list, uso CFDI with 24 pairs; shorter lists leave their
        // columns blank below their last pair.
        for (int row = 0; row < lists.Max(x => x.Length) / 2; row++)
        {
            var values = new object?[19];
            for (int list = 0; list < lists.Length; list++)
                if (row * 2 < lists[list].Length) { values[at[list]] = lists[list][row * 2]; values[at[list] + 1] = lists[list][row * 2 + 1]; }
            sheet.Add(Fiscal601RowKind.Normal, values);
        }
        return sheet;
    }
}
