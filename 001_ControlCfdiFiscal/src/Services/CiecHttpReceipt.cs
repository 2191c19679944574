/*
 * Turns a CIEC HTTP download report and its per-direction XML folders into a documentary batch,
 * and refuses the whole receipt on any discrepancy. Read checks where the report sits and what it
 * is named, then matches its RFC, dates and counts against the context. It then rehashes and
 * parses each listed XML and passes the captured bytes to the batch loader with a coverage record
 * attached. Publish feeds Read's batch into the organized output service, and a record summarizes
 * per-month publication outcomes.
 */
using ControlCfdiFiscal.Core;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace ControlCfdiFiscal.Services
{
    internal static class CiecHttpReceipt
    {
        // Reads only the compact report; XMLs are rehashed and validated before loading.
        // Any omission, mismatch or limit is a refusal.
        internal static DocumentaryBatch Read(string report, CiecContext context, CancellationToken token)
        {
            context = context.Checked(); report = SubmissionStoragePath.Check(report);
            var folder = Path.GetDirectoryName(report)!; var leaf = Path.GetFileName(folder);
            // The parent folder must be named with the 10-character prefix followed by a GUID in
            // 32-hex "N" form, which is why the slice starts at 10. It must also resolve to the
            // context's destination, and the report must be between 2 bytes and 2 MiB.
            if (Path.GetFileName(report) != "Resultado-HTTP-CIEC.json" || !string.Equals(CiecWorkspace.DestinationOf(folder), context.Destination, StringComparison.OrdinalIgnoreCase) || !leaf.StartsWith("CIEC-HTTP-", StringComparison.Ordinal) || !Guid.TryParseExact(leaf[10..], "N", out _) || new FileInfo(report).Length is < 2 or > 2 * 1024 * 1024) throw Invalid();
            token.ThrowIfCancellationRequested();
            // Depth is capped at 16. GetProperty throws KeyNotFoundException for a missing
            // property, so absent fields also abort the read.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(report), new JsonDocumentOptions { MaxDepth = 16 });
            var root = doc.RootElement;
            // A span of at most 30 days between From and To means up to 31 calendar days
            // inclusive, which matches the limit quoted in the coverage text.
            if (!root.GetProperty("Completed").GetBoolean() || root.GetProperty("Status").GetString() != "finished" || !string.Equals(root.GetProperty("RFC").GetString(), context.Rfc, StringComparison.OrdinalIgnoreCase) || root.GetProperty("From").GetString() != context.From.ToString("yyyy-MM-dd") || root.GetProperty("To").GetString() != context.To.ToString("yyyy-MM-dd") || (context.To - context.From).TotalDays > 30 || root.GetProperty("LimitPerDirection").GetInt32() != 50) throw Invalid();
            var labels = context.Both ? new[] { "Emitidos", "Recibidos" } : new[] { context.DirectionLabel }; var dirs = root.GetProperty("Directions");
            // Sorting both sides makes the comparison order-insensitive, so a report with an extra
            // or missing direction is refused.
            if (dirs.ValueKind != JsonValueKind.Object || !dirs.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(labels.Order())) throw Invalid();
            // The total accumulates across both directions, so the 64 MiB cap applies to the whole
            // receipt.
            var originals = new List<(string Path, byte[] Bytes)>(); var coverage = new List<GeneralDownloadCoverageRow>(); long total = 0;
            foreach (var label in labels)
            {
                token.ThrowIfCancellationRequested(); var direction = dirs.GetProperty(label);
                int found = direction.GetProperty("Found").GetInt32(), selected = direction.GetProperty("Selected").GetInt32();
                if (found < 0 || found != selected || selected > 50 || direction.GetProperty("SubsetOnly").GetBoolean() || direction.GetProperty("MaximumReached").GetBoolean() || !direction.GetProperty("SelectedDownloadsComplete").GetBoolean() || direction.GetProperty("Errors").GetArrayLength() != 0) throw Invalid();
                // Uuid normalizes to uppercase hyphenated form, so entries differing only in case
                // collapse into one set member.
                var expected = direction.GetProperty("ExpectedUUIDs").EnumerateArray().Select(v => Uuid(v.GetString())).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Comparing the set size against the raw array length detects duplicate UUIDs in
                // ExpectedUUIDs.
                if (expected.Count != selected || direction.GetProperty("ExpectedUUIDs").GetArrayLength() != selected || direction.GetProperty("Validated").GetArrayLength() != selected) throw Invalid();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var folderPath = SubmissionStoragePath.Check(Path.Combine(folder, label));
                foreach (var item in direction.GetProperty("Validated").EnumerateArray())
                {
                    token.ThrowIfCancellationRequested(); var id = Uuid(item.GetProperty("UUID").GetString()); var name = item.GetProperty("File").GetString()!;
                    // Because id is uppercased, the file name must spell the UUID in uppercase to
                    // equal id + ".xml".
                    if (!expected.Contains(id) || !seen.Add(id) || name != id + ".xml") throw Invalid();
                    var xmlPath = SubmissionStoragePath.Check(Path.Combine(folderPath, name)); long bytes = new FileInfo(xmlPath).Length;
                    // The size is checked on disk before reading, so oversized files are never
                    // loaded into memory.
                    if (bytes is < 1 or > CfdiReader.MaxFileBytes || bytes != item.GetProperty("Bytes").GetInt64()) throw Invalid();
                    byte[] content = File.ReadAllBytes(xmlPath); total += content.Length;
                    // The length is compared again after reading in case the file changed since it
                    // was measured. The hex digest comparison ignores case.
                    if (content.Length != bytes || total > 64 * 1024 * 1024 || !Convert.ToHexString(SHA256.HashData(content)).Equals(item.GetProperty("SHA256").GetString(), StringComparison.OrdinalIgnoreCase)) throw Invalid();
                    var cfdi = new CfdiReader().Read(content);
                    // For Emitidos the issuer must be the context RFC, and for Recibidos the
                    // receiver must be. The reported Fecha must equal the CFDI's issue date
                    // formatted invariantly.
                    if (!string.Equals(cfdi.Uuid, id, StringComparison.OrdinalIgnoreCase) || !context.Accepts(cfdi) || !(label == "Emitidos" ? cfdi.IssuerRfc : cfdi.ReceiverRfc).Equals(context.Rfc, StringComparison.OrdinalIgnoreCase) || item.GetProperty("Fecha").GetString() != cfdi.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) throw Invalid();
                    originals.Add((label + "/" + name, content));
                }
                // The folder must hold exactly the selected number of .xml files, so unlisted
                // extra XMLs also cause a refusal.
                if (!seen.SetEquals(expected) || !Directory.Exists(folderPath) || Directory.EnumerateFiles(folderPath, "*.xml").Count() != selected) throw Invalid();
                coverage.Add(new GeneralDownloadCoverageRow("CIEC HTTP - " + label, label, "XML", context.From, context.To, null, "Consulta conciliada; cobertura SAT no confirmada",
                    $"Encontrados {found}; seleccionados {selected}; XML verificados {seen.Count}. Límite explícito: 31 días y 50 por sentido. " + "Se conciliaron únicamente los documentos devueltos por esta consulta. No confirma universo completo, vigencia, cancelación ni impuesto definitivo."));
            }
            // The loader receives the bytes already hashed and parsed, not a fresh read from disk,
            // so what was verified is what gets loaded.
            var loaded = new DocumentaryBatchLoader().LoadCaptured((accept, _) => { foreach (var (path, bytes) in originals) { token.ThrowIfCancellationRequested(); accept(path, bytes); } return new XmlBatchResult(originals.Count, originals.Count, false); }, null, false);
            if (loaded.Result.RejectedEntries != 0 || loaded.Conflicts.Count != 0) throw Invalid();
            return loaded.WithCoverage(new GeneralDownloadCoverage(context.Rfc, coverage, Array.Empty<SatMetadataObservation>()));
        }
        /// <summary>
        /// Only the hyphenated "D" format is accepted, and the result is always uppercase.
        /// </summary>
        private static string Uuid(string? value) { if (!Guid.TryParseExact(value, "D", out var g)) throw Invalid(); return g.ToString("D").ToUpperInvariant(); }
        private static InvalidDataException Invalid() { return new("Recepción incompleta, limitada o alterada. Se conservan los XML; no se genera una entrega automática. Revisa el reporte de recepción y reduce el periodo si se alcanzó el límite."); }
        /// <summary>
        /// Read runs first, so a refused receipt throws before anything is published.
        /// </summary>
        internal static OrganizedOutputResult Publish(string report, CiecContext context, bool pdf, CancellationToken token, string? protectedFolder = null)
            => OrganizedOutputService.Publish(Read(report, context, token), new OutputScope(context.Rfc, context.From, context.To, context.Destination, pdf), token, protectedFolder);
    }

    // One outcome per month package.
    internal sealed record CiecInventoryPublication(IReadOnlyList<OrganizedOutputResult> Months)
    {
        public bool Stopped { get; init; }
        /// <summary>
        /// An empty month list counts as needing review.
        /// </summary>
        internal bool NeedsReview => Stopped || Months.Count == 0 ||
            Months.Any(m => m.NeedsReview || m.WasCancelled);
        /// <summary>
        /// Existing XML per month is AvailableXml minus NewXml. For example, 10 available with 4
        /// new contributes 6.
        /// </summary>
        internal string Summary => $"{Months.Sum(m => m.SelectedDocuments)} CFDI; {Months.Count} meses; " +
            $"XML nuevos {Months.Sum(m => m.NewXml)}; ya existentes {Months.Sum(m => m.AvailableXml - m.NewXml)}. " +
            "Inventario conciliado; cobertura SAT, vigencia y cancelación sin confirmar. " +
            "Cada Excel corresponde al lote de ese mes de esta operación. " +
            (NeedsReview ? "Entrega con avisos pendientes de revisión. " : "") + string.Join("\n", Months.Select(m => m.Summary));
    }
}
