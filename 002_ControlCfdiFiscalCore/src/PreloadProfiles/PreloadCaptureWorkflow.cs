/*
 * Validates and edits one taxpayer-year preload file (PreloadYearCapture) against its context.
 * Validate checks a whole file: identity, collection caps, and the consistency of adjustments,
 * voids, VAT credit batches and rental excess batches. The edit methods share one pattern: check
 * inputs, call EnsureHistorySpace before any change, change the period or the year, clear the
 * affected Reviews, then append a History entry through Log. Because the 5000-event check runs
 * before the change, the later Log call cannot fail after state has already changed.
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadCaptureWorkflow
{
    public static readonly string[] ExtraKeys = { "ExtraIncome", "DeductionAdjustment", "Ptu", "Losses", "Previous", "OwnWithholding", "OtherIsr", "VatAdjustment", "VatCharges", "VatCredits", "PayrollDeduction", "Predial", "InvestmentDeduction" };
    public static readonly string[] NoApplyKeys = ExtraKeys.Concat(new[] { "IncomeOverride", "DeductionOverride", "WithholdingOverride", "VatOutputOverride", "VatInputOverride", "VatWithheldOverride", "RentalRealDeduction", "AnnualIncome", "AnnualDeductions", "AnnualWithheld", "AnnualPrevious", "VatDirectTaxed", "VatCommon", "PayrollSalaryIsr", "PayrollAssimilatedIsr" }).ToArray();
    public static void Validate(PreloadYearCapture y, PreloadContext c)
    {
        // Each period may hold at most two text confirmations, keyed only "ISR" or "IVA", and each
        // needs a non-null Version (up to 100 characters) and Detail (up to 2000 characters).
        var textConfirmations = y.Periods.Values.Any(p => p.TextConfirmations is null || p.TextConfirmations.Count > 2 || p.TextConfirmations.Any(t => t.Key is not ("ISR" or "IVA") || t.Value is null || t.Value.Version is null || t.Value.Version.Length > 100 || t.Value.Detail is null || t.Value.Detail.Length > 2000));
        if (y.TextContractsVersion is null || y.TextContractsVersion.Length > 100 || textConfirmations) throw new ArgumentException("Confirmaciones de texto inválidas; conserva el expediente original.");
        c.Validate();
        // The Pm601 profile is always rejected here. The file must match the context's RFC, year
        // and profile, and every collection is capped.
        if (c.Profile == PreloadProfile.Pm601 || y.FormatVersion != 1 || y.Profile != c.Profile || y.Rfc != c.Taxpayer.Rfc || y.Year != c.Taxpayer.Year || y.Periods.Count > 12 || y.Adjustments.Count > 1000 || y.Voids.Count > 1000 || y.VatCredits.Count > 1000 || y.History.Count > 5000 || y.SourceDecisions.Count > 2000) throw new ArgumentException("Expediente no corresponde al RFC, ejercicio y perfil; 601 conserva su formato propio.");
        // UUIDs must be unique (case-insensitive) and parse as a Guid. A PueExchangeRate, when
        // present, must be positive. If any override (Include, PuePaymentDate, PueExchangeRate) is
        // set, a non-blank Support is required.
        if (y.SourceDecisions.Select(s => s.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count() != y.SourceDecisions.Count || y.SourceDecisions.Any(s => !Guid.TryParse(s.Uuid, out _) || s.PueExchangeRate is <= 0m || s.Support.Length > 4000 || ((s.Include.HasValue || s.PuePaymentDate.HasValue || s.PueExchangeRate.HasValue) && string.IsNullOrWhiteSpace(s.Support)))) throw new ArgumentException("Decisión de fuente requiere UUID y soporte; conversión positiva.");
        // Each dictionary key must equal its period's Month and lie in 1..12.
        foreach (var (m, p) in y.Periods)
            if (m is < 1 or > 12 || p.Month != m || p.Fields.Count > 60 || p.Choices.Count > 30 || p.NoApply.Count > 60 || p.DefaultFields.Count > 60 || p.Reviews.Count > 5 || p.Fields.Any(x => x.Key.Length > 60 || x.Value.Length > 4000) || p.Choices.Any(x => x.Key.Length > 60 || x.Value.Length > 4000)) throw new ArgumentException("Capturas de periodo inválidas.");
        // Every void must point to an existing adjustment, and ids are unique in both lists.
        // VoidAdjustment later relies on this when it calls Single.
        if (y.Adjustments.Any(a => a.Month is < 1 or > 12 || a.Amount == 0 || a.Concept is not ("Ingreso" or "Deducción" or "IVA" or "Retención ISR") || a.Reason is null || a.Support is null || a.Reason.Length > 2000 || a.Support.Length > 4000) ||
            y.Adjustments.Select(a => a.Id).Distinct().Count() != y.Adjustments.Count || y.Voids.Any(v => !y.Adjustments.Any(a => a.Id == v.Id) || string.IsNullOrWhiteSpace(v.Reason)) || y.Voids.Select(v => v.Id).Distinct().Count() != y.Voids.Count) throw new ArgumentException("Ajustes/historial inválidos.");
        // Each VAT credit batch needs its own Id and its own OriginPeriod ("yyyy-MM", in this year
        // or an earlier one).
        if (y.VatCredits.Select(v => v.Id).Distinct().Count() != y.VatCredits.Count || y.VatCredits.Select(v => v.OriginPeriod).Distinct().Count() != y.VatCredits.Count || y.VatCredits.Any(v =>
        {
            // An application must fall strictly after the origin month. With origin "2023-05" and
            // year 2023, month 5 gives 2023-05-01 <= 2023-05-01 and is rejected, while month 6
            // passes. Origins from earlier years accept any month.
            if (!DateTime.TryParseExact(v.OriginPeriod, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var origin) || origin.Year > y.Year || v.DeclaredAmount < 0 || v.PreviouslyApplied < 0 || v.Applications.Any(a => a.Month is < 1 or > 12 || a.Amount < 0 || new DateTime(y.Year, a.Month, 1) <= origin)) return true;
            // Each month is applied once, and PreviouslyApplied plus all applications must stay
            // within DeclaredAmount. For example, 100 declared with 40 previously applied allows
            // at most 60 more. A batch with a refund requested cannot carry positive applications.
            return v.Applications.Select(a => a.Month).Distinct().Count() != v.Applications.Count || v.PreviouslyApplied + v.Applications.Sum(a => a.Amount) > v.DeclaredAmount || (v.RefundRequested && v.Applications.Any(a => a.Amount > 0)) || string.IsNullOrWhiteSpace(v.Support);
        })) throw new ArgumentException("Saldo IVA: lote único por periodo declarado, remanente suficiente y no solicitado en devolución.");
        if (y.RentalExcess.Count > 1000 || y.RentalExcess.Select(v => v.Id).Distinct().Count() != y.RentalExcess.Count || y.RentalExcess.Select(v => v.OriginPeriod).Distinct().Count() != y.RentalExcess.Count || y.RentalExcess.Any(v =>
        {
            // Any entry fails unless the profile is Rental606, so other profiles must have an
            // empty RentalExcess list. The origin must be in this same year, and applications must
            // come in later months.
            if (c.Profile != PreloadProfile.Rental606 || !DateTime.TryParseExact(v.OriginPeriod, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var origin) || origin.Year != y.Year || v.Amount < 0 || string.IsNullOrWhiteSpace(v.Support) || v.Applications.Any(a => a.Month is < 1 or > 12 || a.Month <= origin.Month || a.Amount < 0)) return true;
            return v.Applications.Select(a => a.Month).Distinct().Count() != v.Applications.Count || v.Applications.Sum(a => a.Amount) > v.Amount;
        })) throw new ArgumentException("Exceso de deducciones 606: lote único del mismo ejercicio, sin sobreaplicar ni reutilizar.");
    }
    public static void EnsureHistorySpace(PreloadYearCapture y) { if (y.History.Count >= 5000) throw new ArgumentException("Este expediente conserva 5,000 eventos. El cambio no se aplicó: guarda y conserva el archivo para revisar la capacidad del historial."); }

    /// <summary>
    /// Stamps the entry with a "yyyy-MM" period label and the UTC time. The limit is repeated here
    /// so that a direct call also cannot exceed 5000.
    /// </summary>
    public static void Log(PreloadYearCapture y, int month, string field, string value, string origin, string support = "")
    {
        if (y.History.Count >= 5000) throw new ArgumentException("Límite de historial; conserva el expediente y revisa antes de ampliarlo.");
        y.History.Add(new($"{y.Year}-{month:00}", field, value, origin, support, DateTimeOffset.UtcNow));
    }
    public static void Field(PreloadYearCapture y, int month, string key, string text, bool choice = false)
    {
        var p = y.Period(month);
        // If the value is unchanged, nothing is written or logged. Setting a value clears its
        // default and No-aplica markers and invalidates the period's reviews. The period's
        // "Evidence" field is logged as support.
        var target = choice ? p.Choices : p.Fields; if (target.GetValueOrDefault(key) == text) return; EnsureHistorySpace(y); target[key] = text; p.DefaultFields.Remove(key); p.NoApply.Remove(key); p.Reviews.Clear(); Log(y, month, key, text, "Captura manual", p.Fields.GetValueOrDefault("Evidence", ""));
    }
    /// <summary>
    /// Keys with the "Vat" prefix map to IVA (for example "VatCredits"), the two payroll ISR keys
    /// and "PayrollApplies" map to NOMINA, and everything else maps to ISR (for example "Ptu").
    /// </summary>
    public static string FieldConcept(string key) => key.StartsWith("Vat", StringComparison.Ordinal) ? "IVA" : key is "PayrollApplies" or "PayrollSalaryIsr" or "PayrollAssimilatedIsr" ? "NOMINA" : "ISR";
    public static void NoApply(PreloadYearCapture y, int month, string key)
    {
        // Only keys in NoApplyKeys are accepted, and not while the key's concept is in XML mode.
        // The value is stored as "0" and the key is recorded in NoApply.
        if (!NoApplyKeys.Contains(key)) throw new ArgumentException("Concepto no admite No aplica."); var p = y.Period(month); if (p.IsXml(FieldConcept(key))) throw new ArgumentException("Desmarca XML para declarar No aplica."); EnsureHistorySpace(y); p.Fields[key] = "0"; p.DefaultFields.Remove(key); p.NoApply.Add(key); p.Reviews.Clear(); Log(y, month, key, "0", "No aplica declarado por usuario", "");
    }
    public static void ResetField(PreloadYearCapture y, int month, string key)
    {
        EnsureHistorySpace(y);
        var p = y.Period(month);
        if (p.IsXml(FieldConcept(key))) throw new ArgumentException("Desmarca XML para restablecer la captura.");
        // Removes the captured value and its markers rather than setting a value.
        p.Fields.Remove(key); p.DefaultFields.Remove(key); p.NoApply.Remove(key); p.Reviews.Clear(); Log(y, month, key, "", "Restablecer captura; original XML conservado", "");
    }
    public static void Mode(PreloadYearCapture y, int month, bool xml, string concept = "")
    {
        var p = y.Period(month);
        if (concept is not ("" or "ISR" or "IVA" or "NOMINA")) throw new ArgumentException("Concepto de modo inválido.");
        // Returns without logging when nothing would change. For the shared mode, that means
        // XmlMode and both ISR and IVA already equal xml.
        if (concept == "" && p.XmlMode == xml && p.IsXml("ISR") == xml && p.IsXml("IVA") == xml || concept != "" && p.IsXml(concept) == xml) return;
        EnsureHistorySpace(y);
        string origin = xml ? "Modo XML seleccionado por usuario; capturas conservadas sin aplicar" : "Modo manual seleccionado por usuario";
        if (concept == "NOMINA")
        {
            // Any unset ISR or VAT flag is pinned to the current shared value before XmlMode
            // changes, so only the shared flag moves.
            p.IsrXmlMode ??= p.XmlMode; p.VatXmlMode ??= p.XmlMode; p.XmlMode = xml; p.ModeOrigin = origin;
        }
        else if (concept == "")
        {
            p.XmlMode = xml;
            p.IsrXmlMode = xml;
            p.VatXmlMode = xml;
            p.ModeOrigin = origin;
        }
        else if (concept == "ISR")
        {
            p.IsrXmlMode = xml;
            p.IsrModeOrigin = origin;
        }
        else
        {
            p.VatXmlMode = xml;
            p.VatModeOrigin = origin;
        }
        // The history field reads "Modo compartido" for the shared mode, otherwise "Modo" plus the
        // concept.
        Log(y, month, "Modo " + (concept == "" ? "compartido" : concept), xml ? "XML con supuestos" : "Manual", origin, "");
    }
    /// <summary>
    /// True when the period has reviews, when any non-voided adjustment exists in this month or
    /// earlier, when any extra key holds a non-blank value that is non-numeric or nonzero, or when
    /// a VAT credit applies a positive amount this month. "0.00" does not count, but "abc" or
    /// "1,000" does, because thousands separators fail to parse.
    /// </summary>
    public static bool NeedsModeNotice(PreloadYearCapture y, int month) => y.Period(month).Reviews.Count > 0 || y.Adjustments.Any(a => a.Month <= month && !y.Voids.Any(v => v.Id == a.Id)) || ExtraKeys.Any(k => y.Period(month).Fields.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) && (!decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || n != 0)) || y.VatCredits.Any(v => v.Applications.Any(a => a.Month == month && a.Amount > 0));
    public static void AddAdjustment(PreloadYearCapture y, int month, string concept, decimal amount, string reason, string support)
    {
        // Uses the same rules Validate applies to stored adjustments.
        if (month is < 1 or > 12 || amount == 0 || concept is not ("Ingreso" or "Deducción" or "IVA" or "Retención ISR") || reason.Length > 2000 || support.Length > 4000) throw new ArgumentException("Ajuste requiere concepto, importe firmado y mes; notas opcionales.");
        if (y.Adjustments.Count >= 1000) throw new ArgumentException("Límite de ajustes."); EnsureHistorySpace(y);
        // Reason and support are stored trimmed, but the log joins the untrimmed text with "; ".
        y.Adjustments.Add(new(Guid.NewGuid(), month, concept, amount, reason.Trim(), support.Trim(), DateTimeOffset.UtcNow));
        // Reviews are cleared in this month and every later one, since Adjustment sums over month
        // ranges.
        foreach (var p in y.Periods.Values.Where(p => p.Month >= month)) p.Reviews.Clear();
        Log(y, month, "Ajuste " + concept, amount.ToString(CultureInfo.InvariantCulture), "Ajuste manual", reason + "; " + support);
    }
    /// <summary>
    /// Sums non-voided adjustments of one concept for months first..last inclusive. For example,
    /// +500 in March and -200 in May give 300 over 1..6.
    /// </summary>
    public static decimal Adjustment(PreloadYearCapture y, int first, int last, string concept) => y.Adjustments.Where(a => a.Month >= first && a.Month <= last && a.Concept == concept && !y.Voids.Any(v => v.Id == a.Id)).Sum(a => a.Amount);
    public static void VoidAdjustment(PreloadYearCapture y, Guid id, string reason)
    {
        // Refuses an unknown id, an already voided id, or a blank reason. A void is only added,
        // never removed.
        if (!y.Adjustments.Any(a => a.Id == id) || y.Voids.Any(v => v.Id == id) || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Ajuste activo y motivo de anulación requeridos.");
        EnsureHistorySpace(y); y.Voids.Add(new(id, reason, DateTimeOffset.UtcNow));
        // History and review clearing use the voided adjustment's own month, not the month of the
        // call.
        int m = y.Adjustments.Single(a => a.Id == id).Month; foreach (var p in y.Periods.Values.Where(p => p.Month >= m)) p.Reviews.Clear(); Log(y, m, "Anular ajuste", id.ToString(), "Anulación manual", reason);
    }
}
