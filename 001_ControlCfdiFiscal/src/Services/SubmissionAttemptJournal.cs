/*
 * Records the local outcome of one submission attempt, tied to its journal by the hash that
 * ReadValidatedHash returns for the request context. Save checks that the result is consistent,
 * builds a version 1 outcome and validates it; when SatExecutionMemory has an execution for the
 * journal's receipt path, the outcome is kept there and no file is written. Otherwise it is
 * written once as "CFO1" plus DPAPI ciphertext beside the receipt path. Load takes the same branch
 * and revalidates against the current hash, so an outcome from another journal or context is
 * refused.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record SubmissionOutcome(
    int Version,
    string JournalHash,
    string? Failure,
    string? ResponseCode,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc)
{
    /// <summary>
    /// Validate ensures exactly one of Failure and ResponseCode is set, so testing Failure picks
    /// the right message.
    /// </summary>
    internal string Summary => Failure is null
        ? "Respuesta registrada sin seguimiento: " + ResponseCode +
          ". No habilita descarga ni reenvío automático."
        : "Fallo local registrado: " + Failure +
          ". Recepción SAT no confirmada; no reenviar automáticamente.";

    /// <summary>
    /// Keeps the hash and codes out of logs or debug output that call ToString.
    /// </summary>
    public override string ToString() => "Resultado local sin seguimiento (contenido omitido)";
}

internal sealed class EncryptedSubmissionOutcomeStore
{
    /// <summary>
    /// Maximum outcome file size, header included.
    /// </summary>
    private const int Limit = 32_768;
    private static readonly byte[] Purpose =
        "ControlCfdiFiscal.SubmissionOutcome.v1"u8.ToArray();

    private static string JournalHash(
        SubmissionAttemptJournal journal,
        SatMassDownloadRequest context) =>
        journal.ReadValidatedHash(context);

    private static void Validate(
        SubmissionOutcome row,
        string hash)
    {
        // `Failure is null == (ResponseCode is null)` compares two booleans, so both null or both
        // set fails. \A and \z anchor the whole string, with no trailing newline allowed. The code
        // "5000" is refused even though it matches the pattern.
        if (row.Version != 1 ||
            row.JournalHash != hash ||
            row.StartedUtc == default ||
            row.CompletedUtc < row.StartedUtc ||
            row.Failure is null == (row.ResponseCode is null) ||
            row.Failure is not null &&
                !Regex.IsMatch(row.Failure, "\\A[A-Z_]{1,64}\\z") ||
            row.ResponseCode is not null &&
                (!Regex.IsMatch(row.ResponseCode, "\\A[A-Za-z0-9_-]{1,32}\\z") ||
                 row.ResponseCode == "5000"))
        {
            throw new InvalidDataException(
                "Resultado incompatible o ajeno al registro.");
        }
    }

    internal void Save(
        SubmissionAttemptJournal journal,
        SatMassDownloadRequest context,
        ExperimentalExchangeResult<ExperimentalSubmission> result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Rejects results carrying verification data, or both a failure and a value.
        if (result.Value?.Verification is not null ||
            result.Failure is not null && result.Value is not null)
        {
            throw new InvalidDataException(
                "El resultado contiene seguimiento o es contradictorio.");
        }

        string outcomePath = journal.PathForReceipt + ".outcome";
        string hash = JournalHash(journal, context);
        var outcome = new SubmissionOutcome(
            1,
            hash,
            result.Failure,
            result.Value?.Receipt.Code,
            result.StartedUtc,
            result.CompletedUtc);
        Validate(outcome, hash);
        // With an execution in memory, the outcome is stored there and the method returns before
        // any encryption or file write.
        if (SatExecutionMemory.Find(journal.PathForReceipt) is { } execution)
        {
            execution.Put(outcomePath, outcome);
            // Only a successful "5002" response with a blank request id releases the query in the
            // accepted-request store under the execution's shared root.
            if (outcome.Failure is null && outcome.ResponseCode == "5002" &&
                string.IsNullOrWhiteSpace(result.Value?.Receipt.RequestId))
            {
                new AcceptedSatRequestStore(execution.SharedRoot)
                    .ReleaseConfirmed5002(context.Query);
            }
            return;
        }
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(outcome);
        byte[] ciphertext;
        try
        {
            ciphertext = ProtectedData.Protect(
                plain, Purpose, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // Four bytes are reserved for the header so the file stays within Limit.
        if (ciphertext.Length > Limit - 4)
        {
            throw new InvalidDataException("Resultado excesivo.");
        }
        SubmissionStoragePath.Check(outcomePath);
        // CreateNew makes a second save for the same journal throw, so an outcome file is written
        // only once.
        using var output = new FileStream(
            outcomePath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None);
        output.Write("CFO1"u8);
        output.Write(ciphertext);
        output.Flush(flushToDisk: true);
    }

    internal SubmissionOutcome? Load(
        SubmissionAttemptJournal journal,
        SatMassDownloadRequest context)
    {
        string outcomePath = journal.PathForReceipt + ".outcome";
        SubmissionStoragePath.Check(outcomePath);
        string hash = JournalHash(journal, context);
        if (SatExecutionMemory.Find(journal.PathForReceipt) is { } execution)
        {
            // Values from memory are validated too, against the hash for the current context.
            var outcome = execution.Get<SubmissionOutcome>(outcomePath);
            Validate(outcome, hash);
            return outcome;
        }

        // Same path as outcomePath, already checked above.
        using var input = File.OpenRead(journal.PathForReceipt + ".outcome");
        if (input.Length is < 5 or > Limit)
        {
            throw new InvalidDataException("Resultado incompleto.");
        }
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CFO1"u8))
        {
            throw new InvalidDataException(
                "Formato de resultado incompatible.");
        }
        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(
                bytes.AsSpan(4).ToArray(), Purpose,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException(
                "Resultado dañado o protegido por otra cuenta Windows.");
        }

        try
        {
            var row = JsonSerializer.Deserialize<SubmissionOutcome>(
                plain, new JsonSerializerOptions
                {
                    UnmappedMemberHandling =
                        JsonUnmappedMemberHandling.Disallow
                });
            if (row is null) throw new InvalidDataException("Resultado vacío.");
            Validate(row, hash);
            return row;
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "Contenido de resultado incompatible.");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
