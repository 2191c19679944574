/*
 * Exercises four storage paths: password-encrypted portable backups, both as raw bytes and as a
 * saved dossier file, version checking when a documentary batch is read from JSON, and detection
 * of a local accounting file rewritten after it was observed. Each test builds its input in memory
 * or in a fresh temporary directory, so the tests share only the password constant.
 */
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public class StorageTests
{
    const string Password = "respaldo-de-prueba-2026";

    [Fact]
    public void PortableBackupReadsBackAndRefusesAWrongPassword()
    {
        byte[] plain = "ControlCfdiFiscal.DossierBackup.v1\n{}"u8.ToArray();
        byte[] container = PortableBackupCipher.Encrypt(plain, Password);

        Assert.Equal(plain, PortableBackupCipher.Decrypt(container, Password));
        // A different password must make decryption throw, not return different bytes.
        Assert.Throws<CryptographicException>(() => PortableBackupCipher.Decrypt(container, "otra-contraseña-2026"));
    }

    [Fact]
    public void PortableDossierBackupLoadsTheSavedDossier()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "expediente.cfb");
        var store = new PortableDossierStore();
        // The dossier is saved encrypted with Password and then read back through the same store
        // instance.
        store.SaveNew(path, new Dossier { Profile = new TaxpayerProfile("AAA010101AAA", TaxpayerKind.PersonaMoral, 2025, 3) }, Password);

        Assert.Equal("AAA010101AAA", store.Load(path, Password).Profile.Rfc);
        Assert.Throws<CryptographicException>(() => store.Load(path, "otra-contraseña-2026"));
    }

    [Fact]
    public void DocumentaryBatchRefusesAnUnknownVersion()
    {
        // Only Version varies in this minimal batch: version 2 loads with no variants, while
        // version 9 is rejected.
        static byte[] Batch(int version) => System.Text.Encoding.UTF8.GetBytes(
            $$"""{"Version":{{version}},"Originals":[],"Outcomes":[],"Result":{"SourceFiles":0,"EntriesReviewed":0,"UniqueDocuments":0,"RejectedEntries":0,"WasCancelled":false},"Conflicts":null}""");

        Assert.Empty(DocumentaryBatchStore.DeserializeValidated(Batch(2)).Variants);
        Assert.Throws<InvalidDataException>(() => DocumentaryBatchStore.DeserializeValidated(Batch(9)));
    }

    [Fact]
    public async Task AccountingSourceNoticesAChangedFile()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "recibo.pdf");
        File.WriteAllText(path, "%PDF-1.4 recibo original");
        LocalAccountingSource source = await RentalPredialFiles.ObserveAsync(path, CancellationToken.None);
        AccountingSourceInspector.ValidateReference(source, AccountingEvidenceRole.ProofPdf);
        // The file is rewritten after it was observed, so leasing the observed source must throw
        // IOException.
        File.WriteAllText(path, "%PDF-1.4 recibo alterado");

        Assert.Throws<IOException>(() => RentalPredialFiles.Lease(source, CancellationToken.None).Dispose());
    }
}
