/*
 * Reconciles payment complement documents (type "P") against the invoices they pay and against
 * each other. RepInstallmentHistory groups the payment rows of non-excluded P documents by paid
 * invoice. It checks installment numbering, balances, dates and currency across each group and
 * returns findings keyed by REP uuid. RepReconciliation.Refresh merges those findings with checks
 * on each payment. It replaces a REP's REP_ findings only when they changed, demotes a reviewed
 * REP that gains a blocker, and logs the change. After that it refreshes the manual decision
 * ledger and the coverage ledger.
 */
using System.Globalization;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

public static class RepInstallmentHistory
{
    public static Dictionary<string, List<Finding>> Inspect(Dossier dossier) => Inspect(dossier, null);
    /// <summary>
    /// When before is given, only payments dated strictly earlier are considered. Every finding
    /// produced here blocks review.
    /// </summary>
    internal static Dictionary<string, List<Finding>> Inspect(Dossier dossier, DateTime? before)
    {
        var result = new Dictionary<string, List<Finding>>(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two documents share a uuid, compared case-insensitively.
        var invoices = dossier.Documents.ToDictionary(d => d.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        foreach (var group in dossier.Documents.Where(d => d.Document.Type == "P" && d.Review != ReviewState.Excluido)
            .SelectMany(d => d.Document.Payments.Select(p => (Document: d, Payment: p)))
            .Where(r => !before.HasValue || r.Payment.Date < before.Value)
            .GroupBy(r => r.Payment.InvoiceUuid, StringComparer.OrdinalIgnoreCase))
        {
            var rows = group.ToArray();
            List<Finding> findings = new();
            // Messages carry the invoice uuid, so the same finding can be told apart across
            // groups.
            void Add(string c, string m) => findings.Add(new Finding(c, "Factura " + group.Key + ": " + m, true));
            var parsed = rows.Select(r => (r.Document, r.Payment, N: Parse(r.Payment.Installment))).ToArray();
            // NumberStyles.None rejects signs, spaces and separators. Overflow and zero also give
            // null, so "0", "-1" and " 2" are all invalid.
            if (parsed.Any(r => r.N == null)) Add("REP_HIST_NUMERO", "hay una parcialidad que no es un entero positivo válido.");
            var ordered = parsed.Where(r => r.N != null).OrderBy(r => r.N!.Value).ToArray();
            if (ordered.GroupBy(r => r.N).Any(g => g.Count() > 1)) Add("REP_HIST_DUPLICADO", "más de un registro declara la misma parcialidad. Revisar sustituciones y cancelaciones; no se elimina ninguno.");
            var numbers = parsed.Where(r => r.N != null).Select(r => r.N!.Value);
            // After removing duplicates and sorting, each number must equal its position plus one.
            // For example {1,2,4} fails at 4≠3 and {2,3} fails at 2≠1. If no number is valid,
            // there is nothing to flag.
            if (numbers.Distinct().Order().ToArray() is var seq && seq.Where((n, i) => n != i + 1).Any())
                Add("REP_HIST_FALTANTE", "no está completa la secuencia desde la parcialidad 1; incorporar los pagos anteriores, aunque sean de otro mes.");
            // When currencies differ, every balance comparison is skipped. They also run only when
            // every number is valid and none repeats.
            if (parsed.Select(r => r.Payment.InvoiceCurrency).Distinct(StringComparer.Ordinal).Count() != 1)
                Add("REP_HIST_MONEDA", "las parcialidades declaran monedas de documento diferentes; no se comparan ni convierten saldos.");
            else if (parsed.All(r => r.N != null) && parsed.Select(r => r.N).Distinct().Count() == ordered.Length)
            {
                for (var i = 1; i < ordered.Length; i++)
                {
                    var pre = ordered[i - 1].Payment; var cur = ordered[i].Payment;
                    // Only adjacent numbers are compared, so pairs across a gap are not checked
                    // against each other.
                    if (ordered[i].N == ordered[i - 1].N + 1)
                    {
                        // Exact equality with no tolerance, so a rounding difference is enough to
                        // flag.
                        if (pre.Remaining != cur.PreviousBalance) Add("REP_HIST_SALDO", "el saldo insoluto de una parcialidad no coincide exactamente con el saldo anterior de la siguiente. Revisar ajustes y redondeos.");
                        if (pre.Date > cur.Date) Add("REP_HIST_FECHA", "las fechas de pago retroceden al ordenar las parcialidades.");
                    }
                }
                // With no installment 1, the default tuple has a null Payment, which the next line
                // tests for.
                var first = ordered.FirstOrDefault(r => r.N == 1);
                // Compared only when the invoice is present, is of type "I" and shares the
                // payment's currency.
                if (first.Payment != null && invoices.TryGetValue(group.Key, out var inv) && inv.Document.Type == "I" && inv.Document.Currency == first.Payment.InvoiceCurrency && first.Payment.PreviousBalance != inv.Document.Total)
                    Add("REP_HIST_INICIAL", "el saldo anterior de la primera parcialidad difiere del total de la factura. Requiere revisión documental, no ajuste automático.");
            }
            // El historial acumulado arrastra bloqueos propios de cada REP. Dejarlos
            // ocurriendo en este punto permitiría que el REP más antiguo quedara como
            // origen del bloqueo aunque la secuencia actual del trámite esté completa.
            // Del REP anterior sólo se conserva el hecho histórico de secuencia,
            // saldo, fecha, moneda o primera parcialidad; no sus incidencias locales.
            if (rows.Any(r => r.Document.Findings.Any(f => f.BlocksReview && !f.Code.StartsWith("REP_", StringComparison.Ordinal))))
                Add("REP_HIST_ORIGEN_BLOQUEADO", "el historial contiene un REP con incidencias bloqueantes de importación o lectura.");
            // Each REP in the group gets the group's findings. A REP paying several invoices
            // builds up findings from each group. Distinct collapses repeated SALDO or FECHA
            // additions under Finding's equality.
            foreach (var r in rows.Select(r => r.Document).Distinct())
            {
                if (!result.TryGetValue(r.Document.Uuid, out var list)) result[r.Document.Uuid] = list = new();
                list.AddRange(findings.Distinct());
            }
        }
        return result;
    }
    private static long? Parse(string value) => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;
}

// Conciliación conservadora de REP. El reporte permanece de sólo lectura.
public static class RepReconciliation
{
    public static void Refresh(Dossier dossier, string actor)
    {
        // Includes every document, so invoices that are excluded or blocked are still found and
        // reported as such.
        var invoices = dossier.Documents.ToDictionary(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        var history = RepInstallmentHistory.Inspect(dossier);
        // Loops over all P documents, excluded ones included, even though the history leaves
        // excluded REPs out.
        foreach (var rep in dossier.Documents.Where(x => x.Document.Type == "P"))
        {
            var findings = new List<Finding>();
            if (history.TryGetValue(rep.Document.Uuid, out var extra)) findings.AddRange(extra);
            foreach (var payment in rep.Document.Payments)
            {
                // Does not block. Only the payment date decides the month.
                if (!dossier.Profile.Contains(payment.Date)) findings.Add(new Finding("REP_MES_PAGO", $"FechaPago {payment.Date:yyyy-MM} fuera del periodo {dossier.Profile.Period}. La emisión del REP no determina el mes del pago.", false));
                // With no related invoice, the remaining checks for this payment are skipped.
                if (!invoices.TryGetValue(payment.InvoiceUuid, out var invoice)) { findings.Add(new Finding("REP_FACTURA_FALTANTE", "No elegible para cálculo automático: falta CFDI relacionado " + payment.InvoiceUuid + ".", true)); continue; }
                var d = invoice.Document;
                if (d.Type != "I" || d.IssuerRfc != rep.Document.IssuerRfc || d.ReceiverRfc != rep.Document.ReceiverRfc)
                    findings.Add(new Finding("REP_RELACION_INCONSISTENTE", "El documento " + payment.InvoiceUuid + " no es ingreso con las mismas partes del REP.", true));
                if (d.Currency != payment.InvoiceCurrency) findings.Add(new Finding("REP_MONEDA_INCONSISTENTE", "Moneda distinta entre CFDI y documento relacionado " + payment.InvoiceUuid + ".", true));
                if (invoice.BlocksReview || invoice.Review == ReviewState.Excluido) findings.Add(new Finding("REP_FACTURA_BLOQUEADA", "El CFDI relacionado " + payment.InvoiceUuid + " tiene bloqueos o está excluido.", true));
                if (d.PaymentMethod != "PPD") findings.Add(new Finding("REP_METODO_REVISAR", "El CFDI relacionado " + payment.InvoiceUuid + " no declara PPD. Revisar.", true));
                // PreviousBalance must equal Paid plus Remaining exactly. For example, 1000 = 400
                // + 600 passes, while 1000 against 400 + 599.99 is flagged.
                if (payment.PreviousBalance != payment.Paid + payment.Remaining || payment.Paid > d.Total) findings.Add(new Finding("REP_SALDOS_REVISAR", "Saldos o importe pagado inconsistentes en " + payment.InvoiceUuid + ".", true));
            }
            // Always added, so every REP keeps at least one REP_ finding.
            findings.Add(new Finding("REP_CALCULO_PENDIENTE", "REP no habilitado para cálculo automático: la revisión documental de impuestos y parcialidades no sustituye Totales MXN, equivalencias, ajustes, estado SAT ni revisión fiscal.", false));
            findings = findings.Distinct().ToList();
            // Order-sensitive comparison with the stored REP_ findings. When nothing changed there
            // is no rewrite, demotion or log entry, so repeated runs stay quiet.
            if (!rep.Findings.Where(f => f.Code.StartsWith("REP_", StringComparison.Ordinal)).ToArray().SequenceEqual(findings))
            {
                // History findings share the REP_ prefix and are rebuilt as well, so old incidents
                // do not pile up.
                rep.Findings.RemoveAll(f => f.Code.StartsWith("REP_", StringComparison.Ordinal));
                rep.Findings.AddRange(findings);
                if (rep.Review == ReviewState.Revisado && findings.Any(f => f.BlocksReview))
                    dossier.SetReview(rep.Document.Uuid, ReviewState.Pendiente, "Nuevo bloqueo de conciliación REP; no se modificaron importes.", actor);
                dossier.Log("Conciliación documental REP", rep.Document.Uuid, $"Incidencias: {findings.Count}; bloqueos: {findings.Count(f => f.BlocksReview)}. No autoriza cálculo automático.", actor);
            }
        }
        // Runs after the REP findings are updated, so these ledgers see the current state.
        ManualRepDecisionLedger.Refresh(dossier, actor);
        CoverageReviewLedger.Refresh(dossier, actor);
    }
}
