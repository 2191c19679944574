/*
 * Stores SAT download jobs under an id that is the SHA-256 of their query criteria. Jobs are kept
 * either as DPAPI-protected "<id>.cgj" files under Root or, when an execution memory is active for
 * that root, in that memory. SaveOrOpen picks a layout version and writes a job once; later calls
 * with the same queries return the stored job. Per-job recovery queries live in
 * RecoveryQueries/<id> as "<hash>.cgr" files and must stay inside the primary job's coverage. Open
 * merges primary queries, fragment replacements and recovery queries, and file reads turn format,
 * crypto and JSON failures into InvalidDataException.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class GeneralSatJobStore
{
    /// <summary>
    /// Cap of 256 KiB on both the plaintext JSON and the file. Protected bytes may take at most
    /// Limit - 4, so the 4-byte header plus payload never exceeds the size that OpenBase accepts.
    /// </summary>
    private const int Limit = 262_144;
    internal string Root { get; }
    /// <summary>
    /// Found by root in the constructor. When non-null, jobs and recovery lists are read and
    /// written through it and no job files are touched.
    /// </summary>
    internal SatExecutionMemory? Active { get; }
    internal string SharedRoot => Active?.SharedRoot ?? Root;
    internal static GeneralSatJobStore BeginExecution(string root) => SatExecutionMemory.Begin(root);
    /// <summary>
    /// Requires an active memory. It rebuilds the job with the same fields and stores it under the
    /// path for its id, so later OpenBase calls on this store return it.
    /// </summary>
    internal GeneralSatSavedJob CopyPrimary(GeneralSatSavedJob source)
    {
        if (Active is null) throw new InvalidOperationException();
        var copy = new GeneralSatSavedJob(source.Id, source.RequestedFrom, source.RequestedThrough, source.CapturedUtc, source.CalendarZone, source.Queries, source.StoredVersion);
        Active.Put(PathFor(copy.Id), copy, false);
        return copy;
    }
    /// <summary>
    /// Passed to DPAPI as entropy. Jobs and recovery queries use different values, so a blob of one
    /// kind cannot be unprotected as the other.
    /// </summary>
    private static readonly byte[] Purpose = System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal.GeneralSatJob.v1");
    private static readonly byte[] RecoveryPurpose = System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal.RecoveryQuery.v1");

    internal GeneralSatJobStore(string root)
    {
        // The root is checked before and again after the directory is created, so the path is
        // validated once it exists on disk.
        Root = SubmissionStoragePath.Check(root); Active = SatExecutionMemory.Find(Root);
        Directory.CreateDirectory(Root); SubmissionStoragePath.Check(Root);
    }
    /// <summary>
    /// Version 6 uses its own prefix, so the same queries saved as version 6 get a different id
    /// than under the other versions. The other versions share one prefix, so their ids depend only
    /// on the criteria hashes and their order.
    /// </summary>
    private static string Identity(IEnumerable<SatDownloadQuery> queries, int version = 0) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((version == 6 ? "GeneralSatSingleXml-v1\n" : "GeneralSatJob-v1\n") + string.Join("\n", queries.Select(q => q.CriteriaHash)))));
    internal string PathFor(string id)
    {
        // Accepts only 64 uppercase hex characters, the shape Convert.ToHexString gives a SHA-256
        // hash, so the combined path is always a .cgj file directly under Root.
        if (id is null || id.Length != 64 || id.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
            throw new ArgumentException("Identificador de trabajo local no válido.");
        return SubmissionStoragePath.Check(Path.Combine(Root, id + ".cgj"));
    }
    internal GeneralSatSavedJob SaveOrOpen(SatGeneralDownloadPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Layout choice: 6 for individual-XML plans covering both directions, 5 when all queries
        // are CFDI in one direction, 2 when all are CFDI otherwise, 4 when there are exactly two
        // queries per interval, else 3. Version 1 is never assigned here and is only accepted when
        // reading. Example: 3 intervals with 6 mixed queries give 4, while 12 mixed queries give
        // 3.
        int version = plan.IndividualXmlOnly && plan.Queries.Select(q => q.Direction).Distinct().Count() == 2 ? 6
            : plan.Queries.All(q => q.Content == SatDownloadContent.Cfdi) && plan.Queries.All(q => q.Direction == plan.Queries[0].Direction) ? 5
            : plan.Queries.All(q => q.Content == SatDownloadContent.Cfdi) ? 2
            : plan.Queries.Count == plan.Period.Intervals.Count * 2 ? 4 : 3;
        var id = Identity(plan.Queries, version); var path = PathFor(id);
        // In memory mode an existing entry is returned as is. Otherwise the job is built from the
        // plan and stored directly.
        if (Active is { } active)
        {
            if (active.Contains(path)) return active.Get<GeneralSatSavedJob>(path);
            var memorySaved = new GeneralSatSavedJob(id, plan.Period.RequestedFrom, plan.Period.RequestedThrough, plan.Period.CapturedUtc, plan.Period.CalendarTimeZoneId, plan.Queries, version);
            active.Put(path, memorySaved, false);
            return memorySaved;
        }
        // An existing file, or a directory with that name, means these queries were saved before.
        // Open then validates and returns that job instead of overwriting it.
        if (File.Exists(path) || Directory.Exists(path)) return Open(id);
        var row = new JobRow(version, "CFDI-1.5", id, plan.Period.RequestedFrom, plan.Period.RequestedThrough, plan.Period.CapturedUtc, plan.Period.CalendarTimeZoneId,
            plan.Queries.Select(q => new QueryRow(q.RequesterRfc, q.Interval.Start, q.Interval.End, q.Direction, q.Content, q.State, q.CriteriaHash)).ToArray());
        Validate(row, id);
        var json = JsonSerializer.SerializeToUtf8Bytes(row);
        // The plaintext JSON is zeroed whether the size check passes, protection succeeds, or
        // either throws.
        byte[] protectedBytes; try { if (json.Length > Limit) throw new InvalidDataException("Trabajo local demasiado grande."); protectedBytes = ProtectedData.Protect(json, Purpose, DataProtectionScope.CurrentUser); } finally { CryptographicOperations.ZeroMemory(json); }
        if (protectedBytes.Length > Limit - 4) throw new InvalidDataException("Trabajo cifrado demasiado grande.");
        // The job is written to a uniquely named partial file and moved into place only when
        // complete, so Open never reads a half-written job.
        var temporal = path + "." + Guid.NewGuid().ToString("N") + ".partial"; var ownsTemp = false;
        try
        {
            SubmissionStoragePath.Check(path);
            // ownsTemp becomes true only after CreateNew succeeds, so finally deletes only a file
            // this call created. Flush(true) pushes the bytes to disk before the move.
            using (var stream = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { ownsTemp = true; stream.Write("CGJ1"u8); stream.Write(protectedBytes); stream.Flush(true); }
            SubmissionStoragePath.Check(path);
            // Move refuses to overwrite. If another writer placed the job first, the IOException
            // is swallowed, the temp file is deleted in finally, and the existing job is opened
            // and validated.
            try { File.Move(temporal, path, false); ownsTemp = false; } catch (IOException) when (File.Exists(path)) { }
            return Open(id);
        }
        finally { if (ownsTemp) File.Delete(temporal); }
    }
    /// <summary>
    /// Query order is: primary queries minus those the fragments supersede, then fragment queries,
    /// then recovery queries. Fragments are read only in memory mode; with no fragments and no
    /// recovery queries the primary job is returned unchanged.
    /// </summary>
    internal GeneralSatSavedJob Open(string id)
    {
        var primary = OpenBase(id); var recovery = ReadRecoveryQueries(primary);
        var fragments = Active is null ? null : SatFragmentPlanner.Read(this, id);
        if (recovery.Count == 0 && fragments is null) return primary;
        var baseQueries = fragments is null ? primary.Queries : primary.Queries.Where(q => !fragments.Superseded.Contains(q.CriteriaHash)).Concat(fragments.Fragments);
        return new(primary.Id, primary.RequestedFrom, primary.RequestedThrough, primary.CapturedUtc, primary.CalendarZone, baseQueries.Concat(recovery), primary.StoredVersion);
    }
    /// <summary>
    /// Returns only the stored queries. With validateComplementary the recovery set is still read,
    /// so an invalid recovery file throws here.
    /// </summary>
    internal GeneralSatSavedJob OpenPrimary(string id, bool validateComplementary = false)
    {
        var primary = OpenBase(id);
        if (validateComplementary) ReadRecoveryQueries(primary);
        return primary;
    }
    private GeneralSatSavedJob OpenBase(string id)
    {
        if (Active is not null) return Active.Get<GeneralSatSavedJob>(PathFor(id));
        using var stream = new FileStream(PathFor(id), FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files shorter than the header plus one byte, or larger than Limit, are rejected and left
        // in place.
        if (stream.Length < 5 || stream.Length > Limit) throw new InvalidDataException("Trabajo incompleto o excesivo; conserva el archivo.");
        var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CGJ1"u8)) throw new InvalidDataException("Formato de trabajo incompatible.");
        // A failed unprotect, such as a file written under another Windows account, becomes
        // InvalidDataException and the job is not recreated.
        byte[] json; try { json = ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { throw new InvalidDataException("Trabajo dañado o protegido por otra cuenta Windows; no se recreó."); }
        // Unknown JSON members are rejected. Validate then rebuilds the queries and checks them
        // against the id this path was derived from.
        try { return Validate(JsonSerializer.Deserialize<JobRow>(json, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })!, id); }
        catch (JsonException) { throw new InvalidDataException("Contenido de trabajo incompatible."); } finally { CryptographicOperations.ZeroMemory(json); }
    }
    private string RecoveryFolder(string id) => SubmissionStoragePath.Check(Path.Combine(Root, "RecoveryQueries", id));
    /// <summary>
    /// Reads at most 1000 files of 5 to 8192 bytes each, in ordinal name order so results are
    /// deterministic. Each file must carry the CGR1 header, name this job and its first query's
    /// RFC, be named after its own hash, and rebuild to that criteria hash.
    /// </summary>
    private IReadOnlyList<SatDownloadQuery> ReadRecoveryQueries(GeneralSatSavedJob primary)
    {
        if (Active is not null)
        {
            if (!Active.Contains(RecoveryFolder(primary.Id))) return [];
            return Active.Get<List<SatDownloadQuery>>(RecoveryFolder(primary.Id)).ToArray();
        }
        var directory = RecoveryFolder(primary.Id); if (!Directory.Exists(directory)) return [];
        string[] files = Directory.GetFiles(directory, "*.cgr", SearchOption.TopDirectoryOnly);
        if (files.Length > 1000) throw new InvalidDataException("Demasiadas consultas selectivas en el trabajo; revisar registros.");
        var result = new List<SatDownloadQuery>();
        foreach (var file in files.Order(StringComparer.Ordinal))
        {
            using var stream = new FileStream(SubmissionStoragePath.Check(file), FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length is < 5 or > 8_192) throw new InvalidDataException("Consulta selectiva incompatible.");
            var raw = new byte[checked((int)stream.Length)]; stream.ReadExactly(raw);
            if (!raw.AsSpan(0, 4).SequenceEqual("CGR1"u8)) throw new InvalidDataException("Consulta selectiva incompleta.");
            byte[] json; try { json = ProtectedData.Unprotect(raw.AsSpan(4).ToArray(), RecoveryPurpose, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { throw new InvalidDataException("No se pudo abrir la consulta selectiva con esta cuenta Windows."); }
            try
            {
                var row = JsonSerializer.Deserialize<RecoveryRow>(json, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow });
                if (row is null || row.Version != 1 || row.JobId != primary.Id || row.Rfc != primary.Queries[0].RequesterRfc || row.CapturedUtc == default ||
                    row.CapturedUtc.Offset != TimeSpan.Zero || row.SourceHash?.Length != 64 || row.SourceHash.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
                    !Path.GetFileName(file).Equals(row.Hash + ".cgr", StringComparison.Ordinal))
                    throw new InvalidDataException("Consulta selectiva de otro trabajo o alterada.");
                var query = new SatDownloadQuery(row.Rfc, new(row.Start, row.End), row.Direction, row.Content, row.State, row.Folio);
                // A recovery query without a folio must be metadata, and one with a folio must be
                // CFDI.
                if (query.CriteriaHash != row.Hash || (query.Folio is null ? query.Content != SatDownloadContent.Metadata : query.Content != SatDownloadContent.Cfdi))
                    throw new InvalidDataException("La consulta selectiva no corresponde al alcance primario.");
                result.Add(query);
            }
            catch (JsonException) { throw new InvalidDataException("Datos de consulta selectiva incompatibles."); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        // Rejects duplicate criteria hashes, any hash already in the primary job, and two queries
        // for the same folio.
        if (result.Select(q => q.CriteriaHash).Distinct(StringComparer.Ordinal).Count() != result.Count ||
            result.Any(q => primary.Queries.Any(p => p.CriteriaHash == q.CriteriaHash)) ||
            result.Where(q => q.Folio is not null).Select(q => q.Folio!).Distinct(StringComparer.Ordinal).Count()
            != result.Count(q => q.Folio is not null))
            throw new InvalidDataException("Consultas selectivas duplicadas o superpuestas con el trabajo primario.");
        // A metadata query must lie fully inside a primary CFDI query of the same direction. A
        // folio query only needs its start inside a metadata query of that direction, from the
        // primary job or from these recovery queries. Example: primary CFDI Jan 1 to Jan 31 covers
        // metadata Jan 5 to Jan 10 but not Jan 5 to Feb 2.
        if (result.Any(query => !(query.Folio is not null ? primary.Queries.Concat(result.Where(q => q.Content == SatDownloadContent.Metadata))
                : primary.Queries).Any(q => q.Direction == query.Direction && q.Interval.Start <= query.Interval.Start &&
                    q.Interval.End >= (query.Folio is null ? query.Interval.End : query.Interval.Start) &&
                    (query.Folio is null ? q.Content == SatDownloadContent.Cfdi : q.Content == SatDownloadContent.Metadata))))
            throw new InvalidDataException("Consulta selectiva fuera de la cobertura del trabajo.");
        return result.AsReadOnly();
    }
    /// <summary>
    /// If a recovery query for the same folio already exists, that stored query is returned before
    /// the source hash is even checked. A query equal to a primary one is returned without being
    /// stored.
    /// </summary>
    internal SatDownloadQuery AddRecoveryQuery(string jobId, SatDownloadQuery query, string sourceHash)
    {
        var primary = OpenBase(jobId);
        var existing = ReadRecoveryQueries(primary).FirstOrDefault(q => query.Folio is not null && q.Folio == query.Folio);
        if (existing is not null) return existing;
        if (sourceHash is null || sourceHash.Length != 64 || sourceHash.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
            throw new ArgumentException("Falta huella de origen para la consulta.");
        // Applies the RFC, coverage and content rules that ReadRecoveryQueries enforces before
        // anything is written.
        if (query.RequesterRfc != primary.Queries[0].RequesterRfc ||
            !primary.Queries.Concat(ReadRecoveryQueries(primary).Where(q => q.Content == SatDownloadContent.Metadata)).Any(q => q.Direction == query.Direction &&
                q.Interval.Start <= query.Interval.Start && q.Interval.End >= (query.Folio is null ? query.Interval.End : query.Interval.Start) &&
                (query.Folio is null ? q.Content == SatDownloadContent.Cfdi : q.Content == SatDownloadContent.Metadata)) ||
            (query.Folio is null ? query.Content != SatDownloadContent.Metadata : query.Content != SatDownloadContent.Cfdi))
            throw new InvalidDataException("La recuperación no pertenece al alcance del trabajo.");
        if (primary.Queries.Any(q => q.CriteriaHash == query.CriteriaHash)) return query;
        var folder = RecoveryFolder(jobId);
        if (Active is not null)
        {
            // In memory mode the whole list is rewritten, with the new query appended only if its
            // hash is new.
            var current = ReadRecoveryQueries(primary).ToList();
            if (!current.Any(q => q.CriteriaHash == query.CriteriaHash)) current.Add(query);
            Active.Put(folder, current, true);
            return query;
        }
        Directory.CreateDirectory(folder);
        var path = SubmissionStoragePath.Check(Path.Combine(folder, query.CriteriaHash + ".cgr"));
        // The file name is the criteria hash, so an existing file means this query is already
        // stored. The set is re-read to validate it.
        if (File.Exists(path)) { ReadRecoveryQueries(primary); return query; }
        var json = JsonSerializer.SerializeToUtf8Bytes(new RecoveryRow(1, jobId, query.RequesterRfc, query.Interval.Start, query.Interval.End, query.Direction, query.Content,
            query.State, query.Folio, query.CriteriaHash, sourceHash, DateTimeOffset.UtcNow));
        byte[] protectedBytes; try { protectedBytes = ProtectedData.Protect(json, RecoveryPurpose, DataProtectionScope.CurrentUser); } finally { CryptographicOperations.ZeroMemory(json); }
        var temporary = SubmissionStoragePath.Check(path + "." + Guid.NewGuid().ToString("N") + ".partial"); var ownsTemp = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { ownsTemp = true; stream.Write("CGR1"u8); stream.Write(protectedBytes); stream.Flush(true); }
            try { File.Move(temporary, path, false); ownsTemp = false; } catch (IOException) when (File.Exists(path)) { }
            // Re-reading after the move makes any set rule the new file breaks, such as an overlap
            // or a coverage gap, surface as an exception from this call.
            ReadRecoveryQueries(primary); return query;
        }
        finally { if (ownsTemp && File.Exists(temporary)) File.Delete(temporary); }
    }
    internal bool NeedsMetadataExtension(string jobId)
    {
        var primary = OpenBase(jobId);
        if (primary.StoredVersion is 5 or 6) return false;
        if (primary.Queries.Any(q => q.Content == SatDownloadContent.Metadata)) return false;
        var present = ReadRecoveryQueries(primary).Select(q => q.CriteriaHash).ToHashSet(StringComparer.Ordinal);
        return primary.Queries.Any(q => q.Content == SatDownloadContent.Cfdi && !present.Contains(new SatDownloadQuery(q.RequesterRfc, q.Interval, q.Direction,
            SatDownloadContent.Metadata, SatRequestedDocumentState.Todos, null).CriteriaHash));
    }
    /// <summary>
    /// Adds the metadata counterpart of each CFDI query through AddRecoveryQuery and returns how
    /// many were added. The source hash comes from fixed text plus the job id, so repeated runs
    /// supply the same value. Open is re-read on each pass, so queries already present are skipped.
    /// Cancellation stops between queries and keeps those already added.
    /// </summary>
    internal int AddMissingMetadataQueries(string jobId, CancellationToken cancellation = default)
    {
        var primary = OpenBase(jobId);
        if (primary.Queries.Any(q => q.Content == SatDownloadContent.Metadata)) return 0;
        var source = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("V68 legacy metadata\n" + jobId)));
        int added = 0;
        foreach (SatDownloadQuery xml in primary.Queries.Where(q => q.Content == SatDownloadContent.Cfdi))
        {
            cancellation.ThrowIfCancellationRequested();
            var metadata = new SatDownloadQuery(xml.RequesterRfc, xml.Interval, xml.Direction, SatDownloadContent.Metadata, SatRequestedDocumentState.Todos, null);
            if (!Open(jobId).Queries.Any(q => q.CriteriaHash == metadata.CriteriaHash))
            {
                AddRecoveryQuery(jobId, metadata, source);
                added++;
            }
        }
        return added;
    }
    /// <summary>
    /// Checks the header fields, then rebuilds every saved query without a folio and requires its
    /// criteria hash to equal the stored one. ArgumentExceptions from the query constructor become
    /// InvalidDataException.
    /// </summary>
    private static GeneralSatSavedJob Validate(JobRow row, string expectedId)
    {
        if (row is null || row.Version is not (1 or 2 or 3 or 4 or 5 or 6) || row.Contract != "CFDI-1.5" || row.Id != expectedId ||
            row.From > row.Through || row.CapturedUtc == default || row.CapturedUtc.Offset != TimeSpan.Zero || string.IsNullOrWhiteSpace(row.Zone) ||
            row.Zone.Length > 128 || row.Queries is null || row.Queries.Length is < 1 or > SatPeriodResolver.MaxCalendarMonths * 4)
            throw new InvalidDataException("Datos del trabajo inconsistentes.");
        // Queries per interval: 4 for versions 1 and 3, 1 for version 5, and 2 for versions 2, 4
        // and 6. The count must be a whole number of intervals, at most MaxCalendarMonths of them.
        int perInterval = row.Version is 1 or 3 ? 4 : row.Version == 5 ? 1 : 2;
        if (row.Queries.Length % perInterval != 0 || row.Queries.Length > SatPeriodResolver.MaxCalendarMonths * perInterval)
            throw new InvalidDataException("Número de consultas del trabajo incompatible.");
        var queries = new List<SatDownloadQuery>();
        try { foreach (var saved in row.Queries) { if (saved is null) throw new InvalidDataException("Consulta vacía."); var query = new SatDownloadQuery(saved.Rfc, new(saved.Start, saved.End), saved.Direction, saved.Content, saved.State, null); if (query.CriteriaHash != saved.Hash) throw new InvalidDataException("La consulta no coincide con su huella."); queries.Add(query); } }
        catch (ArgumentException) { throw new InvalidDataException("Criterios del trabajo no válidos."); }
        var issuedXmlState = queries.FirstOrDefault(q => q.Direction == SatDownloadDirection.Emitidos && q.Content == SatDownloadContent.Cfdi)?.State;
        if (issuedXmlState is not (null or SatRequestedDocumentState.Vigente or SatRequestedDocumentState.Todos))
            throw new InvalidDataException("Filtro XML emitido del trabajo incompatible.");
        for (int i = 0; i < queries.Count; i++)
        {
            // firstOfInterval is the first query of the group that holds i, and every query in the
            // group must share its interval.
            var query = queries[i]; var firstOfInterval = queries[i - i % perInterval];
            // Example for version 3: indexes 0 to 3 expect Emitidos CFDI, Recibidos CFDI, Emitidos
            // metadata, Recibidos metadata. Version 4 keeps the first query's direction and
            // alternates CFDI and metadata. Versions 2 and 6 alternate directions and are all
            // CFDI.
            var expectedDirection = row.Version is 4 or 5 ? queries[0].Direction : i % 2 == 0 ? SatDownloadDirection.Emitidos : SatDownloadDirection.Recibidos;
            var expectedContent = row.Version == 5
                ? SatDownloadContent.Cfdi
                : row.Version == 4
                    ? i % 2 == 0 ? SatDownloadContent.Cfdi : SatDownloadContent.Metadata
                    : i % perInterval < 2 ? SatDownloadContent.Cfdi : SatDownloadContent.Metadata;
            var expectedState = expectedContent == SatDownloadContent.Cfdi
                ? expectedDirection == SatDownloadDirection.Recibidos ? SatRequestedDocumentState.Vigente : issuedXmlState!.Value
                : SatRequestedDocumentState.Todos;
            // Each new group must also start exactly one second after the previous group ends, for
            // example 23:59:59 followed by 00:00:00 the next day.
            if (query.RequesterRfc != queries[0].RequesterRfc || query.Direction != expectedDirection || query.Content != expectedContent || query.State != expectedState ||
                query.Interval.Start != firstOfInterval.Interval.Start || query.Interval.End != firstOfInterval.Interval.End ||
                (i > 0 && i % perInterval == 0 && (query.Interval.Start - queries[i - 1].Interval.End).Ticks != TimeSpan.TicksPerSecond))
                throw new InvalidDataException("Direcciones, contenido o cobertura del trabajo inconsistentes.");
        }
        // The first query must start at midnight of From and the last must end no later than
        // Through. The id must also rehash from the queries under the stored version.
        if (row.From.ToDateTime(TimeOnly.MinValue) != queries[0].Interval.Start || DateOnly.FromDateTime(queries[^1].Interval.End) > row.Through || Identity(queries, row.Version) != expectedId)
            throw new InvalidDataException("El trabajo no corresponde al periodo o identidad guardados.");
        // Versions 1 and 2 return only their CFDI queries, while later versions keep all queries.
        return new(expectedId, row.From, row.Through, row.CapturedUtc, row.Zone, row.Version is 3 or 4 or 5 or 6 ? queries : queries.Where(q => q.Content == SatDownloadContent.Cfdi), row.Version);
    }
    public override string ToString() => "Almacén local de trabajos SAT cifrados (ruta omitida)";
    /// <summary>
    /// These records are the serialized forms; reads reject any member not declared here.
    /// </summary>
    private sealed record QueryRow(string Rfc, DateTime Start, DateTime End, SatDownloadDirection Direction, SatDownloadContent Content, SatRequestedDocumentState State, string Hash);
    private sealed record JobRow(int Version, string Contract, string Id, DateOnly From, DateOnly Through, DateTimeOffset CapturedUtc, string Zone, QueryRow[] Queries);
    private sealed record RecoveryRow(int Version, string JobId, string Rfc, DateTime Start, DateTime End, SatDownloadDirection Direction, SatDownloadContent Content, SatRequestedDocumentState State, string? Folio, string Hash, string SourceHash, DateTimeOffset CapturedUtc);
}
