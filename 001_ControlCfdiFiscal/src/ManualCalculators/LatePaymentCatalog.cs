/*
 * Keeps a monthly price-index series keyed by zero-padded "yyyy-MM" months, together with
 * per-month DOF publication metadata, and lets it be updated from an official CSV download. The
 * constructor starts from a snapshot embedded in the assembly. It switches to a locally cached
 * snapshot only when that cache passes Validate, matches every bundled value and is not older.
 * RefreshAsync downloads the CSV, parses it with ParseOfficialCsv, runs the same checks against
 * the bundled series and fetches publication metadata. It then writes the cache through a
 * temporary file, and only after that replaces Current.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>
/// When OriginalPublicationDate is set, ValidatePublication requires it to be no later than Date
/// and requires OriginalPublicationUrl to be an official DOF address.
/// </summary>
public sealed record DofPublication(
    DateOnly Date,
    string Url,
    DateOnly? OriginalPublicationDate = null,
    string? OriginalPublicationUrl = null);

/// <summary>
/// LastMonth is compared ordinally against other snapshots to decide which is newer, so it must
/// keep the same zero-padded "yyyy-MM" form as the keys of Data.
/// </summary>
public sealed record InpcCatalogSnapshot(
    Dictionary<string, decimal> Data,
    string Source,
    DateTimeOffset RetrievedAt,
    string LastMonth)
{
    /// <summary>
    /// The ordinal comparer matches the month keys in Data. The constructor treats a null value
    /// read from the cache as an empty set.
    /// </summary>
    public Dictionary<string, DofPublication> DofPublications { get; init; } = new(StringComparer.Ordinal);
}

public sealed class LatePaymentCatalog
{
    /// <summary>
    /// Manifest resource holding a JSON object of month keys to index values written as strings.
    /// The constructor throws if the resource is absent.
    /// </summary>
    private const string InitialResource = "ControlCfdiFiscal.ManualCalculators.ReportAssets.InpcSp1Snapshot.json";
    public const string BaseDescription = "Segunda quincena de julio de 2018 = 100";
    private readonly string cachePath;
    private readonly InpcCatalogSnapshot initial;
    public string CachePath => cachePath;
    /// <summary>
    /// Starts as the bundled snapshot. It is replaced by an accepted cache in the constructor, or
    /// by RefreshAsync once its cache file has been written.
    /// </summary>
    public InpcCatalogSnapshot Current { get; private set; }
    public const string SourceRoot = "https://www.banxico.org.mx/SieInternet/consultarDirectorioInternetAction.do";
    /// <summary>
    /// Matches a Spanish month name or abbreviation, including "set", then one separator character
    /// and a four-digit year, e.g. "ene 2024" or "mar/2020".
    /// </summary>
    private static readonly Regex SpanishMonth = new(@"\b(ene(?:ro)?|feb(?:rero)?|mar(?:zo)?|abr(?:il)?|may(?:o)?|jun(?:io)?|jul(?:io)?|ago(?:sto)?|sep(?:tiembre)?|set(?:iembre)?|oct(?:ubre)?|nov(?:iembre)?|dic(?:iembre)?)\s*[.\-/ ]\s*(\d{4})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// ParseMonth adds one to the position in this array to get the month number.
    /// </summary>
    private static readonly string[] MonthNames = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];

    /// <summary>
    /// Builds the CSV query for series SP1 from 1969 up to the given year. RefreshAsync passes the
    /// current UTC year, and the bundled snapshot records the URL for 2026.
    /// </summary>
    public static string SourceUrl(int year) =>
        SourceRoot + "?accion=consultarSeries&idCuadro=CP154&sector=8&version=3&locale=es" +
        "&anoInicial=1969&anoFinal=" + year.ToString(CultureInfo.InvariantCulture) +
        "&tipoInformacion=2%2C1&formatoHorizontal=false&metadatosWeb=true&series=SP1&formatoCSV.x=1&formatoCSV.y=1";

    /// <summary>
    /// A missing, empty or invalid embedded snapshot throws from here. Every cache error is
    /// swallowed, so a bad cache only leaves Current as the bundled snapshot.
    /// </summary>
    public LatePaymentCatalog(string? localPath = null)
    {
        var assembly = typeof(LatePaymentCatalog).Assembly;
        using var stream = assembly.GetManifestResourceStream(InitialResource)
            ?? throw new InvalidOperationException("No se encontró el catálogo INPC incluido.");
        var bundle = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidDataException("El catálogo INPC incluido está vacío.");
        // The number style allows a decimal point but no sign or thousands separator, so a bundled
        // value such as "1,000.5" throws here.
        var data = bundle.ToDictionary(
            pair => pair.Key,
            pair => decimal.Parse(pair.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture),
            StringComparer.Ordinal);
        Validate(data);
        var dof = LatePaymentDofData.Load(data);
        // The bundled LastMonth of "2026-08" is the threshold a cached snapshot must reach before
        // it is used.
        initial = new(data, SourceUrl(2026), new(2026, 9, 15, 0, 0, 0, TimeSpan.Zero), "2026-08")
        {
            DofPublications = dof
        };
        cachePath = localPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ControlCfdiFiscal", "InpcSp1", "catalog.json");
        Current = initial;
        try
        {
            if (File.Exists(cachePath))
            {
                using var cachedStream = File.OpenRead(cachePath);
                var cached = JsonSerializer.Deserialize<InpcCatalogSnapshot>(cachedStream);
            if (cached is not null)
            {
                Validate(cached.Data);
                // Every bundled month must appear in the cache with an identical value. Extra
                // later months are allowed.
                VerifyOverlap(initial.Data, cached.Data);
                // Ordinal order is chronological for zero-padded keys. A cache ending at "2026-09"
                // is used, while one ending at "2026-07" leaves the bundled snapshot.
                if (string.CompareOrdinal(cached.LastMonth, initial.LastMonth) >= 0)
                {
                    // Bundled publications form the base. A cached entry for the same month must
                    // equal it exactly, or the whole cache is rejected through the catch below.
                    // Months the bundle lacks are added.
                    var merged = new Dictionary<string, DofPublication>(initial.DofPublications, StringComparer.Ordinal);
                    foreach (var (month, publication) in cached.DofPublications ?? [])
                    {
                        ValidatePublication(month, publication, cached.Data);
                        if (merged.TryGetValue(month, out var approved) && !approved.Equals(publication))
                        {
                            throw new InvalidDataException("La caché discrepa de una publicación DOF incluida.");
                        }
                        merged[month] = publication;
                    }
                    Current = cached with { DofPublications = merged };
                }
            }
            }
        }
        catch (Exception)
        {
            // A damaged cache is never allowed to replace the bundled snapshot.
        }
    }

    /// <summary>
    /// A client passed in by the caller is left open. One created here gets a 25-second timeout and
    /// is disposed in the outer finally.
    /// </summary>
    public async Task<InpcCatalogSnapshot> RefreshAsync(HttpClient? client = null, CancellationToken cancellation = default)
    {
        var owns = client is null;
        client ??= new() { Timeout = TimeSpan.FromSeconds(25) };
        try
        {
            var url = SourceUrl(DateTime.UtcNow.Year);
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // A declared length above 4,000,000 bytes is rejected before reading. The loop below
            // enforces the same cap when no length is declared or the declared one is wrong.
            if (response.Content.Headers.ContentLength is > 4_000_000)
            {
                throw new InvalidDataException("La descarga INPC excede el tamaño esperado.");
            }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
            using var memory = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellation)) > 0)
            {
                if (memory.Length + read > 4_000_000)
                {
                    throw new InvalidDataException("La descarga INPC excede el tamaño esperado.");
                }
                memory.Write(buffer, 0, read);
            }
            var csv = Encoding.UTF8.GetString(memory.ToArray());
            var values = ParseOfficialCsv(csv);
            Validate(values);
            // The download is checked against the bundled series, not Current, so it must
            // reproduce every bundled value exactly.
            VerifyOverlap(initial.Data, values);
            // Validate has already required at least 692 keys, so Max is never empty here. Ordinal
            // order on "yyyy-MM" gives the latest month.
            var last = values.Keys.Max(StringComparer.Ordinal)!;
            // The series may not move backwards. A download ending at "2026-07" throws when
            // Current ends at "2026-09", while an equal last month is accepted.
            if (string.CompareOrdinal(last, Current.LastMonth) < 0)
            {
                throw new InvalidDataException("La fuente regresó a un mes anterior al catálogo actual.");
            }
            // Each returned publication must pass ValidatePublication against the downloaded
            // values before anything is written.
            var publications = await LatePaymentDofUpdater.FetchAsync(client, values, Current.DofPublications, cancellation);
            foreach (var (month, publication) in publications)
            {
                ValidatePublication(month, publication, values);
            }
            var snapshot = new InpcCatalogSnapshot(values, url, DateTimeOffset.UtcNow, last)
            {
                DofPublications = publications
            };
            var directory = Path.GetDirectoryName(cachePath)!;
            Directory.CreateDirectory(directory);
            // The snapshot is written to a uniquely named file in the same directory, then swapped
            // or moved into place, so a half-written file never becomes the cache. The finally
            // deletes the temporary file if the swap did not happen.
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(snapshot), new UTF8Encoding(false), cancellation);
                if (File.Exists(cachePath))
                {
                    File.Replace(temporary, cachePath, null);
                }
                else
                {
                    File.Move(temporary, cachePath);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            // Current changes only after the cache file is in place, so an exception at any
            // earlier step leaves Current unchanged.
            Current = snapshot;
            return snapshot;
        }
        finally
        {
            if (owns)
            {
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs whose host is exactly one of the three listed. Other
    /// subdomains and plain http fail.
    /// </summary>
    public static bool IsOfficialDofUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host is "dof.gob.mx" or "www.dof.gob.mx" or "sidof.segob.gob.mx";

    /// <summary>
    /// Example: for month "2024-05", a Date of 2024-06-10 passes and a Date of 2024-04-30 throws. A
    /// month missing from values also throws.
    /// </summary>
    private static void ValidatePublication(string month, DofPublication publication, IReadOnlyDictionary<string, decimal> values)
    {
        if (!values.ContainsKey(month) || !IsOfficialDofUrl(publication.Url) ||
            publication.Date < DateOnly.ParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture) ||
            (publication.OriginalPublicationDate is { } originalDate &&
                (originalDate > publication.Date || !IsOfficialDofUrl(publication.OriginalPublicationUrl ?? ""))))
        {
            throw new InvalidDataException("Metadatos DOF no válidos para " + month + ".");
        }
    }

    public static Dictionary<string, decimal> ParseOfficialCsv(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv) || csv.Length > 4_000_000)
        {
            throw new InvalidDataException("La respuesta INPC está vacía o excede el tamaño esperado.");
        }
        var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // The delimiter is taken from the first line that appears to contain a date, so header
        // text above the data cannot decide it. A ';' in that line selects semicolons, otherwise
        // commas are used.
        var firstLine = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => SpanishMonth.IsMatch(line) ||
                Regex.IsMatch(line, @"(?:\d{4}[-/]\d{1,2}|\d{1,2}/\d{4})"));
        var delimiter = firstLine?.Contains(';') == true ? ";" : ",";
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(csv))
        {
            TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true
        };
        parser.SetDelimiters(delimiter);
        while (!parser.EndOfData)
        {
            string[] columns;
            try
            {
                columns = parser.ReadFields() ?? [];
            }
            catch (Microsoft.VisualBasic.FileIO.MalformedLineException exception)
            {
                throw new InvalidDataException("La respuesta INPC tiene una fila mal formada.", exception);
            }
            // Rows with fewer than two fields, or whose first field is not a recognizable month,
            // are skipped as headers or notes.
            if (columns.Length < 2)
            {
                continue;
            }
            var month = ParseMonth(columns[0]);
            if (month is null)
            {
                continue;
            }
            // A month row must yield exactly one usable number after its date column. A row
            // holding only "N/E", or two numeric columns, throws rather than being skipped.
            var numeric = columns.Skip(1).Select(ParseIndex).Where(x => x.HasValue).ToArray();
            if (numeric.Length != 1)
            {
                throw new InvalidDataException("La fila INPC mensual no tiene exactamente un índice: " + month);
            }
            // Two rows that resolve to the same month, such as "01/05/2024" and "may 2024", throw
            // instead of one overwriting the other.
            if (!result.TryAdd(month, numeric[0]!.Value))
            {
                throw new InvalidDataException("La respuesta INPC repite el mes " + month + ".");
            }
        }
        return result;
    }

    /// <summary>
    /// Returns "yyyy-MM" or null. Spanish names are tried first, using their first three letters,
    /// so "septiembre 2023" and "set 2023" both give "2023-09". Numeric formats are then tried in
    /// order, and day-level dates collapse to their month, e.g. "01/05/2024" is read day-first as
    /// "2024-05".
    /// </summary>
    private static string? ParseMonth(string raw)
    {
        var text = raw.Trim().Trim('"').ToLowerInvariant();
        var spanish = SpanishMonth.Match(text);
        if (spanish.Success)
        {
            var abbr = spanish.Groups[1].Value[..3];
            if (abbr == "set") abbr = "sep";
            var month = Array.IndexOf(MonthNames, abbr) + 1;
            return month <= 0 ? null : spanish.Groups[2].Value + "-" + month.ToString("00", CultureInfo.InvariantCulture);
        }
        foreach (var format in new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM", "yyyy/MM", "MM/yyyy" })
        {
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null for blanks, "N/E", "N/D", unparseable text and values outside the open range 0
    /// to 1,000,000. With both ',' and '.', commas are thousands separators ("1,234.5" gives
    /// 1234.5). With only a comma, it is the decimal mark ("134,594" gives 134.594). The number
    /// style allows no sign, so negatives yield null.
    /// </summary>
    private static decimal? ParseIndex(string raw)
    {
        var text = raw.Trim().Trim('"').Replace(" ", "").Replace("\u00A0", "");
        if (text.Length == 0 || text == "N/E" || text == "N/D")
        {
            return null;
        }
        if (text.Contains(',') && text.Contains('.')) text = text.Replace(",", "");
        else if (text.Contains(',')) text = text.Replace(",", ".");
        return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) && value > 0 && value < 1_000_000
            ? value
            : null;
    }

    /// <summary>
    /// 692 is the month count from January 1969 through August 2026 (57 × 12 + 8), and 1200 caps
    /// the series at one hundred years. Sorted keys must equal 1969-01 plus i months, so a gap or a
    /// badly formatted key such as "1969-1" throws at the first mismatch.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, decimal> values)
    {
        // At least January 1969–August 2026, ordered, contiguous, positive
        // and with the July 2018 base value close to 100.
        if (values.Count is < 692 or > 1200 || !values.ContainsKey("1969-01"))
        {
            throw new InvalidDataException("La serie SP1 no cubre desde enero de 1969.");
        }
        var ordered = values.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        for (var i = 0; i < ordered.Length; i++)
        {
            var expected = new DateTime(1969, 1, 1).AddMonths(i).ToString("yyyy-MM", CultureInfo.InvariantCulture);
            if (ordered[i] != expected || values[ordered[i]] <= 0)
            {
                throw new InvalidDataException("La serie SP1 tiene un hueco, fecha inválida o índice no positivo en " + expected + ".");
            }
        }
        // The July 2018 value must lie between 99 and 101 inclusive.
        if (!values.TryGetValue("2018-07", out var baseValue) || baseValue is < 99 or > 101)
        {
            throw new InvalidDataException("La serie SP1 no coincide con la base homogénea 2Q julio 2018 = 100.");
        }
    }

    /// <summary>
    /// Decimal equality ignores trailing zeros, so 100.0 equals 100.00. Any other difference, or a
    /// missing bundled month, rejects the candidate.
    /// </summary>
    private static void VerifyOverlap(IReadOnlyDictionary<string, decimal> approved, IReadOnlyDictionary<string, decimal> candidate)
    {
        foreach (var (month, value) in approved)
        {
            if (!candidate.TryGetValue(month, out var actual) || actual != value)
            {
                throw new InvalidDataException("La serie SP1 difiere del catálogo verificado en " + month + "; conserva el anterior.");
            }
        }
    }
}
