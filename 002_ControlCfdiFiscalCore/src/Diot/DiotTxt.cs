/*
 * Validates DIOT records and writes them as pipe-delimited lines of 54 positions, checked against
 * field names loaded once from an embedded JSON resource. Line runs ValidateRecord and throws on
 * any issue; Bytes checks the projection's export flag, then runs Line for each record; SaveNew
 * runs Bytes before touching disk. Fractional amounts rely on reviewed integers kept in the period
 * capture under DiotPreparation.OverrideKey.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Core.Diot;
public static class DiotTxt
{
    /// <summary>
    /// A missing or malformed resource makes the first use of DiotTxt throw
    /// TypeInitializationException; index field - 1 gives the name of position field.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> FieldNames = LoadNames();
    private static System.Collections.Generic.IReadOnlyList<string> LoadNames()
    {
        using var stream = typeof(DiotTxt).Assembly.GetManifestResourceStream("Diot.Fields2025") ?? throw new InvalidOperationException("Contrato DIOT 2025+ no disponible.");
        using var doc = JsonDocument.Parse(stream);
        var ordered = doc.RootElement.EnumerateArray().OrderBy(x => x.GetProperty("position").GetInt32()).ToArray();
        // After sorting there must be exactly 54 entries numbered 1..54, so any gap or duplicate
        // position fails.
        if (ordered.Length != 54 || ordered.Where((x, i) => x.GetProperty("position").GetInt32() != i + 1).Any()) throw new InvalidOperationException("Contrato DIOT incompleto.");
        return ordered.Select(x => x.GetProperty("name").GetString() ?? "").ToArray();
    }
    /// <summary>
    /// Empty text passes; rejecting the pipe separator and CR, LF or other control characters keeps
    /// each value inside its slot and its line.
    /// </summary>
    private static bool Safe(string text, int max) => text.Length <= max && !text.Any(c => c == '|' || c == '\r' || c == '\n' || char.IsControl(c));
    private static bool Rfc(string text) => Regex.IsMatch(text, @"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$");
    public static System.Collections.Generic.IReadOnlyList<DiotIssue> ValidateRecord(DiotRecord r, DiotPeriodCapture capture)
    {
        var errors = new List<DiotIssue>();
        void Error(string detail) => errors.Add(new DiotIssue(r.Key, r.Supplier + ": " + detail));
        if (!DiotPreparation.Operations.TryGetValue(r.ThirdParty, out var ops) || !ops.Contains(r.Operation)) Error("tercero/operación fuera del catálogo 2025+.");
        // && binds before ||: types 04 and 15 need a well-formed RFC, type 15 accepts only the
        // fixed literal, and type 05 needs a well-formed one only when it is not empty.
        if ((r.ThirdParty is "04" or "15") && !Rfc(r.Rfc) || r.ThirdParty == "15" && r.Rfc != "XAXX010101000" || r.ThirdParty == "05" && r.Rfc.Length > 0 && !Rfc(r.Rfc)) Error("RFC faltante o formato inválido; la validación local no consulta al SAT.");
        // Country ZZZ requires a jurisdiction, and any other listed country forbids one.
        if (r.ThirdParty == "05")
        {
            if (!Safe(r.ForeignId, 40) || r.ForeignId.Length == 0 || !Safe(r.ForeignName, 300) || r.ForeignName.Length == 0 || !DiotPreparation.Countries.Contains(r.Country) ||
                r.Country == "ZZZ" && (r.Jurisdiction.Length == 0 || !Safe(r.Jurisdiction, 300)) || r.Country != "ZZZ" && r.Jurisdiction.Length > 0) Error("identificación fiscal, nombre, país o jurisdicción extranjera inválidos.");
        }
        else if (r.ForeignId.Length > 0 || r.ForeignName.Length > 0 || r.Country.Length > 0 || r.Jurisdiction.Length > 0)
            Error("campos extranjeros deben quedar vacíos para tercero nacional/global.");
        foreach (var text in new[] { r.Rfc, r.ForeignId, r.ForeignName, r.Country, r.Jurisdiction })
            if (!Safe(text, 300)) Error("un campo contiene pipe, salto, control o longitud excesiva.");
        var final = new Dictionary<int, long>();
        // Whole values pass as they are; a fraction needs a reviewed integer less than 1 away, so
        // 1234.60 accepts 1235 (0.40 away) but not 1236 (1.40 away).
        foreach (var (field, value) in r.Amounts)
        {
            // Out-of-range fields are left out of final, so the checks below read them as 0.
            if (field is < 8 or > 53 || value < 0 || value > 99999999999999m) Error($"campo {field} fuera de rango de 14 dígitos.");
            else if (value == decimal.Truncate(value)) final[field] = (long)value;
            else if (capture.IntegerFieldsReviewed.TryGetValue(DiotPreparation.OverrideKey(r, field), out var reviewed) && reviewed is >= 0 and <= 99999999999999 && Math.Abs(reviewed - value) < 1m)
                final[field] = reviewed;
            else Error($"campo {field} ({FieldNames[field - 1]}) = {value.ToString(System.Globalization.CultureInfo.InvariantCulture)} requiere entero revisado; no hay redondeo automático.");
        }
        // An absent field counts as 0, so field 9 = 500 without field 8 fails.
        foreach (var pair in new[] { (9, 8), (11, 10), (13, 12), (15, 14), (17, 16) })
            if (final.GetValueOrDefault(pair.Item1) > final.GetValueOrDefault(pair.Item2)) Error($"devolución campo {pair.Item1} excede base campo {pair.Item2}.");
        // Presence alone triggers this, so field 18 set to 0 still needs a non-zero field 8.
        foreach (var pair in new[] { (18, 8), (19, 8), (20, 10), (21, 10), (22, 12), (23, 12), (24, 14), (25, 14), (26, 16), (27, 16) })
            if (final.ContainsKey(pair.Item1) && final.GetValueOrDefault(pair.Item2) == 0) Error($"IVA acreditable campo {pair.Item1} requiere base pagada positiva en campo {pair.Item2}.");
        return errors;
    }
    public static string Line(DiotRecord r, DiotPeriodCapture capture)
    {
        var issues = ValidateRecord(r, capture);
        if (issues.Count > 0) throw new InvalidOperationException(string.Join(" ", issues.Select(x => x.Message)));
        var v = new string[54];
        v[0] = r.ThirdParty; v[1] = r.Operation; v[2] = r.Rfc; v[3] = r.ForeignId; v[4] = r.ForeignName; v[5] = r.Country; v[6] = r.Jurisdiction;
        foreach (var (field, value) in r.Amounts)
        {
            // Validation already guaranteed a reviewed integer for every fractional amount, so
            // this lookup finds one.
            long n = value == decimal.Truncate(value) ? (long)value : capture.IntegerFieldsReviewed[DiotPreparation.OverrideKey(r, field)];
            v[field - 1] = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        v[53] = r.FiscalEffects ? "01" : "02";
        var line = string.Join("|", v);
        if (v.Length != 54 || line.Count(c => c == '|') != 53) throw new InvalidOperationException("Contrato DIOT de 54 posiciones incumplido.");
        return line;
    }
    public static byte[] Bytes(DiotProjection projection, DiotPeriodCapture capture)
    {
        if (!projection.CanExportTxt) throw new InvalidOperationException("Hay pendientes DIOT; primero corrige los campos indicados.");
        // Records are ordered by Key, joined with CRLF and ended with a final CRLF, in UTF-8
        // without a byte-order mark; with no records the output is just CRLF.
        return new UTF8Encoding(false).GetBytes(string.Join("\r\n", projection.Records.OrderBy(r => r.Key).Select(r => Line(r, capture))) + "\r\n");
    }
    public static void SaveNew(string path, DiotProjection projection, DiotPeriodCapture capture)
    {
        if (!path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Archivo .txt requerido.");
        // Building the bytes first means a failed validation leaves no file; CreateNew throws if
        // the path exists, so nothing is overwritten.
        var bytes = Bytes(projection, capture);
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        fs.Write(bytes);
    }
}
