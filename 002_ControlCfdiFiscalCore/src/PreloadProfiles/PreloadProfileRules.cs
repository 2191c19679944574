/*
 * Estimates provisional ISR, payroll ISR withheld and IVA for several taxpayer profiles. It works
 * from a loaded document set (`paper`) and a year capture that holds manual fields, choices,
 * adjustments and credit lots. `Calculate` validates the capture, initializes its text contracts,
 * then runs a private `Engine`. `Run` records warnings and control metrics, dispatches to one ISR
 * routine per profile, then computes payroll and IVA, snapshotting each concept in that order.
 * Each routine threads a blocking list and an assumptions list through shared helpers, and any
 * blocking entry nulls the concept's amounts when `Concept` builds it. Engine state (metrics,
 * warnings, missing fields and `currentConcept`) is shared by all helpers, so `currentConcept`
 * must be set before each concept's routine runs. Throughout, a null decimal means an unknown
 * amount, never zero.
 */
using System.Globalization;
using System.Text.Json;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Platforms;
using ControlCfdiFiscal.Core.Rental606;
using ControlCfdiFiscal.Core.Resico;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Static entry point: exposes the cent rounding, the platform rate table and `Calculate`, and
/// keeps all per-run state inside `Engine`.
/// </summary>
public static class PreloadProfileRules
{
    public const string Version = "PRECARGA-PERFILES-2025-2026-v4-textos.20261018";
    /// <summary>
    /// Rounds to two decimals with midpoints moved away from zero. For example, 2.345 becomes 2.35
    /// and -2.345 becomes -2.35, where banker's rounding would give 2.34.
    /// </summary>
    public static decimal Cent(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Maps a service type to an ISR rate: 01 to 03 give 2.1%, 04 gives 4%, and 05 or 06 give 1% in
    /// 2025 and 2.5% in 2026. Any other year or code throws `ArgumentException`. Callers check the
    /// code first: `PlatformFacts` only calls this when every detail is 01 to 06, or once the
    /// chosen activity is 01, 04 or 05. Example: 10,000 of type 05 in 2026 gives 250.
    /// </summary>
    public static decimal PlatformRate(int year, string type)
    {
        return type switch
        {
            "01" or "02" or "03" => .021m,
            "04" => .04m,
            "05" or "06" => year switch { 2025 => .01m, 2026 => .025m, _ => throw new ArgumentException("Ejercicio no soportado.") },
            _ => throw new ArgumentException("Tipo de servicio sin tasa conocida.")
        };
    }
    /// <summary>
    /// `Validate` runs before `InitializeNew`, and both run before the engine reads the year
    /// capture. The engine is built with `formerContracts` false and an empty signature dictionary.
    /// </summary>
    public static PreloadResult Calculate(PreloadPaper paper, PreloadYearCapture year)
    {
        // Validation comes first so that `InitializeNew` and the engine never work on a capture
        // that failed the workflow's checks.
        PreloadCaptureWorkflow.Validate(year, paper.Context);
        PreloadTextContracts.InitializeNew(year, paper.Context.Taxpayer.Month);
        // A new engine is created for each call, because `Run` appends to instance lists; running
        // it twice would duplicate metrics and warnings.
        return new Engine(paper, year, false, []).Run();
    }

    /// <summary>
    /// One-shot calculator. Every routine appends to the shared lists below, and the three concept
    /// routines must run in the order `Run` uses, because `Snapshot` slices metrics by position.
    /// </summary>
    private sealed class Engine(PreloadPaper paper, PreloadYearCapture year, bool formerContracts, Dictionary<string, string> signatures)
    {
        /// <summary>
        /// Ordered list of every metric emitted. `Snapshot` relies on its indices to know which
        /// metrics belong to which concept.
        /// </summary>
        private readonly List<PreloadMetric> metrics = [];
        /// <summary>
        /// Decides, per concept, which document issues are relevant and whether they block (read
        /// through `SourceErrors`).
        /// </summary>
        private readonly PreloadIssueScope issueScope = new(paper, year);
        private readonly List<string> warnings = [];
        /// <summary>
        /// Missing keys, each paired with the concept that was current when `Need` recorded it. The
        /// same key may therefore appear once under ISR and once under IVA.
        /// </summary>
        private readonly List<PreloadMissingField> missingFields = [];
        /// <summary>
        /// Index into `metrics` where the current concept's inputs begin. `Snapshot` moves it
        /// forward after each concept.
        /// </summary>
        private int signatureStart;
        /// <summary>
        /// Starts as ISR, so the requirements checked in `Run` before the ISR dispatch are filed
        /// under ISR. `Run` later switches it to NOMINA and then IVA.
        /// </summary>
        private string currentConcept = "ISR";
        private string Contract(string text) => formerContracts
            ? text switch { "Sí"=>"SÍ","México"=>"MÉXICO","Habitación exenta"=>"Habitación exenta","Retención"=>"Retención","Retención ISR"=>"Retención ISR","Deducción"=>"Deducción", _=>text }
            : text;
        /// <summary>
        /// Serializes a concept into `signatures[code]`: its amounts, its assumptions, only the
        /// metrics added since the previous snapshot, and the missing keys filed under that code.
        /// Moving `signatureStart` afterwards keeps the next concept from reusing this concept's
        /// metrics.
        /// </summary>
        private void Snapshot(string code, PreloadConcept concept)
        {
            signatures[code] = JsonSerializer.Serialize(new
            {
                concept.Caused,
                concept.Payable,
                concept.Favor,
                concept.Pending,
                concept.Assumptions,
                Inputs = metrics.Skip(signatureStart).Select(m => new { m.Code, m.Value }),
                Missing = missingFields.Where(m => m.Concept == code).Select(m => m.Key)
            });
            signatureStart = metrics.Count;
        }
        /// <summary>
        /// Records a missing key at most once per (key, current concept) pair, so repeated checks
        /// within one concept do not pile up duplicates.
        /// </summary>
        private void Need(string key)
        {
            if (!missingFields.Any(x => x.Key == key && x.Concept == currentConcept))
                missingFields.Add(new PreloadMissingField(key, currentConcept));
        }
        /// <summary>
        /// Marks the choice key missing when its current value is not one of the allowed options.
        /// An absent choice falls back through `Choice`, so it counts as missing unless the
        /// fallback is itself listed.
        /// </summary>
        private void NeedChoice(string key, params string[] options)
        {
            if (!options.Contains(Choice(key)))
                Need(key);
        }
        /// <summary>
        /// Human label used in blocking messages. Unknown keys are returned unchanged, so those
        /// messages show the raw key.
        /// </summary>
        public static string FieldLabel(string key) => key switch
        {
            "Ptu"=>"PTU pagada","Losses"=>"Pérdidas actualizadas","Previous"=>"Pagos anteriores","OwnWithholding"=>"ISR propio retenido","ExtraIncome"=>"Ajuste de ingresos","Predial"=>"Predial pagado","VatAdjustment"=>"Ajuste IVA","VatCharges"=>"Otros cargos IVA","DeductionAdjustment"=>"Ajuste de deducciones","InvestmentDeduction"=>"Deducción de inversiones","PayrollDeduction"=>"Deducción de nómina",_=>key
        };
        private PreloadContext C => paper.Context;
        /// <summary>
        /// Resolves the period for the taxpayer's month on every access, so it always reflects the
        /// year capture as it stands now.
        /// </summary>
        private PreloadPeriodCapture P => year.Period(C.Taxpayer.Month);
        private int M => C.Taxpayer.Month;
        private bool Rental => C.Profile == PreloadProfile.Rental606;
        /// <summary>
        /// XML mode is read per concept from the current period. It changes meaning whenever
        /// `currentConcept` changes, which is why the concept must be set before its routine runs.
        /// </summary>
        private bool Auto => P.IsXml(currentConcept);
        /// <summary>
        /// True when the issue scope blocks the current concept. It suppresses the "assumed zero
        /// without sources" shortcuts in `Documentary` and `Payroll`.
        /// </summary>
        private bool SourceErrors => issueScope.Blocks(currentConcept);
        /// <summary>
        /// Central source resolver for an XML-derived amount. It always records a "known XML"
        /// metric, using `knownSource` instead of `raw` when `separateKnown` is set, with
        /// emitted-side ids that include platform retentions. In XML mode it may substitute 0 with
        /// an assumption. Otherwise it defers to `Input`, where a manual override wins and a null
        /// value becomes a blocking entry.
        /// </summary>
        private decimal? Documentary(string key, decimal? raw, string side, int first, int last, string metric, string label, List<string> missing, List<string> assumptions, bool allowEmpty = true, decimal? knownSource = null, bool separateKnown = false)
        {
            var known = separateKnown ? knownSource : raw;
            Metric(metric, label + " · dato XML conocido", known, known is null ? "DESCONOCIDO: ausencia/incompletitud no equivale a cero confirmado" : "XML cargados", side == "Emitido" ? Ids(paper.Span(side, first, last).SelectMany(r => new[] {r.SourceUuid, r.InvoiceUuid}).Concat(PlatformIds())) : CashIds(side, first, last));
            // The zero shortcut needs all of the following: XML mode, `allowEmpty`, no value, no
            // cash rows in the span, and no blocking issues. For an emitted-side Platform625 with
            // retentions in the period it is skipped, because income then comes from those
            // retentions. Example: XML mode, no emitted rows in the month and no errors gives 0,
            // flagged as a supposition.
            if (Auto && allowEmpty && (side != "Emitido" || C.Profile != PreloadProfile.Platform625 || !paper.Retentions.Any(r => r.Document.Period == C.Taxpayer.Period)) && raw is null && !paper.Span(side, first, last).Any() && !SourceErrors)
            {
                assumptions.Add("SUPUESTO SIN FUENTES: " + label + " = 0 solo para estimación; dato real desconocido. No confirma ausencia de operaciones ni cobertura.");
                return 0m;
            }
            return Input(key, raw, missing, label);
        }
        /// <summary>
        /// Origin text for metrics of manual extras. XML mode or a defaulted field reads as an
        /// assumed zero, a field not declared "no aplica" reads as manual capture, and the rest
        /// read as declared not applicable.
        /// </summary>
        private string FieldOrigin(string key) => Auto || P.DefaultFields.Contains(key) ? "0 supuesto; antecedente real desconocido" : !P.NoApply.Contains(key) ? "Captura manual" : "No aplica declarado por usuario";
        private string Choice(string key, string fallback = "") => P.Choices.GetValueOrDefault(key, fallback);
        /// <summary>
        /// Joins non-empty ids, space separated. Duplicates are dropped without regard to case, and
        /// the first spelling seen is kept.
        /// </summary>
        private static string Ids(IEnumerable<string> values) => string.Join(" ", values.Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        /// <summary>
        /// For Platform625, lists the retention documents of the taxpayer's period. A document is
        /// dropped only when a source decision for the same UUID (any case) has `Include` false.
        /// `PlatformFacts` applies the same filter, so the ids match the amounts it sums.
        /// </summary>
        private IEnumerable<string> PlatformIds() => C.Profile == PreloadProfile.Platform625
            ? paper.Retentions.Where(r => r.Document.Period == C.Taxpayer.Period && !year.SourceDecisions.Any(d => d.Uuid.Equals(r.Document.Uuid, StringComparison.OrdinalIgnoreCase) && d.Include == false)).Select(r => r.Document.Uuid)
            : [];
        private string CashIds(string side, int first, int last) => Ids(paper.Span(side, first, last).SelectMany(r => new[] {r.SourceUuid, r.InvoiceUuid}));
        /// <summary>
        /// Nullable addition that propagates the unknown: 5 plus null gives null. One unresolved
        /// term therefore nulls the whole sum.
        /// </summary>
        private static decimal? Add(decimal? a, decimal? b) => a is null || b is null ? null : a.Value + b.Value;
        /// <summary>
        /// Reads a manual field. A blank field and an unparseable field each record `Need` plus a
        /// blocking message and return null. Parsing uses the invariant culture with only a leading
        /// sign and a decimal point: "1000.50" parses, while "1,000.50", " 5" and "1e3" fail.
        /// Negatives are rejected unless `signed` is set.
        /// </summary>
        private decimal? Parse(string key, List<string> missing, bool signed = false)
        {
            if (!P.Fields.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) { Need(key); missing.Add("Completar " + FieldLabel(key) + "; blanco es faltante."); return null; }
            if (!decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || (!signed && value < 0m)) { Need(key); missing.Add("Revisar " + FieldLabel(key) + ": punto decimal, sin separadores."); return null; }
            return value;
        }
        /// <summary>
        /// Optional manual addend. In XML mode it returns 0 with an assumption and ignores any
        /// captured text. Otherwise the value is parsed, and a key listed in `DefaultFields` also
        /// adds an assumption that the zero is supposed.
        /// </summary>
        private decimal? Extra(string key, List<string> missing, List<string> assumptions, bool signed = false)
        {
            if (Auto) { assumptions.Add(key + " = 0 por modo XML; no acredita antecedentes ni pagos reales."); return 0m; }
            var value = Parse(key, missing, signed);
            if (P.DefaultFields.Contains(key)) assumptions.Add(key + " = 0 adicional supuesto; pendiente contrastar antecedentes.");
            return value;
        }
        /// <summary>
        /// A non-blank manual field replaces the XML amount entirely, parsed as non-negative, and
        /// is logged as a metric with the evidence text. Without it the XML value is returned, and
        /// null becomes a blocking entry. XML mode ignores the manual field.
        /// </summary>
        private decimal? Input(string key, decimal? xml, List<string> missing, string label)
        {
            if (!Auto && P.Fields.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
            {
                var value = Parse(key, missing, false);
                metrics.Add(new PreloadMetric(key,label,value,"Reemplazo manual total; no se suma al XML. Soporte: "+P.Fields.GetValueOrDefault("Evidence"),""));
                return value;
            }
            if (xml is null) { Need(key); missing.Add(label + ": completar XML o capturar el total revisado."); }
            return xml;
        }
        /// <summary>
        /// Signed sum of captured adjustments for a concept over the month range. It is always 0 in
        /// XML mode, so captured adjustments stay stored but unapplied.
        /// </summary>
        private decimal Adjustment(string concept, int first, int last) => Auto ? 0m : PreloadCaptureWorkflow.Adjustment(year, first, last, concept);
        private void Support(List<string> missing)
        {
        }
        /// <summary>
        /// For payroll metric codes, the caller's ids are replaced by payroll sources whose date is
        /// in month M or missing.
        /// </summary>
        private void Metric(string code, string name, decimal? value, string origin, string ids = "")
        {
            if (code is "PayrollWorkers" or "PayrollCfdiCount" or "PayrollGrossXmlKnown" or "PayrollGross" or "PayrollTaxed" or "PayrollExemptConsidered" or "PayrollExempt")
                ids = Ids(PreloadPayrollSources.Ids(paper.Payroll.Where(p => p.Date is null || p.Date.Value.Month == M), code));
            metrics.Add(new PreloadMetric(code, name, value, origin, ids));
        }
        /// <summary>
        /// Builds the final concept. In XML mode the estimation notice is inserted first among the
        /// assumptions. Any blocking entry nulls caused, payable and favor; otherwise each is
        /// rounded with `Cent`. Example: caused 1234.565 with no blocking entries gives 1234.57,
        /// and with one entry gives null. Messages keep their first occurrence; ids are non-empty
        /// and distinct without regard to case.
        /// </summary>
        private PreloadConcept Concept(string code,string name,decimal? caused,decimal? payable,decimal? favor,string formula,List<string> missing,List<string> assumptions,IEnumerable<string> ids)
        {
            Support(missing);
            if (Auto)
                assumptions.Insert(0, "ESTIMACIÓN XML: preliminar; ajustes y capturas adicionales conservados sin aplicar. Ceros supuestos no son datos confirmados ni revisión fiscal.");
            return new PreloadConcept(code,name,missing.Count==0&&caused is not null?Cent(caused.Value):null,
                missing.Count==0&&payable is not null?Cent(payable.Value):null,
                missing.Count==0&&favor is not null?Cent(favor.Value):null,formula,missing.Distinct().ToArray(),assumptions.Distinct().ToArray(),ids.Where(s=>s.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        /// <summary>
        /// Order matters here. Warnings and control metrics come first, then profile requirements,
        /// then ISR, NOMINA and IVA, each followed by `Snapshot`.
        /// </summary>
        public PreloadResult Run()
        {
            // Issues relevant to any of the three concepts become individual warnings. The
            // remaining issues are only counted in one summary line and do not block.
            var issues=paper.Issues.Where(i=>new[]{"ISR","IVA","NOMINA"}.Any(c=>issueScope.Relevant(i,c))).ToArray();
            warnings.AddRange(issues.Select(i=>$"{i.Period} {i.Uuid}: {i.Detail}"));
            if(issues.Length<paper.Issues.Count)warnings.Add($"{paper.Issues.Count-issues.Length} avisos fuera del RFC/periodo/conceptos activos: conservados en Ver avisos y en las hojas de auditoría; sin bloqueo automático de este corte.");
            warnings.Add("XML local no acredita sellos, vigencia/cancelación, pago efectivo ni cobertura completa. PUE usa emisión salvo fecha real capturada; REP usa FechaPago y DR, sin sumar impuestos P/Totales otra vez.");
            warnings.Add("G01/G03 + medio bancario es candidato documental; revisar autorización, indispensabilidad, proporción, activos y requisitos. Seleccionar régimen no prueba pertenencia.");
            // Months from January to M with no income events only produce warnings; they never
            // block or zero anything.
            var coverage = paper.Coverage(1, M);
            warnings.AddRange(coverage.Where(r => r.IncomeEvents == 0).Select(r => r.Period + ": sin cobros XML cargados; no prueba cero operaciones."));
            // Start month of the ISR period. RESICO PF/PM, and Rental606 with the last-annual
            // choice, start in January. Quarterly Rental606 starts at the first month of the
            // quarter, for example M=5 gives (4/3)*3+1 = 4 and M=12 gives 10. Every other case
            // starts at M.
            var first=C.Profile is PreloadProfile.ResicoPf or PreloadProfile.ResicoPm||(C.Profile == PreloadProfile.Rental606 && Choice("RentalLastAnnual", "") == Contract("Sí"))?1:
                C.Profile == PreloadProfile.Rental606 && Choice("RentalFrequency", "Mensual") == "Trimestral" ? (M-1)/3*3+1 : M;
            // The VAT period start uses the same quarter arithmetic, but only when the rental VAT
            // frequency is quarterly; otherwise it is the single month.
            var vatFirst=C.Profile==PreloadProfile.Rental606&&Choice("VatFrequency","Mensual")=="Trimestral"?(M-1)/3*3+1:M;
            Metric("IncomeMonth","Ingreso cobrado documental mes",paper.Income(M,M),"Flujo XML; no facturación PPD pendiente",CashIds("Emitido",M,M));
            Metric("IncomeYtd","Ingreso cobrado documental enero al mes",paper.Income(1,M),"Flujo XML; cobertura pendiente",CashIds("Emitido",1,M));
            Metric("Expenses","Gasto pagado candidato en periodo ISR",paper.Expenses(first,M),"G01/G03 + medio bancario; no deducción autorizada",CashIds("Recibido",first,M));
            var billed=paper.Dossier.Documents.Where(d=>d.Document.Type=="I"&&d.Document.IssuerRfc==C.Taxpayer.Rfc&&d.Document.IssuedAt.Year==C.Taxpayer.Year&&d.Document.IssuedAt.Month<=M).ToArray();
            // MXN documents count subtotal minus discount. Other currencies are converted with a
            // positive exchange rate; without one, that document's value is null.
            Metric("BilledYtd","Facturado enero al mes (control)",PreloadPaper.Sum(billed.Select(d=>d.Document.Currency=="MXN"?(d.Document.Subtotal-d.Document.Discount):d.Document.ExchangeRate is > 0?((d.Document.Subtotal-d.Document.Discount)*d.Document.ExchangeRate):null)),"Control XML PUE+PPD; no se suma al flujo",Ids(billed.Select(d=>d.Document.Uuid)));
            // These requirements are filed under the initial ISR concept, because `currentConcept`
            // has not been reassigned yet.
            if (C.Profile == PreloadProfile.Rental606) NeedChoice("RentalMethod", "35%", "Reales");
            if (C.Profile == PreloadProfile.Platform625)
            {
                NeedChoice("PlatformMode","Provisional exclusivo","Definitivo","Mixto AE");
                // The activity choice is required only when no retentions were loaded, because
                // with retentions the service types come from the retention details.
                if(!paper.Retentions.Any())NeedChoice("PlatformActivity","01","04","05");
            }
            (currentConcept,var isr)=C.Profile switch{PreloadProfile.ResicoPf=>("ISR",ResicoPf()),PreloadProfile.ResicoPm=>("ISR",Cumulative(false)),PreloadProfile.Pf612=>("ISR",Cumulative(true)),PreloadProfile.Platform625=>("ISR",PlatformsIsr()),PreloadProfile.Rental606=>("ISR",RentalIsr()),_=>throw new ArgumentException("601 conserva su motor y vista aprobados.")};Snapshot("ISR",isr);
            // The concept switches to NOMINA before `Payroll`, so XML mode, blocking issues and
            // `Need` apply to payroll.
            currentConcept="NOMINA";var nomina=Payroll();Snapshot("NOMINA",nomina);
            currentConcept="IVA";
            // IVA choice requirements are filed under IVA because the concept was switched just
            // above.
            if (C.Profile == PreloadProfile.Rental606) NeedChoice("RentalVatType", "Gravada", Contract("Habitación exenta"), "Mixta");
            if(C.Profile==PreloadProfile.Platform625){
                NeedChoice("PlatformVatMode","Ordinario","Definitivo");
                if(C.Taxpayer.Year==2026)NeedChoice("PlatformDeposit",Contract("México"),"Extranjero");
            }
            // `Vat` gets the VAT period start, which can differ from the ISR start computed in
            // `first`.
            var iva=Vat(vatFirst);Snapshot("IVA",iva);
            // The result carries the legal reference text, the ISR and VAT period labels in the
            // form "YYYY-MM a YYYY-MM", the three concepts in fixed order, all metrics and the
            // deduplicated warnings.
            return new PreloadResult(C,"PRECARGA-PERFILES-2025-2026-v4-textos.20261018; LISR 113E/J,206-211,106,113A-C,115-116; LIVA 5/5D/5F/6/18J-M; RMF y Anexo8 "+C.Taxpayer.Year,$"{C.Taxpayer.Year}-{first:00} a {C.Taxpayer.Year}-{M:00}",$"{C.Taxpayer.Year}-{vatFirst:00} a {C.Taxpayer.Year}-{M:00}",[isr,nomina,iva],metrics,[.. warnings.Distinct()]){MissingFields=missingFields};
        }
        /// <summary>
        /// Income over the month range: the XML or override base, plus the signed ExtraIncome, plus
        /// signed adjustments. A negative net is blocked and returns null. Example: XML 100,000,
        /// extra -5,000 and adjustment 2,000 give 97,000. A blank ExtraIncome in manual mode nulls
        /// the result.
        /// </summary>
        private decimal? Income(int first,int last,List<string> missing,List<string> assumptions)
        {
           var xml=Documentary("IncomeOverride",paper.Income(first,last),"Emitido",first,last,"IsrIncomeXmlKnown","Ingreso cobrado sin IVA en periodo ISR",missing,assumptions);
            xml=Add(xml,Extra("ExtraIncome",missing,assumptions,true));if(xml is not null)xml+=Adjustment("Ingreso",first,last);if(xml is < 0m){missing.Add("Ingreso neto negativo requiere conciliación especial.");return null;}return xml;
        }
        /// <summary>
        /// Own ISR withheld. On the art.54 path only the OwnWithholding field counts and is logged.
        /// Otherwise it is the XML retention of tax 001, plus OwnWithholding, plus signed
        /// adjustments. A negative result is still returned, but its blocking entry makes `Concept`
        /// null the amounts.
        /// </summary>
        private decimal? Held(int first,int last,List<string> missing,List<string> assumptions,bool art54=false)
        {
            if(art54)
            {
                var value=Extra("OwnWithholding",missing,assumptions);Metric("Art54","Retención propia art.54 capturada",value,FieldOrigin("OwnWithholding"));return value;
            }
            var retention=Contract("Retención ISR");
        var xml=Documentary("WithholdingOverride",paper.Tax("Emitido",Contract("Retención"),"001",first,last,false,false),"Emitido",first,last,"IsrHeldXmlKnown","ISR retenido propio observado",missing,assumptions);xml=Add(xml,Extra("OwnWithholding",missing,assumptions));if(xml is not null)xml+=Adjustment(retention,first,last);if(xml is < 0m)missing.Add("Retención propia negativa.");return xml;
        }
        /// <summary>
        /// Monthly RESICO PF. The base is only month M, and no earlier months or expenses are
        /// subtracted.
        /// </summary>
        private PreloadConcept ResicoPf()
        {
            // `b` collects blocking messages and `m` collects assumptions, which is the same
            // pairing used by every concept routine.
            List<string>b=[];List<string>m=new(1){"RESICO PF: mes, tasa sobre toda la base; sin deducir gastos ni pagos de meses anteriores. Definitividad ordinaria RMF 2025/2026 condicionada a pertenencia."};
            var income=Income(M,M,b,m);var held=Held(M,M,b,m);decimal? caused=null,payable=null,favor=null;
            // Either the month base or the XML income from January to M above 3.5 million blocks.
            // A null income makes the comparison false.
            if(income>3_500_000m||paper.Income(1,M)>3_500_000m)b.Add("Límite RESICO PF de 3.5 millones: revisar pertenencia y exclusiones legales; fuera del cálculo ordinario.");
            // Runs only when both values are known and non-negative. Payable and favor are the two
            // one-sided differences. Example: caused 500 and held 625 give payable 0 and favor
            // 125.
            if(income is not null&&held is not null&&income>=0m&&held>=0m){var r=ResicoRules.Pf(income.Value,held.Value);caused=Cent(r.Caused);payable=Math.Max(0m,caused.Value-held.Value);favor=Math.Max(0m,held.Value-caused.Value);Metric("Rate","Tasa RESICO PF sobre toda la base",r.Rate,"LISR113E; no marginal");}
            Metric("IsrIncome","Base ISR mensual",income,"Flujo/reemplazo + ajustes sustentados",CashIds("Emitido",M,M));Metric("IsrHeld","ISR efectivamente retenido",held,"XML/captura; no se inventa 1.25% por cliente PM",CashIds("Emitido",M,M));
            return Concept("ISR","ISR RESICO persona física",caused,payable,favor,"Ingreso mensual sin IVA × tasa 1/1.1/1.5/2/2.5% − retención efectiva. Exceso separado; no arrastre automático.",b,m,paper.Span("Emitido",M,M).SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}));
        }
        /// <summary>
        /// Deductions over the month range. A manual total replaces everything; otherwise XML
        /// expenses, payroll cost, investments, manual payroll, a signed adjustment field and
        /// captured adjustments are added together.
        /// </summary>
        private decimal? Deductions(int first,int last,List<string> missing,List<string> assumptions)
        {
            // Computed before `Documentary` so it reflects whether the override text exists,
            // independent of how it parses.
            var manual=!Auto&&!string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("DeductionOverride"));
            // The XML expense amount is passed only when received rows exist; otherwise null. That
            // lets `Documentary` either assume zero in XML mode or block.
            var total=Documentary("DeductionOverride",paper.Span("Recibido",first,last).Any()?paper.Expenses(first,last):null,"Recibido",first,last,"ExpensesXmlKnown","Deducciones pagadas candidatas / total manual",missing,assumptions);
            if(manual)assumptions.Add("Total manual de deducciones reemplaza gasto XML, nómina e inversiones; no se vuelven a sumar.");
            else
            {
                // Only payroll with a date inside the range counts. Undated receipts are excluded
                // here, unlike the payroll metric id filter.
                var pay=paper.Payroll.Where(p=>p.Date is not null&&p.Date.Value.Month>=first&&p.Date.Value.Month<=last).ToArray();
                if(pay.Length>0)
                {
                    var t=PreloadPaper.Sum(pay.Select(p=>p.DeductibleTaxed));var x=PreloadPaper.Sum(pay.Select(p=>p.DeductibleExempt));decimal? n=null;
                    // With exempt pay above zero, XML mode or a missing 47%/53% choice blocks and
                    // leaves the payroll cost null. Otherwise cost is taxed plus exempt times the
                    // factor. Example: taxed 100,000 and exempt 20,000 give 110,600 at 53% or
                    // 109,400 at 47%. With zero exempt pay the cost is just the taxed amount.
                    if(t is null||x is null)missing.Add("Gasto de nómina incompleto.");else if(x>0m&&(Auto||Choice("PayrollExemptFactor","")is not("47%"or"53%")))
                    {NeedChoice("PayrollExemptFactor","47%","53%");missing.Add("Factor externo 47%/53% de nómina exenta requerido en modo manual para gasto ISR; elección conservada sin aplicar en XML.");}
                    else n=t.Value+(x.Value*(Choice("PayrollExemptFactor","")=="53%"?.53m:.47m));
                    // A null payroll cost, whether blocked or incomplete, nulls the whole
                    // deduction total through `Add`.
                    total=Add(total,n);
                    Metric("PayrollDeduction","Gasto nómina candidato sin PTU/viáticos",n,"Gravado + factor externo de exento; no neto pagado",Ids(pay.Select(p=>p.Uuid)));
                }
                else assumptions.Add("Sin nómina emitida cargada: gasto candidato no incluye nómina ausente; cobertura pendiente.");
                // Investments and the manual payroll field are added even when XML payroll was
                // found, so both sources can contribute.
                total=Add(total,Extra("InvestmentDeduction",missing,assumptions));
                total=Add(total,Extra("PayrollDeduction",missing,assumptions));
            }
            // The adjustment field may be negative. A negative net deduction blocks but is still
            // returned.
            total=Add(total,Extra("DeductionAdjustment",missing,assumptions,true));if(total is not null)total+=Adjustment(Contract("Deducción"),first,last);if(total is < 0m)missing.Add("Deducción neta negativa requiere revisión.");return total;
        }
        /// <summary>
        /// Cumulative January-to-M ISR. `businessActivity` selects the published-tariff path;
        /// otherwise the 30% rate path with art.54 withholding is used.
        /// </summary>
        private PreloadConcept Cumulative(bool businessActivity)
        {
            List<string>b=[];List<string>m=new(1){businessActivity?"Actividad empresarial/profesional: flujo enero al mes y tarifa acumulada publicada art.106; sin coeficiente.":"RESICO PM: flujo enero al mes, deducciones, PTU y pérdida actualizada; 30%, sin coeficiente. Retenciones de trabajadores no son crédito propio."};
            // When businessActivity is false, Held takes the art.54 path, so only the manual OwnWithholding
            // field counts and XML ISR retention is not used.
            var income=Income(1,M,b,m);var deductions=Deductions(1,M,b,m);var ptu=Extra("Ptu",b,m);var losses=Extra("Losses",b,m);var previous=Extra("Previous",b,m);var held=Held(1,M,b,m,!businessActivity);decimal? caused=null,payable=null;
            // From February on, the cumulative base needs every earlier month to have documents.
            // Otherwise a manual total becomes mandatory.
            if(M>1)
            {
                // True only if each month from 1 to M-1 has at least one emitted cash row. A
                // single empty month triggers the requirement.
                var cashMonths=Enumerable.Range(1,M-1).All(month=>paper.Span("Emitido",month,month).Any());
                var paymentMonths=Enumerable.Range(1,M-1).All(month=>paper.Span("Recibido",month,month).Any());
                // The requirement is skipped only outside XML mode, when a manual IncomeOverride
                // has been entered.
                if(!cashMonths&&(Auto||string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("IncomeOverride"))))
                {Need("IncomeOverride");b.Add("Sin cobros anteriores cargados: confirmar ingreso acumulado completo desde enero; una carpeta de un mes no acredita cero en meses previos.");}
                if(!paymentMonths&&(Auto||string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("DeductionOverride"))))
                {Need("DeductionOverride");b.Add("Sin gastos anteriores cargados: confirmar deducciones acumuladas completas desde enero, incluso cero confirmado.");}
            }
            // A null `previous` also compares as not equal to 0m, so an unresolved value in
            // January adds this message as well.
            if(M==1&&previous!=0m)b.Add("Enero no admite pagos provisionales anteriores del mismo ejercicio.");
            // Computes only when all six inputs are known and non-negative; otherwise caused and
            // payable stay null.
            if(income is not null&&deductions is not null&&ptu is not null&&losses is not null&&held is not null&&previous is not null&&new[] {income,deductions,ptu,losses,held,previous}.All(v=>v>=0m))
            {
                // The tariff path also records the bracket lower limit, fixed fee and percentage
                // so the tariff lookup can be audited.
                decimal basis;if(businessActivity){var r=Pf612Rules.Calculate(C.Taxpayer.Year,M,income.Value,deductions.Value,ptu.Value,losses.Value,held.Value,previous.Value);basis=r.TariffBasis;caused=Cent(r.Caused);Metric("TariffLower","Límite inferior de tarifa publicada",r.Bracket?.Lower,"Anexo8 literal",Pf612Rules.Source(C.Taxpayer.Year));Metric("TariffFixed","Cuota fija publicada",r.Bracket?.Fixed,"Anexo8 literal");Metric("TariffPercent","Porcentaje excedente",r.Bracket?.Percent,"Anexo8 literal");}
                else{var r=ResicoRules.Pm(income.Value,deductions.Value,ptu.Value,losses.Value,previous.Value,held.Value);basis=r.TaxBasis;caused=Cent(r.Caused);}
                // Payable is floored at zero. Example: caused 30,000, held 5,000 and previous
                // 20,000 give 5,000; with previous 28,000 it gives 0, and the excess is not turned
                // into a favor balance.
                payable=Math.Max(0m,caused.Value-held.Value-previous.Value);Metric("IsrBasis","Base gravable acumulada",basis,"Ingreso − deducciones − PTU − pérdida aplicada");
            }
            Metric("Ptu","PTU pagada acumulada considerada",ptu,FieldOrigin("Ptu"));Metric("Losses","Pérdida actualizada considerada",losses,FieldOrigin("Losses"));Metric("IsrIncome","Ingreso acumulado considerado",income,"Flujo XML / reemplazo manual",CashIds("Emitido",1,M));Metric("IsrDeductions","Deducciones acumuladas consideradas",deductions,"Candidatas / total manual; procedencia por revisar",CashIds("Recibido",1,M));
            Metric("Previous","Pagos provisionales anteriores reales",previous,Auto||P.DefaultFields.Contains("Previous")?"0 supuesto; no acredita pago":"Captura de pagos efectivamente enterados. Soporte: "+P.Fields.GetValueOrDefault("Evidence"));Metric("IsrHeld","Retención propia aplicada",held,businessActivity?"XML/captura; nunca ISR de empleados":"Art.54 manual; no ISR de empleados");
            // Only an assumption note; crossing 35 million never blocks or changes the profile.
            if(!businessActivity&&paper.Income(1,M)>35_000_000m)m.Add("Ingresos XML superan 35 millones: revisar elegibilidad y salida en ejercicio siguiente; no cambia automáticamente el régimen.");
            // Favor is fixed at 0. The ids span all cash rows and all payroll, not only the
            // period.
            return Concept("ISR",businessActivity?"ISR actividad empresarial/profesional":"ISR RESICO persona moral",caused,payable,0m,
                businessActivity?"Base acumulada × tarifa publicada del mes − retenciones propias acumuladas − pagos anteriores reales.":"Max(ingresos cobrados − deducciones pagadas − PTU − pérdida aplicada,0) × 30% − pagos anteriores reales − art.54. Exceso provisional no es saldo a favor definitivo.",b,m,
                paper.Cash.SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}).Concat(paper.Payroll.Select(p=>p.Uuid)));
        }
        /// <summary>
        /// Payroll ISR withheld for month M. Only the salaries group forms the concept; assimilated
        /// and unclassified rows are reported separately.
        /// </summary>
        private PreloadConcept Payroll()
        {
         List<string>b=[];List<string>m=new(1){"Nómina emitida por FechaPago. Salarios integran la tarjeta; asimilados quedan visibles fuera del total."};
            var rows=PreloadPayrollSplit.Rows(paper,M);var salaryRows=rows.Where(r=>r.Group=="Salarios").ToArray();
            var assimilated=rows.Where(r=>r.Group=="Asimilados").ToArray();
            var others=rows.Where(r=>r.Group is not ("Salarios" or "Asimilados")).ToArray();
            // Absence counts only when there are no rows and it was confirmed: `PayrollPresence`
            // decides when present, and otherwise the "No" choice does.
            var absent=(P.PayrollPresence?.ConfirmedAbsent??Choice("PayrollApplies")=="No")&&rows.Length==0;
            // True when the PayrollDeduction field parses as a positive amount. A signed or blank
            // value does not count.
            var loaded = P.Fields.TryGetValue("PayrollDeduction", out var rawPayroll)&&decimal.TryParse(rawPayroll, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,out var payroll)&&payroll>0m;
            // "Unknown" means nothing suggests payroll exists and nothing blocks it. Only this
            // state, or confirmed absence, allows a zero without sources.
            var unknown=rows.Length==0&&!absent&&!loaded&&!SourceErrors&&!issueScope.HasExcludedPayroll;
            var original=PreloadPayrollSplit.Original(rows,"Salarios");var originalAssimilated=PreloadPayrollSplit.Original(rows,"Asimilados");
            var effective=PreloadPayrollSplit.Effective(rows,"Salarios",P,out var salaryOrigin);
            var effectiveAssimilated=PreloadPayrollSplit.Effective(rows,"Asimilados",P,out var assimilatedOrigin);
            // Confirmed absence fills both groups with zero. The unknown case zeroes only salaries
            // and leaves assimilated null, which triggers the warning below.
            if(absent){effective??=0m;effectiveAssimilated??=0m;m.Add("Ausencia de pagos de nómina confirmada manualmente para este periodo; no inferida de XML vacíos.");}
            else if(unknown&&effective is null){effective=0m;m.Add("SUPUESTO SIN FUENTES: ISR de salarios = 0 documental provisional. Ausencia de pagos por confirmar.");}
            // Unclassified CFDI only block when no salary amount was resolved; their retentions
            // are never assigned to a group.
            if(others.Length>0){if(effective is null)b.Add("CFDI de nómina sin clasificación: captura el ISR salarios para calcular.");warnings.Add("Nómina: "+others.Length+" CFDI sin clasificación de grupo; sus retenciones no se asignan automáticamente.");}
            if(effective is null)b.Add("ISR retenido por salarios sin importe comprobable; capturar reemplazo o declarar No aplica.");
            if(effectiveAssimilated is null)warnings.Add("ISR de asimilados sin importe confirmado: Sin datos, no equivale a cero.");
            if(salaryRows.Length>0&&Choice("PayrollApplies")=="No")m.Add("Hay CFDI de salarios aunque antes se indicó no aplicable; conservar originales.");
            Metric("PayrollSalaryXmlKnown","ISR salarios original XML",original,original is null?"Sin CFDI de salarios; no equivale a cero":"ISR 002 XML",Ids(PreloadPayrollSplit.Ids(rows,"Salarios")));
            Metric("PayrollAssimilatedXmlKnown","ISR asimilados original XML",originalAssimilated,originalAssimilated is null?"Sin CFDI de asimilados; no equivale a cero":"ISR 002 XML",Ids(PreloadPayrollSplit.Ids(rows,"Asimilados")));
            Metric("PayrollSalaryIsr","ISR retenido por salarios considerado",effective,salaryOrigin,Ids(PreloadPayrollSplit.Ids(rows,"Salarios")));
            Metric("PayrollAssimilatedIsr","ISR retenido por asimilados separado",effectiveAssimilated,assimilatedOrigin,Ids(PreloadPayrollSplit.Ids(rows,"Asimilados")));
            // Difference is effective minus original XML. Example: original 8,000 and effective
            // 8,500 give 500. It is null when either value is unknown.
            Metric("PayrollSalaryManualDifference","Ajuste manual ISR salarios frente al XML",original is not null&&effective is not null?effective-original:null,original is null?"Sin XML original para calcular diferencia":"Importe efectivo menos original XML");
            Metric("PayrollAssimilatedManualDifference","Ajuste manual ISR asimilados frente al XML",originalAssimilated is not null&&effectiveAssimilated is not null?effectiveAssimilated-originalAssimilated:null,originalAssimilated is null?"Sin XML original para calcular diferencia":"Importe efectivo menos original XML");
            Metric("PayrollTaxed","Nómina gravada mes",PreloadPaper.Sum(rows.Select(p=>p.Taxed)),"XML emitido");Metric("PayrollExempt","Nómina exenta mes",PreloadPaper.Sum(rows.Select(p=>p.Exempt)),"XML emitido");
            // Takes identities from this month's rows that have a non-empty CURP and groups them
            // by worker. A worker counts as a conflict when more than one CURP appears, compared
            // without regard to case.
            var curpConflicts=paper.PayrollIdentities().Where(i=>rows.Any(r=>r.Uuid==i.Uuid)&&i.Curp.Length>0).GroupBy(i=>i.Worker).Where(g=>g.Select(i=>i.Curp).Distinct(StringComparer.OrdinalIgnoreCase).Count()>1).ToArray();
            var gross=PreloadPaper.Sum(rows.Select(r=>r.Taxed+r.Exempt));
            var knownExempt=PreloadPaper.Sum(rows.Select(r=>r.Exempt));var emptyZeros=absent||unknown;var cfdiIds=Ids(rows.Select(r=>r.Uuid));
            // Null when there are no rows and absence was not confirmed, so an empty load is not
            // reported as zero people.
            Metric("PayrollWorkers","Personas distintas en CFDI cargados",rows.Length>0||absent?rows.Select(r=>r.Worker).Where(s=>s.Length>0).Distinct().Count():null,"RFC observados; no acredita número real de trabajadores",cfdiIds);
            Metric("PayrollCfdiCount","CFDI nómina del periodo",PreloadPayrollSources.Ids(rows,"PayrollCfdiCount").Length,"Fuentes cargadas",cfdiIds);
            Metric("PayrollGrossXmlKnown","Sueldos/asimilados gravados + exentos conocidos",gross,"XML; vacío significa desconocido",cfdiIds);
            // In the absent or unknown states this shows an assumed 0, even though the known-XML
            // metric above may be null.
            Metric("PayrollGross","Pagos de sueldos/asimilados considerados",emptyZeros?0m:gross,emptyZeros?"0 SUPUESTO sin fuentes; pagos reales desconocidos":"Gravado + exento XML",cfdiIds);
            Metric("PayrollExemptConsidered","Pagos exentos considerados",emptyZeros?0m:knownExempt,emptyZeros?"0 SUPUESTO sin fuentes; dato real desconocido":"XML");
            Metric("PayrollCurpConflicts","RFC con CURP distintas en XML",curpConflicts.Length,"Comparación de CURP presentes; no validación externa",Ids(curpConflicts.SelectMany(g=>g.Select(i=>i.Uuid))));
            if(curpConflicts.Length>0)warnings.Add("Nómina: "+curpConflicts.Length+" RFC con CURP distintas entre sus XML; revisar documentos fuente.");
            // Caused and payable are both the effective salary ISR, and favor is 0.
            return Concept("NOMINA","ISR retenido por salarios",effective,effective,0m,"ISR 002 de salarios por FechaPago o reemplazo manual; asimilados separados fuera de las tres tarjetas.",b,m,PreloadPayrollSplit.Ids(rows,"Salarios"));
        }
        /// <summary>
        /// Rental ISR over the current month or quarter, with no subtraction of earlier payments.
        /// It has three paths: XML-mode annual (blocked), manual annual at month 12, and ordinary
        /// periodic.
        /// </summary>
        private PreloadConcept RentalIsr()
        {
            List<string> b = []; List<string> m = new(1) { "Arrendamiento: un impuesto por contribuyente, agregado de inmuebles; periodo corriente, sin restar pagos anteriores ordinarios." };
            // Blocks when periods of the year carry more than one distinct non-empty deduction
            // method, when a quarter is not closed (M%3 != 0), or when other income regimes
            // coexist with a quarter. Income and withholding are then read over first..M.
            var quarterly = Choice("RentalFrequency", "Mensual") == "Trimestral"; var first = quarterly ? (M - 1) / 3 * 3 + 1 : M; if (year.Periods.Values.Select(p => p.Choices.GetValueOrDefault("RentalMethod", "")).Where(s => s.Length > 0).Distinct().Count() > 1) b.Add("Opción de deducción debe ser global y estable en provisionales del ejercicio; reconciliar periodos anteriores."); if (quarterly && M % 3 != 0) b.Add("ISR trimestral requiere cierre de trimestre."); if (quarterly && paper.OtherIncomeRegimes) b.Add("Otras actividades emitidas en régimen distinto: trimestre 606 no habilitado por coexistencia AE/plataformas; revisar composición externa."); var method = Choice("RentalMethod"); if (method is not ("35%" or "Reales")) b.Add("Elegir deducción opcional 35% o deducciones reales."); var income = Income(first, M, b, m); var held = Held(first, M, b, m); decimal? deduction = null, payable = null, tax = null, excess = null, predialMetric = null;
            // Example: income 40,000 and predial 1,200 give 0.35*40,000 + 1,200 = 15,200. A null
            // income or predial leaves the deduction null.
            if (method == "35%") { var pred = Extra("Predial", b, m); predialMetric = pred; deduction = income is null || pred is null ? null : income.Value * .35m + pred.Value; m.Add("35% de rentas + predial pagado deducible; no se agregan otros gastos, nómina ni inversiones. Opción global durante provisionales del ejercicio."); }
            else if (method == "Reales" && Auto) b.Add("Gastos reales requieren desmarcar modo XML y total manual revisado; capturas anteriores conservadas sin aplicar.");
            else if (method == "Reales") { deduction = Parse("RentalRealDeduction", b); if (deduction is not null) deduction += Adjustment(Contract("Deducción"), first, M); if (deduction is < 0m) b.Add("Deducción real neta negativa requiere conciliación."); m.Add("Total manual real reemplaza XML y nómina; revisar predial, inmuebles, copropiedad, uso propio y requisitos."); }
            // Under the 35% option any non-zero deduction adjustment blocks rather than being
            // added.
            if (method == "35%" && Adjustment(Contract("Deducción"), first, M) != 0m) b.Add("Ajuste adicional de deducción incompatible con 35%; solo predial deducible capturado, sin agregar otros gastos.");
            // Sums applications of same-year excess lots whose month falls in first..M. It is 0 in
            // XML mode.
            var applications = Auto ? 0m : year.RentalExcess.Sum(l => l.Applications.Where(a => a.Month >= first && a.Month <= M).Sum(a => a.Amount));
            // The applied excess may not exceed the positive base. Example: income 20,000 and
            // deduction 8,200 leave 11,800 available, so applying 12,000 blocks.
            if (deduction is not null && income is not null && applications > Math.Max(0m, income.Value - deduction.Value)) b.Add("Exceso 606 asignado supera base disponible; reducir aplicación sin consumir el remanente.");
            // With the last-annual choice in XML mode, tax, payable and withholding are nulled and
            // the annual metrics are recorded empty.
            if (Choice("RentalLastAnnual", "") == Contract("Sí") && Auto)
            {
                b.Add("Anualización requiere desmarcar modo XML y antecedentes anuales revisados; capturas conservadas sin aplicar.");
                payable = null; tax = null; held = null;
                Metric("RentalAnnualIncome", "Ingreso anual considerado", null, "Captura anual conservada sin aplicar en modo XML");
                Metric("RentalAnnualDeductions", "Deducción anual considerada", null, "Captura anual conservada sin aplicar en modo XML");
            }
            else if (Choice("RentalLastAnnual", "") == Contract("Sí"))
            {
                // The annual computation still runs in other months but is blocked, so no amounts
                // are published.
                if (M != 12) b.Add("La anualización solo corresponde al último periodo.");
                // All four annual totals are parsed as non-negative manual fields, and each blank
                // one blocks.
                var annualIncome = Parse("AnnualIncome", b); var annualDeductions = Parse("AnnualDeductions", b); var annualWithheld = Parse("AnnualWithheld", b); var annualPrevious = Parse("AnnualPrevious", b);
                // In the annual path, payable is the net after annual withholding and previous
                // payments.
                if (annualIncome is not null && annualDeductions is not null && annualWithheld is not null && annualPrevious is not null) { var r = Pf612Rules.Calculate(C.Taxpayer.Year, 12, annualIncome.Value, annualDeductions.Value, 0, 0, annualWithheld.Value, annualPrevious.Value); tax = Cent(r.Caused); payable = Math.Max(0m, tax.Value - annualWithheld.Value - annualPrevious.Value); Metric("IsrBasis", "Base anual considerada", r.TariffBasis, "Antecedentes anuales capturados"); }
                // `held` is replaced by the annual withholding, so the IsrHeld metric below shows
                // the annual figure on this path.
                Metric("RentalAnnualIncome", "Ingreso anual considerado", annualIncome, "Captura anual sustentada"); Metric("RentalAnnualDeductions", "Deducción anual considerada", annualDeductions, "Captura anual sustentada"); held = annualWithheld; m.Add("Último pago anualizado: tarifa anual art.152 (tabla publicada diciembre), totales anuales manuales; revisiones y pagos reales externos.");
            }
            else if (income is not null && deduction is not null && held is not null && income >= 0m && deduction >= 0m && held >= 0m) { var r = Rental606Rules.Calculate(C.Taxpayer.Year, quarterly ? Rental606PeriodMode.Quarterly : Rental606PeriodMode.Monthly, income.Value, deduction.Value + applications, held.Value); tax = r.TaxCents; payable = r.Payable; excess = Math.Max(0m, deduction.Value - income.Value); Metric("IsrBasis", "Base ISR de rentas del periodo", r.Basis, "Periodo no acumulado"); Metric("RentalExcessNew", "Exceso de deducciones del periodo", excess, "Revisable; registrar lote mismo ejercicio antes de aplicar después; no arrastre automático"); Metric("RentalRetentionExcess", "Retención excedente informativa", r.UnappliedRetention, "Conciliación anual; no devolución mensual automática"); }
            // The limit metric uses hard-coded amounts per year, one for January and another for
            // later months; any year other than 2025 takes the second pair. Predial is null unless
            // the 35% path ran.
            Metric("RentalPredial","Predial aplicado",predialMetric,FieldOrigin("Predial"));Metric("IsrHeld","ISR retenido considerado",held,"Documento/captura propia; marcar inquilino persona moral no genera retención",CashIds("Emitido",first,M));Metric("IsrIncome","Rentas cobradas del periodo",income,"Flujo/reemplazo",CashIds("Emitido",first,M));Metric("IsrDeductions","Deducciones rentas del periodo",deduction,method=="35%"?"35% + predial sustentado":"Total manual real revisado");Metric("RentalCarryUsed","Exceso mismo ejercicio aplicado",applications,"Lotes manuales controlados");Metric("QuarterUmaLimit","Límite mensual 10 UMA",C.Taxpayer.Year==2025?(M==1?33005.30m:34394.60m):(M==1?34394.60m:35662.20m),"UMA mensual × 10; no prueba elegibilidad");
            // Favor is fixed at 0. In the periodic path the excess and unapplied retention appear
            // only as metrics.
            return Concept("ISR","ISR arrendamiento",tax,payable,0m,"Rentas − deducciones elegidas + exceso mismo ejercicio aplicado; tarifa mensual/trimestral publicada − retención propia del periodo.",b,m,paper.Span("Emitido",first,M).SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}));
        }

        /// <summary>
        /// Shared by platform ISR and IVA, and run once for each. Behaviour branches on
        /// `currentConcept`, which selects Documentary resolution, manual overrides and which
        /// metrics are emitted. Retentions for the period are the primary source; without them the
        /// emitted cash flow is used.
        /// </summary>
        private (decimal? Cash, decimal? ExpectedIsr, decimal? Held, decimal? OutputVat, decimal? WithheldVat, decimal? DirectTaxed, List<string> Ids) PlatformFacts(List<string> missing, List<string> assumptions)
        {
            // Same period and exclusion filter as `PlatformIds`, so the metric ids and the summed
            // amounts cover the same documents.
            var all = paper.Retentions.Where(r => r.Document.Period == C.Taxpayer.Period && !year.SourceDecisions.Any(s => s.Uuid.Equals(r.Document.Uuid, StringComparison.OrdinalIgnoreCase) && s.Include == false)).ToArray(); List<string> ids = [];
            // `direct` starts at 0 rather than null, so when there are no retentions only
            // additional direct income can raise it.
            decimal? cash = null, expectedIsr = null, held = null, output = null, withheldVat = null, direct = 0m;
            if(all.Length > 0)
            {
                // A retention addressed to another RFC, or to either generic receiver code, blocks
                // automatic assignment. Its blocking issues become warnings; since this runs
                // twice, `Run` deduplicates them.
                foreach(var r in all) { ids.Add(r.Document.Uuid); if(r.Document.ReceiverRfc != C.Taxpayer.Rfc || r.Document.ReceiverRfc is "XAXX010101000" or "XEXX010101000") missing.Add("Retención ajena/genérica: asignación no automática."); warnings.AddRange(r.Document.BlockingIssues); }
                cash = PreloadPaper.Sum(all.SelectMany(r => r.Document.Details).Select(d => d.Gross)); held = PreloadPaper.Sum(all.Select(r => r.Document.WithheldIsr)); output = PreloadPaper.Sum(all.Select(r => r.Document.OutputVat)); withheldVat = PreloadPaper.Sum(all.Select(r => r.Document.WithheldVat));
                // Expected ISR exists only if every detail has a gross amount and a known service
                // type. Example for 2026: 10,000 of type 01 plus 4,000 of type 05 gives 210 + 100
                // = 310. The direct base takes VatBase16 for form-01 details, or 0 when only a 0%
                // or exempt base is present.
                expectedIsr = all.SelectMany(r => r.Document.Details).All(d => d.Gross is not null && d.ServiceType is "01" or "02" or "03" or "04" or "05" or "06") ? all.SelectMany(r => r.Document.Details).Sum(d => d.Gross!.Value * PlatformRate(C.Taxpayer.Year, d.ServiceType)) : null;direct = PreloadPaper.Sum(all.SelectMany(r => r.Document.Details).Where(d => d.PaymentCode == "01").Select(d => d.VatBase16 ?? ((d.VatBase0 ?? d.VatExempt) is null ? default(decimal?) : 0m)), true);
                assumptions.Add("Retenciones son fuente primaria de ingresos de plataforma; CFDI de ventas se conserva para conciliar y no se agrega otra vez. Forma 01 ya incluida; bonos 09 sin IVA ficticio; comisión no disminuye base mensual exclusiva.");
                // Only informative; a null on either side makes the comparison false.
                if(held > expectedIsr) assumptions.Add("Retención efectiva excede tasa ordinaria (incluido posible 20% sin RFC); se conserva, sin devolución inventada.");
            }
            else
            {
                // Under ISR the monthly income goes through `Documentary`, which records a metric
                // and may assume zero. Under IVA the raw XML income is used directly.
                cash = currentConcept==("ISR") ? Documentary("IncomeOverride", paper.Income(M, M), "Emitido", M, M, "PlatformIncomeXmlKnown", "Ingreso plataformas mensual sin IVA", missing, assumptions) : paper.Income(M, M);
                var act = Choice("PlatformActivity");
                // Without retentions, ISR needs an explicit activity of 01, 04 or 05 to pick a
                // rate.
                if (currentConcept==("ISR")&&act is not ("01" or "04" or "05")) missing.Add("Sin retenciones detalladas: elegir actividad 01 transporte/entregas, 04 hospedaje o 05 bienes/otros.");
                else if (currentConcept==("ISR")&&cash is not null) expectedIsr = cash.Value * PlatformRate(C.Taxpayer.Year, act);
                held = currentConcept==("ISR") ? Documentary("WithholdingOverride", paper.Tax("Emitido", Contract("Retención"), "001", M, M, false, false), "Emitido", M, M, "PlatformHeldXmlKnown", "ISR efectivo retenido plataforma", missing, assumptions) : paper.Tax("Emitido", Contract("Retención"), "001", M, M, false, false);
                output = paper.Tax("Emitido", "Traslado", "002", M, M, false, false);
                withheldVat = paper.Tax("Emitido", Contract("Retención"), "002", M, M, false, false);
                ids.AddRange(paper.Span("Emitido", M, M).SelectMany(r => new[] {r.SourceUuid, r.InvoiceUuid}));
                // Without retention details there is no breakdown of direct form-01 collections,
                // so the definitive IVA mode blocks.
                if (currentConcept==("IVA") && Choice("PlatformVatMode") == "Definitivo") missing.Add("IVA definitivo sin retenciones: falta desglose confiable de cobros directos 01; completar complemento o usar precarga ordinaria.");
            }
            // With retentions, a manual income override replaces all detail gross amounts. The
            // expected ISR is then recomputed from the single chosen activity.
            if(currentConcept==("ISR")&&all.Length>0&&!Auto&&!string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("IncomeOverride")))
            {
                cash=Parse("IncomeOverride",missing);var act=Choice("PlatformActivity");if(act is not("01"or"04"or"05"))missing.Add("Reemplazo total de ingreso plataforma requiere actividad fiscal explícita única; mezclas se concilian por servicio.");else if(cash is not null)expectedIsr=cash.Value*PlatformRate(C.Taxpayer.Year,act);assumptions.Add("Ingreso manual reemplaza íntegramente los detalles; no se agrega a ventas/retenciones.");
            }
            if(currentConcept==("ISR")&&!Auto&&!string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("WithholdingOverride")))held=Parse("WithholdingOverride",missing);
            if(currentConcept==("ISR"))
            {
                // Own withholding and signed adjustments apply to ISR only. A negative net blocks
                // but is still returned.
                held=Add(held,Extra("OwnWithholding",missing,assumptions));if(held is not null)held+=Adjustment(Contract("Retención ISR"),M,M);if(held is < 0m)missing.Add("Retención propia neta negativa.");
            }
            // Any signed income adjustment under ISR blocks instead of applying a flat rate to it.
            if((currentConcept==("ISR")?Adjustment("Ingreso",M,M):0m)!=0m)missing.Add("Ajuste firmado de ingreso plataforma: conciliar tipo/canal/IVA y capturar reemplazo completo; no tasa plana automática sobre devoluciones.");
            // Read for both concepts, unsigned. In XML mode it is 0, so the block below is
            // skipped.
            var extra=Extra("ExtraIncome",missing,assumptions,false);
            // Positive extra direct income is added on top of imported data. Example: 5,000 under
            // activity 01 at 16% adds 5,000 to cash, 105 to expected ISR, 800 to output VAT and
            // 5,000 to the direct taxed base.
            if(extra>0m)
            {
                var act=Choice("PlatformActivity");if(act is not("01"or"04"or"05"))missing.Add("Actividad de cobros directos adicionales requerida.");else
                {
                    cash=Add(cash,extra);expectedIsr=Add(expectedIsr,extra*PlatformRate(C.Taxpayer.Year,act));
                    var vatMode=Choice("PlatformDirectVat");if(vatMode is not("16%"or"0%"or"Exento"))missing.Add("Tratamiento IVA de cobros directos adicionales requerido.");else
                    {
                        output=Add(output,extra*(vatMode=="16%"?.16m:0m));if(vatMode=="16%")direct=Add(direct,extra);
                    }
                }
                assumptions.Add("ExtraIncome plataforma = cobros directos ADICIONALES a los importados; no sustituye Forma01 ni duplica total.");
            }
            // The concept decides which metrics are emitted, so each concept's snapshot holds only
            // its own.
            if(currentConcept==("ISR")){Metric("PlatformIncome","Ingreso plataformas considerado",cash,"ISR: detalles de retenciones / CFDI o reemplazo manual independiente de IVA",Ids(ids));Metric("PlatformActualHeld","ISR retenido efectivo",held,"ISR: monto real o captura; no se reemplaza por tasa esperada",Ids(ids));}
            else
            {
                Metric("PlatformVatIncome","Ingreso considerado en la conciliación IVA",cash,"Modo IVA independiente de ISR",Ids(ids));
                Metric("PlatformOutputVat","IVA trasladado plataforma",output,"Complemento conciliado / flujo; bonos separados",Ids(ids));
                Metric("PlatformHeldVat","IVA retenido efectivo plataforma",withheldVat,"Retenciones conciliadas; no inventar 50/100%",Ids(ids));
                Metric("PlatformDirectTaxed","Cobro directo gravado incluido",direct,"Forma01 + adicionales 16%; 0/exento excluido del 8%",Ids(ids));
            }
            return (cash, expectedIsr, held, output, withheldVat, direct, ids);
        }
        /// <summary>
        /// Exclusive-platform ISR: expected ISR from the rates minus actual withholding, with no
        /// tariff and no deductions.
        /// </summary>
        private PreloadConcept PlatformsIsr()
        {
            List<string> b = []; List<string> m = new(1) { "Plataformas exclusivas: cálculo mensual por actividad, sin tarifa progresiva ni deducir comisión/gastos en este provisional. 2026 bienes/otros 2.5%; transporte 2.1%, hospedaje 4%." }; var mode = Choice("PlatformMode"); if (mode is not ("Provisional exclusivo" or "Definitivo" or "Mixto AE")) b.Add("Seleccionar modalidad ISR de plataformas.");
            // Mixed mode returns early with null amounts and no ids, without calling
            // `PlatformFacts`, so none of its metrics are recorded.
            if (mode == "Mixto AE") { b.Add("Plataformas + AE: se requiere clasificación completa por flujo y obligaciones art.106/RMF12.3.13. Este corte conserva fuentes y deja determinación mixta pendiente; no aplica tasa plana a todo."); return Concept("ISR","ISR plataformas mixtas",null,null,null,"Integración art.106 pendiente de clasificación fiscal externa.",b,m,[]); }
            // An earlier month in mixed mode blocks any other mode now.
            if(year.Periods.Values.Any(p=>p.Month<M&&p.Choices.GetValueOrDefault("PlatformMode")=="Mixto AE")&&mode!="Mixto AE")
                b.Add("Ruta mixta AE iniciada: revisar continuidad del resto del ejercicio RMF12.3.13; no volver automáticamente a tasa exclusiva.");
            var facts=PlatformFacts(b,m);
            // Payable is the rounded expected ISR minus withholding, floored at zero. Example:
            // 310.004 rounds to 310.00, and withholding 250 leaves 60. Excess withholding is not
            // turned into favor.
            decimal? payable = facts.ExpectedIsr is not null && facts.Held is not null ? Math.Max(0m, Cent(facts.ExpectedIsr.Value) - facts.Held.Value) : null; if (facts.ExpectedIsr is null) b.Add("Base/tipo de servicio pendiente para tasa ISR."); return Concept("ISR","ISR plataformas tecnológicas",facts.ExpectedIsr,payable,0m,"Suma ingreso sin IVA por actividad × tasa del ejercicio − retención efectiva; exceso solo informativo, sin devolución automática.",b,m,facts.Ids);
        }
        /// <summary>
        /// Own IVA for first..M. Output VAT, withheld VAT and input VAT start from XML and are
        /// replaced by profile-specific logic, manual overrides and adjustments. Applied credits
        /// are deducted only from payable.
        /// </summary>
        private PreloadConcept Vat(int first)
        {
            // The defaults use transferred tax 002 on the emitted side, retained tax 002 from
            // clients, and transferred tax 002 on the received side as input.
            List<string> b = []; List<string> c = new(1) { "IVA separado del ISR: mes (o trimestre 606 elegible), IVA efectivamente cobrado − candidato pagado procedente + retenido por clientes. Retención a proveedores se muestra aparte; porción retenida no se acredita inmediatamente." }; var output = paper.Tax("Emitido", "Traslado", "002", first, M, false, false); var held = paper.Tax("Emitido", Contract("Retención"), "002", first, M, false, false); var input = paper.Tax("Recibido", "Traslado", "002", first, M, true, true);
            if (C.Profile == PreloadProfile.Platform625)
            {
                // For platforms, output and withheld VAT come from the retention facts, while
                // input stays the received XML value.
                var facts=PlatformFacts(b, c);output=facts.OutputVat;held=facts.WithheldVat;
                if(Choice("PlatformMode")=="Mixto AE")b.Add("IVA plataformas mixtas: falta integración única RFC y clasificación completa.");
                if(Choice("PlatformVatMode") is not ("Ordinario" or "Definitivo")) b.Add("Elegir modalidad IVA plataformas.");
                if(C.Taxpayer.Year==2026&&Choice("PlatformDeposit")!=Contract("México")&&Choice("PlatformDeposit")!="Extranjero") b.Add("Indicar depósito México/extranjero 2026; no inferir retención 50/100% del XML.");
                // The definitive mode charges 8% on the direct taxed base with no credit and
                // returns before overrides and credit lots. Example: a base of 12,000 gives 960,
                // as both caused and payable.
                if (Choice("PlatformVatMode") == "Definitivo") { var basis=facts.DirectTaxed;return Concept("IVA","IVA plataformas definitivo",basis is null?null:basis*.08m,basis is null?null:basis*.08m,0m,"Retenciones satisfacen componente plataforma elegible; 8% sobre cobro directo gravado sin acreditamiento. 0%/exento sin 8% ficticio.",b,c,facts.Ids); }
            }
            if (C.Profile == PreloadProfile.Rental606)
            {
                // Quarterly VAT needs a closed quarter and quarterly ISR frequency, and it is
                // blocked when other income regimes exist.
                if (first != M && (M % 3 != 0 || Choice("RentalFrequency", "Mensual") != "Trimestral")) b.Add("IVA trimestral requiere cierre de trimestre y frecuencia ISR trimestral seleccionada.");if(first!=M&&paper.OtherIncomeRegimes)b.Add("IVA trimestral art.5F no se habilita con otras actividades documentadas; integrar RFC con frecuencia procedente.");
                var useType=Choice("RentalVatType");if(useType!="Gravada"&&useType!=Contract("Habitación exenta")&&useType!="Mixta")b.Add("Clasificar uso de rentas: gravada, casa habitación exclusiva sin muebles o mixta; exento no es tasa0.");
                if (useType == Contract("Habitación exenta"))
                {
                    // A null output or withholding also compares as not equal to zero. It blocks
                    // unless XML mode shows no emitted rows and no errors.
                    if ((output != 0m || held != 0m) && (!Auto || SourceErrors || paper.Span("Emitido", first, M).Any()))
                        b.Add("Casa exenta seleccionada con IVA trasladado/retenido o XML faltante: conciliar clasificación.");
                    // Input is forced to 0 for exempt housing, whatever the received XML shows.
                    input=0m;c.Add("IVA directamente atribuible a rentas exentas no acreditable; no depende de deducción ISR35%.");
                }
                // Mixed use in XML mode nulls input. A manual input override skips the proration.
                if(useType=="Mixta"&&Auto){b.Add("IVA mixto requiere desmarcar modo XML y revisar IVA directo/común; capturas conservadas sin aplicar.");input=null;}
                else if(useType=="Mixta"&&!string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault("VatInputOverride")))c.Add("El total manual de IVA acreditable reemplaza el prorrateo XML de uso mixto; no se suma por segunda vez.");
                else if (useType == "Mixta")
                {
                    // Mixed proration: directly taxed VAT plus common VAT times taxed over total
                    // bases. Example: taxed 80,000 and exempt 20,000 give 0.8, so direct 3,000
                    // plus common 1,000 give 3,800.
                    var direct = Parse("VatDirectTaxed", b); var common = Parse("VatCommon", b);
                    var cash = paper.Span("Emitido", first, M).ToArray();
                    var taxes = cash.SelectMany(r => r.Taxes).Where(t => t.Code == "002" && t.Kind == "Traslado").ToArray();
                    var taxed = PreloadPaper.Sum(taxes.Where(t => t.Factor == "Tasa").Select(t => t.Basis), true);
                    var exempt = PreloadPaper.Sum(taxes.Where(t => t.Factor == "Exento").Select(t => t.Basis), true);
                    var denominator = taxed + exempt;
                    // Also blocks when any emitted row has an invalid link or incomplete VAT, even
                    // if the bases sum to a positive value.
                    if (denominator is null || denominator <= 0m || cash.Any(r => !r.LinkValid || !r.VatComplete))
                        b.Add("Proporción IVA mixto: bases gravadas/exentas completas requeridas.");
                    input = denominator is > 0m && direct is not null && common is not null
                        ? direct + common * taxed / denominator
                        : null;
                    Metric("VatCommonRatio", "Proporción IVA común", denominator is > 0m ? taxed / denominator : null, "Art.5V: gravado (incluye tasa0) / total; no 35%");
                    c.Add("Directo gravado + común × proporción; directo exento excluido. Valores capturados deben ser netos de porción retenida no enterada y cumplir requisitos.");
                }
            }
            // With other regimes present, IVA is computed only in the registered owner profile,
            // with consolidation confirmed, outside XML mode, and with all three manual totals
            // captured.
            if(paper.OtherIncomeRegimes)
            {
                NeedChoice("VatConsolidated",Contract("Sí"),"No");
                if(year.VatOwnerKey!=C.Key||Choice("VatConsolidated")!=Contract("Sí")||Auto)
                    b.Add("Coexisten regímenes: IVA se integra una vez por RFC. Registrar este perfil como responsable y capturar totales consolidados con soporte; no sumar créditos entre perfiles.");
                else if(new[]{"VatOutputOverride","VatInputOverride","VatWithheldOverride"}.Any(k=>string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault(k))))
                {
                    foreach(var key in new[]{"VatOutputOverride","VatInputOverride","VatWithheldOverride"})
                        if(string.IsNullOrWhiteSpace(P.Fields.GetValueOrDefault(key)))Need(key);
                    b.Add("IVA consolidado requiere reemplazos manuales de trasladado, acreditable y retenido; no fuentes parciales por régimen.");
                }
            }
            // Blocks whenever another profile is registered as the VAT owner for this RFC and
            // year.
            if(year.VatOwnerKey.Length>0&&year.VatOwnerKey!=C.Key)
                b.Add("IVA de este RFC/ejercicio se integra en "+year.VatOwnerKey+"; este perfil no lo vuelve a determinar ni usar saldos.");
            // Each amount passes through `Documentary`, so a manual override replaces it and XML
            // mode may assume zero when there are no rows.
            output=Documentary("VatOutputOverride",output,"Emitido",first,M,"VatOutputXmlKnown","IVA trasladado considerado",b,c);
            held=Documentary("VatWithheldOverride",held,"Emitido",first,M,"VatHeldXmlKnown","IVA retenido por clientes",b,c);
            // The known-XML metric always shows the received-side XML tax, while the resolved
            // input may be prorated or forced to 0. Zero substitution is disabled for mixed use.
            input=Documentary("VatInputOverride",input,"Recibido",first,M,"VatInputXmlKnown","IVA potencialmente acreditable pagado",b,c,Choice("RentalVatType")!="Mixta",paper.Tax("Recibido","Traslado","002",first,M,true,true),true);
            // The adjustment field may be negative, charges may not, and captured "IVA"
            // adjustments apply only outside XML mode.
            input=Add(input,Extra("VatAdjustment",b,c,true));if(input is not null)input+=Adjustment("IVA",first,M);var charges=Extra("VatCharges",b,c);if(input is < 0m)b.Add("IVA acreditable negativo requiere revisión.");
            // Supplier VAT retention is only reported; it never enters the net below.
            var supplierHeld=paper.Tax("Recibido",Contract("Retención"),"002",first,M,false,false);
            Metric("VatSupplierRetention","IVA retenido a proveedores (obligación separada)",supplierHeld,"No reduce el entero propio; parte retenida excluida del candidato inmediato",CashIds("Recibido",first,M));
            Metric("VatOutput","IVA trasladado considerado",output,"Flujo/captura",Ids(paper.Span("Emitido",first,M).SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}).Concat(PlatformIds())));Metric("VatInput","IVA candidato considerado",input,"Pagado; procedencia y proporción por revisar",CashIds("Recibido",first,M));Metric("VatClientRetention","IVA retenido por clientes considerado",held,"Flujo/captura",Ids(paper.Span("Emitido",first,M).SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}).Concat(PlatformIds())));
                // net is null when any of output, input, held or charges is null, and then payable
                // and favor are null as well.
                var net=output-input-held+charges;
                // Applied credit lots count only outside XML mode, for months in first..M.
                var appliedCredit=Auto?0m:year.VatCredits.Sum(v=>v.Applications.Where(a=>a.Month>=first&&a.Month<=M).Sum(a=>a.Amount));
                if(paper.OtherIncomeRegimes&&appliedCredit>0m&&year.VatOwnerKey!=C.Key)b.Add("Saldos IVA solo se aplican en el perfil responsable único.");
                if(appliedCredit>0m&&year.VatOwnerKey!=C.Key)b.Add("Aplicación de saldo requiere responsable IVA único registrado, también si solo hay un régimen XML.");
                // The credit may not exceed a positive net, so remaining balances are never
                // consumed beyond the tax due.
                if(net is not null&&appliedCredit>Math.Max(0m,net.Value))b.Add("Aplicación de saldo IVA supera impuesto a cargo; reducir asignación conservando remanente.");
                Metric("VatCreditApplied","Saldo IVA anterior declarado aplicado",appliedCredit,Auto?"0 por modo XML; lotes preservados sin usar":"Lotes sustentados, origen/uso/remanente; no solicitado en devolución");
                Metric("VatNetBeforeCredit","IVA neto antes de saldo anterior",net,"Diferencia documental; negativo es favor separado, no IVA causado negativo");
                // Example: output 16,000, input 10,000 and client withholding 2,000 give net
                // 4,000, and a credit of 1,500 leaves payable 2,500.
                decimal? payable=net is null?null:Math.Max(0m,net.Value-appliedCredit);
                // Favor comes only from a negative net: a net of -3,000 gives payable 0 and favor
                // 3,000. Applied credit never raises favor.
                decimal? favor=net is null?null:Math.Max(0m,-net.Value);
                // Caused is reported as the output VAT, not the net; the ids combine both sides
                // plus platform retentions.
                return Concept("IVA","IVA propio",output,payable,favor,"IVA trasladado − acreditable candidato − retenido por clientes + cargos − saldo anterior declarado aplicable. Saldo a favor separado; no compensación automática con ISR.",b,c,
                    paper.Span("Emitido",first,M).Concat(paper.Span("Recibido",first,M)).SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}).Concat(PlatformIds()));
        }
    }
}
