/*
 * Parses a SAT metadata package into validated observations. The bytes are decoded as strict
 * UTF-8, then split into rows by a tilde-separated, pipe-quoted tokenizer. Each row after the
 * header is checked against the query's requester RFC, direction and interval. Every observation
 * carries the SHA-256 of the whole package, its 1-based row number and the verification time in
 * UTC. Any malformed row throws InvalidDataException instead of being skipped, so a call returns
 * the whole package or nothing. Records is lazy, so tokenizing and validation run row by row.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ControlCfdiFiscal.Core;

public sealed record SatMetadataDocument(
    string Uuid, string IssuerRfc, string ReceiverRfc, DateTime IssuedAt, DateTime CertifiedAt, decimal Amount, string Type,
    string Status, DateTime? CancelledAt, IReadOnlyDictionary<string, string> Fields);

public sealed record SatMetadataObservation(
    SatMetadataDocument Document, SatDownloadDirection Direction, string Source, string Sha256,
    int RecordNumber, DateTimeOffset PackageVerificationUtc);

public static class SatMetadataReader
{
    public const int MaxRecords = 10_000;
    /// <summary>
    /// Twelve mandatory headers plus the two optional third-party columns make fourteen, which
    /// matches the column cap in Cell.
    /// </summary>
    private static readonly string[] Required =
    [
        "Uuid", "RfcEmisor", "NombreEmisor", "RfcReceptor", "NombreReceptor", "RfcPac",
        "FechaEmision", "FechaCertificacionSat", "Monto", "EfectoComprobante", "Estatus", "FechaCancelacion"
    ];

    public static IReadOnlyList<SatMetadataObservation> Read(
        byte[] bytes, SatDownloadQuery query, string source, DateTimeOffset packageVerificationUtc,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(query);
        cancellation.ThrowIfCancellationRequested();
        // Accepts packages from 1 byte up to exactly 10 MiB. A default verification time is
        // rejected, so every observation has a real timestamp.
        if (query.Content != SatDownloadContent.Metadata || bytes.Length is <= 0 or > 10 * 1024 * 1024
            || packageVerificationUtc == default)
        {
            throw new InvalidDataException("Contenido o contexto de metadata incompatible.");
        }

        string text;
        // throwOnInvalidBytes makes bad sequences throw instead of becoming U+FFFD. A leading BOM
        // survives GetString, so it is trimmed by hand.
        try { text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw new InvalidDataException("La metadata no es UTF-8 válido."); }
        // The hash covers the raw bytes, BOM included, and is shared by every observation from
        // this package.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        using var rows = Records(text, cancellation).GetEnumerator();
        if (!rows.MoveNext()) throw new InvalidDataException("Metadata sin encabezados.");
        var headers = rows.Current;
        var allowed = Required.Concat(["RfcACuentaTerceros", "NombreACuentaTerceros"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Header names are compared ignoring case. Every required name must appear, none may
        // repeat, and only the fourteen allowed names are accepted, in any order.
        if (headers.Length < Required.Length || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length
            || Required.Any(h => !headers.Contains(h, StringComparer.OrdinalIgnoreCase))
            || headers.Any(h => !allowed.Contains(h)))
            throw new InvalidDataException("Encabezados de metadata ausentes, duplicados o no admitidos.");

        var observations = new List<SatMetadataObservation>();
        while (rows.MoveNext())
        {
            cancellation.ThrowIfCancellationRequested();
            if (observations.Count >= MaxRecords) throw new InvalidDataException("Metadata supera 10,000 registros por archivo.");
            var values = rows.Current;
            if (values.Length != headers.Length) throw new InvalidDataException("Fila de metadata con columnas incompletas o adicionales.");
            // The dictionary ignores case, so a header written "UUID" is still found by
            // fields["Uuid"]. The keys keep the file's own casing.
            var fields = headers.Select((h, i) => (Name: h, Value: values[i])).ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase);
            // Format "D" requires the 36-character hyphenated form with no braces.
            if (!Guid.TryParseExact(fields["Uuid"], "D", out var uuid))
                throw new InvalidDataException("UUID de metadata inválido.");
            try
            {
                SatDownloadQuery.ValidateRfc(fields["RfcEmisor"]);
                SatDownloadQuery.ValidateRfc(fields["RfcReceptor"]);
                // RfcPac may be empty; RFCs that are present must pass ValidateRfc.
                if (fields["RfcPac"].Length > 0) SatDownloadQuery.ValidateRfc(fields["RfcPac"]);
            }
            catch (ArgumentException) { throw new InvalidDataException("RFC de metadata inválido."); }
            var issued = Date(fields["FechaEmision"]);
            var certified = Date(fields["FechaCertificacionSat"]);
            var cancelled = fields["FechaCancelacion"].Length == 0 ? (DateTime?)null : Date(fields["FechaCancelacion"]);
            var amountText = fields["Monto"];
            // Only a sign and a decimal point are allowed, so "1,234.50" and "1e3" fail while
            // "-12.5" passes. More than 28 digits is rejected to stay within decimal precision.
            if (amountText.Count(char.IsAsciiDigit) > 28 || !decimal.TryParse(amountText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount))
                throw new InvalidDataException("Monto de metadata inválido o fuera de precisión admitida.");
            var type = fields["EfectoComprobante"];
            if (type is not ("I" or "E" or "T" or "N" or "P") || string.IsNullOrWhiteSpace(fields["Estatus"]) || fields["Estatus"].Length > 64)
                throw new InvalidDataException("Tipo o estado de metadata no admitido.");
            // For Emitidos the issuer must equal the requester; for other directions the receiver
            // must. The comparison is ordinal and the interval includes both ends.
            var expectedRfc = query.Direction == SatDownloadDirection.Emitidos ? fields["RfcEmisor"] : fields["RfcReceptor"];
            if (expectedRfc != query.RequesterRfc || issued < query.Interval.Start || issued > query.Interval.End)
                throw new InvalidDataException("La metadata no corresponde al RFC, sentido o intervalo solicitado.");
            // The UUID is stored in upper-case hyphenated form, so lower-case input becomes one
            // canonical key.
            var document = new SatMetadataDocument(uuid.ToString("D").ToUpperInvariant(), fields["RfcEmisor"], fields["RfcReceptor"], issued,
                certified, amount, type, fields["Estatus"], cancelled, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(fields));
            observations.Add(new(document, query.Direction, source, hash, observations.Count + 1,
                packageVerificationUtc.ToUniversalTime()));
        }
        return observations.AsReadOnly();
    }

    private static DateTime Date(string value)
    {
        if (!DateTime.TryParseExact(value, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new InvalidDataException("Fecha de metadata no admitida.");
        // The time is kept as written, with no time-zone conversion.
        return DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// '~' separates cells and a line break ends a row. A '|' opens a quoted field only as the
    /// field's first character. Inside quotes, "||" is a literal pipe and a single '|' closes the
    /// field.
    /// </summary>
    private static IEnumerable<string[]> Records(string text, CancellationToken cancellation)
    {
        var cells = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, started = false, closed = false;

        void Cell()
        {
            cells.Add(field.ToString());
            field.Clear();
            started = closed = false;
            if (cells.Count > 14) throw new InvalidDataException("Demasiadas columnas de metadata.");
        }

        for (var i = 0; i < text.Length; i++)
        {
            // Checks for cancellation once every 4,096 characters.
            if ((i & 0xFFF) == 0) cancellation.ThrowIfCancellationRequested();
            var c = text[i];
            if (c == '\0' || (char.IsControl(c) && c is not '\n' and not '\r' and not '\t'))
                throw new InvalidDataException("Control no admitido en metadata.");
            if (quoted)
            {
                if (c == '\\' && i + 1 < text.Length && text[i + 1] == '|')
                    throw new InvalidDataException("Escape de metadata no admitido; revisar archivo original.");
                if (c == '|')
                {
                    if (i + 1 < text.Length && text[i + 1] == '|') field.Append(text[++i]);
                    else { quoted = false; closed = true; }
                }
                else field.Append(c);
            }
            else if (c == '~') Cell();
            else if (c is '\n' or '\r')
            {
                // Treats CRLF as a single line break.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                // Skips blank lines. A line holding only "||" still gives a row with one empty
                // cell, because started is set.
                if (started || closed || field.Length > 0 || cells.Count > 0)
                {
                    Cell();
                    yield return cells.ToArray();
                    cells.Clear();
                }
            }
            else if (c == '|' && !started && !closed && field.Length == 0) { quoted = true; started = true; }
            else
            {
                // After a closing quote only '~' or a line break may follow, so |ab|x throws. A
                // bare '|' inside an unquoted field also throws.
                if (closed || c == '|') throw new InvalidDataException("Delimitador de texto de metadata inconsistente.");
                field.Append(c);
                started = true;
            }
            // 32,767 is Excel's per-cell character limit.
            if (field.Length > 32_767) throw new InvalidDataException("Campo de metadata demasiado largo para Excel.");
        }
        if (quoted) throw new InvalidDataException("Campo de metadata sin cierre.");
        // A last row without a trailing newline is still returned. Empty trailing input adds
        // nothing.
        if (!started && !closed && field.Length <= 0 && cells.Count <= 0) yield break;
        Cell();
        yield return cells.ToArray();
    }
}
