/*
 * Builds rental income tax working-paper captures, checks loaded ones against per-version rules,
 * and stores each as a four-byte header followed by a CurrentUser DPAPI blob of its JSON. Capture
 * and CaptureLinked run the tax calculation and the identity checks before returning a record.
 * SaveNew validates again, encrypts, writes a uniquely named temp file and moves it to a name that
 * must not exist yet. Load checks size and header, decrypts, and hands the plaintext to
 * DeserializeValidated, which rejects unknown JSON members and reruns Validate. Plaintext buffers
 * are zeroed once they have been encrypted or parsed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Stores rental income tax working-paper captures encrypted for the current
/// Windows user and revalidates them when loaded.
/// </summary>
public sealed partial class EncryptedRentalWorkingPaperStore
{
    
    /// <summary>
    /// Header written first by SaveNew; Load compares the first four bytes with it before trying to
    /// decrypt.
    /// </summary>
    private static readonly byte[] Magic = "CFR1"u8.ToArray();
    /// <summary>
    /// Passed as DPAPI entropy to both Protect and Unprotect, so a blob only decrypts with these
    /// exact bytes; changing them makes existing files unreadable.
    /// </summary>
    private static readonly byte[] Purpose =
        "ControlCfdiFiscal.RentalWorkingPaper.v1"u8.ToArray();

    /// <summary>Creates a new version 2 capture.</summary>
    public static SavedRentalWorkingPaper Capture(
        RentalIsrWorkingPaperInput input,
        RentalTaxpayerIdentity identity)
    {
        // The calculation's result is discarded; it is called so that invalid input throws before
        // any capture is built.
        RentalIsrWorkingPaper.Calculate(input);
        AssistedRentalIsrInput tax = input.TaxInput;
        ArgumentNullException.ThrowIfNull(identity);
        identity.Validate(tax.Year, tax.Month);
        // Version 2 with an identity and no predial link is the combination Validate requires for
        // version 2. SavedUtc comes from UtcNow, so its offset is zero as Validate demands.
        return new SavedRentalWorkingPaper(
            2,
            tax.Year,
            tax.Month,
            tax.Currency,
            tax.CollectedIncomeWithoutVat,
            tax.ReviewedDeductions,
            tax.ReviewedWithheldIsr,
            input.Method,
            input.ReviewedPredial,
            DateTimeOffset.UtcNow,
            "PF-ARRENDAMIENTO-PAPEL-2026-v1",
            "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1",
            "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4") { Identity = identity };
    }

    /// <summary>Validates a loaded version 1, 2 or 3 capture.</summary>
    public static void Validate(SavedRentalWorkingPaper capture)
    {
        // Accepts a non-blank string of at most 128 characters with no control characters.
        bool SafeVersion(string value) =>
            !string.IsNullOrWhiteSpace(value) &&
            value.Length <= 128 &&
            !value.Any(char.IsControl);

        ArgumentNullException.ThrowIfNull(capture);
        // A null hash makes `?.Length` null, which is not 64, so the hex check after it never sees
        // null.
        if (capture.FormatVersion is not (1 or 2 or 3) ||
            capture.SavedUtc == default ||
            capture.SavedUtc.Offset != TimeSpan.Zero ||
            !SafeVersion(capture.WorkingPaperVersion) ||
            !SafeVersion(capture.TaxRuleVersion) ||
            capture.TariffSourceSha256?.Length != 64 ||
            !capture.TariffSourceSha256.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException(
                "Formato o referencia del papel de trabajo incompatible.");
        }

        // && binds tighter than ||, so each pair is one rule: version 1 has no identity, versions
        // 2 and 3 have one, and only version 3 has a predial link. Example: a version 2 capture
        // carrying a link fails the third pair.
        if (capture.FormatVersion == 1 &&
                capture.Identity is not null ||
            capture.FormatVersion >= 2 &&
                capture.Identity is null ||
            capture.FormatVersion < 3 &&
                capture.PredialLink is not null ||
            capture.FormatVersion == 3 &&
                capture.PredialLink is null)
        {
            throw new InvalidDataException(
                "Identidad incompatible con la versión de captura.");
        }

        capture.Identity?.Validate(capture.Year, capture.Month);
        RentalPredialLink? link = capture.PredialLink;
        if (link is not null)
        {
            RentalPredialMonthlyBridge.ValidateLink(link);
            // A link is accepted only with the optional 35 percent method, the same year and
            // month, predial equal to the assigned amount, and a review time no later than the
            // save time.
            if (capture.Method != RentalDeductionMethod.Optional35Percent ||
                capture.Year != link.Year ||
                capture.Month != link.Month ||
                capture.Predial != link.AssignedAmount ||
                link.ReviewedUtc > capture.SavedUtc)
            {
                throw new InvalidDataException(
                    "El vínculo no corresponde al papel mensual.");
            }
        }

        // Rebuilds the calculation input from the stored fields so a tampered or inconsistent
        // amount throws here, just as it would have at capture time.
        RentalIsrWorkingPaper.Calculate(new RentalIsrWorkingPaperInput(
            new AssistedRentalIsrInput(
                capture.Year,
                capture.Month,
                capture.Currency,
                capture.Income,
                capture.ActualDeductions,
                capture.WithheldIsr,
                true,
                false),
            capture.Method,
            capture.Predial,
            true,
            capture.Method == RentalDeductionMethod.Optional35Percent));
    }

    /// <summary>
    /// Reads a capture as SaveNew writes it, refusing unknown members, and revalidates it with
    /// Validate; any failure is reported as incompatible data.
    /// </summary>
    internal static SavedRentalWorkingPaper DeserializeValidated(byte[] plain)
    {
        try
        {
            SavedRentalWorkingPaper capture = JsonSerializer.Deserialize<SavedRentalWorkingPaper>(plain,
                new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException("Captura vacía.");
            Validate(capture);
            return capture;
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            throw new InvalidDataException("Captura de arrendamiento incompatible o inconsistente.", error);
        }
    }

    public static SavedRentalWorkingPaper CaptureLinked(
        RentalIsrWorkingPaperInput input,
        RentalTaxpayerIdentity identity,
        RentalPredialLink link)
    {
        RentalPredialMonthlyBridge.ValidateLink(link);
        // Capture yields version 2; switching to 3 and attaching the link happen before the single
        // Validate call, which checks them together.
        SavedRentalWorkingPaper capture = Capture(input, identity) with
        {
            FormatVersion = 3
        };
        // AllocationIds is copied into a new array and wrapped read-only, so later changes to the
        // caller's collection do not reach the capture.
        capture = capture with { PredialLink = link with
        {
            AllocationIds = Array.AsReadOnly(link.AllocationIds.ToArray())
        } };
        Validate(capture);
        return capture;
    }

    /// <summary>
    /// Resolves the path, requires the .cfrenta extension (case-insensitive) and checks its
    /// ancestors; exists tells that check whether the file should already be there.
    /// </summary>
    private static string PathFor(string path, bool exists)
    {
        string absolute = AccountingSourceInspector.LocalPath(path);
        if (!absolute.EndsWith(".cfrenta", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Usa la extensión .cfrenta.");
        }

        AccountingSourceInspector.RequirePlainAncestors(absolute, exists);
        return absolute;
    }

    /// <summary>Creates a new encrypted current-user capture of version 1-3.</summary>
    public void SaveNew(string path, SavedRentalWorkingPaper capture)
    {
        Validate(capture);
        string absolute = PathFor(path, false);
        if (File.Exists(absolute) || Directory.Exists(absolute))
        {
            throw new IOException("Elige un nombre nuevo: no se sobrescriben capturas.");
        }

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(capture);
        byte[] encrypted;
        // CurrentUser scope means only the same Windows account can decrypt; plain is zeroed even
        // if Protect throws.
        try { encrypted = ProtectedData.Protect(plain, Purpose,
            DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }

        string temp = absolute + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool created = false;
        try
        {
            // CreateNew fails if the temp name exists; created becomes true only after the open
            // succeeds, so the cleanup never deletes a file this call did not create.
            using (var out_ = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                out_.Write(Magic);
                out_.Write(encrypted);
                out_.Flush(flushToDisk: true);
            }

            // Ancestors are checked again just before the move, since they could change while the
            // temp file was written.
            AccountingSourceInspector.RequirePlainAncestors(absolute, false);
            // With overwrite false, a target that appeared meanwhile makes Move throw; the finally
            // then removes the temp file.
            File.Move(temp, absolute, overwrite: false);
        }
        finally
        {
            // After a successful move the temp name no longer exists, so nothing is deleted.
            if (created && File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Loads and revalidates an encrypted version 1-3 capture.</summary>
    public SavedRentalWorkingPaper Load(string path)
    {
        using var input = new FileStream(
            PathFor(path, true), FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // At least 5 bytes, header plus one ciphertext byte; at most 64 KiB.
        if (input.Length is < 5 or > 64 * 1024)
        {
            throw new InvalidDataException("Tamaño de captura incompatible.");
        }

        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual(Magic))
        {
            throw new InvalidDataException(
                "No es una captura de arrendamiento compatible.");
        }

        // Decryption errors, such as a file from another Windows account, propagate without being
        // wrapped.
        byte[] plain = ProtectedData.Unprotect(
            bytes.AsSpan(4).ToArray(),
            Purpose,
            DataProtectionScope.CurrentUser);
        try { return DeserializeValidated(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
