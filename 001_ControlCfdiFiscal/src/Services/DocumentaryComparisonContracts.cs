/*
 * Stores and reloads a pair of captured accounting amounts, one from a working paper and one from
 * a filed declaration, as a file protected with Windows DPAPI for the current user. SaveNew
 * validates the capture, serializes it to JSON, protects it with a fixed purpose value and writes
 * a four-byte marker plus ciphertext to a temporary file, which is then moved into place without
 * overwriting. Load reverses these steps. DeserializeValidated checks the exact JSON shape before
 * deserializing, then runs the same Validate used at save time, so saving and loading apply one
 * set of rules.
 */
using System.IO;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed record CapturedAccountingAmount(LocalAccountingSource Source, string Locator, string DocumentVersion, decimal? Amount)
{
    /// <summary>
    /// The source's recorded Sha256 is the expected hash and the caller supplies the observed one;
    /// Validate passes the same recorded hash for both.
    /// </summary>
    public AccountingAmountEvidence Evidence(AccountingEvidenceRole role, AccountingComparisonScope scope, string observedHash, bool confirmed, bool dependenciesPending)
        => new(role, scope, Source.Sha256, observedHash, Locator, DocumentVersion, Amount, confirmed, dependenciesPending);
}

/// <summary>
/// Validate accepts only FormatVersion 1 and a SavedUtc with a zero offset.
/// </summary>
public sealed record SavedDocumentaryComparison(int FormatVersion, AccountingComparisonScope Scope, CapturedAccountingAmount WorkingPaper, CapturedAccountingAmount Declaration, DateTimeOffset SavedUtc);

public sealed partial class EncryptedDocumentaryComparisonStore
{
    /// <summary>
    /// Written as the first four bytes of every saved file; Load compares them before it tries to
    /// decrypt.
    /// </summary>
    private static readonly byte[] Magic = "CFM1"u8.ToArray();
    /// <summary>
    /// Passed as the optional entropy to both Protect and Unprotect, so data protected with any
    /// other purpose value fails to unprotect here.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.DocumentaryComparison.v1"u8.ToArray();

    public static void Validate(SavedDocumentaryComparison capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // The zero-offset check refuses a value such as 10:00 -06:00 even though it is the same
        // instant as 16:00 UTC.
        if (capture.FormatVersion != 1 || capture.Scope is null || capture.WorkingPaper is null || capture.Declaration is null || capture.SavedUtc == default || capture.SavedUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Captura documental incompleta.");

        AccountingSourceInspector.ValidateReference(capture.WorkingPaper.Source, AccountingEvidenceRole.WorkingPaper);
        AccountingSourceInspector.ValidateReference(capture.Declaration.Source, AccountingEvidenceRole.FiledDeclaration);

        // The comparison's result is not kept; only an exception from it stops the save or the
        // load. Both evidences use their stored hashes as observed, unconfirmed and with
        // dependencies pending.
        WorkingPaperDeclarationComparison.Compare(capture.Scope, [
            capture.WorkingPaper.Evidence(AccountingEvidenceRole.WorkingPaper, capture.Scope, capture.WorkingPaper.Source.Sha256, confirmed: false, dependenciesPending: true),
            capture.Declaration.Evidence(AccountingEvidenceRole.FiledDeclaration, capture.Scope, capture.Declaration.Source.Sha256, confirmed: false, dependenciesPending: true)
        ]);
    }

    public void SaveNew(string path, SavedDocumentaryComparison capture)
    {
        Validate(capture);
        var full = AccountingSourceInspector.LocalPath(path);
        // The extension is checked case-insensitively on the resolved path, so ".CFCOMP" is
        // accepted.
        if (!full.EndsWith(".cfcomp", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Usa la extensión .cfcomp.");
        AccountingSourceInspector.RequirePlainAncestors(full, false);
        var plain = JsonSerializer.SerializeToUtf8Bytes(capture);
        byte[] protectedData;
        // The plaintext JSON is zeroed in the finally block even when Protect throws.
        try { protectedData = System.Security.Cryptography.ProtectedData.Protect(plain, Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }

        // The random suffix gives a fresh temporary name beside the target, and CreateNew throws
        // instead of reusing an existing file.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var created = false;
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the stream opens, so the finally block never deletes a file that
                // this call did not create.
                created = true;
                output.Write(Magic);
                output.Write(protectedData);
                // Flush(true) pushes the bytes to disk before the move publishes the file.
                output.Flush(true);
            }
            // The ancestor check runs again just before the move, in case the directories changed
            // while the file was written.
            AccountingSourceInspector.RequirePlainAncestors(full, false);
            // With overwrite set to false, an existing target makes Move throw, and the finally
            // block then removes the temporary file.
            File.Move(temp, full, overwrite: false);
        }
        finally { if (created && File.Exists(temp)) File.Delete(temp); }
    }

    public SavedDocumentaryComparison Load(string path)
    {
        var full = AccountingSourceInspector.LocalPath(path);
        if (!full.EndsWith(".cfcomp", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Archivo no compatible.");
        AccountingSourceInspector.RequirePlainAncestors(full, true);
        using var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Five bytes is the four-byte marker plus at least one byte of ciphertext; the 65,536-byte
        // cap bounds the buffer and keeps the cast to int exact.
        if (input.Length is < 5 or > 65_536) throw new InvalidDataException("Tamaño de captura incompatible.");
        var envelope = new byte[(int)input.Length];
        input.ReadExactly(envelope);
        if (!envelope.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("Formato de captura incompatible.");
        // Only the bytes after the marker are copied out and unprotected.
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(envelope.AsSpan(4).ToArray(), Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The decrypted JSON is zeroed whether deserialization succeeds or throws.
        try { return DeserializeValidated(plain); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Checks the exact JSON shape first, then reads it with unknown members refused and runs
    /// Validate, so Load and the portable backup accept only what SaveNew writes.
    /// </summary>
    internal static SavedDocumentaryComparison DeserializeValidated(ReadOnlyMemory<byte> plain)
    {
        try
        {
            // Shape runs on a parsed document that is disposed before the typed deserialization,
            // and a depth limit of 16 bounds nesting.
            using (var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 16 })) Shape(document.RootElement);
            var capture = JsonSerializer.Deserialize<SavedDocumentaryComparison>(plain.Span, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException("Captura documental vacía.");
            Validate(capture);
            return capture;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Captura documental incompatible o inconsistente.", ex);
        }
    }

    /// <summary>
    /// Each expected name must appear exactly once. A repeated name fails because its second Remove
    /// returns false, and a name left in the set means a field is missing. Null is refused except
    /// for the single property named by nullable.
    /// </summary>
    private static void Fields(JsonElement element, string[] names, string? nullable = null)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Objeto requerido.");
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!expected.Remove(property.Name) || (property.Value.ValueKind == JsonValueKind.Null && property.Name != nullable))
                throw new InvalidDataException("Campos ausentes, duplicados o desconocidos.");
        if (expected.Count != 0) throw new InvalidDataException("Captura incompleta; no se sustituyen campos por cero.");
    }

    private static void Shape(JsonElement root)
    {
        Fields(root, [nameof(SavedDocumentaryComparison.FormatVersion), nameof(SavedDocumentaryComparison.Scope), nameof(SavedDocumentaryComparison.WorkingPaper), nameof(SavedDocumentaryComparison.Declaration), nameof(SavedDocumentaryComparison.SavedUtc)]);
        var scope = root.GetProperty(nameof(SavedDocumentaryComparison.Scope));
        Fields(scope, [nameof(AccountingComparisonScope.Profile), nameof(AccountingComparisonScope.StartMonth), nameof(AccountingComparisonScope.Obligation), nameof(AccountingComparisonScope.Measure), nameof(AccountingComparisonScope.Currency)]);
        var profile = scope.GetProperty(nameof(AccountingComparisonScope.Profile));
        Fields(profile, [nameof(TaxpayerProfile.Rfc), nameof(TaxpayerProfile.Kind), nameof(TaxpayerProfile.Year), nameof(TaxpayerProfile.Month), nameof(TaxpayerProfile.Period)]);
        var period = profile.GetProperty(nameof(TaxpayerProfile.Period));
        // The stored Period must equal Year and zero-padded Month, for example Year 2025 and Month
        // 3 give "2025-03". A non-string or non-integer value throws InvalidOperationException,
        // which DeserializeValidated wraps.
        if (period.GetString() != $"{profile.GetProperty(nameof(TaxpayerProfile.Year)).GetInt32()}-{profile.GetProperty(nameof(TaxpayerProfile.Month)).GetInt32():00}")
            throw new InvalidDataException("Periodo calculado inconsistente.");
        foreach (var pair in new[] { nameof(SavedDocumentaryComparison.WorkingPaper), nameof(SavedDocumentaryComparison.Declaration) })
        {
            var value = root.GetProperty(pair);
            // Amount is the only field allowed to be null, matching its decimal? type.
            Fields(value, [nameof(CapturedAccountingAmount.Source), nameof(CapturedAccountingAmount.Locator), nameof(CapturedAccountingAmount.DocumentVersion), nameof(CapturedAccountingAmount.Amount)], nameof(CapturedAccountingAmount.Amount));
            Fields(value.GetProperty(nameof(CapturedAccountingAmount.Source)), [nameof(LocalAccountingSource.Path), nameof(LocalAccountingSource.Sha256), nameof(LocalAccountingSource.Length), nameof(LocalAccountingSource.CapturedUtc)]);
        }
    }
}
