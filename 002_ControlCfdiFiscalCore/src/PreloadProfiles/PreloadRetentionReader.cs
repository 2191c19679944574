/*
 * Turns a withholdings XML (Retenciones 1.0 or 2.0 with a technology-platforms complement) into a
 * PreloadRetention holding the normalized document, its withheld-tax rows and its related UUIDs.
 * Xml parses the bytes under size, DTD and depth limits, and Read then pulls the header, totals
 * and per-service details through the S and N attribute helpers. Only structural problems throw:
 * empty or oversized input, excessive depth, a missing or wrong root, or an invalid UUID. Every
 * other inconsistency is added to BlockingIssues or Notices, so one call reports all problems at
 * once, and monetary cross-checks allow a 0.02 tolerance.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using ControlCfdiFiscal.Core.Platforms;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadRetentionReader
{
    /// <summary>
    /// R1 and R2 select the schema version (R1 sets historical), P is the complement namespace, and
    /// T locates the fiscal stamp that carries the UUID.
    /// </summary>
    private const string R1 = "http://www.sat.gob.mx/esquemas/retencionpago/1";
    private const string R2 = "http://www.sat.gob.mx/esquemas/retencionpago/2";
    private const string P = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10";
    private const string T = "http://www.sat.gob.mx/TimbreFiscalDigital";
    public static XElement Xml(byte[] bytes)
    {
        // 10485760 bytes is 10 MiB, and the same figure caps characters in the reader settings.
        if (bytes.Length > 10485760 || bytes.Length == 0) throw new FormatException("XML vacío o mayor de 10 MB.");
        using var ms = new MemoryStream(bytes);
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10485760 };
        // This first pass only walks the nodes to reject nesting deeper than 64 before a full tree
        // is built, so the stream must be rewound before loading.
        using (var r = System.Xml.XmlReader.Create(ms, settings))
        {
            while (r.Read()) if (r.Depth > 64) throw new FormatException("XML demasiado profundo.");
        }
        ms.Position = 0;
        using var rr = System.Xml.XmlReader.Create(ms, settings);
        return XDocument.Load(rr).Root ?? throw new FormatException("XML sin raíz.");
    }
    /// <summary>
    /// Returns the value of the first listed attribute that exists, so alternate spellings such as
    /// "RfcE" or "RFCEmisor" both work, and returns "" when none is present.
    /// </summary>
    private static string S(XElement? e, params string[] names) => names.Select(n => (string?)e?.Attribute(n)).FirstOrDefault(s => s is not null) ?? "";
    /// <summary>
    /// Yields null for absent or unparsable values; only a sign and a decimal point are allowed, so
    /// "1,000.00" or "1e3" give null rather than a number.
    /// </summary>
    private static decimal? N(XElement? e, params string[] names) => decimal.TryParse(S(e, names), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
    public static PreloadRetention Read(string file, byte[] bytes)
    {
        var root = Xml(bytes); var ns = root.Name.NamespaceName;
        // Checks the local name and namespace together, so a Retenciones root in any other
        // namespace is rejected.
        if (root.Name.LocalName != "Retenciones" || ns is not (R1 or R2)) throw new FormatException("Retenciones 1.0/2.0 requeridas.");
        var cf = (XNamespace)ns;
        var pf = (XNamespace)P;
        bool historical = ns == R1;
        var complement = root.Element(cf + "Complemento");
        var doc = new PlatformRetentionDocument
        {
            FileName = Path.GetFileName(file), OriginalXml = [.. bytes], Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            Version = S(root, "Version"), Uuid = S(complement?.Element(XName.Get("TimbreFiscalDigital", T)), "UUID").ToUpperInvariant(),
            IssuerRfc = S(root.Element(cf + "Emisor"), "RfcE", "RFCEmisor"), ReceiverRfc = S(root.Element(cf + "Receptor")?.Element(cf + "Nacional"), "RfcR", "RFCRecep"),
            Folio = S(root, "FolioInt"), StandardReference = "Retenciones 1.0/2.0; plataformas 1.0; normalización documental, sin validación XSD ni sellos/estado SAT"
        };
        void Block(string message) => doc.BlockingIssues.Add(message);
        // The UUID is upper-cased before this check, so a well-formed lowercase stamp still
        // passes.
        if (!Guid.TryParse(doc.Uuid, out _)) throw new FormatException("Retenciones sin UUID válido.");
        // The version must match the namespace, "1.0" under R1 and "2.0" under R2, and CveRetenc
        // must be "26".
        if (doc.Version != (historical ? "1.0" : "2.0") || S(root, "CveRetenc") != "26") Block("Versión/CveRetenc no corresponde a plataformas.");
        var period = root.Element(cf + "Periodo");
        // Only a single-month period is accepted: for example Ejerc 2024 with MesIni 3 and MesFin
        // 3 gives "2024-03", while MesFin 4 blocks and leaves Period unassigned.
        if (!int.TryParse(S(period, "Ejercicio", "Ejerc"), out var year) || year is < 2000 or > 2100 || !int.TryParse(S(period, "MesIni"), out var month) || month is < 1 or > 12 || !int.TryParse(S(period, "MesFin"), out var end) || end != month) Block("Periodo fiscal mensual de retenciones pendiente."); else doc.Period = $"{year}-{month:00}";
        var totals = root.Element(cf + "Totales");
        doc.GrossRoot = N(totals, "MontoTotOperacion", "montoTotOperacion");
        // Under 1.0, tax codes "01" and "02" are widened to "001" and "002" so both versions
        // compare alike, and the raw code is kept as the second argument.
        PreloadRetentionTax[] taxes = [.. totals?.Elements(cf + "ImpRetenidos").Select(x => new PreloadRetentionTax(historical ? (S(x, "ImpuestoRet", "Impuesto") is "01" ? "001" : S(x, "ImpuestoRet", "Impuesto") is "02" ? "002" : S(x, "ImpuestoRet", "Impuesto")) : S(x, "ImpuestoRet", "Impuesto"), S(x, "ImpuestoRet", "Impuesto"), N(x, "BaseRet"), N(x, "MontoRet", "montoRet"), S(x, "TipoPagoRet", "TipoPago"))) ?? []];
        // Container elements are matched by local name in any namespace, and each UUID under one
        // becomes a relation carrying that container's TipoRelacion.
        PreloadRetentionRelation[] relations = [.. root.Elements().Where(x => x.Name.LocalName is "CfdiRetenRelacionados" or "CfdiRelacionados").SelectMany(x => x.DescendantsAndSelf().Where(n => n.Attribute("UUID") is not null).Select(n => new PreloadRetentionRelation(S(x, "TipoRelacion"), S(n, "UUID"))))];
        if (relations.Length != 0) Block("Sustitución/relación de retenciones: conciliar originales; no inferir cancelación.");
        if (taxes.Any(t => t.Code is not ("001" or "002"))) Block("Impuesto independiente desconocido conservado; no se integra como ISR/IVA.");
        var pt = complement?.Element(pf + "ServiciosPlataformasTecnologicas");
        // Without the complement, none of the reconciliations below can run, so the partial result
        // is returned here.
        if (pt is null) { Block("Complemento de plataformas ausente."); return new PreloadRetention(doc, taxes, relations); }
        if (S(pt, "Version") != "1.0") Block("Versión de complemento no admitida.");
        doc.GrossComplement = N(pt, "MonTotServSIVA"); doc.OutputVat = N(pt, "TotalIVATrasladado"); doc.WithheldIsr = N(pt, "TotalISRRetenido"); doc.WithheldVat = N(pt, "TotalIVARetenido"); doc.PlatformFee = N(pt, "MonTotalporUsoPlataforma");
        // Both sides must be present: a null on either side counts as a mismatch and blocks.
        bool Eq(decimal? a, decimal? b) => a is not null && b is not null && Math.Abs(a.Value - b.Value) <= .02M;
        // Details are numbered from 1 so that messages match their position in the document.
        foreach (var (d, index) in (pt.Element(pf + "Servicios")?.Elements(pf + "DetallesDelServicio") ?? []).Select((x, i) => (x, i + 1)))
        {
            var item = new PlatformRetentionDetail { Index = index, ServiceDate = DateTime.TryParse(S(d, "FechaServ"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null, ServiceType = S(d, "TipoDeServ"), SubType = S(d, "SubTipServ"), PaymentCode = S(d, "FormaPagoServ"), Gross = N(d, "PrecioServSinIVA"), Fee = N(d.Element(pf + "ComisionDelServicio"), "Importe") };
            item.OriginalValues = d.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
            // Period is assigned only when the period checks above pass, so this comparison
            // depends on that earlier step.
            if (item.ServiceDate is not { } sd || sd.ToString("yyyy-MM") != doc.Period) Block($"Detalle {index}: FechaServ fuera del periodo fiscal.");
            if (item.ServiceType is not ("01" or "02" or "03" or "04" or "05" or "06")) Block($"Detalle {index}: TipoDeServ desconocido {item.ServiceType}.");
            if (item.PaymentCode is not ("01" or "02" or "03" or "04" or "05" or "06" or "07" or "08" or "09")) Block($"Detalle {index}: FormaPagoServ desconocida.");
            if (item.Gross is null || item.Gross < 0) Block($"Detalle {index}: contraprestación faltante/negativa.");
            var iva = d.Element(pf + "ImpuestosTrasladadosdelServicio");
            // Payment code 09 is held apart with zero VAT and is excluded later from the service
            // totals and from NumServ.
            if (item.PaymentCode == "09") { item.OutputVat = 0m; doc.Notices.Add($"Detalle {index}: bono 09, ISR separado; no IVA ficticio."); if (iva is not null) Block("Bono 09 con IVA: requiere clasificación específica."); }
            else if (iva is null) Block($"Detalle {index}: falta desglose IVA, no significa cero.");
            else if (S(iva, "Impuesto") != "02") Block($"Detalle {index}: impuesto distinto de IVA 02 preservado.");
            else
            {
                var factor = S(iva, "TipoFactor"); var rate = N(iva, "TasaCuota"); var iBase = N(iva, "Base"); item.OutputVat = N(iva, "Importe");
                // Exempt lines force VAT to zero whatever Importe says, and the exempt base is
                // kept separately.
                if (factor == "Exento") { item.VatExempt = iBase; item.OutputVat = 0m; }
                else if (factor == "Tasa" && rate == .16M) item.VatBase16 = iBase;
                else if (factor == "Tasa" && rate == 0m) item.VatBase0 = iBase;
                else Block($"Detalle {index}: factor/tasa IVA fuera del alcance 16%, 0%, exento.");
                // For exempt lines OutputVat was set to zero above, so in practice only the base
                // can trigger this.
                if (iBase is null || item.OutputVat is null) Block($"Detalle {index}: base/importe IVA faltante.");
            }
            doc.Details.Add(item);
        }
        var services = doc.Details.Where(d => d.PaymentCode != "09").ToArray();
        if (doc.Details.Count == 0) Block("Sin detalles del servicio.");
        // Root gross must match the complement gross, and the complement gross must match the sum
        // of the non-09 details, so a bonus line never inflates the compared total.
        if (!Eq(doc.GrossRoot, doc.GrossComplement) || !Eq(doc.GrossComplement, PreloadPaper.Sum(services.Select(d => d.Gross), false))) Block("Raíz/complemento/detalles no concilian; bonos se conservan aparte.");
        if (!Eq(doc.OutputVat, PreloadPaper.Sum(services.Select(d => d.OutputVat), true))) Block("IVA del complemento/detalles no concilia.");
        foreach (var code in new[] { "001", "002" })
        {
            var rows = taxes.Where(t => t.Code == code).ToArray();
            // Root withholding rows of each code must add up to the complement's ISR (001) or VAT
            // (002) total.
            if (!Eq(PreloadPaper.Sum(rows.Select(t => t.Amount), false), code == "001" ? doc.WithheldIsr : doc.WithheldVat)) Block("Retención raíz/complemento no concilia: " + code);
            // The base check runs only for version 2.0 documents that have no 09 detail.
            if (!historical && !doc.Details.Any(d => d.PaymentCode == "09"))
            {
                // Payment form 01 is left out of the expected base: ISR compares against the gross
                // of the other services and VAT against their output VAT.
                var direct = code == "001" ? PreloadPaper.Sum(services.Where(d => d.PaymentCode != "01").Select(d => d.Gross), true) : PreloadPaper.Sum(services.Where(d => d.PaymentCode != "01").Select(d => d.OutputVat), true);
                if (!Eq(PreloadPaper.Sum(rows.Select(t => t.Basis), false), direct)) Block("BaseRet no concilia: ISR contraprestación no directa; IVA impuesto no directo.");
            }
        }
        var totalWithheld = N(totals, "MontoTotRet", "montoTotRet");
        // For example, ISR 21.00 plus VAT 80.00 gives 101.00, and a MontoTotRet of 101.01 passes,
        // while a missing total on either side blocks.
        if (!Eq(totalWithheld, doc.WithheldIsr is { } a && doc.WithheldVat is { } b ? a + b : null)) Block("MontoTotRet no concilia; retenciones raíz/complemento no se duplican.");
        // This is checked only when both the taxed and exempt totals are present.
        if (N(totals, "MontoTotGrav", "montoTotGrav") is { } gr && N(totals, "MontoTotExent", "montoTotExent") is { } ex && !Eq(gr + ex, doc.GrossRoot)) Block("Gravado/exento raíz no concilia.");
        // NumServ counts only non-09 details, so bonus lines must not be included in it.
        if (!int.TryParse(S(pt, "NumServ"), out var n) || n != services.Length) Block("NumServ no concilia.");
        doc.Notices.Add("La fecha de expedición no cambia Periodo fiscal. Forma 01 ya está dentro del total: se cuenta una vez. Comisión no reduce base mensual exclusiva.");
        return new PreloadRetention(doc, taxes, relations);
    }
}
