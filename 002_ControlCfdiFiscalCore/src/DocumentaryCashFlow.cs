/*
 * Holds a period's documentary summary of payment links and renders it as a Spanish plain-text
 * report that is explicitly not a tax base. The snapshot carries per-period counts of REP
 * relations and manual captures, one trace item per link, and totals per direction and currency;
 * Describe prints the counts, then the totals, then each trace.
 */
using System.Globalization;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// One trace per link between a manual capture and a REP payment for one invoice installment;
/// Amount stays in Currency, unconverted.
/// </summary>
public sealed record DocumentaryCashFlowItem(Guid EvidenceId, Guid DecisionId, string RepUuid, int PaymentNumber, string InvoiceUuid, string Installment, DateTime PaymentDate, string Direction, string Currency, decimal Amount, bool PendingSatReview);
public sealed record DocumentaryCashFlowSnapshot(string Period, int RepRelationsInPeriod, int RepRelationsOutsidePeriod, int UnsummarizedRepRelationsInPeriod, int ManualPendingInPeriod, int ManualVoidedInPeriod, int ManualOutsidePeriod, IReadOnlyList<DocumentaryCashFlowItem> Items, IReadOnlyList<DocumentaryCashFlowBucket> Buckets)
{
    /// <summary>
    /// Constant false whatever the contents, so any readiness check on a snapshot always refuses
    /// it.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
    public string Describe()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"RESUMEN DOCUMENTAL DE COBROS/PAGOS · {Period} · NO ES BASE FISCAL");
        sb.AppendLine("Sólo se suman vínculos manual-REP confirmados y no invalidados; cada pareja se cuenta una vez. REP sin vínculo y capturas pendientes NO se suman.");
        sb.AppendLine("FechaPago/fecha declarada coincidente determina el mes. Importes brutos en la moneda de la factura: sin conversión, sin separar impuestos ni determinar ingresos o deducciones.");
        sb.AppendLine($"Relaciones REP en periodo: {RepRelationsInPeriod}; fuera: {RepRelationsOutsidePeriod}; no resumidas en periodo: {UnsummarizedRepRelationsInPeriod}.");
        sb.AppendLine($"Capturas en periodo pendientes: {ManualPendingInPeriod}; anuladas: {ManualVoidedInPeriod}; fuera de periodo (incluye anuladas): {ManualOutsidePeriod}.");
        // Totals print once per direction and currency with two decimals in invariant culture, so
        // 1234.5 prints as "1234.50" in any locale; currencies are never combined.
        foreach (var bucket in Buckets) sb.AppendLine($"{bucket.Direction} · {bucket.Currency} · parejas documentales: {bucket.LinkedMovements} · importe documentado: {bucket.DocumentedAmount.ToString("0.00", CultureInfo.InvariantCulture)} · con revisión SAT pendiente: {bucket.PendingSatReview}.");
        // No totals still prints a warning, so the report never reads as zero.
        if (Buckets.Count == 0) sb.AppendLine("Sin importes documentales resumibles. NO significa ausencia de cobros/pagos ni impuesto cero.");
        // Trace amounts keep the decimal's own scale rather than two places, so 1234.500m prints
        // as "1234.500".
        foreach (var item in Items) sb.AppendLine($"Traza: captura {item.EvidenceId} · vínculo {item.DecisionId} · REP {item.RepUuid} · pago {item.PaymentNumber} · factura {item.InvoiceUuid} · parcialidad {item.Installment} · {item.PaymentDate:yyyy-MM-dd} · {item.Direction} · {item.Amount.ToString(CultureInfo.InvariantCulture)} {item.Currency}.");
        sb.AppendLine("No sumar monedas ni agregar capturas a los REP. Un vínculo confirmado no prueba estatus SAT actual, integridad del periodo, deducibilidad ni cumplimiento fiscal. Este resumen no alimenta la calculadora.");
        return sb.ToString();
    }
}
