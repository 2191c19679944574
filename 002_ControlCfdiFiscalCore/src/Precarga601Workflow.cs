/*
 * Keeps a year's capture record in step with the source data loaded for one month. It confirms
 * income, records and voids income adjustments, and logs each change in a capped history. Every
 * confirmation stores SHA-256 fingerprints of the income, VAT and payroll sources. Later calls
 * compare those fingerprints against fresh hashes to tell whether a confirmation still holds.
 * Adjustments count toward every later month, so adding or voiding one clears confirmation and ISR
 * review for that month onward. ValidateContext runs first in the data-facing operations and
 * rejects a capture from another RFC or year, or one whose sizes are out of range.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

public static class Precarga601Workflow
{
    /// <summary>
    /// Cap on history events. It is also the maximum length of an adjustment's support text, in
    /// AddAdjustment and in ValidateContext.
    /// </summary>
    public const int HistoryLimit = 4000;

    /// <summary>
    /// Returns null when Suma yields no total. ConfirmIncome treats that null as incomplete income,
    /// not as zero.
    /// </summary>
    public static decimal? XmlIncome(Precarga601Data d) =>
        Precarga601Data.Suma(d.Ingresos.Select(x => x.NetoMxn));

    /// <summary>
    /// Adjustments are cumulative: every non-voided adjustment dated in or before the month counts.
    /// For example, +500 in month 2 and -200 in month 5 both apply when the month is 5, but only
    /// +500 applies when it is 4.
    /// </summary>
    public static IReadOnlyList<Pre601IncomeAdjustment> ActiveAdjustments(Pre601YearCapture y, int month) =>
        y.IncomeAdjustments
            .Where(x => x.Month <= month && !y.AdjustmentVoids.Any(v => v.Id == x.Id))
            .ToArray();

    /// <summary>
    /// Lifted decimal? addition, so the result stays null whenever XmlIncome is null.
    /// </summary>
    public static decimal? ProposedIncome(Precarga601Data d, Pre601YearCapture y) =>
        XmlIncome(d) + ActiveAdjustments(y, d.Dossier.Profile.Month).Sum(x => x.Amount);

    /// <summary>
    /// Checked before any mutation, so an operation that writes several events fails before
    /// changing anything. With 3999 events, a request for 1 passes (3999 &gt; 3999 is false), but a
    /// request for 2 throws.
    /// </summary>
    public static void EnsureHistorySpace(Pre601YearCapture y, int events)
    {
        if (events < 0)
            throw new ArgumentOutOfRangeException(nameof(events));
        if (y.History.Count > HistoryLimit - events)
            throw new ArgumentException("Límite de historial alcanzado; no se cambió la captura. Conserva el expediente antes de ampliar capturas.");
    }

    public static void Log(Pre601YearCapture y, int month, string field, string value, string origin, string support)
    {
        if (y.History.Count >= HistoryLimit)
            throw new ArgumentException("Límite de historial alcanzado; conserva el expediente antes de ampliar capturas.");
        // The period label pads the month to two digits, so year 2024 and month 3 give "2024-03".
        y.History.Add(new Pre601CaptureEvent($"{y.Year}-{month:00}", field, value, origin, support, DateTimeOffset.UtcNow));
    }

    public static void ConfirmIncome(Precarga601Data d, Pre601YearCapture y)
    {
        ValidateContext(y, d.Dossier.Profile);
        var xmlIncome = XmlIncome(d)
            ?? throw new ArgumentException("Ingresos XML incompletos o ausentes: incorporar fuentes/conversiones antes de confirmar. No representan cero.");
        // xmlIncome is non-null here, so ProposedIncome is non-null and the later ! is sound.
        if (ProposedIncome(d, y) < 0m)
            throw new ArgumentException("El ingreso nominal ajustado no puede ser negativo.");
        EnsureHistorySpace(y, 1);
        var period = y.Period(d.Dossier.Profile.Month);
        period.IncomeConfirmed = true;
        period.ConfirmedXmlIncome = xmlIncome;
        period.IncomeFingerprint = IncomeHash(d);
        // A new confirmation voids any earlier ISR review for the period, so the review must be
        // repeated.
        period.IsrReviewed = false;
        Log(y, period.Month, "Nominal",
            ProposedIncome(d, y)!.Value.ToString(CultureInfo.InvariantCulture),
            "XML confirmado + ajustes registrados",
            "Confirmación local de integración; cobertura y procedencia fiscal se revisan por separado. Huella " + period.IncomeFingerprint);
    }

    public static void ConfirmNoIncome(Precarga601Data d, Pre601YearCapture y, string support)
    {
        ValidateContext(y, d.Dossier.Profile);
        // Requires an empty Ingresos list and a non-blank reason. The error text notes that
        // incomplete XML does not count as an absence of income.
        if (d.Ingresos.Any() || string.IsNullOrWhiteSpace(support))
            throw new ArgumentException("Solo confirmar ausencia de ingresos con fuentes vacías y sustento expreso. XML incompleto no equivale a ausencia.");
        // Adjustments alone can still make the nominal income negative, so they are checked
        // against a zero base.
        if (ActiveAdjustments(y, d.Dossier.Profile.Month).Sum(x => x.Amount) < 0m)
            throw new ArgumentException("El ingreso nominal ajustado no puede ser negativo.");
        EnsureHistorySpace(y, 1);
        var period = y.Period(d.Dossier.Profile.Month);
        period.IncomeConfirmed = true;
        period.ConfirmedXmlIncome = 0m;
        period.IncomeFingerprint = IncomeHash(d);
        period.IsrReviewed = false;
        Log(y, period.Month, "Nominal", "0", "Ausencia declarada por usuario", support.Trim());
    }

    public static Pre601IncomeAdjustment AddAdjustment(Pre601YearCapture y, int month, decimal amount, string reason, string support)
    {
        // A zero amount is rejected. A reason over 2000 characters or support over HistoryLimit
        // characters is also rejected, matching the limits ValidateContext enforces on stored
        // adjustments.
        if (month is < 1 or > 12 || amount == 0m || reason.Length > 2000 || support.Length > HistoryLimit)
            throw new ArgumentException("Ajuste: importe distinto de cero y periodo válido. Motivo y referencia opcionales.");
        if (y.IncomeAdjustments.Count >= 1000)
            throw new ArgumentException("Límite de ajustes alcanzado.");
        // The duplicate check compares trimmed text and only looks at active adjustments, so an
        // identical adjustment may be added again after the first one is voided.
        if (y.IncomeAdjustments.Any(x => x.Month == month && x.Amount == amount && x.Reason == reason.Trim()
                && x.Support == support.Trim() && !y.AdjustmentVoids.Any(v => v.Id == x.Id)))
            throw new ArgumentException("Ya existe ese ajuste activo; evita duplicarlo.");
        EnsureHistorySpace(y, 1);
        var adjustment = new Pre601IncomeAdjustment(Guid.NewGuid(), month, amount, reason.Trim(), support.Trim(), DateTimeOffset.UtcNow, "Usuario local");
        y.IncomeAdjustments.Add(adjustment);
        // Only periods already present in the dictionary are reset. Every month from the
        // adjustment onward now has a different cumulative total.
        foreach (var period in y.Periods.Values.Where(x => x.Month >= month))
        {
            period.IncomeConfirmed = false;
            period.IsrReviewed = false;
        }
        Log(y, month, "Ajuste ingresos", amount.ToString(CultureInfo.InvariantCulture), reason.Trim(), support.Trim());
        return adjustment;
    }

    public static void ApplyAdjustment(Precarga601Data d, Pre601YearCapture y, decimal amount, string reason, string support)
    {
        ValidateContext(y, d.Dossier.Profile);
        var month = d.Dossier.Profile.Month;
        var existing = y.Periods.GetValueOrDefault(month);
        // Falls back to the stored confirmed XML income when fresh XML income is null, but only if
        // that confirmation's fingerprint still matches the current sources. A ConfirmNoIncome
        // record with unchanged sources gives a base of 0.
        var baseIncome = XmlIncome(d)
            ?? (existing?.IncomeConfirmed == true && existing.IncomeFingerprint == IncomeHash(d)
                ? existing.ConfirmedXmlIncome
                : null);
        if (!baseIncome.HasValue)
            throw new ArgumentException("Completa las fuentes de ingreso o declara su ausencia antes de ajustar.");
        // Includes the new amount. With a base of 1000, active adjustments of -300 and a new
        // amount of -800, the total is -100, which throws before anything is written.
        if (baseIncome + ActiveAdjustments(y, month).Sum(a => a.Amount) + amount < 0m)
            throw new ArgumentException("El ingreso ajustado no puede ser negativo.");
        var alreadyManualMode = existing != null && existing.IsrXmlMode == false;
        // Reserves room for the adjustment's own event and the nominal event, plus one more when
        // the period is not already in manual mode (IsrXmlMode false). The whole sequence is
        // checked up front.
        EnsureHistorySpace(y, 2 + (alreadyManualMode ? 0 : 1));
        // AddAdjustment clears IncomeConfirmed for this month and later ones. The confirmation
        // below must therefore come after this call, or it would be wiped. IsrReviewed stays
        // cleared.
        AddAdjustment(y, month, amount, reason, support);
        Precarga601IsrMode.Select(y, month, false);
        var period = y.Period(month);
        period.IncomeConfirmed = true;
        period.ConfirmedXmlIncome = baseIncome;
        period.IncomeFingerprint = IncomeHash(d);
        // Recomputed after the add, so the logged nominal value includes the new adjustment.
        var nominal = baseIncome.Value + ActiveAdjustments(y, month).Sum(a => a.Amount);
        Log(y, month, "Nominal", nominal.ToString(CultureInfo.InvariantCulture), "Ajuste aplicado por usuario", support);
    }

    public static void VoidAdjustment(Pre601YearCapture y, Guid id, string reason)
    {
        // SingleOrDefault throws if two adjustments share the id. ValidateContext rejects such
        // captures.
        var adjustment = y.IncomeAdjustments.SingleOrDefault(x => x.Id == id)
            ?? throw new ArgumentException("Ajuste no encontrado.");
        if (y.AdjustmentVoids.Any(x => x.Id == id))
            throw new ArgumentException("Escribe motivo de anulación; un ajuste anulado no se elimina.");
        EnsureHistorySpace(y, 1);
        // A void is recorded alongside the adjustment and never removes it, so the adjustment
        // stays in IncomeAdjustments for the history.
        y.AdjustmentVoids.Add(new Pre601AdjustmentVoid(id, reason.Trim(), DateTimeOffset.UtcNow));
        foreach (var period in y.Periods.Values.Where(x => x.Month >= adjustment.Month))
        {
            period.IncomeConfirmed = false;
            period.IsrReviewed = false;
        }
        Log(y, adjustment.Month, "Anular ajuste", id.ToString(), reason.Trim(), adjustment.Support);
    }

    /// <summary>
    /// Compares each stored fingerprint with a fresh hash and invalidates only the concepts that
    /// differ. When there is no period record yet, every stored fingerprint is null, so all three
    /// concepts are reported as changed.
    /// </summary>
    public static string ReconcileSources(Precarga601Data d, Pre601YearCapture y)
    {
        ValidateContext(y, d.Dossier.Profile);
        var month = d.Dossier.Profile.Month;
        var existing = y.Periods.GetValueOrDefault(month);
        var changed = new List<string>();
        var income = IncomeHash(d);
        var vat = VatHash(d);
        var payroll = PayrollHash(d);
        if (existing?.IncomeFingerprint != income) changed.Add("ingresos/ISR");
        if (existing?.VatFingerprint != vat) changed.Add("IVA");
        if (existing?.PayrollFingerprint != payroll) changed.Add("nómina");
        // Nothing is written or logged when every fingerprint matches.
        if (changed.Count == 0)
            return "Fuentes compatibles: capturas conservadas.";
        EnsureHistorySpace(y, 1);
        var period = y.Period(month);
        if (period.IncomeFingerprint != income)
        {
            period.IncomeConfirmed = false;
            period.IsrReviewed = false;
        }
        if (period.VatFingerprint != vat)
        {
            period.VatReviewed = false;
            // A VAT source change drops the period's "NoVat…" not-applicable markers, so they must
            // be chosen again.
            period.NoApply.RemoveWhere(x => x.StartsWith("NoVat", StringComparison.Ordinal));
        }
        if (period.PayrollFingerprint != payroll)
        {
            period.PayrollReviewed = false;
            period.NoPayroll = false;
        }
        // Stores all three fingerprints, including the unchanged ones, so the next reconciliation
        // compares against current sources.
        period.IncomeFingerprint = income;
        period.VatFingerprint = vat;
        period.PayrollFingerprint = payroll;
        Log(y, month, "Fuentes", string.Join(", ", changed), "Revisión invalidada solo para conceptos cambiados",
            "Huella XML/cálculo documental; capturas y ajustes conservados.");
        return "Reconfirmar " + string.Join(", ", changed) + "; capturas conservadas.";
    }

    public static bool IncomeSourcesMatch(Precarga601Data d, Pre601PeriodCapture period) =>
        period.IncomeFingerprint == IncomeHash(d);

    /// <summary>
    /// Returns null when the period is unconfirmed or its income sources changed since
    /// confirmation. A stored accumulated income takes precedence. Otherwise the result is the
    /// confirmed XML income plus active adjustments, so 10000 with +500 and -200 gives 10300.
    /// </summary>
    public static decimal? ConfirmedNominal(Precarga601Data d, Pre601YearCapture y)
    {
        var period = y.Period(d.Dossier.Profile.Month);
        if (!period.IncomeConfirmed || period.IncomeFingerprint != IncomeHash(d))
            return null;
        if (period.ConfirmedAccumulatedIncome.HasValue)
            return period.ConfirmedAccumulatedIncome;
        if (!period.ConfirmedXmlIncome.HasValue)
            return null;
        return period.ConfirmedXmlIncome + ActiveAdjustments(y, period.Month).Sum(x => x.Amount);
    }

    public static void ValidateContext(Pre601YearCapture y, TaxpayerProfile p)
    {
        // The RFC comparison ignores case. Only format version 1 is accepted.
        if (y.FormatVersion != 1 || !string.Equals(y.Rfc, p.Rfc, StringComparison.OrdinalIgnoreCase) || y.Year != p.Year)
            throw new ArgumentException("El expediente de capturas no corresponde a RFC/ejercicio o formato.");
        if (y.Periods.Count > 12 || y.History.Count > HistoryLimit || y.IncomeAdjustments.Count > 1000
            || y.AdjustmentVoids.Count > 1000 || y.AnnualFields.Count > 3
            || y.Periods.Any(x => x.Key != x.Value.Month || x.Key is < 1 or > 12
                || x.Value.Fields.Count > 30 || x.Value.NoApply.Count > 30))
            throw new ArgumentException("Expediente de capturas fuera de límites.");
        // Null checks come before length checks inside each condition, so short-circuiting keeps
        // the length reads from running on null.
        if (y.Periods.Values.Any(period =>
                period.ConceptEdits == null || period.ConceptEdits.Count > 80
                || period.ConceptEdits.Any(e => e.Key.Length > 100 || e.Value == null || e.Value.Value == null || e.Value.Value.Length > 80)
                || period.PriorIncomeText == null || period.PriorIncomeText.Length > 80
                || period.PriorIncomeSource == null || period.PriorIncomeSource.Length > 20
                || period.PriorSourceFingerprint == null || period.PriorSourceFingerprint.Length > 128
                || period.ConfirmedGuidedFingerprint == null || period.ConfirmedGuidedFingerprint.Length > 128
                || period.XmlLoadMode is not ("month" or "multi")))
            throw new ArgumentException("Ediciones de conceptos fuera de limites.");
        // Adjustment ids must be unique and non-empty. Each void must point to an existing
        // adjustment, and no adjustment may be voided twice.
        if (y.IncomeAdjustments.Any(x => x.Id == Guid.Empty || x.Month is < 1 or > 12 || x.Amount == 0m
                || x.Reason == null || x.Support == null || x.Reason.Length > 2000 || x.Support.Length > HistoryLimit)
            || y.IncomeAdjustments.Select(x => x.Id).Distinct().Count() != y.IncomeAdjustments.Count
            || y.AdjustmentVoids.Any(x => !y.IncomeAdjustments.Any(a => a.Id == x.Id))
            || y.AdjustmentVoids.Select(x => x.Id).Distinct().Count() != y.AdjustmentVoids.Count)
            throw new ArgumentException("Historial de ajustes inconsistente.");
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the JSON form, giving a 64-character fingerprint. A change in
    /// any serialized field, or in the order of any sequence, changes it.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))).ToLowerInvariant();

    private static object[] SourceRows(Precarga601Data d, IEnumerable<string> ids)
    {
        // The id set collapses duplicate and differently cased UUIDs, and sorting by Uuid makes
        // the rows independent of document order.
        var set = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return d.Documentos
            .Where(x => set.Contains(x.Uuid))
            .OrderBy(x => x.Uuid)
            .Select(x => (object)new { x.Uuid, x.Sha256, x.Estado })
            .ToArray();
    }

    /// <summary>
    /// Files whose status is anything other than "Importado" or "Duplicado" feed every fingerprint.
    /// They are sorted by their JSON text, so the order of outcomes does not change the hash.
    /// </summary>
    private static object[] Coverage(Precarga601Data d) =>
        d.Dossier.Outcomes
            .Where(x => x.Status is not ("Importado" or "Duplicado"))
            .Select(x => (object)new { x.FileName, x.Status, x.Detail, x.Hash })
            .OrderBy(x => JsonSerializer.Serialize(x))
            .ToArray();

    public static string IncomeHash(Precarga601Data d)
    {
        var profile = d.Dossier.Profile;
        var blocks = Precarga601Scope.OwnIsrBlocks(d);
        // Covers the month's income, type "E" documents issued from January through the profile
        // month of the profile year, and the ISR blocks.
        var ids = d.Ingresos.Select(x => x.Uuid)
            .Concat(d.Documentos
                .Where(x => x.Tipo == "E" && x.Sentido == "Emitido" && x.Fecha.Year == profile.Year && x.Fecha.Month <= profile.Month)
                .Select(x => x.Uuid))
            .Concat(blocks.Select(x => x.Uuid));
        // Including the period means the same sources give a different fingerprint for another
        // month.
        return Hash(new
        {
            profile.Period,
            Sources = SourceRows(d, ids),
            Blocks = Precarga601Scope.OwnIsrBlocks(d),
            Coverage = Coverage(d)
        });
    }

    public static string VatHash(Precarga601Data d)
    {
        var blocks = Precarga601Scope.VatBlocks(d);
        // Both the Uuid and the related document id of each tax-flow row are pulled in, along with
        // type "E" documents that fall inside the profile period.
        var ids = d.Flujo.SelectMany(x => new[] { x.Uuid, x.IdDocumento })
            .Concat(d.Documentos
                .Where(x => x.Tipo == "E" && d.Dossier.Profile.Contains(x.Fecha))
                .Select(x => x.Uuid))
            .Concat(blocks.Select(x => x.Uuid));
        return Hash(new
        {
            d.Dossier.Profile.Period,
            Taxes = d.Flujo.OrderBy(x => x.Uuid).ThenBy(x => x.Pago).ThenBy(x => x.Renglon).ToArray(),
            Sources = SourceRows(d, ids),
            Blocks = Precarga601Scope.VatBlocks(d),
            Coverage = Coverage(d)
        });
    }

    public static string PayrollHash(Precarga601Data d)
    {
        var blocks = Precarga601Scope.PayrollBlocks(d);
        var ids = d.Nomina.Select(x => x.Uuid).Concat(blocks.Select(x => x.Uuid));
        return Hash(new
        {
            d.Dossier.Profile.Period,
            Payroll = d.Nomina
                .Select(x => new { x.Uuid, x.FechaPago, x.Grupo, x.Sueldos, x.Gravado, x.Exento, x.Isr })
                .OrderBy(x => x.Uuid),
            Sources = SourceRows(d, ids),
            Blocks = Precarga601Scope.PayrollBlocks(d),
            Coverage = Coverage(d)
        });
    }

    /// <summary>
    /// Three keys, matching the AnnualFields limit of 3 in ValidateContext.
    /// </summary>
    public static readonly string[] AnnualKeys = ["Coef", "CoefYear", "CoefSource"];
}
