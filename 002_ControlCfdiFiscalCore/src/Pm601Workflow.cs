/*
 * Loads a persona moral taxpayer's CFDI XML into a Dossier through XmlBatchImporter and turns it
 * into a Pm601Paper with Pm601Extraction. Append imports more XML into a copy, so a cancelled or
 * failed import leaves the caller's dossier as it was. Review rebuilds the paper only while the
 * dossier still belongs to the given profile. Preview sums invoiced income, VAT, payroll and the
 * assisted ISR figure into review rows, where a null amount means pending. Export writes the Excel
 * workbook to a temporary file and then moves it over the destination.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Core;

public sealed record Pm601ReviewRow(string Seccion, string Concepto, decimal? ImporteMxn, string Criterio, IReadOnlyList<string> Uuids);

public static class Pm601Workflow
{
    public static Pm601Paper Load(TaxpayerProfile profile, IEnumerable<string> sources, Pm601Inputs inputs, CancellationToken cancellation = default, Action<int>? progress = null)
    {
        // Rejects any kind other than persona moral, and any profile whose Validate returns a
        // message; the thrown text is that message, or the persona moral notice when Validate
        // returned null.
        if (profile.Kind != TaxpayerKind.PersonaMoral || profile.Validate() is { } error) throw new ArgumentException(profile.Validate() ?? "Este módulo requiere persona moral.");
        // The result is discarded; the call runs the rules on the inputs before any XML is read,
        // so an exception from it surfaces before import starts.
        Pm601Rules.Calculate(profile.Year, inputs);
        var dossier = new Dossier { Profile = profile };
        // A cancelled import throws instead of returning a paper built from a partial dossier.
        if (new XmlBatchImporter().Import(dossier, sources, "P.M Regimen General 601 local", cancellation, progress).WasCancelled) throw new OperationCanceledException();
        return Pm601Extraction.Build(dossier, inputs);
    }

    public static Dossier Append(Dossier original, IEnumerable<string> sources, CancellationToken cancellation = default, Action<int>? progress = null)
    {
        // Every collection is rebuilt and each document's XML bytes and findings are copied, so
        // the import below adds only to the copy; the parsed Document objects are shared with the
        // original.
        var copy = new Dossier { Profile = original.Profile, Outcomes = [.. original.Outcomes], Audit = [.. original.Audit], Documents = [.. original.Documents.Select(e => new ImportedDocument { FileName = e.FileName, Sha256 = e.Sha256, OriginalXml = e.OriginalXml.ToArray(), Document = e.Document, Findings = [.. e.Findings] })] };
        if (new XmlBatchImporter().Import(copy, sources, "P.M Regimen General 601 incorporación XML", cancellation, progress).WasCancelled) throw new OperationCanceledException();
        // Also throws when cancellation was requested but the importer did not report it.
        cancellation.ThrowIfCancellationRequested();
        return copy;
    }

    /// <summary>
    /// The profiles are compared with ==; on a mismatch the user must reload the XML for the new
    /// RFC and period.
    /// </summary>
    public static Pm601Paper Review(Dossier dossier, TaxpayerProfile profile, Pm601Inputs inputs) => dossier.Profile == profile ? Pm601Extraction.Build(dossier, inputs) : throw new ArgumentException("RFC o periodo cambió después de cargar. Vuelve a cargar los XML para este RFC y periodo.");

    public static IReadOnlyList<Pm601ReviewRow> Preview(Pm601Paper paper)
    {
        var p = paper.Dossier.Profile;
        // Income means type "I" documents issued by the taxpayer to a different RFC, not excluded,
        // dated in the profile year up to the profile month.
        var income = paper.Dossier.Documents.Where(e => !paper.Excluded.Contains(e.Document.Uuid)).Where(e => e.Document.Type == "I" && e.Document.IssuerRfc == p.Rfc && e.Document.ReceiverRfc != p.Rfc && e.Document.IssuedAt.Year == p.Year
        && (e.Document.IssuedAt.Month <= p.Month)).ToArray();
        var rows = new List<Pm601ReviewRow>(2)
        {
            Income("Mes", income.Where(e => p.Contains(e.Document.IssuedAt))), Income("Acumulado enero a mes", income)
        };
        // The sum is null when there are no documents or any subtotal cannot be converted.
        // Example: 1,000 MXN plus 100 USD at a rate of 17 gives 2,700; the same USD invoice
        // without a rate makes the row null.
        Pm601ReviewRow Income(string concept, IEnumerable<ImportedDocument> source) { var t = source.ToArray(); return new("Ingresos facturados", concept, t.Length == 0 || t.Any(e => SubtotalMxn(e.Document) is null) ? null : t.Sum(e => SubtotalMxn(e.Document)), "Subtotal documental ISR; emisión. No equivale automáticamente a ingresos nominales fiscales.", t.Select(e => e.Document.Uuid).ToArray()); }
        var types = paper.Dossier.Documents.ToDictionary(e => e.Document.Uuid, e => e.Document.Type);
        // Only tax code "002" entries count, skipping those whose document is type "E". Entries
        // are grouped by source, direction, kind, factor and rate, and each group gives one base
        // row and one VAT row.
        foreach (var g in paper.Taxes.Where(t => t.Tax == "002" && types[t.Uuid] != "E").GroupBy(t => (t.Source, t.Direction, t.Kind, t.Factor, t.Rate)))
        {
            var label = $"{g.Key.Direction} / {g.Key.Kind} / {g.Key.Factor} / {g.Key.Rate?.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // Both the entry's own UUID and its related invoice UUID are linked, with empty ids
            // dropped and duplicates removed.
            var ids = g.SelectMany(t => new[] { t.Uuid, t.InvoiceUuid }).Where(id => id.Length > 0).Distinct().ToArray();
            rows.Add(new(g.Key.Source, $"Base IVA: {label}", g.Any(t => t.BaseMxn is null) ? null : g.Sum(t => t.BaseMxn), "Fuentes separadas; doble clic para ver documentos. Vacío significa pendiente.", ids));
            // Exempt groups always show a null VAT amount, even when every entry has one.
            rows.Add(new(g.Key.Source, $"IVA: {label}", g.Key.Factor == "Exento" || g.Any(t => t.AmountMxn is null) ? null : g.Sum(t => t.AmountMxn), "Potencial/documental. No acredita vigencia, pago efectivo ni acreditamiento fiscal.", ids));
        }
        var payroll = paper.Payroll; var payrollUuids = payroll.Select(n => n.Uuid).Distinct().ToArray();
        // Each payroll total is null when there is no payroll or any entry lacks that amount.
        rows.Add(new("Nómina", "Gravado", payroll.Count == 0 || payroll.Any(n => n.Taxable is null) ? null : payroll.Sum(n => n.Taxable), "FechaPago de nómina emitida", payrollUuids));
        rows.Add(new("Nómina", "Exento", payroll.Count == 0 || payroll.Any(n => n.Exempt is null) ? null : payroll.Sum(n => n.Exempt), "FechaPago de nómina emitida", payrollUuids));
        rows.Add(new("Nómina", "ISR trabajadores", payroll.Count == 0 || payroll.Any(n => n.WithheldIsr is null) ? null : payroll.Sum(n => n.WithheldIsr), "Separado del ISR propio", payrollUuids));
        // Rules run again on the paper's inputs; the row takes the payment and status as given and
        // links no documents.
        var isr = Pm601Rules.Calculate(p.Year, paper.Inputs); rows.Add(new("ISR propio asistido", "Provisional estimado", isr.Payment, isr.Status, []));
        return rows;
    }

    public static void Export(string destination, Pm601Paper paper)
    {
        // Export requires at least one accepted document.
        if (paper.Dossier.Documents.Count == 0) throw new InvalidOperationException("No hay CFDI aceptados. Revisa las entradas antes de generar el Excel.");
        var path = Path.GetFullPath(destination);
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("El destino debe ser .xlsx.");
        // The uniquely named temp file sits next to the target, and CreateNew refuses an existing
        // file. The move replaces the destination only after the workbook is fully written, and
        // the finally removes the temp file whenever the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) ExcelExporter.ExportPm601(stream, paper); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Converts a document subtotal to MXN. An MXN subtotal is returned as is; any other currency
    /// needs a positive exchange rate, so 100 at 17.5 gives 1,750, and a missing, zero or negative
    /// rate gives null.
    /// </summary>
    internal static decimal? SubtotalMxn(CfdiDocument d)
    {
        if (d.Currency == "MXN") return d.Subtotal;
        return d.ExchangeRate is > 0m ? d.Subtotal * d.ExchangeRate : null;
    }
}
