/*
 * Drives SAT mass download and CFDI status queries through the program's clients against the local
 * SatWebServiceStandIn, which serves XML files written into a temporary folder. Each test writes
 * its CFDI files, builds a Connection with a throwaway e.firma, then runs submit, verify, history
 * recording and package download as far as the case needs. The assertions read both the results
 * and the requests the service logged, covering token reuse, re-authentication after revocation,
 * rejected login and an empty month. xUnit makes a new instance per test, so each test gets its
 * own folder, and Dispose deletes it.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using ControlCfdiFiscal.Stubs.SatWebService;

namespace ControlCfdiFiscal.Tests;

/// <summary>
/// SAT mass download with e.firma through the program's transport (authentication, session,
/// submission, verification and package clients) against the local stand-in on 127.0.0.1.
/// The coordinators above it keep their files with DPAPI, so the tests stop at the transport.
/// </summary>
public sealed class SatDownloadTests : IDisposable
{
    const string Rfc = "EKU9003173C9", Supplier = "XAXX010101000";
    readonly string folder = Directory.CreateTempSubdirectory("sat-standin-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Writes the XML as UUID.xml in the shared folder and returns the same bytes for comparison
    /// with what is later served.
    /// </summary>
    byte[] Cfdi(string uuid, string issuer, string recipient, string date)
    {
        var xml = CfdiSamples.Invoice(uuid, issuer, recipient, 1000m, date);
        File.WriteAllBytes(Path.Combine(folder, uuid + ".xml"), xml);
        return xml;
    }

    /// <summary>A throwaway self-signed e.firma: RSA 2048, the RFC in x500UniqueIdentifier.</summary>
    static LocalRsaCredential Efirma(string rfc)
    {
        // The RSA key is disposed when this method returns, after its encrypted export.
        using var rsa = RSA.Create(2048);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName("CONTRIBUYENTE DE PRUEBA");
        name.Add("2.5.4.45", rfc, UniversalTagNumber.PrintableString);
        var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Key usage is marked critical and limited to signing and non-repudiation.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        // Validity runs from one day before now to 30 days after, so the credential is current
        // when it is loaded.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // The private key is exported as PKCS#8 encrypted with AES-256-CBC, SHA-256 and 2048
        // iterations, under the password the load call then uses.
        var key = rsa.ExportEncryptedPkcs8PrivateKey("prueba", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
        return LocalRsaCredential.Load(certificate.RawData, key, "prueba", DateTimeOffset.UtcNow);
    }

    /// <summary>The clients and the authenticated transport, built as SatDesktopDownload builds them.</summary>
    sealed class Connection : IAsyncDisposable
    {
        readonly SatAuthenticationClient auth; readonly ExperimentalSatSubmissionClient submit;
        readonly ExperimentalSatVerificationClient verify; readonly ExperimentalSatPackageClient download;
        internal LocalRsaCredential Credential { get; } = Efirma(Rfc);
        internal GeneralSatAuthenticatedTransport Transport { get; }
        internal Connection(SatWebServiceStandIn sat)
        {
            // Each client gets its own handler from the same service instance, so all of their
            // requests land in sat.Requests.
            auth = new(sat.CreateHandler()); submit = new(sat.CreateHandler()); verify = new(sat.CreateHandler()); download = new(sat.CreateHandler());
            // The one-minute reuse window lets a token SAT has accepted serve later calls in the
            // same test.
            Transport = new(Rfc, Credential, auth, submit, verify, download, reuseWindow: TimeSpan.FromMinutes(1));
        }
        public async ValueTask DisposeAsync()
        {
            // The transport is disposed first, then the clients in reverse order of creation, and
            // the credential last.
            await Transport.DisposeAsync();
            download.Dispose(); verify.Dispose(); submit.Dispose(); auth.Dispose(); Credential.Dispose();
        }
    }

    /// <summary>
    /// Requests received CFDI for March 2025. The service later logs this as 2025-03-01T00:00:00
    /// through 2025-03-31T23:59:59.
    /// </summary>
    static SatMassDownloadRequest ReceivedInMarch() =>
        SatMassDownloadRequest.ForMonth(new TaxpayerProfile(Rfc, TaxpayerKind.PersonaMoral, 2025, 3), SatDownloadDirection.Recibidos);

    [Fact]
    public async Task OneRfcReceivedMonth_EndsInAPackageWithTheServedXml()
    {
        // The first and last moments of March check both ends of the range.
        var first = Cfdi("11111111-1111-4111-8111-111111111111", Supplier, Rfc, "2025-03-01T00:00:00");
        var last = Cfdi("22222222-2222-4222-8222-222222222222", Supplier, Rfc, "2025-03-31T23:59:00");
        // Dated in April, this one is outside the month and must not be served.
        Cfdi("33333333-3333-4333-8333-333333333333", Supplier, Rfc, "2025-04-01T00:00:00");
        // Issued by Rfc rather than received, so a request for received CFDI excludes it.
        Cfdi("44444444-4444-4444-8444-444444444444", Rfc, Supplier, "2025-03-15T12:00:00");
        using var sat = new SatWebServiceStandIn(folder);
        await using var connection = new Connection(sat);

        var request = ReceivedInMarch();
        var submitted = await connection.Transport.SubmitAsync(request);
        Assert.Null(submitted.Failure);
        var verification = submitted.Value!.Verification!;
        var attempt = await connection.Transport.VerifyAsync(verification);
        Assert.Equal(SatDownloadRequestState.Terminada, attempt.Response!.State);
        Assert.Equal(2, attempt.Response.CfdiCount);
        // The history is built from the verification, and recording the attempt gives it the
        // package ids to download.
        var history = verification.CreateHistory();
        history.Record(attempt);
        // The context names the single package the service reported, with a no-op callback.
        using var context = new SatPackageDownloadContext("criterio", history.RequestId, history.RequesterRfc,
            Assert.Single(attempt.Response.PackageIds), () => { });
        // context.Reserve is passed as the reservation step, which lets the context mark that
        // transport has started.
        var package = await connection.Transport.DownloadPreparedAsync(context, history, context.Reserve);

        Assert.True(package.TransportStarted && context.TransportStarted);
        using var zip = new ZipArchive(new MemoryStream(package.Value!.Response!.Archive));
        // Each zip entry is read fully into bytes so it can be compared with the files written by
        // Cfdi.
        var served = zip.Entries.Select(e => { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }).ToArray();
        Assert.Equal(2, served.Length);
        Assert.Contains(served, x => x.SequenceEqual(first));
        Assert.Contains(served, x => x.SequenceEqual(last));
        Assert.Contains(sat.Requests, r => r is { Operation: "SolicitaDescargaRecibidos", Rfc: Rfc, From: "2025-03-01T00:00:00", Through: "2025-03-31T23:59:59", Direction: "Recibidos", Type: "CFDI" });
        // One token served the three operations: it is reused once SAT accepted it.
        Assert.Single(sat.Requests, r => r.Operation == "Autentica");
    }

    [Fact]
    public async Task ConsultaCfdi_ReportsVigenteAndCancelado()
    {
        var valid = Cfdi("55555555-5555-4555-8555-555555555555", Supplier, Rfc, "2025-03-05T09:00:00");
        var cancelled = Cfdi("66666666-6666-4666-8666-666666666666", Supplier, Rfc, "2025-03-06T09:00:00");
        // The second argument lists UUIDs that the service reports as cancelled.
        using var sat = new SatWebServiceStandIn(folder, ["66666666-6666-4666-8666-666666666666"]);
        using var client = new SatQueryClient(sat.CreateHandler());
        // Queries one imported document and turns the raw response into its document state.
        async Task<SatDocumentState> State(byte[] xml) => SatResponseInterpreter.Interpret(
            await client.QueryAsync(new ImportedDocument { Document = new CfdiReader().Read(xml) }, default)).DocumentState;

        Assert.Equal(SatDocumentState.Vigente, await State(valid));
        Assert.Equal(SatDocumentState.Cancelado, await State(cancelled));
    }

    [Fact]
    public async Task RejectedAuthentication_StopsBeforeAnyRequestIsSent()
    {
        // RejectAuthentication makes the service refuse the login step.
        using var sat = new SatWebServiceStandIn(folder) { RejectAuthentication = true };
        await using var connection = new Connection(sat);

        var submitted = await connection.Transport.SubmitAsync(ReceivedInMarch());

        Assert.Equal("AUTENTICACION_RECHAZADA", submitted.Failure);
        // TransportStarted stays false and no download request is logged, because the failure
        // happens before submission.
        Assert.False(submitted.TransportStarted);
        Assert.DoesNotContain(sat.Requests, r => r.Operation.StartsWith("SolicitaDescarga", StringComparison.Ordinal));
    }

    [Fact]
    public async Task TokenRejectedByTheService_IsDroppedAndTheNextCallAuthenticatesAgain()
    {
        Cfdi("77777777-7777-4777-8777-777777777777", Supplier, Rfc, "2025-03-20T10:00:00");
        using var sat = new SatWebServiceStandIn(folder);
        await using var connection = new Connection(sat);
        var verification = (await connection.Transport.SubmitAsync(ReceivedInMarch())).Value!.Verification!;

        // Revoking the tokens makes the cached token invalid while the transport still holds it.
        sat.RevokeTokens();
        var refused = await connection.Transport.VerifyAsync(verification);
        var retried = await connection.Transport.VerifyAsync(verification);

        Assert.Equal("AUTENTICACION_RECHAZADA", refused.Failure);
        // The first verify reports the rejection with HTTP 401 and drops the cached token. The
        // next call therefore authenticates again.
        Assert.Equal(401, refused.HttpStatus);
        Assert.Equal("5000", retried.Response!.RequestCode);
        // Two Autentica requests in total: one for the submission and one for the retry after the
        // revocation.
        Assert.Equal(2, sat.Requests.Count(r => r.Operation == "Autentica"));
    }

    [Fact]
    public async Task MonthWithoutReceivedCfdi_Answers5004AndNoPackageCanBeRequested()
    {
        // The only CFDI is issued by Rfc, so there is nothing received in March.
        Cfdi("88888888-8888-4888-8888-888888888888", Rfc, Supplier, "2025-03-20T10:00:00");
        using var sat = new SatWebServiceStandIn(folder);
        await using var connection = new Connection(sat);
        var verification = (await connection.Transport.SubmitAsync(ReceivedInMarch())).Value!.Verification!;

        var attempt = await connection.Transport.VerifyAsync(verification);
        var history = verification.CreateHistory();
        history.Record(attempt);
        // The package id is built from the request id because verification returned none.
        using var context = new SatPackageDownloadContext("criterio", history.RequestId, history.RequesterRfc, history.RequestId + "_01", () => { });

        Assert.Equal(SatDownloadRequestState.Rechazada, attempt.Response!.State);
        Assert.Equal("5004", attempt.Response.RequestCode);
        Assert.False(history.CanRequestPackages);
        // The history forbids packages, so the download throws before any transport and the
        // service never logs a Descargar request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => connection.Transport.DownloadPreparedAsync(context, history, context.Reserve));
        Assert.False(context.TransportStarted);
        Assert.DoesNotContain(sat.Requests, r => r.Operation == "Descargar");
    }
}
