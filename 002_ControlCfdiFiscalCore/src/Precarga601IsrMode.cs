/*
 * Keeps the ISR calculation mode of each month in a year capture. Initialize gives a month its
 * first mode. Select changes the mode when the user picks one. NeedsNotice reports whether a month
 * already holds review, confirmation, adjustments, evidence or nonzero adjustment values. Coverage
 * summarizes the loaded issued income CFDI month by month. Initialize and Select both reserve
 * history space before they change a period and write log entries.
 */
using System.Globalization;
using System.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>Manual is the accounting default; XML mode explains calculated estimates.</summary>
public static class Precarga601IsrMode
{
    /// <summary>
    /// XML mode zeroes these keys. CaptureKeys adds Evidence so that Initialize can detect any
    /// earlier input.
    /// </summary>
    public static readonly string[] AdjustmentKeys = ["Ptu", "Advances", "Losses", "Previous", "Art54", "OtherIsr"];
    public static readonly string[] CaptureKeys = [.. AdjustmentKeys, "Evidence"];
    public const string Assumptions = "PTU, anticipos a socios, pérdidas, pagos provisionales anteriores, ISR art. 54 y otros créditos: 0 solo como supuestos de esta estimación. Ajustes manuales de ingresos conservados, no aplicados en modo XML. No confirma cobertura, procedencia del coeficiente ni impuesto definitivo.";

    /// <summary>
    /// Sets the month's first ISR mode: XML mode with zeroed adjustments for a new capture, manual
    /// mode when anything was entered before. A month that already has a mode is left as it is.
    /// </summary>
    public static void Initialize(Pre601YearCapture y, int month)
    {
        // A bad month throws before the capture is read or changed.
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        // A missing month gets a detached period. It is added to Periods only after history space
        // is reserved below.
        var p = y.Periods.GetValueOrDefault(month) ?? new Pre601PeriodCapture { Month = month };
        if (p.IsrXmlMode is not null) return;
        // Any sign of earlier work keeps the month manual: a loaded file hash, an income
        // fingerprint, a review or confirmation flag, an active adjustment, a non-blank capture
        // field, or an adjustment key in NoApply. For example, a blank period whose Evidence field
        // holds text becomes manual and reserves one history entry instead of seven.
        bool hadPreviousCapture = y.LoadedFileSha256.Length > 0 || p.IncomeFingerprint.Length > 0 || p.IsrReviewed || p.IncomeConfirmed ||
            Precarga601Workflow.ActiveAdjustments(y, month).Count > 0 || CaptureKeys.Any(k => !string.IsNullOrWhiteSpace(p.Fields.GetValueOrDefault(k))) || p.NoApply.Any(k => AdjustmentKeys.Contains(k));
        // Room for one entry per zeroed field plus the mode entry, or the mode entry alone.
        Precarga601Workflow.EnsureHistorySpace(y, hadPreviousCapture ? 1 : AdjustmentKeys.Length + 1); if (!y.Periods.ContainsKey(month)) y.Periods.Add(month, p);
        p.IsrXmlMode = !hadPreviousCapture;
        p.IsrModeOrigin = hadPreviousCapture ? "Capturas previas conservadas; modo manual" : "Predeterminado del nuevo expediente; estimación con supuestos";
        // Each zeroed key is recorded in IsrDefaultFields and logged on its own, which uses the
        // AdjustmentKeys.Length entries reserved above.
        if (!hadPreviousCapture) foreach (var k in AdjustmentKeys)
        { p.Fields[k] = "0"; p.IsrDefaultFields.Add(k); Precarga601Workflow.Log(y, month, k, "0", "Predeterminado del modo XML", "Supuesto de estimación sin ajustes adicionales; no revisión fiscal del usuario."); }
        // The mode entry is logged in both branches, so it is the one reserved entry in the manual
        // case.
        Precarga601Workflow.Log(y, month, "Modo ISR", p.IsrXmlMode == true ? "XML sin ajustes adicionales" : "Manual", p.IsrModeOrigin, Assumptions);
    }

    /// <summary>
    /// Zero-valued adjustments count as empty. Values are parsed with the invariant culture,
    /// allowing only a sign and a decimal point, so "0", "0.00" and "-0" count as zero. "1,000"
    /// fails to parse and counts as entered. Unlike Initialize, this ignores the file hash, the
    /// income fingerprint and NoApply.
    /// </summary>
    public static bool NeedsNotice(Pre601YearCapture y, int month)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        // An absent month is checked as a blank period and is not added to Periods.
        var p = y.Periods.GetValueOrDefault(month) ?? new() { Month = month };
        return p.IsrReviewed || p.IncomeConfirmed || Precarga601Workflow.ActiveAdjustments(y, month).Count > 0 ||
            !string.IsNullOrWhiteSpace(p.Fields.GetValueOrDefault("Evidence")) ||
            AdjustmentKeys.Any(k => p.Fields.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) && (!decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || n != 0m));
    }

    /// <summary>
    /// Only the mode and its origin change, which is why one history entry is reserved. Fields,
    /// adjustments and confirmations stay as they are.
    /// </summary>
    public static void Select(Pre601YearCapture y, int month, bool xml)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        var s = y.Periods.GetValueOrDefault(month);
        // Choosing the mode a month already has does nothing. For a missing month s is null, the
        // comparison is false, and the month is created through y.Period.
        if (s?.IsrXmlMode == xml) return;
        Precarga601Workflow.EnsureHistorySpace(y, 1); var p = y.Period(month);
        p.IsrXmlMode = xml;
        p.IsrModeOrigin = xml ? "Modo XML seleccionado por el usuario; estimación con supuestos" : "Modo manual seleccionado por el usuario";
        Precarga601Workflow.Log(y, month, "Modo ISR", xml ? "XML sin ajustes adicionales" : "Manual", p.IsrModeOrigin, "Capturas, pagos anteriores, confirmación de ingresos, ajustes e historial conservados; vuelven a aplicarse al desmarcar. " + Assumptions);
    }

    /// <summary>
    /// Builds one row per month from 1 to the profile month. Documents are matched by Fecha.Month
    /// only. A month with no documents, or with a null total from Suma, gets a note saying it is
    /// not zero. Row periods take the form year, dash, two-digit month, and UUIDs are deduplicated
    /// and joined with spaces.
    /// </summary>
    public static IReadOnlyList<Pre601IncomeMonth> Coverage(Precarga601Data d)
    {
        return [.. Enumerable.Range(1, d.Dossier.Profile.Month).Select(m =>
        {
            var docs = d.Ingresos.Where(x => x.Fecha.Month == m).ToArray();
            var total = Precarga601Data.Suma(docs.Select(x => x.NetoMxn));
            return new Pre601IncomeMonth($"{d.Dossier.Profile.Year}-{m:00}", docs.Length, total,
                string.Join(" ", docs.Select(x => x.Uuid).Distinct()),
                docs.Length == 0 ? "Sin CFDI I emitidos cargados; no acredita cero operaciones" :
                total is null ? "Importes, conversión o documentos pendientes; no equivale a cero" : "CFDI cargados; cobertura fiscal no confirmada");
        })];
    }
}
