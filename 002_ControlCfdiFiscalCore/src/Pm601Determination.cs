/*
 * Builds and runs a monthly tax determination for a Mexican legal entity (persona moral, regime
 * 601) from imported CFDI XML documents. Create seeds a session with one decision per relevant
 * document, the obligations and the input fields, then calls Rebase. Rebase derives a documentary
 * paper through Pm601Extraction and preloads field amounts from it. Calculate re-runs Rebase, logs
 * changes through RecordRevision, validates every document, field and obligation, and computes
 * ISR, IVA and withholding results. ChangeSources rebuilds a session for new XML and carries the
 * user's captures forward, so the session is the shared mutable state that every step reads and
 * writes.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>Motor PM 601.</summary>
public static class Pm601Determination
{
    /// <summary>
    /// Re-parses the stored original XML bytes on each call, with DTDs prohibited, no resolver and
    /// a character cap tied to CfdiReader.MaxFileBytes. The null-forgiving Root assumes the bytes
    /// hold a document element.
    /// </summary>
    public static System.Xml.Linq.XElement Xml(ImportedDocument doc)
    {
        using var stream = new MemoryStream(doc.OriginalXml);
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes };
        using var reader = System.Xml.XmlReader.Create(stream, settings);
        return System.Xml.Linq.XDocument.Load(reader).Root!;
    }

    /// <summary>
    /// Builds a fresh session for a dossier; captures and review flags start empty, and the
    /// preloaded amounts come from the final Rebase.
    /// </summary>
    public static Pm601Session Create(Dossier dossier)
    {
        var s = new Pm601Session { Dossier = dossier, RuleVersion = Pm601Session.RulesFor(dossier.Profile.Year) };
        // Documents whose direction is "RFC ajeno" get no decision row, so later steps that look
        // decisions up by UUID only ever see the remaining documents.
        foreach (var d in dossier.Documents.Where(e => e.Document.Direction(dossier.Profile) is not "RFC ajeno"))
        {
            // Only payroll ("N") documents are parsed again to read TipoRegimen from the payroll
            // Receptor; any other type yields null.
            var regime = d.Document.Type == "N" ? Xml(d).Descendants(N + "Receptor").FirstOrDefault()?.Attribute("TipoRegimen")?.Value : null;
            // Regime "02" maps to Salarios and a numeric regime from 05 to 11 maps to Asimilados,
            // so "09" gives Asimilados. Anything else, including null, leaves the category empty
            // for the user to classify.
            s.Documents.Add(new() { Uuid = d.Document.Uuid, Archivo = d.FileName, Tipo = d.Document.TypeLabel, NominaCategoria = regime == "02" ? "Salarios" : int.TryParse(regime, out var n) && n is >= 5 and <= 11 ? "Asimilados" : "" });
        }
        // The codes added here are the keys that Calculate's Apply and ChangeSources look up with
        // Single, so each must appear exactly once.
        foreach (var (code, name) in new[] { ("ISR", "ISR propio PM 601"), ("IVA", "IVA propio"), ("SAL", "ISR retenciones salarios"), ("ASIM", "ISR retenciones asimilados"), ("IVARET", "IVA retenido por este RFC a enterar"), ("ISRRET", "Otras retenciones ISR efectuadas") })
            s.Obligations.Add(new() { Codigo = code, Obligacion = name });
        // ISR inputs. Only INCOME_MONTH is ever preloaded by Rebase; the other codes start without
        // a preload, so Calculate requires a capture motive for them.
        foreach (var (code, label, obligation, source) in new[] {
            ("INCOME_MONTH", "Ingresos facturados mes · SubTotal", "ISR", "I emitidos PUE/PPD por emisión, candidatos de vigencia local desconocida; NO restar descuento/E"),
            ("INCOME_PREVIOUS", "Ingresos nominales declarados previos acumulados", "ISR", "Captura de declaraciones anteriores; no se infiere de facturas anteriores"),
            ("INCOME_ADD", "Adiciones nominales del mes", "ISR", "Captura con supuesto LISR y soporte: entrega/exigibilidad, ganancia, intereses u otros procedentes"),
            ("INCOME_REDUCE", "Disminuciones nominales del mes", "ISR", "Captura con supuesto SAT/LISR; no usar descuento/E genérico ni deducciones corrientes"),
            ("COEFFICIENT", "Coeficiente proporcional (0.1000=10%)", "ISR", "Captura de anual/antecedente revisado; máximo cuatro decimales"),
            ("PTU_PAID", "PTU efectivamente pagada en este ejercicio", "ISR", "Aplicación mayo-diciembre en octavas partes acumuladas, con tope de utilidad"),
            ("MEMBER_ADVANCES", "Anticipos a miembros procedentes acumulados", "ISR", "Solo art.94-II/LISR14 cuando procedan; capturar cero explícito si no aplica"),
            ("LOSSES_APPLIED", "Pérdidas previas actualizadas a aplicar", "ISR", "Captura de importe aplicado y actualización externa sustentada; no actualización inventada"),
            ("ISR_PREVIOUS", "Pagos provisionales previos realmente pagados", "ISR", "Mismo ejercicio; enero debe ser cero"),
            ("ISR_ART54", "ISR retenido elegible art.54 acumulado", "ISR", "No es ISR retenido a trabajadores ni a proveedores"),
            ("ISR_CREDITS", "Otros créditos/estímulos ISR sustentados", "ISR", "Captura con fundamento y autorización cuando proceda; no se infieren del XML"),
        }) s.Fields.Add(new() { Codigo = code, Concepto = label, Obligacion = obligation, Fuente = source });
        // The suffixes "16", "8", "0" and "EX" must match the ones Rebase iterates, because the
        // field codes are built by concatenation.
        foreach (var rate in new[] { "16", "8", "0", "EX" })
        {
            s.Fields.Add(new() { Codigo = "VAT_BASE" + rate, Concepto = "Base actividades IVA " + rate, Obligacion = "IVA", Fuente = "Propuesta documental PUE + REP DR por FechaPago, sin sumar P/DR; confirmar cobro efectivo" });
            s.Fields.Add(new() { Codigo = "VAT_OUT" + rate, Concepto = "IVA causado " + rate, Obligacion = "IVA", Fuente = "Propuesta documental; tasa 8% requiere soporte de estímulo, exento/cero son distintos" });
        }
        // The obligation is derived from the code prefix. VAT_WITHHOLD goes to IVARET,
        // ISR_WITHHOLD to ISRRET, PAYROLL_* to SAL or ASIM, INCOME_* or ISR_* to ISR, and
        // everything else to IVA.
        foreach (var (code, label, source) in new[] {
            ("VAT_CREDITABLE", "IVA acreditable considerado", "Precarga potencial recibida PUE+REP; revisar art.5: pago, deducibilidad, uso, proporción, inversiones, importación y retenciones enteradas"),
            ("VAT_RETAINED_OTHERS", "IVA que terceros retuvieron a este RFC", "Emitidos; distinto del IVA que este RFC retiene a proveedores"),
            ("VAT_CHARGES", "Otros cargos IVA aprobados", "Captura legal sustentada; no sumar automáticamente notas/créditos"),
            ("VAT_CREDITS", "Otros créditos IVA aprobados", "Captura legal sustentada, sin duplicar IVA acreditable o saldo previo"),
            ("VAT_PRIOR_AVAILABLE", "Saldo previo IVA disponible procedente", "Origen, periodo, uso y ausencia de solicitud de devolución revisados"),
            ("VAT_PRIOR_APPLY", "Saldo previo IVA a aplicar", "Solo hasta cargo actual y saldo disponible; no compensar retenciones"),
            ("PAYROLL_SAL", "ISR sugerido salarios", "Nómina emitida por FechaPago; editable contra registros con motivo"),
            ("PAYROLL_ASIM", "ISR sugerido asimilados", "Nómina emitida por FechaPago; editable contra registros con motivo"),
            ("VAT_WITHHOLD", "IVA retenido por este RFC a enterar", "Recibidos efectivamente pagados; entero separado sin compensar IVA propio"),
            ("ISR_WITHHOLD", "Otras retenciones ISR efectuadas a enterar", "Captura revisada por concepto/fundamento; no mezclar ISR propio ni nómina")}) s.Fields.Add(new() { Codigo = code, Concepto = label, Obligacion = code is "VAT_WITHHOLD" ? "IVARET" : code is "ISR_WITHHOLD" ? "ISRRET" : code.StartsWith("PAYROLL", StringComparison.Ordinal) ? (code.EndsWith("SAL", StringComparison.Ordinal) ? "SAL" : "ASIM") : code.StartsWith("INCOME", StringComparison.Ordinal) || code.StartsWith("ISR", StringComparison.Ordinal) ? "ISR" : "IVA", Fuente = source });
        // Rebase needs the Documents and Fields lists added above, because it looks up decisions
        // and fields by key.
        Rebase(s);
        return s;
    }

    /// <summary>
    /// Rebuilds the extraction over the dossier without the documents the user excluded or marked
    /// as cancelled or substituted, with every manual input left empty. It then appends PUE tax
    /// lines that have a captured cash date or period.
    /// </summary>
    public static Pm601Paper DocumentaryPaper(Pm601Session s)
    {
        // The UUID set is case-insensitive, so a user decision excludes a document even when the
        // UUID casing differs between sources.
        var removed = s.Documents.Where(d => d.Incluir is false || d.Vigencia is "Cancelado" or "Sustituido").Select(d => d.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var paper = Pm601Extraction.Build(new Dossier { Profile = s.Dossier.Profile, Documents = s.Dossier.Documents.Where(e => !removed.Contains(e.Document.Uuid)).ToList(), Outcomes = s.Dossier.Outcomes }, new Pm601Inputs(null, null, null, null, null, ""));
        // Only PUE candidates with a resolvable cash period are appended. Their Source starts with
        // "PUE", so CashTaxCandidates, which re-reads only "REP" lines from the paper, never
        // counts them twice.
        paper.Taxes.AddRange(CashTaxCandidates(s, paper).Where(t => t.Source.StartsWith("PUE") && PueCashPeriod(s.Documents.Single(d => d.Uuid == t.Uuid)) is not null));
        return paper;
    }

    /// <summary>
    /// Returns the paper's REP tax lines followed by concept-level tax lines from PUE income
    /// invoices, converted to pesos. Each PUE invoice is dated by its cash period when one is
    /// captured and by its issue date otherwise.
    /// </summary>
    internal static Pm601Tax[] CashTaxCandidates(Pm601Session s, Pm601Paper paper)
    {
        var p = s.Dossier.Profile;
        var taxes = new List<Pm601Tax>();
        foreach (var e in paper.Dossier.Documents.Where(e => e.Document.Type == "I" && e.Document.PaymentMethod == "PUE" && e.Document.Direction(p) is not "RFC ajeno" && !paper.Excluded.Contains(e.Document.Uuid)))
        {
            // Single throws if a non-excluded document has no decision row, so the session and the
            // dossier must hold the same set of documents.
            var decision = s.Documents.Single(d => d.Uuid == e.Document.Uuid);
            var period = PueCashPeriod(decision);
            // An invoice counts in the period where the user says it was paid. For example, an
            // invoice issued in one month but marked as collected in the profile month is
            // included, and the reverse case is skipped.
            if (period is not null ? !p.Contains(period.Value) : !p.Contains(e.Document.IssuedAt)) continue;
            // The rate falls back from 1 for MXN to the user's payment exchange rate when it is
            // positive, then to the invoice's own rate. A null rate makes the converted base and
            // amount null, and Mxn then treats the whole group as unknown.
            var rate = e.Document.Currency == "MXN" ? 1m : decision.TipoCambioPagoPue is > 0 ? decision.TipoCambioPagoPue : OfficialRate(e.Document);
            foreach (var t in e.Document.Taxes.Where(t => t.Level == "Concepto"))
                taxes.Add(new("PUE propuesto; confirmar pago", e.Document.Uuid, "", e.Document.Direction(p), period ?? e.Document.IssuedAt, e.Document.Currency, t.Kind, t.Tax, t.Factor, t.Rate, t.Base * rate, t.Amount * rate, decision.PagoPueCompleto == true ? "Pago completo declarado por usuario" : "Fecha/pago pendiente; no prueba de cobro", decision.FechaCobroPagoPue is null && period is not null ? decision.PeriodoCobroPagoPue : ""));
        }
        // REP lines come first, then the PUE lines, in document order.
        return paper.Taxes.Where(t => t.Source.StartsWith("REP")).Concat(taxes).ToArray();
    }

    /// <summary>
    /// Recomputes every preloaded amount and its source UUIDs from the current decisions, leaving
    /// captures, adjustments and motives untouched.
    /// </summary>
    public static void Rebase(Pm601Session s)
    {
        var paper = DocumentaryPaper(s);
        var p = s.Dossier.Profile;
        // Any change in the preloaded amount or in the UUID list clears the field's confirmation,
        // which forces a new review before Calculate accepts the field.
        void Precarga(string code, decimal? amount, IEnumerable<string> ids)
        {
            var field = s.Fields.Single(f => f.Codigo == code);
            var uuids = ids.Where(id => id.Length > 0).Distinct().ToArray();
            if (field.Precargado != amount || !(field.Uuids ?? Array.Empty<string>()).SequenceEqual(uuids)) field.Confirmado = false;
            field.Precargado = amount;
            field.Uuids = uuids;
        }
        // Collects both the tax line's UUID and its linked invoice UUID, so REP lines credit both
        // the payment and the invoice.
        static string[] Ids(IEnumerable<Pm601Tax> taxes) => taxes.SelectMany(t => new[] { t.Uuid, t.InvoiceUuid }).Where(id => id.Length > 0).Distinct().ToArray();
        // Counts income invoices issued by this RFC to a different receiver, dated in the period,
        // with PUE or PPD. PPD invoices are included here by issue date, not by payment.
        var incomes = paper.Dossier.Documents.Where(e => !paper.Excluded.Contains(e.Document.Uuid) && e.Document.Type == "I" && e.Document.IssuerRfc == p.Rfc && e.Document.ReceiverRfc != p.Rfc && p.Contains(e.Document.IssuedAt) && e.Document.PaymentMethod is "PUE" or "PPD").ToArray();
        // The sum uses Subtotal times the peso rate with no discount subtracted. One
        // foreign-currency invoice without a rate makes the whole preload null rather than a
        // partial total.
        Precarga("INCOME_MONTH", incomes.Length == 0 || incomes.Any(e => RateToMxn(e.Document) is null) ? null : incomes.Sum(e => e.Document.Subtotal * RateToMxn(e.Document)), incomes.Select(e => e.Document.Uuid));
        var cash = CashTaxCandidates(s, paper);
        // The rate -1 is only a placeholder for the exempt row, whose filter checks Factor
        // "Exento" instead of the rate.
        foreach (var (suffix, rate) in new[] { ("16", .16m), ("8", .08m), ("0", 0m), ("EX", -1m) })
        {
            var values = cash.Where(t => t.Direction == "Emitido" && t.Tax == "002" && t.Kind == "Traslado" && (suffix == "EX" ? t.Factor == "Exento" : t.Factor == "Tasa" && t.Rate == rate)).ToArray();
            var ids = Ids(values);
            // Exempt lines carry no tax, so VAT_OUTEX is preloaded as 0 when any exempt line
            // exists. With no exempt lines, Mxn on an empty set returns null.
            Precarga("VAT_BASE" + suffix, Mxn(values, true), ids); Precarga("VAT_OUT" + suffix, suffix == "EX" && values.Length > 0 ? 0m : Mxn(values), ids);
        }
        // Creditable IVA is every non-exempt IVA transfer on received documents, at any rate, with
        // no further filtering here.
        var received = cash.Where(t => t.Direction == "Recibido" && t.Tax == "002" && t.Kind == "Traslado" && t.Factor != "Exento").ToArray();
        Precarga("VAT_CREDITABLE", Mxn(received), Ids(received));
        foreach (var (code, dir) in new[] { ("VAT_RETAINED_OTHERS", "Emitido"), ("VAT_WITHHOLD", "Recibido"), ("ISR_WITHHOLD", "Recibido") })
        {
            // Tax "001" selects ISR and "002" selects IVA. Both spellings of the withholding kind
            // are accepted.
            var values = cash.Where(t => t.Direction == dir && t.Tax == (code == "ISR_WITHHOLD" ? "001" : "002") && t.Kind is "Retencion" or "Retención").ToArray();
            Precarga(code, Mxn(values), Ids(values));
        }
        foreach (var (code, category) in new[] { ("PAYROLL_SAL", "Salarios"), ("PAYROLL_ASIM", "Asimilados") })
        {
            // Payroll is matched by the session's category, so a user reclassification moves a
            // receipt between the two payroll fields.
            var docs = s.Documents.Where(d => d.NominaCategoria == category).Select(d => d.Uuid).ToHashSet();
            var values = paper.Payroll.Where(n => docs.Contains(n.Uuid)).ToArray();
            // One receipt with unknown withheld ISR nulls the whole suggestion; no receipts also
            // gives null.
            Precarga(code, values.Length > 0 && values.All(n => n.WithheldIsr is not null) ? values.Sum(n => n.WithheldIsr) : null, values.Select(n => n.Uuid));
        }
    }

    /// Determinación reproducible. Todo importe cerrado requiere revisión y obligación aplicable.
    public static Pm601FullResult Calculate(Pm601Session s)
    {
        // Rebase runs first so that RecordRevision logs the newest preloads and any confirmations
        // they cleared.
        Rebase(s);
        RecordRevision(s);
        var p = s.Dossier.Profile; var global = new List<string>();
        // Global messages are prepended to every obligation's errors, so any of them marks all
        // obligations as pending.
        if (p.Kind != TaxpayerKind.PersonaMoral || p.Validate() is not null) global.Add("RFC/periodo PM inválido");
        if (p.Year is not (2025 or 2026) || s.RuleVersion != Pm601Session.RulesFor(p.Year)) global.Add("Ejercicio/versión de reglas incompatible: solo 2025/2026 ordinarios, sin reasignación automática");
        if (!s.StandardGeneralConfirmed) global.Add("Confirmar PM general ordinaria; primer/segundo ejercicio especial, fusión, escisión, liquidación y regímenes especiales fuera de motor estándar");
        if (!s.CoverageReviewed || !s.ExceptionsReviewed || string.IsNullOrWhiteSpace(s.Responsable) || string.IsNullOrWhiteSpace(s.RevisionSoporte)) global.Add("Falta revisión de cobertura, notas/sustituciones/cancelaciones/moneda y responsable/soporte");
        var documentary = DocumentaryPaper(s);
        // An included document that the extraction excludes because of a conflict or an
        // incompatible regime is also listed in this "Fuente incluida" message, which additionally
        // blocks the final payable in Apply.
        foreach (var d in s.Documents.Where(d => d.Incluir is true && documentary.Excluded.Contains(d.Uuid))) global.Add("Fuente incluida con conflicto/régimen incompatible: " + d.Uuid);
        foreach (var d in s.Documents)
        {
            // A document that is not reviewed, undecided or without a motive is reported once
            // here, and its validity is not checked until those are resolved.
            if (d.Revisado is not true || d.Incluir is null || string.IsNullOrWhiteSpace(d.MotivoSoporte)) global.Add("Revisar documento " + d.Uuid);
            else if (d.Incluir is true && d.Vigencia is not "Vigente revisado") global.Add("Vigencia no resuelta de documento incluido " + d.Uuid);
        }
        var results = new List<Pm601ObligationResult>();
        // Validates a field's considered value and returns it even when errors were added, so the
        // arithmetic can still produce a provisional figure.
        decimal? Amount(string code, List<string> errors)
        {
            var field = s.Fields.Single(f => f.Codigo == code);
            var value = field.Considerado;
            if (!field.Confirmado || value is null) errors.Add(field.Concepto + ": falta dato/confirmación");
            // Money must have at most two decimals. 10.005 fails because rounding changes it,
            // while the coefficient is exempt and is checked separately at four decimals.
            if (code != "COEFFICIENT" && value is { } money && decimal.Round(money, 2) != money) errors.Add(field.Concepto + ": considerado monetario requiere máximo dos decimales; conserva fuente exacta y documenta el redondeo");
            // Lifted comparisons with null are false, so a missing value is reported only by the
            // confirmation check above.
            if (value < 0 || value > 1_000_000_000_000m) errors.Add(field.Concepto + ": importe fuera de rango");
            // A motive is required whenever the user captured a value, applied a non-zero
            // adjustment, or the field had no preload at all.
            if ((field.Captura is not null || (field.Ajuste ?? 0m) != 0m || field.Precargado is null) && string.IsNullOrWhiteSpace(field.Motivo)) errors.Add(field.Concepto + ": falta motivo/soporte de captura o ajuste");
            return value;
        }
        // Runs one obligation's calculation and records a result row. The amount columns are kept
        // only when there are no errors, global ones included.
        void Apply(string code, Func<List<string>, (decimal? ResultBefore, decimal? RatioBefore, decimal? Credits, decimal? Payable, decimal? Balance, string Explanation)> calculate)
        {
            var obligation = s.Obligations.Single(o => o.Codigo == code);
            // "Not applicable" is accepted only when it comes with a motive. Aplica false without
            // a motive falls through and is reported as unconfirmed.
            if (obligation.Aplica is false && obligation.Motivo.Length > 0) { results.Add(new(code, obligation.Obligacion, "No aplica confirmado", null, null, null, null, null, "", obligation.Motivo, null)); return; }
            var errors = new List<string>(); if (obligation.Aplica is not true) errors.Add("Confirma si aplica esta obligación y su motivo");
            var (a, ratio, credits, payable, balance, explanation) = calculate(errors);
            // The final payable is computed before the global messages are merged. It survives
            // general review gaps, but not a conflicting included source, an incompatible rule set
            // or any error of the obligation itself.
            var finalPayable = errors.Count == 0 && !global.Any(g => g.StartsWith("Fuente incluida con conflicto", StringComparison.Ordinal) || g.StartsWith("Ejercicio/versión", StringComparison.Ordinal)) ? payable : null;
            errors.InsertRange(0, global); results.Add(new(code, obligation.Obligacion, errors.Count == 0 ? "Determinado revisable" : "Pendiente", errors.Count == 0 ? a : null, errors.Count == 0 ? ratio : null, errors.Count == 0 ? credits : null, errors.Count == 0 ? payable : null, errors.Count == 0 ? balance : null, explanation, string.Join(" | ", errors.Distinct()), finalPayable));
        }
        Apply("ISR", errors =>
        {
            // Before May, PTU_PAID is forced to 0 and skips validation, because no eighths are
            // applied yet.
            var isr = new Dictionary<string, decimal?>(); foreach (var c in Pm601Determination.IsrCodes) isr[c] = c == "PTU_PAID" && p.Month < 5 ? 0m : Amount(c, errors);
            // The coefficient must come from one of the five previous years. For 2026, only 2021
            // through 2025 are accepted.
            if (s.CoefficientYear is null || s.CoefficientYear >= p.Year || s.CoefficientYear < p.Year - 5 || string.IsNullOrWhiteSpace(s.CoefficientSource)) errors.Add("Falta origen/año válido del coeficiente (anual/antecedente hasta cinco ejercicios)");
            if (isr["COEFFICIENT"] is { } checkCoeff && Math.Round(checkCoeff, 4) != checkCoeff) errors.Add("Coeficiente: máximo cuatro decimales");
            // A reduced coefficient is valid only from July to December, when the current month is
            // at or after the authorized starting month and the authorization text is present.
            if (s.ReducedCoefficient && (p.Month < 7 || s.ReducedFromMonth is null || s.ReducedFromMonth is < 7 or > 12 || p.Month < s.ReducedFromMonth.Value || s.ReducedAuthorization.Length == 0)) errors.Add("Coeficiente reducido requiere autorización y mes cubierto del segundo semestre");
            if (p.Month == 1 && (isr["INCOME_PREVIOUS"] != 0 || isr["ISR_PREVIOUS"] != 0)) errors.Add("Enero: ingresos y pagos de meses anteriores del mismo ejercicio deben ser cero");
            // Nullable arithmetic means any missing input makes the nominal income null, and every
            // later figure becomes null too.
            var nominal = isr["INCOME_PREVIOUS"] + isr["INCOME_MONTH"] + isr["INCOME_ADD"] - isr["INCOME_REDUCE"]; if (nominal < 0) errors.Add("Disminuciones exceden ingresos nominales disponibles");
            // PTU is applied in cumulative eighths from May. With month 7 and PTU 80,000, the
            // deduction is 80,000/8×3 = 30,000, capped at the proportional profit.
            var proportional = nominal * isr["COEFFICIENT"]; decimal? ptuDeduction = proportional is { } income && isr["PTU_PAID"] is { } ptu ? Math.Min(income, ptu / 8m * Math.Max(0, p.Month - 4)) : null;
            // The profit is floored at zero before losses are compared, so losses above the
            // remaining profit are reported as an error.
            var result = proportional - ptuDeduction - isr["MEMBER_ADVANCES"]; if (result is { }) result = Math.Max(0, result.Value); if (isr["LOSSES_APPLIED"] > result) errors.Add("Pérdida aplicada supera utilidad disponible; captura solo importe actualizado procedente");
            result -= isr["LOSSES_APPLIED"];
            // The 30% is rounded to cents, away from zero. A profit of 100,000.05 gives
            // 30,000.015, which becomes 30,000.02.
            decimal? ratioBefore = result is null ? null : Math.Round(result.Value * .30m, 2, MidpointRounding.AwayFromZero);
            var credits = isr["ISR_PREVIOUS"] + isr["ISR_ART54"] + isr["ISR_CREDITS"]; var balanceIsr = ratioBefore - credits;
            // A negative ISR balance becomes a payable of zero. The ISR row carries no separate
            // balance.
            decimal? payableIsr = balanceIsr is { } balance ? Math.Max(0, balance) : null;
            return (result, ratioBefore, credits, payableIsr, null, "Nominales acumulados×coeficiente − PTU min(utilidad,PTU pagada×meses mayo-diciembre/8) − anticipos procedentes − pérdidas aplicadas; 30%; menos pagos previos/art54/créditos sustentados; piso cero");
        });
        Apply("IVA", errors =>
        {
            // The paper is rebuilt here so that the REP status checks reflect the current
            // inclusion decisions.
            var vatPaper = Pm601Determination.DocumentaryPaper(s);
            if (vatPaper.Payments.Any(pay => !pay.Status.StartsWith("Vinculado", StringComparison.Ordinal))) errors.Add("REP con vínculo/saldos/moneda pendiente: completa fuentes o excluye con motivo antes de determinar IVA");
            if (vatPaper.Taxes.Any(t => t.Source.StartsWith("REP") && t.Status.Contains("Parcialidad repetida"))) errors.Add("REP con parcialidad repetida: revisar/excluir variante; no puede cerrarse IVA con doble pago");
            // A dictionary keyed by code; Amount is called for every code up front, so every IVA
            // field must be confirmed even when it is zero.
            var vat = Pm601Determination.VatCodes.Concat(new[] { "VAT_BASE16", "VAT_BASE8", "VAT_BASE0", "VAT_BASEEX" }).ToDictionary(c => c, c => Amount(c, errors));
            foreach (var doc in s.Dossier.Documents.Where(e => e.Document.Type == "I" && e.Document.PaymentMethod == "PUE"))
            {
                var decision = s.Documents.SingleOrDefault(d => d.Uuid == doc.Document.Uuid);
                // Each included PUE income invoice needs a cash date or period, a declared full
                // payment and, if it is not in MXN, a positive payment exchange rate. Partial PUE
                // payments are left out of the standard calculation.
                if (decision?.Incluir == true && (PueCashPeriod(decision) is null || decision.PagoPueCompleto is not true || (doc.Document.Currency != "MXN" && (decision.TipoCambioPagoPue is null || decision.TipoCambioPagoPue <= 0))))
                    errors.Add("PUE: confirmar fecha o periodo yyyy-MM con soporte, pago completo y tipo de cambio del pago si no es MXN de " + doc.Document.Uuid + "; PUE parcial requiere revisión especializada y queda fuera de cálculo automático estándar");
                // When both a date and a period are captured, the date's year and month must equal
                // the period text.
                if (decision?.FechaCobroPagoPue is { } date && decision.PeriodoCobroPagoPue.Length > 0 && date.ToString("yyyy-MM", CultureInfo.InvariantCulture) != decision.PeriodoCobroPagoPue)
                    errors.Add("PUE: fecha y periodo declarados son incompatibles: " + doc.Document.Uuid);
            }
            if (!s.CashReviewed || !s.CreditabilityReviewed) errors.Add("Falta revisión de cobros/pagos efectivos y acreditamiento art.5 (importación, proporción, inversiones, retenciones enteradas)");
            if (vat["VAT_PRIOR_AVAILABLE"] > 0 && !s.PriorCreditReviewed) errors.Add("Saldo anterior: falta revisión de origen/uso/devolución");
            // The zero-rate and exempt output IVA figures must be zero. A null value also differs
            // from 0 and triggers this message, alongside the missing-data message.
            var outTotal = vat["VAT_OUT16"] + vat["VAT_OUT8"] + vat["VAT_OUT0"] + vat["VAT_OUTEX"]; if (vat["VAT_OUT0"] != 0 || vat["VAT_OUTEX"] != 0) errors.Add("Actividades cero/exentas no deben producir IVA causado");
            var vatNet = outTotal - vat["VAT_CREDITABLE"] - vat["VAT_RETAINED_OTHERS"] + vat["VAT_CHARGES"] - vat["VAT_CREDITS"];
            decimal? vatPayable = vatNet is { } credits ? Math.Max(0, credits) : null;
            // Prior credit can be applied up to the current payable and up to the available
            // balance. A null comparison adds no error here.
            if (vat["VAT_PRIOR_APPLY"] > vatPayable || vat["VAT_PRIOR_APPLY"] > vat["VAT_PRIOR_AVAILABLE"]) errors.Add("Saldo anterior aplicado excede cargo actual o saldo disponible");
            var baseTotal = vat["VAT_BASE16"] + vat["VAT_BASE8"] + vat["VAT_BASE0"] + vat["VAT_BASEEX"];
            var vatConsidered = vat["VAT_CREDITABLE"] + vat["VAT_RETAINED_OTHERS"] + vat["VAT_CREDITS"] + vat["VAT_PRIOR_APPLY"];
            // The current refund balance is kept separate from the payable. A net of -5,000 gives
            // a payable of 0 and a refund balance of 5,000.
            var vatBalance = vatPayable - vat["VAT_PRIOR_APPLY"]; decimal? vatRefundBalance = vatNet is { } value ? Math.Max(0, -value) : null;
            return (baseTotal, outTotal, vatConsidered, vatBalance, vatRefundBalance, "IVA causado − acreditable − IVA retenido por terceros + cargos sustentados − otros créditos; saldo previo hasta cargo y disponible. Saldo a favor corriente separado");
        });
        // Each withholding obligation only passes through its reviewed field: ratio and payable
        // both equal the considered amount, and credits are 0.
        foreach (var (obligation, field) in new[] { ("SAL", "PAYROLL_SAL"), ("ASIM", "PAYROLL_ASIM"), ("IVARET", "VAT_WITHHOLD"), ("ISRRET", "ISR_WITHHOLD") }) Apply(obligation, errs =>
        {
            var a = Amount(field, errs);
            if (obligation is "SAL" or "ASIM") { if (!s.PayrollReviewed) errs.Add("Confirmar salarios/asimilados, subsidio, reversiones, sustituciones y ajuste anual contra registros"); if (s.Documents.Any(d => d.Tipo == "Nómina" && d.Incluir is true && d.NominaCategoria is not ("Salarios" or "Asimilados"))) errs.Add("Nómina incluida sin categoría salarios/asimilados"); }
            else if (!s.CashReviewed) errs.Add("Revisar retenciones al momento de pago y obligación de entero");
            return (null, a, 0m, a, null, "Importe considerado expresamente revisado; obligación de entero independiente, sin compensar con ISR/IVA propio");
        });
        // This check runs after every Apply call, so it affects only the completeness flag and the
        // notes, not the pending state of each obligation.
        if (s.Documents.Any(d => d.Tipo == "Nómina" && d.Incluir is true && d.NominaCategoria.Length == 0)) global.Add("Nómina sin clasificación salarios/asimilados: revisar antes de cerrar total");
        // The grand total is given only when there are no global messages and every obligation is
        // either determined or confirmed as not applicable.
        var complete = global.Count == 0 && results.All(r => r.Estado is "Determinado revisable" or "No aplica confirmado");
        var notes = new List<string>(global) { "XML local no confirma vigencia SAT. Vigente revisado es manifestación del usuario con soporte, no consulta automática.", "REP conserva emisión y FechaPago. Propuesta usa flujo fiscal FechaPago; la referencia de precarga SAT emitidos/recibidos puede diferir.", "Formas bancarias/usos no se convierten automáticamente en acreditamiento. I01 y otros usos requieren revisión; E no disminuye automáticamente IVA/ISR." };
        return new(s.RuleVersion, results, complete ? results.Sum(r => r.Pago ?? 0m) : null, notes, false);
    }

    /// <summary>
    /// Rebuilds the session for an updated dossier of the same profile. Review flags, field
    /// confirmations and document review marks are not carried over, so review starts again.
    /// </summary>
    public static Pm601Session ChangeSources(Pm601Session prior, Dossier dossier)
    {
        // Profiles are compared with !=, so any difference in RFC or period rejects the merge.
        if (prior.Dossier.Profile != dossier.Profile) throw new ArgumentException("No se mezclan RFC o periodos al incorporar fuentes.");
        var session = Create(dossier);
        session.Responsable = prior.Responsable; session.RevisionSoporte = prior.RevisionSoporte; session.CoefficientYear = prior.CoefficientYear; session.CoefficientSource = prior.CoefficientSource; session.ReducedCoefficient = prior.ReducedCoefficient; session.ReducedFromMonth = prior.ReducedFromMonth; session.ReducedAuthorization = prior.ReducedAuthorization; session.History = prior.History.ToList(); session.RevisionSnapshot = new(prior.RevisionSnapshot);
        // Prior fields are found with Single, so the prior session must contain every field code
        // that Create produces.
        foreach (var f in session.Fields) { var old = prior.Fields.Single(x => x.Codigo == f.Codigo); f.Captura = old.Captura; f.Ajuste = old.Ajuste; f.Motivo = old.Motivo; }
        // Decisions are matched by UUID. New documents keep their defaults, and decisions for
        // documents that disappeared are dropped.
        foreach (var d in session.Documents) { var old = prior.Documents.SingleOrDefault(x => x.Uuid == d.Uuid); if (old is not null) { d.Incluir = old.Incluir; d.Vigencia = old.Vigencia; d.NominaCategoria = old.NominaCategoria; d.FechaCobroPagoPue = old.FechaCobroPagoPue; d.PeriodoCobroPagoPue = old.PeriodoCobroPagoPue; d.PagoPueCompleto = old.PagoPueCompleto; d.TipoCambioPagoPue = old.TipoCambioPagoPue; d.MotivoSoporte = old.MotivoSoporte; } }
        foreach (var o in session.Obligations) { var old = prior.Obligations.Single(x => x.Codigo == o.Codigo); o.Aplica = old.Aplica; o.Motivo = old.Motivo; }
        // Rebase runs after the carry-over so that the preloads reflect the restored inclusion and
        // PUE decisions.
        session.History.Add(DateTimeOffset.UtcNow.ToString("O") + " XML incorporados al mismo RFC/periodo; capturas conservadas y revisión invalidada.");
        Rebase(session); return session;
    }

    /// <summary>
    /// Appends a history line for each tracked item whose JSON serialization changed since the last
    /// snapshot, and then updates the snapshot.
    /// </summary>
    public static void RecordRevision(Pm601Session s)
    {
        void Record(string key, object value)
        {
            var next = JsonSerializer.Serialize(value);
            // Unchanged items add nothing, so repeated calls without edits leave the history as it
            // is.
            if (s.RevisionSnapshot.GetValueOrDefault(key) == next) return;
            // At 10,000 entries the call throws instead of dropping old entries, and Calculate
            // fails with it.
            if (s.History.Count >= 10_000) throw new InvalidOperationException("Historial local completo: crea un nuevo trabajo conservando el anterior.");
            s.History.Add(DateTimeOffset.UtcNow.ToString("O") + " / " + s.Responsable + " / " + key + " / anterior=" + s.RevisionSnapshot.GetValueOrDefault(key, "sin registro") + " / actual=" + next);
            s.RevisionSnapshot[key] = next;
        }
        // The snapshot covers the preload, capture, adjustment, motive, confirmation and UUIDs, so
        // a Rebase that changes only the sources is still logged.
        foreach (var f in s.Fields) Record("Campo " + f.Codigo, new { f.Precargado, f.Captura, f.Ajuste, f.Motivo, f.Confirmado, f.Uuids });
        foreach (var d in s.Documents) Record("Fuente " + d.Uuid, new { d.Incluir, d.Vigencia, d.NominaCategoria, d.FechaCobroPagoPue, d.PeriodoCobroPagoPue, d.PagoPueCompleto, d.TipoCambioPagoPue, d.MotivoSoporte, d.Revisado });
        foreach (var o in s.Obligations) Record("Obligación " + o.Codigo, new { o.Aplica, o.Motivo });
        Record("Criterios", new { s.StandardGeneralConfirmed, s.CoverageReviewed, s.ExceptionsReviewed, s.CashReviewed, s.CreditabilityReviewed, s.PayrollReviewed, s.PriorCreditReviewed, s.CoefficientYear, s.CoefficientSource, s.ReducedCoefficient, s.ReducedFromMonth, s.ReducedAuthorization, s.RevisionSoporte });
    }

    /// <summary>
    /// Clears every review flag, every field confirmation and every document review mark; captures
    /// and decisions are kept.
    /// </summary>
    public static void InvalidateReview(Pm601Session s) { s.CoverageReviewed = s.ExceptionsReviewed = s.CashReviewed = s.CreditabilityReviewed = s.PayrollReviewed = s.PriorCreditReviewed = false; s.StandardGeneralConfirmed = false; foreach (var f in s.Fields) f.Confirmado = false; foreach (var d in s.Documents) d.Revisado = false; }
    /// <summary>
    /// The order of these codes sets the order of the ISR error messages, because Amount is called
    /// in this sequence.
    /// </summary>
    private static readonly string[] IsrCodes = { "INCOME_MONTH", "INCOME_PREVIOUS", "INCOME_ADD", "INCOME_REDUCE", "COEFFICIENT", "PTU_PAID", "MEMBER_ADVANCES", "LOSSES_APPLIED", "ISR_PREVIOUS", "ISR_ART54", "ISR_CREDITS" };
    private static readonly string[] VatCodes = { "VAT_OUT16", "VAT_OUT8", "VAT_OUT0", "VAT_OUTEX", "VAT_CREDITABLE", "VAT_RETAINED_OTHERS", "VAT_CHARGES", "VAT_CREDITS", "VAT_PRIOR_AVAILABLE", "VAT_PRIOR_APPLY" };
    /// <summary>
    /// N is the payroll complement namespace used when Create reads the payroll Receptor.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace C = "http://www.sat.gob.mx/cfd/4", N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// A captured date wins over the period text. A period such as "yyyy-MM" parses to the first
    /// day of that month, and unparsable text gives null.
    /// </summary>
    static DateTime? PueCashPeriod(Pm601DocumentDecision d) => d.FechaCobroPagoPue is { } captured ? captured : DateTime.TryParseExact(d.PeriodoCobroPagoPue, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p : null;
    /// <summary>
    /// Gives 1 for MXN, the document's rate when it is positive, and null otherwise.
    /// </summary>
    internal static decimal? OfficialRate(CfdiDocument d) => d.Currency == "MXN" ? 1m : d.ExchangeRate is > 0 ? d.ExchangeRate : null;
    internal static decimal? RateToMxn(CfdiDocument d) => d.Currency == "MXN" ? 1m : d.ExchangeRate is > 0 ? d.ExchangeRate : null;
    /// <summary>
    /// Sums bases or amounts. It returns null when there are no lines or when any line lacks the
    /// selected value, so an unknown part never yields a low total.
    /// </summary>
    internal static decimal? Mxn(IEnumerable<Pm601Tax> source, bool basis = false) { var values = source.ToArray(); return values.Length == 0 || values.Any(t => basis ? t.BaseMxn is null : t.AmountMxn is null) ? null : values.Sum(t => basis ? t.BaseMxn : t.AmountMxn); }
}
