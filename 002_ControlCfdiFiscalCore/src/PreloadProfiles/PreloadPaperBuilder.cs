/*
 * Turns one taxpayer's imported XML dossier, the captured year decisions and optional retentions
 * into a preload paper for a single period. After validation, cash rows come from either the
 * RESICO or the 612 cash builder, depending on the profile. Each row then passes through the local
 * Add function, which filters by regime, may recompute taxes from payment-complement nodes, sets
 * bank and VAT flags and logs issues. A second pass over every document records source, regime and
 * payroll issues and builds payroll rows. A SHA-256 digest of the inputs closes the paper. The
 * local functions share byId, roots, issues, cash and repeatedRepKeys, so these must be filled
 * before Add runs.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Core.PfGeneral;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ControlCfdiFiscal.Core.Resico;

public static class PreloadPaperBuilder
{
    private static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// One regime code maps to "Salarios" and seven codes map to "Asimilados". Any other value,
    /// including the empty string returned for a missing attribute, gives "Pendiente", and that
    /// later marks the payroll row as unknown.
    /// </summary>
    private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20"; public static string PayrollGroup(string regime) => regime == "02" ? "Salarios" : regime is "05" or "06" or "07" or "08" or "09" or "10" or "11" ? "Asimilados" : "Pendiente";

    /// <summary>
    /// A null retentions argument is treated as an empty list. Every validation runs before any row
    /// is built, so invalid input throws and no partial paper is returned.
    /// </summary>
    public static PreloadPaper Build(PreloadContext context, Dossier dossier, PreloadYearCapture captures, IReadOnlyList<PreloadRetention>? retentions = null)
    {
        context.Validate();
        if (dossier.Profile != context.Taxpayer) throw new ArgumentException("XML y contexto deben corresponder.");
        PreloadCaptureWorkflow.Validate(captures, context);
        var cash = new List<PreloadCash>(); var issues = new List<PreloadIssue>(); var pay = new List<PreloadPayroll>();
        // Both dictionaries are keyed by UUID without regard to case, and ToDictionary throws on a
        // repeated UUID. Each document's XML root is read once here, and RegimeOf, DrTaxes and Add
        // all index into roots.
        var byId = dossier.Documents.ToDictionary(d => d.Document.Uuid, StringComparer.OrdinalIgnoreCase); var roots = byId.ToDictionary(x => x.Key, x => ResicoCashPaper.Xml(x.Value), StringComparer.OrdinalIgnoreCase);
        static string PeriodOf(ImportedDocument e) => e.Document.IssuedAt.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Two source decisions for the same UUID, in any letter case, throw at this point.
        var decisions = captures.SourceDecisions.ToDictionary(x => x.Uuid, StringComparer.OrdinalIgnoreCase);
        var cashDossier = PreloadIssueScope.CashDossier(dossier);
        var i = Precarga601Scope.HistoryUntilPeriodEnd(dossier);
        // Collects the keys of REP rows that repeat an (invoice, installment) pair. Add never
        // recomputes taxes for these rows from the complement, because one related-document node
        // cannot be matched to several rows.
        var repeatedRepKeys = new HashSet<string>(StringComparer.Ordinal);
        if (context.Profile is PreloadProfile.ResicoPf or PreloadProfile.ResicoPm)
        {
            var result = ResicoCashPaper.Build(new ResicoWorkingSession { Dossier = cashDossier, Flavor = context.Profile == PreloadProfile.ResicoPf ? ResicoFlavor.PersonaFisica : ResicoFlavor.PersonaMoral, SourceDecisions = captures.SourceDecisions.Select(d => new ResicoSourceDecision { Uuid = d.Uuid, Include = d.Include, PuePaymentDate = d.PuePaymentDate, PueExchangeRate = d.PueExchangeRate, Reason = d.Support }).ToList() });
            // Example: two REP rows for invoice A, installment "2", put both row keys into the
            // set. A single row for installment "3" adds nothing.
            repeatedRepKeys.UnionWith(result.Cash.Where(r => r.Source.StartsWith("REP", StringComparison.Ordinal)).GroupBy(r => (r.InvoiceUuid, r.Installment)).Where(g => g.Count() > 1).SelectMany(g => g.Select(r => r.Key)));
            // Tax kinds that start with "Reten", in any case, become "Retención", and every other
            // kind becomes "Traslado".
            foreach (var row in result.Cash)
                Add(row.Key, row.SourceUuid, row.InvoiceUuid, row.Source, row.Direction, row.Period, row.Date, row.CurrencyP, row.CurrencyDr, row.PaidDr, row.PaidMxn, row.NetBasisMxn, row.Installment, row.Previous, row.Remaining, row.ExchangeRate, row.Equivalence, row.Taxes.Select(t => new PreloadTax(t.Kind.StartsWith("Reten", StringComparison.OrdinalIgnoreCase) ? "Retención" : "Traslado", t.Tax, t.Factor, t.Rate, t.BaseMxn, t.AmountMxn)), row.LinkValid, row.VatDataComplete, row.Status);
            // Builder notices become issues with no UUID, filed under the taxpayer period.
            foreach (var notice in result.Notices) issues.Add(new("", "Flujo", context.Taxpayer.Period, notice));
        }
        else
        {
            var profiles = new HashSet<string> { context.Regime };
            // In "Mixto AE" platform mode, "612" is added to the regimes given to the cash
            // builder. Add applies the same exception when it filters invoices by regime.
            if (context.Profile == PreloadProfile.Platform625 && captures.Period(context.Taxpayer.Month).Choices.GetValueOrDefault("PlatformMode") == "Mixto AE") profiles.Add("612");
            var pfResult = Pf612CashPaper.Build(new Pf612WorkingSession { Dossier = cashDossier, Flavor = Pf612Flavor.PersonaFisica, SourceDecisions = captures.SourceDecisions.Select(d => new Pf612SourceDecision { Uuid = d.Uuid, Include = d.Include, PuePaymentDate = d.PuePaymentDate, PueExchangeRate = d.PueExchangeRate, Reason = d.Support }).ToList() }, profiles);
            repeatedRepKeys.UnionWith(pfResult.Cash.Where(r => r.Source.StartsWith("REP", StringComparison.Ordinal)).GroupBy(r => (r.InvoiceUuid, r.Installment)).Where(g => g.Count() > 1).SelectMany(g => g.Select(r => r.Key)));
            foreach (var row in pfResult.Cash)
                Add(row.Key, row.SourceUuid, row.InvoiceUuid, row.Source, row.Direction, row.Period, row.Date, row.CurrencyP, row.CurrencyDr, row.PaidDr, row.PaidMxn, row.NetBasisMxn, row.Installment, row.Previous, row.Remaining, row.ExchangeRate, row.Equivalence, row.Taxes.Select(t => new PreloadTax(t.Kind.StartsWith("Reten", StringComparison.OrdinalIgnoreCase) ? "Retención" : "Traslado", t.Tax, t.Factor, t.Rate, t.BaseMxn, t.AmountMxn)), row.LinkValid, row.VatDataComplete, row.Status);
            foreach (var notice in pfResult.Notices) issues.Add(new("", "Flujo", context.Taxpayer.Period, notice));
        }
        foreach (var document in dossier.Documents)
        {
            var doc = document.Document;
            // Only an explicit Include of false skips a document. With no decision, the document
            // is still checked.
            if (decisions.TryGetValue(doc.Uuid, out var decision) && decision.Include is false) continue;
            var period = PeriodOf(document); var side = doc.Direction(dossier.Profile);
            // A document from a foreign RFC, or one on both sides, gets a blocking issue and no
            // further checks.
            if (side is "RFC ajeno" or "Emitido y recibido") { issues.Add(new(doc.Uuid, "Fuentes", period, "RFC ajeno/ambos lados; documento preservado, excluido.", true)); continue; }
            // Credit notes are only flagged here and still go through the regime, findings and
            // payroll checks below.
            if (doc.Type == "E") issues.Add(new(doc.Uuid, "ISR/IVA", period, "Nota de crédito conservada; no se aplica sin conciliación y ajuste sustentado, ni a ingreso y gasto a la vez."));
            if (RegimeOf(document) != context.Regime) issues.Add(new(doc.Uuid, "Perfil", period, $"Régimen XML {RegimeOf(document)} distinto/faltante respecto de {context.Regime}; seleccionar perfil no acredita pertenencia."));
            // Findings coded FUERA_PERIODO are dropped. Every other finding keeps its own blocking
            // flag.
            foreach (var finding in Precarga601Scope.FindingsForPeriod(document, i).Where(f => f.Code != "FUERA_PERIODO")) issues.Add(new(doc.Uuid, "Fuentes", period, finding.Code + ": " + finding.Message, finding.BlocksReview));
            // Payroll extraction runs only for type "N" documents issued by the dossier's own RFC.
            if (doc.Type != "N" || doc.IssuerRfc != dossier.Profile.Rfc) continue;
            // More than one Nomina complement gives a blocking issue and no payroll row. With
            // none, n is null and the row is still added with null amounts, marked unknown.
            var p = roots[doc.Uuid]; var ns = p.Descendants(N + "Nomina").ToArray(); if (ns.Length > 1) { issues.Add(new(doc.Uuid, "Nómina", period, "Nómina con más de un complemento: revisar e integrar manualmente.", true)); continue; }
            var n = ns.SingleOrDefault();
            // A missing or unparseable FechaPago leaves payDate null. The row is then kept but
            // marked unknown.
            var payDate = DateTime.TryParse(Text(n, "FechaPago"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedPayDate) ? parsedPayDate : (DateTime?)null;
            // Payrolls paid in another year, or after the taxpayer month, are dropped without an
            // issue. For example, with taxpayer month 3, a pay date in month 4 is skipped. A null
            // pay date is never skipped here.
            if (payDate.HasValue && (payDate.Value.Year != context.Taxpayer.Year || payDate.Value.Month > context.Taxpayer.Month)) continue;
            var perceptions = n?.Element(N + "Percepciones"); var deductions = n?.Element(N + "Deducciones");
            // Deduction type 002 is the withheld income tax. Its total is reported only when the
            // payroll is not flagged unknown.
            var withheldIsr = deductions?.Elements(N + "Deduccion").Where(n => Text(n, "TipoDeduccion") == "002").ToArray(); var withheldIsrTotal = withheldIsr is null ? null : PreloadPaper.Sum(withheldIsr.Select(n => Num(n, "Importe")), true);
            var regime = Text(n?.Element(N + "Receptor"), "TipoRegimen"); var rule = PayrollGroup(regime);
            var percepciones = perceptions?.Elements(N + "Percepcion").Where(n => Text(n, "TipoPercepcion") is not ("003" or "050")).ToArray();
            var g = Num(perceptions, "TotalGravado"); var ex = Num(perceptions, "TotalExento");
            var gravado = percepciones is null ? null : PreloadPaper.Sum(percepciones.Select(n => Num(n, "ImporteGravado")), false);
            var exento = percepciones is null ? null : PreloadPaper.Sum(percepciones.Select(n => Num(n, "ImporteExento")), false);
            // The row is unknown if the currency is not MXN, the pay date is missing, the group is
            // "Pendiente", any finding blocks review, or the XML regime differs from the context.
            // An unknown row never carries the withheld tax total.
            var foreignPayroll = doc.Currency != "MXN"; var unknown = foreignPayroll || payDate is null || rule == "Pendiente" || document.Findings.Any(f => f.BlocksReview) || RegimeOf(document) != context.Regime;
            // A foreign-currency payroll has all four taxable and exempt amounts nulled. Its issue
            // period is the pay month, or "Desconocido" when there is no pay date.
            if (foreignPayroll) { issues.Add(new(doc.Uuid, "Nómina", payDate?.ToString("yyyy-MM") ?? "Desconocido", "Nómina en " + doc.Currency + ": fuera del alcance MXN; importes originales conservados en XML, sin conversión automática.", true)); g = null; ex = null; gravado = null; exento = null; }
            if (unknown) issues.Add(new(doc.Uuid, "Nómina", payDate?.ToString("yyyy-MM") ?? "Desconocido", "FechaPago, régimen/clasificación o fuente de nómina pendiente.", true));
            pay.Add(new(doc.Uuid, doc.ReceiverRfc, doc.ReceiverName, Text(n?.Element(N + "Receptor"), "NumEmpleado"), payDate, regime, rule, g, ex, unknown ? null : withheldIsrTotal, gravado, exento, "Gravado/exento XML; PTU y viáticos excluidos del gasto candidato; factor 47/53% y procedencia externos. ISR empleado no es crédito propio."));
        }
        // Import outcomes other than imported or duplicate are reported as coverage issues with an
        // unknown period.
        foreach (var o in dossier.Outcomes.Where(o => o.Status is not "Importado" and not "Duplicado")) issues.Add(new(string.Empty, "Cobertura", "Desconocido", o.FileName + ": " + o.Status + "; " + o.Detail));
        var retList = retentions ?? Array.Empty<PreloadRetention>();
        // A retention whose receiver differs from the taxpayer RFC, or equals either fixed RFC
        // literal, gets a blocking issue. It still stays in retList and is passed to the paper.
        foreach (var rt in retList.Where(r => r.Document.ReceiverRfc != context.Taxpayer.Rfc || r.Document.ReceiverRfc is "XAXX010101000" or "XEXX010101000")) issues.Add(new(rt.Document.Uuid, "Plataformas", rt.Document.Period, "Retención con RFC distinto/genérico; no se adjudica automáticamente al contribuyente.", true));
        // Documents, retentions and decisions are each sorted by UUID before joining with "|". The
        // digest therefore ignores input order but changes with any file hash, inclusion flag, PUE
        // date (round-trip format) or exchange rate.
        var pDigest = string.Join("|", dossier.Documents.OrderBy(e => e.Document.Uuid).Select(e => e.Document.Uuid + ":" + e.Sha256).Concat(retList.OrderBy(r => r.Document.Uuid).Select(r => r.Document.Uuid + ":" + r.Document.Sha256)).Concat(captures.SourceDecisions.OrderBy(s => s.Uuid).Select(s => s.Uuid + ":" + s.Include + ":" + s.PuePaymentDate?.ToString("O") + ":" + s.PueExchangeRate)));
        // Uppercase hex of the SHA-256 over the UTF-8 bytes of the joined string.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pDigest)));
        // True when any income invoice the taxpayer issued in the year, up to the taxpayer month,
        // names an issuer regime other than the context regime.
        bool headerUnknown = dossier.Documents.Any(EmittedRegimeMismatch);
        return new(context, dossier, cash, pay, retList, issues, digest, headerUnknown);

        string RegimeOf(ImportedDocument e)
        {
            // Reads the issuer RegimenFiscal when the taxpayer issued the document, and the
            // receiver RegimenFiscalReceptor otherwise. A missing element gives "", which never
            // matches a regime.
            var emitted = e.Document.Direction(dossier.Profile) == "Emitido";
            return Text(roots[e.Document.Uuid].Element(C + (emitted ? "Emisor" : "Receptor")), emitted ? "RegimenFiscal" : "RegimenFiscalReceptor");
        }

        bool EmittedRegimeMismatch(ImportedDocument e) =>
            e.Document.IssuerRfc == context.Taxpayer.Rfc && e.Document.Type == "I"
            && e.Document.IssuedAt.Year == context.Taxpayer.Year && e.Document.IssuedAt.Month <= context.Taxpayer.Month
            && RegimeOf(e) != context.Regime;

        (decimal Paid, decimal? Net, PreloadTax[] Taxes)? DrTaxes(string key, string sourceId, string invoiceId, string currencyP, string currencyDr, decimal? paid, decimal? previous, decimal? remaining, decimal? fx, decimal? eq)
        {
            // Returns null, so the row is not recomputed, unless paid is positive and previous and
            // remaining are both present and non-negative.
            if (paid is not > 0m || previous is null or < 0m || remaining is null or < 0m) return null;
            // The balance must close within 0.02. For example, previous 1000, paid 400 and
            // remaining 600.01 pass, while remaining 600.05 fails.
            if (Math.Abs(previous.Value - paid.Value - remaining.Value) > 0.02m || fx is not > 0m || eq is not > 0m) return null;
            // When the payment and document currencies match, the equivalence must be exactly 1.
            if (currencyP == currencyDr && eq != 1m) return null;
            if (!roots.TryGetValue(sourceId, out var root)) return null;
            var parts = key.Split(':');
            // The row key must hold five colon-separated parts. The third and fifth parts are
            // 1-based indices of the Pago and of its DoctoRelacionado.
            if (parts.Length != 5 || !int.TryParse(parts[2], out var paymentIndex) || !int.TryParse(parts[4], out var relatedIndex)) return null;
            // Key parts "2" and "1" select the first DoctoRelacionado of the second Pago. An index
            // out of range yields null, which is rejected below.
            var related = root.Descendants(P + "Pago").ElementAtOrDefault(paymentIndex - 1)?.Elements(P + "DoctoRelacionado").ElementAtOrDefault(relatedIndex - 1);
            if (related is null || !Text(related, "IdDocumento").Equals(invoiceId, StringComparison.OrdinalIgnoreCase)) return null;
            // With fx 1 and eq 0.05 the factor is 20, so a DR base of 100 becomes 2000 MXN.
            var factor = fx.Value / eq.Value;
            var nodes = related.Descendants().Where(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR").ToArray();
            if (nodes.Length == 0) return null;
            // Exempt lines get an amount of 0. A missing or unparseable BaseDR or ImporteDR leaves
            // a null, and the next check rejects the whole set.
            var drTaxes = nodes.Select(t => new PreloadTax(t.Name == P + "TrasladoDR" ? "Traslado" : "Retención", Text(t, "ImpuestoDR"), Text(t, "TipoFactorDR"), Num(t, "TasaOCuotaDR"), Num(t, "BaseDR") * factor, Text(t, "TipoFactorDR") == "Exento" ? 0m : Num(t, "ImporteDR") * factor)).ToArray();
            if (drTaxes.Any(t => !t.Basis.HasValue || !t.Amount.HasValue)) return null;
            var vat = drTaxes.Where(t => t.Kind == "Traslado" && t.Code == "002").ToArray();
            decimal? netBasis = null;
            // A net basis is attempted only with at least one VAT transfer and no two VAT lines
            // sharing the same factor and rate.
            if (vat.Length > 0 && vat.GroupBy(t => (t.Factor, t.Rate)).All(grp => grp.Count() == 1))
            {
                var basis = vat.Sum(t => t.Basis!.Value);
                var transferred = drTaxes.Where(t => t.Kind == "Traslado").Sum(t => t.Amount!.Value);
                var withheld = drTaxes.Where(t => t.Kind == "Retención").Sum(t => t.Amount!.Value);
                // Example: basis 1000 plus VAT 160 minus withholding 106.67 equals a converted
                // payment of 1053.33, so the net basis is 1000. If it does not match, net stays
                // null and Add later raises a blocking issue.
                if (Math.Abs(basis + transferred - withheld - paid.Value * factor) <= 0.01m) netBasis = basis;
            }
            return (paid.Value * factor, netBasis, drTaxes);
        }

        void Add(string key, string sourceId, string invoiceId, string source, string side, string period, DateTime? date, string currencyP, string currencyDr, decimal? paidDr, decimal? paidMxn, decimal? net, string installment, decimal? previous, decimal? remaining, decimal? fx, decimal? eq, IEnumerable<PreloadTax> taxes, bool valid, bool vatComplete, string state)
        {
            // With no matching invoice, the regime filter and the date check are skipped, and the
            // payment form starts empty.
            byId.TryGetValue(invoiceId, out var invoice);
            var form = invoice?.Document.PaymentForm ?? "";
            // Rows whose invoice carries another regime are dropped silently. The one exception is
            // a "612" invoice in the mixed platform mode.
            if (invoice is not null && RegimeOf(invoice) != context.Regime
                && !(context.Profile == PreloadProfile.Platform625 && captures.Period(context.Taxpayer.Month).Choices.GetValueOrDefault("PlatformMode") == "Mixto AE" && RegimeOf(invoice) == "612"))
                return;
            if (invoice is not null && date.HasValue && source.StartsWith("PUE", StringComparison.Ordinal) && date.Value < invoice.Document.IssuedAt.Date)
                state += "; fecha de pago previa a emisión capturada: revisar anticipo y soporte, sin sustituir fecha real por emisión";
            // For REP rows, the payment form comes from the indexed Pago in the complement. A REP
            // tied to a PUE invoice is made invalid so the two are not counted twice.
            if (source.StartsWith("REP", StringComparison.Ordinal) && byId.ContainsKey(sourceId))
            {
                var parts = key.Split(':');
                if (parts.Length > 2 && int.TryParse(parts[2], out var paymentIndex))
                    form = Text(roots[sourceId].Descendants(P + "Pago").ElementAtOrDefault(paymentIndex - 1), "FormaDePagoP");
                if (invoice?.Document.PaymentMethod == "PUE")
                {
                    valid = false; vatComplete = false; net = null;
                    state = "PUE y REP relacionados: requiere reconciliación; no se suman ambos.";
                }
            }
            var computed = false;
            // Recomputation needs a REP row for a non-PUE invoice, with an unrepeated key, that is
            // not already valid. DrTaxes must also succeed.
            if (source.StartsWith("REP", StringComparison.Ordinal) && invoice?.Document.PaymentMethod != "PUE" && !repeatedRepKeys.Contains(key) && !valid
                && DrTaxes(key, sourceId, invoiceId, currencyP, currencyDr, paidDr, previous, remaining, fx, eq) is { } dr)
            {
                paidMxn = dr.Paid; net = dr.Net; taxes = dr.Taxes;
                valid = true; vatComplete = true; computed = true;
                state = "Impuestos DR numéricos por FechaPago; factura anterior opcional. Importe editable.";
            }
            var effectiveDate = date ?? invoice?.Document.IssuedAt;
            // Recomputed rows count as banked. With a form and an invoice, usages G01 and G03
            // defer to Pm601VatPreload.Banked on the pay date or, failing that, the issue date.
            // Other usages are false, and the rest stay null.
            bool? banked = null;
            if (computed) banked = true;
            else if (form.Length > 0 && invoice is not null)
                banked = invoice.Document.Usage is "G01" or "G03" ? (effectiveDate.HasValue ? Pm601VatPreload.Banked(form, effectiveDate.Value) : (bool?)null) : false;
            // Received invoices whose usage starts with "I" get an issue asking for the tax
            // deduction to be captured instead of the XML total.
            if (invoice?.Document.Usage.StartsWith("I", StringComparison.Ordinal) == true && side == "Recibido")
                issues.Add(new(invoiceId, "ISR", period, "Inversión excluida del gasto candidato; capturar deducción fiscal art.209/porcentaje, no total XML."));
            // Runs before the PUE suffix is appended, so the blocking issue shows the state
            // without that note.
            if (!valid || !net.HasValue) issues.Add(new(sourceId, "ISR/IVA", period, state, true));
            if (source.StartsWith("PUE", StringComparison.Ordinal)) state += "; supuesto de cobro/pago en mes de emisión salvo fecha real capturada";
            // A payment form outside the automatic VAT forms rules the row out. Otherwise REP rows
            // qualify, and PUE rows follow the banked value, which may be null.
            bool? vatCandidate = !Precarga601Extraction.AutoVatForm(form) ? false : source.StartsWith("REP", StringComparison.Ordinal) ? true : banked;
            cash.Add(new PreloadCash(key, sourceId, invoiceId, source, side, period, date, currencyP, currencyDr, paidDr, paidMxn, net, installment, previous, remaining, fx, eq, taxes.ToArray(), valid, vatComplete, banked, state) { VatCandidate = vatCandidate, PaymentForm = form });
        }
    }
    /// <summary>
    /// Returns "" when either the element or the attribute is missing.
    /// </summary>
    private static string Text(XElement? e, string name) => (string?)e?.Attribute(name) ?? "";
    /// <summary>
    /// Accepts only a leading sign and a decimal point with invariant culture. Thousands
    /// separators, exponents or an empty value give null.
    /// </summary>
    private static decimal? Num(XElement? e, string name) => decimal.TryParse(Text(e, name), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
}
