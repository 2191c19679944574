/*
 * Keeps a read-only snapshot of which documents a rental income selection saw, and turns it into
 * text that can be pasted elsewhere. The constructor copies both input sequences into private
 * arrays, so later changes to the caller's collections do not reach the snapshot. SameAs compares
 * every count and both lists in order. Describe first checks the chosen rows against the
 * selection's candidates. It then writes counts, one line per candidate, the omitted links, the
 * invoices without a candidate and fixed disclaimers.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>Enlace REP/factura observado; la cobertura es una instantánea de los archivos leídos, no conclusión mensual.</summary>
public sealed record RentalIncomeOmittedLink(Guid DecisionId, string InvoiceUuid, string RepUuid, string Direction, string Reason);

/// <summary>Qué se observó en el expediente y por qué partes quedaron fuera del conteo/estimación de ingresos.</summary>
public sealed class RentalIncomeSelectionCoverage
{
    /// <summary>
    /// Appended to the header line written by Describe, so pasted text records which coverage
    /// format produced it.
    /// </summary>
    public const string Version = "PF_RENTAL_SELECTION_COVERAGE_1";

    public int ObservedDocuments { get; }
    public int IssuedIncomeDocuments { get; }
    public int SummarizedLinks { get; }
    public int ManualPendingInPeriod { get; }
    public int UnsummarizedRepRelationsInPeriod { get; }
    public IReadOnlyList<string> IssuedInvoicesWithoutCandidate { get; }
    public IReadOnlyList<RentalIncomeOmittedLink> OmittedLinks { get; }

    /// <summary>Nunca demuestra que falte un cobro; un documento emitido sin candidato puede ser otra operación.</summary>
    public bool CompletePeriod => false;
    /// <summary>La cobertura documental nunca sustituye la selección deliberada ni la revisión fiscal.</summary>
    public bool ReadyForDeclaration => false;

    internal RentalIncomeSelectionCoverage(
        int observedDocuments,
        int issuedIncomeDocuments,
        int summarizedLinks,
        int manualPending,
        int unsummarizedRep,
        IEnumerable<string> invoicesWithoutCandidate,
        IEnumerable<RentalIncomeOmittedLink> omitted)
    {
        ObservedDocuments = observedDocuments;
        IssuedIncomeDocuments = issuedIncomeDocuments;
        SummarizedLinks = summarizedLinks;
        ManualPendingInPeriod = manualPending;
        UnsummarizedRepRelationsInPeriod = unsummarizedRep;
        // ToArray takes the sequence once, so a lazy query is not run again on each read; a null
        // argument throws here.
        IssuedInvoicesWithoutCandidate = Array.AsReadOnly(invoicesWithoutCandidate.ToArray());
        OmittedLinks = Array.AsReadOnly(omitted.ToArray());
    }

    /// <summary>
    /// The comparison depends on order. The same invoices listed in a different order count as
    /// different. Omitted links are compared by record value, all five fields.
    /// </summary>
    internal bool SameAs(RentalIncomeSelectionCoverage other) => ObservedDocuments == other.ObservedDocuments &&
        IssuedIncomeDocuments == other.IssuedIncomeDocuments && SummarizedLinks == other.SummarizedLinks &&
        ManualPendingInPeriod == other.ManualPendingInPeriod && UnsummarizedRepRelationsInPeriod == other.UnsummarizedRepRelationsInPeriod &&
        IssuedInvoicesWithoutCandidate.SequenceEqual(other.IssuedInvoicesWithoutCandidate) && OmittedLinks.SequenceEqual(other.OmittedLinks);

    /// <summary>Texto pegable que explica qué sí y qué no revisó. No es cierre ni prueba de ausencia de cobros.</summary>
    public static string Describe(RentalLinkedIncomeSelection selection, IReadOnlyList<RentalLinkedIncomeRowInput> rows)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(rows);
        var selected = rows.ToArray();
        // The input is rejected for more than 100 rows, a null row, or a repeated DecisionId. For
        // example, rows A, A give a distinct count of 1 against a length of 2. A row whose
        // DecisionId matches no candidate is also rejected, so unknown rows make the call fail
        // instead of being skipped.
        if (selected.Length > 100 || selected.Any(static x => x is null)
            || selected.Select(static x => x.DecisionId).Distinct().Count() != selected.Length
            || selected.Any(x => !selection.Candidates.Any(c => c.DecisionId == x.DecisionId)))
        {
            throw new ArgumentException("El conteo requiere filas únicas pertenecientes a esta instantánea; no omite filas desconocidas.");
        }
        // A hash set lets the candidate loop below check selection with a fast lookup instead of
        // scanning the rows again.
        var ids = selected.Select(x => x.DecisionId).ToHashSet();
        var c = selection.Coverage;
        var value = new System.Text.StringBuilder("COBERTURA DOCUMENTAL DE ESTA SELECCIÓN · NO ES CIERRE DEL MES\n");
        value.AppendLine($"{selection.Profile.Period} · instantánea observada UTC {selection.ObservedUtc:O} · {Version}.");
        value.AppendLine($"XML observados en este expediente: {c.ObservedDocuments}; CFDI I emitidos por su titular: {c.IssuedIncomeDocuments} (cualquier fecha de emisión, no ingreso mensual).");
        // The unselected count is a subtraction: 5 candidates and 3 validated rows report 2.
        value.AppendLine($"Candidatos en alcance: {selection.Candidates.Count}; filas seleccionadas: {selected.Length}; candidatos sin añadir: {selection.Candidates.Count - selected.Length}.");
        foreach (var x in selection.Candidates)
        {
            // Lines follow the order of selection.Candidates, not the order of the rows. The GUID
            // uses hyphenated D format and the date uses yyyy-MM-dd.
            value.AppendLine($"{(ids.Contains(x.DecisionId) ? "SELECCIONADA" : "NO SELECCIONADA")}: factura {x.InvoiceUuid} · REP {x.RepUuid} · vínculo {x.DecisionId:D} · cobro {x.PaymentDate:yyyy-MM-dd}.");
        }
        value.AppendLine($"Vínculos documentales resumidos (cobros y pagos): {c.SummarizedLinks}; fuera del alcance de esta estimación: {c.OmittedLinks.Count}.");
        // Each omitted link's Reason is written verbatim after its identifiers.
        foreach (var x in c.OmittedLinks) value.AppendLine($"FUERA DEL ALCANCE ({x.Direction}): factura {x.InvoiceUuid} · REP {x.RepUuid} · vínculo {x.DecisionId:D}: {x.Reason}");
        value.AppendLine($"Capturas manuales pendientes en el periodo (cobros y pagos): {c.ManualPendingInPeriod}; relaciones REP no resumidas en el periodo (cobros y pagos): {c.UnsummarizedRepRelationsInPeriod}.");
        value.AppendLine($"CFDI I emitidos del expediente sin candidato: {c.IssuedInvoicesWithoutCandidate.Count} (no implica cobro pendiente, operación del mes o error fiscal).");
        foreach (var invoice in c.IssuedInvoicesWithoutCandidate) value.AppendLine($"FACTURA SIN CANDIDATO: {invoice}.");
        // The three disclaimer lines are written whatever the counts are, including when every
        // group is zero.
        value.AppendLine("Los grupos pueden superponerse: no sumarlos ni usarlos como porcentaje de avance fiscal. Se observan sólo los archivos presentes; PUE sin REP, otras operaciones, otros expedientes y documentos ausentes no quedan cubiertos.");
        value.AppendLine("Seleccionar todos los candidatos NO acredita cobertura del periodo, todos los inmuebles ni autorización para declarar. Sin candidatos/pendientes visibles NO significa ingreso ni impuesto cero. No se suman importes descartados.");
        value.AppendLine("Conteo de la instantánea, no vigilancia continua: las operaciones de cálculo/guardado/exportación revalidan las fuentes. Requiere revisión fiscal independiente.");
        return value.ToString();
    }
}
