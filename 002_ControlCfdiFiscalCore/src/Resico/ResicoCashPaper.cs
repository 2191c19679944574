/*
 * Builds the cash-basis income paper for a RESICO working session from the dossier's CFDI
 * documents. It parses every document's XML once, then adds rows from three sources: PUE income
 * invoices dated by user decisions, REP payment lines dated by FechaPago, and reviewed refund
 * credit notes. Credit notes related to an invoice feed a shared adjustment routine that nets the
 * invoice's base and total or leaves the invoice open for review. After all rows exist, repeated
 * REP installments are demoted, related note UUIDs are attached, and the session gains a decision,
 * note or movement record wherever one is missing.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Core.Resico;

public static class ResicoCashPaper
{
  private static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
  private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
  /// <summary>
  /// Parses a document's stored XML bytes with DTDs prohibited, no external resolver and a
  /// 10485760-character cap, returning the root element.
  /// </summary>
  public static XElement Xml(ImportedDocument e)
  {
    using var m = new MemoryStream(e.OriginalXml);
    var r = new XmlReaderSettings {
      DtdProcessing = DtdProcessing.Prohibit,
      XmlResolver = null,
      MaxCharactersInDocument = 10485760
    };
    using var x = XmlReader.Create(m, r);
    return XDocument.Load(x).Root!;
  }
  /// <summary>
  /// Yields null when the attribute is missing or has anything beyond a sign, digits and one
  /// decimal point, so thousands separators or exponents make the amount unusable.
  /// </summary>
  private static decimal? Num(XElement? e, string a) =>
    decimal.TryParse((string?)e?.Attribute(a), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
  private static string Txt(XElement? e, string a) => (string?)e?.Attribute(a) ?? "";
  /// <summary>
  /// Accepts only an exact four-digit year, a dash and a two-digit month.
  /// </summary>
  private static bool Period(string text, out DateTime date) =>
    DateTime.TryParseExact(text, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

  public static ResicoPaper Build(ResicoWorkingSession s)
  {
    const decimal rate = 1m;
    var p = s.Dossier.Profile;
    // Validation runs before anything else, so a failing context stops the build before the
    // session is modified.
    new ResicoModuleContext(p, s.Flavor).Validate();
    var raw = ResicoRawExtraction.Build(s.Dossier);
    var rows = new List<ResicoCashRow>();
    var pending = new List<string>();
    // ToDictionary throws on a UUID that repeats, ignoring case.
    var byId = s.Dossier.Documents.ToDictionary(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase);
    var roots = byId.ToDictionary(e => e.Key, e => Xml(e.Value), StringComparer.OrdinalIgnoreCase);
    // Seeds one source decision per document and one note record per credit note, because the
    // Single lookups below throw when a record is missing. A note's invoice link is prefilled only
    // when it relates to exactly one document.
    foreach (var e in s.Dossier.Documents)
    {
      var id = e.Document.Uuid;
      if (!s.SourceDecisions.Any(d => d.Uuid == id))
        s.SourceDecisions.Add(new() { Uuid = id });
      if (e.Document.Type == "E" && !s.Notes.Any(n => n.Uuid == id))
        s.Notes.Add(new() { Uuid = id, InvoiceUuid = e.Document.Relations.Count == 1 ? e.Document.Relations[0].Uuid : "" });
    }
    // Only an explicit false excludes a document.
    bool Excluded(string id) => s.SourceDecisions.Single(d => d.Uuid == id).Include == false;
    // A UUID conflict always blocks. Other review-blocking findings block too, except
    // REP_HIST_INICIAL when the caller flags an adjusted initial installment. Foreign or
    // self-addressed directions also block.
    bool Blocked(ImportedDocument e, bool adjustedInitial = false)
    {
      return e.Findings.Any(f => f.Code == "UUID_CONFLICTO" ||
        (f.BlocksReview && (!adjustedInitial || f.Code != "REP_HIST_INICIAL"))) ||
        e.Document.Direction(p) is "RFC ajeno" or "Emitido y recibido";
    }
    // Reads the issuer's RegimenFiscal for issued documents and the receiver's
    // RegimenFiscalReceptor otherwise, and requires it to equal 626.
    bool CashPayer(ImportedDocument e) =>
      Txt(roots[e.Document.Uuid].Element(C + (e.Document.Direction(p) == "Emitido" ? "Emisor" : "Receptor")),
        e.Document.Direction(p) == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor") == "626";
    (decimal? BaseMxn, decimal? TotalMxn, bool Adjusted, bool Closed, bool VatReview) NoteAdjustment(ImportedDocument invoice, string when)
    {
      var basis = invoice.Document.Subtotal - invoice.Document.Discount;
      var total = invoice.Document.Total;
      bool adjusted = false, closed = true, review = false;
      foreach (var note in s.Dossier.Documents.Where(e => e.Document.Type == "E" &&
        e.Document.Relations.Any(r => r.Uuid.Equals(invoice.Document.Uuid, StringComparison.OrdinalIgnoreCase)) &&
        string.CompareOrdinal(e.Document.IssuedAt.ToString("yyyy-MM"), when) <= 0))
      {
        // Any non-excluded note marks the invoice adjusted, even one reviewed as "No aplicar",
        // which leaves the amounts untouched.
        if (Excluded(note.Document.Uuid)) continue;
        adjusted = true;
        var d = s.Notes.Single(x => x.Uuid == note.Document.Uuid);
        bool outside = d.Treatment == "No aplicar" && d.Reviewed && d.Reason.Length > 0;
        if (outside) {}
        else if (d.Treatment != "Saldo nunca cobrado" || !d.Reviewed || !d.NeverCollectedBalance || !d.NotAlreadyNetted || d.Reason.Length == 0 ||
          d.InvoiceUuid != invoice.Document.Uuid || note.Document.Currency != invoice.Document.Currency ||
          Blocked(note) || !CashPayer(note) || note.Document.IssuerRfc != invoice.Document.IssuerRfc ||
          note.Document.ReceiverRfc != invoice.Document.ReceiverRfc) closed = false;
        else
        {
          // Example: subtotal 1000, discount 0, total 1160, and a note of subtotal 200, total 232,
          // give a base of 800 and a total of 928.
          basis -= note.Document.Subtotal - note.Document.Discount;
          total -= note.Document.Total;
          review |= note.Document.Taxes.Any(t => t.Kind.StartsWith("Reten")) ||
            invoice.Document.Taxes.Any(t => t.Kind.StartsWith("Reten"));
        }
      }
      // A negative base or a total that is not positive becomes null, which blocks every later
      // proportion.
      return (basis >= 0 ? basis : null, total > 0 ? total : null, adjusted, closed, review);
    }
    bool PaidByRep(ImportedDocument e) => e.Document.Type == "P" && !Excluded(e.Document.Uuid);
    // Invoice UUIDs named in any non-excluded payment complement, used to keep PUE invoices from
    // being counted twice.
    var covered = s.Dossier.Documents.Where(PaidByRep).SelectMany(e => e.Document.Payments)
      .Select(l => l.InvoiceUuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // PUE is not proof of cash. Exclude invoices that an issued REP covers by UUID regardless of MetodoPago.
    bool Pue(ImportedDocument e) => e.Document.Type == "I" && e.Document.PaymentMethod == "PUE" &&
      e.Document.Direction(p) is "Emitido" or "Recibido" && !Excluded(e.Document.Uuid);
    foreach (var e in s.Dossier.Documents.Where(Pue))
    {
      var d = e.Document; if (covered.Contains(d.Uuid)) { pending.Add($"{d.Uuid}: PUE omitida de flujo por REP relacionado; evita doble contar, revisar método/soportes."); continue; }
      var v = s.SourceDecisions.Single(x => x.Uuid == d.Uuid);
      // The month comes from the user's payment date, then the user's period, then the issue
      // month.
      var when = v.PuePaymentDate?.ToString("yyyy-MM") ?? (v.PuePaymentPeriod.Length > 0 ? v.PuePaymentPeriod : d.IssuedAt.ToString("yyyy-MM"));
      // Skips other years and months after the profile month.
      if (!Period(when, out var w) || w.Year != p.Year || w.Month > p.Month) continue;
      // False only when both a date and a period are given and their months differ.
      bool userPeriod = v.PuePaymentDate is null || v.PuePaymentPeriod.Length == 0 || v.PuePaymentDate.Value.ToString("yyyy-MM") == v.PuePaymentPeriod;
      var note = NoteAdjustment(e, when);
      // The user's positive rate wins over the rate on the invoice. A non-MXN invoice with neither
      // rate gets null and is not eligible.
      decimal? fx = d.Currency == "MXN" ? rate : v.PueExchangeRate is > 0m ? v.PueExchangeRate : InvoiceFx(d);
      bool eligible = CashPayer(e) && Blocked(e) is false && userPeriod && note.Closed && fx is not null;
      // Taxes are the invoice's concept-level ones converted at fx. Credit notes never reduce
      // them.
      var taxes = d.Taxes.Where(t => t.Level == "Concepto").Select(t =>
        new ResicoCashTax(t.Kind, t.Tax, t.Factor, t.Rate, t.Base * fx, t.Amount * fx)).ToArray();
      rows.Add(new($"PUE:{d.Uuid}", d.Uuid, d.Uuid, "PUE propuesta", d.Direction(p), when,
        v.PuePaymentDate, d.Currency, d.Currency, note.TotalMxn, note.TotalMxn * fx, eligible ? note.BaseMxn * fx : null,
        "", null, null, fx, rate, taxes, eligible, true,
        eligible && !note.Adjusted,
        eligible ? (note.Adjusted ? "Nota en PUE: IVA requiere revisión específica; neto propuesto, no resta automática de impuesto" :
          "Confirmar pago PUE completo y fecha/mes respaldado; emisión no prueba pago") : "Datos/moneda/régimen/nota o fecha contradictorios; revisar"));
    }
    foreach (var e in s.Dossier.Documents.Where(e => e.Document.Type == "P" && !Excluded(e.Document.Uuid)))
    {
      // Counts every Pago, including skipped ones, so row keys stay tied to the node's position in
      // the document.
      int payIndex = 0;
      foreach (var pay in roots[e.Document.Uuid].Descendants(P + "Pago"))
      {
        payIndex++;
        if (!DateTime.TryParse(Txt(pay, "FechaPago"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
          date.Year != p.Year || date.Month > p.Month) continue;
        // TipoCambioP is used only when MonedaP is not MXN. It may be null, which makes the line
        // ineligible.
        var moneyP = Txt(pay, "MonedaP"); var paymentRate = moneyP == "MXN" ? rate : Num(pay, "TipoCambioP"); int relIndex = 0;
        foreach (var rel in pay.Elements(P + "DoctoRelacionado"))
        {
          relIndex++;
          var id = Txt(rel, "IdDocumento").ToUpperInvariant(); var moneyD = Txt(rel, "MonedaDR"); var eq = Num(rel, "EquivalenciaDR");
          var paid = Num(rel, "ImpPagado"); var before = Num(rel, "ImpSaldoAnt"); var after = Num(rel, "ImpSaldoInsoluto");
          // Related IDs are uppercased for the key. The lookup itself ignores case.
          var parcial = Txt(rel, "NumParcialidad"); byId.TryGetValue(id, out var invoice);
          // An unknown invoice yields an open adjustment (Closed false), so its line never counts.
          var adjusted = invoice is null ? (null, null, false, false, false)
            : NoteAdjustment(invoice, date.ToString("yyyy-MM"));
          // A first installment whose prior balance equals the note-netted total lets the
          // REP_HIST_INICIAL finding on the payment stop blocking.
          bool initial = parcial == "1" && adjusted.Adjusted && adjusted.Closed && before == adjusted.TotalMxn;
          // The balances must reconcile exactly, for example ImpSaldoAnt 1000 = ImpPagado 400 +
          // ImpSaldoInsoluto 600.
          bool eligible = invoice is not null && invoice.Document.Type == "I" && invoice.Document.IssuerRfc == e.Document.IssuerRfc &&
            invoice.Document.ReceiverRfc == e.Document.ReceiverRfc && invoice.Document.Currency == moneyD && CashPayer(invoice) && CashPayer(e) &&
            Blocked(invoice) is false && Blocked(e, initial) is false && !Excluded(invoice.Document.Uuid) && eq is > 0m && paymentRate is > 0m && paid > 0m &&
            before == paid + after && after >= 0;
          // With matching currencies, EquivalenciaDR must be exactly 1.
          if (moneyP == moneyD && eq != rate) eligible = false;
          // Converts document-currency amounts to MXN. Example: an MXN payment for a USD invoice
          // with EquivalenciaDR 0.05 and ImpPagado 100 gives 100 × 1 / 0.05 = 2000.
          var convert = eligible ? paymentRate / eq : null;
          var taxes = rel.Descendants().Where(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR")
            .Select(t => new ResicoCashTax(t.Name == P + "TrasladoDR" ? "Traslado" : "Retencion", Txt(t, "ImpuestoDR"),
              Txt(t, "TipoFactorDR"), Num(t, "TasaOCuotaDR"), Num(t, "BaseDR") * convert, Num(t, "ImporteDR") * convert)).ToArray();
          decimal? netBasis = null; bool basisProposal = false;
          string status = "Vínculo/saldos/monedas/factura/régimen pendientes; no agregar";
          var ivaTax = taxes.Where(t => t.Kind == "Traslado" && t.Tax == "002").ToArray();
          // Exempt taxes may lack an amount, but every tax needs a base, so an ineligible line
          // (null convert) fails here.
          bool baseOk = taxes.All(t => t.BaseMxn is not null && (t.AmountMxn is not null || t.Factor == "Exento"));
          // Two IVA entries sharing factor and rate make the reconstruction ambiguous.
          bool distinctRates = ivaTax.GroupBy(t => new { t.Factor, t.Rate }).All(g => g.Count() == 1);
          if (eligible && adjusted.Closed)
          {
            bool eligibleIva = ivaTax.Length > 0 && distinctRates && baseOk;
            if (eligibleIva)
            {
              decimal? ivaBase = ivaTax.Sum(t => t.BaseMxn);
              decimal transferred = taxes.Where(t => t.Kind == "Traslado").Sum(t => t.AmountMxn ?? 0m);
              decimal withheld = taxes.Where(t => t.Kind == "Retencion").Sum(t => t.AmountMxn ?? 0m);
              // Example: base 1000 + IVA 160 − withholding 106.67 must match the converted payment
              // of 1053.33 within 0.01.
              if (ivaBase is not null && Math.Abs((ivaBase + transferred - withheld - paid * convert).Value) <= 0.01m)
              {
                netBasis = ivaBase;
                status = "Contraprestación propuesta reconstruida con IVA DR y retenciones; revisar naturaleza/cobertura";
              }
            }
            // eligible guarantees invoice is not null here.
            bool singleCurrency = moneyP == moneyD && moneyD == invoice!.Document.Currency && eq == rate;
            bool simpleInvoiceTaxes = !invoice!.Document.Taxes.Any(t => t.Level == "Complemento local" || t.Tax is not ("001" or "002")) &&
              invoice.Document.Taxes.Where(t => t.Kind == "Traslado" && t.Level == "Concepto").Select(t => (t.Factor, t.Rate)).Distinct().Count() <= 1;
            // Falls back to a proportion only when the IVA reconstruction failed, amounts need no
            // currency conversion and the invoice has at most one IVA/ISR transfer rate.
            if (netBasis is null && singleCurrency && simpleInvoiceTaxes &&
              adjusted.BaseMxn is not null && adjusted.TotalMxn is not null && paid <= adjusted.TotalMxn)
            {
              if (!adjusted.Adjusted)
              {
                // Example: base 1000, total 1160, paid 580 gives a proposed base of 500.
                netBasis = adjusted.BaseMxn * paid / adjusted.TotalMxn * convert; basisProposal = true;
                status = "Proporción documental simple: solo propuesta; confirmar composición neta, pago y retenciones";
              }
              else if (paid == adjusted.TotalMxn)
                { netBasis = adjusted.BaseMxn * convert; basisProposal = true; status = "Saldo íntegro ajustado por nota revisada nunca cobrada; no ingreso negativo adicional"; }
            }
          }
          // Tax data counts as complete only with DR taxes, or with every concept marked TaxObject
          // 01.
          bool convertedOk = eligible && baseOk &&
            (taxes.Length != 0 || invoice is not null && invoice.Document.Concepts.All(c => c.TaxObject == "01")) && adjusted.Closed;
          // These status overrides run after the branch above, so open notes or withholding review
          // replace or extend any earlier status.
          if (!adjusted.Closed) status = "Notas pendientes: no prorratear ni restar otra vez; revisar cuenta/cobros";
          if (adjusted.VatReview) status += "; artículo7 IVA con retención/entero: revisión/complementaria específica, no cierre IVA automático";
          rows.Add(new($"REP:{e.Document.Uuid}:{payIndex}:{id}:{relIndex}", e.Document.Uuid, id, "REP por FechaPago",
            e.Document.Direction(p), date.ToString("yyyy-MM"), date, moneyP, moneyD, paid, paid * convert, netBasis,
            parcial, before, after, paymentRate, eq, taxes, eligible && adjusted.Closed, basisProposal, convertedOk && !adjusted.VatReview, status));
        }
      }
    }
    // Every REP row sharing an invoice and installment number is demoted, including the first one
    // found.
    foreach (var g in rows.Where(r => r.Source.StartsWith("REP")).GroupBy(r => new { r.InvoiceUuid, r.Installment })
      .Where(g => g.Count() > 1))
      foreach (var r in g)
      {
        int i = rows.IndexOf(r);
        rows[i] = r with { LinkValid = false, NetBasisMxn = null, VatDataComplete = false, Status = "Parcialidad repetida: pendiente, excluida de agregados" };
      }
    foreach (var n in s.Notes.Where(d => d.Treatment == "Devolución cobro reconocido"))
    {
      // The note must exist in the dossier, be a credit note, carry a valid period no later than
      // the profile month, and not be excluded.
      if (!byId.TryGetValue(n.Uuid, out var note) || note.Document.Type != "E" || !Period(n.Period, out var w) ||
        w.Year != p.Year || w.Month > p.Month || Excluded(n.Uuid)) continue;
      // The lookup short-circuits before invoice is dereferenced when it is missing.
      bool match = byId.TryGetValue(n.InvoiceUuid, out var invoice) && note.Document.Relations.Any(r => r.Uuid == n.InvoiceUuid) &&
        n.Reviewed && n.PriorIncomeRecognized && n.NotAlreadyNetted && n.Reason.Length > 0 && Blocked(note) is false && note.Document.Currency == invoice!.Document.Currency;
      // The note's own currency and rate drive the conversion, not the invoice's.
      decimal? fx = InvoiceFx(note.Document);
      match &= fx is not null;
      // Amounts and taxes are negated so the refund reduces cash income.
      var taxes = note.Document.Taxes.Where(t => t.Level == "Concepto")
        .Select(t => new ResicoCashTax(t.Kind, t.Tax, t.Factor, t.Rate, -t.Base * fx, -t.Amount * fx)).ToArray();
      bool hasWithholding = note.Document.Taxes.Any(t => t.Kind.StartsWith("Reten")) || (invoice?.Document.Taxes.Any(t => t.Kind.StartsWith("Reten")) ?? false);
      rows.Add(new($"NOTA:{n.Uuid}", n.Uuid, n.InvoiceUuid, "Devolución reconocida una vez",
        note.Document.Direction(p), n.Period, null, note.Document.Currency, note.Document.Currency,
        -note.Document.Total, -note.Document.Total * fx, match && fx is not null ? -(note.Document.Subtotal - note.Document.Discount) * fx : null,
        "", null, null, fx, rate, taxes, match, true, match && !hasWithholding,
        "Devolución con fecha mensual y reconocimiento previo confirmados; IVAretención/entero requiere revisión específica"));
    }
    // Attaches to each row the reviewed "never collected" notes for its invoice issued in or
    // before the row's month.
    for (int i = 0; i < rows.Count; i++)
    {
      var row = rows[i];
      var related = s.Notes.Where(n => n.InvoiceUuid == row.InvoiceUuid && n.Treatment == "Saldo nunca cobrado" && n.Reviewed &&
        byId.TryGetValue(n.Uuid, out var note) && string.CompareOrdinal(note.Document.IssuedAt.ToString("yyyy-MM"), row.Period) <= 0 &&
        !Excluded(n.Uuid)).Select(n => n.Uuid).ToArray();
      rows[i] = row with { RelatedSourceUuids = related };
    }
    // Adds movement records only for new keys, so entries already recorded for a key keep their
    // data.
    foreach (var row in rows)
      if (!s.Movements.Any(m => m.Key == row.Key))
        s.Movements.Add(new() { Key = row.Key, InvoiceUuid = row.InvoiceUuid, SourceUuid = row.SourceUuid });
    return new(raw, rows, pending);
  }
  /// <summary>
  /// MXN maps to 1 and other currencies use the document's rate if positive. Otherwise it returns
  /// null, which the callers treat as not convertible.
  /// </summary>
  internal static decimal? InvoiceFx(CfdiDocument d)
  {
    const decimal rate = 1m;
    return d.Currency == "MXN" ? rate : d.ExchangeRate is > 0m ? d.ExchangeRate : null;
  }
}
