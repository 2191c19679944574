/*
 * Verifies a CIEC HTTP download report, a JSON result beside one XML folder per direction, and
 * publishes its XML month by month only when every consistency rule holds. ReadJson checks where
 * the report lives and how big it is, then parses it. CanTryLocalExport is a quick readiness test,
 * and Context rebuilds the requested RFC, dates and directions. Publish checks that data against
 * the caller's context, then verifies the plan, rows, folders and counts before publishing.
 * Capture re-reads each XML and runs twice, once during verification and again while each month's
 * batch loads, so a file changed in between is rejected.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class CiecInventoryReceipt
{
    /// <summary>
    /// Every rejection throws this same exception and message, so callers cannot tell which rule
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid() => new(
        "Inventario incompleto, saturado o alterado. Los XML se conservan; continúa pendientes o revisa el reporte. No se genera entrega automática.");

    private static JsonDocument ReadJson(string report)
    {
        // The report must be named Resultado-HTTP-CIEC.json inside a folder named CIEC-HTTP- plus
        // a 32-hex-digit GUID ("N" format). folder[10..] skips the 10-character prefix, and the
        // file must be between 2 bytes and 16 MiB.
        report = SubmissionStoragePath.Check(report);
        var folder = Path.GetFileName(Path.GetDirectoryName(report)!);
        if (Path.GetFileName(report) != "Resultado-HTTP-CIEC.json" || !folder.StartsWith("CIEC-HTTP-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(folder[10..], "N", out _) || new FileInfo(report).Length is < 2 or > 16 * 1024 * 1024) throw Invalid();
        // The caller owns and disposes the returned document.
        return JsonDocument.Parse(File.ReadAllBytes(report), new JsonDocumentOptions { MaxDepth = 16 });
    }

    internal static bool CanTryLocalExport(string report)
    {
        // A missing property makes GetProperty throw KeyNotFoundException instead of returning
        // false.
        using var document = ReadJson(report);
        var result = document.RootElement;
        return result.GetProperty("Schema").GetInt32() == 2 && result.GetProperty("ReadyForExport").GetBoolean() &&
               result.GetProperty("Status").GetString() == "finished" && result.GetProperty("Failure").ValueKind == JsonValueKind.Null;
    }

    internal static CiecContext Context(string report)
    {
        using var document = ReadJson(report);
        var result = document.RootElement;
        if (result.GetProperty("Schema").GetInt32() != 2) throw Invalid();
        var directions = result.GetProperty("RequestedDirections").EnumerateArray().Select(x => x.GetString()!).ToArray();
        // Only these three direction lists pass, so a report listing Recibidos before Emitidos is
        // rejected.
        if (!directions.SequenceEqual(["Emitidos", "Recibidos"]) && !directions.SequenceEqual(["Emitidos"]) && !directions.SequenceEqual(["Recibidos"])) throw Invalid();
        // Both dates must be exact yyyy-MM-dd values no more than 365 days apart; for example
        // 2024-01-01 to 2024-12-31 is 365 days and passes.
        if (!DateTime.TryParseExact(result.GetProperty("From").GetString(), "yyyy-MM-dd", null, DateTimeStyles.None, out var from) ||
            !DateTime.TryParseExact(result.GetProperty("To").GetString(), "yyyy-MM-dd", null, DateTimeStyles.None, out var to) || (to - from).TotalDays > 365) throw Invalid();
        // The direction flag comes from the first listed direction, Both is set when two are
        // listed, and the destination is derived from the report's folder.
        return new CiecContext(result.GetProperty("RFC").GetString()!, from, to, directions[0] == "Emitidos",
            CiecWorkspace.DestinationOf(Path.GetDirectoryName(report)!)) { Both = directions.Length == 2 }.Checked();
    }

    private sealed record Original(string Path, string Hash, long Bytes, string Direction, string Uuid, DateTime Date);

    private static byte[] Capture(Original o, CiecContext context)
    {
        var path = SubmissionStoragePath.Check(o.Path);
        var length = new FileInfo(path).Length;
        // Size is checked against the limit and the recorded byte count before the file is read
        // into memory.
        if (length is < 1 or > CfdiReader.MaxFileBytes || length != o.Bytes) throw Invalid();
        var bytes = File.ReadAllBytes(path);
        // The SHA-256 is compared as hex text, ignoring case.
        if (bytes.Length != length || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(o.Hash, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        var document = new CfdiReader().Read(bytes);
        // Emitidos rows must match the context RFC as issuer, and any other direction as receiver.
        if (!document.Uuid.Equals(o.Uuid, StringComparison.OrdinalIgnoreCase) || !context.Accepts(document) || document.IssuedAt.Date != o.Date ||
            !(o.Direction == "Emitidos" ? document.IssuerRfc : document.ReceiverRfc).Equals(context.Rfc, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        return bytes;
    }

    internal static CiecInventoryPublication Publish(string report, CiecContext context, bool pdf, CancellationToken token, string? protectedFolder = null)
    {
        context = context.Checked();
        var requested = Context(report);
        // The caller's context must equal what the report requested; only the destination is
        // compared ignoring case.
        if (requested.Rfc != context.Rfc || requested.From != context.From || requested.To != context.To || requested.DirectionLabel != context.DirectionLabel ||
            !requested.Destination.Equals(context.Destination, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        using var document = ReadJson(report);
        var result = document.RootElement;
        // The report must not claim confirmed coverage or saved credentials or cookies, and its
        // limits must be exactly 20,000 rows and 512 MiB.
        if (!result.GetProperty("ReadyForExport").GetBoolean() || result.GetProperty("Status").GetString() != "finished" ||
            result.GetProperty("Failure").ValueKind != JsonValueKind.Null || result.GetProperty("CoverageConfirmed").GetBoolean() ||
            result.GetProperty("CredentialsSaved").GetBoolean() || result.GetProperty("CookieJarPersisted").GetBoolean() ||
            result.GetProperty("MaxInventoryRows").GetInt32() != 20_000 || result.GetProperty("MaxXmlBytes").GetInt64() != 512L * 1024 * 1024) throw Invalid();
        var directions = context.Both ? new[] { "Emitidos", "Recibidos" } : [context.DirectionLabel];
        var plan = new HashSet<string>();
        foreach (var entry in result.GetProperty("Plan").EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var key = entry.GetProperty("Direction").GetString() + "/" + entry.GetProperty("Day").GetString();
            // A repeated direction/day key, an unresolved day or any saturated second rejects the
            // report.
            if (!plan.Add(key) || entry.GetProperty("State").GetString() != "resolved" || entry.GetProperty("SaturatedSeconds").GetArrayLength() != 0) throw Invalid();
        }
        var expectedPlan = new HashSet<string>();
        // Builds one key per direction per day. Both directions over Jan 1–3 gives six keys, and
        // the plan must equal this set exactly.
        foreach (var direction in directions) for (var day = context.From; day <= context.To; day = day.AddDays(1)) expectedPlan.Add($"{direction}/{day:yyyy-MM-dd}");
        if (!plan.SetEquals(expectedPlan)) throw Invalid();
        var verified = new List<Original>();
        var seen = new HashSet<string>();
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var row in result.GetProperty("Rows").EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var uuid = row.GetProperty("UUID").GetString()!;
            var direction = row.GetProperty("Direction").GetString()!;
            // The UUID must be in canonical uppercase dashed form. Each direction/UUID pair may
            // appear once, Day must equal Fecha, and that day must be in the plan.
            if (!Guid.TryParseExact(uuid, "D", out var uuidValue) || uuid != uuidValue.ToString("D").ToUpperInvariant() ||
                !directions.Contains(direction) || !seen.Add(direction + "/" + uuid) ||
                row.GetProperty("State").GetString() != "validated" || row.GetProperty("Code").ValueKind != JsonValueKind.Null ||
                row.GetProperty("File").GetString() != uuid + ".xml" || row.GetProperty("Day").GetString() != row.GetProperty("Fecha").GetString() ||
                !DateTime.TryParseExact(row.GetProperty("Fecha").GetString(), "yyyy-MM-dd", null, DateTimeStyles.None, out var date) ||
                !plan.Contains(direction + "/" + date.ToString("yyyy-MM-dd"))) throw Invalid();
            var hash = row.GetProperty("SHA256").GetString()!;
            // One UUID may appear under both directions, but both rows must carry the same hash.
            if (hashes.TryGetValue(uuid, out var expected) && !expected.Equals(hash, StringComparison.OrdinalIgnoreCase)) throw Invalid();
            hashes[uuid] = hash;
            // The XML path is always report folder/direction/UUID.xml, whatever the row claims
            // elsewhere.
            var original = new Original(Path.Combine(Path.GetDirectoryName(report)!, direction, uuid + ".xml"), hash, row.GetProperty("Bytes").GetInt64(), direction, uuid, date);
            Capture(original, context);
            totalBytes += original.Bytes;
            verified.Add(original);
            // Limits are checked after adding, so the 20,001st row throws.
            if (verified.Count > 20_000 || totalBytes > 512L * 1024 * 1024) throw Invalid();
        }
        // Each direction folder must hold exactly as many XML files as verified rows, so stray
        // files are rejected.
        foreach (var dir in directions)
            if (Directory.EnumerateFiles(SubmissionStoragePath.Check(Path.Combine(Path.GetDirectoryName(report)!, dir)), "*.xml").Count() != verified.Count(r => r.Direction == dir)) throw Invalid();
        var counts = result.GetProperty("Counts");
        if (counts.GetProperty("Found").GetInt32() != verified.Count || counts.GetProperty("Validated").GetInt32() != verified.Count ||
            counts.GetProperty("Pending").GetInt32() != 0 || counts.GetProperty("UnresolvedIntervals").GetInt32() != 0) throw Invalid();
        // Rows are grouped by the first day of their month, the same key the month loop uses.
        var byMonth = verified.GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1)).ToDictionary(g => g.Key, g => g.ToArray());
        var outputs = new List<OrganizedOutputResult>();
        bool stopped = false;
        // Walks every month from the one containing From through To. A month with no XML still
        // publishes an empty batch with its coverage.
        for (var month = new DateTime(context.From.Year, context.From.Month, 1); month <= context.To; month = month.AddMonths(1))
        {
            // Cancellation between months ends the loop and returns Stopped instead of throwing.
            if (token.IsCancellationRequested) { stopped = true; break; }
            var originals = byMonth.GetValueOrDefault(month) ?? [];
            var batch = new DocumentaryBatchLoader().LoadCaptured((accept, _) =>
            {
                foreach (var original in originals)
                {
                    token.ThrowIfCancellationRequested();
                    // Capture runs again here, so the bytes loaded are rechecked against the
                    // recorded hash and metadata.
                    accept($"{original.Direction}/{Path.GetFileName(original.Path)}", Capture(original, context));
                }
                return new XmlBatchResult(originals.Length, originals.Length, false);
            }, importerIdentity: true);
            // Any conflict or rejected entry in the loaded batch rejects the whole report.
            if (batch.Conflicts.Count != 0 || batch.Result.RejectedEntries != 0) throw Invalid();
            // Months are clipped to the range. For From 2024-01-15 and To 2024-03-10, January
            // covers 15–31, February 1–29 and March 1–10.
            var start = month < context.From ? context.From : month;
            var end = month.AddMonths(1).AddDays(-1) > context.To ? context.To : month.AddMonths(1).AddDays(-1);
            // Adds one coverage row per direction with that month's count of verified XML.
            batch = batch.WithCoverage(new GeneralDownloadCoverage(context.Rfc,
                directions.Select(dir => new GeneralDownloadCoverageRow("CIEC inventario", dir, "XML", start, end, null, "Inventario conciliado; cobertura SAT no confirmada",
                    $"XML verificados del mes: {originals.Count(o => o.Direction == dir)}. Consulta por día y subdivisión a segundos ante saturación. No confirma universo completo, vigencia, cancelación ni impuestos definitivos.")).ToArray(), []));
            var published = OrganizedOutputService.Publish(batch, new OutputScope(context.Rfc, start, end, context.Destination, pdf), token, protectedFolder);
            outputs.Add(published);
            // A cancelled or failed publication stops later months, but earlier outputs stay in
            // the result.
            if (published.WasCancelled || published.Error is not null) { stopped = true; break; }
        }
        return new(outputs) { Stopped = stopped };
    }
}
