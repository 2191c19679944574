/*
 * Stores, for each query's criteria hash, an accepted SAT request identifier in a file: a
 * four-byte "CSR1" header followed by a JSON record encrypted with Windows DPAPI. Any read that
 * finds a record not matching the query exactly throws instead of allowing a new request.
 * ReadState and ReadRecord decrypt and check through Validate, and Save writes the first record
 * or, during a retry, a replacement that keeps earlier identifiers. A retry moves the record's
 * phase from none to "Armed" (PrepareRetry), then to "Sending" (MarkSendingIfArmed), and back to
 * none through Save or ReleaseConfirmed5002.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Guarda el folio SAT aceptado para que nunca se repita la aceptación de una
/// fecha, contenido o estado ya recibidos. Usa el cifrado de Windows de la
/// misma cuenta operativa.
/// </summary>
internal sealed class AcceptedSatRequestStore
{
    /// <summary>
    /// Upper bound for a whole file, header included, so at most 32764 bytes of encrypted payload;
    /// both readers reject larger files before allocating a buffer.
    /// </summary>
    private const int MaxBytes = 32 * 1024;
    /// <summary>
    /// Passed as DPAPI entropy on both Protect and Unprotect, so files written with one value will
    /// not decrypt with another.
    /// </summary>
    private static readonly byte[] Purpose =
        "ControlCfdiFiscal.AcceptedSatRequest.v1"u8.ToArray();
    /// <summary>
    /// Folder holding one ".csr" file per criteria hash, plus transient ".partial" files while a
    /// write is in progress.
    /// </summary>
    private readonly string folder;

    internal AcceptedSatRequestStore(string sharedRoot)
    {
        folder = SubmissionStoragePath.Check(Path.Combine(
            sharedRoot, "AcceptedSatRequests"));
    }
    /// <summary>
    /// The file name comes only from CriteriaHash, so two queries with the same hash share one
    /// file, and Validate then rejects whichever one does not match the stored fields.
    /// </summary>
    internal string PathFor(SatDownloadQuery query)
    {
        return SubmissionStoragePath.Check(Path.Combine(
            folder, query.CriteriaHash + ".csr"));
    }

    /// <summary>
    /// Round-trips a fixed probe through Protect and Unprotect so that a missing or unusable DPAPI
    /// fails before any request is sent.
    /// </summary>
    internal static void EnsureProtectionAvailable()
    {
        var probe = "ControlCfdiFiscal.AcceptedSatRequest.Probe.v1"u8.ToArray();
        var protected_ = Protect(probe);
        var unprotected = Unprotect(protected_);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(probe, unprotected))
                throw new CryptographicException(
                    "No se pudo verificar el cifrado del acuse SAT.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(unprotected);
            CryptographicOperations.ZeroMemory(protected_);
        }
    }

    /// <summary>
    /// An identifier accepted earlier for the same criteria and superseded by a later acceptance
    /// during a retry.
    /// </summary>
    private sealed record PriorReceipt(string RequestId, DateTimeOffset AcceptedUtc);

    /// <summary>
    /// JSON layout of the encrypted payload. Version 1 records carry neither RetryPhase nor
    /// PriorReceipts; any phase change or retry replacement writes Version 2.
    /// </summary>
    private sealed record Record(
        int Version,
        string AcceptanceCode,
        string CriteriaHash,
        string RequesterRfc,
        SatDownloadDirection Direction,
        SatDownloadContent Content,
        SatRequestedDocumentState State,
        DateTime Start,
        DateTime End,
        string? Folio,
        string RequestId,
        DateTimeOffset AcceptedUtc,
        string? RetryPhase = null,
        IReadOnlyList<PriorReceipt>? PriorReceipts = null);

    /// <summary>
    /// Throws InvalidDataException unless every stored criterion equals the query, the code is
    /// "5000" and both timestamps are set and in UTC. The phase must be none, "Armed" or "Sending",
    /// with none required for Version 1.
    /// </summary>
    private static void Validate(Record? row, SatDownloadQuery query)
    {
        if (row is null
            || row.Version is not 1 and not 2
            || row.AcceptanceCode != "5000"
            || row.CriteriaHash != query.CriteriaHash
            || row.RequesterRfc != query.RequesterRfc
            || row.Direction != query.Direction
            || row.Content != query.Content
            || row.State != query.State
            || row.Start != query.Interval.Start
            || row.End != query.Interval.End
            || row.Folio != query.Folio
            || row.AcceptedUtc == default
            || row.AcceptedUtc.Offset != TimeSpan.Zero
            || row.Version == 1 && row.RetryPhase is not null
            || row.RetryPhase is not (null or "Armed" or "Sending"))
            throw new InvalidDataException(
                "El acuse conservado no corresponde exactamente a esta consulta; no se enviará otra solicitud.");
        // The object is built only to run its constructor's checks on the stored identifier and
        // RFC; it is then discarded.
        _ = new SatVerificationRequest(row.RequestId, row.RequesterRfc);
        // Caps prior receipts at 32 and forbids them in Version 1. Each prior must have a UTC
        // timestamp and an identifier different from the current one.
        if (row.PriorReceipts is { Count: > 32 }
            || row.Version == 1 && row.PriorReceipts is { Count: > 0 })
            throw new InvalidDataException(
                "El conjunto de acuses aceptados es incompatible.");
        foreach (var prior in row.PriorReceipts ?? [])
        {
            _ = new SatVerificationRequest(prior.RequestId, row.RequesterRfc);
            if (prior.AcceptedUtc == default
                || prior.AcceptedUtc.Offset != TimeSpan.Zero
                || prior.RequestId == row.RequestId)
                throw new InvalidDataException("Un acuse anterior es incompatible.");
        }
    }

    internal SatVerificationRequest? Read(SatDownloadQuery query)
        => ReadState(query)?.Request;

    /// <summary>
    /// Returns null only when neither the folder nor the file exists; every other irregular state
    /// throws.
    /// </summary>
    internal AcceptedSatRequestSnapshot? ReadState(SatDownloadQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        var path = PathFor(query);
        // A plain file where the folder should be is treated as corruption, not as an empty store.
        if (File.Exists(folder))
            throw new InvalidDataException(
                "La carpeta de acuses no es una carpeta; no reenvíes esta consulta.");
        if (!Directory.Exists(folder))
            return null;
        // A leftover "<hash>.csr.<guid>.partial" file means an earlier write stopped midway, so
        // reading stops rather than reporting no acceptance.
        if (Directory.Exists(path)
            || Directory.EnumerateFileSystemEntries(folder,
                    Path.GetFileName(path) + ".*.partial").Any())
            throw new InvalidDataException(
                "Hay un acuse incompleto; conserva los archivos y no reenvíes esta consulta.");
        if (!File.Exists(path)) return null;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // Five bytes is the minimum: the four header bytes plus at least one payload byte.
        if (stream.Length is < 5 or > MaxBytes)
            throw new InvalidDataException(
                "Acuse conservado incompleto o excesivo; no reenvíes esta consulta.");
        // The cast cannot overflow because the length was just limited to MaxBytes.
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CSR1"u8))
            throw new InvalidDataException(
                "Formato de acuse conservado incompatible; no reenvíes esta consulta.");

        byte[] plain;
        // The "CSR1" header is removed and only the remainder is decrypted.
        try { plain = Unprotect(bytes.AsSpan(4).ToArray()); }
        catch (CryptographicException)
        {
            throw new InvalidDataException(
                "El acuse aceptado no abre en esta cuenta Windows; no reenvíes esta consulta.");
        }
        try
        {
            // Disallowing unmapped members makes unknown JSON properties throw, which is reported
            // as incompatible content below; InvalidDataException from Validate passes through
            // unchanged.
            var row = JsonSerializer.Deserialize<Record>(plain,
                new JsonSerializerOptions
                {
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                });
            Validate(row, query);
            // Validate has already thrown for a null row, so the null-forgiving operator is sound
            // here.
            return new AcceptedSatRequestSnapshot(
                new SatVerificationRequest(row!.RequestId, row.RequesterRfc),
                row.RetryPhase);
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "Contenido de acuse incompatible; no reenvíes esta consulta.");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Accepts only a receipt with code "5000", the query's RFC, a set timestamp and a non-blank
    /// identifier.
    /// </summary>
    internal void Save(SatDownloadQuery query, SatMassDownloadReceipt receipt,
        DateTimeOffset acceptedUtc)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.Code != "5000"
            || receipt.RequesterRfc != query.RequesterRfc
            || acceptedUtc == default
            || string.IsNullOrWhiteSpace(receipt.RequestId))
            throw new InvalidDataException(
                "Solo se conserva un acuse 5000 con identidad de solicitud comprobada.");
        _ = new SatVerificationRequest(receipt.RequestId, receipt.RequesterRfc);
        // In the "Sending" phase the new acceptance replaces the stored one, whose identifier
        // moves into PriorReceipts unless it is the same. For example, with three priors and a
        // different new identifier, the record is rewritten with four priors and no phase.
        if (ReadState(query)?.RetryPhase == "Sending")
        {
            var row = ReadRecord(query)
                ?? throw new InvalidDataException("Falta el folio anterior.");
            var prior = row.PriorReceipts?.ToList() ?? [];
            if (row.RequestId != receipt.RequestId)
            {
                // Refuses a 33rd prior, matching the cap Validate enforces on read.
                if (prior.Count >= 32)
                    throw new InvalidDataException(
                        "Se alcanzó el límite de acuses aceptados; conserva el folio nuevo para revisión.");
                prior.Add(new PriorReceipt(row.RequestId, row.AcceptedUtc));
            }
            WriteReplacement(query, new Record(2, "5000", query.CriteriaHash,
                query.RequesterRfc, query.Direction, query.Content, query.State,
                query.Interval.Start, query.Interval.End, query.Folio,
                receipt.RequestId, acceptedUtc.ToUniversalTime(), PriorReceipts: prior));
            return;
        }
        // Outside a retry, saving the same identifier again is a no-op, and a different one is an
        // error.
        var current = Read(query);
        if (current is not null)
        {
            if (current.CreateHistory().RequestId != receipt.RequestId)
                throw new InvalidDataException(
                    "Existen dos folios aceptados para el mismo criterio; conserva ambos intentos para revisión.");
            return;
        }
        Directory.CreateDirectory(folder);
        SubmissionStoragePath.Check(folder);
        var path = PathFor(query);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Record(1, "5000",
            query.CriteriaHash, query.RequesterRfc, query.Direction, query.Content,
            query.State, query.Interval.Start, query.Interval.End, query.Folio,
            receipt.RequestId, acceptedUtc.ToUniversalTime()));
        byte[] protected_;
        try { protected_ = Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // Keeps header plus payload within MaxBytes so that ReadState can open the file.
        if (protected_.Length > MaxBytes - 4)
            throw new InvalidDataException("Acuse cifrado excesivo.");
        var temporary = path + "."
            + Guid.NewGuid().ToString("N") + ".partial";
        // CreateNew with a fresh GUID name means no two writers share a temporary file; flushing
        // to disk before the move keeps a partially written file from taking the final name.
        using (var stream = new FileStream(temporary, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            stream.Write("CSR1"u8);
            stream.Write(protected_);
            stream.Flush(flushToDisk: true);
        }
        // Without overwrite, this move throws if another writer created the record since the check
        // above.
        File.Move(temporary, path);
        // Reads back through full validation to confirm the written file decrypts and matches the
        // query.
        Read(query);
    }

    /// <summary>
    /// Returns false when already "Armed", so calling it again does nothing. It throws if the
    /// identifier has changed, if the record is "Sending", or if 32 priors already leave no room
    /// for another acceptance.
    /// </summary>
    internal bool PrepareRetry(SatDownloadQuery query, string acceptedId)
    {
        var current = ReadState(query)
            ?? throw new InvalidDataException("Falta un folio aceptado.");
        if (current.Request.CreateHistory().RequestId != acceptedId)
            throw new InvalidDataException(
                "El folio cambió desde la verificación.");
        if (current.RetryPhase == "Armed") return false;
        if (current.RetryPhase is not null)
            throw new InvalidDataException(
                "Un envío preparado o incierto impide preparar otro.");
        if (ReadRecord(query)?.PriorReceipts is { Count: >= 32 })
            throw new InvalidDataException(
                "Se alcanzó el límite técnico de acuses aceptados; no se enviará otra solicitud.");
        UpdatePhase(query, acceptedId, "Armed");
        return true;
    }

    /// <summary>
    /// Only an "Armed" record moves to "Sending"; any other state returns false and writes nothing.
    /// </summary>
    internal bool MarkSendingIfArmed(SatDownloadQuery query)
    {
        var current = ReadState(query);
        if (current?.RetryPhase != "Armed") return false;
        UpdatePhase(query, current.Request.CreateHistory().RequestId, "Sending");
        return true;
    }

    /// <summary>
    /// Clears a "Sending" phase without changing the identifier; other states are left untouched.
    /// </summary>
    internal void ReleaseConfirmed5002(SatDownloadQuery query)
    {
        var current = ReadState(query);
        if (current?.RetryPhase == "Sending")
            UpdatePhase(query, current.Request.CreateHistory().RequestId, null);
    }

    /// <summary>
    /// Re-reads the full record and confirms the identifier before writing. Setting Version 2 lets
    /// Validate accept the phase on a record first written as Version 1.
    /// </summary>
    private void UpdatePhase(SatDownloadQuery query, string acceptedId, string? phase)
    {
        var current = ReadRecord(query)
            ?? throw new InvalidDataException("Falta un acuse aceptado.");
        if (current.RequestId != acceptedId)
            throw new InvalidDataException("El folio cambió durante la preparación.");
        WriteReplacement(query, current with { Version = 2, RetryPhase = phase });
    }

    /// <summary>
    /// Like ReadState, but returns the whole record, PriorReceipts included. It does not check for
    /// ".partial" files, and a decryption failure surfaces as CryptographicException.
    /// </summary>
    private Record? ReadRecord(SatDownloadQuery query)
    {
        var path = PathFor(query);
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        if (stream.Length is < 5 or > MaxBytes)
            throw new InvalidDataException("Acuse conservado incompatible.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CSR1"u8))
            throw new InvalidDataException("Acuse conservado incompatible.");
        var plain = Unprotect(bytes.AsSpan(4).ToArray());
        try
        {
            var row = JsonSerializer.Deserialize<Record>(plain,
                new JsonSerializerOptions
                {
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                });
            Validate(row, query);
            return row;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Validates before writing, then replaces the file through the same temporary-file steps as
    /// Save, with overwrite allowed.
    /// </summary>
    private void WriteReplacement(SatDownloadQuery query, Record row)
    {
        Validate(row, query);
        var path = PathFor(query);
        var plain = JsonSerializer.SerializeToUtf8Bytes(row);
        byte[] protected_;
        try { protected_ = Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        if (protected_.Length > MaxBytes - 4)
            throw new InvalidDataException("Acuse cifrado excesivo.");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        using (var stream = new FileStream(temporary, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            stream.Write("CSR1"u8);
            stream.Write(protected_);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
        // Confirms that the replaced file reads back with the intended identifier and phase.
        var written = ReadState(query);
        if (written?.Request.CreateHistory().RequestId != row.RequestId
            || written.RetryPhase != row.RetryPhase)
            throw new InvalidDataException("No se pudo confirmar el acuse cifrado.");
    }
    /// <summary>
    /// CurrentUser scope ties the data to the Windows account running the process.
    /// </summary>
    private static byte[] Protect(byte[] plain)
        => ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);
    private static byte[] Unprotect(byte[] bytes)
        => ProtectedData.Unprotect(bytes, Purpose, DataProtectionScope.CurrentUser);
}
