/*
 * Collects review blockers for three filing scopes: VAT, payroll ISR and own ISR, limited to the
 * selected period. REP history findings are recomputed up to the end of the period and replace the
 * stored ones. Payment complements count only through payments dated inside the period, or
 * undated. Their findings apply only when they touch those payments or their related invoices.
 * Each list is deduplicated by record equality.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Record value equality lets Distinct remove repeated blockers.
/// </summary>
public sealed record PreScopeBlock(string Uuid, string Periodo, string Concepto, string Motivo);

/// <summary>Collects the review blockers that apply to the selected filing period.</summary>
public static class Precarga601Scope
{
    private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// Reads the payment number cited in a finding message, such as 2 from "Pago 2".
    /// </summary>
    private static readonly Regex PagoNumber = new(@"\bPago (\d+)\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds UUID-shaped invoice identifiers cited in finding messages.
    /// </summary>
    private static readonly Regex InvoiceId = new(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// The first day of the next month. December rolls into January of the next year through
    /// AddMonths.
    /// </summary>
    private static DateTime PeriodEndExclusive(TaxpayerProfile p) => new DateTime(p.Year, p.Month, 1).AddMonths(1);

    /// <summary>Diagnoses the REP history only up to the end of the selected month.</summary>
    internal static Dictionary<string, List<Finding>> HistoryUntilPeriodEnd(Dossier d)
    {
        return RepInstallmentHistory.Inspect(d, PeriodEndExclusive(d.Profile));
    }

    internal static IEnumerable<Finding> FindingsForPeriod(ImportedDocument e, Dictionary<string, List<Finding>> history)
    {
        // Stored REP_HIST_ findings are dropped, and the recomputed ones for the same UUID are
        // added instead. A document with no recomputed entry keeps none.
        return e.Findings.Where(f => !f.Code.StartsWith("REP_HIST_", StringComparison.Ordinal)).Concat(
            history.TryGetValue(e.Document.Uuid, out var h) ? h : []);
    }

    private static (HashSet<int> numbers, HashSet<string> ids) PaymentContext(ImportedDocument e, TaxpayerProfile profile)
    {
        var numbers = new HashSet<int>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Numbers are 1-based positions of Pago elements in document order. With three payments
        // where only the second is dated outside the period, numbers is {1, 3} and ids holds the
        // related documents of payments 1 and 3.
        var payments = Precarga601Extraction.Xml(e).Descendants(P + "Pago").ToArray();
        for (var i = 0; i < payments.Length; i++)
        {
            var date = Precarga601Extraction.Date(payments[i], "FechaPago");
            if (date is null || profile.Contains(date.Value))
            {
                numbers.Add(i + 1);
                foreach (var r in payments[i].Elements(P + "DoctoRelacionado")) ids.Add(Precarga601Extraction.A(r, "IdDocumento"));
            }
        }
        return (numbers, ids);
    }

    /// <summary>
    /// A complement with no payment in scope touches nothing. A PAGO_ finding naming a number
    /// touches only when that number is in scope. A REP_ finding citing invoice identifiers touches
    /// only when one of them is in scope. Anything else, including messages without a number or
    /// identifier, touches.
    /// </summary>
    private static bool Touches(Finding f, HashSet<int> numbers, HashSet<string> ids)
    {
        if (numbers.Count == 0)
            return false;
        if (f.Code.StartsWith("PAGO_", StringComparison.Ordinal))
        {
            var m = PagoNumber.Match(f.Message);
            if (m.Success) return numbers.Contains(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        if (f.Code.StartsWith("REP_", StringComparison.Ordinal))
        {
            var citedIds = InvoiceId.Matches(f.Message).Select(m => m.Value).ToArray();
            // History conflicts can cite a previous report's invoice; diagnostics
            // that do not carry an invoice identity touch the period.
            if (citedIds.Length > 0) return citedIds.Any(ids.Contains);
        }
        return true;
    }

    /// <summary>
    /// Checks whether any payment complement paid the cited invoice before the period end and
    /// carries a non-REP blocking finding on those payments. Payments here come from the extracted
    /// Payments list, not the XML, and have no lower date bound.
    /// </summary>
    private static bool HistoryOriginAffects(Dossier d, string invoiceId)
    {
        foreach (var e in d.Documents.Where(x => x.Document.Type == "P"))
        {
            var links = e.Document.Payments.Where(x => x.Date < PeriodEndExclusive(d.Profile) &&
                x.InvoiceUuid.Equals(invoiceId, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (links.Length == 0) continue;
            var numbers = links.Select(x => x.PaymentNumber).ToHashSet();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { invoiceId };
            if (e.Findings.Any(f => f.BlocksReview && !f.Code.StartsWith("REP_", StringComparison.Ordinal) && Touches(f, numbers, ids)))
                return true;
        }
        return false;
    }

    public static IReadOnlyList<PreScopeBlock> VatBlocks(Precarga601Data d)
    {
        var p = d.Dossier.Profile; var blocks = new List<PreScopeBlock>();
        void block(string uuid, string reason) => blocks.Add(new(uuid, p.Period, "IVA", reason));
        var history = HistoryUntilPeriodEnd(d.Dossier);
        // PUE documents of the period and invoices linked by REP payments are in scope;
        // their blocking defects also block this scope.
        var paidInvoiceIds = d.Pagos.Select(x => x.IdDocumento).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every payment row whose state does not start with "Vinculado" blocks.
        foreach (var x in d.Pagos.Where(x => !x.Estado.StartsWith("Vinculado", StringComparison.Ordinal)))
            block(x.Uuid, $"Pago {x.Pago}, renglón {x.Renglon}: {x.Estado}");
        foreach (var issue in d.Avisos.Where(x => x.Motivo.Contains("Parcialidad repetida", StringComparison.Ordinal) ||
                                                 x.Motivo.Contains("sin impuestos DR", StringComparison.Ordinal)))
            block(issue.Uuid, issue.Motivo);
        foreach (var e in d.Dossier.Documents)
        {
            var doc = e.Document;
            // Only documents where the taxpayer is the issuer or the receiver count.
            if (doc.IssuerRfc != p.Rfc && doc.ReceiverRfc != p.Rfc) continue;
            if (doc.Type == "P")
            {
                var context = PaymentContext(e, p);
                // A complement with no payment in the period is skipped entirely, including the
                // empty-payments check below.
                if (context.numbers.Count == 0) continue;
                foreach (var f in FindingsForPeriod(e, history).Where(f => f.BlocksReview && Touches(f, context.numbers, context.ids)))
                {
                    // A blocked history origin only counts when a payment of this period
                    // to the cited invoice carries its own blocking defect.
                    if (f.Code == "REP_HIST_ORIGEN_BLOQUEADO")
                    {
                        var citedOrigin = InvoiceId.Match(f.Message).Value;
                        if (citedOrigin.Length > 0 && !HistoryOriginAffects(d.Dossier, citedOrigin)) continue;
                    }
                    block(doc.Uuid, $"{f.Code}: {f.Message}");
                }
                // A complement whose payments could not be extracted cannot close the related debt.
                if (e.Document.Payments.Count == 0) block(doc.Uuid, "Pago del periodo sin relación utilizable.");
            }
            else if (doc.Type is "I" or "E")
            {
                // && binds tighter than ||, so the condition is either issued in the period as
                // PUE, or paid by a payment row.
                if (p.Contains(doc.IssuedAt) && doc.PaymentMethod == "PUE" || paidInvoiceIds.Contains(doc.Uuid))
                {
                    foreach (var f in e.Findings.Where(f => f.BlocksReview))
                        block(doc.Uuid, $"{f.Code}: {f.Message}");
                    // Single needs exactly one Documentos row for the UUID and throws otherwise.
                    if (d.Documentos.Single(x => x.Uuid == doc.Uuid).Estado == "Excluido con aviso")
                        block(doc.Uuid, "Documento del periodo/vínculo excluido: resolver RFC, régimen o conflicto.");
                }
            }
        }
        // Distinct merges blockers that name the same document, period and reason.
        return [.. blocks.Distinct()];
    }

    public static IReadOnlyList<PreScopeBlock> PayrollBlocks(Precarga601Data d)
    {
        var p = d.Dossier.Profile; var blocks = new List<PreScopeBlock>();
        // Only payroll receipts issued by the taxpayer count.
        foreach (var e in d.Dossier.Documents.Where(x => x.Document.Type == "N" && x.Document.IssuerRfc == p.Rfc))
        {
            // A receipt with more than one Nomina node is dated by the first and blocks, as the
            // extraction skips it; a missing node yields no date.
            var nominas = Precarga601Extraction.Xml(e).Descendants(N + "Nomina").ToArray();
            var paid = Precarga601Extraction.Date(nominas.FirstOrDefault(), "FechaPago");
            // Receipts paid outside the period are skipped. Undated ones stay and are blocked
            // below.
            if (paid is not null && !p.Contains(paid.Value)) continue;
            if (nominas.Length > 1) blocks.Add(new(e.Document.Uuid, p.Period, "ISR nómina", "Nómina con más de un complemento: revisar e integrar manualmente."));
            if (paid is null) blocks.Add(new(e.Document.Uuid, p.Period, "ISR nómina", "FechaPago faltante: periodo laboral pendiente."));
            foreach (var f in e.Findings.Where(x => x.BlocksReview))
                blocks.Add(new(e.Document.Uuid, p.Period, "ISR nómina", $"{f.Code}: {f.Message}"));
            // As in VAT, Single needs exactly one Documentos row per UUID.
            if (d.Documentos.Single(x => x.Uuid == e.Document.Uuid).Estado == "Excluido con aviso")
                blocks.Add(new(e.Document.Uuid, p.Period, "ISR nómina", "Nómina excluida con incidencia: no equivale a ausencia de nómina."));
        }
        return [.. blocks.Distinct()];
    }

    public static IReadOnlyList<PreScopeBlock> OwnIsrBlocks(Precarga601Data d)
    {
        var p = d.Dossier.Profile;
        return [.. d.Dossier.Documents
            .Where(e => e.Document.Type is "I" or "E" && e.Document.IssuerRfc == p.Rfc &&
                e.Document.IssuedAt.Year == p.Year && e.Document.IssuedAt.Month <= p.Month)
            .SelectMany(e => e.Findings.Where(f => f.BlocksReview).Select(f => new PreScopeBlock(e.Document.Uuid,
                $"{p.Year}-01 a {p.Period}", "ISR propio", $"{f.Code}: {f.Message}")))
            .Distinct()];
    }
}
