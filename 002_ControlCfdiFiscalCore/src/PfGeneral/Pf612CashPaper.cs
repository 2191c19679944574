/*
 * Builds a cash-basis worksheet for the profile's year up to its month from an imported dossier of
 * CFDI documents. PUE income invoices, payment-complement related-document lines and reviewed
 * refund notes each become a Pf612CashRow with amounts converted to MXN. Build validates the
 * profile, extracts raw data, parses every stored XML once, and seeds the session's source and
 * note decisions so the later Single lookups find a match. Rows whose data contradict each other
 * are still added but flagged, with a Spanish status text. Repeated installments are then
 * invalidated, related notes attached, and a movement decision is ensured for each row key.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core.PfGeneral;

public static class Pf612CashPaper
{
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4", P = "http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// Loads the stored bytes with DTDs prohibited, no resolver and a character cap, then returns
    /// the root element.
    /// </summary>
    public static XElement Xml(ImportedDocument e) { using var s = new MemoryStream(e.OriginalXml); var x = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes }; using var r = XmlReader.Create(s, x); return XDocument.Load(r).Root!; }
    /// <summary>
    /// A missing attribute or unparseable text gives null; exponents and thousands separators are
    /// not allowed, so "1,000" gives null while "-12.50" parses.
    /// </summary>
    static decimal? Num(XElement? e, string a) => decimal.TryParse((string?)e?.Attribute(a), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
    static string Txt(XElement? e, string a) => (string?)e?.Attribute(a) ?? "";
    /// <summary>
    /// Only an exact year-month text such as "2024-03" parses; a full date fails.
    /// </summary>
    static bool Period(string text, out DateTime date) => DateTime.TryParseExact(text, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    public static Pf612Paper Build(Pf612WorkingSession s, IReadOnlySet<string>? acceptedRegimes = null) {
        var p = s.Dossier.Profile;
        new Pf612ModuleContext(p, s.Flavor).Validate();
        acceptedRegimes ??= new HashSet<string>(["612"]);
        var raw = Pf612RawExtraction.Build(s.Dossier, acceptedRegimes);
        var rows = new List<Pf612CashRow>(); var warnings = new List<string>();
        // Both maps key UUIDs case-insensitively; ToDictionary throws on duplicate UUIDs. Each
        // document's XML is parsed here once and reused by Regime and the payment scan.
        var byId = s.Dossier.Documents.ToDictionary(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase); var roots = byId.ToDictionary(e => e.Key, e => Xml(e.Value), StringComparer.OrdinalIgnoreCase);
        // A null rate propagates through decimal? multiplication, so every amount converted with
        // it becomes null rather than zero.
        decimal? InvoiceFx(CfdiDocument d) => d.Currency == "MXN" ? 1m : d.ExchangeRate > 0 ? d.ExchangeRate : null;
        // When adjustedInitial is true, a review-blocking REP_HIST_INICIAL finding is ignored; a
        // UUID conflict or a foreign or two-sided direction still blocks.
        bool Blocked(ImportedDocument e, bool adjustedInitial = false) => e.Findings.Any(f => f.Code is "UUID_CONFLICTO" || (f.BlocksReview && (!adjustedInitial || f.Code != "REP_HIST_INICIAL"))) || e.Document.Direction(p) is "RFC ajeno" or "Emitido y recibido";
        // Single throws if the id has no decision, which is why the seeding loop must run before
        // any call.
        bool Rejected(string id) { return s.SourceDecisions.Single(d => d.Uuid == id).Include == false; }
        // Issued documents are checked against the Emisor regime and all others against
        // RegimenFiscalReceptor; a missing element reads as "".
        bool Regime(ImportedDocument e) { var el = roots[e.Document.Uuid].Element(C + (e.Document.Direction(p) == "Emitido" ? "Emisor" : "Receptor")); return acceptedRegimes.Contains(Txt(el, e.Document.Direction(p) == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor")); }
        (decimal? Net, decimal? Gross, bool Notes, bool Applied, bool Taxes) NoteDocuments(ImportedDocument invoice, string when) {
            // Starts from the invoice's net (subtotal minus discount) and gross total, and
            // subtracts each applicable credit note. Example: subtotal 1000, total 1160, one note
            // with subtotal 200 and total 232 gives Net 800 and Gross 928. Net becomes null if
            // negative, Gross if not positive.
            var tax = invoice.Document.Subtotal - invoice.Document.Discount; var total = invoice.Document.Total;
            bool present = false, applied = true, any = false;
            // Fixed-width year-month texts compare correctly with ordinal ordering, so notes
            // issued in or before the month count.
            foreach (var note in s.Dossier.Documents.Where(e => e.Document.Type == "E" && e.Document.Relations.Any(r => r.Uuid.Equals(invoice.Document.Uuid, StringComparison.OrdinalIgnoreCase)) && string.CompareOrdinal(e.Document.IssuedAt.ToString("yyyy-MM"), when)<=0)) {
                // Rejected notes are skipped entirely; any other note sets Notes even if it is
                // later ignored.
                if (Rejected(note.Document.Uuid)) continue; present = true; var d = s.Notes.Single(d => d.Uuid == note.Document.Uuid);
                // A reviewed "No aplicar" note with a reason is ignored without marking the
                // netting as failed.
                if (d.Treatment == "No aplicar" && d.Reviewed && d.Reason.Length > 0) continue;
                // Any condition failing leaves the amounts unchanged but sets Applied false, which
                // later withholds net figures.
                if (d.Treatment != "Saldo nunca cobrado" || !d.Reviewed || !d.NeverCollectedBalance || !d.NotAlreadyNetted || d.Reason.Length == 0 || d.InvoiceUuid != invoice.Document.Uuid || note.Document.Currency != invoice.Document.Currency || Blocked(note) || !Regime(note) || note.Document.IssuerRfc != invoice.Document.IssuerRfc || note.Document.ReceiverRfc != invoice.Document.ReceiverRfc) applied = false;
                else { tax -= note.Document.Subtotal - note.Document.Discount; total -= note.Document.Total; any |= note.Document.Taxes.Any(t => t.Kind.StartsWith("Reten")) || invoice.Document.Taxes.Any(t => t.Kind.StartsWith("Reten")); }
            }
            // Taxes reports a retention on the note or the invoice.
            return (tax >= 0 ? tax : null, total > 0 ? total : null, present, applied, any);
        }
        // Seeds a default decision per document; a credit note with exactly one relation defaults
        // its invoice to that relation.
        foreach (var entry in s.Dossier.Documents) {
            var id = entry.Document.Uuid;
            if (!s.SourceDecisions.Any(d => d.Uuid == id)) s.SourceDecisions.Add(new Pf612SourceDecision { Uuid = id });
            if (entry.Document.Type == "E" && !s.Notes.Any(n => n.Uuid == id)) s.Notes.Add(new Pf612NoteDecision { Uuid = id, InvoiceUuid = entry.Document.Relations.Count == 1 ? entry.Document.Relations[0].Uuid : "" });
        }
        // Invoice UUIDs referenced by non-rejected payment complements, compared
        // case-insensitively.
        var repInvoices = s.Dossier.Documents.Where(e => e.Document.Type == "P" && !Rejected(e.Document.Uuid)).SelectMany(e => e.Document.Payments).Select(l => l.InvoiceUuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The or-pattern applies only to the direction value.
        foreach (var doc in s.Dossier.Documents.Where(e=>e.Document.Type == "I" && e.Document.PaymentMethod == "PUE" && e.Document.Direction(p) is "Emitido" or "Recibido" && !Rejected(e.Document.Uuid))) {
            // A PUE invoice also paid through a REP is left out of cash rows so the payment is not
            // counted twice.
            var d = doc.Document; if (repInvoices.Contains(d.Uuid)) { warnings.Add(d.Uuid+": PUE omitida de flujo por REP relacionado; evita doble contar, revisar método/soportes."); continue; }
            // Payment month comes from the reviewed payment date, else the reviewed period text,
            // else the issue month.
            var source = s.SourceDecisions.Single(x => x.Uuid == d.Uuid); var when = source.PuePaymentDate?.ToString("yyyy-MM") ?? (source.PuePaymentPeriod.Length > 0 ? source.PuePaymentPeriod : d.IssuedAt.ToString("yyyy-MM"));
            // Unparseable months and months outside the profile's year-to-date are skipped without
            // a warning.
            if (!Period(when, out var date) || date.Year != p.Year || date.Month > p.Month) continue;
            // When both a date and a period are given they must name the same month.
            bool PeriodOk = source.PuePaymentDate is { } prior && source.PuePaymentPeriod.Length > 0 ? prior.ToString("yyyy-MM") == source.PuePaymentPeriod : true;
            // Foreign currency uses the reviewed PUE rate when positive, otherwise the invoice's
            // own rate.
            var balances = NoteDocuments(doc, when); var fx = d.Currency != "MXN" ? source.PueExchangeRate > 0 ? source.PueExchangeRate : InvoiceFx(d) : 1m;
            bool compareProposal = Regime(doc) && !Blocked(doc) && PeriodOk && balances.Applied && fx is not null;
            // Gross amounts are always filled; the net proposal is kept only when every check in
            // compareProposal passes.
            rows.Add(new Pf612CashRow($"PUE:{d.Uuid}", d.Uuid, d.Uuid, "PUE propuesta", d.Direction(p), when, source.PuePaymentDate, d.Currency, d.Currency, balances.Gross, balances.Gross*fx, compareProposal ? balances.Net*fx : null, "", null, null, fx, 1m, d.Taxes.Where(t=>t.Level=="Concepto").Select(t=>new Pf612CashTax(t.Kind,t.Tax,t.Factor,t.Rate,t.Base*fx,t.Amount*fx)).ToArray(), compareProposal, true, compareProposal && !balances.Notes, !compareProposal ? "Datos/moneda/régimen/nota o fecha contradictorios; revisar" : balances.Notes ? "Nota en PUE: IVA requiere revisión específica; neto propuesto, no resta automática de impuesto" : "Confirmar pago PUE completo y fecha/mes respaldado; emisión no prueba pago", null));
        }
        foreach (var payment in s.Dossier.Documents.Where(e=>e.Document.Type == "P" && !Rejected(e.Document.Uuid))) {
            // paymentIndex counts every Pago, including skipped ones, so row keys stay stable. A FechaPago
            // that does not parse skips that Pago with no warning.
            int paymentIndex = 0; foreach (var pago in roots[payment.Document.Uuid].Descendants(P + "Pago")) { paymentIndex++; if (!DateTime.TryParse(Txt(pago, "FechaPago"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var paidAt)) continue; if (paidAt.Year != p.Year || paidAt.Month > p.Month) continue; var moneyP = Txt(pago, "MonedaP"); var rate = moneyP == "MXN" ? 1m : Num(pago, "TipoCambioP");
                int line = 0; foreach (var r in pago.Elements(P + "DoctoRelacionado")) { line++; var id = Txt(r, "IdDocumento").ToUpperInvariant(); var docCurrency = Txt(r, "MonedaDR"); var eq = Num(r, "EquivalenciaDR"); var amount = Num(r, "ImpPagado"); var saldoAnt = Num(r, "ImpSaldoAnt"); var saldoIns = Num(r, "ImpSaldoInsoluto"); var inst = Txt(r, "NumParcialidad");
                    byId.TryGetValue(id, out var invoice); var balances = invoice is null ? (Net: null as decimal?, Gross: null as decimal?, Notes: false, Applied: false, Taxes: false) : NoteDocuments(invoice, paidAt.ToString("yyyy-MM"));
                    // A first installment whose prior balance equals the note-adjusted gross may
                    // bypass the initial-history finding on the payment.
                    bool onlyInitialBalance = inst == "1" && balances.Notes && balances.Applied && saldoAnt == balances.Gross;
                    // Null values fail the comparisons, and the prior balance must equal paid plus
                    // remaining balance exactly.
                    var linkValid = invoice is { } inv && inv.Document.Type == "I" && inv.Document.IssuerRfc == payment.Document.IssuerRfc && inv.Document.ReceiverRfc == payment.Document.ReceiverRfc && inv.Document.Currency == docCurrency && Regime(inv) && Regime(payment) && !Blocked(inv) && !Blocked(payment, onlyInitialBalance) && !Rejected(inv.Document.Uuid) && eq > 0 && rate > 0 && amount > 0 && saldoAnt == amount + saldoIns && saldoIns >= 0;
                    if (moneyP==docCurrency && eq!=1m) linkValid = false;
                    // Converts document-currency amounts to MXN. Example: payment in MXN (rate 1)
                    // for a USD invoice with EquivalenciaDR 0.05 gives 20, so 100 USD paid becomes
                    // 2000 MXN.
                    var convert = !linkValid ? null : rate/eq;
                    // When the link is invalid, convert is null and every MXN tax base and amount
                    // is null.
                    var taxes = r.Descendants().Where(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR").Select(t => new Pf612CashTax(t.Name == P + "TrasladoDR" ? "Traslado" : "Retencion", Txt(t, "ImpuestoDR"), Txt(t, "TipoFactorDR"), Num(t, "TasaOCuotaDR"), Num(t, "BaseDR") * convert, Num(t, "ImporteDR") * convert)).ToArray();
                    decimal? netBasis = null; bool isr = false; var issue = "Vínculo/saldos/monedas/factura/régimen pendientes; no agregar";
                    var vat = taxes.Where(t=>t.Kind=="Traslado"&&t.Tax=="002").ToArray();
                    // Checks all taxes, not only VAT; an exempt tax needs a base but no amount.
                    var vatQuantified = taxes.All(t=>t.BaseMxn is not null && (t.AmountMxn is not null || t.Factor=="Exento"));
                    // Each VAT factor and rate pair may appear only once.
                    var vatRates = vat.GroupBy(t=>(t.Factor,t.Rate)).All(g=>g.Count()==1);
                    if (linkValid && balances.Applied) {
                        // Accepts the VAT base as net when base plus transfers minus retentions
                        // matches the paid MXN within 0.01. Example: base 1000, VAT 160, no
                        // retention, 1160 paid at convert 1 gives net 1000.
                        bool vatRecord = vat.Length>0&&vatRates&&vatQuantified; if (vatRecord) { var sumBase = vat.Sum(t=>t.BaseMxn); decimal sumImp = taxes.Where(t=>t.Kind=="Traslado").Sum(t=>t.AmountMxn??0), sumRet = taxes.Where(t=>t.Kind=="Retencion").Sum(t=>t.AmountMxn??0); if (sumBase is {} saleBase) { var expected = saleBase + sumImp - sumRet; if (Math.Abs((expected - amount * convert)!.Value) <= .01m) { netBasis = saleBase; issue = "Contraprestación propuesta reconstruida con IVA DR y retenciones; revisar naturaleza/cobertura"; } } }
                        bool sameCurrency = moneyP == docCurrency && docCurrency == invoice!.Document.Currency && eq == 1m;
                        bool simpleTaxes = !invoice!.Document.Taxes.Any(t=>t.Level=="Complemento local"||t.Tax is not ("001" or "002")) && invoice.Document.Taxes.Where(t=>t.Kind=="Traslado"&&t.Level=="Concepto").Select(t=>(t.Factor,t.Rate)).Distinct().Count() <= 1;
                        // Fallback for single-currency invoices with at most one transferred rate
                        // and no local or other taxes.
                        if (!netBasis.HasValue && sameCurrency && simpleTaxes && balances.Net.HasValue && balances.Gross.HasValue && amount <= balances.Gross) {
                            // Prorates net by the paid share. Example: Net 1000, Gross 1160, 580
                            // paid gives 500.
                            if (!balances.Notes) { netBasis = balances.Net * amount / balances.Gross * convert; isr = true; issue = "Proporción documental simple: solo propuesta; confirmar composición neta, pago y retenciones"; }
                            else if (amount == balances.Gross) { netBasis = balances.Net * convert; isr = true; issue = "Saldo íntegro ajustado por nota revisada nunca cobrada; no ingreso negativo adicional"; }
                        }
                    }
                    // VAT data counts as complete only if quantified taxes exist or every concept
                    // is not tax-subject, and no retention touched the netting.
                    bool vatComplete = linkValid && vatQuantified && (taxes.Length > 0 || invoice is not null && invoice.Document.Concepts.All(c=>c.TaxObject=="01")) && balances.Applied && !balances.Taxes;
                    // Pending notes override any earlier status, and the retention notice is
                    // appended after it.
                    if (!balances.Applied) issue = "Notas pendientes: no prorratear ni restar otra vez; revisar cuenta/cobros";
                    if (balances.Taxes) issue += "; artículo7 IVA con retención/entero: revisión/complementaria específica, no cierre IVA automático";
                    // The key combines payment UUID, Pago position, invoice id and line, so
                    // decisions stay attached across rebuilds.
                    rows.Add(new Pf612CashRow($"REP:{payment.Document.Uuid}:{paymentIndex}:{id}:{line}", payment.Document.Uuid, id, "REP por FechaPago", payment.Document.Direction(p), paidAt.ToString("yyyy-MM"), paidAt, moneyP, docCurrency, amount, amount*convert, netBasis, inst, saldoAnt, saldoIns, rate, eq, taxes, linkValid && balances.Applied, isr, vatComplete, issue, null));
                }
            }
        }
        // Every REP row sharing an invoice and installment number is invalidated, the first
        // occurrence included.
        foreach (var g in rows.Where(r=>r.Source.StartsWith("REP")).GroupBy(r=>(r.InvoiceUuid,r.Installment)).Where(g=>g.Count()>1)) foreach(var r in g) { var index = rows.IndexOf(r); rows[index] = r with { LinkValid=false, NetBasisMxn=null, VatDataComplete=false, Status="Parcialidad repetida: pendiente, excluida de agregados" }; }
        // Refund notes are taken from their reviewed month within the year-to-date, not their
        // issue date.
        foreach (var n in s.Notes.Where(n=>n.Treatment == "Devolución cobro reconocido")) if (byId.TryGetValue(n.Uuid,out var d) && d.Document.Type == "E" && Period(n.Period,out var month) && month.Year==p.Year && month.Month<=p.Month && !Rejected(n.Uuid)) {
            // Valid only when reviewed, tied to a related invoice in the same currency, and prior
            // income was recognised.
            bool direct = byId.TryGetValue(n.InvoiceUuid, out var inv) && d.Document.Relations.Any(r=>r.Uuid == n.InvoiceUuid) && n.Reviewed && n.PriorIncomeRecognized && n.NotAlreadyNetted && n.Reason.Length>0 && !Blocked(d) && d.Document.Currency == inv!.Document.Currency;
            var fx = InvoiceFx(d.Document);
            direct &= fx is not null;
            // Tax bases and amounts are negated so refunds reduce aggregates.
            var taxes = d.Document.Taxes.Where(t=>t.Level=="Concepto").Select(t=>new Pf612CashTax(t.Kind,t.Tax,t.Factor,t.Rate,(-t.Base)*fx,(-t.Amount)*fx)).ToArray();
            bool retentions = d.Document.Taxes.Any(t=>t.Kind.StartsWith("Reten"))||(inv?.Document.Taxes.Any(t=>t.Kind.StartsWith("Reten"))??false);
            // Total and net are negative; the net stays null unless the note is valid and has a
            // rate.
            rows.Add(new Pf612CashRow($"NOTA:{n.Uuid}", n.Uuid, n.InvoiceUuid, "Devolución reconocida una vez", d.Document.Direction(p), n.Period, null, d.Document.Currency, d.Document.Currency, -d.Document.Total, -d.Document.Total*fx, direct && fx is { } rate ? -(d.Document.Subtotal-d.Document.Discount)*rate : null, "", null, null, fx, 1m, taxes, direct, true, direct && !retentions, "Devolución con fecha mensual y reconocimiento previo confirmados; IVAretención/entero requiere revisión específica", null));
        }
        // Attaches reviewed never-collected notes for the row's invoice issued in or before the
        // row's month.
        for(int i=0;i<rows.Count;i++){ var uuid=rows[i].InvoiceUuid; rows[i]=rows[i] with{RelatedSourceUuids=s.Notes.Where(n=>n.InvoiceUuid==uuid && n.Treatment == "Saldo nunca cobrado" && n.Reviewed && byId.TryGetValue(n.Uuid,out var nd)&&string.CompareOrdinal(nd.Document.IssuedAt.ToString("yyyy-MM"),rows[i].Period)<=0 && !Rejected(n.Uuid)).Select(n=>n.Uuid).ToArray()}; }
        // Existing movement decisions are kept; only new keys get a default entry.
        foreach(var row in rows) if(!s.Movements.Any(m=>m.Key==row.Key)) s.Movements.Add(new Pf612MovementDecision{Key=row.Key,InvoiceUuid=row.InvoiceUuid,SourceUuid=row.SourceUuid});
        return new Pf612Paper(raw, rows, warnings);
    }
}
