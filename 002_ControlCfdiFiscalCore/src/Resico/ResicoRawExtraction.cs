/*
 * Builds a Pm601Paper from a dossier's CFDI XML files, covering only the profile's own documents
 * within its period. Each document is reparsed and then either excluded, with a reason written to
 * Issues, or turned into rows. Invoice and credit-note taxes go to Taxes, payment complements go
 * to Payments and Taxes, and issued payroll goes to Payroll. After the loop, two passes blank the
 * MXN amounts of REP tax rows that belong to repeated installments or to excluded UUIDs.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core.Resico;

static class ResicoRawExtraction
{
    /// <summary>
    /// These namespaces are for CFDI 4.0, Pagos 2.0 and Nómina 1.2. They are combined with local
    /// names to find elements.
    /// </summary>
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4", P = "http://www.sat.gob.mx/Pagos20", N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// Allows only a leading sign and a decimal point in invariant culture, so "1,000.00",
    /// exponents or surrounding spaces give null. A missing element or attribute also gives null.
    /// </summary>
    static decimal? Num(XElement e, string a) => decimal.TryParse((string?)e?.Attribute(a), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
    static string Txt(XElement e, string a) => (string?)e?.Attribute(a) ?? "";
    /// <summary>
    /// A missing attribute becomes "", which fails to parse and gives null.
    /// </summary>
    static DateTime? Date(XElement e, string a) => DateTime.TryParse(Txt(e, a), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
    public static Pm601Paper Build(Dossier dossier)
    {
        // The flavor follows the profile's taxpayer kind, and validation runs before any document
        // is read.
        var context = new ResicoModuleContext(dossier.Profile, dossier.Profile.Kind == TaxpayerKind.PersonaFisica ? ResicoFlavor.PersonaFisica : ResicoFlavor.PersonaMoral);
        context.Validate();
        var paper = new Pm601Paper { Dossier = dossier };
        // Lookup ignores case, so a REP's IdDocumento matches regardless of letter case.
        var byUuid = dossier.Documents.ToDictionary(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in dossier.Documents)
        {
            var d = entry.Document;
            if (d.Direction(dossier.Profile) == "RFC ajeno") continue;
            using var stream = new MemoryStream(entry.OriginalXml);
            // No DTD or external resolver is allowed, and a document over 10,485,760 characters
            // makes the load throw.
            using var xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10_485_760 });
            var xdoc = XDocument.Load(xml);
            var root = xdoc.Root!;
            var direction = d.Direction(dossier.Profile);
            // Each issue row holds the document UUID, the file name and the message.
            void Issue(string message)
            { paper.Issues.Add(new object[] { d.Uuid, entry.FileName, message }); }
            // The checks run in order (UUID conflict, same RFC on both sides, regime), and the
            // first failure excludes the document once.
            if (entry.Findings.Any(f => f.Code == "UUID_CONFLICTO"))
            { Issue("Conflicto UUID: excluido de agregados; primer original conservado."); paper.Excluded.Add(d.Uuid); continue; }
            if (direction == "Emitido y recibido")
            { Issue("RFC emisor y receptor iguales; excluido de agregados hasta revisión."); paper.Excluded.Add(d.Uuid); continue; }
            // The regime is read from Emisor when the document is issued and from Receptor
            // otherwise. A missing attribute gives "", which is excluded.
            var ownRegime = Txt(root.Element(C + (direction == "Emitido" ? "Emisor" : "Receptor")), direction == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor");
            if (ownRegime != "626")
            { Issue("El régimen del contribuyente en este XML no es 626 o falta; excluido de agregados hasta confirmar."); paper.Excluded.Add(d.Uuid); continue; }
            // A null rate makes every converted amount null through lifted arithmetic. Example:
            // Base 100 at ExchangeRate 17.5 gives 1750.
            var rate = d.Currency == "MXN" ? 1m : d.ExchangeRate is > 0 ? d.ExchangeRate : null;
            if (d.Type is ("I" or "E") && dossier.Profile.Contains(d.IssuedAt))
            {
                // Only concept-level tax rows are copied, tagged as invoiced and not as collected.
                foreach (var t in d.Taxes.Where(t => t.Level == "Concepto"))
                    paper.Taxes.Add(new("Facturado (no sumar a cobrado)", d.Uuid, "", direction, d.IssuedAt, d.Currency, t.Kind, t.Tax, t.Factor, t.Rate, t.Base * rate, t.Amount * rate, "Documental; no acredita pago ni deducibilidad", ""));
                if (d.Type == "E") Issue("Nota de crédito separada; no disminuye automáticamente ingresos ni IVA. Revisar relaciones y aplicación fiscal.");
            }
            if (d.Type == "P")
            {
                // The index comes before the date filter, so out-of-period payments still take a
                // number.
                foreach (var (node, i) in root.Descendants(P + "Pago").Select((node, i) => (node, i)))
                {
                    var paid = Date(node, "FechaPago");
                    if (paid is null || !dossier.Profile.Contains(paid.Value)) continue;
                    // A non-MXN payment without a positive TipoCambioP has no rate.
                    var paymentRate = Txt(node, "MonedaP") == "MXN" ? 1m : Num(node, "TipoCambioP") is > 0 ? Num(node, "TipoCambioP") : null;
                    foreach (var dr in node.Elements(P + "DoctoRelacionado"))
                    {
                        // The key is upper-cased so that later grouping by invoice, which is
                        // ordinal, treats one invoice as one key.
                        var invoiceKey = Txt(dr, "IdDocumento").ToUpperInvariant();
                        var drCurrency = Txt(dr, "MonedaDR");
                        var equivalence = Num(dr, "EquivalenciaDR");
                        var paidAmount = Num(dr, "ImpPagado"); var previous = Num(dr, "ImpSaldoAnt"); var balance = Num(dr, "ImpSaldoInsoluto");
                        var invoiceFound = byUuid.TryGetValue(invoiceKey, out var invoice);
                        // The checks run in order: missing invoice, then a type, RFC or currency
                        // mismatch, then a UUID conflict. Only the last outcome starts with
                        // "Vinculado".
                        var relation = !invoiceFound ? "Factura ausente; cargar XML incluso de ejercicios anteriores" : invoice!.Document.Type != "I" || invoice.Document.IssuerRfc != d.IssuerRfc || invoice.Document.ReceiverRfc != d.ReceiverRfc || invoice.Document.Currency != drCurrency ? "Relación incompatible (tipo/RFC/moneda)" : invoice.Findings.Any(f => f.Code == "UUID_CONFLICTO") ? "Factura con conflicto UUID" : "Vinculado documentalmente; vigencia no confirmada";
                        // Example: ImpSaldoAnt 1000, ImpPagado 400 and ImpSaldoInsoluto 600
                        // reconcile. A balance of 650 would not.
                        var reconciles = invoiceFound && relation.StartsWith("Vinculado", StringComparison.Ordinal) && equivalence is > 0 && paymentRate is > 0 && paidAmount is > 0 && previous == paidAmount + balance && balance >= 0;
                        if (!reconciles) relation += "; no agregado a IVA: revisar saldos/equivalencia/cambio";
                        if (!reconciles) Issue($"Pago {i + 1}, {invoiceKey}: {relation}; revisar saldos, equivalencia y tipo de cambio.");
                        // The MXN amount is ImpPagado / EquivalenciaDR × payment rate, computed
                        // even when the row does not reconcile. Example: 100 / 1 × 18 = 1800.
                        paper.Payments.Add(new(d.Uuid, i + 1, paid.Value, invoiceKey, direction, Txt(node, "MonedaP"), paymentRate, drCurrency, equivalence, Txt(dr, "NumParcialidad"), previous, paidAmount, balance, equivalence is > 0 ? paidAmount / equivalence * paymentRate : null, relation));
                        // Tax rows are always recorded, but their amounts are converted only when
                        // the row reconciles.
                        foreach (var tax in dr.Descendants().Where(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR"))
                            paper.Taxes.Add(new("REP DR (flujo documentado)", d.Uuid, invoiceKey, direction, paid.Value, drCurrency, tax.Name.LocalName == "TrasladoDR" ? "Traslado" : "Retencion", Txt(tax, "ImpuestoDR"), Txt(tax, "TipoFactorDR"), Num(tax, "TasaOCuotaDR"), reconciles ? Num(tax, "BaseDR") / equivalence * paymentRate : null, reconciles ? Num(tax, "ImporteDR") / equivalence * paymentRate : null, reconciles ? "Potencial; revisar acreditamiento y pago efectivo" : "No agregado; vínculo/datos pendientes", ""));
                    }
                }
            }
            // Only payroll issued by the profile is read. Undated entries raise an issue, while
            // out-of-period entries are skipped silently.
            if (d.Type == "N" && direction == "Emitido")
            {
                foreach (var nomina in root.Descendants(N + "Nomina"))
                {
                    var paid = Date(nomina, "FechaPago");
                    if (paid is null) { Issue("Nómina sin FechaPago; excluida del periodo."); continue; }
                    if (!dossier.Profile.Contains(paid.Value)) continue;
                    var per = nomina.Element(N + "Percepciones"); var ded = nomina.Element(N + "Deducciones");
                    // A null array means there is no Deducciones element, and the tax total stays
                    // null.
                    var isrDeductions = ded?.Elements(N + "Deduccion").Where(e => Txt(e, "TipoDeduccion") == "002").ToArray();
                    // The total is null if any matching Importe fails to parse. An empty match
                    // list sums to 0.
                    paper.Payroll.Add(new(d.Uuid, d.ReceiverRfc, d.ReceiverName, Txt(nomina.Element(N + "Receptor"), "NumEmpleado"), paid.Value, Num(per, "TotalGravado"), Num(per, "TotalExento"), isrDeductions is null ? null : !isrDeductions.Any(e => Num(e, "Importe") is null) ? isrDeductions.Sum(e => Num(e, "Importe")) : null));
                }
            }
        }
        // Every REP tax row sharing a REP UUID and invoice with the repeated group loses its
        // amounts. The exclusion pass below runs later and can overwrite the status.
        foreach (var dup in paper.Payments.GroupBy(p => (p.InvoiceUuid, p.Installment)).Where(g => g.Count() > 1))
        {
            paper.Issues.Add(new object[] { dup.First().InvoiceUuid, "", "Parcialidad repetida: todos sus impuestos REP excluidos del agregado hasta revisión." });
            for (var i = 0; i < paper.Taxes.Count; i++)
                if (dup.Any(p => p.Uuid == paper.Taxes[i].Uuid && p.InvoiceUuid == paper.Taxes[i].InvoiceUuid))
                    paper.Taxes[i] = paper.Taxes[i] with { BaseMxn = null, AmountMxn = null, Status = "Parcialidad repetida; revisar" };
        }
        // Los impuestos REP de facturas excluidas no se mezclan con agregados.
        for (var i = 0; i < paper.Taxes.Count; i++)
            if (paper.Excluded.Contains(paper.Taxes[i].InvoiceUuid)) 
                paper.Taxes[i] = paper.Taxes[i] with { BaseMxn = null, AmountMxn = null, Status = "Factura excluida: régimen o conflicto pendiente" };
        return paper;
    }
}
