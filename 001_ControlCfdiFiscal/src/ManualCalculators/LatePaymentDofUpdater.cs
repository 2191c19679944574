/*
 * Searches SIDOF for consumer-price notes newer than the latest approved publication and turns
 * each monthly index note into a DofPublication. FetchAsync pages through the search results
 * newest first, downloads each matching note's source document and passes it to ParseMonthlyNote,
 * which extracts the month, value and base from the flattened text. Every parsed value must equal
 * the reviewed indices, and months already approved must match the stored date and link exactly.
 * Clarifications, a new base, oversized responses or too many pages throw InvalidDataException, so
 * the caller receives either a merged copy of the existing map or no result.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ControlCfdiFiscal.ManualCalculators;
public static class LatePaymentDofUpdater
{
    /// <summary>
    /// Used for the search, the source documents and the stored note link; stored links are
    /// compared with approved ones, so a change here makes already approved months mismatch.
    /// </summary>
    private const string Root = "https://sidof.segob.gob.mx";
    /// <summary>
    /// Order matters: a month's position plus one is its number, so "agosto" gives 8.
    /// </summary>
    private static readonly string[] Months = ["enero", "febrero", "marzo",
        "abril", "mayo", "junio", "julio", "agosto", "septiembre",
        "octubre", "noviembre", "diciembre"];

    /// <summary>
    /// Runs on text with all whitespace removed, hence the joined words; group 1 is the base
    /// phrase, 2 the month name, 3 the year and 4 the number, which may pick up a sentence-ending
    /// period.
    /// </summary>
    private static readonly Regex IndexText = new(
        @"Conbaseenla(segundaquincenade\w+de\d{4})=100el[ÍI]ndiceNacionaldePreciosalConsumidordelmesde(enero|febrero|marzo|abril|mayo|junio|julio|agosto|septiembre|octubre|noviembre|diciembre)(?:de)?(\d{4})es(?:de)?([\d.]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
        | RegexOptions.IgnoreCase);

    /// <summary>
    /// Worked example: text ending "...del mes de agosto de 2024 es 134.583." flattens to
    /// "...mesdeagostode2024es134.583."; the trailing period is trimmed and the result is
    /// ("2024-08", 134.583, "segundaquincenadejuliode2018").
    /// </summary>
    public static (string Month, decimal Value, string Base) ParseMonthlyNote(string html)
    {
        // Empty input or input over two million characters is rejected before any regex work.
        if (html.Length is > 2_000_000 or 0)
            throw new InvalidDataException("Nota SIDOF vacía o demasiado grande.");
        // Style and script blocks go first so their contents never join the text; tags become
        // spaces before entities are decoded so decoded angle brackets are not stripped as tags.
        var text = Regex.Replace(html, @"<(?:style|script)\b[^>]*>.*?</(?:style|script)>",
            "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
        text = Regex.Replace(text, @"\s+", "");
        var matches = IndexText.Matches(text);
        // Zero or several matches both throw, so a note quoting more than one monthly index is
        // refused.
        if (matches.Count != 1)
            throw new InvalidDataException(
                "La nota SIDOF no contiene un único INPC mensual verificable.");
        var match = matches[0];
        // FindIndex returns -1 when no name matches, so number is 0 in that case and the check
        // below rejects it.
        var number = Array.FindIndex(Months, x => x.Equals(
            match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) + 1;
        // Only a decimal point is allowed, so signs, thousands separators or a number like "1.2.3"
        // fail parsing; zero is rejected too.
        if (number == 0 || !decimal.TryParse(match.Groups[4].Value.TrimEnd('.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var value)
            || value <= 0)
            throw new InvalidDataException("El INPC de la nota SIDOF no es válido.");
        return ($"{match.Groups[3].Value}-{number:00}", value,
            match.Groups[1].Value);
    }

    public static async Task<Dictionary<string, DofPublication>> FetchAsync(
        HttpClient client, IReadOnlyDictionary<string, decimal> indices,
        IReadOnlyDictionary<string, DofPublication> existing,
        CancellationToken cancellation = default)
    {
        // Works on a copy seeded with the approved map, so the caller's dictionary stays unchanged
        // and approved months are kept.
        var result = new Dictionary<string, DofPublication>(existing, StringComparer.Ordinal);
        // Max throws on an empty sequence, so existing must hold at least one publication.
        var since = existing.Values.Max(x => x.Date);
        for (int start = 0;;)
        {
            // Requests 100 notes per page from offset start, sorted by date descending.
            using var body = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["dato"] = "precios al consumidor",
                ["start"] = start.ToString(CultureInfo.InvariantCulture),
                ["length"] = "100",
                ["order[0][column]"] = "0",
                ["order[0][dir]"] = "desc",
                ["columns[0][data]"] = "fecha"
            });
            using var response = await client.PostAsync($"{Root}/busqueda/cargaNotas/",
                body, cancellation);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellation);
            if (json.Length > 2_000_000)
                throw new InvalidDataException(
                    "La búsqueda SIDOF excede el tamaño esperado.");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("messageCode").GetInt32() != 200
                || root.GetProperty("Notas").ValueKind != JsonValueKind.Array)
                throw new InvalidDataException(
                    "SIDOF no devolvió una búsqueda válida.");
            var notes = root.GetProperty("Notas");
            if (notes.GetArrayLength() == 0) break;
            var older = false;
            foreach (var note in notes.EnumerateArray())
            {
                var day = DateOnly.ParseExact(note.GetProperty("fecha").GetString()
                    ?? "", "dd-MM-yyyy", CultureInfo.InvariantCulture);
                // Notes dated before the latest approved publication are skipped and end the
                // paging after this page; notes on that same date are still checked against the
                // approved record.
                if (day < since) { older = true; continue; }
                var title = note.GetProperty("titulo").GetString() ?? "";
                // A clarification or errata among newer notes aborts the whole update, discarding
                // every month gathered so far.
                if (title.Contains("aclaratoria", StringComparison.OrdinalIgnoreCase)
                    || title.Contains("erratas", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "SIDOF informa una aclaración; requiere revisión antes de actualizar.");
                if (!Regex.IsMatch(title,
                        @"^\s*[ÍI]ndice nacional de precios al consumidor",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    continue;
                // ToString yields the digits whether the code arrives as a JSON number or string;
                // the digit check keeps the id safe to place in the request path.
                var id = note.GetProperty("codNota").ToString();
                if (!Regex.IsMatch(id, @"^\d{6,9}$"))
                    throw new InvalidDataException("Identificador SIDOF no válido.");
                using var sourceResponse = await client.GetAsync($"{Root}/notas/docFuente/{id}",
                    cancellation);
                sourceResponse.EnsureSuccessStatusCode();
                var parsed = ParseMonthlyNote(
                    await sourceResponse.Content.ReadAsStringAsync(cancellation));
                // Only the base used from August 2018 onward is accepted.
                if (!parsed.Base.Equals("segundaquincenadejuliode2018",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Nueva base INPC en SIDOF; requiere revisión antes de actualizar.");
                if (!indices.TryGetValue(parsed.Month, out var reviewed)
                    || reviewed != parsed.Value)
                    throw new InvalidDataException(
                        "El INPC SIDOF no coincide con SP1 para " + parsed.Month + ".");
                // New publications carry no original date or source.
                var publication = new DofPublication(day,
                    $"{Root}/notas/{id}", null, null);
                if (result.TryGetValue(parsed.Month, out var approved))
                {
                    if (approved.Date != day
                        || approved.Url != publication.Url)
                        throw new InvalidDataException(
                            "SIDOF discrepa de la publicación aprobada para "
                            + parsed.Month + ".");
                    continue;
                }
                if (!result.TryAdd(parsed.Month, publication))
                    throw new InvalidDataException(
                        "Mes SIDOF duplicado: " + parsed.Month + ".");
            }
            // With 100 per page, offsets run 0 through 500; if the sixth page neither reaches
            // older notes nor the total, start becomes 600 and the search throws.
            start += notes.GetArrayLength();
            if (older || start >= root.GetProperty("totalRegistros").GetInt32()) break;
            if (start > 500)
                throw new InvalidDataException(
                    "La búsqueda SIDOF excedió el límite de revisión.");
        }
        return result;
    }
}
