/*
 * Turns a taxpayer dossier of parsed CFDI documents into a 601-regime working paper of billed
 * taxes, payment-complement rows, payroll rows and issues. Build re-reads each document's original
 * XML and excludes those with a UUID conflict, the same issuer and receiver, or a taxpayer regime
 * other than 601. For the rest, it converts amounts to MXN with the document's or the payment's
 * exchange rate. It then runs two passes over the collected tax rows that blank the MXN amounts of
 * repeated installments and of payments tied to excluded invoices.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;
public static class Pm601Extraction
{
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4", P = "http://www.sat.gob.mx/Pagos20", N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// Returns null when the element or attribute is missing or the text has anything beyond
    /// digits, one decimal point and a leading sign, so "1,250.00" or "1e3" yields null rather than
    /// a number.
    /// </summary>
    static decimal? Num(XElement? e, string a) => decimal.TryParse((string?)e?.Attribute(a), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// A missing element or attribute gives an empty string, so comparisons such as the regime
    /// check simply fail instead of throwing.
    /// </summary>
    static string Txt(XElement? e, string a) => (string?)e?.Attribute(a) ?? "";
    /// <summary>
    /// Null when FechaPago is missing or unparsable; callers use null to skip the payment or flag
    /// the payroll entry.
    /// </summary>
    static DateTime? Date(XElement? e, string a) => DateTime.TryParse(Txt(e, a), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    public static Pm601Paper Build(Dossier dossier, Pm601Inputs input)
    {
        const int MxnRate = 1;
        // The error message is the profile's own validation text when there is one, otherwise the
        // fixed persona moral message.
        if (dossier.Profile.Kind != TaxpayerKind.PersonaMoral || dossier.Profile.Validate() != null) throw new ArgumentException(dossier.Profile.Validate() ?? "El módulo 601 requiere persona moral.");
        // Runs on the inputs before any document is read; its return value is not kept here.
        Pm601Rules.Calculate(dossier.Profile.Year, input);
        var paper = new Pm601Paper { Dossier = dossier, Inputs = input };
        // Keys ignore case, so a lowercase IdDocumento in a payment still finds its invoice.
        var byUuid = dossier.Documents.ToDictionary(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        // Every issue row has the same shape: document UUID, source file name, message.
        void Issue(string message, ImportedDocument entry, CfdiDocument d) => paper.Issues.Add(new object[] { d.Uuid, entry.FileName, message });
        foreach (var entry in dossier.Documents)
        {
            var d = entry.Document;
            // No todo CFDI ajeno pertenece a IVA; pueden recibirse
            // de terceros facturas de proveedores/servicios que no son ingresos propios.
            if (d.Direction(dossier.Profile) == "RFC ajeno") continue;
            using var stream = new MemoryStream(entry.OriginalXml);
            // The XML is parsed again from the original bytes with DTDs prohibited, no resolver
            // and a character cap, because nodes such as Pago, Nomina and the regime attributes
            // are read directly here.
            using var reader = XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes });
            var xml = XDocument.Load(reader).Root!;
            var direction = d.Direction(dossier.Profile);
            // Any exclusion here also blanks, in the final pass, REP tax rows whose related
            // invoice is this UUID.
            if (entry.Findings.Any(f => f.Code == "UUID_CONFLICTO")) { Issue("Conflicto UUID: excluido de agregados; primer original conservado.", entry, d); paper.Excluded.Add(d.Uuid); continue; }
            if (direction == "Emitido y recibido") { Issue("RFC emisor y receptor iguales; excluido de agregados hasta revisión.", entry, d); paper.Excluded.Add(d.Uuid); continue; }
            // Requisito fiscal expreso por CFDI: se toma el régimen del contribuyente en este comprobante
            // (Emisor.RegimenFiscal en factura emitida; Receptor.RegimenFiscalReceptor en recibida), no solo el RFC comparado.
            // Sin valor exacto 601 el CFDI queda fuera y se advierte.
            var regimenEstaOperacion = Txt(xml.Element(C + (direction == "Emitido" ? "Emisor" : "Receptor")),
                direction == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor");
            if (regimenEstaOperacion != "601") { Issue($"El régimen del contribuyente en este XML no es 601 o falta; excluido de agregados hasta confirmar.", entry, d); paper.Excluded.Add(d.Uuid); continue; }
            // MXN documents use 1, others use their own exchange rate only if positive; a null
            // rate makes the lifted products below null, e.g. Base 100 USD at 17.5 gives 1750, but
            // with no rate it gives null.
            var rate = d.Currency == "MXN" ? MxnRate : d.ExchangeRate > 0 ? d.ExchangeRate : null;
            // Only income and credit-note documents issued inside the profile's period contribute
            // concept-level taxes.
            if (d.Type is "I" or "E" && dossier.Profile.Contains(d.IssuedAt))
            {
                foreach (var t in d.Taxes.Where(t => t.Level == "Concepto"))
                    paper.Taxes.Add(new Pm601Tax("Facturado (no sumar a cobrado)", d.Uuid, "", direction, d.IssuedAt, d.Currency, t.Kind, t.Tax, t.Factor, t.Rate, t.Base * rate, t.Amount * rate, "Documental; no acredita pago ni deducibilidad"));
                // Nota de crédito no se trata como ingreso negativo ni disminuye canceladas; requiere revisión de origen/aplicación.
                if (d.Type == "E") Issue("Nota de crédito separada; no disminuye automáticamente ingresos ni IVA. Revisar relaciones y aplicación fiscal.", entry, d);
            }
            if (d.Type == "P")
                foreach (var (pago, pagoIndex) in xml.Descendants(P + "Pago").Select((node, i) => (node, i)))
                {
                    var fecha = Date(pago, "FechaPago"); if (fecha is null || !dossier.Profile.Contains(fecha.Value)) continue;
                    // Same rule as the document rate: MXN is 1, otherwise TipoCambioP only when it
                    // parses and is positive, else null.
                    var paymentRate = Txt(pago, "MonedaP") == "MXN" ? MxnRate : Num(pago, "TipoCambioP") is > 0 and var n ? n : (decimal?)null;
                    foreach (var dr in pago.Elements(P + "DoctoRelacionado"))
                    {
                        // Upper-cased so the repeated-installment grouping and the exclusion check
                        // compare UUIDs in one form.
                        var invoice = Txt(dr, "IdDocumento").ToUpperInvariant();
                        var relatedCurrency = Txt(dr, "MonedaDR");
                        var equivalence = Num(dr, "EquivalenciaDR");
                        var paid = Num(dr, "ImpPagado");
                        var previous = Num(dr, "ImpSaldoAnt");
                        var remaining = Num(dr, "ImpSaldoInsoluto");
                        var related = byUuid.TryGetValue(invoice, out var invoiceEntry);
                        // These checks run in order: a missing invoice comes first, then a type,
                        // RFC or currency mismatch, then a UUID conflict. Only the last branch
                        // starts with "Vinculado", and balanceMatches below depends on that.
                        var relation = !related ? "Factura ausente; cargar XML incluso de ejercicios anteriores" : invoiceEntry!.Document.Type != "I" || invoiceEntry.Document.IssuerRfc != d.IssuerRfc || invoiceEntry.Document.ReceiverRfc != d.ReceiverRfc || invoiceEntry.Document.Currency != relatedCurrency ? "Relación incompatible (tipo/RFC/moneda)" : invoiceEntry.Findings.Any(f => f.Code == "UUID_CONFLICTO") ? "Factura con conflicto UUID" : "Vinculado documentalmente; vigencia no confirmada";
                        // All of these are needed before taxes count, e.g. ImpSaldoAnt 1000,
                        // ImpPagado 400, ImpSaldoInsoluto 600 matches; a null previous or
                        // remaining makes the comparison false.
                        var balanceMatches = related && relation.StartsWith("Vinculado") && equivalence is > 0 && paymentRate is > 0 && paid is > 0 && previous == paid + remaining && remaining >= 0;
                        if (!balanceMatches) relation += "; no agregado a IVA: revisar saldos/equivalencia/cambio";
                        if (!balanceMatches) Issue($"Pago {pagoIndex + 1}, {invoice}: {relation}; revisar saldos, equivalencia y tipo de cambio.", entry, d);
                        // The MXN paid amount only needs a positive equivalence, so it is filled
                        // even when balances fail; e.g. 1700 MXN paid with EquivalenciaDR 17 and
                        // TipoCambioP 17 gives 1700 / 17 * 17 = 1700.
                        paper.Payments.Add(new Pm601Payment(d.Uuid, pagoIndex + 1, fecha.Value, invoice, direction, Txt(pago, "MonedaP"), paymentRate, relatedCurrency, equivalence, Txt(dr, "NumParcialidad"), previous, paid, remaining, equivalence is > 0 ? paid / equivalence * paymentRate : null, relation));
                        // Every DR tax is listed, but base and amount are converted only when
                        // balanceMatches holds; otherwise they stay null with a pending status.
                        foreach (var tax in dr.Descendants().Where(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR"))
                            paper.Taxes.Add(new Pm601Tax("REP DR (flujo documentado)", d.Uuid, invoice, direction, fecha.Value, relatedCurrency, tax.Name.LocalName == "TrasladoDR" ? "Traslado" : "Retencion", Txt(tax, "ImpuestoDR"), Txt(tax, "TipoFactorDR"), Num(tax, "TasaOCuotaDR"), balanceMatches ? Num(tax, "BaseDR") / equivalence * paymentRate : null, balanceMatches ? Num(tax, "ImporteDR") / equivalence * paymentRate : null, balanceMatches ? "Potencial; revisar acreditamiento y pago efectivo" : "No agregado; vínculo/datos pendientes"));
                    }
                }
            // Percepciones - deducciones 002. No es IVA; va en pestaña separada y no entra a casillas.
            if (d.Type == "N" && direction == "Emitido")
                foreach (var payroll in xml.Descendants(N + "Nomina"))
                {
                    var date = Date(payroll, "FechaPago");
                    // Sin FechaPago real, no se confunde con 01/01 ni se sube el ejercicio sin revisión.
                    if (date is null) { Issue("Nómina sin FechaPago; excluida del periodo.", entry, d); continue; }
                    // Payroll dated outside the period is skipped with no issue, unlike a missing
                    // date.
                    if (!dossier.Profile.Contains(date.Value)) continue;
                    var perceptions = payroll.Element(N + "Percepciones");
                    var deductions = payroll.Element(N + "Deducciones");
                    // When the Deducciones element is absent, isrDeductions is null and the withholding
                    // is null, not zero. If any 002 Importe fails to parse, the whole total is
                    // null so a partial sum is never shown.
                    var isrDeductions = deductions?.Elements(N + "Deduccion").Where(e => Txt(e, "TipoDeduccion") == "002").ToArray();
                    // Gravado and exento are null when Percepciones is absent; with 002 deductions
                    // of 1000 and 250 the withholding total is 1250.
                    paper.Payroll.Add(new Pm601Payroll(d.Uuid, d.ReceiverRfc, d.ReceiverName, Txt(payroll.Element(N + "Receptor"), "NumEmpleado"), date, Num(perceptions, "TotalGravado"), Num(perceptions, "TotalExento"), isrDeductions is null || isrDeductions.Any(e => Num(e, "Importe") == null) ? null : isrDeductions.Sum(e => Num(e, "Importe"))));
                }
        }
        // Installments are compared as raw NumParcialidad text per invoice, across all payment
        // documents in the dossier.
        var repeated = paper.Payments.GroupBy(p => (p.InvoiceUuid, p.Installment)).Where(g => g.Count() > 1);
        foreach (var group in repeated)
        {
            paper.Issues.Add(new object[] { group.First().InvoiceUuid, "", "Parcialidad repetida: todos sus impuestos REP excluidos del agregado hasta revisión." });
            // Only REP rows whose payment UUID and invoice UUID both match a payment in the group
            // are blanked; billed rows carry an empty invoice UUID.
            for (int i = 0; i < paper.Taxes.Count; i++) if (group.Any(p => p.Uuid == paper.Taxes[i].Uuid && p.InvoiceUuid == paper.Taxes[i].InvoiceUuid)) paper.Taxes[i] = paper.Taxes[i] with { BaseMxn = null, AmountMxn = null, Status = "Parcialidad repetida; revisar" };
        }
        // Runs after the repeated-installment pass, so a row hit by both ends with the exclusion
        // status.
        for (int i=0;i<paper.Taxes.Count;i++) if (paper.Excluded.Contains(paper.Taxes[i].InvoiceUuid)) paper.Taxes[i] = paper.Taxes[i] with { BaseMxn = null, AmountMxn = null, Status = "Factura excluida: régimen o conflicto pendiente" };
        return paper;
    }
}
