/*
 * Drives MainViewModel as the window would, through a stub IUserDialogs whose folder picker
 * returns a temporary folder holding one March 2026 sale and one purchase. Each test first awaits
 * Imported and then checks the rows, the capture and voiding of manual payments, the refusal of
 * invalid input and the coverage reviews. A last test runs the local diagnostic with its workbook
 * probe.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal.Tests;

public class MainViewModelTests
{
    const string Rfc = "AAAA010101AAA";
    const string Sale = "11111111-2222-3333-4444-555555555555";
    const string Purchase = "66666666-7777-8888-9999-000000000000";

    /// <summary>
    /// Only SelectXmlFolder returns something useful; every other dialog answers empty or false.
    /// </summary>
    sealed class Dialogs(string folder) : IUserDialogs
    {
        public string[] SelectXmlFiles() => [];
        public string SelectXmlFolder() => folder;
        public string SaveDossier(string suggestedName) => "";
        public string OpenDossier() => "";
        public string SaveExcel(string suggestedName) => "";
        public bool ConfirmReplaceSession() => false;
        public bool ConfirmSatQuery() => false;
        public string SelectPortablePath(bool exporting) => "";
        public char[] RequestPortablePassword(bool exporting) => [];
    }

    /// <summary>A PF 2026 model that has imported a folder with one sale and one purchase of March.</summary>
    static async Task<MainViewModel> Imported()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "venta.xml"), CfdiSamples.Invoice(Sale, Rfc, "XAXX010101000", 1000m, "2026-03-10T10:00:00"));
        File.WriteAllBytes(Path.Combine(folder, "compra.xml"), CfdiSamples.Invoice(Purchase, "XEXX010101000", Rfc, 250m, "2026-03-12T10:00:00"));
        // The profile is set before importing, since the import runs against this RFC, kind, year
        // and month.
        var model = new MainViewModel(new Dialogs(folder)) { Rfc = Rfc, Kind = TaxpayerKind.PersonaFisica, Year = 2026, Month = 3 };
        await model.ImportFolderAsync();
        return model;
    }

    [Fact]
    public async Task ImportingAFolderFillsTheRows()
    {
        var model = await Imported();

        Assert.Equal(2, model.Rows.Count);
        // 1000 plus 160 VAT gives 1160, and 250 plus 40 gives 290.
        Assert.Equal(1160m, model.Rows.Single(x => x.Uuid == Sale).Total);
        Assert.Equal(290m, model.Rows.Single(x => x.Uuid == Purchase).Total);
        Assert.False(model.IsBusy);
        // After an import the profile can no longer be edited.
        Assert.False(model.CanEditProfile);
    }

    [Fact]
    public async Task ManualPaymentIsCapturedAndVoidedKeepingTheOriginal()
    {
        var model = await Imported();
        var sale = model.Rows.Single(x => x.Uuid == Sale);

        // The payment is tied to both the UUID and the SHA-256 of the imported entry.
        model.CaptureManualPayment(Sale, sale.Entry.Sha256, new DateTime(2026, 3, 20), 1160m, "MXN", "Transferencia 123", "");
        var evidence = Assert.Single(model.ManualPaymentsFor(Sale));
        Assert.False(model.ManualPaymentIsVoided(evidence.Id));

        model.VoidManualPayment(evidence.Id, "Capturada por error");

        // Voiding keeps the evidence under the same id and only marks it as voided.
        Assert.Equal(evidence.Id, Assert.Single(model.ManualPaymentsFor(Sale)).Id);
        Assert.True(model.ManualPaymentIsVoided(evidence.Id));
    }

    [Theory]
    [InlineData("", 1160, "Referencia, nota, motivo o responsable inválido")]
    [InlineData("Transferencia 123", 0, "Fecha, importe o registro inválido")]
    public async Task InvalidManualPaymentIsRefused(string reference, int amount, string message)
    {
        var model = await Imported();
        var sale = model.Rows.Single(x => x.Uuid == Sale);

        var error = Assert.Throws<ArgumentException>(() =>
            model.CaptureManualPayment(Sale, sale.Entry.Sha256, new DateTime(2026, 3, 20), amount, "MXN", reference, ""));

        Assert.StartsWith(message, error.Message);
        // A refused capture stores nothing.
        Assert.Empty(model.ManualPaymentsFor(Sale));
    }

    [Fact]
    public async Task CoverageReviewRegistersForTheMonth()
    {
        var model = await Imported();

        // The review is prepared for ISR in the model's month, March.
        var candidate = model.PrepareCoverageReview(model.Month, CoverageObligation.Isr);
        model.RegisterCoverageReview(candidate, CoverageReviewExtent.FaltantesDocumentados, "Revisé los XML de marzo; faltan estados de cuenta.");

        var review = Assert.Single(model.CoverageReviews());
        Assert.Equal(3, review.Review.Source.Month);
        // Registering a review does not give it fiscal approval.
        Assert.Equal(CoverageReviewState.RegistradaSinAprobacionFiscal, review.State);
    }

    [Fact]
    public void LocalDiagnosticPassesTheSampleWorkbookCheck()
    {
        // The Windows encryption probe is replaced (DPAPI is Windows only); the workbook probe is the
        // program's own: three captured entries through GeneralExcelConverter, then the sheet check.
        var report = ControlCfdiFiscal.Services.LocalImporterDiagnostic.RunWith(() => { }, () => { }, ControlCfdiFiscal.Services.LocalImporterDiagnostic.ProbeWorkbook);
        Assert.True(report.Checks.Single(x => x.Code == "XML_EXCEL").Passed);
    }
}
