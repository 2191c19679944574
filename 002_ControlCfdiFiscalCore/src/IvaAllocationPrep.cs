/*
 * Records tie a user-proposed IVA allocation to one invoice, one REP payment and its candidate tax
 * lines, and IvaAllocationPreview renders them as a Spanish text draft. Describe writes a fixed
 * header from Source, then one block per entry in Lines, in list order. Each block looks up its
 * candidate by CandidateKey and prints the proposed amounts beside the concept and REP limits.
 * Nothing here checks amounts or stores anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>Immutable anchor for a future user-entered IVA allocation. Not an instruction to any calculator.</summary>
public sealed record IvaAllocationContext(
    Guid ProposalId, Guid DecisionId,
    string InvoiceUuid, string RepUuid, string InvoiceSha256, string RepSha256,
    int PaymentNumber, string Installment, string Currency,
    ProposedFiscalTreatment Treatment, string ContextSha256,
    IReadOnlyList<IvaAllocationCandidate> Candidates);

/// <summary>One selectable 002/Impuestos line with the REP limit that governs it.</summary>
public sealed record IvaAllocationCandidate(
    string Key, int ConceptNumber, string ConceptTaxPath, string RepTaxPath,
    decimal Rate, decimal ConceptBase, decimal ConceptTax, decimal RepBase, decimal RepTax)
{
    /// <summary>
    /// The rate is formatted with the invariant culture, so 0.16 prints as "0.16" rather than
    /// "0,16" under a culture that uses a decimal comma.
    /// </summary>
    public override string ToString() =>
        $"Concepto {ConceptNumber} · IVA tasa {Rate.ToString(CultureInfo.InvariantCulture)} · {RepTaxPath}";
}

/// <summary>Exactly one user-entered allocation input over an existing candidate.</summary>
public sealed record IvaAllocationLine(
    string CandidateKey, decimal ProposedBase, decimal ProposedTax, string Criterion, string DeclaredBasis);

/// <summary>
/// Non-persisted authorization preview for the next IVA slice. It does NOT compute an
/// equal-tax split, reserve cents, save documents, inspect notes outside the REP, or authorize use.
/// </summary>
public sealed record IvaAllocationPreview(
    IvaAllocationContext Source, IReadOnlyList<IvaAllocationLine> Lines)
{
    /// <summary>
    /// Both flags are constant false, and nothing in the record can set them otherwise.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
    public bool Persisted => false;

    public string Describe()
    {
        // The header ends with a literal \n, while the following AppendLine calls use
        // Environment.NewLine, so line endings can differ on platforms where the two are not the
        // same.
        var builder = new StringBuilder("BORRADOR TEMPORAL DE ASIGNACIÓN IVA · NO APROBADO NI GUARDADO EN EXPEDIENTE\n");
        builder.AppendLine($"Propuesta {Source.ProposalId} · vínculo {Source.DecisionId} · {Source.Treatment} · moneda {Source.Currency}.");
        builder.AppendLine($"Factura {Source.InvoiceUuid} · SHA-256 {Source.InvoiceSha256}.");
        builder.AppendLine($"REP {Source.RepUuid} · SHA-256 {Source.RepSha256} · pago {Source.PaymentNumber} · parcialidad {Source.Installment}.");
        builder.AppendLine($"Contexto {Source.ContextSha256} · contrato IVA_ALLOC_PREP_1.");
        builder.AppendLine("Los importes los propone el usuario. Sólo se comprobaron identidad, límites documentales y ausencia de duplicados dentro de ESTE borrador. No se verificó la procedencia, proporcionalidad ni igualdad base×tasa.");
        builder.AppendLine("NO reserva importes, NO se guarda/restaura con el expediente, NO controla otras parcialidades o borradores y NO alimenta la calculadora. La suma parcial no demuestra que la asignación esté completa.");
        foreach (var line in Lines)
        {
            // Single throws if no candidate, or more than one candidate, has this key. Every line
            // must therefore reference exactly one existing candidate, or Describe fails before
            // producing any text.
            var candidate = Source.Candidates.Single(x => x.Key == line.CandidateKey);
            // A blank line separates each allocation block from the text before it.
            builder.AppendLine();
            builder.AppendLine($"Concepto {candidate.ConceptNumber} · renglón {candidate.ConceptTaxPath} · origen REP {candidate.RepTaxPath}.");
            // Amounts print with the invariant culture and are labelled with Source.Currency. No
            // conversion is applied.
            builder.AppendLine($"Base propuesta: {line.ProposedBase.ToString(CultureInfo.InvariantCulture)} · impuesto propuesto: {line.ProposedTax.ToString(CultureInfo.InvariantCulture)} {Source.Currency}.");
            builder.AppendLine($"Límites observados: concepto base {candidate.ConceptBase.ToString(CultureInfo.InvariantCulture)}, impuesto {candidate.ConceptTax.ToString(CultureInfo.InvariantCulture)}; DR base {candidate.RepBase.ToString(CultureInfo.InvariantCulture)}, impuesto {candidate.RepTax.ToString(CultureInfo.InvariantCulture)}.");
            builder.AppendLine($"Criterio declarado: {line.Criterion}");
            builder.AppendLine($"Soporte/fundamento declarado, NO comprobado: {line.DeclaredBasis}");
        }
        // This footer is always appended, even when Lines is empty and only the header and footer
        // are produced.
        builder.AppendLine("Sin conversión de moneda, neteo de notas de crédito, ajustes, distribución automática de descuentos, retenciones, exentos o aprobación fiscal. Reabrir y volver a comprobar ante cambios.");
        return builder.ToString();
    }
}
