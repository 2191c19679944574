/*
 * Parses a CFDI invoice XML byte array into a CfdiDocument. Version 4.0 is read directly; when
 * Cfdi33View recognises version 3.3, Read33 reads a projected root instead. Both readers follow
 * the same path: size and depth guards, the single stamp's UUID, header amounts, concepts with
 * their taxes, an optional local-tax complement, related invoices, the payment complement, and
 * then arithmetic cross-checks. Problems that make the document unreadable throw FormatException;
 * everything else becomes a Finding, some marked as blocking review, returned with the data. The
 * static helpers at the bottom do all attribute access and parsing, so every number, date and UUID
 * goes through the same rules.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// The class holds no instance state, only static namespace fields and a constant, so one instance
/// can serve any number of Read calls.
/// </summary>
public sealed class CfdiReader
{
    /// <summary>
    /// Elements are matched by full namespace-qualified name, so a node with the expected local
    /// name in a different namespace is not matched by these lookups.
    /// </summary>
    private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace Timbre = "http://www.sat.gob.mx/TimbreFiscalDigital";
    /// <summary>
    /// Read and the payment checks use only this Pagos 2.0 namespace; Read33 uses
    /// Cfdi33View.Pagos10 for its payment complement instead.
    /// </summary>
    private static readonly XNamespace Pagos = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Nomina = "http://www.sat.gob.mx/nomina12";
    private static readonly XNamespace Local = "http://www.sat.gob.mx/implocal";
    /// <summary>
    /// Upper bound of 10 MiB (10,485,760) on the input bytes. It is also reused as
    /// MaxCharactersInDocument, so the parser cannot expand the content past the same figure.
    /// </summary>
    public const int MaxFileBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Returns the parsed document or throws FormatException. Findings never abort parsing, so a
    /// caller must inspect them, above all those created with BlocksReview set.
    /// </summary>
    public CfdiDocument Read(byte[] bytes)
    {
        // An empty array is rejected as well, before any parser is created.
        if (bytes.Length > MaxFileBytes || bytes.Length == 0) throw new FormatException("El XML está vacío o supera el límite de 10 MB.");
        using var stream = new MemoryStream(bytes, false);
        // DTDs are refused and no resolver is set, so a DOCTYPE makes the read fail rather than
        // being processed. Comments are dropped from the tree.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxFileBytes, IgnoreComments = true };
        // A streaming pass checks nesting depth before the DOM is built, so a deeply nested
        // document is rejected without being materialised. The root sits at depth 0, and any node
        // deeper than 64 throws.
        using (var reader = XmlReader.Create(stream, settings)) while (reader.Read()) { if (reader.Depth > 64) throw new FormatException("El XML excede la profundidad permitida (64 niveles)."); }
        // The first reader consumed the stream. CloseInput defaults to false, so the MemoryStream
        // is still open and only needs rewinding for the second parse.
        stream.Position = 0;
        using var dr = XmlReader.Create(stream, settings);
        // The second reader reuses the same settings, so the DTD and size rules also apply to the
        // real load.
        var root = XDocument.Load(dr).Root ?? throw new FormatException("XML sin raíz.");
        // Version 3.3 is detected before the 4.0 check and handed to Read33 after projection.
        // Read33 looks every body element up under the 4.0 namespace, so it depends on that
        // projection.
        if (Cfdi33View.Is33(root)) return Read33(Cfdi33View.For40Projection(root));
        // Anything else must be a 4.0 Comprobante; a missing Version attribute reads as empty text
        // and fails here.
        if (root.Name != Cfdi + "Comprobante" || Text(root, "Version") != "4.0") throw new FormatException("Formato no admitido: este lector admite Comprobante CFDI 4.0 y 3.3; retenciones independientes y versiones anteriores requieren otro módulo.");
        var findings = new List<Finding>();
        // Children of every Complemento element are flattened into one list. Duplicates and
        // unknown complements stay in it and are handled by the checks below.
        var complements = root.Elements(Cfdi + "Complemento").SelectMany(x => x.Elements()).ToList();
        var timbres = complements.Where(x => x.Name == Timbre + "TimbreFiscalDigital").ToList();
        // Zero stamps or several stamps throw, because the UUID is the document's identity in the
        // result.
        if (timbres.Count != 1) throw new FormatException("Se requiere un único timbre fiscal con UUID para identificar el comprobante.");
        // Uuid normalises the value to upper-case hyphenated form, so inputs that differ only in
        // letter case give the same key.
        var uuid = Uuid(Required(timbres[0], "UUID"));
        var issuer = One(root, "Emisor"); var recipient = One(root, "Receptor");
        var type = Required(root, "TipoDeComprobante");
        // The type code must be one of five letters. Later branches act on I, E, P and N; T passes
        // through with no type-specific check.
        if (type is not ("I" or "E" or "P" or "N" or "T")) throw new FormatException("Tipo de comprobante no admitido.");
        var date = Date(Required(root, "Fecha"));
        var currency = Required(root, "Moneda");
        var subtotal = Number(root, "SubTotal"); var total = Number(root, "Total");
        // A missing Descuento counts as zero in the total check. A present but blank one throws
        // through ParseNumber.
        var discount = OptionalNumber(root, "Descuento") ?? 0m;

        var concepts = new List<ConceptLine>(); var taxes = new List<TaxLine>();
        foreach (var c in One(root, "Conceptos").Elements(Cfdi + "Concepto"))
        {
            // Concept numbers are 1-based positions in document order. Each concept's tax lines
            // carry the same number so they can be tied back to it.
            var number = concepts.Count + 1;
            concepts.Add(new ConceptLine(number, Required(c, "ClaveProdServ"), Required(c, "Descripcion"), Number(c, "Cantidad"), Number(c, "ValorUnitario"), Number(c, "Importe"), OptionalNumber(c, "Descuento") ?? 0m, Text(c, "ObjetoImp")));
            ReadTaxes(c.Element(Cfdi + "Impuestos"), "Concepto", number, taxes);
        }
        // This runs after the loop, so an empty Conceptos element passes One but still throws
        // here.
        if (concepts.Count == 0) throw new FormatException("El comprobante no contiene conceptos.");
        // Document-level taxes join the same list with level Comprobante and no number.
        // globalTaxes is kept for the total check further down and may be null.
        var globalTaxes = root.Element(Cfdi + "Impuestos"); ReadTaxes(globalTaxes, "Comprobante", null, taxes);
        // The local totals start at zero so the total formula still works when no local complement
        // is present.
        decimal localTransfers = 0, localRetentions = 0; var localNodes = complements.Where(x => x.Name == Local + "ImpuestosLocales").ToArray();
        if (localNodes.Length > 1) throw new FormatException("Más de un complemento ImpuestosLocales.");
        if (localNodes.Length == 1)
        {
            // The local complement's attribute is the lower-case "version", unlike the capitalised
            // Version checked on other nodes.
            var local = localNodes[0]; if (Required(local, "version") != "1.0") throw new FormatException("Versión de ImpuestosLocales no admitida.");
            localTransfers = Number(local, "TotaldeTraslados"); localRetentions = Number(local, "TotaldeRetenciones");
            foreach (var item in local.Elements())
            {
                var transfer = item.Name == Local + "TrasladosLocales";
                if (!transfer && item.Name != Local + "RetencionesLocales") throw new FormatException("Elemento de ImpuestosLocales no admitido.");
                taxes.Add(new TaxLine("Complemento local", null, transfer ? "Traslado" : "Retención", Required(item, transfer ? "ImpLocTrasladado" : "ImpLocRetenido"), "Porcentaje local", null, Number(item, transfer ? "TasadeTraslado" : "TasadeRetencion"), Number(item, "Importe")));
            }
            // Detail sums are compared with exact decimal equality against the declared totals.
            // For example, transfers of 10.00 and 5.00 against a declared 15.00 pass, while a
            // declared 15.01 adds a blocking finding.
            if (taxes.Where(t => t.Level == "Complemento local" && t.Kind == "Traslado").Sum(t => t.Amount) != localTransfers || taxes.Where(t => t.Level == "Complemento local" && t.Kind == "Retención").Sum(t => t.Amount) != localRetentions) findings.Add(new Finding("LOCAL_SUMAS_REVISAR", "Los detalles de impuestos locales no coinciden con sus totales declarados.", true));
            // This non-blocking scope note is added whenever the local complement exists, whether
            // or not the sums matched.
            findings.Add(new Finding("LOCAL_ALCANCE", "Impuestos locales: lectura genérica; tasa expresada como porcentaje del XML (3 significa 3%). No valida catálogo, tasa ni obligación estatal; no es IVA federal.", false));
        }
        // Each related UUID takes TipoRelacion from its enclosing group. Required runs inside the
        // per-item lambda, so a group with no CfdiRelacionado children is never checked for that
        // attribute.
        var related = root.Elements(Cfdi + "CfdiRelacionados").SelectMany(group => group.Elements(Cfdi + "CfdiRelacionado").Select(item => new RelatedInvoice(Required(group, "TipoRelacion"), Uuid(Required(item, "UUID"))))).ToList();

        var links = new List<PaymentLink>();
        // Only the first Pagos 2.0 complement is read as payments. Any later one is also excluded
        // from the pending-complement list, because that filter works by name.
        var paymentsNode = complements.FirstOrDefault(x => x.Name == Pagos + "Pagos");
        if (paymentsNode is not null)
        {
            // Under this namespace, any version other than 2.0 aborts parsing.
            if (Required(paymentsNode, "Version") != "2.0") throw new FormatException("Complemento de pagos no admitido.");
            var paymentNumber = 0;
            foreach (var payment in paymentsNode.Elements(Pagos + "Pago"))
            {
                paymentNumber++;
                // amountText keeps the raw Monto text so that decimal places can be counted as
                // written.
                var paymentDate = Date(Required(payment, "FechaPago")); var paymentCurrency = Required(payment, "MonedaP"); var amount = Number(payment, "Monto"); var amountText = Text(payment, "Monto"); var decimalAt = amountText.IndexOf('.');
                // Negative amounts already throw in ParseNumber, so in practice only zero reaches
                // this finding.
                if (amount <= 0) findings.Add(new Finding("PAGO_MONTO_NO_POSITIVO", $"Pago {paymentNumber}: Monto debe ser mayor que cero.", BlocksReview: true));
                // Digits after the point are counted on the text. For "100.125", decimalAt is 3
                // and 7 − 3 − 1 = 3 > 2, so a blocking finding is added. Currencies other than
                // MXN, USD and EUR are not checked.
                if (paymentCurrency is "MXN" or "USD" or "EUR" && decimalAt >= 0 && amountText.Length - decimalAt - 1 > 2) findings.Add(new Finding("PAGO_MONTO_PRECISION", $"Pago {paymentNumber}: Monto excede dos decimales para {paymentCurrency}. No se redondea ni modifica el XML recibido.", BlocksReview: true));
                // Only the presence of the attribute is tested here. A present MXN value other
                // than 1 is caught later in CheckPaymentAmountTotal.
                if (paymentCurrency == "MXN" && payment.Attribute("TipoCambioP") is null) findings.Add(new Finding("PAGO_CAMBIO_MXN_FALTANTE", $"Pago {paymentNumber}: falta TipoCambioP explícito igual a 1 para MXN. La coincidencia aritmética del total no subsana este atributo.", BlocksReview: true));
                // Added for every USD or EUR payment as a non-blocking note, since the
                // exchange-rate range is not verified.
                if ((paymentCurrency is "USD" or "EUR")) findings.Add(new Finding("PAGO_CAMBIO_RANGO_PENDIENTE", $"Pago {paymentNumber}: rango de TipoCambioP no comprobado contra referencia y catálogo vigentes de la fecha. La presencia de Confirmacion no acredita su autorización por el PAC."));
                foreach (var document in payment.Elements(Pagos + "DoctoRelacionado"))
                {
                    var paymentLink = new PaymentLink(paymentNumber, paymentDate, paymentCurrency, amount, Uuid(Required(document, "IdDocumento")), Required(document, "MonedaDR"), Required(document, "NumParcialidad"), Number(document, "ImpSaldoAnt"), Number(document, "ImpPagado"), Number(document, "ImpSaldoInsoluto"));
                    links.Add(paymentLink);
                    // Detalles del impuesto. Ausencia no prueba exención ni tasa cero.
                    foreach (var d in document.Descendants().Where(t => t.Name == Pagos + "TrasladoDR" || t.Name == Pagos + "RetencionDR"))
                    {
                        // Exempt lines have no rate or amount to bound, so they are skipped.
                        if (Text(d, "TipoFactorDR") == "Exento") continue;
                        // PaymentDrBounds receives the raw texts of BaseDR, TasaOCuotaDR and
                        // ImporteDR. A false return means the bounds could not be computed; a
                        // computed result outside the bounds sets inside to false.
                        if (!PaymentDrBounds.TryCheck(Text(d, "BaseDR"), Text(d, "TasaOCuotaDR"), Text(d, "ImporteDR"), out var inside)) findings.Add(new Finding("PAGO_DR_MARGEN_NO_COMPROBADO", $"Pago {paymentNumber}, documento {paymentLink.InvoiceUuid}: límites de ImporteDR no comprobados por datos o precisión fuera del alcance; revisar.", BlocksReview: true));
                        else if (!inside) findings.Add(new Finding("PAGO_DR_FUERA_MARGEN", $"Pago {paymentNumber}, documento {paymentLink.InvoiceUuid}: ImporteDR fuera de los límites calculados con los decimales escritos de BaseDR e ImporteDR. Revisar impuesto {Text(d, "ImpuestoDR")}.", BlocksReview: true));
                    }
                    // Mismo criterio: ausencia de nodos no prueba exención ni importe cero.
                    ReadPaymentTaxes(document.Element(Pagos + "ImpuestosDR"), "DR", $"REP documento; pago {paymentNumber}; UUID {paymentLink.InvoiceUuid}; moneda {paymentLink.InvoiceCurrency}", taxes);
                    // This is an exact balance check. ImpSaldoAnt 1000, ImpPagado 400 and
                    // ImpSaldoInsoluto 600 pass; a remaining balance of 599.99 adds a non-blocking
                    // finding.
                    if (paymentLink.PreviousBalance != paymentLink.Paid + paymentLink.Remaining)
                        findings.Add(new Finding("SALDO_PAGO", "Diferencia aritmética entre saldo anterior, importe pagado y saldo restante. Revisar moneda y redondeos."));
                }
            }
            // This is a second pass over the same Pago elements in the same order, so index + 1
            // equals the paymentNumber from the first loop. P-level tax lines are therefore
            // appended after all DR lines.
            foreach (var (payment, index) in paymentsNode.Elements(Pagos + "Pago").Select((node, index) => (node, index)))
            {
                ReadPaymentTaxes(payment.Element(Pagos + "ImpuestosP"), "P", $"REP pago {index + 1}; moneda {Required(payment, "MonedaP")}", taxes);
                CheckPaymentTaxSums(payment, index + 1, findings);
            }
            // The whole-complement checks run only after every payment has been processed, and
            // each adds its own findings.
            CheckPaymentAmountTotal(paymentsNode, findings);
            findings.Add(new Finding("PAGO_TOPE_PENDIENTE", "Tope de Monto en MXN y requisito de confirmación no comprobados contra el catálogo aplicable. No se considera suficiente la presencia de Confirmacion."));
            CheckPaymentTaxTotals(paymentsNode, findings);
            findings.Add(new Finding("PAGO_PARCIAL", "Impuestos DR y P desglosados por separado: NO deben sumarse entre sí. Comprobaciones documentales limitadas; totales de impuestos, equivalencias y banco pendientes. No habilita cálculo automático."));
        }
        // This also fires when a type P document has no Pagos 2.0 complement at all, because links
        // then stays empty.
        if (type == "P" && links.Count == 0) findings.Add(new Finding("PAGO_INCOMPLETO", "CFDI de pago sin documentos relacionados del complemento Pagos 2.0.", BlocksReview: true));
        if (type == "N") findings.Add(new Finding("NOMINA", "Nómina identificada: el desglose laboral y el cálculo requieren el módulo de nómina."));
        if (type == "N" && !complements.Any(x => x.Name == Nomina + "Nomina")) findings.Add(new Finding("NOMINA_INCOMPLETA", "CFDI de nómina sin complemento de nómina reconocido.", BlocksReview: true));
        if (type is "I" or "E")
        {
            // Without a document-level Impuestos element, both totals read as zero.
            var tran = OptionalNumber(globalTaxes, "TotalImpuestosTrasladados") ?? 0m; var ret = OptionalNumber(globalTaxes, "TotalImpuestosRetenidos") ?? 0m;
            // Worked case: SubTotal 1000, Descuento 0, 160 transferred, 0 withheld and no local
            // taxes give 1160. Any other Total, even one off by a cent, adds this non-blocking
            // finding.
            if (total != subtotal - discount + tran - ret + localTransfers - localRetentions) findings.Add(new Finding("TOTAL_REVISAR", "El total difiere de subtotal − descuento + traslados − retenciones federales y locales. Revisar redondeos y otros complementos; no implica invalidez fiscal."));
            if (subtotal != concepts.Sum(c => c.Amount)) findings.Add(new Finding("SUBTOTAL_REVISAR", "El subtotal difiere de la suma de conceptos; revisar redondeos."));
        }
        // Whitespace-only values count as missing. These findings block review but do not stop
        // parsing.
        foreach (var field in new[] { "Sello", "NoCertificado", "Certificado", "LugarExpedicion", "Exportacion" }) if (string.IsNullOrWhiteSpace(Text(root, field))) findings.Add(new Finding("CAMPO_FALTANTE", $"Falta el atributo {field} del comprobante.", BlocksReview: true));
        // Every complement not broken down above is listed once per occurrence, under its local
        // name.
        foreach (var c in complements.Where(x => x.Name != Timbre + "TimbreFiscalDigital" && x.Name != Pagos + "Pagos" && x.Name != Nomina + "Nomina" && x.Name != Local + "ImpuestosLocales")) findings.Add(new Finding("COMPLEMENTO_PENDIENTE", $"Complemento conservado en el XML, sin desglose: {c.Name.LocalName}."));
        // RFCs are upper-cased with the invariant culture. The final array lists the local names
        // of all complements, including the stamp.
        return new CfdiDocument(uuid, date, type, Required(issuer, "Rfc").ToUpperInvariant(), Text(issuer, "Nombre"), Required(recipient, "Rfc").ToUpperInvariant(), Text(recipient, "Nombre"), currency, OptionalNumber(root, "TipoCambio"), subtotal, discount, total, Text(root, "MetodoPago"), Text(root, "FormaPago"), Text(recipient, "UsoCFDI"), concepts, taxes, related, links, findings, complements.Select(x => x.Name.LocalName).ToArray());
    }

    /// <summary>
    /// Mirrors Read for a projected 3.3 root, with the same header, concept, tax, local-tax and
    /// related-invoice handling. Payments come from the Pagos 1.0 namespace with optional amounts,
    /// and the Pagos 2.0 total, tax-sum and conversion checks are not run.
    /// </summary>
    private static CfdiDocument Read33(XElement root)
    {
        // Every 3.3 result starts with this non-blocking version note.
        var findings = new List<Finding> { new("CFDI_33", "CFDI versión 3.3 (vigente hasta el 31-mar-2023). Se lee con los campos de esa versión; los datos que sólo existen en 4.0 (exportación, objeto de impuesto, régimen y código postal del receptor) quedan vacíos. Lectura documental; no valida sello ni estado SAT.") };
        var complements = root.Elements(Cfdi + "Complemento").SelectMany(x => x.Elements()).ToList();
        var timbres = complements.Where(x => x.Name == Timbre + "TimbreFiscalDigital").ToList();
        if (timbres.Count != 1) throw new FormatException("Se requiere un único timbre fiscal con UUID para identificar el comprobante.");
        var uuid = Uuid(Required(timbres[0], "UUID"));
        var issuer = One(root, "Emisor"); var recipient = One(root, "Receptor");
        var type = Required(root, "TipoDeComprobante");
        if (type is not ("I" or "E" or "P" or "N" or "T")) throw new FormatException("Tipo de comprobante no admitido.");
        var date = Date(Required(root, "Fecha"));
        var currency = Required(root, "Moneda");
        var subtotal = Number(root, "SubTotal"); var total = Number(root, "Total");
        var discount = OptionalNumber(root, "Descuento") ?? 0m;

        var concepts = new List<ConceptLine>(); var taxes = new List<TaxLine>();
        foreach (var c in One(root, "Conceptos").Elements(Cfdi + "Concepto"))
        {
            var number = concepts.Count + 1;
            concepts.Add(new ConceptLine(number, Required(c, "ClaveProdServ"), Required(c, "Descripcion"), Number(c, "Cantidad"), Number(c, "ValorUnitario"), Number(c, "Importe"), OptionalNumber(c, "Descuento") ?? 0m, Text(c, "ObjetoImp")));
            ReadTaxes(c.Element(Cfdi + "Impuestos"), "Concepto", number, taxes);
        }
        if (concepts.Count == 0) throw new FormatException("El comprobante no contiene conceptos.");
        var globalTaxes = root.Element(Cfdi + "Impuestos"); ReadTaxes(globalTaxes, "Comprobante", null, taxes);
        decimal localTransfers = 0, localRetentions = 0; var localNodes = complements.Where(x => x.Name == Local + "ImpuestosLocales").ToArray();
        if (localNodes.Length > 1) throw new FormatException("Más de un complemento ImpuestosLocales.");
        if (localNodes.Length == 1)
        {
            var local = localNodes[0]; if (Required(local, "version") != "1.0") throw new FormatException("Versión de ImpuestosLocales no admitida.");
            localTransfers = Number(local, "TotaldeTraslados"); localRetentions = Number(local, "TotaldeRetenciones");
            foreach (var item in local.Elements())
            {
                var transfer = item.Name == Local + "TrasladosLocales";
                if (!transfer && item.Name != Local + "RetencionesLocales") throw new FormatException("Elemento de ImpuestosLocales no admitido.");
                taxes.Add(new TaxLine("Complemento local", null, transfer ? "Traslado" : "Retención", Required(item, transfer ? "ImpLocTrasladado" : "ImpLocRetenido"), "Porcentaje local", null, Number(item, transfer ? "TasadeTraslado" : "TasadeRetencion"), Number(item, "Importe")));
            }
            if (taxes.Where(t => t.Level == "Complemento local" && t.Kind == "Traslado").Sum(t => t.Amount) != localTransfers || taxes.Where(t => t.Level == "Complemento local" && t.Kind == "Retención").Sum(t => t.Amount) != localRetentions) findings.Add(new Finding("LOCAL_SUMAS_REVISAR", "Los detalles de impuestos locales no coinciden con sus totales declarados.", true));
            findings.Add(new Finding("LOCAL_ALCANCE", "Impuestos locales: lectura genérica; tasa expresada como porcentaje del XML (3 significa 3%). No valida catálogo, tasa ni obligación estatal; no es IVA federal.", false));
        }
        var related = root.Elements(Cfdi + "CfdiRelacionados").SelectMany(group => group.Elements(Cfdi + "CfdiRelacionado").Select(item => new RelatedInvoice(Required(group, "TipoRelacion"), Uuid(Required(item, "UUID"))))).ToList();

        var links = new List<PaymentLink>();
        // The payment lookup uses Cfdi33View.Pagos10. A Pagos 2.0 node in a 3.3 file is not read
        // as payments and is reported as a pending complement.
        var paymentsNode = complements.FirstOrDefault(x => x.Name == Cfdi33View.Pagos10 + "Pagos");
        if (paymentsNode is not null)
        {
            // Only version 1.0 is accepted in this namespace.
            if (Required(paymentsNode, "Version") != "1.0") throw new FormatException("Complemento de pagos no admitido.");
            var paymentNumber = 0;
            foreach (var payment in paymentsNode.Elements(Cfdi33View.Pagos10 + "Pago"))
            {
                paymentNumber++;
                var paymentDate = Date(Required(payment, "FechaPago")); var paymentCurrency = Required(payment, "MonedaP");
                var amount = Number(payment, "Monto");
                if (amount <= 0) findings.Add(new Finding("PAGO_MONTO_NO_POSITIVO", $"Pago {paymentNumber}: Monto debe ser mayor que cero.", BlocksReview: true));
                var relatedNodes = payment.Elements(Cfdi33View.Pagos10 + "DoctoRelacionado").ToArray();
                foreach (var document in relatedNodes)
                {
                    var documentUuid = Uuid(Required(document, "IdDocumento"));
                    var paidAmount = OptionalNumber(document, "ImpPagado");
                    var previousBalance = OptionalNumber(document, "ImpSaldoAnt");
                    var remaining = OptionalNumber(document, "ImpSaldoInsoluto");
                    // When ImpPagado is missing and there is a single related document, the
                    // payment Monto is used: Monto 500 gives paid 500. With two or more documents,
                    // paid becomes 0 rather than splitting the Monto.
                    var paid = paidAmount ?? (relatedNodes.Length == 1 ? amount : 0m);
                    // One finding is added per document when any of the four values is absent. The
                    // message mentions the Monto fallback only in the single-document case.
                    if (paidAmount is null || previousBalance is null || remaining is null || Text(document, "NumParcialidad").Length == 0)
                        findings.Add(new Finding("PAGO10_DATO_OMITIDO", $"Pago {paymentNumber}, documento {documentUuid}: Pagos 1.0 permitía omitir NumParcialidad, ImpSaldoAnt, ImpPagado o ImpSaldoInsoluto; los omitidos se muestran en cero{(paidAmount is null && relatedNodes.Length == 1 ? " y el importe pagado se tomó del Monto del pago (único documento relacionado)." : ".")}"));
                    var paymentLink = new PaymentLink(paymentNumber, paymentDate, paymentCurrency, amount, documentUuid, Required(document, "MonedaDR"), Text(document, "NumParcialidad"), previousBalance ?? 0m, paid, remaining ?? 0m);
                    links.Add(paymentLink);
                    // Sólo cuando las tres cantidades estaban realmente escritas —de lo
                    // contrario el cero por omisión fabricaba un descuadre inexistente.
                    if (paidAmount is not null && previousBalance is not null && remaining is not null && paymentLink.PreviousBalance != paymentLink.Paid + paymentLink.Remaining)
                        findings.Add(new Finding("SALDO_PAGO", "Diferencia aritmética entre saldo anterior, importe pagado y saldo restante. Revisar moneda y redondeos."));
                }
                // Pagos 1.0 taxes sit under each Pago. They are stored with no concept number, and
                // the level text carries the payment's number and currency.
                foreach (var taxesNode in payment.Elements(Cfdi33View.Pagos10 + "Impuestos"))
                {
                    foreach (var (container, taxName, kind) in new[] { ("Traslados", "Traslado", "Traslado"), ("Retenciones", "Retencion", "Retención") })
                        foreach (var item in taxesNode.Elements(Cfdi33View.Pagos10 + container).Elements(Cfdi33View.Pagos10 + taxName))
                            taxes.Add(new TaxLine($"REP pago {paymentNumber}; moneda {paymentCurrency}", null, kind, Required(item, "Impuesto"), Text(item, "TipoFactor"), null, OptionalNumber(item, "TasaOCuota"), Number(item, "Importe")));
                }
            }
            // Non-blocking note, added whenever a 1.0 payment complement exists.
            findings.Add(new Finding("PAGO_10", "Complemento de pagos 1.0 (época CFDI 3.3): el SAT no exigía totales ni impuestos por documento relacionado, por lo que esas columnas pueden quedar vacías. Comprobaciones documentales limitadas; no habilita cálculo automático."));
        }
        if (type == "P" && links.Count == 0) findings.Add(new Finding("PAGO_INCOMPLETO", "CFDI de pago sin documentos relacionados del complemento de pagos 1.0.", BlocksReview: true));
        if (type == "N") findings.Add(new Finding("NOMINA", "Nómina identificada: el desglose laboral y el cálculo requieren el módulo de nómina."));
        if (type == "N" && !complements.Any(x => x.Name == Nomina + "Nomina")) findings.Add(new Finding("NOMINA_INCOMPLETA", "CFDI de nómina sin complemento de nómina reconocido.", BlocksReview: true));
        if (type is "I" or "E")
        {
            var tran = OptionalNumber(globalTaxes, "TotalImpuestosTrasladados") ?? 0m; var ret = OptionalNumber(globalTaxes, "TotalImpuestosRetenidos") ?? 0m;
            if (total != subtotal - discount + tran - ret + localTransfers - localRetentions) findings.Add(new Finding("TOTAL_REVISAR", "El total difiere de subtotal − descuento + traslados − retenciones federales y locales. Revisar redondeos y otros complementos; no implica invalidez fiscal."));
            if (subtotal != concepts.Sum(c => c.Amount)) findings.Add(new Finding("SUBTOTAL_REVISAR", "El subtotal difiere de la suma de conceptos; revisar redondeos."));
        }
        // Same required-attribute check as in Read, minus Exportacion, which the version note
        // above lists as 4.0-only.
        foreach (var field in new[] { "Sello", "NoCertificado", "Certificado", "LugarExpedicion" }) if (string.IsNullOrWhiteSpace(Text(root, field))) findings.Add(new Finding("CAMPO_FALTANTE", $"Falta el atributo {field} del comprobante.", BlocksReview: true));
        foreach (var c in complements.Where(x => x.Name != Timbre + "TimbreFiscalDigital" && x.Name != Cfdi33View.Pagos10 + "Pagos" && x.Name != Nomina + "Nomina" && x.Name != Local + "ImpuestosLocales")) findings.Add(new Finding("COMPLEMENTO_PENDIENTE", $"Complemento conservado en el XML, sin desglose: {c.Name.LocalName}."));
        return new CfdiDocument(uuid, date, type, Required(issuer, "Rfc").ToUpperInvariant(), Text(issuer, "Nombre"), Required(recipient, "Rfc").ToUpperInvariant(), Text(recipient, "Nombre"), currency, OptionalNumber(root, "TipoCambio"), subtotal, discount, total, Text(root, "MetodoPago"), Text(root, "FormaPago"), Text(recipient, "UsoCFDI"), concepts, taxes, related, links, findings, complements.Select(x => x.Name.LocalName).ToArray());
    }

    /// <summary>
    /// Compares Totales/MontoTotalPagos with the payment amounts converted to MXN. Each failing
    /// precondition adds one finding and returns, so exactly one finding comes out of each call.
    /// </summary>
    private static void CheckPaymentAmountTotal(XElement paymentsNode, List<Finding> findings)
    {
        var totals = paymentsNode.Elements(Pagos + "Totales").ToArray();
        // A missing or duplicated Totales node, or one without MontoTotalPagos, stops the
        // comparison with a blocking finding.
        if (totals.Length != 1 || totals[0].Attribute("MontoTotalPagos") is null) { findings.Add(new Finding("PAGO_TOTAL_FALTANTE", "Se requiere un único nodo Totales con MontoTotalPagos para comprobar el total del REP.", BlocksReview: true)); return; }
        var declared = Number(totals[0], "MontoTotalPagos"); var payments = paymentsNode.Elements(Pagos + "Pago").ToArray();
        if (payments.Length == 0) { findings.Add(new Finding("PAGO_TOTAL_SIN_PAGOS", "No hay nodos Pago para comprobar MontoTotalPagos.", BlocksReview: true)); return; }
        // A currency outside MXN, USD and EUR leaves the total unchecked, through a non-blocking
        // exit.
        if (payments.Any(p => Text(p, "MonedaP") is not ("MXN" or "USD" or "EUR"))) { findings.Add(new Finding("PAGO_TOTAL_NO_COMPROBADO", "MontoTotalPagos no comprobado: esta etapa contempla MXN, USD y EUR; otras monedas requieren ampliación.")); return; }
        // An MXN payment without TipoCambioP passes this test; only an explicit value other than 1
        // stops here.
        if (payments.Any(p => Text(p, "MonedaP") == "MXN" && OptionalNumber(p, "TipoCambioP") is { } exchange && exchange != 1m)) { findings.Add(new Finding("PAGO_TOTAL_CAMBIO", "Un pago MXN declara TipoCambioP distinto de 1. Revisar antes de comprobar el total.", BlocksReview: true)); return; }
        // USD and EUR need a positive rate taken from the XML; no rate is assumed.
        if (payments.Any(p => Text(p, "MonedaP") != "MXN" && (OptionalNumber(p, "TipoCambioP") ?? 0) <= 0)) { findings.Add(new Finding("PAGO_TOTAL_NO_COMPROBADO", "MontoTotalPagos no comprobado: falta un TipoCambioP positivo para USD/EUR. No se supone el tipo de cambio.", BlocksReview: true)); return; }
        // The sum is taken first and rounded once to cents, away from zero. USD 100.00 at 17.12345
        // plus MXN 50.00 gives 1762.345, which becomes 1762.35.
        var calculated = decimal.Round(payments.Sum(p => Number(p, "Monto") * (Text(p, "MonedaP") == "MXN" ? 1m : Number(p, "TipoCambioP"))), 2, MidpointRounding.AwayFromZero);
        findings.Add(declared == calculated
            ? new Finding("PAGO_TOTAL_COINCIDE", "MontoTotalPagos coincide con la suma convertida a MXN y redondeada a dos decimales usando TipoCambioP del XML. No valida el tipo de cambio fiscal, totales de impuestos ni cobro bancario.")
            : new Finding("PAGO_TOTAL_DIFERENCIA", "MontoTotalPagos difiere de la suma convertida a MXN usando TipoCambioP del XML y redondeada a dos decimales. Revisión requerida; no se ajustan importes.", BlocksReview: true));
    }

    /// <summary>
    /// Rebuilds all ImpuestosP lines in MXN and compares them with the Totales attributes for ISR,
    /// IVA and IEPS retentions, IVA transfers at 16, 8 and 0 percent, and exempt IVA base. The
    /// local function Compare updates the counters that the summary findings depend on.
    /// </summary>
    private static void CheckPaymentTaxTotals(XElement paymentsNode, List<Finding> findings)
    {
        // Pagos 2.0 no tiene campo de total para IEPS trasladado. TotalRetencionesIEPS es retención, no traslado; no se suma en silencio.
        var totals = paymentsNode.Elements(Pagos + "Totales").ToArray(); var payments = paymentsNode.Elements(Pagos + "Pago").ToArray();
        // The same preconditions as in CheckPaymentAmountTotal are folded into one non-blocking
        // exit. Here a missing TipoCambioP on an MXN payment counts as 1.
        if (totals.Length != 1 || payments.Length == 0 || payments.Any(p => Text(p, "MonedaP") is not ("MXN" or "USD" or "EUR") || (Text(p, "MonedaP") == "MXN" && (OptionalNumber(p, "TipoCambioP") ?? 1m) != 1m) || (Text(p, "MonedaP") != "MXN" && (OptionalNumber(p, "TipoCambioP") ?? 0m) <= 0))) { findings.Add(new Finding("PAGO_TOTALES_IMP_PENDIENTES", "Totales de impuestos no comprobados: se requiere un único Totales y pagos MXN/USD/EUR con TipoCambioP utilizable.")); return; }
        var lines = new List<TaxLine>();
        // Each payment's P lines are read with an empty level and scaled by that payment's rate.
        // Nullable multiplication keeps a null Base or Amount null.
        foreach (var p in payments) { var local = new List<TaxLine>(); ReadPaymentTaxes(p.Element(Pagos + "ImpuestosP"), "P", "", local); var exchange = Text(p, "MonedaP") == "MXN" ? 1m : Number(p, "TipoCambioP"); lines.AddRange(local.Select(t => t with { Base = t.Base * exchange, Amount = t.Amount * exchange })); }
        // Both variables are captured and updated by Compare below, which runs before the summary
        // findings read them.
        var checkedFields = 0; var differences = false;
        foreach (var (code, field) in new[] { ("001", "ISR"), ("002", "IVA"), ("003", "IEPS") })
            Compare($"TotalRetenciones{field}", lines.Where(t => t.Kind == "Retención" && t.Tax == code), false);
        // IVA/Tasa comparado por valor (0.16 no siempre se escribe igual).
        foreach (var (rate, label) in new[] { (0.16m, "16"), (0.08m, "8"), (0m, "0") })
        {
            // Rates are matched by decimal value, so 0.160000 and 0.16 fall into the same bucket.
            // Cuota and Exento lines are left out.
            var rows = lines.Where(t => t.Kind == "Traslado" && t.Tax == "002" && t.Factor == "Tasa" && t.Rate is { } value && value == rate).ToArray();
            Compare($"TotalTrasladosBaseIVA{label}", rows, true); Compare($"TotalTrasladosImpuestoIVA{label}", rows, false);
        }
        // Exempt lines have a base but no amount, so only the base total is compared.
        Compare("TotalTrasladosBaseIVAExento", lines.Where(t => t.Kind == "Traslado" && t.Tax == "002" && t.Factor == "Exento"), true);
        var unsupportedRetention = lines.Any(t => t.Kind == "Retención" && t.Tax is not ("001" or "002" or "003"));
        // Any transfer other than IVA as Tasa at 0, 0.08 or 0.16, or exempt IVA, counts as out of
        // scope. IEPS transfers therefore also set this flag.
        var unsupportedTransfer = lines.Any(t => t.Kind == "Traslado" && (t.Tax != "002" || (t.Factor != "Exento" && !(t.Factor == "Tasa" && t.Rate is decimal r && (r == 0m || r == .08m || r == .16m)))));
        // IEPS transfers get a separate note because Totales has no field to compare them with.
        var unsupportedIeps = lines.Any(t => t.Kind == "Traslado" && t.Tax == "003");
        if (unsupportedRetention || unsupportedTransfer || checkedFields == 0) findings.Add(new Finding("PAGO_TOTALES_IMP_PENDIENTES", "Hay impuestos fuera del alcance o no hay totales de impuestos que comparar; no equivale a impuesto cero."));
        if (unsupportedIeps) findings.Add(new Finding("PAGO_IEPS_TRASLADADO_ALCANCE", "El REP incluye IEPS trasladado (003). Totales de Pagos 2.0 no tiene un campo de total para IEPS trasladado; TotalRetencionesIEPS corresponde a retenciones, no a traslados. Su ausencia no demuestra un error del XML. Se conserva el detalle; este control no valida la tasa, procedencia fiscal ni cálculo de IEPS, incluso si declara tasa cero."));
        // The matching finding requires at least one compared field, no difference and nothing out
        // of scope.
        if (!differences && checkedFields > 0 && !unsupportedRetention && !unsupportedTransfer) findings.Add(new Finding("PAGO_TOTALES_IMP_COINCIDEN", "Los totales contemplados coinciden con ImpuestosP convertido a MXN según TipoCambioP del XML. No valida el tipo de cambio fiscal, bases fiscales, DR, facturas, banco ni estado SAT."));

        // A field is skipped only when both the detail rows and the declared total are absent.
        // Otherwise it is counted in checkedFields, and a mismatch adds a blocking difference.
        void Compare(string field, IEnumerable<TaxLine> source, bool basis)
        {
            var rows = source.ToArray(); var declared = OptionalNumber(totals[0], field);
            if (rows.Length == 0 && declared is null) return;
            checkedFields++;
            // Null bases or amounts add zero, and the sum is rounded to cents away from zero. IVA
            // amounts 16.004 and 8.002 sum to 24.006 and are compared as 24.01.
            var calculated = decimal.Round(rows.Sum(t => (basis ? t.Base : t.Amount) ?? 0m), 2, MidpointRounding.AwayFromZero);
            // Detail rows without a declared value compare a decimal against null and fail. A
            // declared value without rows fails on the length test.
            if (rows.Length == 0 || declared != calculated) { differences = true; findings.Add(new Finding("PAGO_TOTALES_IMP_DIFERENCIA", $"{field}: falta el detalle o el total, o no coincide con la suma redondeada de ImpuestosP. Revisión documental requerida; no se modifican importes.", BlocksReview: true)); }
        }
    }

    /// <summary>
    /// Called only when a converted applied sum exceeds Monto. It turns the aggregate range from
    /// PaymentConversionBounds into exactly one of three findings.
    /// </summary>
    private static Finding AssessConversionBounds(XElement payment, XElement[] links, int number, decimal amount)
    {
        // Raw attribute texts are passed on, so the bounds helper sees the decimals exactly as
        // written.
        var documents = links.Select(link => new PaymentConversionBounds.Document(Text(link, "ImpPagado"), Text(link, "EquivalenciaDR"), Text(link, "MonedaDR"))).ToArray();
        if (!PaymentConversionBounds.TryAggregate(Text(payment, "MonedaP"), documents, out var bounds))
            return new Finding("PAGO_APLICADO_CONVERSION_REVISAR", $"Pago {number}: no fue posible comprobar los límites de conversión. Revisión manual requerida.", BlocksReview: true);
        // Bounds are printed with two decimals under the invariant culture, whatever the machine's
        // locale.
        var range = FormattableString.Invariant($"[{bounds.Lower:0.00}, {bounds.Upper:0.00}]");
        if (!bounds.Contains(amount))
            return new Finding("PAGO_APLICADO_FUERA_MARGEN", $"Pago {number}: Monto fuera de los límites agregados {range} en {Text(payment, "MonedaP")}. Revisar comprobante y documentos relacionados.", BlocksReview: true);
        return new Finding("PAGO_APLICADO_DENTRO_MARGEN", $"Pago {number}: Monto dentro de los límites agregados {range} en {Text(payment, "MonedaP")}. Coincidencia documental de conversión; no aprueba el CFDI, impuestos, banco ni estado SAT.");
    }

    /// <summary>
    /// Works one payment at a time. It checks EquivalenciaDR precision and the currencies, then
    /// compares the applied sum of the related documents with Monto. It then compares DR tax
    /// groups, converted to the payment currency, with the ImpuestosP groups. Each early return
    /// skips every later comparison for that payment.
    /// </summary>
    private static void CheckPaymentTaxSums(XElement payment, int number, List<Finding> findings)
    {
        // Conversión fiscal del importe pagado en la moneda del pago (EquivalenciaDR).
        var links = payment.Elements(Pagos + "DoctoRelacionado").ToArray();
        // Decimal places are counted on the text; a value with 11 digits after the point blocks
        // review. The method then returns before any amount or tax comparison.
        if (links.Any(x => { var text = Text(x, "EquivalenciaDR"); var at = text.IndexOf('.'); return at >= 0 && text.Length - at - 1 > 10; }))
        { findings.Add(new Finding("PAGO_EQUIVALENCIA_PRECISION", $"Pago {number}: EquivalenciaDR contiene más de diez decimales. Revisar el comprobante; no se modifica el XML ni se aprueban las comparaciones de aplicación o DR/P.", BlocksReview: true)); return; }
        var paymentCurrency = Required(payment, "MonedaP");
        // A missing or non-positive EquivalenciaDR fails this test, and equal currencies require
        // exactly 1. Any failure exits with a non-blocking finding.
        if (paymentCurrency is not ("MXN" or "USD" or "EUR") || links.Length == 0 || links.Any(x => Text(x, "MonedaDR") is not ("MXN" or "USD" or "EUR") || OptionalNumber(x, "EquivalenciaDR") is not (not null and > 0m) || (Text(x, "MonedaDR") == Text(payment, "MonedaP") && OptionalNumber(x, "EquivalenciaDR") != 1m))) { findings.Add(new Finding("PAGO_IMPUESTOS_NO_CONCILIADOS", $"Pago {number}: comparación DR/P pendiente; requiere monedas MXN/USD/EUR, equivalencia explícita positiva y valor 1 cuando las monedas son iguales.")); return; }
        // La conversión se hace en centésimos truncando sólo cuando hay conversión:
        // si el DR ya está en la moneda del pago el importe se compara exacto, sin
        // recortar.
        var appliedRaw = links.Sum(x => Number(x, "ImpPagado") / Number(x, "EquivalenciaDR"));
        // anyConversion is true when at least one document is in a currency other than the
        // payment's.
        var amount = Number(payment, "Monto"); var anyConversion = links.Any(x => Text(x, "MonedaDR") != Text(payment, "MonedaP"));
        // Only a converted sum is truncated toward zero at cents. ImpPagado 100 over
        // EquivalenciaDR 0.0584 is 1712.3287…, which becomes 1712.32 before being compared with
        // Monto.
        var applied = anyConversion ? decimal.Round(appliedRaw, 2, MidpointRounding.ToZero) : appliedRaw;
        // Each payment gets exactly one application finding. An excess under conversion is checked
        // against the aggregated bounds, and an excess without conversion blocks review. A
        // shortfall or an exact match is non-blocking.
        findings.Add(applied > amount
            ? anyConversion
                ? AssessConversionBounds(payment, links, number, amount)
                : new Finding("PAGO_APLICADO_EXCEDE", $"Pago {number}: la suma aplicada supera Monto en la misma moneda. No corresponden márgenes por conversión; revisar documentos e importes.", BlocksReview: true)
            : applied < amount
                ? new Finding("PAGO_APLICADO_REMANENTE", $"Pago {number}: la suma aplicada (truncada si hubo conversión) es menor que Monto. Revisar la diferencia; no se asigna automáticamente a otra factura ni se trata como ingreso adicional.")
                : new Finding("PAGO_APLICADO_COINCIDE", $"Pago {number}: la suma aplicada (truncada si hubo conversión) coincide con Monto. No valida banco, integridad de facturas ni todos los límites SAT."));

        // These lists are separate from the caller's output; their lines are only compared, never
        // returned.
        var detailTaxes = new List<TaxLine>(); var paymentTaxes = new List<TaxLine>();
        foreach (var link in links)
        {
            var local = new List<TaxLine>(); ReadPaymentTaxes(link.Element(Pagos + "ImpuestosDR"), "DR", "", local);
            // Toda la línea se convierte con la misma equivalencia; Tipo y TipoFactor no son importes.
            var equivalence = Number(link, "EquivalenciaDR");
            // Base and Amount are divided by the document's EquivalenciaDR to bring them into the
            // payment currency; nulls stay null.
            detailTaxes.AddRange(local.Select(t => t with { Base = t.Base / equivalence, Amount = t.Amount / equivalence }));
        }
        ReadPaymentTaxes(payment.Element(Pagos + "ImpuestosP"), "P", "", paymentTaxes);
        // With no tax detail on either side, nothing is compared and the method returns.
        if (detailTaxes.Count == 0 && paymentTaxes.Count == 0) { findings.Add(new Finding("PAGO_IMPUESTOS_NO_CONCILIADOS", $"Pago {number}: sin desglose de impuestos para comparar; no equivale a impuesto cero.")); return; }

        // For retentions, the grouping key ignores factor and rate, because P retentions are read
        // without them. Transfers are grouped by kind, tax, factor and rate.
        var dr = detailTaxes.GroupBy(t => (t.Kind, t.Tax, Factor: t.Kind == "Retención" ? "" : t.Factor, Rate: t.Kind == "Retención" ? (decimal?)null : t.Rate))
            .ToDictionary(g => g.Key, g => g.ToArray());
        var p = paymentTaxes.GroupBy(t => (t.Kind, t.Tax, Factor: t.Kind == "Retención" ? "" : t.Factor, Rate: t.Kind == "Retención" ? (decimal?)null : t.Rate))
            .ToDictionary(g => g.Key, g => g.ToArray());
        var differences = false;
        // The comparison is exact, with no rounding: a converted sum of 80.004 against a declared
        // 80.00 is reported. Two nulls count as equal.
        void Compare(string field, decimal? expectedValue, decimal? declaredValue, (string Kind, string Tax, string Factor, decimal? Rate) key)
        {
            if (expectedValue == declaredValue) return;
            differences = true;
            findings.Add(new Finding("PAGO_IMPUESTOS_DETALLE_DIFERENCIA", System.FormattableString.Invariant($"Pago {number}: {key.Kind}, impuesto {key.Tax}, factor {key.Factor}, tasa {key.Rate}; {field}: suma DR/EquivalenciaDR={expectedValue}, declarado P={declaredValue}, diferencia P-suma={(declaredValue is { } a && expectedValue is { } b ? a - b : null)}. Comparación decimal del lector; revisar precisión/redondeo, sin corregir XML ni aplicar margen de Monto."), true));
        }
        // Unión: una cantidad fiscal en DR/P sin su par és una discrepancia, no un
        // grupo omitido en silencio.
        foreach (var key in dr.Keys.Union(p.Keys))
        {
            // A key present on only one side, or a key with more than one P line, is reported once
            // and skipped. Differing groups are therefore never netted against each other.
            if (!dr.TryGetValue(key, out var d) || !p.TryGetValue(key, out var pp) || pp.Length != 1) { differences = true; findings.Add(new Finding("PAGO_IMPUESTOS_GRUPO_REVISAR", $"Pago {number}: {key.Kind}, impuesto {key.Tax}, factor {key.Factor}, tasa {key.Rate}: falta grupo DR/P correspondiente o hay más de un grupo P. No se compensan grupos distintos.", true)); continue; }
            if (key.Kind == "Traslado") Compare("BaseP", d.Sum(t => t.Base), pp[0].Base, key);
            // Exempt transfers have no amount, so only their base is compared. Retentions are
            // compared on amount only.
            if (key.Factor != "Exento") Compare("ImporteP", d.Sum(t => t.Amount), pp[0].Amount, key);
        }
        findings.Add(!differences
            ? new Finding("PAGO_IMPUESTOS_COINCIDEN", $"Pago {number}: sumas DR/P coinciden en moneda del pago usando EquivalenciaDR del XML. Sólo comprobación documental; no valida la equivalencia fiscal, bases, Totales MXN, facturas ni estado SAT.")
            : new Finding("PAGO_IMPUESTOS_DIFERENCIA", $"Pago {number}: los grupos, bases o importes DR/P no coinciden exactamente, o hay grupos P duplicados. Revisión manual obligatoria, incluidos redondeos; no declara inválido el XML.", true));
    }

    /// <summary>
    /// Reads Pagos 2.0 tax lines at DR or P level. The suffix is appended to both element and
    /// attribute names, as in TrasladosP/TrasladoP with BaseP.
    /// </summary>
    private static void ReadPaymentTaxes(XElement? node, string suffix, string level, List<TaxLine> output)
    {
        if (node is null) return;
        foreach (var (container, item, kind) in new[] { ("Traslados", "Traslado", "Traslado"), ("Retenciones", "Retencion", "Retención") })
            foreach (var t in node.Elements(Pagos + container + suffix).Elements(Pagos + item + suffix))
            {
                // P-level retentions carry only tax and amount, so their factor is empty and their
                // base and rate stay null.
                var retention = suffix == "P" && kind == "Retención";
                var factor = retention ? "" : Required(t, "TipoFactor" + suffix);
                if (!retention && factor is not ("Tasa" or "Cuota" or "Exento")) throw new FormatException("TipoFactor de impuesto de pago no admitido.");
                var exempt = factor == "Exento";
                // An exempt line must be a transfer with neither a rate nor an amount attribute;
                // otherwise parsing aborts.
                if (exempt && (kind == "Retención" || t.Attribute("TasaOCuota" + suffix) is not null || t.Attribute("Importe" + suffix) is not null)) throw new FormatException("Estructura de impuesto exento de pago incompatible.");
                // Base is required on every line except P retentions. Rate is required on
                // non-exempt transfers and DR retentions, and amount on every non-exempt line.
                output.Add(new TaxLine(level, null, kind, Required(t, "Impuesto" + suffix), factor, retention ? null : Number(t, "Base" + suffix), retention || exempt ? null : Number(t, "TasaOCuota" + suffix), exempt ? null : Number(t, "Importe" + suffix)));
            }
    }

    /// <summary>
    /// Reads CFDI body tax lines, where every numeric attribute is optional and TipoFactor may be
    /// empty. number is the concept position, or null at document level.
    /// </summary>
    private static void ReadTaxes(XElement? node, string level, int? number, List<TaxLine> output)
    {
        if (node is null) return;
        foreach (var (container, item, kind) in new[] { ("Traslados", "Traslado", "Traslado"), ("Retenciones", "Retencion", "Retención") })
            foreach (var t in node.Elements(Cfdi + container).Elements(Cfdi + item))
                output.Add(new TaxLine(level, number, kind, Required(t, "Impuesto"), Text(t, "TipoFactor"), OptionalNumber(t, "Base"), OptionalNumber(t, "TasaOCuota"), OptionalNumber(t, "Importe")));
    }

    /// <summary>
    /// Take(2) is enough to tell none, one and several children apart without scanning the rest.
    /// </summary>
    private static XElement One(XElement root, string name) { var found = root.Elements(Cfdi + name).Take(2).ToList(); if (found.Count != 1) throw new FormatException($"Se requiere un único elemento {name}."); return found[0]; }
    /// <summary>
    /// A missing attribute reads as empty text, never null.
    /// </summary>
    private static string Text(XElement node, string name) => node.Attribute(name)?.Value ?? "";
    /// <summary>
    /// Blank or whitespace-only values throw, naming both the attribute and the element.
    /// </summary>
    private static string Required(XElement node, string name) => !string.IsNullOrWhiteSpace(Text(node, name)) ? Text(node, name) : throw new FormatException($"Falta {name} en {node.Name.LocalName}.");
    private static decimal Number(XElement node, string name) => ParseNumber(Required(node, name), name);
    /// <summary>
    /// An absent attribute or a null node gives null. A present but unparseable value, including an
    /// empty one, throws.
    /// </summary>
    private static decimal? OptionalNumber(XElement? node, string name) => node?.Attribute(name) is null ? null : ParseNumber(node.Attribute(name)!.Value, name);
    /// <summary>
    /// Only digits and one decimal point are accepted, under the invariant culture. "1234.50"
    /// parses, while "-1", "1,234.50", "1e3" and values with surrounding spaces throw.
    /// </summary>
    private static decimal ParseNumber(string value, string field) => decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) && n >= 0 ? n : throw new FormatException($"Importe o número inválido en {field}.");
    /// <summary>
    /// Requires the exact local form with a four-digit year and seconds, without fractions or an
    /// offset. The result has unspecified kind.
    /// </summary>
    private static DateTime Date(string value) => DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new FormatException("Fecha XML inválida; se espera AAAA-MM-DDThh:mm:ss.");
    /// <summary>
    /// Accepts only the 36-character hyphenated form and rejects Guid.Empty. The result is
    /// upper-cased so equal UUIDs compare equal as strings.
    /// </summary>
    private static string Uuid(string value) => Guid.TryParseExact(value, "D", out var g) && g != Guid.Empty ? g.ToString("D").ToUpperInvariant() : throw new FormatException("UUID ausente o con formato inválido.");
}
