/*
 * Checks two core jobs and one identity rule. The batch importer must count duplicate files
 * without storing them twice. The trial policy must enforce its taxpayer limit, its clock-rollback
 * refusal and its expiry. The certificate comparer must read an RFC from a certificate subject.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Licensing;

namespace ControlCfdiFiscal.Tests;

public class CoreJobsTests
{
    const string Rfc = "AAA010101AAA";

    [Fact]
    public void BatchImportAddsTwoInvoicesAndReportsTheDuplicate()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        byte[] first = CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", Rfc, "XAXX010101000", 1000m);
        File.WriteAllBytes(Path.Combine(folder, "a.xml"), first);
        File.WriteAllBytes(Path.Combine(folder, "b.xml"), CfdiSamples.Invoice("66666666-7777-8888-9999-000000000000", "XEXX010101000", Rfc, 250m));
        // c.xml has the same bytes as a.xml, so it repeats the UUID and must be reported as a
        // duplicate rather than added.
        File.WriteAllBytes(Path.Combine(folder, "c.xml"), first);
        var dossier = new Dossier { Profile = new TaxpayerProfile(Rfc, TaxpayerKind.PersonaMoral, 2025, 3) };

        var result = new XmlBatchImporter().Import(dossier, [folder], "prueba");

        // Three files are reviewed, but only two distinct documents are kept.
        Assert.Equal(3, result.EntriesReviewed);
        Assert.Equal(2, dossier.Documents.Count);
        Assert.Single(dossier.Outcomes, o => o.Status == "Duplicado");
        // 1000 plus 16 % VAT gives 1160.
        Assert.Equal(1160m, dossier.Documents.Single(d => d.Document.Uuid.StartsWith("1111")).Document.Total);
    }

    [Fact]
    public void TrialLastsSevenDaysForFiveTaxpayersAndRefusesRollback()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var state = TrialPolicy.Activate(start);
        foreach (var rfc in new[] { "AAA010101AA1", "AAA010101AA2", "AAA010101AA3", "AAA010101AA4", "AAA010101AA5" })
            state = TrialPolicy.BeginTaxpayerWork(state, rfc, start.AddDays(1)).State;

        Assert.Equal(TrialResult.TaxpayerLimitReached, TrialPolicy.BeginTaxpayerWork(state, "AAA010101AA6", start.AddDays(2)).Result);
        Assert.Equal(TrialResult.Allowed, TrialPolicy.BeginTaxpayerWork(state, "AAA010101AA1", start.AddDays(2)).Result);
        // The latest observed time is day 1, because of the loop. A check 23 hours after
        // activation is earlier than that, so it counts as a clock rollback.
        Assert.Equal(TrialResult.ClockRollback, TrialPolicy.Check(state, start.AddHours(23)).Result);
        // Exactly seven days after activation the trial already counts as expired.
        Assert.Equal(TrialResult.Expired, TrialPolicy.Check(state, start.AddDays(7)).Result);
    }
}

public class CertificateRfcTests
{
    [Fact]
    public void ASimpleCertificateRfcIsComparedWithTheCapturedOne()
    {
        var builder = new System.Security.Cryptography.X509Certificates.X500DistinguishedNameBuilder();
        builder.Add("2.5.4.45", "AAA010101AAA", System.Formats.Asn1.UniversalTagNumber.UTF8String);
        byte[] subject = builder.Build().RawData;

        Assert.Equal(CertificateRfcMatch.Coincide, CertificateRfcIdentity.CompareSubject(subject, "AAA010101AAA"));
        Assert.Equal(CertificateRfcMatch.Distinto, CertificateRfcIdentity.CompareSubject(subject, "BBB010101BBB"));
    }
}
