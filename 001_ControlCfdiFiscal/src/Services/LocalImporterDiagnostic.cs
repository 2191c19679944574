/*
 * Runs a local self-test of the importer and packages the outcome as a report that can be saved as
 * JSON. Run hands three probes to RunWith, which executes them in a fixed order: temporary file
 * round trip, current-user data protection round trip, and building and checking a workbook from
 * fictitious CFDI. Each probe signals failure only by throwing. RunWith turns each one into a pass
 * or fail entry with a fixed message, then stamps the report with app, OS, architecture and
 * runtime versions.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;
/// <summary>
/// Passed is true only when every check passed. All over an empty list would also give true, but
/// RunWith always adds three checks.
/// </summary>
internal sealed record LocalDiagnosticReport(int FormatVersion, DateTimeOffset CheckedUtc, string AppVersion, string WindowsVersion, string Architecture, string RuntimeVersion, IReadOnlyList<LocalDiagnosticCheck> Checks) { public bool Passed => Checks.All(check => check.Passed); public string Scope => "Prueba local con datos ficticios. No comprueba acceso al SAT, vigencia fiscal ni apertura en Microsoft Excel. No incluye RFC, nombres de usuario, rutas, certificados ni contraseñas. No se envía por Internet."; public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }); }
internal static class LocalImporterDiagnostic
{
    internal static LocalDiagnosticReport Run(CancellationToken cancellation = default) => RunWith(ProbeTemporaryFile, ProbeProtection, ProbeWorkbook, cancellation);
    /// <summary>
    /// Taking the probes as delegates lets other callers substitute them without changing the check
    /// codes or messages.
    /// </summary>
    internal static LocalDiagnosticReport RunWith(Action temporary, Action protection, Action workbook, CancellationToken cancellation = default)
    {
        var checks = new List<LocalDiagnosticCheck>();
        foreach (var item in new[] { ("ARCHIVOS_TEMPORALES", "Crear y leer archivos temporales", temporary, "La carpeta temporal admite la escritura y lectura de un archivo de prueba.", "No se pudo completar la prueba. Revisa espacio disponible y permisos de la carpeta temporal."), ("CIFRADO_WINDOWS", "Cifrado de esta cuenta Windows", protection, "Se cifraron y recuperaron datos ficticios con la cuenta actual.", "No se pudo completar el cifrado. Conserva tus trabajos SAT y revisa el perfil de Windows antes de continuar."), ("XML_EXCEL", "Leer CFDI y generar el Excel completo", workbook, "Dos CFDI ficticios y un duplicado produjeron el libro esperado con sus totales y 14 hojas.", "No se pudo generar o verificar el libro de prueba. Vuelve a instalar esta versión y repite la comprobación.") })
        {
            cancellation.ThrowIfCancellationRequested();
            // Only the listed exception types are recorded as a failed check. Any other exception
            // stops the run and propagates, so later probes do not execute.
            try { item.Item3(); checks.Add(new(item.Item1, item.Item2, true, item.Item4)); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or InvalidOperationException or XmlException or FormatException or ArgumentException or NotSupportedException or System.Security.SecurityException) { checks.Add(new(item.Item1, item.Item2, false, item.Item5)); }
        }
        // Cancellation is checked once more after the last probe, so a cancelled run never returns
        // a report. A missing assembly version becomes "Desconocida".
        cancellation.ThrowIfCancellationRequested(); return new(1, DateTimeOffset.UtcNow, typeof(LocalImporterDiagnostic).Assembly.GetName().Version?.ToString() ?? "Desconocida", Environment.OSVersion.Version.ToString(), RuntimeInformation.ProcessArchitecture.ToString(), Environment.Version.ToString(), checks.AsReadOnly());
    }
    internal static void ProbeTemporaryFile()
    {
        // The GUID name together with CreateNew prevents reuse of an existing file. DeleteOnClose
        // removes the file when the stream is disposed, so nothing is left behind.
        using var stream = new FileStream(Path.Combine(Path.GetTempPath(), "ImportadorCFDI-comprobacion-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        // Flush(true) forces the bytes to disk before the stream is rewound and the four bytes are
        // read back for comparison.
        byte[] expected = { 1, 7, 19, 43 }; stream.Write(expected); stream.Flush(true); stream.Position = 0L; var actual = new byte[expected.Length]; stream.ReadExactly(actual); if (!actual.SequenceEqual(expected)) throw new InvalidDataException("Prueba temporal incompleta.");
    }
    internal static void ProbeProtection()
    {
        byte[] original = RandomNumberGenerator.GetBytes(32), encrypted = Array.Empty<byte>(), decrypted = Array.Empty<byte>();
        // If decryption gives different bytes, FixedTimeEquals returns false and the check fails
        // with CryptographicException. The finally block zeroes all three buffers whether or not
        // the round trip succeeds.
        try { encrypted = ProtectedData.Protect(original, null, DataProtectionScope.CurrentUser); decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser); if (!CryptographicOperations.FixedTimeEquals(original, decrypted)) throw new CryptographicException(); } finally { CryptographicOperations.ZeroMemory(original); CryptographicOperations.ZeroMemory(encrypted); CryptographicOperations.ZeroMemory(decrypted); }
    }
    internal static byte[] BuildSampleWorkbook()
    {
        // The second sample is the first re-encoded with only the UUID swapped, so the two samples
        // differ in nothing else.
        var uuid = "11111111-1111-4111-8111-111111111111"; byte[] first = Encoding.UTF8.GetBytes($"<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\"\n  Version=\"4.0\" Fecha=\"2026-01-15T12:30:00\" TipoDeComprobante=\"I\" Moneda=\"MXN\" SubTotal=\"100\" Total=\"116\"\n  MetodoPago=\"PUE\" FormaPago=\"03\" Sello=\"PRUEBA-NO-VALIDA\" Certificado=\"PRUEBA-NO-VALIDA\" NoCertificado=\"00000000000000000000\" LugarExpedicion=\"01000\" Exportacion=\"01\">\n  <cfdi:Emisor Rfc=\"AAAA900101AAA\" Nombre=\"PRUEBA FICTICIA\" RegimenFiscal=\"612\"/>\n  <cfdi:Receptor Rfc=\"BBB900101BBB\" Nombre=\"RECEPTOR FICTICIO\" UsoCFDI=\"G03\" RegimenFiscalReceptor=\"601\" DomicilioFiscalReceptor=\"01000\"/>\n  <cfdi:Conceptos><cfdi:Concepto ClaveProdServ=\"84111506\" Cantidad=\"1\" ClaveUnidad=\"ACT\" Descripcion=\"PRUEBA LOCAL SIN VALIDEZ FISCAL\" ValorUnitario=\"100\" Importe=\"100\" ObjetoImp=\"02\">\n  <cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base=\"100\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"16\"/></cfdi:Traslados></cfdi:Impuestos>\n  </cfdi:Concepto></cfdi:Conceptos>\n  <cfdi:Impuestos TotalImpuestosTrasladados=\"16\"><cfdi:Traslados><cfdi:Traslado Base=\"100\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"16\"/></cfdi:Traslados></cfdi:Impuestos>\n  <cfdi:Complemento><tfd:TimbreFiscalDigital Version=\"1.1\" UUID=\"{uuid}\"/></cfdi:Complemento>\n</cfdi:Comprobante>"); byte[] second = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(first).Replace(uuid, "22222222-2222-4222-8222-222222222222", StringComparison.Ordinal));
        // Three entries are fed to the converter, but the third repeats the first UUID. The
        // conversion must therefore report exactly 2 unique documents and no rejected entries.
        using var stream = new MemoryStream(); var conversion = new GeneralExcelConverter().ConvertCaptured(stream, (accept, _) => { accept("prueba-1.xml", first); accept("prueba-2.xml", second); accept("duplicado.xml", first); return new XmlBatchResult(3, 3, false); }, GeneralExcelFormat.Complete, null, null); if (conversion.UniqueDocuments != 2 || conversion.RejectedEntries != 0) throw new InvalidDataException("Conversión ficticia incompleta.");
        return stream.ToArray();
    }
    internal static void ProbeWorkbook() => VerifySampleWorkbook(BuildSampleWorkbook());
    internal static void VerifySampleWorkbook(byte[] bytes)
    {
        // Load throws InvalidDataException when a part is missing from the package, which RunWith
        // records as a failed check.
        using var zip = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read); XDocument Load(string path) { using Stream stream = zip.GetEntry(path)?.Open() ?? throw new InvalidDataException(); return XDocument.Load(stream); }
        // The workbook must have exactly 14 sheets, with "Importador CFDI" second, "Resumen
        // Fiscal" present and neither "Guia" nor "Diccionario".
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main"; string[] names = Load("xl/workbook.xml").Descendants(s + "sheet").Select(x => (string?)x.Attribute("name") ?? "").ToArray(); if (names.Length != 14 || names[1] != "Importador CFDI" || !names.Contains("Resumen Fiscal") || names.Contains("Guia") || names.Contains("Diccionario")) throw new InvalidDataException("Plantilla inesperada.");
        // A cell is located by its reference, column letters plus the row number. For example,
        // column "AD" in row r="5" gives "AD5". Single throws if the cell is missing or repeated.
        // An inline string is read first, then a plain value.
        string Value(XElement row, string column) { var cell = row.Elements(s + "c").Single(x => (string?)x.Attribute("r") == column + (string?)row.Attribute("r")); return cell.Element(s + "is")?.Value ?? cell.Element(s + "v")?.Value ?? ""; }
        // Data rows start at row 5 of sheet2. There must be exactly two, since the duplicate is
        // dropped. Each must show 116 in column L, the Total of both samples, and the AD values
        // must differ.
        var results = Load("xl/worksheets/sheet2.xml").Descendants(s + "row").Where(x => (int)x.Attribute("r")! >= 5).ToArray(); if (results.Length != 2) throw new InvalidDataException("Cantidad inesperada."); if (results.Any(row => Value(row, "L") != "116") || results.Select(row => Value(row, "AD")).Distinct().Count() != 2) throw new InvalidDataException("Datos inesperados.");
    }
    internal static void SaveNew(LocalDiagnosticReport report, string path)
    {
        // The temporary file sits beside the target, with a unique suffix so a concurrent save
        // cannot collide with it.
        byte[] bytes = Encoding.UTF8.GetBytes(report.ToJson()); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Move without overwrite throws if path already exists, so an existing report is never
        // replaced. The finally block removes the temporary file when the write or move fails.
        try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temporary, path, false); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
