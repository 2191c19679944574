/*
 * Keeps the pre-submission journal of an attempt and reports what local evidence exists for it.
 * SubmissionAttemptJournal stores the unsigned request body, either plain in SatExecutionMemory or
 * DPAPI-protected on disk behind a "CFI1" header. ReadValidatedHash later proves that the stored
 * body matches a freshly built request and returns a SHA-256 of the stored bytes.
 * SubmissionRecoveryView validates that journal, then looks for a saved receipt and then a saved
 * outcome, and turns what it finds into Summary and RequestId. Finding both a receipt and an
 * outcome at once is treated as a conflict that needs review.
 */
using System.Text;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class SubmissionAttemptJournal
{
    /// <summary>
    /// DPAPI entropy distinct from the recovery markers' purpose, so the two kinds of blob do not
    /// decrypt as each other.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.SubmissionAttempt.v1"u8.ToArray();
    private const int MaxBytes = 32 * 1024;

    private readonly string path;
    internal string PathForReceipt => path;

    internal SubmissionAttemptJournal(string path)
    {
        this.path = SubmissionStoragePath.Check(path);
    }

    /// <summary>
    /// Writes the journal once; FileMode.CreateNew makes a Reserve against an existing file fail
    /// instead of overwriting it.
    /// </summary>
    internal void Reserve(
        SatMassDownloadRequest context)
    {
        ArgumentNullException.ThrowIfNull(context);
        SubmissionStoragePath.Check(path);
        var document = context.CreateUnsignedBody()
            .ToString(SaveOptions.DisableFormatting);
        var plain = Encoding.UTF8.GetBytes(document);
        // In memory the plain body is stored unencrypted and without the size check.
        if (SatExecutionMemory.Find(path) is { } memory)
        {
            memory.Put(path, plain);
            return;
        }
        byte[] protectedBytes;
        try
        {
            protectedBytes = System.Security.Cryptography.
                ProtectedData.Protect(
                    plain,
                    Purpose,
                    System.Security.Cryptography.
                        DataProtectionScope.CurrentUser);
        }
        finally
        {
            System.Security.Cryptography.
                CryptographicOperations.ZeroMemory(plain);
        }
        // Header plus ciphertext must fit in MaxBytes, or ReadValidatedHash would reject the file.
        if (protectedBytes.Length > MaxBytes - 4)
            throw new InvalidDataException("Registro demasiado grande.");
        using var output = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        output.Write("CFI1"u8);
        output.Write(protectedBytes);
        output.Flush(flushToDisk: true);
    }

    internal bool Exists
        => SatExecutionMemory.Exists(path) || File.Exists(path)
            || Directory.Exists(path);

    internal void ValidateFor(
        SatMassDownloadRequest context)
        => ReadValidatedHash(context);

    /// <summary>
    /// Rebuilds the expected body from context and requires an exact byte match with the stored
    /// one, then returns an uppercase hex SHA-256; whileReadLocked runs while the stored entry is
    /// held.
    /// </summary>
    internal string ReadValidatedHash(
        SatMassDownloadRequest context,
        Action? whileReadLocked = null)
    {
        SubmissionStoragePath.Check(path);
        ArgumentNullException.ThrowIfNull(context);
        // For the in-memory journal the hash covers the plain body, and the callback runs only
        // after the match succeeds.
        if (SatExecutionMemory.Find(path) is { } memory)
        {
            var bytes = memory.Get<byte[]>(path);
            var expectedMemory = Encoding.UTF8.GetBytes(
                context.CreateUnsignedBody()
                    .ToString(SaveOptions.DisableFormatting));
            try
            {
                if (!bytes.AsSpan().SequenceEqual(expectedMemory))
                    throw new InvalidDataException();
                whileReadLocked?.Invoke();
                return Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(bytes));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations
                    .ZeroMemory(expectedMemory);
            }
        }
        // FileShare.Read lets others read but not write while the stream is open; the callback
        // runs inside that window, before any checks.
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        whileReadLocked?.Invoke();
        if (input.Length < 5 || input.Length > MaxBytes)
            throw new InvalidDataException(
                "Registro incompleto o incompatible; no reenviar automáticamente.");
        var raw = new byte[(int)input.Length];
        input.ReadExactly(raw);
        if (!raw.AsSpan(0, 4).SequenceEqual("CFI1"u8))
            throw new InvalidDataException(
                "Registro incompatible; no reenviar automáticamente.");
        byte[] plain;
        try
        {
            // A decryption failure, for example under a different Windows account or with damaged
            // bytes, becomes an InvalidDataException.
            plain = System.Security.Cryptography.ProtectedData.Unprotect(
                raw.AsSpan(4).ToArray(),
                Purpose,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new InvalidDataException(
                "No se pudo abrir el registro: requiere la misma cuenta de Windows y puede estar dañado. No reenviar automáticamente.");
        }
        try
        {
            var expected = Encoding.UTF8.GetBytes(
                context.CreateUnsignedBody()
                    .ToString(SaveOptions.DisableFormatting));
            try
            {
                // The decrypted and expected bytes are both wiped in finally blocks whatever the
                // result.
                if (!plain.AsSpan().SequenceEqual(expected))
                    throw new InvalidDataException(
                        "El registro pertenece a otra preparación; no reenviar automáticamente.");
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations
                    .ZeroMemory(expected);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
        }
        // On disk the hash covers the raw file, header and ciphertext together, not the decrypted
        // body.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(raw));
    }
    /// <summary>
    /// Omits path and content so that logging this object reveals neither.
    /// </summary>
    public override string ToString()
        => "Registro local previo al intento "
            + "(contenido y ruta omitidos; recepción SAT no confirmada)";
}

internal sealed class SubmissionRecoveryView
{
    internal string Summary { get; private set; } = "Sin registro abierto.";
    internal string RequestId { get; private set; } = "";

    internal void Clear()
    {
        Summary = "Sin registro abierto.";
        RequestId = "";
    }

    internal void Open(
        string path,
        SatMassDownloadRequest expected)
    {
        // Resetting first means a failed Open leaves the empty defaults instead of an earlier
        // attempt's values.
        Clear();
        var journal = new SubmissionAttemptJournal(path);
        journal.ValidateFor(expected);
        // A receipt and an outcome for the same attempt are contradictory evidence; this is
        // rechecked after each load because files may appear in the meantime.
        void RejectConflict()
        {
            if (Present(".receipt") && Present(".outcome"))
                throw new InvalidDataException(
                    "Hay acuse y resultado sin seguimiento para el mismo intento. " +
                    "Requiere revisión; no reenviar ni borrar evidencias.");
        }

        // Checks only the file system, for a file or a directory at path + suffix.
        bool Present(string suffix)
            => File.Exists(path + suffix)
                || Directory.Exists(path + suffix);

        RejectConflict();
        try
        {
            // A receipt wins: its request id lets tracking continue, never resubmission.
            var receipt = new EncryptedSubmissionReceiptStore()
                .Load(journal, expected);
            RejectConflict();
            RequestId = receipt.CreateHistory().RequestId;
            Summary =
                "Acuse local recuperado: hay un identificador para continuar " +
                "el seguimiento, no para reenviar. No confirma disponibilidad " +
                "de paquetes, descarga ni aceptación real SAT.";
        }
        catch (FileNotFoundException)
        {
            // The journal is revalidated before each fallback step, so a journal that changed in
            // between stops the lookup.
            journal.ValidateFor(expected);
            try
            {
                var outcome = new EncryptedSubmissionOutcomeStore()
                    .Load(journal, expected);
                RejectConflict();
                Summary = outcome.Summary;
                return;
            }
            catch (FileNotFoundException)
            {
                journal.ValidateFor(expected);
            }
            // With neither a receipt nor an outcome, only the journal shows that an attempt was
            // prepared, so the summary warns against resending or deleting it.
            Summary = "Existe un registro previo pero falta el acuse guardado. " +
                "Recepción SAT no confirmada. No reenvíes automáticamente ni " +
                "borres el registro para intentar de nuevo.";
        }
    }
}
