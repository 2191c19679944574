/*
 * Writes workbooks through the program's exporters and reopens the .xlsx zip to check them as
 * SpreadsheetML. Open resolves each sheet name to its part through the workbook relationships and
 * indexes the cells by reference, such as "L5". Value reads a cell's inline string or stored
 * value, and RowOf takes its row number. Together they let each test assert sheet order, cell
 * values and formulas, without any spreadsheet library.
 */
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

/// <summary>Each Excel family written through the program's own code, then read back as SpreadsheetML.</summary>
public class ExcelTests
{
    const string Rfc = "AAA010101AAA";
    /// <summary>
    /// S is the SpreadsheetML main namespace and R the relationships namespace that qualifies a
    /// sheet's r:id.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>Sheet names in workbook order and each sheet's cells by reference, reached through xl/_rels/workbook.xml.rels.</summary>
    static (string[] Names, Dictionary<string, Dictionary<string, XElement>> Cells) Open(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        XElement Load(string path) { using var stream = zip.GetEntry(path)!.Open(); return XElement.Load(stream); }
        // Relationship targets are relative to the xl folder, so "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml".
        var targets = Load("xl/_rels/workbook.xml.rels").Elements().ToDictionary(x => (string)x.Attribute("Id")!, x => "xl/" + (string)x.Attribute("Target")!);
        var sheets = Load("xl/workbook.xml").Descendants(S + "sheet").Select(x => (Name: (string)x.Attribute("name")!, Part: targets[(string)x.Attribute(R + "id")!])).ToArray();
        // Cells are keyed by their r attribute. ToDictionary throws if a sheet repeats a
        // reference, and cells that are not written are simply absent.
        return (sheets.Select(x => x.Name).ToArray(), sheets.ToDictionary(x => x.Name, x => Load(x.Part).Descendants(S + "c").ToDictionary(c => (string)c.Attribute("r")!)));
    }

    /// <summary>
    /// Inline strings are read first, then the stored value. A missing cell or element gives "".
    /// </summary>
    static string Value(XElement? cell) => cell?.Element(S + "is")?.Value ?? cell?.Element(S + "v")?.Value ?? "";
    /// <summary>
    /// Strips the column letters, so "AD5" gives 5.
    /// </summary>
    static int RowOf(XElement cell) => int.Parse(((string)cell.Attribute("r")!).TrimStart("ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray()));

    [Fact]
    public void GeneralWorkbookHasFourteenSheetsOneRowPerUuidAndTheSummaryAddsTheirTotals()
    {
        var first = CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", Rfc, "XAXX010101000", 100m);
        var second = CfdiSamples.Invoice("66666666-7777-8888-9999-000000000000", "XEXX010101000", Rfc, 250m);
        using var output = new MemoryStream();

        // The capture callback feeds three entries, the third a repeat of the first, so only two
        // unique documents reach the workbook.
        var result = new GeneralExcelConverter().ConvertCaptured(output, (accept, _) => { accept("a.xml", first); accept("b.xml", second); accept("c.xml", first); return new XmlBatchResult(3, 3, false); }, GeneralExcelFormat.Complete);

        var (names, cells) = Open(output.ToArray());
        Assert.Equal(2, result.UniqueDocuments);
        Assert.Equal(14, names.Length);
        Assert.Equal("Importador CFDI", names[1]);
        Assert.Contains("Resumen Fiscal", names);
        Assert.DoesNotContain("Guia", names);
        Assert.DoesNotContain("Diccionario", names);
        // Data from row 5: total (subtotal plus 16 % VAT) in L, UUID in AD.
        var rows = cells["Importador CFDI"].Values.Select(RowOf).Where(r => r >= 5).Distinct().Order().ToArray();
        Assert.Equal([5, 6], rows);
        // 100 plus 16 gives 116, and 250 plus 40 gives 290.
        Assert.Equal(["116", "290"], rows.Select(r => Value(cells["Importador CFDI"]["L" + r])));
        Assert.Equal(["11111111-2222-3333-4444-555555555555", "66666666-7777-8888-9999-000000000000"], rows.Select(r => Value(cells["Importador CFDI"]["AD" + r])));
        // The summary's type I row adds column L of the importer rows.
        var total = cells["Resumen Fiscal"]["F" + RowOf(cells["Resumen Fiscal"].Values.Single(c => Value(c) == "I"))];
        // The formula covers exactly the data rows 5 to 6, counting only rows whose column C is
        // "I".
        Assert.Equal("SUMIF('Importador CFDI'!$C$5:$C$6,\"I\",'Importador CFDI'!$L$5:$L$6)", (string?)total.Element(S + "f"));
        // Its cached value is 116 + 290 = 406.
        Assert.Equal("406", Value(total));
    }

    [Fact]
    public void ImporterExportListsTheDossierRfcsIssuedAndReceivedInvoices()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.xml"), CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", Rfc, "XAXX010101000", 100m));
        File.WriteAllBytes(Path.Combine(folder, "b.xml"), CfdiSamples.Invoice("66666666-7777-8888-9999-000000000000", "XEXX010101000", Rfc, 250m));
        // c.xml names the dossier's RFC neither as issuer nor as recipient, so it must appear in
        // neither list.
        File.WriteAllBytes(Path.Combine(folder, "c.xml"), CfdiSamples.Invoice("77777777-8888-9999-0000-111111111111", "XEXX010101000", "XAXX010101000", 50m));
        var dossier = new Dossier { Profile = new TaxpayerProfile(Rfc, TaxpayerKind.PersonaMoral, 2025, 3) };
        new XmlBatchImporter().Import(dossier, [folder], "prueba");
        using var output = new MemoryStream();

        // The call MainViewModel.ExportExcelAsync makes after its licence check (DPAPI, so not run here).
        ApprovedExcelExporter.Export(output, dossier, null, dossier.Profile.Rfc);

        var (_, cells) = Open(output.ToArray());
        Assert.Equal(Rfc, Value(cells["Importador CFDI"]["D2"]));
        string[] Listed(string sheet) => cells[sheet].Values.Where(c => ((string)c.Attribute("r")!).StartsWith('I') && RowOf(c) > 1).Select(Value).Where(x => x != "").ToArray();
        Assert.Equal(["11111111-2222-3333-4444-555555555555"], Listed("Emitidos"));
        Assert.Equal(["66666666-7777-8888-9999-000000000000"], Listed("Recibidos"));
    }

    [Fact]
    public void Report601SummaryReadsTheVatSheetThroughACrossSheetFormula()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.xml"), CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", Rfc, "XAXX010101000", 1000m));
        File.WriteAllBytes(Path.Combine(folder, "b.xml"), CfdiSamples.Invoice("66666666-7777-8888-9999-000000000000", "XEXX010101000", Rfc, 250m));
        var dossier = new Dossier { Profile = new TaxpayerProfile(Rfc, TaxpayerKind.PersonaMoral, 2025, 3) };
        new XmlBatchImporter().Import(dossier, [folder], "prueba");
        var data = Precarga601Extraction.Build(dossier);
        var inputs = new Precarga601Inputs(1000m, 0.2m, 2024, "Declaración anual", 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "prueba", true, true);
        var snapshot = Fiscal601ReportSnapshot.Build(data, inputs, Precarga601Rules.Calculate(data, inputs), new Pre601YearCapture { Rfc = Rfc, Year = 2025 });

        var path = Fiscal601Report.SaveNewCopy(Path.Combine(folder, "601.xlsx"), snapshot, null, "601")!;

        var (names, cells) = Open(File.ReadAllBytes(path));
        // The first four sheets are fixed and the rest follow the snapshot's tables.
        Assert.Equal(["Resumen fiscal", "ISR PM", "IVA", "Nomina"], names[..4]);
        Assert.Equal(Fiscal601ReportTables.Build(snapshot).Select(x => x.Name), names);
        // Months run B to M on every matrix sheet, so March is D. VAT: 160 charged on 1,000 less 40 paid on 250.
        const string march = "D";
        Assert.Equal("MAR", Value(cells["IVA"]["D3"]));
        int Row(string sheet, string label) => RowOf(cells[sheet].Values.Single(c => Value(c) == label));
        int vatRow = Row("IVA", "Cantidad a pagar IVA propio");
        Assert.Equal("160", Value(cells["IVA"][march + Row("IVA", "IVA trasladado documental")]));
        // 160 charged less 40 paid gives 120.
        Assert.Equal("120", Value(cells["IVA"][march + vatRow]));
        var summary = cells["Resumen fiscal"][march + (Row("Resumen fiscal", "IVA PROPIO") + 1)];
        // The summary value sits in the row after the "IVA PROPIO" label and points to the IVA
        // sheet, so it follows any change there.
        Assert.Equal($"'IVA'!{march}{vatRow}", (string?)summary.Element(S + "f"));
        Assert.Equal("120", Value(summary));
    }

    [Fact]
    public void Pf612ReportHasOneSheetPerTableWithTheVatOfTheIncomeInvoice()
    {
        const string person = "AAAA010101AAA";
        string folder = Directory.CreateTempSubdirectory().FullName;
        // A persona física invoice with regime 612, dated March 2026 to match the profile.
        File.WriteAllBytes(Path.Combine(folder, "a.xml"), CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", person, "XAXX010101000", 1000m, "2026-03-10T10:00:00", "612"));
        var snapshot = Pf612Report.Create(Pf612Workflow.Load(new TaxpayerProfile(person, TaxpayerKind.PersonaFisica, 2026, 3), Pf612Flavor.PersonaFisica, [folder]));
        using var output = new MemoryStream();

        ExcelExporter.ExportPf612Report(output, snapshot);

        var (names, cells) = Open(output.ToArray());
        Assert.Equal(snapshot.Tables.Select(x => x.Name), names);
        Assert.Equal("Portada y alcance", names[0]);
        // Row 4 holds each table's headings, data from row 5.
        var vat = cells["IVA detalle"];
        Assert.Equal(["Base MXN", "Importe MXN"], new[] { "J4", "K4" }.Select(r => Value(vat[r])));
        // Base 1000 and VAT 160, while the income sheet shows the total 1160.
        Assert.Equal(["1000", "160"], new[] { "J5", "K5" }.Select(r => Value(vat[r])));
        Assert.Equal("1160", Value(cells["Ingresos"]["J5"]));
    }

    [Fact]
    public void InvoicePdfReadsTheSatCataloguesFromTheEmbeddedTemplate()
    {
        // Catalog is private and static and is reached by name, so renaming it makes GetMethod
        // return null and the test fail.
        var catalog = typeof(CfdiInvoicePdfRenderer).GetMethod("Catalog", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("General de Ley Personas Morales (601)", catalog.Invoke(null, ["Regimen", "601"]));
        Assert.Equal("Peso Mexicano (MXN)", catalog.Invoke(null, ["Moneda", "MXN"]));
    }
}
