/*
 * Turns the fiscal module snapshots, the PM 601 papers and the preload data into workbooks, one
 * sheet per report table. Each public export gathers its tables and header texts and passes them
 * to Report, which builds the sheets through Sheets and writes them with Fiscal601ReportWorkbook.
 * Sheets takes the first row of each table as its headings and gives each sheet a valid, unique
 * name through SheetName. Tables built from plain records go through Rows or Fields, which read
 * public properties by reflection and flatten each value with Cell. CreatePm601Report only
 * assembles a snapshot; ExportPm601Report writes it later.
 */
using System.Reflection;
using System.Text.Json;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Platforms;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Core.Rental606;
using ControlCfdiFiscal.Core.Resico;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Excel exports of the fiscal modules. Each report table becomes one sheet: title, two lines of
/// context, the table's first row as headings on row 4 and its data from row 5.
/// </summary>
public static partial class ExcelExporter
{
    public static void ExportResicoReport(Stream stream, ResicoReportSnapshot s) => Report(stream, s.Tables, s.ModuleLabel, s.Rfc, s.Company, s.Period, s.State, s.Rules, s.GeneratedUtc);
    public static void ExportPf612Report(Stream stream, Pf612ReportSnapshot s) => Report(stream, s.Tables, s.ModuleLabel, s.Rfc, s.Company, s.Period, s.State, s.Rules, s.GeneratedUtc);
    /// <summary>
    /// The platform and rental exports append the input fingerprint to the rules text, so it shows
    /// in each sheet's second note line.
    /// </summary>
    public static void ExportPlatformReport(Stream stream, PlatformSnapshot s) => Report(stream, s.Tables, s.ModuleLabel, s.Rfc, s.Company, s.Period, s.State, s.Rules + " · huella de entradas " + s.InputFingerprint, s.GeneratedUtc);
    public static void ExportRental606Report(Stream stream, Rental606Snapshot s) => Report(stream, s.Tables, s.ModuleLabel, s.Rfc, s.Company, s.Period, s.State, s.Rules + " · huella de entradas " + s.InputFingerprint, s.GeneratedUtc);
    public static void ExportPm601Report(Stream stream, Pm601ReportSnapshot s) => Report(stream, s.Tables, "PM general 601", s.Rfc, s.Company, s.Period, s.State, s.Rules, s.GeneratedUtc);
    /// <summary>
    /// The preload has no company name; the empty string is dropped from the note line, and the
    /// period is built as year-month with a two-digit month.
    /// </summary>
    public static void ExportPreloadProfiles(Stream stream, PreloadSnapshot s) => Report(stream, s.Tables, "Precarga por perfil " + s.Profile, s.Rfc, "", $"{s.Year}-{s.Month:00}", "Precarga revisable; no es declaración", "Huella " + s.Fingerprint, s.At);

    /// <summary>The monthly PM 601 report, built from the same determination the screen shows.</summary>
    public static Pm601ReportSnapshot CreatePm601Report(Pm601Session session)
    {
        // Without a loaded dossier nothing can be reported, so this throws instead of producing an
        // empty report.
        var dossier = session.Dossier ?? throw new InvalidOperationException("No hay expediente PM601 cargado.");
        var profile = dossier.Profile;
        var result = Pm601Determination.Calculate(session);
        var paper = Pm601Determination.DocumentaryPaper(session);
        // The VAT preload is built from the determination result, so the calculation has to run
        // first.
        var vat = Pm601VatPreload.Build(session, result);
        var generated = DateTimeOffset.UtcNow;
        // The company name is the first non-empty issuer name on documents the profile RFC issued,
        // then the first receiver name on documents it received, then a fixed placeholder.
        var company = dossier.Documents.Select(e => e.Document).Where(d => d.IssuerRfc == profile.Rfc).Select(d => d.IssuerName).FirstOrDefault(n => n.Length > 0)
            ?? dossier.Documents.Select(e => e.Document).Where(d => d.ReceiverRfc == profile.Rfc).Select(d => d.ReceiverName).FirstOrDefault(n => n.Length > 0) ?? "Nombre no disponible en XML";
        // A null payable total marks the report as a draft pending review; any value marks it as
        // reviewed by the user.
        var state = result.TotalPayable is null ? "BORRADOR - revisión pendiente" : "REVISADO POR USUARIO - revisable; sin aprobación SAT";
        var tables = new List<Pm601ReportTable>();
        // Prepends the headings as row 0 of the table, which Sheets then writes as the heading
        // row.
        void Add(string name, object?[] headings, IEnumerable<object?[]> rows) => tables.Add(new Pm601ReportTable(name, new[] { headings }.Concat(rows)!));
        Add("Portada y alcance", ["Campo", "Información"], [
            ["Reporte", "PM general / régimen 601"], ["Empresa", company], ["RFC", profile.Rfc], ["Periodo", profile.Period], ["Estado", state], ["Reglas", result.Rules],
            ["Generado UTC", generated.ToString("O")], ["Responsable", session.Responsable], ["Soporte de revisión", session.RevisionSoporte], ["Fuentes XML únicas", dossier.Documents.Count],
            ["Total revisable MXN", result.TotalPayable], ["Criterio", "Vacío = pendiente, no cero. El XML no prueba vigencia, pago ni deducibilidad. Propuesta, captura, ajuste y pago revisable van separados."]]);
        Add("Resumen obligaciones", ["Código", "Obligación", "Causado MXN", "Propuesta no aprobada MXN", "Pago revisable MXN", "Saldo a favor", "Estado", "Fórmula", "Pendientes / motivo", "Base MXN", "Acreditamientos MXN"],
            result.Obligations.Select(o => new object?[] { o.Codigo, o.Obligacion, o.Impuesto, o.PropuestaPago, o.Pago, o.SaldoFavor, o.Estado, o.Formula, o.Pendientes, o.Base, o.Acreditamientos }));
        Add("Pendientes", ["Obligaciones", "Dato / revisión pendiente"],
            result.Obligations.Where(o => o.Pendientes.Length > 0).Select(o => new object?[] { o.Codigo, o.Pendientes }).Concat(result.Warnings.Select(w => new object?[] { "Control / alerta", w })));
        Add("Capturas y ajustes", ["Código", "Concepto", "Obligación", "Precargado", "Captura manual", "Ajuste", "Considerado", "Confirmado", "Motivo/soporte", "Fuente", "UUIDs"],
            session.Fields.Select(f => new object?[] { f.Codigo, f.Concepto, f.Obligacion, f.Precargado, f.Captura, f.Ajuste, f.Considerado, f.Confirmado, f.Motivo, f.Fuente, string.Join(" ", f.Uuids) }));
        // These tables take their columns from the record properties through Rows instead of
        // explicit headings.
        tables.Add(new("IVA precarga comparacion", Rows(vat.Summary)));
        tables.Add(new("IVA precarga motivos", Rows(vat.Details)));
        tables.AddRange(PaperTables(paper));
        tables.Add(new("Revisión fuentes", Rows(session.Documents)));
        tables.Add(new("Obligaciones aplicables", Rows(session.Obligations)));
        Add("Historial local", ["Evento"], session.History.Select(h => new object?[] { h }));
        tables.Add(new("Importaciones", Rows(dossier.Outcomes)));
        return new Pm601ReportSnapshot(profile.Rfc, company, profile.Period, result.Rules, generated, state, tables);
    }

    /// <summary>The documentary PM 601 paper: sources, taxes, payments, payroll and notices.</summary>
    public static void ExportPm601(Stream stream, Pm601Paper paper)
    {
        // Assumes the paper carries its dossier; the profile supplies the RFC and period.
        var profile = paper.Dossier!.Profile;
        var tables = new List<Pm601ReportTable> { new("Entradas", Fields(paper.Inputs)) };
        tables.AddRange(PaperTables(paper));
        Report(stream, tables, "Papel documental PM 601", profile.Rfc, "", profile.Period, "Papel de trabajo revisable", "Sólo datos del XML", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Deferred iterator: the tables are built only when AddRange enumerates them, and both the
    /// report and the paper export share it.
    /// </summary>
    static IEnumerable<Pm601ReportTable> PaperTables(Pm601Paper paper)
    {
        var profile = paper.Dossier!.Profile;
        // The Excluido column is true when the UUID is in the paper's excluded set.
        yield return new("Documentos", new[] { new object[] { "UUID", "Fecha emisión", "Sentido", "Tipo", "RFC emisor", "RFC receptor", "Moneda", "Subtotal XML", "Descuento XML", "Total XML", "Método pago", "Uso CFDI", "Excluido", "SHA256" } }
            .Concat(paper.Dossier.Documents.Select(e => new object[] { e.Document.Uuid, e.Document.IssuedAt, e.Document.Direction(profile), e.Document.Type, e.Document.IssuerRfc, e.Document.ReceiverRfc, e.Document.Currency, e.Document.Subtotal, e.Document.Discount, e.Document.Total, e.Document.PaymentMethod!, e.Document.Usage!, paper.Excluded.Contains(e.Document.Uuid), e.Sha256 })));
        yield return new("IVA detalle", Rows(paper.Taxes));
        yield return new("Pagos FechaPago", Rows(paper.Payments));
        yield return new("Nómina emitida", Rows(paper.Payroll));
        // Each issue is already a row of UUID, file and notice, concatenated under the headings.
        yield return new("Avisos fuentes", new[] { new object[] { "UUID", "Archivo", "Aviso" } }.Concat(paper.Issues));
    }

    /// <summary>The 601 preload of one month: result, pending items, inputs and every source list.</summary>
    public static void ExportPrecarga601(Stream stream, Precarga601Data data, Precarga601Inputs inputs, PreResult result)
    {
        var profile = data.Dossier.Profile;
        // Flattens the five message lists into two-column rows labelled by engine: two ISR pending
        // messages give two rows labelled ISR pendiente.
        var pending = new[] { ("ISR pendiente", result.PendientesIsr), ("IVA pendiente", result.PendientesIva), ("ISR error", result.ErroresIsr), ("IVA error", result.ErroresIva), ("Coeficiente", result.AvisosCoeficiente) }
            .SelectMany(x => x.Item2.Select(text => new object[] { x.Item1, text }));
        Report(stream, [
            new("Resultado", Fields(result)), new("Pendientes", new[] { new object[] { "Motor", "Pendiente / aviso" } }.Concat(pending)), new("Entradas", Fields(inputs)),
            new("IVA por tasa", Rows(data.IvaPorTasa)), new("Documentos", Rows(data.Documentos)), new("Impuestos", Rows(data.Impuestos)), new("Pagos", Rows(data.Pagos)),
            new("Nomina", Rows(data.Nomina)), new("Avisos", Rows(data.Avisos))],
            "Precarga fiscal 601", profile.Rfc, "", profile.Period, result.Estado, "Precarga revisable; no es declaración", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Starts from an empty sheet list, so sheet names only need to be unique within this report.
    /// </summary>
    static void Report(Stream stream, IEnumerable<Pm601ReportTable> tables, string module, string rfc, string company, string period, string state, string rules, DateTimeOffset generated)
        => Fiscal601ReportWorkbook.Write(stream, Sheets([], tables, module, rfc, company, period, state, rules, generated), module + " · " + rfc + " · " + period);

    /// <summary>Appends one sheet per report table to sheets and returns the list.</summary>
    internal static List<Fiscal601Sheet> Sheets(List<Fiscal601Sheet> sheets, IEnumerable<Pm601ReportTable> tables, string module, string rfc, string company, string period, string state, string rules, DateTimeOffset generated)
    {
        foreach (var table in tables)
        {
            // Column count is the longest row, at least 1; DefaultIfEmpty keeps Max from throwing
            // on a table with no rows.
            var rows = table.CopyRows();
            var sheet = new Fiscal601Sheet(SheetName(table.Name, sheets), Math.Max(1, rows.Select(r => r.Length).DefaultIfEmpty(1).Max()));
            sheet.Text(Fiscal601RowKind.Title, table.Name.ToUpperInvariant());
            // Blank parts, such as an empty company name, are dropped before joining, so no stray
            // separator is left.
            sheet.Text(Fiscal601RowKind.Note, string.Join(" · ", new[] { module, "RFC " + rfc, company, "Periodo " + period }.Where(x => x.Trim().Length > 0)));
            sheet.Text(Fiscal601RowKind.Note, state + " · " + rules + " · generado " + generated.UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC");
            // The first row of every report table holds its headings.
            for (int i = 0; i < rows.Length; i++) sheet.Add(i == 0 ? Fiscal601RowKind.Header : Fiscal601RowKind.Normal, rows[i]);
            sheets.Add(sheet);
        }
        return sheets;
    }

    /// <summary>Excel sheet names: at most 31 characters, no []:*?/\ and unique without regard to case.</summary>
    static string SheetName(string name, List<Fiscal601Sheet> taken)
    {
        // Characters Excel rejects in sheet names become '-', and apostrophes and spaces are
        // trimmed at both ends.
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? '-' : c).ToArray()).Trim('\'', ' ');
        if (clean.Length == 0) clean = "Hoja";
        var result = clean.Length > 31 ? clean[..31] : clean;
        // On a case-insensitive clash the name gets a "~2", "~3" and so on suffix, cutting the
        // base so the result stays within 31 characters: a 40-character name becomes its first 29
        // characters plus "~2".
        for (int i = 2; taken.Any(x => x.Name.Equals(result, StringComparison.OrdinalIgnoreCase)); i++)
            result = (clean.Length > 31 - 1 - i.ToString().Length ? clean[..(31 - 1 - i.ToString().Length)] : clean) + "~" + i;
        return result;
    }

    /// <summary>One column per public property, named in the heading row; nested values become JSON.</summary>
    static object[][] Rows<T>(IEnumerable<T> items)
    {
        // Row 0 holds the property names as headings; each item then gives one row in the same
        // property order.
        var properties = Properties(typeof(T));
        return [properties.Select(p => (object)p.Name).ToArray(), .. items.Select(item => properties.Select(p => Cell(p.GetValue(item))!).ToArray())];
    }

    /// <summary>One row per public property of a single record: Campo and Valor.</summary>
    static object[][] Fields(object item) => [["Campo", "Valor"], .. Properties(item.GetType()).Select(p => new[] { p.Name, Cell(p.GetValue(item))! })];

    /// <summary>
    /// Indexers and the three named properties are left out, so the whole dossier and raw XML never
    /// become columns.
    /// </summary>
    static PropertyInfo[] Properties(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0 && p.Name is not ("EqualityContract" or "Dossier" or "OriginalXml")).ToArray();

    /// <summary>
    /// Scalars and dates pass through, enums become their names, string sequences are joined (["a",
    /// "b"] gives "a; b"), and any other object is written as JSON text.
    /// </summary>
    static object? Cell(object? value) => value switch
    {
        null or string or decimal or int or long or double or bool or DateTime or DateTimeOffset or DateOnly => value,
        Enum e => e.ToString(),
        IEnumerable<string> list => string.Join("; ", list),
        _ => JsonSerializer.Serialize(value)
    };
}
