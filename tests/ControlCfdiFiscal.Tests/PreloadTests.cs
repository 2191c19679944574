/*
 * Covers the preload and declaration-support paths. These are the PM 601 and RESICO PF preloads
 * built from CFDI folders, state payroll tax (ISN) per site, the DIOT text layout and record
 * grouping, the VAT balance, and argument checks on folder reads. Most tests write sample XML into
 * a new temporary folder, read it into a dossier, build captures or decisions keyed by period, run
 * the calculator and compare traced amounts. The only values the tests share are the RFC
 * constants, and each test makes its own folder and captures.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Diot;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Core.StateTaxes;

namespace ControlCfdiFiscal.Tests;

public class PreloadTests
{
    /// <summary>
    /// Company has the 12-character form used with PersonaMoral and Person the 13-character form
    /// used with PersonaFisica. Client and Supplier are the counterparties on the sample invoices.
    /// </summary>
    const string Company = "AAA010101AAA", Person = "AAAA010101AAA", Client = "CCC010101CCC", Supplier = "BBB010101BBB";

    /// <summary>
    /// Writes each named byte array into a new temporary directory and returns its path. With no
    /// arguments it gives an empty folder, which the last test relies on, and the folders are not
    /// deleted afterwards.
    /// </summary>
    static string Folder(params (string Name, byte[] Xml)[] files)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, xml) in files) File.WriteAllBytes(Path.Combine(folder, name), xml);
        return folder;
    }

    /// <summary>
    /// One payroll receipt of type N carries two nomina12 complements under a single UUID. The 601
    /// preload counts it as a blocked payroll item instead of adding it to the sums.
    /// </summary>
    static byte[] PayrollWithTwoComplements(string uuid, string issuer) => System.Text.Encoding.UTF8.GetBytes($"""
        <?xml version="1.0" encoding="utf-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:nomina12="http://www.sat.gob.mx/nomina12" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Fecha="2025-01-31T10:00:00" SubTotal="15000.00" Descuento="1500.00" Moneda="MXN" Total="13500.00" TipoDeComprobante="N" Exportacion="01" MetodoPago="PUE" LugarExpedicion="64000" NoCertificado="00001000000500000000" Certificado="x" Sello="x">
          <cfdi:Emisor Rfc="{issuer}" Nombre="EMISOR" RegimenFiscal="601"/>
          <cfdi:Receptor Rfc="AAAA010101AAA" Nombre="TRABAJADOR" DomicilioFiscalReceptor="64000" RegimenFiscalReceptor="605" UsoCFDI="CN01"/>
          <cfdi:Conceptos><cfdi:Concepto ClaveProdServ="84111505" Cantidad="1" ClaveUnidad="ACT" Descripcion="Pago de nómina" ValorUnitario="15000.00" Importe="15000.00" Descuento="1500.00" ObjetoImp="01"/></cfdi:Conceptos>
          <cfdi:Complemento>
            <nomina12:Nomina Version="1.2" TipoNomina="O" FechaPago="2025-01-31" FechaInicialPago="2025-01-01" FechaFinalPago="2025-01-31" NumDiasPagados="31" TotalPercepciones="10000.00" TotalDeducciones="1000.00">
              <nomina12:Receptor NumEmpleado="1" TipoRegimen="02"/>
              <nomina12:Percepciones TotalSueldos="10000.00" TotalGravado="10000.00" TotalExento="0.00"><nomina12:Percepcion TipoPercepcion="001" Clave="001" Concepto="Sueldo" ImporteGravado="10000.00" ImporteExento="0.00"/></nomina12:Percepciones>
              <nomina12:Deducciones TotalImpuestosRetenidos="1000.00"><nomina12:Deduccion TipoDeduccion="002" Clave="002" Concepto="ISR" Importe="1000.00"/></nomina12:Deducciones>
            </nomina12:Nomina>
            <nomina12:Nomina Version="1.2" TipoNomina="E" FechaPago="2025-01-31" FechaInicialPago="2025-01-31" FechaFinalPago="2025-01-31" NumDiasPagados="1" TotalPercepciones="5000.00" TotalDeducciones="500.00">
              <nomina12:Receptor NumEmpleado="1" TipoRegimen="02"/>
              <nomina12:Percepciones TotalSueldos="5000.00" TotalGravado="5000.00" TotalExento="0.00"><nomina12:Percepcion TipoPercepcion="038" Clave="038" Concepto="Bono" ImporteGravado="5000.00" ImporteExento="0.00"/></nomina12:Percepciones>
              <nomina12:Deducciones TotalImpuestosRetenidos="500.00"><nomina12:Deduccion TipoDeduccion="002" Clave="002" Concepto="ISR" Importe="500.00"/></nomina12:Deducciones>
            </nomina12:Nomina>
            <tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="2025-01-31T10:00:00" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="00001000000500000000" SelloSAT="y"/>
          </cfdi:Complemento>
        </cfdi:Comprobante>
        """);

    [Fact]
    public void Preload601FromAFolderGivesTheIsrAndIvaOfTheMonth()
    {
        // January: 100,000 invoiced and collected (PUE), 20,000 of expenses paid by transfer, and a
        // payroll receipt with two complements, left out of the sums and blocked for review.
        string folder = Folder(
            ("ingreso.xml", CfdiSamples.Invoice("11111111-1111-1111-1111-111111111111", Company, Client, 100_000m, "2025-01-15T10:00:00")),
            ("gasto.xml", CfdiSamples.Invoice("22222222-2222-2222-2222-222222222222", Supplier, Company, 20_000m, "2025-01-20T10:00:00")),
            ("nomina.xml", PayrollWithTwoComplements("99999999-9999-9999-9999-999999999999", Company)));
        // Read as a PersonaMoral for January 2025. The invoice issued by Company feeds income and
        // the one it received feeds expenses, as the asserted ISR and VAT show.
        var dossier = Precarga601Folder.Read(folder, new TaxpayerProfile(Company, TaxpayerKind.PersonaMoral, 2025, 1), CancellationToken.None);
        var data = Precarga601Extraction.Build(dossier);
        // Accumulated income comes from the XML, with a 0.2 coefficient taken from the 2024 annual
        // return. The two init flags make the calculation use the XML ISR and VAT as they stand.
        var inputs = new Precarga601Inputs(Precarga601Workflow.XmlIncome(data), 0.2m, 2024, "Declaración anual 2024", 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "", true, true)
        { UsarIsrXmlSinAjustes = true, UsarIvaXmlSinAjustes = true };

        var result = Precarga601Rules.Calculate(data, inputs);

        // ISR: 100,000 × 0.20 coefficient = 20,000 profit × 30 % = 6,000.
        Assert.Equal(100_000m, inputs.NominalAcumulado);
        Assert.Equal(6_000m, result.IsrPm);
        // IVA: 16,000 transferred − 3,200 paid to the supplier = 12,800.
        Assert.Equal(12_800m, result.Iva);
        // Total is ISR plus VAT: 6,000 + 12,800 = 18,800.
        Assert.Equal(18_800m, result.Total);
        // The receipt with two complements counts as exactly one payroll block.
        Assert.Equal(1, result.BloqueosNomina);
    }

    [Fact]
    public void GuidedIncomeTakesAPriorMonthConfirmedWithoutIncomeAfterAMonthWithXml()
    {
        // January 100,000 by XML; February has no XML and was confirmed at 100,000 accumulated.
        string folder = Folder(("ingreso.xml", CfdiSamples.Invoice("11111111-1111-1111-1111-111111111111", Company, Client, 100_000m, "2025-01-15T10:00:00")));
        // The profile month is March, so both January and February are prior months.
        var data = Precarga601Extraction.Build(Precarga601Folder.Read(folder, new TaxpayerProfile(Company, TaxpayerKind.PersonaMoral, 2025, 3), CancellationToken.None));
        var year = new Pre601YearCapture { Rfc = Company, Year = 2025 };
        // February has no XML but is marked confirmed with 100,000 accumulated income.
        year.Period(2).IncomeConfirmed = true;
        year.Period(2).ConfirmedAccumulatedIncome = 100_000m;

        // PriorXml is 100,000, the confirmed accumulated figure, which equals January's XML
        // income. The February confirmation adds nothing on top of it.
        Assert.Equal(100_000m, Precarga601GuidedIncome.Build(data, year).PriorXml);
    }

    [Fact]
    public void ResicoPfPreloadTaxesTheMonthsCollectedIncome()
    {
        // 40,000 collected in March: RESICO PF rate 1.10 % for monthly income up to 50,000.
        string folder = Folder(
            ("ingreso.xml", CfdiSamples.Invoice("33333333-3333-3333-3333-333333333333", Person, Client, 40_000m, "2025-03-05T10:00:00", issuerRegime: "626")),
            ("gasto.xml", CfdiSamples.Invoice("44444444-4444-4444-4444-444444444444", Supplier, Person, 5_000m, "2025-03-06T10:00:00", recipientRegime: "626")));
        var context = new PreloadContext(new TaxpayerProfile(Person, TaxpayerKind.PersonaFisica, 2025, 3), PreloadProfile.ResicoPf);
        var data = PreloadFolderReader.Read(folder, context, CancellationToken.None);
        var capture = new PreloadYearCapture { Profile = PreloadProfile.ResicoPf, Rfc = Person, Year = 2025 };

        // The working paper combines the context, the dossier read from the folder, the year
        // capture and the retentions found by the reader.
        var paper = PreloadPaperBuilder.Build(context, data.Dossier, capture, data.Retentions);
        var result = PreloadProfileRules.Calculate(paper, capture);

        Assert.Equal(2, data.Dossier.Documents.Count);
        // Last is used, so if several metrics share the IsrIncome code, the final one is the
        // figure checked.
        Assert.Equal(40_000m, result.Metrics.Last(m => m.Code == "IsrIncome").Value);
        // 40,000 × 1.10 % = 440.
        Assert.Equal(440m, result.Concepts.Single(c => c.Code == "ISR").Caused);
        // The expense does not reduce RESICO PF income; its VAT is creditable: 6,400 − 800.
        Assert.Equal(5_600m, PreloadBookPresentation.ConceptValue(result, result.Concepts.Single(c => c.Code == "IVA")));
    }

    [Fact]
    public void IsnOfASiteIsTheStateRateOnItsPayrollLessWhatWasPaid()
    {
        var site = new StateTaxSite { Name = "Oficina", State = "Ciudad de México" };
        var year = new StateTaxYearCapture { Rfc = Company, Year = 2026, Sites = [site] };
        var period = year.Period(2);
        period.IsnSelected = true;
        // 150,000 of payroll is assigned to the site by its Id and marked Include. The manual
        // SourceKey stands for a captured amount, not a CFDI.
        period.Allocations.Add(new StateTaxAllocation { SourceKey = "manual:isn:febrero", SiteId = site.Id, Amount = 150_000m, Treatment = StateTaxTreatment.Include });
        // Payments already made are keyed by the same site Id, and they are subtracted from the
        // state tax.
        period.IsnPayments[site.Id] = 1_000m;

        // The empty list passes no document sources, so only the manual allocation counts.
        // Assert.Single requires exactly one tax line for the one selected site.
        var line = Assert.Single(StateTaxCalculator.Calculate(year, 2, []));

        // 150,000 × 4 % (Ciudad de México, 2026) = 6,000; 6,000 − 1,000 paid = 5,000.
        Assert.Equal(StateTaxKind.Isn, line.Kind);
        // Nothing is pending for this site, so the line counts as calculated rather than
        // provisional.
        Assert.Empty(line.Pending);
        Assert.Equal(6_000m, line.Principal);
        Assert.Equal(5_000m, line.Payable);
    }

    [Fact]
    public void ChihuahuaIsnWithoutAMunicipalityIsReportedAsAPendingSubtotal()
    {
        var site = new StateTaxSite { Name = "Planta", State = "Chihuahua" };
        var year = new StateTaxYearCapture { Rfc = Company, Year = 2026, Sites = [site] };
        var period = year.Period(2);
        period.IsnSelected = true;
        // Included and OwnerProfile 601 put the period into the 601 report that Append writes.
        period.Included = true;
        period.OwnerProfile = "601";
        period.Allocations.Add(new StateTaxAllocation { SourceKey = "manual:isn:febrero", SiteId = site.Id, Amount = 100_000m, Treatment = StateTaxTreatment.Include });
        // Append writes into sheets with these names, each 14 columns wide. The test then reads
        // only the first sheet, the fiscal summary.
        var sheets = new[] { "Resumen fiscal", "Nomina", "IVA", "Concentrado anual", "Fuentes CFDI", "Ajustes y capturas", "Avisos y cobertura" }.Select(n => new Fiscal601Sheet(n, 14)).ToArray();

        // The site's State is Chihuahua, but no municipality is set on it.
        StateTaxReportTables.Append(sheets, year, new Dossier { Profile = new TaxpayerProfile(Company, TaxpayerKind.PersonaMoral, 2026, 2) }, 2, "601");

        // The calculated ISN row reads as a pending subtotal while the municipality is not chosen.
        Assert.Contains(sheets[0].Rows, r => r.Cells[0].Value as string == "Subtotal ISN pendiente (02)");
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(40, "40")]
    public void DiotLineOfASupplierAt16PercentFollowsTheLayout(int withheldVat, string position48)
    {
        var dossier = new Dossier { Profile = new TaxpayerProfile(Company, TaxpayerKind.PersonaMoral, 2025, 3) };
        // Imports one supplier invoice of 1,000, adding withheld VAT only when the parameter is
        // non-zero.
        new ImportService().Import(dossier, "gasto.xml", CfdiSamples.Invoice("55555555-5555-5555-5555-555555555555", Supplier, Company, 1_000m, withheldVat: withheldVat), "prueba");
        var year = new DiotYearCapture { Rfc = Company, Year = 2025 };
        // Exactly one DIOT source comes out of the single imported invoice.
        var source = Assert.Single(DiotExtraction.Build(dossier));
        // The decision is keyed by the source's key and carries its hash. BaseField 12 is a
        // one-based layout position, so the 1,000 base lands in fields[11].
        year.Period(3).Decisions[source.Key] = new DiotDecision
        {
            SourceKey = source.Key, SourceHash = source.SourceHash, ThirdParty = "04", Operation = "03", BaseField = 12,
            VatUse = "Exclusivo", PaymentConfirmed = true, FiscalEffectsConfirmed = true, Reviewed = true
        };

        var projection = DiotPreparation.Build(dossier, year);
        // Line joins the layout with '|', so splitting gives one entry per position.
        var fields = DiotTxt.Line(Assert.Single(projection.Records), year.Period(3)).Split('|');

        // If export is blocked, the failure message lists the projection's issue texts.
        Assert.True(projection.CanExportTxt, string.Join(" ", projection.Issues.Select(i => i.Message)));
        Assert.Equal(54, fields.Length);
        Assert.Equal(["04", "03", Supplier], fields[..3]);
        Assert.StartsWith("Valor total de los actos o actividades pagados a la tasa del 16 %", DiotTxt.FieldNames[11]);
        Assert.Equal("1000", fields[11]);
        Assert.StartsWith("IVA acreditable de actos pagados a la tasa del 16 %, atribuible exclusivamente", DiotTxt.FieldNames[21]);
        // 1,000 × 16 % = 160 of creditable VAT, placed in the exclusive-use column because VatUse
        // is Exclusivo.
        Assert.Equal("160", fields[21]);
        // Position 48: the IVA withheld on the PUE invoice, empty without one.
        Assert.Equal("IVA retenido por el contribuyente", DiotTxt.FieldNames[47]);
        Assert.Equal(position48, fields[47]);
        Assert.Equal("01", fields[53]);
        // Every position not asserted above must be empty.
        Assert.All(fields.Where((_, i) => i is not (0 or 1 or 2 or 11 or 21 or 47 or 53)), Assert.Empty);
    }

    [Fact]
    public void DiotCreditNoteOfTheGlobalSupplierJoinsTheGenericRfcRecord()
    {
        const string Invoice = "55555555-5555-5555-5555-555555555555", Note = "66666666-6666-6666-6666-666666666666";
        var dossier = new Dossier { Profile = new TaxpayerProfile(Company, TaxpayerKind.PersonaMoral, 2025, 3) };
        new ImportService().Import(dossier, "gasto.xml", CfdiSamples.Invoice(Invoice, Supplier, Company, 1_000m), "prueba");
        var note = System.Text.Encoding.UTF8.GetString(CfdiSamples.Invoice(Note, Supplier, Company, 200m, "2025-03-15T10:00:00")).Replace("TipoDeComprobante=\"I\"", "TipoDeComprobante=\"E\"")
            .Replace("<cfdi:Emisor", $"<cfdi:CfdiRelacionados TipoRelacion=\"01\"><cfdi:CfdiRelacionado UUID=\"{Invoice}\"/></cfdi:CfdiRelacionados><cfdi:Emisor");
        new ImportService().Import(dossier, "nota.xml", System.Text.Encoding.UTF8.GetBytes(note), "prueba");
        var year = new DiotYearCapture { Rfc = Company, Year = 2025 };
        // The invoice and the note get the same decision, with ThirdParty 15 and Operation 87, a
        // manual paid date and all confirmations set.
        foreach (var source in DiotExtraction.Build(dossier))
            year.Period(3).Decisions[source.Key] = new DiotDecision
            {
                SourceKey = source.Key, SourceHash = source.SourceHash, ThirdParty = "15", Operation = "87", BaseField = 12, VatUse = "Exclusivo",
                ManualPaidDate = new DateTime(2025, 3, 15), PaymentReference = "Nota", PaymentConfirmed = true, FiscalEffectsConfirmed = true, Reviewed = true
            };

        // The credit note nets into the global supplier's record under the generic RFC.
        var record = Assert.Single(DiotPreparation.Build(dossier, year).Records);

        // The two documents merge into one record under the generic RFC, and the record keeps both
        // source keys.
        Assert.Equal("XAXX010101000", record.Rfc);
        Assert.Equal(2, record.SourceKeys.Count);
    }

    [Fact]
    public void VatBalanceLiabilityTakesTheAdjustmentAsTheRulesDo()
    {
        // The rules add the signed VAT adjustment to the creditable VAT: 1,000 − (400 + 100) = 500.
        var capture = new PreloadYearCapture { Profile = PreloadProfile.Pf612, Rfc = Person, Year = 2025 };
        // Overrides are stored as text in Period(3)'s field map. The period is then addressed as
        // 2025-03 when the liability is computed.
        foreach (var (key, value) in new[] { ("VatOutputOverride", "1000"), ("VatInputOverride", "400"), ("VatAdjustment", "100") }) capture.Period(3).Fields[key] = value;

        Assert.Equal(500m, PreloadVatComputation.EffectiveLiability(capture, "2025-03"));
    }

    [Theory]
    [InlineData("", 3, "El RFC no corresponde al tipo seleccionado")]
    [InlineData(Person, 0, "Selecciona un mes válido")]
    public void ProfileFolderReadRefusesABlankRfcOrMonth(string rfc, int month, string message)
    {
        var context = new PreloadContext(new TaxpayerProfile(rfc, TaxpayerKind.PersonaFisica, 2025, month), PreloadProfile.ResicoPf);

        // The folder is empty, so the refusal comes from validating the context rather than from
        // reading any file.
        var error = Assert.Throws<ArgumentException>(() => PreloadFolderReader.Read(Folder(), context, CancellationToken.None));

        // StartsWith is used because ArgumentException can append the parameter name to its
        // message.
        Assert.StartsWith(message, error.Message);
    }
}
