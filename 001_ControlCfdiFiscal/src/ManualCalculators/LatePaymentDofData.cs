/*
 * Loads the monthly index publication evidence embedded in the assembly and cross-checks every
 * record against the caller's SP1 index values, keyed by "yyyy-MM". Each JSON record is validated
 * in strict month order, its publication date and source link are parsed, and one of three rules
 * applies by period: the older base before August 2018, a single clarified record for August 2018,
 * and an exact match with the newer base afterwards. Any mismatch throws InvalidDataException, so
 * callers get either the complete month-to-publication map or nothing.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ControlCfdiFiscal.ManualCalculators;
internal static class LatePaymentDofData
{
    /// <summary>
    /// Must equal the embedded resource's manifest name; if it does not match, the stream lookup
    /// returns null and Load throws before parsing.
    /// </summary>
    private const string Resource =
 "ControlCfdiFiscal.ManualCalculators.ReportAssets.InpcDofPublications.json";

    /// <summary>
    /// Every bundled month must be present in sp1 with an exactly equal decimal; extra sp1 months
    /// are ignored, and the returned keys use ordinal comparison.
    /// </summary>
    public static Dictionary<string, DofPublication> Load(
        IReadOnlyDictionary<string, decimal> sp1)
    {
        using var stream = typeof(LatePaymentDofData).Assembly
            .GetManifestResourceStream(Resource)
            ?? throw new InvalidDataException(
                "Falta la evidencia DOF mensual incluida.");
        using var document = JsonDocument.Parse(stream);
        var records = document.RootElement.GetProperty("records");
        // The bundle must hold exactly 176 months, January 2012 through August 2026, so a
        // truncated or padded file fails before any month is read.
        if (records.GetArrayLength() != 176)
            throw new InvalidDataException(
                "La evidencia DOF debe cubrir 176 meses.");
        var result = new Dictionary<string, DofPublication>(StringComparer.Ordinal);
        // Cursor for the month each record must carry, advanced once per record, so a gap, repeat
        // or swap throws at the first record out of place.
        var expected = new DateOnly(2012, 1, 1);
        foreach (var item in records.EnumerateArray())
        {
            var month = item.GetProperty("month").GetString() ?? "";
            if (month != expected.ToString("yyyy-MM",
                    CultureInfo.InvariantCulture))
                throw new InvalidDataException(
                    "Falta un mes o hay desorden en la evidencia DOF: " + month);
            expected = expected.AddMonths(1);
            // The value is read as a JSON string and parsed with the invariant culture; a missing
            // or null string becomes "" and makes decimal.Parse throw FormatException rather than
            // InvalidDataException.
            var value = decimal.Parse(item.GetProperty("value").GetString() ?? "",
                CultureInfo.InvariantCulture);
            if (!sp1.TryGetValue(month, out var official) || value != official)
                throw new InvalidDataException(
                    "La evidencia DOF no coincide con SP1 para " + month);
            var published = decimal.Parse(
                item.GetProperty("publishedValue").GetString() ?? "",
                CultureInfo.InvariantCulture);
            var publishedBase = item.GetProperty("publishedBase").GetString() ?? "";
            var primaryDate = DateOnly.ParseExact(
                item.GetProperty("publicationDate").GetString() ?? "",
                "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var source = item.GetProperty("sourceUrl").GetString() ?? "";
            if (!LatePaymentCatalog.IsOfficialDofUrl(source))
                throw new InvalidDataException("Fuente DOF no oficial en " + month);
            DateOnly? originalDate = null;
            string? originalSource = null;
            // Ordinal comparison is chronological because keys are zero-padded "yyyy-MM", for
            // example "2017-12" sorts before "2018-08"; these older months check only the base
            // text, since their published figure is on the other base.
            if (string.CompareOrdinal(month, "2018-08") < 0)
            {
                if (!publishedBase.Contains("diciembre de 2010",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Base DOF histórica inesperada en " + month);
            }
            else if (month == "2018-08")
            {
                // The August 2018 record must carry these exact published and SP1 figures and
                // primary date, so any edit to the bundle is rejected here.
                if (published != 100.942m || value != 100.492m
                    || primaryDate != new DateOnly(2018, 9, 10))
                    throw new InvalidDataException(
                        "No se reconoció la aclaración oficial de agosto de 2018.");
                var corrections = item.GetProperty("corrections");
                if (corrections.GetArrayLength() != 1)
                    throw new InvalidDataException(
                        "Falta la aclaración DOF de agosto de 2018.");
                var correction = corrections[0];
                var corrected = decimal.Parse(
                    correction.GetProperty("correctedPublishedValue").GetString()
                    ?? "", CultureInfo.InvariantCulture);
                if (corrected != value)
                    throw new InvalidDataException(
                        "La aclaración DOF no coincide con SP1.");
                // The first publication is kept as the original, and the record's date and source
                // move to the single correction, whose value must equal SP1.
                originalDate = primaryDate;
                originalSource = source;
                var correctedDate = DateOnly.ParseExact(
                    correction.GetProperty("publicationDate").GetString() ?? "",
                    "yyyy-MM-dd", CultureInfo.InvariantCulture);
                source = correction.GetProperty("sourceUrl").GetString() ?? "";
                if (correctedDate != new DateOnly(2018, 9, 11)
                    || !LatePaymentCatalog.IsOfficialDofUrl(source))
                    throw new InvalidDataException(
                        "La aclaración DOF tiene fecha o fuente inesperada.");
                primaryDate = correctedDate;
            }
            else if (published != value || !publishedBase.Contains("julio de 2018",
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "La publicación DOF no coincide con SP1 en " + month);
            // The result pairs the effective date and source with the optional original pair,
            // which is filled only for August 2018.
            if (!result.TryAdd(month, new DofPublication(
                    primaryDate, source, originalDate, originalSource)))
                throw new InvalidDataException("Mes DOF duplicado: " + month);
        }
        // After 176 months starting in January 2012, expected ends at September 2026; this also
        // guards the count check above.
        if (expected != new DateOnly(2026, 9, 1))
            throw new InvalidDataException(
                "El fin de la evidencia DOF incluida es inesperado.");
        return result;
    }
}
