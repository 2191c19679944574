/*
 * Pairs a saved package ZIP with an encrypted local receipt, in two orders. SaveRecoverableNew
 * prepares the receipt first and writes the ZIP only after that call returns. SaveNew writes the
 * ZIP first, then reports a cancelled or failed receipt through the result outcome instead of
 * throwing for the listed exception types. Both methods refuse to run without consent to an
 * unencrypted archive.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed record PackageSaveResult(SavedPackageArchive Archive, PackageReceiptOutcome ReceiptOutcome)
{
    public bool Complete => ReceiptOutcome == PackageReceiptOutcome.Saved;
    /// <summary>
    /// This is false whatever the receipt outcome is.
    /// </summary>
    public bool SatProvenanceVerified => false;
    public string Message => ReceiptOutcome switch
    {
        PackageReceiptOutcome.Saved => "ZIP y registro local cifrado guardados. No acredita procedencia SAT.",
        PackageReceiptOutcome.CancelledAfterArchive => "ZIP conservado sin nuevo registro: se canceló después del guardado.",
        _ => "ZIP conservado, pero no se creó un nuevo registro cifrado. Reintenta el registro con otro destino válido."
    };
    public override string ToString() => Message;
}

public static class PackageSaveCoordinator
{
    public static PackageSaveResult SaveRecoverableNew(SatPackageDownloadAttempt attempt,
        SatVerificationHistory history, string archivePath, string receiptPath,
        bool consentToUnencryptedArchive, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!consentToUnencryptedArchive)
            throw new InvalidOperationException("Se requiere consentimiento para guardar el ZIP sin cifrar.");
        // This runs before the ZIP is written, so if PrepareNew throws, no archive is created.
        new EncryptedPackageReceiptStore().PrepareNew(receiptPath, attempt, history);
        return new PackageSaveResult(
            PackageArchiveStore.SaveAssociatedNewUnencrypted(attempt, history, archivePath, cancellation),
            PackageReceiptOutcome.Saved);
    }

    public static PackageSaveResult SaveNew(SatPackageDownloadAttempt attempt,
        SatVerificationHistory history, string archivePath, string receiptPath,
        bool consentToUnencryptedArchive, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!consentToUnencryptedArchive)
            throw new InvalidOperationException("Se requiere consentimiento para guardar el ZIP sin cifrar.");
        SavedPackageArchive archive = PackageArchiveStore.SaveAssociatedNewUnencrypted(
            attempt, history, archivePath, cancellation);
        // Cancellation after the ZIP exists returns a result instead of throwing, so the caller
        // still sees the saved archive.
        if (cancellation.IsCancellationRequested)
            return new PackageSaveResult(archive, PackageReceiptOutcome.CancelledAfterArchive);
        try
        {
            new EncryptedPackageReceiptStore().SaveNew(receiptPath, attempt, history, archive.Path);
            return new PackageSaveResult(archive, PackageReceiptOutcome.Saved);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return new PackageSaveResult(archive, PackageReceiptOutcome.Failed);
        }
    }
}
