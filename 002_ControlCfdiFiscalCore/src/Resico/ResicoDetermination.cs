/*
 * Builds and evaluates a monthly RESICO working paper for one dossier. Create registers the
 * capture fields, eligibility questions and six obligations for the chosen flavor, then calls
 * Rebase. Rebase recomputes document-derived amounts from ResicoCashPaper and clears a capture's
 * review flag whenever its amount or source list changes. Calculate rebases again, checks every
 * review and eligibility gate, and derives ISR, IVA, withholding and payroll results. Those
 * results are approved only when their error list is empty. RecordRevision keeps a change history
 * and a SHA-256 fingerprint, and Invalidate clears the review flags so the reviewed state has to
 * be confirmed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core.Resico;

public static class ResicoDetermination
{
    public static ResicoWorkingSession Create(Dossier dossier, ResicoFlavor flavor)
    {
        // The context is validated on the profile and flavor before any session state is built;
        // Calculate repeats the same validation on the current profile.
        new ResicoModuleContext(dossier.Profile, flavor).Validate();
        var s = new ResicoWorkingSession
        {
            Dossier = dossier,
            Flavor = flavor,
            RuleVersion = ResicoRules.Version(dossier.Profile.Year, flavor)
        };

        // Registers a capture and tags it with the obligation code it feeds. Codes must stay
        // unique, because every later lookup goes through Single.
        void Field(string code, string concept, string obligation) => s.Captures.Add(new ResicoCapture
        {
            Code = code,
            Concept = concept,
            Obligation = obligation
        });

        // Registers an eligibility question. For ISR, Calculate requires every registered question
        // to be confirmed true with evidence.
        void Q(string code, string question) => s.Questions.Add(new ResicoQuestion
        {
            Code = code,
            Question = question
        });

        Field("INCOME_MONTH", "Cobros netos sin IVA del mes (devoluciones reconocidas una vez)", "ISR");
        Field("INCOME_YTD", "Cobros netos sin IVA enero a mes", "ISR");
        // Rebase never fills this field, nor INCOME_DECREASE, nor most of the profile and PM
        // fields, so they carry only what the user enters.
        Field("INCOME_ADDITIONAL", "Ingresos adicionales justificados (mes PF / acumulado PM)", "ISR");
        Field("INCOME_DECREASE", "Disminuciones procedentes NO incluidas ya en flujo/notas", "ISR");
        Field("PRIOR_LIMIT_INCOME", "Ingreso ejercicio anterior o estimación inicio para elegibilidad", "Perfil");
        Field("OTHER_LIMIT_INCOME", "Otros ingresos relevantes acumulados: salarios/intereses; fuera base RESICO", "Perfil");
        if (flavor == ResicoFlavor.PersonaFisica)
        {
            // Only the persona física flavor registers this field. Rebase fills it with documented
            // ISR 001 retentions on the month's sales.
            Field("WITHHELD_MONTH", "ISR sufrido/documentado en cobros RESICO del mes; esperado1.25% no se fabrica", "ISR");
            // Calculate accepts a whole number from 0 to 12 here. A value from 1 to 12 becomes the
            // crossing month, and any value outside that range or with a fraction is reported as
            // invalid.
            Field("PF_CROSS_MONTH", "Mes de primer rebase3.5M revisado (0: sin rebase)", "Perfil");
        }
        else
        {
            // Persona moral year-to-date inputs. Calculate's PM branch requires all of them to be
            // non-null before calling ResicoRules.Pm.
            foreach (var f in new[] {
                ("DEDUCT_EXP_YTD", "Gastos/compras autorizados pagados acumulados; excluye inversiones/nómina"),
                ("PAYROLL_DEDUCT_YTD", "Nómina deducible fiscal validada acumulada (límites/requisitos)"),
                ("INVEST_DEDUCT_YTD", "Deducción fiscal de inversiones acumulada; calendario validado, NO compra íntegra"),
                ("PTU_PAID_YTD", "PTU efectivamente pagada acumulada art211; NO octavas601"),
                ("LOSS_UPDATED", "Pérdidas previas actualizadas disponibles; no se consumen otra vez cada mes"),
                ("PREVIOUS_ACTUAL", "Pagos provisionales anteriores realmente efectuados"),
                ("ART54_WITHHELD_YTD", "ISR sufrido acumulado acreditable exclusivamente art54")})
                Field(f.Item1, f.Item2, "ISR");
        }

        // Produces VAT_BASE16, VAT_BASE8, VAT_BASE0, VAT_BASEEX and VAT_BASENOOBJ. Rebase fills
        // each of them by the same suffix.
        foreach (var rate in new[] { "16", "8", "0", "EX", "NOOBJ" })
            Field("VAT_BASE" + rate, "Base IVA " + rate + " mes", "IVA");
        foreach (var f in new[] {
            ("VAT_OUT","IVA trasladado del flujo del mes"), ("VAT_CREDIT","IVA potencialmente acreditable; confirmar requisitos"),
            ("VAT_SUFFERED","IVA que retuvieron clientes; no retenciones a proveedores"), ("VAT_CREDIT_PRIOR_RETAINED","IVA retenido/enterado previamente legalmente acreditable este mes"),
            ("VAT_ADJUST_OUT","Ajuste manual IVA a cargo con sustento (no duplicar notas)"), ("VAT_ADJUST_CREDIT","Ajuste manual IVA acreditable con sustento"),
            ("VAT_PRIOR_AVAILABLE","Saldo IVA anterior disponible; excluir solicitado en devolución")})
            Field(f.Item1, f.Item2, "IVA");
        // The third-party withholding and payroll captures each use their own obligation code, so
        // Calculate reports them as separate results.
        Field("VAT_RETAIN_OTHERS", "IVA retenido a terceros del mes; entero separado", "IVA_RET");
        Field("ISR_RETAIN_OTHERS", "ISR retenido a terceros del mes; NO crédito propio", "ISR_RET");
        Field("PAYROLL_SAL", "ISR retenido salarios emitidos por FechaPago", "SAL");
        Field("PAYROLL_ASIM", "ISR retenido asimilados emitidos por FechaPago", "ASIM");

        // These six codes match the Obligation tags on the captures. Calculate's Applicable looks
        // each one up with Single.
        foreach (var o in new[] { ("ISR","ISR propio RESICO"),("IVA","IVA propio"),("SAL","ISR salarios emitidos"),("ASIM","ISR asimilados emitidos"),("IVA_RET","IVA retenido a terceros"),("ISR_RET","ISR retenido a terceros") })
            s.Obligations.Add(new ResicoObligationChoice { Code = o.Item1, Name = o.Item2 });

        Q("RESIDENT", "Residencia México revisada con soporte");
        Q("ORDINARY", "Caso ordinario; sin AGAPES, copropiedad, transición, quitas/exportación>12meses, liquidación ni estímulos ISR especiales");
        Q("PRIOR_SCOPE", "Antecedente/estimación incluye ingresos relevantes; inicio<12meses anualización revisada fuera caso ordinario");
        // The persona física questions are the first branch here; the persona moral branch below
        // asks about partners and exclusions instead.
        if (flavor == ResicoFlavor.PersonaFisica)
        {
            Q("ACTIVITIES", "Solo empresarial/profesional/arrendamiento RESICO; salarios/intereses separados");
            Q("NO_PARTNERS", "Sin socios/relacionadas que excluyan art113E; excepciones3.13.9 fuera motor ordinario");
            Q("NO_FOREIGN_REFIPRE", "Sin establecimiento extranjero permanente ni REFIPRE");
            Q("NO_ASIM_94", "Sin asimilados art94III-VI excluyentes");
            Q("NO_PLATFORMS", "Sin plataformas113A incompatible con caso ordinario RMF3.13.3");
            Q("OTHER_CLASS", "Otros ingresos/excepciones3.13.4 clasificados; salarios/intereses fuera base RESICO");
        }
        else
        {
            Q("PF_PARTNERS", "Todos los socios personas físicas");
            Q("NO_CONTROL", "Sin control/relacionadas excluyentes art206");
            Q("NO_TRUST_AENP", "Sin fideicomiso ni asociación en participación");
            Q("NO_206_EXCLUSIONS", "Sin demás exclusiones art206/previa salida RESICO");
            Q("DEDUCTIONS_SCOPE", "Deducciones fiscales pagadas, compras/nómina/inversiones y límites revisados; no costo ventas601 ni compra íntegra de activos");
        }
        // Fills the XmlValue of the document-derived captures right away, so a new session already
        // carries the amounts from the dossier.
        Rebase(s);
        return s;
    }

    /// <summary>
    /// Throws if the code was never registered or was registered twice.
    /// </summary>
    public static ResicoCapture Field(ResicoWorkingSession s, string code) => s.Captures.Single(f => f.Code == code);

    /// <summary>
    /// Recomputes every document-derived capture from a freshly built cash paper and returns that
    /// paper for reuse. It can run any number of times. Only captures whose amount or source UUID
    /// list actually changed lose their Reviewed flag.
    /// </summary>
    public static ResicoPaper Rebase(ResicoWorkingSession s)
    {
        var paper = ResicoCashPaper.Build(s);
        var p = s.Dossier.Profile;
        // Rows of the profile's current period; the IVA bases and credits below come only from
        // these.
        var monthRows = paper.Cash.Where(r => r.Period == p.Period).ToArray();
        // Income rows are emitted rows whose movement is classified as neither Excluir nor Otro
        // ingreso. Every such row in the paper counts, whatever its period.
        var salesYtd = paper.Cash.Where(r => r.Direction == "Emitido" && MovementFor(r).Nature is not "Excluir" and not "Otro ingreso").ToArray();
        var sales = salesYtd.Where(r => r.Period == p.Period).ToArray();
        // Collects each row's source UUID, invoice UUID and any related UUIDs, without duplicates.
        // Empty strings are dropped later, in Field.
        string[] Ids(IEnumerable<ResicoCashRow> source) =>
            source.SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }.Concat(r.RelatedSourceUuids ?? Array.Empty<string>())).Distinct().ToArray();
        // Returns null when there are no rows, when any row has an invalid link, or when any row
        // has incomplete VAT data. One case is exempt from the VAT-data check: a sum of ISR 001
        // retentions ("Reten", "001") still accepts a row that carries such a retention.
        static decimal? TaxSum(IEnumerable<ResicoCashRow> source, string kind, string tax)
        {
            var rows = source.ToArray();
            if (rows.Length == 0 || rows.Any(r => !r.LinkValid || !r.VatDataComplete && (kind != "Reten" || tax != "001" || !r.Taxes.Any(t => t.Kind.StartsWith("Reten") && t.Tax == "001"))))
                return null;
            // For "Reten", every tax kind starting with Reten matches; any other kind must match
            // exactly. The tax code must always match.
            var taxes = rows.SelectMany(r => r.Taxes).Where(t => (kind == "Reten" ? t.Kind.StartsWith("Reten") : t.Kind == kind) && t.Tax == tax).ToArray();
            // A missing amount makes the total null unless the factor is Exento, which counts as
            // zero. For example, amounts 160 and an exempt null give 160, while a null on a Tasa
            // line gives null.
            return taxes.Any(t => t.AmountMxn is null && t.Factor != "Exento") ? null : taxes.Sum(t => t.AmountMxn ?? 0);
        }
        // Writes one capture. It keeps only non-empty, distinct source IDs and drops the review
        // when the value or the ordered ID list differs from before.
        void Field(string code, decimal? amount, IEnumerable<string> ids, string description)
        {
            var f = ResicoDetermination.Field(s, code);
            var unique = ids.Where(id => id.Length > 0).Distinct().ToArray();
            // A null amount is equal to a previous null, so a field that stays missing keeps its
            // review. Because SequenceEqual checks order, a reordering of the same IDs also resets
            // the review.
            if (f.XmlValue != amount || !f.SourceUuids.SequenceEqual(unique)) f.Reviewed = false;
            f.XmlValue = amount; f.SourceUuids = unique; f.Source = description;
        }
        // Sums the ISR bases. An empty set gives null rather than 0, and so does any row with an
        // invalid link or a missing amount.
        decimal? Sum(IEnumerable<ResicoCashRow> source)
        {
            var rows = source.ToArray();
            return rows.Length == 0 || rows.Any(r => !r.LinkValid || AmountFor(r) is null) ? null : rows.Sum(r => AmountFor(r));
        }
        decimal? AmountFor(ResicoCashRow r)
        {
            var m = MovementFor(r);
            // A reviewer's NetBasisOverride replaces the row's own net basis. For example, rows of
            // 1000 and 900, where the second has an override of 800, sum to 1800.
            return m.NetBasisOverride ?? r.NetBasisMxn;
        }
        // Each cash row must have exactly one movement decision with the same key; otherwise
        // Single throws.
        ResicoMovementDecision MovementFor(ResicoCashRow r) => s.Movements.Single(m => m.Key == r.Key);
        Field("INCOME_MONTH", Sum(sales), Ids(sales), "Contraprestación propuesta sinIVA: PUE revisable / REP DR / devoluciones reconocidas una vez");
        Field("INCOME_YTD", Sum(salesYtd), Ids(salesYtd), "Flujo enero a mes; NO emisionPPD ni ImpPagado bruto como base");
        if (s.Flavor == ResicoFlavor.PersonaFisica)
        {
            Field("WITHHELD_MONTH", TaxSum(sales, "Reten", "001"), Ids(sales), "ISR001 sufrido documental; nómina recibida y esperado1.25% excluidos");
        }
        else
        {
            // Every received row classified as Gasto autorizado counts, from any period in the
            // paper.
            var authorizedExpenses = paper.Cash.Where(r => r.Direction == "Recibido" && MovementFor(r).Nature == "Gasto autorizado").ToArray();
            Field("DEDUCT_EXP_YTD", Sum(authorizedExpenses), Ids(authorizedExpenses), "Solo flujo clasificado Gasto autorizado; se revisan requisitos fiscales y devoluciones");
            // Only investment allocations whose "yyyy-MM" period, compared ordinally, falls
            // between January of the profile year and the current period are included. For
            // example, for period 2024-05, allocations 2024-01 to 2024-05 count and 2024-06 does
            // not.
            var allocations = s.Investments.Where(i => i.Period.Length == 7 && string.CompareOrdinal(i.Period, p.Year + "-01") >= 0 && string.CompareOrdinal(i.Period, p.Period) <= 0).ToArray();
            // The field becomes null if no allocation is in range, or if any allocation is
            // unreviewed, has a null or negative deduction, or has an empty criterion.
            Field("INVEST_DEDUCT_YTD", allocations.Length == 0 || allocations.Any(i => !i.Reviewed || i.FiscalDeduction is null or < 0 || i.Criterion.Length == 0) ? null : allocations.Sum(i => i.FiscalDeduction), allocations.Select(i => i.AssetUuid), "Calendario/importes fiscales capturados arts209/210/RMF3.13.15; sin motor depreciación ni exigencia indiscriminada de pago íntegro");
        }

        // The month's emitted rows, excluding Excluir and Otro ingreso, are the basis for output
        // VAT. The month's received rows, excluding only Excluir, are the basis for credits and
        // third-party retentions.
        var issued = monthRows.Where(r => r.Direction == "Emitido" && MovementFor(r).Nature is not "Excluir" and not "Otro ingreso").ToArray();
        var received = monthRows.Where(r => r.Direction == "Recibido" && MovementFor(r).Nature != "Excluir").ToArray();
        // An EX entry selects taxes with the Exento factor, so its -1 rate is never compared. The
        // other entries must match a Tasa factor with exactly that rate.
        var rates = new[] { ("16", 0.16m), ("8", 0.08m), ("0", 0m), ("EX", -1m) };
        foreach (var (suffix, rate) in rates)
        {
            var taxes = issued.SelectMany(r => r.Taxes).Where(t => t.Tax == "002" && t.Kind == "Traslado" &&
                (suffix == "EX" ? t.Factor == "Exento" : t.Factor == "Tasa" && t.Rate == rate)).ToArray();
            // Only IVA 002 transferred lines are summed. A base is null if there are no issued
            // rows, any issued row has an invalid link or incomplete VAT data, or a matching line
            // lacks BaseMxn.
            Field("VAT_BASE" + suffix, issued.Length == 0 || issued.Any(r => !r.LinkValid || !r.VatDataComplete) || taxes.Any(t => t.BaseMxn is null) ? null : taxes.Sum(t => t.BaseMxn), Ids(issued), "Bases IVA DR/PUE, tasas separadas; no acumular base por impuesto ISR/IEPS");
        }
        // Issued rows with no tax lines at all but complete VAT data count as not subject to VAT.
        var noTax = issued.Where(r => r.Taxes.Count == 0 && r.VatDataComplete).ToArray();
        // Null when nothing was issued. If issued rows exist but none qualify, Sum returns null
        // and the field becomes 0. If some qualify but their sum is null, the field stays null.
        Field("VAT_BASENOOBJ", issued.Length == 0 ? null : Sum(noTax) ?? (noTax.Length == 0 ? 0m : default(decimal?)), Ids(noTax),
            "No objeto solo documentado; no equivale a exento/tasa0");
        Field("VAT_OUT", TaxSum(issued, "Traslado", "002"), Ids(issued), "IVA cobrado del mes, fuente DR/PUE; sin sumar impuestosP otra vez");
        // Credit VAT and the third-party retentions below come from received rows. Suffered VAT
        // comes from retentions on issued rows.
        Field("VAT_CREDIT", TaxSum(received, "Traslado", "002"), Ids(received), "IVA potencial pagado; acreditamiento requiere art5/RMF3.13.18 incluso PFsin deducciónISR");
        Field("VAT_SUFFERED", TaxSum(issued, "Reten", "002"), Ids(issued), "IVA sufrido de clientes");
        Field("VAT_RETAIN_OTHERS", TaxSum(received, "Reten", "002"), Ids(received), "IVA retenido a proveedores, obligación separada; no crédito mismo mes");
        Field("ISR_RETAIN_OTHERS", TaxSum(received, "Reten", "001"), Ids(received), "ISR retenido a terceros; nunca crédito propio");
        // Current payroll documents count unless their source decision has Include set to false,
        // so an undecided (null) decision is still included. A payroll UUID without exactly one
        // decision throws.
        var payrolls = paper.Current.Payroll.Where(n => s.SourceDecisions.Single(d => d.Uuid == n.Uuid).Include != false).ToArray();
        XNamespace N = "http://www.sat.gob.mx/nomina12";
        string PayrollClass(string id)
        {
            // Reads TipoRegimen from the first Receptor under the nomina12 Nomina element of the
            // payroll XML.
            var regime = ResicoCashPaper.Xml(s.Dossier.Documents.Single(e => e.Document.Uuid == id)).Descendants(N + "Nomina").Elements(N + "Receptor").FirstOrDefault()?.Attribute("TipoRegimen")?.Value;
            // Regime 02 is treated as salary and 05 to 11 as assimilated. Anything else, including
            // a missing attribute, is classed Pendiente and falls into neither sum.
            return regime == "02" ? "SAL" : regime is "05" or "06" or "07" or "08" or "09" or "10" or "11" ? "ASIM" : "Pendiente";
        }
        foreach (var code in new[] { "SAL", "ASIM" })
        {
            var rows = payrolls.Where(n => PayrollClass(n.Uuid) == code).ToArray();
            // Sums the withheld ISR for each class. The sum is null when the class has no
            // documents or when any document lacks WithheldIsr.
            Field("PAYROLL_" + code, rows.Length == 0 || rows.Any(n => n.WithheldIsr is null) ? null : rows.Sum(n => n.WithheldIsr),
                rows.Select(n => n.Uuid), "Nómina emitida porFechaPago; ISR separado del impuesto propio");
        }
        return paper;
    }

    /// <summary>
    /// Produces per-obligation results and a total. Every obligation starts from a fresh
    /// applicability error list, and a result's ReviewedPayable is set only when that list ends
    /// empty. Calling this also records a revision.
    /// </summary>
    public static ResicoResult Calculate(ResicoWorkingSession s)
    {
        // The rebase runs first so that calculation always uses amounts consistent with the
        // current dossier and movement decisions.
        var paper = Rebase(s);
        var p = s.Dossier.Profile;
        var ctx = new ResicoModuleContext(p, s.Flavor);
        ctx.Validate();
        if (s.RuleVersion != ResicoRules.Version(p.Year, s.Flavor))
            throw new ArgumentException("Versión de reglas incompatible; no se reasigna régimen/ejercicio.");
        var warnings = new List<string>();
        var results = new List<ResicoObligationResult>();
        var otherLimitIncome = Field(s, "OTHER_LIMIT_INCOME").Considered;
        // The sum is null if either capture is null. It is used both for the limit warning and for
        // the persona física crossing check.
        var rollProjection = Field(s, "INCOME_YTD").Considered + otherLimitIncome;
        int? pfCross = null;
        if (s.Flavor == ResicoFlavor.PersonaFisica)
        {
            // A captured crossing month from 1 to 12 with no fraction takes precedence. Zero means
            // no crossing and leaves pfCross null.
            if (Field(s, "PF_CROSS_MONTH").Considered is { } cross && cross >= 1 && cross <= 12 && decimal.Truncate(cross) == cross)
                pfCross = (int)cross;
            else if (rollProjection > 3_500_000m && otherLimitIncome == 0)
                pfCross = ResicoRules.FirstPfCrossing(paper.Cash.Where(r => r.Direction == "Emitido" && MovementFor(r).Nature == "Actividad RESICO" && r.NetBasisMxn is not null)
                    .GroupBy(r => r.Period).Select(g => (int.Parse(g.Key[5..]), g.Sum(r => MovementFor(r).NetBasisOverride ?? r.NetBasisMxn!.Value))));
        }
        if (rollProjection is { } projection)
            warnings.Add(ResicoRules.LimitMessage(s.Flavor, projection, p.Year, pfCross));

        if (s.Flavor == ResicoFlavor.PersonaFisica)
        {
            // A diagnostic only: it never alters captures or results and adds nothing but
            // warnings.
            foreach (var row in paper.Cash.Where(r => r.Direction == "Emitido" && r.Period == p.Period && r.LinkValid && r.NetBasisMxn is not null))
            {
                var inv = s.Dossier.Documents.SingleOrDefault(e => e.Document.Uuid == row.InvoiceUuid)?.Document;
                // Only invoices whose receiver RFC has 12 characters and whose movement is
                // Actividad RESICO are checked.
                if (inv is not null && inv.ReceiverRfc.Length == 12 && MovementFor(row).Nature == "Actividad RESICO")
                {
                    // Expected withholding is 1.25% of the net basis. For example, 10,000 gives
                    // 125.00; a documented 100 differs by more than 0.01, so a warning is
                    // produced.
                    var expected = (MovementFor(row).NetBasisOverride ?? row.NetBasisMxn!.Value) * .0125m;
                    var documented = row.Taxes.Where(t => t.Kind.StartsWith("Reten") && t.Tax == "001").Sum(t => t.AmountMxn ?? 0);
                    if (Math.Abs(expected - documented) > 0.01m)
                        warnings.Add($"Diagnóstico113J: {row.InvoiceUuid} esperado1.25%={expected}; documentado={documented}. No se fabrica crédito ni se reemplaza XML; revisar actividad/retención.");
                }
            }
            // Any type N document received by the profile's own RFC triggers a reminder about
            // OTHER_LIMIT_INCOME.
            if (s.Dossier.Documents.Any(e => e.Document.Type == "N" && e.Document.ReceiverRfc == p.Rfc))
                warnings.Add("Nómina recibida: revisar salarios/otros ingresos relevantes en OTHER_LIMIT_INCOME y su cobertura; no integrar a base RESICO ni acreditar ISR de salario.");
        }

        var errors = ApplicabilityErrors();
        // Applicable returns true even when applicability is unconfirmed, so the ISR is still
        // computed and reported as pending with that error.
        if (Applicable("ISR", errors))
        {
            RequireFields(errors, "PRIOR_LIMIT_INCOME", "OTHER_LIMIT_INCOME");
            foreach (var q in s.Questions)
                if (q.Confirmed != true || q.Evidence.Length == 0)
                    errors.Add("Elegibilidad/caso ordinario: " + q.Question);
            // The eligibility limit is 3,500,000 for persona física and 35,000,000 for persona
            // moral. The same limit is used for the persona física projection check below.
            var limit = s.Flavor == ResicoFlavor.PersonaFisica ? 3_500_000m : 35_000_000m;
            if (Field(s, "PRIOR_LIMIT_INCOME").Considered > limit)
                errors.Add("Antecedente/estimación excede límite de elegibilidad; no transición automática");
            // Persona física checks only the month's emitted rows. Persona moral checks emitted
            // and received rows from every period. Rows classed Otro ingreso are left out for
            // both.
            var fiscalRows = paper.Cash.Where(r => MovementFor(r).Nature != "Otro ingreso" && (r.Direction == "Emitido" && (s.Flavor == ResicoFlavor.PersonaMoral || r.Period == p.Period) || s.Flavor == ResicoFlavor.PersonaMoral && r.Direction == "Recibido")).ToArray();
            RequireRows(errors, fiscalRows, true);
            // A Gasto autorizado purchase whose CFDI usage starts with "I" is flagged so it is
            // treated as an investment.
            if (s.Flavor == ResicoFlavor.PersonaMoral && fiscalRows.Any(r => r.Direction == "Recibido" && MovementFor(r).Nature == "Gasto autorizado" && s.Dossier.Documents.Any(e => e.Document.Uuid == r.InvoiceUuid && e.Document.Usage.StartsWith("I"))))
                errors.Add("Compra con uso CFDI de inversión: clasificar Inversión y capturar deducción fiscal validada; no gasto íntegro automático.");
            decimal? caused = null, payable = null, favor = null;
            string formula;
            if (s.Flavor == ResicoFlavor.PersonaFisica)
            {
                RequireFields(errors, "INCOME_MONTH", "INCOME_YTD", "INCOME_ADDITIONAL", "INCOME_DECREASE", "WITHHELD_MONTH", "PF_CROSS_MONTH");
                // Stays null if any of the three captures is null, and then no PF calculation
                // takes place.
                var basis = Field(s, "INCOME_MONTH").Considered + Field(s, "INCOME_ADDITIONAL").Considered - Field(s, "INCOME_DECREASE").Considered;
                if (rollProjection > limit && pfCross is null)
                    errors.Add("Determinar primer mes de rebase; revisar vigencia, sin cambio automático");
                // A period after the crossing month is flagged. The crossing month itself, and any
                // earlier month, pass.
                if (pfCross is not null && p.Month > pfCross)
                    errors.Add("ISR626 posterior al rebase: revisar salida desde mes siguiente");
                if (Field(s, "PF_CROSS_MONTH").Considered is { } cm && (cm < 0 || cm > 12 || decimal.Truncate(cm) != cm))
                    errors.Add("Mes de rebase inválido");
                // An ArgumentException from ResicoRules.Pf becomes an error message, so the result
                // is reported as pending instead of being aborted.
                if (basis is not null && Field(s, "WITHHELD_MONTH").Considered is { } withheld)
                    try { var pf = ResicoRules.Pf(basis.Value, withheld); caused = pf.Caused; payable = pf.Payable; favor = pf.ExcessWithholding; }
                    catch (ArgumentException ex) { errors.Add(ex.Message); }
                formula = "Base cobrada neta sinIVA + adicionales - disminuciones no neteadas; tasa113E sobre TODA base. Sin gastos/PTU/pérdidas ni pagos anteriores. Exceso retención no se arrastra. Mensual definitivo RMF3.13.7; resumen anual informativo, no tabla113F.";
            }
            else
            {
                RequireFields(errors, "INCOME_YTD", "INCOME_ADDITIONAL", "INCOME_DECREASE", "DEDUCT_EXP_YTD", "PAYROLL_DEDUCT_YTD", "INVEST_DEDUCT_YTD", "PTU_PAID_YTD", "LOSS_UPDATED", "PREVIOUS_ACTUAL", "ART54_WITHHELD_YTD");
                // Every investment is checked for a valid period within the profile year. Only
                // those up to the current period must also pass the review and source checks.
                foreach (var i in s.Investments)
                {
                    if (!DateTime.TryParseExact(i.Period, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var investmentMonth) || investmentMonth.Year != p.Year)
                        errors.Add("Periodo de inversión inválido/fuera ejercicio: " + i.Period);
                    if (string.CompareOrdinal(i.Period, p.Period) <= 0)
                    {
                        if (!i.Reviewed || i.FiscalDeduction < 0 || i.Criterion.Length == 0 ||
                            !s.Dossier.Documents.Any(e => e.Document.Uuid == i.AssetUuid && e.Document.Type == "I" && e.Document.ReceiverRfc == p.Rfc))
                            errors.Add("Calendario inversión fiscal pendiente: " + i.AssetUuid);
                        var investment = s.SourceDecisions.SingleOrDefault(d => d.Uuid == i.AssetUuid);
                        // The asset's source decision must be reviewed, included and marked
                        // "Vigente revisado". A missing decision also fails.
                        if (investment is not { Reviewed: true, Include: true } || investment.Vigence != "Vigente revisado") errors.Add("Revisar fuente inversión: " + i.AssetUuid);
                    }
                }
                // Two allocations for the same asset and period would deduct the same amount
                // twice, so duplicates are an error.
                if (s.Investments.GroupBy(i => (i.AssetUuid, i.Period)).Any(g => g.Count() > 1))
                    errors.Add("Inversión/periodo duplicado: no consumir dos veces");
                // The PM calculation runs only when all ten inputs are non-null. The three
                // deduction captures are added together into one deduction argument.
                if (new[] { "INCOME_YTD", "INCOME_ADDITIONAL", "INCOME_DECREASE", "DEDUCT_EXP_YTD", "PAYROLL_DEDUCT_YTD", "INVEST_DEDUCT_YTD", "PTU_PAID_YTD", "LOSS_UPDATED", "PREVIOUS_ACTUAL", "ART54_WITHHELD_YTD" }.All(c => Field(s, c).Considered is not null))
                    try
                    {
                        var income = Field(s, "INCOME_YTD").Considered + Field(s, "INCOME_ADDITIONAL").Considered - Field(s, "INCOME_DECREASE").Considered!.Value;
                        var pmResult = ResicoRules.Pm(income.Value, Field(s, "DEDUCT_EXP_YTD").Considered!.Value + Field(s, "PAYROLL_DEDUCT_YTD").Considered!.Value + Field(s, "INVEST_DEDUCT_YTD").Considered!.Value,
                            Field(s, "PTU_PAID_YTD").Considered!.Value, Field(s, "LOSS_UPDATED").Considered!.Value, Field(s, "PREVIOUS_ACTUAL").Considered!.Value,
                            Field(s, "ART54_WITHHELD_YTD").Considered!.Value);
                        caused = pmResult.Caused; payable = pmResult.Payable;
                    }
                    catch (ArgumentException ex) { errors.Add(ex.Message); }
                formula = "30% × max0(cobros acumulados - deducciones pagadas/inversiones fiscales/nómina validada - PTU pagada acumulada - pérdida anterior aplicada hasta utilidad positiva) - provisionales realmente efectuados - retención sufrida art54. Sin coeficiente/octavas601. No saldo favor mensual por negativo; anualPM fuera alcance.";
            }
            // The evidence combines the UUIDs of the fiscal rows with the source UUIDs of every
            // capture tagged ISR. AddResult removes duplicates.
            AddResult("ISR", errors, formula, caused, payable, favor, fiscalRows.SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }.Concat(r.RelatedSourceUuids ?? Array.Empty<string>()))
                .Concat(s.Captures.Where(f => f.Obligation == "ISR").SelectMany(f => f.SourceUuids)));
        }

        // The error list is replaced, so ISR errors never affect the IVA result.
        errors = ApplicabilityErrors();
        if (Applicable("IVA", errors))
        {
            RequireFields(errors, "VAT_OUT", "VAT_CREDIT", "VAT_SUFFERED", "VAT_CREDIT_PRIOR_RETAINED", "VAT_ADJUST_OUT", "VAT_ADJUST_CREDIT", "VAT_PRIOR_AVAILABLE");
            RequireRows(errors, paper.Cash.Where(r => r.Period == p.Period));
            if (!s.CreditabilityReviewed) errors.Add("Revisar acreditamiento art5/RMF3.13.18; pago, deducibilidad y retenciones previas");
            if (Field(s, "VAT_BASE8").Considered > 0 && !s.BorderStimulusReviewed) errors.Add("IVA8%: confirmar estímulo y requisitos");
            // The candidate is output plus adjustment, minus credit, adjustment, prior retained
            // VAT and suffered VAT. Any null among them makes it null.
            var output = Field(s, "VAT_OUT").Considered + Field(s, "VAT_ADJUST_OUT").Considered;
            var candidate = output is null || Field(s, "VAT_CREDIT").Considered is null || Field(s, "VAT_ADJUST_CREDIT").Considered is null ? null
                : output - Field(s, "VAT_CREDIT").Considered - Field(s, "VAT_ADJUST_CREDIT").Considered;
            candidate = candidate is null ? null : candidate - Field(s, "VAT_CREDIT_PRIOR_RETAINED").Considered;
            if (candidate is null || Field(s, "VAT_SUFFERED").Considered is null) candidate = null;
            else candidate -= Field(s, "VAT_SUFFERED").Considered;
            var prior = Field(s, "VAT_PRIOR_AVAILABLE").Considered;
            if (prior < 0) errors.Add("Saldo IVA anterior negativo");
            // For example, output 1600, credit 1000 and suffered 200 give a candidate of 400; with
            // a prior balance of 150 the payable is 250 and the favor is 0. A candidate of -300
            // gives a payable of 0 (when the prior balance is known) and a favor of 300.
            decimal? payable2 = candidate is null || prior is null ? null : Math.Max(0m, candidate.Value - prior.Value);
            decimal? favor2 = candidate is null ? null : Math.Max(0m, -candidate.Value);
            // The candidate itself is passed as the calculated amount, and the month's cash rows
            // serve as evidence.
            AddResult("IVA", errors, "IVA trasladado efectivo + ajuste - IVA acreditable revisado/ajuste - retenido/enterado previo legalmente acreditable - sufrido. Saldo anterior solo disponible no solicitado; no compensar ISR/nómina/enteros.", candidate, payable2, favor2, paper.Cash.Where(r => r.Period == p.Period).SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }));
        }

        // Each withholding or payroll obligation maps to exactly one capture and keeps its own
        // error list.
        foreach (var (code, captureCode) in new[] { ("IVA_RET", "VAT_RETAIN_OTHERS"), ("ISR_RET", "ISR_RETAIN_OTHERS"), ("SAL", "PAYROLL_SAL"), ("ASIM", "PAYROLL_ASIM") })
        {
            var local = ApplicabilityErrors();
            if (!Applicable(code, local)) continue;
            RequireFields(local, captureCode);
            var f = Field(s, captureCode);
            if (code is "IVA_RET" or "ISR_RET")
                RequireRows(local, paper.Cash.Where(r => r.Period == p.Period && r.Direction == "Recibido"), isrWithholding: code == "ISR_RET");
            else
            {
                XNamespace N = "http://www.sat.gob.mx/nomina12";
                // Both SAL and ASIM report any included payroll with an unrecognized regime, since
                // such a document falls into neither sum.
                foreach (var n in paper.Current.Payroll.Where(n => s.SourceDecisions.Single(d => d.Uuid == n.Uuid).Include != false))
                {
                    var regime = ResicoCashPaper.Xml(s.Dossier.Documents.Single(e => e.Document.Uuid == n.Uuid)).Descendants(N + "Nomina").Elements(N + "Receptor").FirstOrDefault()?.Attribute("TipoRegimen")?.Value;
                    if (regime is not ("02" or "05" or "06" or "07" or "08" or "09" or "10" or "11"))
                        local.Add("Clasificación nómina emitida pendiente: " + n.Uuid);
                }
            }
            if (code is "SAL" or "ASIM")
                foreach (var id in f.SourceUuids)
                {
                    var d = s.SourceDecisions.Single(x => x.Uuid == id);
                    if (d is not { Reviewed: true, Include: true } || d.Vigence != "Vigente revisado" || d.Reason.Length == 0)
                        local.Add("Revisar nómina fuente: " + id);
                }
            // The captured value is used as both the calculated and the preliminary amount; no
            // favor balance applies.
            AddResult(code, local, "Entero propio de retención a terceros; nunca acreditamiento ISR/IVA propio ni compensación cruzada.",
                f.Considered, f.Considered, null, f.SourceUuids);
        }
        RecordRevision(s);
        // The total is non-null only when every result has a reviewed payable. Results marked as
        // not applicable carry 0, so they never block it.
        return new ResicoResult(ctx, s.RuleVersion, results, results.All(r => r.ReviewedPayable is not null) ? results.Sum(r => r.ReviewedPayable) : null) { Warnings = warnings };

        ResicoMovementDecision MovementFor(ResicoCashRow r) => s.Movements.Single(m => m.Key == r.Key);
        List<string> ApplicabilityErrors()
        {
            // Shared gates: a confirmed profile with responsible and evidence, a reviewed
            // coverage, and a current period inside the regime's "yyyy-MM" start and optional end.
            var errors = new List<string>();
            if (!s.ProfileConfirmed || s.Responsible.Length == 0 || s.ReviewEvidence.Length == 0)
                errors.Add("Confirmar RFC/tipo/régimen626 y vigencia con responsable/soporte");
            if (!s.CoverageReviewed) errors.Add("Revisar cobertura; ausencia XML no demuestra cero");
            // Periods are compared as year*12+month. For example, a start of 2024-03 rejects
            // 2024-02, because 24290 is less than 24291.
            if (!DateTime.TryParseExact(s.RegimeFromPeriod, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var from) ||
                p.Year * 12 + p.Month < from.Year * 12 + from.Month)
                errors.Add("Capturar inicio vigente626, mes respaldado");
            // An empty end period means the regime is open-ended. A non-empty one must parse, and
            // the current period must not be later than it.
            if (s.RegimeToPeriod.Length > 0 && (!DateTime.TryParseExact(s.RegimeToPeriod, "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var to) ||
                p.Year * 12 + p.Month > to.Year * 12 + to.Month))
                errors.Add("Periodo fuera de vigencia626 revisada");
            return errors;
        }
        // A field can add two errors: one if its considered value is null, and one if it is
        // unreviewed or has no reason.
        void RequireFields(List<string> errors, params string[] codes)
        {
            foreach (var code in codes)
            {
                var f = Field(s, code);
                if (f.Considered is null) errors.Add("Falta dato: " + code + " / " + f.Concept);
                if (!f.Reviewed || f.Reason.Length == 0) errors.Add("Revisar campo/soporte: " + code);
            }
        }
        // The isr flag adds nature and net-basis checks. The isrWithholding flag adds only the ISR
        // review check. With neither flag set, VAT review and VAT data completeness are required.
        void RequireRows(List<string> errors, IEnumerable<ResicoCashRow> rows, bool isr = false, bool isrWithholding = false)
        {
            foreach (var row in rows)
            {
                var m = MovementFor(row);
                // Rows classed Excluir are skipped entirely, including their source-decision
                // checks.
                if (m.Nature == "Excluir") continue;
                if (!row.LinkValid) errors.Add("Fuente pendiente: " + row.Key + " / " + row.Status);
                if (!m.CashReviewed || m.Reason.Length == 0) errors.Add("Revisar cobro/pago: " + row.Key);
                if (isr && (!m.IsrReviewed || m.Nature == "Pendiente" || m.NetBasisOverride is null && row.NetBasisMxn is null)) errors.Add("Revisar naturaleza/contraprestación ISR: " + row.Key);
                if (isrWithholding && !m.IsrReviewed) errors.Add("Revisar ISR retenido de fuente: " + row.Key);
                if (!isr && !isrWithholding && (!m.VatReviewed || !row.VatDataComplete)) errors.Add("IVA de fuente pendiente: " + row.Key + " / " + row.Status);
                // Every UUID linked to a row needs a decision that is included, reviewed, marked
                // "Vigente revisado" and has a reason.
                foreach (var id in new[] { row.SourceUuid, row.InvoiceUuid }.Concat(row.RelatedSourceUuids ?? Array.Empty<string>()).Distinct())
                { var d = s.SourceDecisions.SingleOrDefault(x => x.Uuid == id); if (d is not { Include: true, Reviewed: true, Vigence: "Vigente revisado" } || d.Reason.Length == 0) errors.Add("Vigencia/inclusión/soporte de fuente: " + id); }
                // Rows whose source starts with PUE require the invoice decision to confirm a full
                // payment. They also need either a payment date or a payment period.
                if (row.Source.StartsWith("PUE"))
                {
                    var invoice = s.SourceDecisions.Single(x => x.Uuid == row.InvoiceUuid);
                    if (invoice.FullPuePayment != true || !invoice.PuePaymentDate.HasValue && invoice.PuePaymentPeriod.Length == 0)
                        errors.Add("PUE: confirmar pago completo y fecha/mes, " + row.InvoiceUuid);
                }
            }
        }
        // A null Applies or an empty reason adds an error but still returns true, so the
        // obligation is computed as pending. An explicit false records a "No aplica revisado"
        // result with 0 payable and skips the computation.
        bool Applicable(string code, List<string> errors)
        {
            var o = s.Obligations.Single(x => x.Code == code);
            if (o.Applies is null || o.Reason.Length == 0) { errors.Add("Confirmar aplicabilidad/soporte de " + o.Name); return true; }
            if (o.Applies == false) { results.Add(new ResicoObligationResult(code, o.Name, null, null, 0m, null, "No aplica revisado", Array.Empty<string>(), Array.Empty<string>())); return false; }
            return true;
        }
        void AddResult(string code, List<string> errors, string formula, decimal? calculated, decimal? preliminary, decimal? favor, IEnumerable<string> ids)
        {
            // A negative preliminary amount blocks approval. A null amount never triggers this
            // check.
            if (preliminary < 0) errors.Add("Importe negativo: requiere revisión específica");
            results.Add(new ResicoObligationResult(code, s.Obligations.Single(o => o.Code == code).Name, calculated, preliminary,
                errors.Count == 0 ? preliminary : null, favor, errors.Count == 0 ? "Determinado revisable" : "Pendiente; propuesta no aprobada",
                errors.Distinct().ToArray(), ids.Distinct().ToArray()) { Formula = formula });
        }
    }

    public static void RecordRevision(ResicoWorkingSession s)
    {
        // The snapshot covers the whole reviewable state plus each document's UUID and SHA-256, so
        // a changed document also changes the fingerprint.
        var snap = JsonSerializer.Serialize(new
        {
            s.Flavor, s.RuleVersion, s.Captures, s.SourceDecisions, s.Movements, s.Notes,
            s.Investments, s.Questions, s.Obligations, s.ProfileConfirmed, s.CoverageReviewed,
            s.CreditabilityReviewed, s.BorderStimulusReviewed, s.Responsible, s.ReviewEvidence,
            s.RegimeFromPeriod, s.RegimeToPeriod,
            Documents = s.Dossier.Documents.Select(e => new { e.Document.Uuid, e.Sha256 })
        });
        var entries = new Dictionary<string, string>();
        // Each entry is stored as its own JSON string, so changes can be compared per key.
        void Entry(string key, object value) => entries[key] = JsonSerializer.Serialize(value);
        foreach (var f in s.Captures)
            Entry("Campo:" + f.Code, new { f.XmlValue, f.ManualValue, f.Adjustment, f.Reviewed, f.Reason, f.SourceUuids });
        foreach (var d in s.SourceDecisions) Entry("Fuente:" + d.Uuid, d);
        foreach (var m in s.Movements) Entry("Movimiento:" + m.Key, m);
        foreach (var n in s.Notes) Entry("Nota:" + n.Uuid, n);
        foreach (var i in s.Investments) Entry("Inversión:" + i.AssetUuid + ":" + i.Period, i);
        foreach (var q in s.Questions) Entry("Elegibilidad:" + q.Code, q);
        foreach (var o in s.Obligations) Entry("Obligación:" + o.Code, o);
        Entry("Perfil", new { s.ProfileConfirmed, s.CoverageReviewed, s.CreditabilityReviewed, s.BorderStimulusReviewed, s.Responsible, s.ReviewEvidence, s.RegimeFromPeriod, s.RegimeToPeriod });
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var (key, value) in entries)
        {
            // New keys are logged with "Sin registro" as their earlier value, and only keys whose
            // JSON differs are logged.
            s.RevisionEntries.TryGetValue(key, out var before);
            if (before != value)
                s.History.Add(now + " Responsable=" + s.Responsible + " " + key + " Antes=" + (before ?? "Sin registro") + " Después=" + value);
        }
        // Keys that disappeared since the last revision are logged as removed, along with their
        // last value.
        foreach (var key in s.RevisionEntries.Keys.Except(entries.Keys))
            s.History.Add(now + " Responsable=" + s.Responsible + " Retirado " + key + " Antes=" + s.RevisionEntries[key]);
        // The entries are replaced before the fingerprint check, so the next call compares against
        // this state even when the fingerprint is unchanged.
        s.RevisionEntries = entries;
        var h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(snap)));
        // An identical fingerprint adds no summary line. Any difference is logged once and stored.
        if (h == s.RevisionSnapshot) return;
        s.History.Add(DateTimeOffset.UtcNow.ToString("O") + " Entradas/revisiones modificadas; huella " + h);
        s.RevisionSnapshot = h;
    }

    /// <summary>
    /// Clears every review flag and resets questions to unconfirmed (null), forcing Calculate to
    /// report all results as pending until they are reviewed again. Captured values, reasons,
    /// obligation applicability, responsible and evidence are left in place.
    /// </summary>
    public static void Invalidate(ResicoWorkingSession s)
    {
        s.ProfileConfirmed = s.CoverageReviewed = s.CreditabilityReviewed = s.BorderStimulusReviewed = false;
        foreach (var f in s.Captures) f.Reviewed = false;
        foreach (var q in s.Questions) q.Confirmed = null;
        foreach (var d in s.SourceDecisions) d.Reviewed = false;
        foreach (var m in s.Movements) m.VatReviewed = m.IsrReviewed = m.CashReviewed = false;
        foreach (var n in s.Notes) n.Reviewed = false;
        foreach (var i in s.Investments) i.Reviewed = false;
    }
}
