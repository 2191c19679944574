/*
 * Turns organized output results into one preload choice per RFC and issue month, then reopens a
 * chosen month, with earlier months of the same year, as a dossier. Options loads each delivery's
 * protected batch, checks that its accepted XML belong to the classification RFC and to a single
 * issue month, and merges parts by RFC and month, letting a later output replace an earlier one
 * with the same key. Read re-reads every referenced file from disk, verifies it, and enforces byte
 * and UUID limits before feeding the bytes to the batch loader. Evidence, origins and pending
 * flags are then written into the dossier, and Describe renders those audit entries.
 */
using System.Threading;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

internal sealed record PreloadTransferItem
{
    /// <summary>
    /// Evidence and Origins start empty and HasPendingSources starts false, so Options sets them in
    /// an initializer.
    /// </summary>
    public PreloadTransferItem(string Name, string Rfc, int Year, int Month,
        IReadOnlyList<PublishedXml> Files, string Notice) { this.Name = Name; this.Rfc = Rfc; this.Year = Year; this.Month = Month; this.Files = Files; this.Notice = Notice; Evidence = []; Origins = []; }
    public string Name { get; init; }
    public string Rfc { get; init; }
    public int Year { get; init; }
    public int Month { get; init; }
    public IReadOnlyList<PublishedXml> Files { get; init; }
    public string Notice { get; init; }
    internal IReadOnlyList<Core.ImportOutcome> Evidence { get; init; }
    internal IReadOnlyList<string> Origins { get; init; }
    internal bool HasPendingSources { get; init; }
    /// <summary>
    /// Month is zero-padded, so month 3 renders as "03" after the year and a dash.
    /// </summary>
    internal string Period => $"{Year}-{Month:00}";
    public override string ToString() => $"{Name} · {Rfc} · {Period} · {Files.Count} XML";

    /// <summary>
    /// Only the six constructor values are deconstructed, so Evidence, Origins and
    /// HasPendingSources are not exposed this way.
    /// </summary>
    public void Deconstruct(out string Name, out string Rfc, out int Year, out int Month,
        out IReadOnlyList<PublishedXml> Files, out string Notice)
    { Name = this.Name; Rfc = this.Rfc; Year = this.Year; Month = this.Month; Files = this.Files; Notice = this.Notice; }
}

internal static class PreloadTransfer
{
    /// <summary>
    /// Optional hook that Read invokes with its token before the first cancellation check; nothing
    /// runs when it is null.
    /// </summary>
    internal static Action<CancellationToken>? BeforeReadForVerification;

    internal static IReadOnlyList<PreloadTransferItem> Options(
        IEnumerable<OrganizedOutputResult> outputs)
    {
        // Keyed by RFC, year and month across all outputs, so a later output overwrites an earlier
        // entry for the same period.
        var byPeriod = new Dictionary<(string Rfc, int Year, int Month), PreloadTransferItem>();
        foreach (var output in outputs)
        {
            var parts = new List<PreloadTransferItem>();
            foreach (var delivery in output.Deliveries)
            {
                // Deliveries with no accepted XML or no classification RFC add no choice.
                if (delivery.AcceptedXml.Count == 0 || delivery.ClassificationRfc is not { } rfc)
                    continue;
                var batch = DocumentaryBatchStore.Load(delivery.ProtectedBatch);
                var ids = delivery.AcceptedXml.Select(x => x.Uuid)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var documents = batch.Variants.Where(v => ids.Contains(v.Uuid))
                        .Select(v => v.ReadDocument()).ToArray();
                // The count check catches accepted UUIDs with no stored variant and UUIDs with
                // several variants, since ids is deduplicated case-insensitively; every document
                // must also name the RFC as issuer or receiver.
                if (documents.Length != ids.Count || documents.Any(d =>
                        d.IssuerRfc != rfc && d.ReceiverRfc != rfc))
                    throw new InvalidDataException(
                        $"Los XML guardados no corresponden al RFC {rfc}. Conserva la carpeta y revisa los archivos.");
                // All documents must share one issue year and month, or the whole Options call
                // throws.
                var months = documents.Select(d => (d.IssuedAt.Year, d.IssuedAt.Month)).Distinct().ToArray();
                if (months.Length != 1)
                    throw new InvalidDataException(
                        $"La selección de {rfc} contiene varios meses de emisión. Abre cada carpeta mensual por separado.");
                // Takes the party name on the RFC's side from the first document where it is not
                // blank, and falls back to the RFC itself.
                var name = documents.Select(d => d.IssuerRfc == rfc ? d.IssuerName : d.ReceiverName)
                        .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? rfc;
                // Math.Max clamps the unpublished count at zero; for example, 10 selected and 7
                // available gives 3, while 5 selected and 7 available gives 0.
                var notice = $"{output.RejectedEntries} entradas rechazadas o conflictivas; {Math.Max(0, output.SelectedDocuments - output.AvailableXml)} XML seleccionados sin publicar en este conjunto." +
                    (delivery.Error is null ? "" : " " + delivery.Error) +
                    " El mes corresponde a emisión, no necesariamente a cobro o pago. No acredita cobertura completa ni antecedentes acumulados.";
                parts.Add(new PreloadTransferItem(name, rfc, months[0].Year, months[0].Month,
                    delivery.AcceptedXml.ToArray(), notice)
                {
                    Evidence = batch.Outcomes.ToArray(),
                    Origins = new[] { delivery.ReceiptPath, delivery.ProtectedBatch, output.SourceBatch, output.RecoveryPath }
                        .OfType<string>().Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    HasPendingSources = output.RejectedEntries > 0 ||
                        output.SelectedDocuments > output.AvailableXml || output.Interrupted ||
                        output.Error is not null || delivery.Error is not null || delivery.WasCancelled
                });
            }
            foreach (var group in parts.GroupBy(i => (i.Rfc, i.Year, i.Month)))
            {
                var first = group.First();
                // Files are deduplicated on UUID plus hash, keeping the first. Two files with the
                // same UUID but different hashes both stay here and make Read throw later.
                var files = group.SelectMany(i => i.Files).GroupBy(f => f.Uuid + ":" + f.Hash,
                        StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
                // Merges every part of one output for this RFC and month into the first part's
                // name, year and month.
                byPeriod[group.Key] = first with
                {
                    Files = files,
                    Evidence = group.SelectMany(i => i.Evidence).ToArray(),
                    Origins = group.SelectMany(i => i.Origins).Distinct().ToArray(),
                    HasPendingSources = group.Any(i => i.HasPendingSources),
                    Notice = string.Join(" ", group.Select(i => i.Notice).Distinct()) +
                        " Se muestra la última selección publicada de este RFC y mes; las carpetas anteriores se conservan."
                };
            }
        }
        // Sorted by name, then RFC, then period text.
        return byPeriod.Values.OrderBy(i => i.Name).ThenBy(i => i.Rfc).ThenBy(i => i.Period).ToArray();
    }

    /// <summary>
    /// Opens the selected period together with the given sources. It throws before building
    /// anything if a file is missing, altered, oversized or inconsistent.
    /// </summary>
    internal static Core.PreloadProfiles.PreloadFolderData Read(PreloadTransferItem selected,
        Core.PreloadProfiles.PreloadProfile profile,
        IEnumerable<PreloadTransferItem> sources,
        CancellationToken token = default)
    {
        BeforeReadForVerification?.Invoke(token);
        token.ThrowIfCancellationRequested();
        var context = new Core.PreloadProfiles.PreloadContext(
            new Core.TaxpayerProfile(selected.Rfc,
                Core.PreloadProfiles.PreloadContext.Kind(profile), selected.Year, selected.Month), profile);
        context.Validate();
        var items = sources.ToArray();
        // Sources must be non-empty and contain the selected item, and each must share its RFC and
        // year with no month later than the selected one.
        if (items.Length == 0 || !items.Contains(selected) ||
            items.Any(x => x.Rfc != selected.Rfc || x.Year != selected.Year || x.Month > selected.Month))
            throw new ArgumentException(
                $"Elige solo el periodo y antecedentes del mismo RFC y ejercicio: {selected.Rfc} · {selected.Period}.");
        // Files from every source are checked in order, so earlier months and the selected month
        // are loaded together.
        var files = items.SelectMany(c => c.Files).ToArray();
        var captured = new List<(string Name, byte[] Data)>();
        var selectedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            if (file.Path is null || !File.Exists(file.Path))
                throw new FileNotFoundException(
                    $"Falta el XML {file.Uuid} de {selected.Rfc}. Restaura el archivo en {file.Path} o usa Elegir carpeta XML en Precarga. No se cambió la precarga anterior.",
                    file.Path);
            var info = new FileInfo(file.Path);
            if (info.Length > Core.CfdiReader.MaxFileBytes)
                throw new ArgumentException($"El XML {info.Name} supera10MiB. No se cambió la precarga anterior.");
            // Symbolic links and other reparse points are refused rather than followed.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"El XML es un enlace: {file.Path}. Selecciona el archivo local original.");
            var content = File.ReadAllBytes(file.Path);
            var hash = Convert.ToHexString(SHA256.HashData(content));
            // The bytes on disk must hash to the SHA-256 recorded at publication, compared as hex
            // ignoring case.
            if (!hash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                throw new IOException(
                    $"Cambió el XML {Path.GetFileName(file.Path)} (UUID {file.Uuid}). Revisa su contenido y vuelve a importarlo antes de abrirlo en Precarga.");
            var document = new Core.CfdiReader().Read(content);
            // Because && binds tighter than ||, this throws when the UUID differs or when neither
            // the issuer nor the receiver is the selected RFC.
            if (!document.Uuid.Equals(file.Uuid, StringComparison.OrdinalIgnoreCase) ||
                document.IssuerRfc != selected.Rfc && document.ReceiverRfc != selected.Rfc)
                throw new InvalidDataException(
                    $"El XML {Path.GetFileName(file.Path)} no corresponde a {selected.Rfc} o al UUID seleccionado.");
            // A repeated UUID with the same hash is skipped and does not count toward the byte or
            // UUID limits.
            if (selectedHashes.TryGetValue(file.Uuid, out var existing))
            {
                if (existing != hash)
                    throw new InvalidDataException(
                        $"Dos archivos del UUID {file.Uuid} tienen contenido distinto. Revisa ambas fuentes; no se sumaron.");
                continue;
            }
            // The limit is compared against the remaining allowance, which avoids adding to bytes
            // first. For example, with 60 MiB already taken, a 5 MiB file exceeds the remaining 4
            // MiB and throws.
            if (content.Length > 64L * 1024 * 1024 - bytes)
                throw new ArgumentException(
                    "Los XML seleccionados superan64MiB. Elige menos meses; no se cargó una selección recortada.");
            // Checked before adding, so at most 2000 distinct UUIDs are accepted.
            if (selectedHashes.Count >= 2000)
                throw new ArgumentException(
                    "La selección supera2,000UUID. Elige menos meses; no se cargó una selección recortada.");
            selectedHashes.Add(file.Uuid, hash);
            bytes += content.Length;
            captured.Add((Path.GetFileName(file.Path)!, content));
        }
        token.ThrowIfCancellationRequested();
        // The loader callback replays the captured bytes in order, checking cancellation between
        // files, and reports every captured file as read.
        var loaded = new Core.DocumentaryBatchLoader().LoadCaptured(
                (accept, record) =>
                {
                    foreach (var item in captured)
                    {
                        token.ThrowIfCancellationRequested();
                        accept(item.Name, item.Data);
                    }
                    return new Core.XmlBatchResult(captured.Count, captured.Count, false);
                });
        // Any rejection or conflict, or a variant count that differs from the distinct UUIDs,
        // aborts with no partial result.
        if (loaded.Result.RejectedEntries > 0 || loaded.Conflicts.Count > 0 ||
            loaded.Variants.Count != selectedHashes.Count)
            throw new InvalidDataException(
                $"No se pudieron leer todos los XML seleccionados de {selected.Rfc}. Revisa los archivos; la precarga anterior se conserva.");
        var dossier = loaded.PrepareDossier(context.Taxpayer, "Abrir en precarga");
        foreach (var item in items)
        {
            // Partition and equivalent-duplicate evidence goes to the audit log as provenance; all
            // other evidence is kept as outcomes.
            foreach (var outcome in item.Evidence)
                if (outcome.Status is "Partición" or "Duplicado equivalente")
                    dossier.Log("Procedencia de publicación", outcome.FileName,
                            outcome.Status + "; " + outcome.Detail + "; SHA256: " + outcome.Hash,
                            "Abrir en precarga");
                else
                    dossier.Outcomes.Add(outcome);
            foreach (var origin in item.Origins)
                dossier.Log("Selección publicada", origin,
                    $"{item.Rfc} · {item.Period}; solo UUID publicados de esa selección. {item.Notice}", "Abrir en precarga");
            // Each source with pending sources adds a visible outcome that carries its notice.
            if (item.HasPendingSources)
                dossier.Outcomes.Add(new Core.ImportOutcome(item.Name + " · " + item.Rfc + " · " + item.Period,
                    "Fuentes pendientes", item.Notice, ""));
        }
        // No retention records are produced on this path.
        return new Core.PreloadProfiles.PreloadFolderData(
            dossier, Array.Empty<Core.PreloadProfiles.PreloadRetention>());
    }

    /// <summary>
    /// Returns an empty string for a null dossier. Otherwise it returns two newlines followed by
    /// the provenance and selection audit lines, which is just the newlines when no such entries
    /// exist.
    /// </summary>
    internal static string Describe(Core.Dossier? dossier)
        => dossier is null ? "" : "\n\n" + string.Join("\n", dossier.Audit.Where(a =>
                a.Action is "Selección publicada" or "Procedencia de publicación")
            .Select(a => a.Action + " | " + a.Reference + " | " + a.Detail));
}
