/*
 * Decides whether data loaded for one profile can be recalculated for another month of the same
 * RFC, year and kind without choosing the XML folder again. Scope rebuilds the extraction from the
 * source dossier's documents, outcomes and audit under a new profile. TryBuild runs its checks in
 * order and stops at the first failure, returning false and a reason. The coverage check writes
 * its own reason; every other failure keeps the default one.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>Rebuilds a month only when the loaded source can answer the month scope; never invents data.</summary>
public static class Precarga601PeriodReuse
{
    private static Precarga601Data Scope(Precarga601Data source, TaxpayerProfile profile)
    {
        // New lists receive the source entries, so the rebuilt dossier differs from the source
        // only in its profile.
        var d = new Dossier { Profile = profile };
        d.Documents.AddRange(source.Dossier.Documents);
        d.Outcomes.AddRange(source.Dossier.Outcomes);
        d.Audit.AddRange(source.Dossier.Audit);
        return Precarga601Extraction.Build(d);
    }

    public static bool TryBuild(Precarga601Data source, Pre601YearCapture captures, TaxpayerProfile next,
        out Precarga601Data? result, out string reason)
    {
        result = null;
        reason = "Cobertura no confirmada para este mes: elige la carpeta XML.";
        var current = source.Dossier.Profile;
        // Only the month may differ, and the new profile must pass validation.
        if (next.Validate() is not null || next.Rfc != current.Rfc || next.Year != current.Year || next.Kind != current.Kind)
            return false;
        // Any import outcome other than imported or duplicate rules out reuse.
        if (source.Dossier.Outcomes.Any(o => o.Status is not ("Importado" or "Duplicado"))) return false;
        var candidate = Scope(source, next);
        // Own-ISR blockers from January through the new month stop reuse.
        if (Precarga601Scope.OwnIsrBlocks(candidate).Count != 0) return false;
        // Reuse needs a confirmed month at or after this one whose income sources still match.
        if (!captures.Periods.Values.Any(p => p.Month >= next.Month && p.IncomeConfirmed && p.ConfirmedAccumulatedIncome is not null &&
            Precarga601Workflow.IncomeSourcesMatch(Scope(source, next with { Month = p.Month }), p)))
            return false;
        // Months without usable income need a confirmed zero whose sources still match.
        foreach (var month in Precarga601IsrMode.Coverage(candidate))
        {
            // Periodo comes from Coverage in year-dash-month form, so characters 5 and 6 hold the
            // month number.
            var n = int.Parse(month.Periodo.AsSpan(5, 2));
            // A month with at least one CFDI and a known total counts as covered.
            if (month.CfdiIngresos > 0 && month.NetoMxn is not null) continue;
            var monthSource = Scope(source, next with { Month = n });
            if (captures.Periods.TryGetValue(n, out var p) && p.IncomeConfirmed &&
                p.ConfirmedXmlIncome == 0m && Precarga601Workflow.IncomeSourcesMatch(monthSource, p)) continue;
            reason = $"Faltan fuentes o cobertura de {month.Periodo}. Elige la carpeta XML.";
            return false;
        }
        result = candidate;
        reason = "Mes recalculado con fuentes cargadas; completa los datos numéricos pendientes.";
        return true;
    }
}
