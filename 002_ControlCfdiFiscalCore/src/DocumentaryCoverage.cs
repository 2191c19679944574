/*
 * Builds a read-only Spanish text report of documentary coverage for one period, from immutable
 * records. Each month row carries dated flow references and their per-currency, per-direction
 * counts, plus a count of issued XML. Describe writes fixed caveat lines first, then one summary
 * line per month with its groups, then the counts outside the window. It then makes a second pass
 * that writes one trace line per reference. No member can mark coverage reviewed or the snapshot
 * ready, since both flags are constant false.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ControlCfdiFiscal.Core;

public sealed record PeriodEvidenceReference(string Kind, string Id, string XmlSha256, string InvoiceUuid,
    int? PaymentNumber, string Installment, DateOnly Date, string Currency, string Direction, bool Voided,
    bool Excluded);

/// <summary>
/// Counts for one currency and direction within a month. Describe prints them side by side and
/// never adds them up.
/// </summary>
public sealed record PeriodEvidenceGroup(string Currency, string Direction, int ManualReferences,
    int RepRelations, int VoidedManualReferences, int ExcludedReferences);

public sealed record DocumentaryPeriodRow(int Month, bool RequiredForMonthlyVat, int XmlIssued,
    IReadOnlyList<PeriodEvidenceReference> References, IReadOnlyList<PeriodEvidenceGroup> Groups)
{
    /// <summary>
    /// Depends only on whether References is empty, so a month with any reference at all still
    /// reads as partial and pending review.
    /// </summary>
    public string State => this.References.Count == 0 ? "Sin referencias de flujo fechadas" : "Referencias parciales; revisión pendiente";
    /// <summary>
    /// Constant false; no input can change it.
    /// </summary>
    public bool CoverageReviewed => false;
}

public sealed record DocumentaryPeriodCoverageSnapshot(string Period, string RequirementsVersion,
    IReadOnlyList<DocumentaryPeriodRow> Months, int ReferencesOutsideWindow, int XmlIssuedOutsideWindow)
{
    /// <summary>
    /// Constant false, whatever Months holds.
    /// </summary>
    public bool ReadyForTaxCalculation => false;

    public string Describe()
    {
        var builder = new System.Text.StringBuilder(
            $"COBERTURA POR PERIODO · INVENTARIO LOCAL, NO REVISIÓN APROBADA\n");
        builder.AppendLine($"Expediente {Period} · ventanas de {RequirementsVersion}. ISR: meses desde enero; IVA ordinario: sólo mes seleccionado.");
        builder.AppendLine("Fechas de flujo: FechaPago del REP o fecha declarada de captura; emisión se cuenta aparte y NO acredita cobro/pago. Sólo se inspecciona este expediente, no otras carpetas o expedientes.");
        builder.AppendLine("Los conteos son referencias, NO operaciones únicas: una captura y un REP pueden describir el mismo pago. No sumar columnas ni importes. No se verifica cumplimiento fiscal ni estatus SAT actual.");
        foreach (var month in this.Months)
        {
            // Month is zero-padded with the invariant culture, so 3 prints as "03". ISR is always
            // printed as required, while the VAT label follows RequiredForMonthlyVat.
            builder.AppendLine($"Mes {month.Month.ToString("00", CultureInfo.InvariantCulture)} · ISR: requerido · IVA: {(month.RequiredForMonthlyVat ? "mes seleccionado" : "fuera de ventana mensual")} · {month.State} · XML por emisión: {month.XmlIssued}.");
            foreach (var group in month.Groups)
            {
                builder.AppendLine($"  {group.Currency} · {group.Direction} · capturas: {group.ManualReferences} (anuladas: {group.VoidedManualReferences}) · relaciones REP: {group.RepRelations} · referencias sobre documentos excluidos: {group.ExcludedReferences}.");
            }
        }
        builder.AppendLine($"Fuera de enero–mes seleccionado (incluye otros ejercicios): referencias de flujo {this.ReferencesOutsideWindow}; XML por emisión {this.XmlIssuedOutsideWindow}.");
        builder.AppendLine("Sin referencias NO significa cero ni ausencia de actividad. Tener referencias NO demuestra cobertura completa. Anulaciones, exclusiones, faltantes y posibles duplicados permanecen por revisar. No existe aquí registro de cero justificado ni botón para marcar cobertura revisada.");
        // This second loop runs after all month summaries, so every trace line follows the window
        // totals rather than its own month.
        foreach (var month in this.Months)
        {
            foreach (var reference in month.References)
            {
                // A null PaymentNumber interpolates as empty text, leaving "pago" with no value.
                builder.AppendLine($"Traza de cobertura · {reference.Date:yyyy-MM-dd} · {reference.Kind} {reference.Id} · SHA-256 {reference.XmlSha256} · factura {reference.InvoiceUuid} · pago {reference.PaymentNumber} · parcialidad {reference.Installment} · {reference.Currency} · {reference.Direction} · anulada {reference.Voided} · documento excluido {reference.Excluded}.");
            }
        }
        builder.AppendLine("Instantánea de sólo lectura. Reabrir la conciliación para ver cambios; no persiste una aprobación, no convierte monedas y no alimenta la calculadora.");
        return builder.ToString();
    }
}
