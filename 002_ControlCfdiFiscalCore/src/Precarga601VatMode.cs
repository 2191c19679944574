/*
 * Chooses, for each month, whether VAT is taken from XML with no extra adjustments or captured by
 * hand. Initialize runs once per month and picks XML only when the month shows no earlier VAT
 * capture; Select applies the user's explicit choice. Both call
 * Precarga601Workflow.EnsureHistorySpace before changing the period, then record each change
 * through Log. NeedsNotice reports whether a period holds VAT data beyond the defaults.
 */
namespace ControlCfdiFiscal.Core;

public static class Precarga601VatMode
{
    /// <summary>
    /// These adjustment fields are zeroed by default in XML mode. CaptureKeys adds the evidence
    /// field, and its keys are checked to detect earlier capture.
    /// </summary>
    public static readonly string[] AdjustmentKeys = ["VatAdjustment", "VatCharges", "VatCredits"];
    public static readonly string[] CaptureKeys = [.. AdjustmentKeys, "EvidenceIva"];

    public static void Initialize(Pre601YearCapture y, int month)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        // The new period is not added to Periods until after the EnsureHistorySpace call below.
        var p = y.Periods.GetValueOrDefault(month) ?? new Pre601PeriodCapture { Month = month };
        if (p.VatXmlMode is not null) { return; }
        // Any single signal counts as earlier capture. For example, a fresh period whose only data
        // is a non-blank "EvidenceIva" value gets manual mode.
        bool hadPreviousCapture = y.LoadedFileSha256.Length > 0 || p.VatFingerprint.Length > 0 || p.VatReviewed ||
            CaptureKeys.Any(k => !string.IsNullOrWhiteSpace(p.Fields.GetValueOrDefault(k))) || p.NoApply.Any(k => k.StartsWith("Vat") || k.StartsWith("NoVat"));
        // The count passed equals the Log calls that follow: 4 is three adjustment defaults plus
        // the mode entry, and 1 is the mode entry alone.
        Precarga601Workflow.EnsureHistorySpace(y, hadPreviousCapture ? 1 : 4); if (!y.Periods.ContainsKey(month)) y.Periods.Add(month, p);
        p.VatXmlMode = !hadPreviousCapture;
        p.VatModeOrigin = hadPreviousCapture ? "Capturas previas conservadas; modo manual" : "Predeterminado del nuevo expediente; configuración de estimación";
        if (!hadPreviousCapture) foreach (string k in AdjustmentKeys)
        { p.Fields[k] = "0"; p.VatDefaultFields.Add(k); Precarga601Workflow.Log(y, month, k, "0", "Predeterminado del modo XML", "Configuración de estimación sin ajustes adicionales; no revisión fiscal del usuario."); }
        Precarga601Workflow.Log(y, month, "Modo IVA", p.VatXmlMode == true ? "XML sin ajustes adicionales" : "Manual", p.VatModeOrigin,
            "Valores y confirmaciones previos conservados. El modo XML no confirma pago efectivo ni acreditamiento.");
    }
    /// <summary>
    /// A non-blank adjustment counts unless it parses as zero with the invariant culture. For
    /// example, "0.00" does not count, while "1,000", " 0" and "abc" do, because thousands
    /// separators and surrounding spaces are not allowed.
    /// </summary>
    public static bool NeedsNotice(Pre601PeriodCapture p) => p.VatReviewed || !string.IsNullOrWhiteSpace(p.Fields.GetValueOrDefault("EvidenceIva")) ||
        AdjustmentKeys.Any(k => p.Fields.TryGetValue(k, out string? v) && !string.IsNullOrWhiteSpace(v) && (!decimal.TryParse(v, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal d) || d != 0));

    public static void Select(Pre601YearCapture y, int month, bool xml)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        var p0 = y.Periods.GetValueOrDefault(month);
        // A missing period has a null mode, so it never matches and is created below.
        if (p0 is not null && p0.VatXmlMode == xml) return;
        // Only the mode and its origin change here; Fields and VatDefaultFields are left as they
        // are.
        Precarga601Workflow.EnsureHistorySpace(y, 1); var p = y.Period(month); p.VatXmlMode = xml;
        p.VatModeOrigin = xml ? "Modo XML seleccionado por el usuario; no revisión fiscal" : "Modo manual seleccionado por el usuario";
        Precarga601Workflow.Log(y, month, "Modo IVA", xml ? "XML sin ajustes adicionales" : "Manual", p.VatModeOrigin,
            "Capturas manuales y su confirmación se conservan; se restauran al desmarcar. Fuentes cambiadas siguen invalidando revisión.");
    }
}
