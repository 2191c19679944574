/*
 * Sorts the rows of a batch into the lists that decide what a start can run. Read puts each row
 * into lists by its flags, CanStart checks those lists against the user's consent and review, and
 * Summary chooses the guidance text shown with the results.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services
{
    /// <summary>One batch row as the selection sees it; order as SatBatchWindow builds it.</summary>
    internal sealed record SatBatchSelectionItem(string Rfc, bool HasPassword, bool Finished, bool LocalComplete, bool PublicationPending, bool NetworkEligible, bool RequiresStartDecision);

    /// <summary>Explicit persisted red, missing, finished and local-only RFC selection.</summary>
    internal sealed record SatBatchSelection(
        string[] Ready,
        string[] Missing,
        string[] Finished,
        string[] LocalOnly,
        string[] PublicationPending)
    {
        internal string[] ReviewOnly { get; init; } = Array.Empty<string>();
        internal string[] RequiresDecision { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Ready and Missing share the same filter: unfinished, not locally complete, and either
        /// network eligible or needing a start decision. HasPassword splits them.
        /// PublicationPending ignores the other flags, so a row can also appear in another list.
        /// Example: an unfinished, incomplete row with RequiresStartDecision=true,
        /// NetworkEligible=false and no password lands in Missing and RequiresDecision.
        /// </summary>
        internal static SatBatchSelection Read(IEnumerable<SatBatchSelectionItem> rows)
        {
            // Materialized once because the seven queries below each enumerate the rows.
            var data = rows.ToArray();
            return new(
                data.Where(r => !r.Finished && !r.LocalComplete && (r.NetworkEligible || r.RequiresStartDecision) && r.HasPassword)
                    .Select(r => r.Rfc).ToArray(),
                data.Where(r => !r.Finished && !r.LocalComplete && (r.NetworkEligible || r.RequiresStartDecision) && !r.HasPassword)
                    .Select(r => r.Rfc).ToArray(),
                data.Where(r => r.Finished).Select(r => r.Rfc).ToArray(),
                data.Where(r => !r.Finished && r.LocalComplete).Select(r => r.Rfc).ToArray(),
                data.Where(r => r.PublicationPending).Select(r => r.Rfc).ToArray())
            {
                // A subset of Ready plus Missing. ReviewOnly, by contrast, holds the unfinished
                // rows that neither filter accepts.
                RequiresDecision = data
                    .Where(r => !r.Finished && !r.LocalComplete && r.RequiresStartDecision)
                    .Select(r => r.Rfc).ToArray(),
                ReviewOnly = data
                    .Where(r => !r.Finished && !r.LocalComplete && !r.NetworkEligible && !r.RequiresStartDecision)
                    .Select(r => r.Rfc).ToArray()
            };
        }

        /// <summary>
        /// Needs at least one ready RFC and consent. Any missing row also needs reviewedMissing.
        /// Example: 2 ready, 1 missing, consent true, reviewedMissing false gives false.
        /// </summary>
        internal bool CanStart(bool consent, bool reviewedMissing) => Ready.Length > 0 && consent && (Missing.Length == 0 || reviewedMissing);

        internal string Summary
        {
            get
            {
                var text = "El resultado de cada RFC aparece en su fila.";
                // The extra sentence appears only when rows lack a password. Its wording depends
                // on whether any row is ready.
                if (Missing.Length > 0)
                {
                    text += Ready.Length > 0
                        ? " Revisa la lista y autoriza continuar solo las filas habilitadas."
                        : " Habilita acceso solo para las consultas realmente pendientes.";
                }
                return text;
            }
        }

        public override string ToString() => "Selección explícita del lote (identidades omitidas)";
    }
}
