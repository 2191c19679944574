/*
 * Builds a month-by-month inventory of payment evidence for a 2026 PersonaFisica profile, from
 * January through the profile's month. Build turns each manual payment capture and each payment
 * entry of type "P" documents into an evidence reference. In-period references are grouped by
 * month, fully sorted and summarized per currency and direction, alongside per-month counts of
 * document issue dates. Anything dated outside the period is only counted.
 */
using System.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>Resumen documental no fiscal por mes; jamás decide Incluir.</summary>
public static class DocumentaryPeriodCoverage
{
    /// <summary>
    /// True only for a non-null PersonaFisica profile whose Validate returns null and whose Year is
    /// 2026; Build throws for anything else.
    /// </summary>
    public static bool Supports(TaxpayerProfile? profile) => profile is not null
        && profile.Validate() is null
        && profile.Kind == ControlCfdiFiscal.Core.TaxpayerKind.PersonaFisica
        && profile.Year == 2026;

    public static DocumentaryPeriodCoverageSnapshot Build(Dossier dossier)
    {
        System.ArgumentNullException.ThrowIfNull(dossier);
        if (!Supports(dossier.Profile))
        {
            throw new System.ArgumentException(
                "Diagnóstico por periodo limitado a PF 2026; no determina régimen ni elegibilidad.");
        }
        // Every document and its Payments list must be non-null, even for non-P documents, because
        // later steps read them without checks.
        if (dossier.Documents is null || dossier.Documents.Any(x => x is null || x.Document is null
            || x.Document.Payments is null))
        {
            throw new System.ArgumentException("Documentos incompletos para inventariar periodos.");
        }
        ManualPaymentLedger.Validate(dossier);
        var profile = dossier.Profile;
        var year = profile.Year;
        // Only the Version of these requirements is used, as the snapshot's coverage version.
        var activeRequirements = ControlCfdiFiscal.Core.FiscalReviewRequirements.For(
            profile.Year,
            profile.Month,
            ControlCfdiFiscal.Core.ProposedFiscalTreatment.NoIncluir);
        var coverageVersion = activeRequirements.Version;
        var first = new System.DateOnly(year, 1, 1);
        // The period ends on the last day of the profile month; Month 2 in 2026 gives 2026-02-28.
        var last = new System.DateOnly(year, profile.Month,
            System.DateTime.DaysInMonth(year, profile.Month));
        var refs = new System.Collections.Generic.List<PeriodEvidenceReference>();
        var voidedLedger = dossier.ManualPaymentVoids.Select(x => x.EvidenceId).ToHashSet();
        var covering = dossier.Documents.ToLookup(x => x.Document.Uuid, System.StringComparer.OrdinalIgnoreCase);
        foreach (var captured in dossier.ManualPayments)
        {
            // A lookup returns an empty sequence for an unknown key, so Single throws when a
            // capture's invoice UUID matches no document or several, ignoring case.
            var source = covering[captured.InvoiceUuid].Single();
            refs.Add(new PeriodEvidenceReference(
                "Captura", captured.Id.ToString("D"), captured.XmlSha256, captured.InvoiceUuid,
                null, "",
                System.DateOnly.FromDateTime(captured.PaymentDate), EvidenceCurrency(captured.Currency),
                Direction(source.Document, profile),
                voidedLedger.Contains(captured.Id), source.Review == ReviewState.Excluido));
        }
        foreach (var source in dossier.Documents.Where(x => x.Document.Type == "P"))
        {
            foreach (var p in source.Document.Payments)
            {
            if (p is null)
                {
                    throw new System.ArgumentException("Relación de pago incompleta.");
                }
            refs.Add(new PeriodEvidenceReference(
                    "REP", source.Document.Uuid, source.Sha256, p.InvoiceUuid,
                    p.PaymentNumber, p.Installment,
                    System.DateOnly.FromDateTime(p.Date), EvidenceCurrency(p.InvoiceCurrency),
                    Direction(source.Document, profile), false, source.Review == ReviewState.Excluido));
            }
        }
        // All kept dates fall in one year, so the month number alone is a unique key.
        var inPeriod = refs.Where(x => x.Date >= first && x.Date <= last)
            .ToLookup(x => x.Date.Month);
        var issued = dossier.Documents.Select(x => System.DateOnly.FromDateTime(x.Document.IssuedAt))
            .ToArray();
        var rows = new System.Collections.Generic.List<DocumentaryPeriodRow>();
        for (int month = 1; month <= profile.Month; month++)
        {
            // Sorting on every field gives each row a stable evidence order.
            var exact = inPeriod[month].OrderBy(x => x.Date).ThenBy(x => x.Kind, System.StringComparer.Ordinal)
                .ThenBy(x => x.Id, System.StringComparer.Ordinal)
                .ThenBy(x => x.InvoiceUuid, System.StringComparer.Ordinal)
                .ThenBy(x => x.PaymentNumber).ThenBy(x => x.Installment, System.StringComparer.Ordinal)
                .ThenBy(x => x.Currency, System.StringComparer.Ordinal)
                .ThenBy(x => x.Direction, System.StringComparer.Ordinal).ToArray();
            // Example: two captures and one REP in MXN Cobro plus one REP in USD Pago give two
            // groups, MXN first.
            var groups = exact.GroupBy(x => (x.Currency, x.Direction))
                .OrderBy(x => x.Key.Currency, System.StringComparer.Ordinal)
                .ThenBy(x => x.Key.Direction, System.StringComparer.Ordinal)
                .Select(x => new PeriodEvidenceGroup(x.Key.Currency, x.Key.Direction,
                    x.Count(y => y.Kind == "Captura"), x.Count(y => y.Kind == "REP"),
                    x.Count(y => y.Voided), x.Count(y => y.Excluded)))
                .ToArray();
            // The flag marks the profile's own month; the issue count also checks the year, so
            // documents from other years land in no row.
            rows.Add(new DocumentaryPeriodRow(
                month,
                month == profile.Month,
                issued.Count(x => x.Year == year && x.Month == month),
                System.Array.AsReadOnly(exact),
                System.Array.AsReadOnly(groups)));
        }
        // The last two values count evidence and issue dates outside January 1 through the period
        // end, including later months of 2026.
        return new DocumentaryPeriodCoverageSnapshot(
            profile.Period,
            coverageVersion,
            rows.AsReadOnly(),
            refs.Count(x => x.Date < first || x.Date > last),
            issued.Count(x => x < first || x > last));
    }

    /// <summary>
    /// Any other currency collapses into one label, so all of them share groups.
    /// </summary>
    internal static string EvidenceCurrency(string currency) => currency is "MXN" or "USD" or "EUR"
        ? currency : "Moneda fuera de alcance";

    /// <summary>
    /// For captures the direction comes from the invoice document; any other result is reported as
    /// unresolved.
    /// </summary>
    private static string Direction(CfdiDocument document, TaxpayerProfile profile) => document.Direction(profile) switch
    {
        "Emitido" => "Cobro",
        "Recibido" => "Pago",
        _ => "Dirección no resuelta",
    };
}
