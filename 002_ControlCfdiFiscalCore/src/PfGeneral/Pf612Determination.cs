/*
 * Builds, refreshes and evaluates a monthly tax worksheet for one dossier: Create seeds the
 * capture fields, obligations and eligibility questions, and Rebase fills the fields from the cash
 * paper without touching manual decisions. Calculate calls Rebase again, then checks reviews,
 * applicability and source decisions for each obligation before turning the considered values into
 * ISR, IVA and withholding results. All of these share one mutable Pf612WorkingSession. Calculate
 * ends by calling RecordRevision, which compares a per-item JSON snapshot with the previous one
 * and appends the differences to the session history. Invalidate clears every review flag so each
 * item must be confirmed again.
 */
using ControlCfdiFiscal.Core.Rental606;
using System.Text.Json;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;
namespace ControlCfdiFiscal.Core.PfGeneral;

/// <summary>
/// Stateless entry points. All state lives in the Pf612WorkingSession passed in, so callers must
/// not share one session across concurrent calls.
/// </summary>
public static class Pf612Determination
{
    public static Pf612WorkingSession Create(Dossier dossier, Pf612Flavor flavor)
    {
        // Validation runs before any session exists, so an invalid profile or flavor produces no
        // session at all.
        new Pf612ModuleContext(dossier.Profile, flavor).Validate();
        // The rule version is fixed here from the profile year and flavor; Calculate rejects the
        // session if a later profile change yields a different version.
        var s = new Pf612WorkingSession { Dossier = dossier, Flavor = flavor, RuleVersion = Pf612Rules.Version(dossier.Profile.Year, flavor) };
        // Captures default to the ISR obligation; VAT, withholding and payroll fields pass their
        // own code so Calculate can collect source ids per obligation.
        void AddCapture(string code, string concept, string obligation = "ISR") => s.Captures.Add(new() { Code = code, Concept = concept, Obligation = obligation });
        AddCapture("INCOME_MONTH", "Cobros de actividad empresarial/profesional sinIVA del mes"); AddCapture("INCOME_YTD", "Cobros actividad empresarial/profesional acumulados enero–mes; confirmar historia/apertura"); AddCapture("INCOME_ADDITIONAL", "Ingresos adicionales autorizados acumulados; incluir apertura solo si no incluida");
        AddCapture("INCOME_DECREASE", "Disminuciones acumuladas NO neteadas ya en flujo/notas"); AddCapture("DEDUCT_EXP_YTD", "Gastos/compras pagados autorizados acumulados; sin activos/nómina/IVA acreditable/personales");
        AddCapture("PAYROLL_DEDUCT_YTD", "Nómina fiscal deducible acumulada validada, límites/requisitos"); AddCapture("INVEST_DEDUCT_YTD", "Deducción fiscal acumulada de inversiones calendario validado arts104/31"); AddCapture("PTU_PAID_YTD", "PTU efectivamente pagada acumulada, fecha/fuente en soporte; no incluida en deducciones");
        AddCapture("LOSS_UPDATED", "Saldo inicial pérdidas previas SecciónI actualizado: año origen, aplicaciones/expiración y papel en soporte; no consumo mensual");
        AddCapture("PREVIOUS_ACTUAL", "Provisionales anteriores realmente pagados/acreditados del ejercicio; fechas/folios soporte, NO propuestas ni retenciones");
        AddCapture("WITHHELD_YTD", "ISR sufrido documental de recibos empresariales/profesionales acumulados; sin nómina/otros regímenes");
        // Produces VAT_BASE16, VAT_BASE8, VAT_BASE0, VAT_BASEEX and VAT_BASENOOBJ; Rebase looks
        // these codes up by the same concatenation.
        foreach (var d in new[] { "16", "8", "0", "EX", "NOOBJ" }) AddCapture("VAT_BASE" + d, "Base IVA " + d + " mes", "IVA");
        foreach (var (r, m) in new[] { ("VAT_OUT", "IVA trasladado cobrado mes"), ("VAT_CREDIT", "IVA potencial acreditable pagado mes, uso empresarial/proporción validada"), ("VAT_SUFFERED", "IVA retenido por clientes mes"), ("VAT_CREDIT_PRIOR_RETAINED", "IVA retenido/enterado previamente legalmente acreditable mes"), ("VAT_ADJUST_OUT", "Ajuste manual IVA cargo, sin duplicar notas"), ("VAT_ADJUST_CREDIT", "Ajuste manual IVA acreditable, soporte"), ("VAT_PRIOR_AVAILABLE", "Saldo IVA anterior disponible, excluir solicitado devolución") }) AddCapture(r, m, "IVA");
        AddCapture("VAT_RETAIN_OTHERS", "IVA retenido a terceros mes, entero separado", "IVA_RET"); AddCapture("ISR_RETAIN_OTHERS", "ISR retenido a terceros mes, no crédito propio", "ISR_RET");
        AddCapture("PAYROLL_SAL", "ISR salarios emitidos porFechaPago", "SAL"); AddCapture("PAYROLL_ASIM", "ISR asimilados emitidos porFechaPago", "ASIM");
        // Six obligations, each evaluated separately by Calculate; their Applies value starts
        // unset, so every obligation begins as pending until a reviewer answers it.
        foreach (var (c, n) in new[] { ("ISR", "ISR propio PF empresarial/profesional612"), ("IVA", "IVA propio mensual"), ("SAL", "ISR salarios emitidos"), ("ASIM", "ISR asimilados emitidos"), ("IVA_RET", "IVA retenido a terceros"), ("ISR_RET", "ISR retenido a terceros") }) s.Obligations.Add(new() { Code = c, Name = n });
        // Calculate requires every question to be confirmed with non-blank evidence before ISR can
        // be free of errors.
        foreach (var (c, q) in new[]{("RESIDENT","PF residente México, régimen/obligación612 y vigencia revisados"),("ORDINARY","Caso recurrente ordinario sin107/AGAPES/copropiedad/transición RESICO/extraordinarios/arrendamiento financiero/venta activos/extranjeros/incentivos"),
        ("HISTORY","Historia completa enero–mes o apertura acumulada revisada hasta mes anterior+mes actual; ausencia no prueba cero"),("ACTIVITIES","Todas las actividades empresariales/profesionales SecciónI en una tarifa; salarios/intereses/renta aparte"),("DEDUCTIONS","Pagos/deducibilidad, nómina, límites y calendario inversiones revisados, sin gastos personales/IVA acreditable/compra íntegra activos"),("LOSS_SUPPORT","Pérdidas SecciónI: saldo inicial actualizado, origen/plazo/aplicaciones anuales/INPC y trabajo revisados o inexistencia expresa"),("PAYMENTS_SUPPORT","Provisionales anteriores reales y retenciones propias acumuladas conciliados por evidencia; no adeudo presentado sin pago ni retención salarial"),("COMPOSITION","Composición de obligaciones ordinarias revisada; mezcla plataformas/renta pendiente hasta módulo posterior")}) s.Questions.Add(new() { Code = c, Question = q });
        // Fills XML-derived values right away, so a new session already shows proposed amounts
        // (not yet reviewed).
        Rebase(s); return s;
    }

    /// <summary>
    /// Single throws when the code is missing or repeated, so the capture codes seeded in Create
    /// must stay unique.
    /// </summary>
    public static Pf612Capture Field(Pf612WorkingSession s, string code) => s.Captures.Single(f => f.Code == code);

    /// <summary>Toma automáticamente flujo ya importado sin cambiar decisiones manuales.</summary>
    public static Pf612Paper Rebase(Pf612WorkingSession s)
    {
        // Gathers every UUID that backs a row: its source, its invoice and any related sources,
        // without repeats; Set later drops empty strings.
        string[] Ids(IEnumerable<Pf612CashRow> source) => source.SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }.Concat(r.RelatedSourceUuids ?? Array.Empty<string>())).Distinct().ToArray();
        decimal? TaxSum(IEnumerable<Pf612CashRow> source, string kind, string tax)
        {
            // Any incomplete row voids the total, except for ISR withholding ("Reten"/"001"): a
            // row with incomplete VAT data still counts there if it carries at least one ISR
            // withholding tax.
            var rows = source.ToArray(); if (rows.Length == 0 || rows.Any(r => !r.LinkValid || (!r.VatDataComplete && (kind != "Reten" || tax != "001" || !r.Taxes.Any(t => t.Kind.StartsWith("Reten") && t.Tax == "001"))))) return null;
            // Kind "Reten" matches by prefix, other kinds exactly. A missing amount voids the sum
            // unless the factor is "Exento", which counts as 0; e.g. amounts 160, 80 plus an
            // exempt line with no amount give 240. An empty match list gives 0, not null.
            var ts = rows.SelectMany(r => r.Taxes).Where(t => (kind == "Reten" ? t.Kind.StartsWith("Reten") : t.Kind == kind) && t.Tax == tax).ToArray(); return ts.Any(t => !t.AmountMxn.HasValue && t.Factor != "Exento") ? null : ts.Sum(t => t.AmountMxn ?? 0m);
        }
        // The cash paper is rebuilt from the session on every call; its rows are keyed to
        // s.Movements, and every Single lookup below throws if a row has no movement or more than
        // one.
        var b = Pf612CashPaper.Build(s, null); var p = s.Dossier.Profile;
        // cash holds only the current period; emitted spans every period the paper holds, which
        // gives the year-to-date income set.
        var cash = b.Cash.Where(r => r.Period == p.Period).ToArray(); var emitted = b.Cash.Where(r => r.Direction == "Emitido" && s.Movements.Single(m => m.Key == r.Key).Nature == "Actividad PF612").ToArray();
        // received is also year-to-date and keeps only rows whose nature is "Gasto autorizado".
        var month = emitted.Where(r => r.Period == p.Period).ToArray(); var received = b.Cash.Where(r => r.Direction == "Recibido" && s.Movements.Single(m => m.Key == r.Key).Nature == "Gasto autorizado").ToArray();
        // A manual net basis on the movement takes precedence over the XML-derived one.
        decimal? Value(Pf612CashRow r) { var n = s.Movements.Single(m => m.Key == r.Key).NetBasisOverride; return n ?? r.NetBasisMxn; }
        // All or nothing: an empty set, an invalid link or a row with no value gives null. Rows of
        // 1000 and of 800 overridden to 500 give 1500.
        decimal? Amount(IEnumerable<Pf612CashRow> source) { var l = source.ToArray(); return l.Length == 0 || l.Any(r => !r.LinkValid || !Value(r).HasValue) ? null : l.Sum(Value); }
        // Only XmlValue, SourceUuids and Source are written. A change in either the amount or the
        // id list clears Reviewed, so a value going from 1000 to 1200 must be reviewed again,
        // while an unchanged rebase keeps the review.
        void Set(string code, decimal? amount, IEnumerable<string> ids, string description) { var f = Field(s, code); var array = ids.Where(id => id.Length > 0).Distinct().ToArray(); if (f.XmlValue != amount || !f.SourceUuids.SequenceEqual(array)) f.Reviewed = false; f.XmlValue = amount; f.SourceUuids = array; f.Source = description; }
        Set("INCOME_MONTH", Amount(month), Ids(month), "Contraprestación propuesta sinIVA: PUE revisable / REP DR / devoluciones reconocidas una vez");
        Set("INCOME_YTD", Amount(emitted), Ids(emitted), "Flujo enero a mes; NO emisionPPD ni ImpPagado bruto como base");
        Set("WITHHELD_YTD", TaxSum(emitted, "Reten", "001"), Ids(emitted), "ISR001 sufrido de actividad612 acumulada; esperado10% no se fabrica y nómina recibida excluida");
        Set("DEDUCT_EXP_YTD", Amount(received), Ids(received), "Gasto autorizado pagado clasificado; requisitos/reembolsos revisados, no inversión ni personal");
        // Keeps investments whose period is exactly seven characters and falls, by ordinal string
        // comparison, between January of the profile year and the current period. This works
        // because the "yyyy-MM" form sorts the same way as the months it names.
        var selectedInvestments = s.Investments.Where(i => i.Period.Length == 7 && string.CompareOrdinal(i.Period, p.Year + "-01") >= 0 && string.CompareOrdinal(i.Period, p.Period) <= 0).ToArray();
        // Sums only when at least one investment is selected and every selected one is reviewed,
        // has a non-negative deduction and has a criterion; otherwise null.
        Set("INVEST_DEDUCT_YTD", selectedInvestments.Length != 0 && !selectedInvestments.Any(i => !i.Reviewed || i.FiscalDeduction is null or < 0 || string.IsNullOrWhiteSpace(i.Criterion)) ? selectedInvestments.Sum(i => i.FiscalDeduction) : null, selectedInvestments.Select(i => i.AssetUuid), "Calendario deducción fiscal arts104/31 capturado; no compra íntegra ni depreciación automática, revisar criterio de financiación/pago");
        // VAT rows are the current month only: emitted rows except the "Excluir" and "Otro
        // ingreso" natures, and received rows except "Excluir".
        var vatRows = cash.Where(r => r.Direction == "Emitido" && s.Movements.Single(m => m.Key == r.Key).Nature is not ("Excluir" or "Otro ingreso")).ToArray(); var expenseRows = cash.Where(r => r.Direction == "Recibido" && s.Movements.Single(m => m.Key == r.Key).Nature != "Excluir").ToArray();
        // The -1 rate for EX is never compared, because the EX branch matches on the "Exento"
        // factor instead of a rate.
        foreach (var (suffix, rate) in new[] { ("16", .16m), ("8", .08m), ("0", 0m), ("EX", -1m) })
        {
            var taxes = vatRows.SelectMany(r => r.Taxes).Where(t => t.Tax == "002" && t.Kind == "Traslado" && (suffix == "EX" ? t.Factor == "Exento" : t.Factor == "Tasa" && t.Rate == rate)).ToArray();
            // A base is null when there are no VAT rows, any row is unlinked or has incomplete VAT
            // data, or a matching tax lacks a base. Otherwise matching bases are summed, so a
            // month with only 16% lines sets the other rate bases to 0.
            Set("VAT_BASE" + suffix, vatRows.Length != 0 && !vatRows.Any(r => !r.LinkValid || !r.VatDataComplete) && !taxes.Any(t => !t.BaseMxn.HasValue) ? taxes.Sum(t => t.BaseMxn) : null, Ids(vatRows), "Bases IVA DR/PUE, tasas separadas; no acumular base por impuesto ISR/IEPS");
        }
        // Rows without any tax lines count as not-subject; their net basis is used. No VAT rows
        // gives null, and VAT rows with none of this kind give 0.
        var noObjectRows = vatRows.Where(r => r.Taxes.Count == 0 && r.VatDataComplete).ToArray(); Set("VAT_BASENOOBJ", vatRows.Length == 0 ? null : noObjectRows.Length == 0 ? 0m : Amount(noObjectRows), Ids(noObjectRows), "No objeto solo documentado; no equivale a exento/tasa0");
        Set("VAT_OUT", TaxSum(vatRows, "Traslado", "002"), Ids(vatRows), "IVA cobrado del mes, fuente DR/PUE; sin sumar impuestosP otra vez");
        Set("VAT_CREDIT", TaxSum(expenseRows, "Traslado", "002"), Ids(expenseRows), "IVA potencial pagado; acreditamiento requiere art5/RMF3.13.18 incluso PFsin deducciónISR");
        Set("VAT_SUFFERED", TaxSum(vatRows, "Reten", "002"), Ids(vatRows), "IVA sufrido de clientes");
        Set("VAT_RETAIN_OTHERS", TaxSum(expenseRows, "Reten", "002"), Ids(expenseRows), "IVA retenido a proveedores, obligación separada; no crédito mismo mes");
        Set("ISR_RETAIN_OTHERS", TaxSum(expenseRows, "Reten", "001"), Ids(expenseRows), "ISR retenido a terceros; nunca crédito propio");
        // Payroll receipts count unless their source decision explicitly excludes them (Include
        // false); an undecided receipt still counts, and a receipt with no decision makes Single
        // throw.
        var ns = (XNamespace)"http://www.sat.gob.mx/nomina12"; var payroll = b.Current.Payroll.Where(n => s.SourceDecisions.Single(d => d.Uuid == n.Uuid).Include != false).ToArray();
        // Reads TipoRegimen from the first payroll Receptor in the document XML: "02" maps to SAL,
        // "05" through "11" to ASIM, and anything else, absent included, to "Pendiente", which
        // lands in neither capture.
        string Kind(string id) { var v = (string)Pf612CashPaper.Xml(s.Dossier.Documents.Single(e => e.Document.Uuid == id)).Descendants(ns + "Nomina").Elements(ns + "Receptor").FirstOrDefault()?.Attribute("TipoRegimen"); return v == "02" ? "SAL" : v is "05" or "06" or "07" or "08" or "09" or "10" or "11" ? "ASIM" : "Pendiente"; }
        // Each payroll capture is null when no receipt of its kind exists or any receipt lacks
        // withheld ISR.
        foreach (var code in new[] { "SAL", "ASIM" }) { var receipts = payroll.Where(n => Kind(n.Uuid) == code).ToArray(); Set("PAYROLL_" + code, receipts.Length == 0 || receipts.Any(n => !n.WithheldIsr.HasValue) ? null : receipts.Sum(n => n.WithheldIsr), receipts.Select(n => n.Uuid), "Nómina emitida porFechaPago; ISR separado del impuesto propio"); }
        // The built paper is returned so Calculate reuses the same rows the captures were derived
        // from.
        return b;
    }

    /// <summary>
    /// Produces one result per obligation; amounts with open errors stay as proposals and never
    /// become ReviewedPayable.
    /// </summary>
    public static Pf612Result Calculate(Pf612WorkingSession s)
    {
        // Rebase runs first so every check below sees captures that match the current documents
        // and decisions.
        var b = Rebase(s); var p = s.Dossier.Profile; var context = new Pf612ModuleContext(p, s.Flavor); context.Validate();
        // Guards against a session created under one year or flavor and later evaluated under
        // another.
        if (s.RuleVersion != Pf612Rules.Version(p.Year, s.Flavor)) throw new ArgumentException("Versión tarifa/ejercicio incompatible.");
        var warnings = new List<string>();
        var results = new List<Pf612ObligationResult>();
        Pf612Arithmetic? isr = null;
        // Received payroll only warns; it never enters any capture.
        if (s.Dossier.Documents.Any(e => e.Document.Type == "N" && e.Document.ReceiverRfc == p.Rfc)) warnings.Add("Nómina recibida conservada en documentos; salarios/retención salarial no integran base ni crédito612.");
        foreach (var row in b.Cash.Where(r => r.Direction == "Emitido" && r.LinkValid))
        {
            var movement = s.Movements.Single(m => m.Key == row.Key);
            // Only professional PF612 sales to "PM" counterparties get the expected-withholding
            // check.
            if (movement.Nature != "Actividad PF612" || movement.TransactionType != "Profesional" || movement.CounterpartyKind != "PM") continue;
            if (row.NetBasisMxn is null) continue;
            // Expected withholding is 10% of the override or net basis: 10000 gives 1000; a
            // document showing 900 differs by more than 0.01 and raises a warning.
            decimal expected = (movement.NetBasisOverride ?? row.NetBasisMxn.Value) * 0.10m;
            var documentary = row.Taxes.Where(t => t.Kind.StartsWith("Reten") && t.Tax == "001").Sum(t => t.AmountMxn ?? 0);
            // A mismatch is a warning only; it never changes WITHHELD_YTD or blocks any result.
            if (Math.Abs(expected - documentary) > 0.01m) warnings.Add($"Diagnóstico profesional106 {row.InvoiceUuid}: esperado10%={expected}, documental={documentary}; nunca fabricar crédito. Venta empresarial no genera esperado10%.");
        }
        // Reads the capture's Considered value, the figure every obligation calculation uses
        // instead of the raw XmlValue.
        decimal? U(string code) => Field(s, code).Considered;
        // Looks at included emitted and received CFDI 4 documents and reads the issuer or receiver
        // regime by direction. With iva true it reports regime 625 or 606; with false it reports
        // only 625.
        bool Has(bool iva = true) { const string c = "http://www.sat.gob.mx/cfd/4"; return s.Dossier.Documents.Where(e => e.Document.Direction(p) is "Emitido" or "Recibido" && s.SourceDecisions.Single(d => d.Uuid == e.Document.Uuid).Include != false).Any(e => { var q = Pf612CashPaper.Xml(e); var regime = (string)q.Element(XNamespace.Get(c) + (e.Document.Direction(p) == "Emitido" ? "Emisor" : "Receptor"))?.Attribute(e.Document.Direction(p) == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor"); return regime is "625" or "606" && (iva || regime == "625"); }); }
        void Reviewed(List<string> errors, params string[] codes)
        {
            foreach (var code in codes)
            {
                // One field can add two errors: a missing considered value, and a missing review
                // or empty reason.
                var f = Field(s, code); if (f.Considered == null) errors.Add($"Falta dato: {code} / {f.Concept}"); if (!f.Reviewed || f.Reason.Length == 0) errors.Add($"Revisar campo/soporte: {code}");
            }
        }
        void Rows(List<string> errors, IEnumerable<Pf612CashRow> rows, bool isr, bool isrWithholding = false)
        {
            // Excluded movements are skipped. The isr flag checks nature and basis, isrWithholding
            // checks only the ISR review, and with both false the VAT review and VAT data are
            // checked. Every source id needs an included, reviewed, "Vigente revisado" decision
            // with a reason; PUE rows also need full payment and a payment date or period.
            foreach (var row in rows) { var m = s.Movements.Single(x => x.Key == row.Key); if (m.Nature == "Excluir") continue; if (!row.LinkValid) errors.Add("Fuente pendiente: " + row.Key + " / " + row.Status); if (!m.CashReviewed || m.Reason.Length == 0) errors.Add("Revisar cobro/pago: " + row.Key); if (isr && (!m.IsrReviewed || m.Nature == "Pendiente" || (m.NetBasisOverride is null && row.NetBasisMxn is null))) errors.Add("Revisar naturaleza/contraprestación ISR: " + row.Key); if (isrWithholding && !m.IsrReviewed) errors.Add("Revisar ISR retenido de fuente: " + row.Key); if (!isr && !isrWithholding && (!m.VatReviewed || !row.VatDataComplete)) errors.Add("IVA de fuente pendiente: " + row.Key + " / " + row.Status); foreach (var id in new[] { row.SourceUuid, row.InvoiceUuid }.Concat(row.RelatedSourceUuids ?? Array.Empty<string>()).Distinct()) { var decision = s.SourceDecisions.SingleOrDefault(d => d.Uuid == id); if (decision is not { Include: true, Reviewed: true, Vigence: "Vigente revisado" } || decision.Reason.Length == 0) errors.Add("Vigencia/inclusión/soporte de fuente: " + id); } if (row.Source.StartsWith("PUE")) { var i = s.SourceDecisions.Single(x => x.Uuid == row.InvoiceUuid); if (i.FullPuePayment != true || (i.PuePaymentDate is null && i.PuePaymentPeriod.Length == 0)) errors.Add("PUE: confirmar pago completo y fecha/mes, " + row.InvoiceUuid); } }
        }
        // Compares months as Year*12+Month: a profile in month 3 with a regime start in month 7 of
        // the same year gives 3 < 7 and an error. The end period is optional, but when present it
        // must parse, and the profile month must not exceed it.
        List<string> Confirm() { var errors = new List<string>(); if (!s.ProfileConfirmed || s.Responsible.Length == 0 || s.ReviewEvidence.Length == 0) errors.Add("Confirmar RFC/tipo/régimen612 y vigencia con responsable/soporte"); if (!s.CoverageReviewed) errors.Add("Revisar cobertura; ausencia XML no demuestra cero"); if (!DateTime.TryParseExact(s.RegimeFromPeriod, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var start) || p.Year * 12 + p.Month < start.Year * 12 + start.Month) errors.Add("Capturar inicio vigente612, mes respaldado"); if (s.RegimeToPeriod.Length > 0 && (!DateTime.TryParseExact(s.RegimeToPeriod, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var end) || p.Year * 12 + p.Month > end.Year * 12 + end.Month)) errors.Add("Periodo fuera de vigencia612 revisada"); return errors; }
        bool ObligationApplies(string code, List<string> errors)
        {
            var o = s.Obligations.Single(x => x.Code == code);
            // An unanswered obligation adds an error but still returns true, so its amounts are
            // computed and shown as pending.
            if (o.Applies is null || o.Reason.Length == 0) { errors.Add("Confirmar aplicabilidad/soporte de " + o.Name); return true; }
            // A reviewed "does not apply" records a result with ReviewedPayable 0, which counts
            // toward the final total instead of voiding it.
            if (o.Applies == false) { results.Add(new(code, o.Name, null, null, 0m, null, "No aplica revisado", Array.Empty<string>(), Array.Empty<string>())); return false; }
            return true;
        }
        void Determine(string code, List<string> errors, string formula, decimal? calculated, decimal? preliminary, decimal? favor, IEnumerable<string> ids)
        {
            // Negative proposals block approval but are still recorded.
            if (preliminary is < 0) errors.Add("Importe negativo: requiere revisión específica");
            // ReviewedPayable is set only when no errors were collected; errors and ids are
            // de-duplicated.
            results.Add(new(code, s.Obligations.Single(o => o.Code == code).Name, calculated, preliminary, errors.Count == 0 ? preliminary : null, favor, errors.Count == 0 ? "Determinado revisable" : "Pendiente; propuesta no aprobada", errors.Distinct().ToArray(), ids.Distinct().ToArray()) { Formula = formula });
        }
        // Rows of these natures are left out of the ISR checks entirely.
        bool Otras(Pf612CashRow row) { var nature = s.Movements.Single(m => m.Key == row.Key).Nature; return nature is not ("Excluir" or "Otro ingreso" or "Inversión"); }
        // Flags received expense rows whose invoice usage starts with "I" or "D"; any such row
        // blocks ISR approval.
        bool Offsets(Pf612CashRow row) => row.Direction == "Recibido" && s.Movements.Single(m => m.Key == row.Key).Nature == "Gasto autorizado" && s.Dossier.Documents.Any(e => e.Document.Uuid == row.InvoiceUuid && (e.Document.Usage.StartsWith("I") || e.Document.Usage.StartsWith("D")));

        // Each obligation starts from its own Confirm list, so profile problems are repeated in
        // every obligation's pending list.
        var isrErrors = Confirm();
        if (ObligationApplies("ISR", isrErrors))
        {
            // Every eligibility question must be confirmed true with evidence; null and false both
            // block.
            foreach (var question in s.Questions) if (question.Confirmed != true || string.IsNullOrWhiteSpace(question.Evidence)) isrErrors.Add("Revisar " + question.Question);
            var isrCodes = new[] { "INCOME_YTD", "INCOME_ADDITIONAL", "INCOME_DECREASE", "DEDUCT_EXP_YTD", "PAYROLL_DEDUCT_YTD", "INVEST_DEDUCT_YTD", "PTU_PAID_YTD", "LOSS_UPDATED", "PREVIOUS_ACTUAL", "WITHHELD_YTD" };
            Reviewed(isrErrors, isrCodes);
            if (Has(false)) isrErrors.Add("Composición612 con plataformas625/renta606 pendiente; no duplicar ni confirmar hasta módulo de composición.");
            // ISR checks cover rows from every period in the paper, not only the current month,
            // because the calculation is cumulative.
            var isrRows = b.Cash.Where(Otras).ToArray(); Rows(isrErrors, isrRows, true);
            foreach (var row in isrRows.Where(r => r.Direction == "Emitido")) { var m = s.Movements.Single(x => x.Key == row.Key); if (m.Nature != "Actividad PF612" || string.IsNullOrWhiteSpace(m.ActivityLabel) || m.TransactionType is not ("Empresarial" or "Profesional") || m.CounterpartyKind is not ("PF" or "PM")) isrErrors.Add("Asignar actividad/operación/contraparte revisada: " + row.Key); }
            if (isrRows.Any(Offsets)) isrErrors.Add("Activo o deducción personal no es gasto íntegro612; clasificar y revisar.");
            // Every investment must have a period in the profile year, later periods included;
            // periods after the current one are then skipped. The rest need review, a deduction, a
            // criterion, an invoice-type asset document received by the profile RFC, and a
            // reviewed source decision.
            foreach (var i in s.Investments) { if (!DateTime.TryParseExact(i.Period, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var date) || date.Year != p.Year) isrErrors.Add("Periodo inversión inválido " + i.Period); if (string.CompareOrdinal(i.Period, p.Period) > 0) continue; if (!i.Reviewed || i.FiscalDeduction is null or < 0 || string.IsNullOrWhiteSpace(i.Criterion) || !s.Dossier.Documents.Any(e => e.Document.Uuid == i.AssetUuid && e.Document.Type == "I" && e.Document.ReceiverRfc == p.Rfc)) isrErrors.Add("Calendario inversión pendiente " + i.AssetUuid); var src = s.SourceDecisions.SingleOrDefault(d => d.Uuid == i.AssetUuid); if (src is not { Reviewed: true, Include: true, Vigence: "Vigente revisado" } || string.IsNullOrWhiteSpace(src.Reason)) isrErrors.Add("Fuente inversión pendiente " + i.AssetUuid); }
            // Two entries for the same asset and period would also collide in the revision keys,
            // so they are reported.
            if (s.Investments.GroupBy(i => (i.AssetUuid, i.Period)).Any(g => g.Count() > 1)) isrErrors.Add("Inversión/periodo duplicado.");
            // The rules are called only when all ten considered values exist; otherwise isr stays
            // null and the result carries no amounts.
            if (isrCodes.All(c => U(c).HasValue))
            {
                // Income is YTD + additional − decreases and deductions are expenses + payroll +
                // investments; e.g. 500000 + 0 − 10000 and 200000 + 50000 + 20000 give 490000 and
                // 270000. Argument errors from the rules become pending items instead of
                // propagating.
                try { isr = Pf612Rules.Calculate(p.Year, p.Month, U("INCOME_YTD")!.Value + U("INCOME_ADDITIONAL")!.Value - U("INCOME_DECREASE")!.Value, U("DEDUCT_EXP_YTD")!.Value + U("PAYROLL_DEDUCT_YTD")!.Value + U("INVEST_DEDUCT_YTD")!.Value, U("PTU_PAID_YTD")!.Value, U("LOSS_UPDATED")!.Value, U("WITHHELD_YTD")!.Value, U("PREVIOUS_ACTUAL")!.Value); }
                catch (ArgumentException ex) { isrErrors.Add(ex.Message); }
            }
            // Source ids combine every ISR row with the sources of all ISR-obligation captures.
            Determine("ISR", isrErrors, "ISR612 art106 acumulado: tarifa oficial año/mes sobre max0(I-D-PTU-pérdida limitada a utilidad positiva), menos ISR sufrido acumulado y provisionales anteriores REALES. Base agregada se expresa a centavos para buscar tramo; original/base previa y causado decimal conservados. Exceso de créditos informativo, sin saldo mensual/devolución ni pérdida creada. Diciembre provisional, no anual.", isr?.Caused, isr?.Payable, isr?.ExcessCredits, isrRows.SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }.Concat(r.RelatedSourceUuids ?? Array.Empty<string>())).Concat(s.Captures.Where(f => f.Obligation == "ISR").SelectMany(f => f.SourceUuids)));
        }
        // VAT is evaluated with its own error list, so ISR problems do not block it.
        var vatErrors = Confirm();
        if (ObligationApplies("IVA", vatErrors))
        {
            if (Has()) vatErrors.Add("Composición IVA con otras actividades pendiente; revisión fiscal antes de confirmar.");
            Reviewed(vatErrors, "VAT_OUT", "VAT_CREDIT", "VAT_SUFFERED", "VAT_CREDIT_PRIOR_RETAINED", "VAT_ADJUST_OUT", "VAT_ADJUST_CREDIT", "VAT_PRIOR_AVAILABLE"); Rows(vatErrors, b.Cash.Where(r => r.Period == p.Period), false); if (!s.CreditabilityReviewed) vatErrors.Add("Revisar acreditamiento art5/RMF3.13.18; pago, deducibilidad y retenciones previas"); if (U("VAT_BASE8") > 0 && !s.BorderStimulusReviewed) vatErrors.Add("IVA8%: confirmar estímulo y requisitos");
            // Arithmetic on nullable values: any missing input makes the result null. With output
            // 1600, credit 1000, suffered 200 and the rest 0, creditable is 400.
            var due = U("VAT_OUT") + U("VAT_ADJUST_OUT"); var net = due - U("VAT_CREDIT") - U("VAT_ADJUST_CREDIT"); var creditable = net - U("VAT_CREDIT_PRIOR_RETAINED") - U("VAT_SUFFERED"); var previous = U("VAT_PRIOR_AVAILABLE"); if (previous < 0) vatErrors.Add("Saldo IVA anterior negativo");
            // With creditable 400 and a prior balance of 150, payable is 250 and carry 0; with
            // creditable −300, payable is 0 and carry 300. Unused prior balance is not added to
            // carry.
            decimal? payableVat = creditable is null || previous is null ? null : Math.Max(0m, creditable.Value - previous.Value); decimal? carry = creditable is null ? null : Math.Max(0m, -creditable.Value);
            Determine("IVA", vatErrors, "IVA trasladado efectivo + ajuste - IVA acreditable revisado/ajuste - retenido/enterado previo legalmente acreditable - sufrido. Saldo anterior solo disponible no solicitado; no compensar ISR/nómina/enteros.", creditable, payableVat, carry, b.Cash.Where(r => r.Period == p.Period).SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }));
        }
        // Each withholding or payroll obligation passes its capture straight through as the
        // amount, with no further arithmetic.
        foreach (var (obligation, code) in new[] { ("IVA_RET", "VAT_RETAIN_OTHERS"), ("ISR_RET", "ISR_RETAIN_OTHERS"), ("SAL", "PAYROLL_SAL"), ("ASIM", "PAYROLL_ASIM") })
        {
            var errors = Confirm();
            if (!ObligationApplies(obligation, errors)) continue; Reviewed(errors, code); var capture = Field(s, code);
            if (obligation is "IVA_RET" or "ISR_RET") Rows(errors, b.Cash.Where(r => r.Period == p.Period && r.Direction == "Recibido"), false, obligation == "ISR_RET");
            else
            {
                // Every included payroll receipt must carry one of the regime codes the Rebase
                // mapping knows; any other value blocks both SAL and ASIM.
                var ns = (XNamespace)"http://www.sat.gob.mx/nomina12"; foreach (var pay in b.Current.Payroll.Where(n => s.SourceDecisions.Single(d => d.Uuid == n.Uuid).Include != false)) { var regime = (string)Pf612CashPaper.Xml(s.Dossier.Documents.Single(e => e.Document.Uuid == pay.Uuid)).Descendants(ns + "Nomina").Elements(ns + "Receptor").FirstOrDefault()?.Attribute("TipoRegimen"); switch (regime) { case "02": case "05": case "06": case "07": case "08": case "09": case "10": case "11": break; default: errors.Add("Clasificación nómina emitida pendiente: " + pay.Uuid); break; } }
            }
            // Unlike Rows, Single here throws when a capture source has no decision at all.
            if (obligation is "SAL" or "ASIM") foreach (var id in capture.SourceUuids) { var d = s.SourceDecisions.Single(x => x.Uuid == id); if (d is not { Reviewed: true, Include: true, Vigence: "Vigente revisado" } || d.Reason.Length == 0) errors.Add("Revisar nómina fuente: " + id); }
            Determine(obligation, errors, "Entero propio de retención a terceros; nunca acreditamiento ISR/IVA propio ni compensación cruzada.", capture.Considered, capture.Considered, null, capture.SourceUuids);
        }

        // When the rental module owns VAT for this profile, the IVA result stays informative only.
        if (Rental606VatOwnership.Owns(p))
        {
            // Un solo IVA real se conserva solo en expediente606; aquí queda como informativo con rutas en su expediente por separado.
            int ivaIndex = results.FindIndex(o => o.Code == "IVA");
            // Clearing ReviewedPayable also makes the overall total null below.
            if (ivaIndex >= 0) { results[ivaIndex] = results[ivaIndex] with { ReviewedPayable = null, Pending = results[ivaIndex].Pending.Concat(new[] { "IVA compuesto606+612/625 pertenece al expediente Arrendamiento606 abierto; no confirmar un segundo IVA ni aplicar gasto/retención/saldo dos veces." }).ToArray() }; }
        }
        // The revision log is written even when results are pending.
        RecordRevision(s);
        // The total is given only when every result has a reviewed payable; any pending obligation
        // makes it null.
        return new(context, s.RuleVersion, results, results.All(r => r.ReviewedPayable is not null) ? results.Sum(r => r.ReviewedPayable) : null) { Warnings = warnings, Arithmetic = isr };
    }

    /// <summary>
    /// Keeps a keyed audit trail: each capture, decision, movement, note, investment, question and
    /// obligation gets its own serialized entry, and a hash of the whole session marks any change.
    /// </summary>
    public static void RecordRevision(Pf612WorkingSession s)
    {
        // The plan includes each document's UUID and stored SHA-256, so a changed document changes
        // the hash even when no entry differs.
        string plan = JsonSerializer.Serialize(new { s.Flavor, s.RuleVersion, s.Captures, s.SourceDecisions, s.Movements, s.Notes, s.Investments, s.Questions, s.Obligations, s.ProfileConfirmed, s.CoverageReviewed, s.CreditabilityReviewed, s.BorderStimulusReviewed, s.Responsible, s.ReviewEvidence, s.RegimeFromPeriod, s.RegimeToPeriod, Evidence = s.Dossier.Documents.Select(e => new { e.Document.Uuid, e.Sha256 }) });
        var entries = new Dictionary<string, string>();
        // The indexer overwrites, so items sharing a key keep only the last one.
        void Entry(string key, object value) => entries[key] = JsonSerializer.Serialize(value);
        // Capture entries leave out Concept and Source, so changing only the description logs
        // nothing per field.
        foreach (var f in s.Captures) Entry("Campo:" + f.Code, new { f.XmlValue, f.ManualValue, f.Adjustment, f.Reviewed, f.Reason, f.SourceUuids }); foreach (var d in s.SourceDecisions) Entry("Fuente:" + d.Uuid, d); foreach (var m in s.Movements) Entry("Movimiento:" + m.Key, m); foreach (var n in s.Notes) Entry("Nota:" + n.Uuid, n); foreach (var i in s.Investments) Entry("Inversión:" + i.AssetUuid + ":" + i.Period, i); foreach (var q in s.Questions) Entry("Elegibilidad:" + q.Code, q); foreach (var o in s.Obligations) Entry("Obligación:" + o.Code, o);
        Entry("Perfil", new { s.ProfileConfirmed, s.CoverageReviewed, s.CreditabilityReviewed, s.BorderStimulusReviewed, s.Responsible, s.ReviewEvidence, s.RegimeFromPeriod, s.RegimeToPeriod });
        string at = DateTimeOffset.UtcNow.ToString("O");
        // New keys log "Sin registro" as the previous value; changed ones log before and after
        // with the responsible name.
        foreach (var e in entries) { if (!s.RevisionEntries.TryGetValue(e.Key, out var before) || before != e.Value) s.History.Add(at + " Responsable=" + s.Responsible + " " + e.Key + " Antes=" + (before ?? "Sin registro") + " Después=" + e.Value); }
        // Keys present last time but absent now are logged as removed with their last value.
        foreach (var removed in s.RevisionEntries.Keys.Except(entries.Keys)) s.History.Add(at + " Responsable=" + s.Responsible + " Retirado " + removed + " Antes=" + s.RevisionEntries[removed]);
        // The snapshot entries are replaced before the hash comparison; the hash line is appended
        // only when the whole plan differs from the stored fingerprint.
        s.RevisionEntries = entries; string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plan))); if (hash != s.RevisionSnapshot) { s.History.Add(DateTimeOffset.UtcNow.ToString("O") + " Entradas/revisiones modificadas; huella " + hash); s.RevisionSnapshot = hash; }
    }

    /// <summary>
    /// Forces a full re-review: values, reasons, manual amounts and obligation applicability stay,
    /// but every review flag is cleared.
    /// </summary>
    public static void Invalidate(Pf612WorkingSession s)
    {
        s.ProfileConfirmed = s.CoverageReviewed = s.CreditabilityReviewed = s.BorderStimulusReviewed = false;
        foreach (var f in s.Captures) f.Reviewed = false;
        // Questions go back to unanswered (null), not to false.
        foreach (var q in s.Questions) q.Confirmed = null;
        foreach (var d in s.SourceDecisions) d.Reviewed = false;
        foreach (var m in s.Movements) m.IsrReviewed = m.VatReviewed = m.CashReviewed = false;
        foreach (var n in s.Notes) n.Reviewed = false;
        foreach (var i in s.Investments) i.Reviewed = false;
    }
}
