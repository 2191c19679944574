/*
 * Gathers CFDI XML entries into an in-memory batch before any taxpayer profile exists, then moves
 * that batch into a Dossier. DocumentaryBatchLoader.LoadCaptured receives each entry's bytes
 * through a visitor callback. It hashes and parses them, drops exact duplicates and enforces count
 * and size budgets. It keeps differing content under one UUID as separate variants plus conflict
 * records. DocumentaryBatch freezes those lists, counts distinct UUIDs and can validate and attach
 * download coverage, and ForExcel and PrepareDossier pick the first variant per UUID, re-parse its
 * retained bytes and add findings.
 */
using System;
using System.Linq;

namespace ControlCfdiFiscal.Core
{
    /// <summary>Un mismo UUID puede traer contenidos distintos; ambos se conservan con su procedencia.</summary>
    public sealed record DocumentaryConflict(
        string Uuid,
        string Sha256,
        string Source,
        bool OriginalRetained);
    public sealed class DocumentaryVariant
    {
        /// <summary>
        /// The class keeps its own copy of the entry's bytes, so later changes to the caller's
        /// array cannot alter the stored content or its hash.
        /// </summary>
        private readonly byte[] xml;
        public string Uuid { get; }
        public string Sha256 { get; }
        public string Source { get; }
        internal DocumentaryVariant(string source, byte[] bytes, CfdiDocument parsed)
        {
            xml = [.. bytes];
            Source = source;
            Uuid = parsed.Uuid;
            // Uppercase hex from Convert.ToHexString over the copied bytes, the same form the
            // loader computes and compares.
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(xml));
        }
        /// <summary>
        /// Returns a fresh array on each call, so callers may modify it; ReadDocument re-parses on
        /// every call instead of caching a parsed document.
        /// </summary>
        public byte[] CopyXml() => [.. xml];
        public CfdiDocument ReadDocument() => new CfdiReader().Read(xml);
    }

    /// <summary>Resultado pre-perfil del lote documental; no controla el expediente anual.</summary>
    public sealed class DocumentaryBatch
    {
        public System.Collections.Generic.IReadOnlyList<DocumentaryVariant> Variants { get; }
        public System.Collections.Generic.IReadOnlyList<ImportOutcome> Outcomes { get; }
        public GeneralConversionResult Result { get; }
        public System.Collections.Generic.IReadOnlyList<DocumentaryConflict> Conflicts { get; }
        internal bool ImporterIdentity { get; }
        internal GeneralDownloadCoverage? DownloadCoverage { get; }
        internal DocumentaryBatch(System.Collections.Generic.List<DocumentaryVariant> variants,
            System.Collections.Generic.List<ImportOutcome> outcomes, XmlBatchResult source, int rejected,
            System.Collections.Generic.IEnumerable<DocumentaryConflict>? conflicts = null,
            GeneralDownloadCoverage? coverage = null, bool importerIdentity = false)
        {
            ImporterIdentity = importerIdentity;
            Variants = System.Array.AsReadOnly([.. variants]);
            Outcomes = System.Array.AsReadOnly([.. outcomes]);
            // With no list passed, every variant after the first of a UUID (ignoring case) becomes
            // a conflict marked as retained, so three variants of one UUID yield two conflicts; a
            // passed list, even an empty one, is used as is.
            Conflicts = System.Array.AsReadOnly((conflicts ?? variants.GroupBy(v => v.Uuid, System.StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g.Skip(1).Select(v => new DocumentaryConflict(v.Uuid, v.Sha256, v.Source, true)))).ToArray());
            if (coverage is not null)
            {
                SatDownloadQuery.ValidateRfc(coverage.Rfc);
                // Coverage must carry no metadata observations and at most 5000 rows. Each row
                // must have From not after Through, non-blank Query and State, a Detail, and one
                // of the listed Direction and Content values. Any breach throws before anything is
                // stored.
                if (coverage.Rows is null || coverage.Metadata is null || coverage.Rows.Count > 5000 || coverage.Metadata.Count != 0
                    || System.Linq.Enumerable.Any(coverage.Rows, r => r is null || r.From > r.Through || string.IsNullOrWhiteSpace(r.Query)
                        || string.IsNullOrWhiteSpace(r.State) || r.Detail is null
                        || r.Direction is not ("Emitidos" or "Recibidos") || r.Content is not ("XML" or "Metadata")))
                    throw new System.ArgumentException("Cobertura de descarga inválida o fuera del alcance XML.");
                // Stores a copied read-only row list and an empty metadata array.
                DownloadCoverage = new GeneralDownloadCoverage(coverage.Rfc,
                    System.Array.AsReadOnly([.. coverage.Rows]), System.Array.Empty<SatMetadataObservation>());
            }
            // The document count is distinct UUIDs ignoring case, so conflicting or equivalent
            // variants of one UUID count once.
            Result = new GeneralConversionResult(source.SourceFiles, source.EntriesReviewed,
                variants.Select(x => x.Uuid).Distinct(System.StringComparer.OrdinalIgnoreCase).Count(), rejected, source.WasCancelled);
        }
        /// <summary>
        /// Rebuilds the batch with the current Conflicts and rejected count, so conflicts are not
        /// re-derived while the coverage checks run on the new coverage.
        /// </summary>
        internal DocumentaryBatch WithCoverage(GeneralDownloadCoverage coverage) =>
            new([.. Variants], [.. Outcomes], new XmlBatchResult(Result.SourceFiles, Result.EntriesReviewed, Result.WasCancelled), Result.RejectedEntries, Conflicts, coverage, ImporterIdentity);
        /// <summary>
        /// Outside importer-identity mode, two variants sharing a UUID are enough. In that mode
        /// equivalent serializations are stored without a conflict entry, so only recorded
        /// conflicts mark the UUID.
        /// </summary>
        public bool IsConflicted(string uuid) => Conflicts.Any(x => x.Uuid.Equals(uuid, System.StringComparison.OrdinalIgnoreCase))
            || (!ImporterIdentity && Variants.Count(x => x.Uuid.Equals(uuid, System.StringComparison.OrdinalIgnoreCase)) > 1);

        internal Dossier ForExcel()
        {
            // Uses a fixed profile rather than a caller's, and unlike PrepareDossier keeps CFDI
            // 3.3 documents; one document per UUID is built from its first variant.
            var dossier = new Dossier { Profile = new("AAAA900101AAA", TaxpayerKind.PersonaFisica, 2026, 1) };
            foreach (var group in Variants.GroupBy(x => x.Uuid, System.StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First(); var document = first.ReadDocument(); var findings = document.Findings.ToList();
                if (IsConflicted(first.Uuid)) findings.Add(new("UUID_CONFLICTO", "Conflicto de contenido; consultar procedencias y límites del lote.", true));
                dossier.Documents.Add(new ImportedDocument { Document = document, OriginalXml = first.CopyXml(), Sha256 = first.Sha256, FileName = first.Source, Findings = findings });
            }
            dossier.Outcomes.AddRange(Outcomes);
            return dossier;
        }

        public Dossier PrepareDossier(TaxpayerProfile profile, string actor)
        {
            System.ArgumentNullException.ThrowIfNull(profile);
            var error = profile.Validate();
            if (error is not null) throw new System.ArgumentException(error);
            // A cancelled batch may be incomplete, so it is refused instead of being moved into
            // the dossier.
            if (Result.WasCancelled) throw new System.InvalidOperationException("Lote cancelado; no se puede trasladar al expediente.");
            var dossier = new Dossier { Profile = profile };
            var skipped = new System.Collections.Generic.List<ImportOutcome>();
            foreach (var group in Variants.GroupBy(v => v.Uuid, System.StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First(); var document = first.ReadDocument(); var findings = document.Findings.ToList();
                if (Cfdi33View.IsVersion33(document))
                {
                    // A 3.3 document is left out of the dossier but reported through an extra
                    // outcome that carries the variant's source and hash.
                    skipped.Add(new(first.Source, "No importado", "CFDI 3.3: el Importador lo incluye en el Excel y el PDF; la precarga y las calculadoras trabajan sólo con CFDI 4.0 (tablas 2025 y 2026), por eso no se agregó.", first.Sha256));
                    continue;
                }
                if (document.Direction(profile) == "RFC ajeno") findings.Add(new("RFC_AJENO", "El RFC del expediente no es emisor ni receptor de este CFDI.", true));
                // Out-of-period findings use a false flag, while foreign-RFC and conflict findings
                // use true.
                if (!profile.Contains(document.IssuedAt)) findings.Add(new("FUERA_PERIODO", "Emisión fuera del periodo de revisión; no determina por sí sola el periodo fiscal.", false));
                if (IsConflicted(document.Uuid)) findings.Add(new("UUID_CONFLICTO", "Contenido conflictivo observado; consultar fuentes y límites del lote.", true));
                dossier.Documents.Add(new ImportedDocument { FileName = first.Source, Sha256 = first.Sha256, OriginalXml = first.CopyXml(), Document = document, Findings = findings });
            }
            dossier.Outcomes.AddRange(Outcomes);
            // Skipped outcomes follow the loader's outcomes, so import order comes first in the
            // list.
            dossier.Outcomes.AddRange(skipped);
            // Reconciliation runs only after all documents and outcomes are in place; the transfer
            // is then logged under the profile's period.
            RepReconciliation.Refresh(dossier, actor);
            dossier.Log("Lote común", profile.Period, "Traslado documental; sin aprobación fiscal ni cobertura completa.", actor);
            return dossier;
        }
    }

    /// <summary>Loads XML bytes without prior taxpayer RFC and without marking documents authorized.</summary>
    public sealed class DocumentaryBatchLoader
    {
        /// <summary>
        /// Runs XmlBatchImporter.Visit over the paths with the loader's accept and record
        /// callbacks; cancellation and progress go straight to the importer.
        /// </summary>
        public DocumentaryBatch Load(System.Collections.Generic.IEnumerable<string> paths, System.Threading.CancellationToken cancellation = default,
            System.Action<int>? progress = null) => LoadCaptured((accept, record) => new XmlBatchImporter().Visit(paths, accept, record, cancellation, progress));
        /// <summary>
        /// The visit step is a function, so any source can feed entries. rejection lets a caller
        /// refuse a parsed document with a reason. importerIdentity switches to the larger limits
        /// and to the serialization-equivalence check.
        /// </summary>
        internal DocumentaryBatch LoadCaptured(
            System.Func<System.Action<string, byte[]>, System.Action<ImportOutcome>, XmlBatchResult> visit,
            System.Func<CfdiDocument, string?>? rejection = null, bool importerIdentity = false)
        {
            var variants = new System.Collections.Generic.List<DocumentaryVariant>();
            var outcomes = new System.Collections.Generic.List<ImportOutcome>();
            var conflicts = new System.Collections.Generic.List<DocumentaryConflict>();
            // Maps each UUID, ignoring case, to the content hashes already kept; hashes compare
            // ordinally because they are uppercase hex.
            var seen = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
            long totalBytes = 0; int rejected = 0;
            // Rejection is counted by status, so retained conflict variants recorded as Conflicto
            // UUID raise the count too, while Duplicado and Duplicado equivalente do not.
            void Record(ImportOutcome outcome) { outcomes.Add(outcome); if (outcome.Status is "No importado" or "Conflicto UUID" or "Límite") rejected++; }
            var batchResult = visit((label, bytes) =>
            {
                // Hashing before parsing lets unreadable entries still be reported with their
                // hash.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                try
                {
                    CfdiDocument document = new CfdiReader().Read(bytes);
                    var rejectionReason = rejection?.Invoke(document);
                    if (rejectionReason is not null) { Record(new(label, "No importado", rejectionReason, hash)); return; }
                    seen.TryGetValue(document.Uuid, out var hashes);
                    // The same UUID with the same hash is recorded but not stored again and uses
                    // no budget.
                    if (hashes?.Contains(hash) == true) { Record(new(label, "Duplicado", "Mismo UUID y contenido; procedencia adicional conservada.", hash)); return; }
                    // Only in importer-identity mode, and only for a UUID already kept, the bytes
                    // are compared with each stored variant of that UUID; a match counts as a
                    // permitted serialization change, not a conflict.
                    bool identityNoop = importerIdentity && hashes is not null && variants.Where(v => v.Uuid.Equals(document.Uuid, System.StringComparison.OrdinalIgnoreCase))
                        .Any(v => ImporterXmlIdentity.Equivalent(v.CopyXml(), bytes));
                    bool contentConflict = hashes is not null && !identityNoop;
                    const int maximumVariants = ImporterXmlIdentity.MaxEntries;
                    long byteLimit = importerIdentity ? ImporterXmlIdentity.MaxBytes : ImportService.MaxXmlBytes;
                    // Comparing against the remaining budget instead of adding to totalBytes keeps
                    // the sum from overflowing: with a limit of 10 and 8 used, a 3-byte entry
                    // gives 3 > 2 and is refused. Equivalent entries also count toward both
                    // limits.
                    if (variants.Count >= (importerIdentity ? maximumVariants : ImportService.MaxDocuments) || bytes.Length > byteLimit - totalBytes)
                    {
                        // A conflicting entry that does not fit is still listed as a conflict,
                        // marked as not retained.
                        if (contentConflict) conflicts.Add(new(document.Uuid, hash, label, false));
                        Record(new(label, contentConflict ? "Conflicto UUID" : "Límite", contentConflict ? "Conflicto bloqueante: bytes adicionales no retenidos por límite; conserva el archivo de origen." : importerIdentity ? "Límite: 20,000 variantes o 512 MiB de XML. Entrada no agregada." : "Límite: 2,000 variantes o 64 MB de XML. Entrada no agregada.", hash)); return;
                    }
                    if (contentConflict) conflicts.Add(new(document.Uuid, hash, label, true));
                    // The hash set is created on first sight of a UUID, before the variant is
                    // added.
                    if (hashes is null) seen[document.Uuid] = hashes = new(System.StringComparer.Ordinal);
                    hashes.Add(hash);
                    variants.Add(new DocumentaryVariant(label, bytes, document));
                    totalBytes += bytes.Length;
                    Record(new(label, identityNoop ? "Duplicado equivalente" : contentConflict ? "Conflicto UUID" : "Importado", identityNoop ? "Solo cambia serialización permitida; bytes, hash y procedencia conservados. No se agrega otro CFDI al Excel." : contentConflict ? "Contenido diferente: variantes conservadas; no publicar ni calcular sin revisión." : "CFDI agregado al lote documental; revisión fiscal no realizada.", hash));
                }
                catch (System.Exception exception) when (exception is System.Xml.XmlException or System.FormatException or System.OverflowException)
                {
                    // Only XML, format and overflow errors become a No importado outcome; any
                    // other exception leaves the visit.
                    Record(new(label, "No importado", "XML ilegible, inseguro o fuera del alcance CFDI 4.0 y 3.3.", hash));
                }
            }, Record);
            // Passing the collected list stops the constructor from deriving conflicts from
            // variants, which would also flag identity-equivalent variants.
            return new DocumentaryBatch(variants, outcomes, batchResult, rejected, conflicts, importerIdentity: importerIdentity);
        }
    }

    /// <summary>
    /// Holds counts and a documented amount per direction and currency; nothing in this file builds
    /// or reads it.
    /// </summary>
    public sealed record DocumentaryCashFlowBucket(
        string Direction,
        string Currency,
        int LinkedMovements,
        decimal DocumentedAmount,
        int PendingSatReview);
}
