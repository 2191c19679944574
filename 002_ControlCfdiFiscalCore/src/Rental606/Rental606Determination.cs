/*
 * Builds one rental-income filing period (ISR, IVA and four third-party withholding obligations)
 * from a session's cash decisions, expenses, property-tax payments and deduction lots. Rebase
 * first re-reads the CFDI XML to fill regime and property links, recomputes every capture and
 * monthly income figure, and clears review flags whose inputs changed. Calculate then calls
 * Rebase, gathers blocking messages per obligation, and produces amounts only when the required
 * captures are present. It also records a JSON snapshot of every entity, so each calculation
 * appends before/after history lines. Initialize must run once before any of this, because every
 * capture lookup requires exactly one match.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Rental606;

public static class Rental606Determination
{
    /// <summary>
    /// Single throws when the code is missing or appears twice, so this works only after exactly
    /// one Initialize call on the session.
    /// </summary>
    public static Pf612Capture Field(Rental606Session s, string code) => s.Captures.Single(c => c.Code == code);

    public static void Initialize(Rental606Session s)
    {
        // Seeds fifteen captures, each tied to an obligation code; the obligation codes used here
        // match the six obligations added below.
        foreach (var (code, concept, obligation) in new[]{("INCOME","Ingreso606 cobrado del periodo sinIVA","ISR"),("ISR_RET","ISR606 sufrido real del periodo","ISR"),
        ("ACTUAL_D","Deducciones autorizadas del periodo: predial incluido UNA vez","ISR"),("INVESTMENT_D","Deducción de inversión revisada del periodo","ISR"),
        ("PREDIAL","Predial pagado disponible para opción35%, aplicación identificada","ISR"),("VAT_OUT","IVA trasladado cobrado del periodo aplicable","IVA"),
        ("VAT_CREDIT","IVA acreditable pagado del periodo, uso/proporción revisados","IVA"),("VAT_RET","IVA sufrido real del periodo","IVA"),
        ("VAT_PRIOR","SaldoIVA previo disponible documentado UNA vez","IVA"),("VAT_ADJUST_OUT","AjusteIVA cargo sustentado","IVA"),
        ("VAT_ADJUST_CREDIT","AjusteIVA crédito sustentado","IVA"),("IVA_RET_OTHERS","IVA retenido a terceros","IVA_RET"),
        ("ISR_RET_OTHERS","ISR retenido a terceros","ISR_RET"),("PAYROLL_SAL","ISR salarios emitidos","SAL"),("PAYROLL_ASIM","ISR asimilados emitidos","ASIM")})
            s.Captures.Add(new() { Code = code, Concept = concept, Obligation = obligation });

        // Calculate later resolves these with Single, so each code must be added once.
        foreach (var (code, name) in new[]{("ISR","ISR propio arrendamiento606"),("IVA","IVA propio del contribuyente"),("IVA_RET","IVA retenido a terceros"),
            ("ISR_RET","ISR retenido a terceros"),("SAL","ISR salarios"),("ASIM","ISR asimilados")})
            s.Obligations.Add(new() { Code = code, Name = name });
    }

    /// <summary>
    /// IVA follows the quarter only when every income flag is explicitly false; a null (unknown)
    /// flag keeps IVA monthly.
    /// </summary>
    public static bool QuarterVat(Rental606Session s) => s.Profile.IsrPeriodMode == Rental606PeriodMode.Quarterly &&
        s.Profile.HasGeneral612Income == false && s.Profile.HasPlatform625Income == false && s.Profile.HasSalaryInterestIncome == false;

    /// <summary>
    /// Quarter label from the taxpayer month, e.g. month 5 gives (5-1)/3+1 = 2, so the suffix is
    /// "-Q2"; in any non-quarterly mode it is the taxpayer's own period string.
    /// </summary>
    public static string IsrPeriod(Rental606Session s) => s.Profile.IsrPeriodMode == Rental606PeriodMode.Quarterly
        ? $"{s.Profile.Taxpayer.Year}-Q{(s.Profile.Taxpayer.Month - 1) / 3 + 1}" : s.Profile.Taxpayer.Period;
    public static string VatPeriod(Rental606Session s) => QuarterVat(s) ? IsrPeriod(s) : s.Profile.Taxpayer.Period;

    /// <summary>
    /// Tests whether a "yyyy-MM" period falls inside the current ISR window (iva false) or IVA
    /// window (iva true). The window is the taxpayer year plus the month range Rental606Rules gives
    /// for the chosen mode.
    /// </summary>
    static bool In(Rental606Session s, string period, bool iva)
    {
        // An unparsable or empty period, such as a cash decision with no known date, is treated as
        // outside every window.
        if (!DateTime.TryParseExact(period, "yyyy-MM", null, DateTimeStyles.None, out var date)) return false;
        var t = s.Profile.Taxpayer;
        // For a quarterly IVA window, months before the regime start are dropped, so a regime that
        // begins mid-quarter does not pull earlier cash into IVA.
        if (iva && QuarterVat(s) && DateTime.TryParseExact(s.Profile.RegimeFromPeriod, "yyyy-MM", null, DateTimeStyles.None, out var from) && date < from) return false;
        var q = iva ? QuarterVat(s) : s.Profile.IsrPeriodMode == Rental606PeriodMode.Quarterly;
        return date.Year == t.Year && date.Month >= Rental606Rules.FirstMonth(t.Month, q ? Rental606PeriodMode.Quarterly : Rental606PeriodMode.Monthly) &&
            date.Month <= Rental606Rules.LastMonth(t.Month, q ? Rental606PeriodMode.Quarterly : Rental606PeriodMode.Monthly);
    }

    /// <summary>
    /// Serializes the full set of inputs (documents only as hash plus parsed document), so any edit
    /// to them changes the output.
    /// </summary>
    public static string Inputs(Rental606Session s) => JsonSerializer.Serialize(new {
        s.Profile, s.RuleVersion, s.Properties, s.CashDecisions, s.Expenses, s.PredialPayments, s.PredialApplications, s.DeductionLots,
        s.MonthlyEligibility, s.Captures, s.Obligations, Documents = s.Ledger.Dossier.Documents.Select(d => new { d.Sha256, d.Document }),
        s.Ledger.SourceDecisions, s.Ledger.Notes });
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 JSON from Inputs; two sessions with equal serialized
    /// inputs give the same value.
    /// </summary>
    public static string Fingerprint(Rental606Session s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Inputs(s))));

    /// <summary>
    /// Mutates the session: refreshes regime and property links, adds missing expenses, overwrites
    /// every computed capture and monthly income, and returns the source paper. Calculate relies on
    /// this having run first.
    /// </summary>
    public static Pf612Paper Rebase(Rental606Session s)
    {
        var paper = Rental606Workflow.Sources(s); var t = s.Profile.Taxpayer;
        const string cfdi="http://www.sat.gob.mx/cfd/4";
        // Pull regime/predial identifiers from the actual XML, then infer a property only
        // when the XML names one registered property uniquely.
        foreach (var c in s.CashDecisions.Where(c=>c.InvoiceUuid.Length>0))
        {
            // Cash decisions whose invoice is not in the dossier keep their current regime and
            // property.
            var d=s.Ledger.Dossier.Documents.SingleOrDefault(d=>d.Document.Uuid==c.InvoiceUuid); if(d==null)continue;
            var x=Pf612CashPaper.Xml(d);
            // The XML issuer regime wins over a stored value; the stored value is kept only when
            // the attribute is absent.
            c.Regime=(string?)x.Element(XName.Get("Emisor",cfdi))?.Attribute("RegimenFiscal")??c.Regime;
            if(c.PropertyKey.Length==0)
            {
                var accounts=x.Descendants(XName.Get("CuentaPredial",cfdi)).Select(n=>(string?)n.Attribute("Numero")).Where(n=>n!=null).Distinct().ToArray();
                // Cadastral matching runs only when the XML carries exactly one distinct account
                // number; zero or several accounts skip straight to the tenant-RFC fallback.
                var matches=s.Properties.Where(x=>accounts.Length==1&&x.CadastralAccount==accounts[0]).ToArray();
                if(matches.Length==0)matches=s.Properties.Where(x=>x.TenantRfc.Length>0&&x.TenantRfc==d.Document.ReceiverRfc).ToArray();
                // Two properties sharing the same account or tenant RFC leave the key empty rather
                // than picking one.
                if(matches.Length==1)c.PropertyKey=matches[0].Key;
            }
        }
        // Each received cash row becomes an expense with empty review fields, keyed by the cash
        // row key, so re-running Rebase never duplicates an existing expense.
        foreach(var r in paper.Cash.Where(r=>r.Direction=="Recibido"))
            if(!s.Expenses.Any(e=>e.Key==r.Key))
                s.Expenses.Add(new(){Key=r.Key,InvoiceUuid=r.InvoiceUuid,Period=r.Period,PaidDate=r.Date});
        // Include null counts as included here. Evidence-only rows, fully documented reviewed
        // guarantees and reviewed exclusions never reach any sum.
        var candidateRows=s.CashDecisions.Where(c=>c.Include!=false&&!c.EvidenceOnly&&
            !(c.Nature=="Garantía revisada"&&c.SecurityContractReference.Length>0&&c.CashReviewed==true&&c.Evidence.Length>0)&&c.Nature!="Excluir revisado").ToArray();
        // ISR rows are limited to regime 606 and non-other-activity cash in the ISR window. VAT
        // rows below keep every regime, so 612/625 cash also feeds IVA captures.
        var rows=candidateRows.Where(c=>c.Regime=="606"&&c.Nature!="Otra actividad"&&In(s,CashPeriod(c),false)).ToArray();
        var vatRows=candidateRows.Where(c=>In(s,CashPeriod(c),true)).ToArray();
        S("INCOME",Sum(rows,Income),rows.Select(c=>c.InvoiceUuid.Length>0?c.InvoiceUuid:c.CashEventKey),"Cobros606 del periodo, no acumulado612");
        S("ISR_RET",Sum(rows,c=>Tax(c,"001",true,c.WithheldIsrManual??c.ManualActualIsr)),rows.Select(c=>c.InvoiceUuid),"ISR sufrido real del periodo, no esperado10%");
        S("VAT_OUT",Sum(vatRows,c=>Tax(c,"002",false,c.VatManual??c.ManualOutputVat)),vatRows.Select(c=>c.InvoiceUuid),"IVA cobrado del periodo propio, IVA por uso independiente");
        S("VAT_RET",Sum(vatRows,c=>Tax(c,"002",true,c.WithheldVatManual??c.ManualActualVat)),vatRows.Select(c=>c.InvoiceUuid),"IVA real sufrido, no2/3 fabricado");
        // Actual deductions stay null until every expense in the ISR window has a reviewed amount;
        // one unreviewed expense blanks the whole capture instead of giving a partial sum.
        var costs=s.Expenses.Where(e=>In(s,e.Period,false)).ToArray(); S("ACTUAL_D",costs.Length==0||costs.Any(e=>e.ReviewedActualDeduction==null)?null:costs.Sum(e=>e.ReviewedActualDeduction),costs.Select(e=>e.InvoiceUuid),"Deducciones propuestas; opción real y requisitos requieren revisión");
        var vatCreditExpenses=s.Expenses.Where(e=>In(s,e.Period,true)).ToArray(); S("VAT_CREDIT",vatCreditExpenses.Length==0||vatCreditExpenses.Any(e=>e.ReviewedVatCredit==null)?null:vatCreditExpenses.Sum(e=>e.ReviewedVatCredit),vatCreditExpenses.Select(e=>e.InvoiceUuid),"IVA revisado por uso legal: no35% ni proporción automática por metros");
        // Only property-tax applications labelled with this ISR period count; one application
        // without an amount makes the capture null.
        var pay=s.PredialApplications.Where(a=>a.IsrPeriod==IsrPeriod(s)).ToArray(); S("PREDIAL",pay.Length==0||pay.Any(a=>a.AppliedAmount==null)?null:pay.Sum(a=>a.AppliedAmount),pay.Select(a=>a.PaymentKey),"Aplicaciones predial identificadas, no repetir pago anual");
        // Walks each month of the ISR window, creating any missing eligibility entry so every
        // month has one row to review.
        foreach(var month in Enumerable.Range(Rental606Rules.FirstMonth(t.Month,s.Profile.IsrPeriodMode),Rental606Rules.LastMonth(t.Month,s.Profile.IsrPeriodMode)-Rental606Rules.FirstMonth(t.Month,s.Profile.IsrPeriodMode)+1))
        {
            var period=$"{t.Year}-{month:00}"; var item=s.MonthlyEligibility.SingleOrDefault(x=>x.Period==period) ?? new Rental606MonthlyIncome{Period=period};
            if(!s.MonthlyEligibility.Contains(item))s.MonthlyEligibility.Add(item);
            // Monthly income uses the candidate rows whose cash period equals exactly this month,
            // independent of the VAT window.
            var v=Sum(candidateRows.Where(c=>c.Regime=="606"&&c.Nature!="Otra actividad"&&CashPeriod(c)==period),Income);
            // Never let a recalculated draft masquerade as confirmed after its inputs change.
            if(item.XmlValue!=v)item.Reviewed=false;item.XmlValue=v;
        }
        return paper;

        // Period precedence: confirmed payment date, then confirmed period, then the cash row
        // period, else empty, which In treats as outside every window.
        string CashPeriod(Rental606CashDecision c) => (c.ConfirmedPaymentDate?.ToString("yyyy-MM")) ?? (c.ConfirmedPaymentPeriod.Length>0?c.ConfirmedPaymentPeriod : paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey)?.Period ?? "");
        // A manual amount overrides the cash row; with neither, the result is null rather than
        // zero.
        decimal? Confirmed(Rental606CashDecision c,Func<Pf612CashRow,decimal?> source,decimal? manual)
        {if(manual!=null)return manual;var row=paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey);return row==null?null:source(row);}
        // The adjustment is added only when a base exists, e.g. base 10000 with adjustment -500
        // gives 9500; a null base stays null even with an adjustment.
        decimal? Income(Rental606CashDecision c) => Confirmed(c,r=>r.NetBasisMxn,c.NetIncomeManual??c.ManualIncomeWithoutVat) is {} v ? v+(c.IncomeAdjustment??0) : null;
        // Cash-row taxes are trusted only when the row's link is valid (ISR, code 001) or its VAT
        // data is complete (VAT); otherwise the tax is null unless entered manually.
        decimal? Tax(Rental606CashDecision c,string code,bool retained,decimal? manual) =>
            Confirmed(c,r=>(code=="001"?r.LinkValid:r.VatDataComplete)?Taxes(r,code,retained):null,manual);
        // Clears Reviewed when the value or the ordered, de-duplicated source list differs, then
        // stores the new value, sources and explanation.
        void S(string code,decimal? v,IEnumerable<string> ids,string why)
        {var f=Field(s,code);var x=ids.Distinct().ToArray();if(f.XmlValue!=v||!f.SourceUuids.SequenceEqual(x))f.Reviewed=false;f.XmlValue=v;f.SourceUuids=x;f.Source=why;}
    }
    /// <summary>
    /// Runs Rebase, then builds a blocker list per obligation. A payable figure is confirmed only
    /// for an obligation whose list ends empty.
    /// </summary>
    public static Rental606Result Calculate(Rental606Session s)
    {
        var paper=Rebase(s);Rental606VatOwnership.Claim(s); var p=s.Profile;var t=p.Taxpayer;var warnings=paper.Notices.ToList();var output=new List<Rental606Obligation>();
        // Include null counts here too, so CheckCash can flag rows not yet explicitly included.
        var rows=s.CashDecisions.Where(c=>c.Include!=false).ToArray();
        var g=Base(false);CheckCash(g,false);Ready(g,"INCOME","ISR_RET");
        if(p.LastProvisionalSpecialRequested==true)g.Add("OpciónRLISR194 último provisional/anual fuera alcance ordinario.");
        // Any one of four missing confirmations about the year's deduction option blocks ISR.
        if(p.DeductionOption==Rental606DeductionOption.Unknown||p.ExerciseOptionConsistencyReviewed!=true||p.FirstFilingElectionReviewed!=true||p.ExerciseOptionEvidence.Length==0)
            g.Add("Elección del ejercicio/primera provisional/todos inmuebles pendiente; no optimizar por periodo.");
        if(p.IsrPeriodMode==Rental606PeriodMode.Quarterly)
        {
            // A partial quarter needs the official quarter fraction/annex. The ordinary
            // full-quarter table cannot be substituted by scaling, so it stays pending.
            if(DateTime.TryParseExact(p.RegimeFromPeriod,"yyyy-MM",null,DateTimeStyles.None,out var from)&&from.Year==t.Year&&from.Month>Rental606Rules.FirstMonth(t.Month,p.IsrPeriodMode)&&from.Month<=Rental606Rules.LastMonth(t.Month,p.IsrPeriodMode))
                g.Add("Inicio dentro del trimestre: tarifaISR parcial no automatizada; revisar sin escalar.");
            if(p.HasSalaryInterestIncome==null)g.Add("Composición salarios/intereses desconocida para trimestre/IVA5F.");
            if(p.QuarterlyEligibilityReviewed!=true||p.FirstFilingEvidence.Length==0)g.Add("Elegibilidad trimestral/primera obligación pendientes.");
            if(p.FullQuarterIsrReviewed!=true)g.Add("TarifaISR del trimestre completo pendiente.");
        }
        if(p.IsrPeriodMode==Rental606PeriodMode.Quarterly)
        {
            if(p.HasGeneral612Income!=false||p.HasPlatform625Income!=false) g.Add("Ingresos612/625 no cumplen rama trimestral ordinaria.");
            if(p.HasSalaryInterestIncome==true&&(p.ResidentialSalaryInterestQuarterException!=true||s.Properties.Any(x=>x.Use!=Rental606PropertyUse.Residential)))
                g.Add("Excepción trimestral vivienda+salarios/intereses no confirmada.");
        // Every month in the ISR window needs a reviewed value with evidence; manual values
        // override the XML sum, and amounts above the rules' minimum need a specific boundary
        // review.
        foreach(var r in s.MonthlyEligibility.Where(InQuarter)){
            var m=r.ManualValue ?? r.XmlValue;var period=DateTime.Parse(r.Period+"-01");var lim=Rental606Rules.QuarterLimit(period.Year,period.Month);
            if(m==null||!r.Reviewed||r.Evidence.Length==0)g.Add("Ingreso mensual/UMA pendiente:"+r.Period);
            else if(m>lim.Maximum)g.Add("Ingreso mensual supera10UMA:"+r.Period);
            else if(m>lim.Minimum&&p.QuarterBoundarySpecificReviewed!=true)g.Add("Intervalo centavos UMA requiere revisión específica:"+r.Period);
            warnings.Add(r.Period+" límite interpretativoUMA "+lim.Minimum+"–"+lim.Maximum);
        }
        }
        if(p.FirstProvisionalAlreadyFiled==null)g.Add("Confirmar si ya se presentó primera provisional.");
        if(p.FirstProvisionalAlreadyFiled==true&&(p.FirstFiledDeductionOption==Rental606DeductionOption.Unknown||p.FirstFiledDeductionOption!=p.DeductionOption||p.FirstProvisionalFiledDate==null||p.FirstFilingEvidence.Length==0))g.Add("Elección distinta/primera declaración pendiente: no cambiar opción en posteriores provisionales.");
        // A lot counts only if reviewed, evidenced, non-negative, dated within the year up to the
        // window's last month, and not over-applied. For example, valid 1000, previously claimed
        // 600, apply 300 gives 900 ≤ 1000 and adds 300; applying 500 gives 1100 and becomes a
        // blocker.
        decimal nonClaimedDeductions=0;
        // Lots use the current taxpayer year; month alone would incorrectly mix years.
        foreach(var l in s.DeductionLots.Where(l=>l.AppliedPeriod==IsrPeriod(s))){if(l.Reviewed==true&&l.ValidAmount!=null&&l.PreviouslyClaimed!=null&&l.ApplyNow!=null&&l.Evidence.Length>0&&l.SourcePeriod.StartsWith(t.Year+"-")&&DateTime.TryParseExact(l.SourcePeriod,"yyyy-MM",null,DateTimeStyles.None,out var d)&&d<=new DateTime(t.Year,Rental606Rules.LastMonth(t.Month,p.IsrPeriodMode),1)&&l.PreviouslyClaimed>=0&&l.ValidAmount>=0&&l.ApplyNow>=0&&l.PreviouslyClaimed+l.ApplyNow<=l.ValidAmount){nonClaimedDeductions+=l.ApplyNow!.Value;continue;}g.Add("Deducción no tomada sin procedencia/aplicación válida:"+l.Key);}
        // Deduction stays null for an Unknown option, which leaves the ISR arithmetic
        // uncalculated.
        decimal? deduction=null;if(p.DeductionOption==Rental606DeductionOption.Optional35PlusPredial){
            Ready(g,"PREDIAL");
            if(Value("PREDIAL") is > 0m && !s.PredialApplications.Any(a=>a.IsrPeriod==IsrPeriod(s)))
                g.Add("Predial manual positivo requiere pago y aplicación identificados.");
            if(p.PredialAllocationReviewed!=true)g.Add("Predial/aplicaciones sin revisión.");
            foreach(var a in s.PredialApplications.Where(a=>a.IsrPeriod==IsrPeriod(s))){
            var pay=s.PredialPayments.SingleOrDefault(x=>x.Key==a.PaymentKey);
            // A property-tax application is blocked unless its payment exists, was paid within the
            // year by the last day of the window, and the sum of all applications of that payment
            // does not exceed the amount actually paid.
            if(a.AllocationReviewed!=true||a.NoDuplicateReviewed!=true||pay==null||pay.PaidReviewed!=true||pay.NotAlreadyDeductedReviewed!=true||pay.ActualPaid==null||pay.ActualPaymentDate==null||pay.ActualPaymentDate?.Year!=t.Year||pay.ActualPaymentDate>new DateTime(t.Year,Rental606Rules.LastMonth(t.Month,p.IsrPeriodMode),DateTime.DaysInMonth(t.Year,Rental606Rules.LastMonth(t.Month,p.IsrPeriodMode)))||a.Evidence.Length==0||s.PredialApplications.Where(x=>x.PaymentKey==a.PaymentKey).Sum(x=>x.AppliedAmount)>pay.ActualPaid)
                g.Add("Predial no conciliado/sobreaplicado:"+a.Key);
        }
        // For example, income 20000 with predial 500 gives 7000 + 500 = 7500. A null predial
        // counts as zero, but a null income keeps the deduction null.
        deduction=Value("INCOME")==null?null:Value("INCOME")*.35m+(Value("PREDIAL")??0m);
        if(nonClaimedDeductions!=0)warnings.Add("Deducciones no tomadas no se agregan a opción35%.");
        }else if(p.DeductionOption==Rental606DeductionOption.ActualReviewed){Ready(g,"ACTUAL_D","INVESTMENT_D");
            // Null captures count as zero here because Ready already recorded them as blockers;
            // unused deduction lots add only under this option.
            deduction=(Value("ACTUAL_D")??0m)+(Value("INVESTMENT_D")??0m)+nonClaimedDeductions;
            foreach(var e in s.Expenses.Where(e=>In(s,e.Period,false)&&e.ReviewedActualDeduction<0))g.Add("Deducción individual negativa requiere tratamiento:"+e.Key);
            // Positive expenses must be reviewed, paid and evidenced. Any expense marked as
            // investment always gets the blocker, even when fully reviewed.
            foreach(var e in s.Expenses.Where(e=>In(s,e.Period,false)&&e.ReviewedActualDeduction>0)){if(e.DeductibilityReviewed==true&&e.PaidReviewed==true&&e.Evidence.Length>0&&e.Investment!=true)continue;g.Add("Gasto/inversión/periodo no revisado:"+e.Key);}
        }
        Rental606Arithmetic? calc=null;
        // Arithmetic runs only with income, deduction, withheld ISR and a known mode; an
        // ArgumentException from the rules becomes a blocker instead of propagating.
        if(Value("INCOME")!=null&&deduction!=null)if(Value("ISR_RET") is {} ret&&p.IsrPeriodMode!=Rental606PeriodMode.Unknown)try{calc=Rental606Rules.Calculate(t.Year,p.IsrPeriodMode,Value("INCOME")!.Value,deduction.Value,ret);}catch(ArgumentException x){g.Add(x.Message);}
        Return("ISR",IsrPeriod(s),g,calc?.TaxCents,calc?.Payable,calc?.UnappliedRetention);
        var iva=Base(true);
        // Quarterly IVA inherits quarter-eligibility blockers from ISR by matching message text,
        // so rewording those messages silently stops the copy.
        if(QuarterVat(s))iva.AddRange(g.Where(e=>e.Contains("UMA")||e.StartsWith("Elegibilidad trimestral")||e.StartsWith("Ingresos612/625")||e.StartsWith("Composición salarios")||e.StartsWith("Excepción trimestral")));
        CheckCash(iva,true);
        // 612 or 625 cash in the IVA window blocks IVA unless the profile explicitly declares that
        // income.
        if(rows.Any(c=>c.Regime=="612"&&In(s,CashPeriod(c),true))){if(p.HasGeneral612Income!=true)iva.Add("Fuentes612 presentes: confirmar composición del perfil y dueñoIVA único.");}
        if(rows.Any(c=>c.Regime=="625"&&In(s,CashPeriod(c),true))){if(p.HasPlatform625Income!=true)iva.Add("Fuentes625 presentes: confirmar composición/elecciónIVA plataformas.");}
        Ready(iva,"VAT_OUT","VAT_CREDIT","VAT_RET","VAT_PRIOR","VAT_ADJUST_OUT","VAT_ADJUST_CREDIT");
        if(p.VatCreditabilityReviewed!=true)iva.Add("Acreditamiento/proporción/timingIVA pendiente.");
        if((p.HasGeneral612Income==true||p.HasPlatform625Income==true)&&(p.TaxpayerVatCompositionReviewed!=true||p.CompositionEvidence.Length==0))iva.Add("ComponerIVA606+612/625 una vez; historial/retención/gasto/saldo sin duplicación pendiente.");
        if(p.HasPlatform625Income==true&&p.PlatformDefinitiveVatResolved!=true)iva.Add("Elección/rutaIVA plataformas no resuelta; ISR606 independiente.");
        foreach(var e in s.Expenses.Where(e=>In(s,e.Period,true)&&e.ReviewedVatCredit<0))iva.Add("IVA individual negativo requiere ajuste soportado:"+e.Key);
        // Any positive VAT credit on an expense tied to a residential property is always flagged,
        // even when fully reviewed.
        foreach(var e in s.Expenses.Where(e=>In(s,e.Period,true)&&e.ReviewedVatCredit>0)){if(e.VatCreditabilityReviewed!=true||e.PaidReviewed!=true||e.Evidence.Length==0)iva.Add("IVA gasto no acreditado:"+e.Key);if(s.Properties.SingleOrDefault(x=>x.Key==e.PropertyKey)?.Use==Rental606PropertyUse.Residential)iva.Add("IVA de uso exento no acreditable:"+e.Key);}
        decimal? due=null,payable=null,gen=null;
        // All six VAT captures must be non-null; otherwise due, payable and generated balance all
        // stay null.
        if(new[]{"VAT_OUT","VAT_CREDIT","VAT_RET","VAT_PRIOR","VAT_ADJUST_OUT","VAT_ADJUST_CREDIT"}.All(c=>Value(c)!=null))
        {
            var x=Value("VAT_OUT")+Value("VAT_ADJUST_OUT")-Value("VAT_CREDIT")-Value("VAT_ADJUST_CREDIT");
            // due = output + output adjustments - credits - credit adjustments - withheld. For
            // example 1600 - 400 - 1066.67 = 133.33. payable subtracts the prior balance and is
            // floored at zero, for example 133.33 - 100 = 33.33. gen is the negative part of due.
            due=x-Value("VAT_RET");payable=Math.Max(decimal.Zero,(due-Value("VAT_PRIOR")).Value);gen=Math.Max(0m,-due.Value);
        }
        Return("IVA",VatPeriod(s),iva,due,payable,gen);
        // Each withholding obligation reports its single capture as both the amount caused and the
        // amount payable, on the VAT period.
        foreach(var (code,captureCode) in new[]{("IVA_RET","IVA_RET_OTHERS"),("ISR_RET","ISR_RET_OTHERS"),("SAL","PAYROLL_SAL"),("ASIM","PAYROLL_ASIM")}){
            var blockers=Base(true);Ready(blockers,captureCode);Return(code,VatPeriod(s),blockers,Value(captureCode),Value(captureCode),null);
        }
        warnings.Add("Sin descuento de provisionales anteriores; no pérdida612 ni arrastre por base negativa. Especiales y anual fuera cálculo ordinario.");
        // Record runs on every calculation, so history grows with each call whose inputs differ
        // from the last snapshot.
        Record(s);return new(t.Rfc,IsrPeriod(s),VatPeriod(s),calc,output,warnings);
        decimal? Value(string code)=>Field(s,code).Considered;
        // Blockers shared by every obligation. The IVA variant checks the VAT-month coverage flag
        // instead of the ISR one.
        List<string> Base(bool iva)
        {
            var a=new List<string>();
            if(!p.Reviewed||p.ResidentPfReviewed!=true||string.IsNullOrWhiteSpace(p.Responsible)||string.IsNullOrWhiteSpace(p.Evidence))
                a.Add("Perfil606/residencia/responsable/evidencia pendientes.");
            if(p.RegisteredFrequencyReviewed!=true||p.IsrPeriodMode==Rental606PeriodMode.Unknown)
                a.Add("Frecuencia registrada no confirmada.");
            if((iva?p.CoverageVatMonthReviewed:p.CoverageIsrPeriodReviewed)!=true)a.Add("Cobertura del periodo pendiente; ausencia no es cero.");
            if(p.NoSpecialCasesReviewed!=true)a.Add("Caso especial pendiente; conserva estimación ordinaria.");
            // The regime start must parse and not fall after the taxpayer month. An end period is
            // optional, but when present it must parse and not precede that month.
            if(!DateTime.TryParseExact(p.RegimeFromPeriod,"yyyy-MM",null,DateTimeStyles.None,out var from)||from>new DateTime(t.Year,t.Month,1)||(p.RegimeToPeriod.Length>0&&(!DateTime.TryParseExact(p.RegimeToPeriod,"yyyy-MM",null,DateTimeStyles.None,out var to)||to<new DateTime(t.Year,t.Month,1))))a.Add("Vigencia606 pendiente/incompatible.");
            return a;
        }
        // One field can add several messages: missing, unreviewed or lacking a reason, and
        // negative.
        void Ready(List<string> e,params string[] fields){foreach(var f in fields){var x=Field(s,f);if(Value(f)==null)e.Add("Falta "+x.Concept);if(x.Reviewed!=true||string.IsNullOrWhiteSpace(x.Reason))e.Add("Revisar "+x.Concept);if(Value(f)<0)e.Add("Negativo requiere tratamiento específico:"+f);}}
        bool InQuarter(Rental606MonthlyIncome x)=>In(s,x.Period,false);
        string CashPeriod(Rental606CashDecision c) => (c.ConfirmedPaymentDate?.ToString("yyyy-MM")) ?? (c.ConfirmedPaymentPeriod.Length>0?c.ConfirmedPaymentPeriod : paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey)?.Period ?? "");

        // Per-row blockers and withholding warnings. For ISR only regime 606 rows in the ISR
        // window are checked; for IVA every regime in the IVA window is checked.
        void CheckCash(List<string> e,bool iva)
        {
            foreach(var c in rows.Where(c=>In(s,CashPeriod(c),iva)&&(iva||c.Regime=="606")))
            {
                if(c.EvidenceOnly)
                {
                    // An evidence-only row passes only when it points to a non-evidence primary
                    // row and is itself reviewed with evidence; it never reaches the checks below.
                    if(c.PrimaryCashEventKey.Length>0&&rows.Any(x=>x.CashEventKey==c.PrimaryCashEventKey&&!x.EvidenceOnly)&&c.CashReviewed==true&&c.Evidence.Length>0)continue;
                    e.Add("Vínculo económico duplicado pendiente:"+c.CashEventKey);
                    continue;
                }
                // Include must be explicitly true here, so a null include that still counted in
                // the sums is reported as pending.
                if(c.Include!=true||c.CashReviewed!=true||(iva?c.VatUseReviewed:c.IsrReviewed)!=true||c.Evidence.Length==0)
                    e.Add("Cobro/revisión pendiente:"+c.CashEventKey);
                // A guarantee with a contract reference is skipped from all later checks; without
                // one it is flagged and still skipped.
                if(c.Nature=="Garantía revisada")
                {
                    if(c.SecurityContractReference.Length==0)e.Add("Garantía sin contrato/evidencia:"+c.CashEventKey);
                    continue;
                }
                if(c.Nature is not ("Renta" or "Anticipo renta" or "Aplicación garantía" or "Otra actividad" or "Excluir revisado"))
                    e.Add("Naturaleza/depósito pendiente:"+c.CashEventKey);
                // An application of a guarantee needs a matching original guarantee event among
                // the included rows.
                if(c.Nature=="Aplicación garantía"&&!rows.Any(x=>x.CashEventKey==c.OriginalSecurityEventKey&&x.Nature=="Garantía revisada"))
                    e.Add("Aplicación garantía sin evento pasivo relacionado.");
                var property=s.Properties.SingleOrDefault(x=>x.Key==c.PropertyKey);
                if(c.Regime=="606")
                {
                    // With no linked property this null-conditional check is false; the next line
                    // reports that case.
                    if(property?.CadastralAccount.Length==0)e.Add("Cuenta predial pendiente; ingreso se conserva en estimación:"+c.CashEventKey);
                    if(property==null||property.TaxTreatmentReviewed!=true||property.Evidence.Length==0||property.Use==Rental606PropertyUse.Unknown)e.Add("Inmueble/uso sin revisión:"+c.CashEventKey);
                    if(property?.Use==Rental606PropertyUse.LodgingOrSpecial||property?.Sublease==true||property?.CoOwnership==true||property?.OwnOrFreeUse==true)
                        e.Add("Inmueble especial: revisar cuota legal/subarrendamiento/metros/representante, sin automatismo.");
                    // A residential row is flagged unless its VAT is exactly zero; a null VAT (no
                    // manual value and no cash row) counts as indeterminate and is flagged.
                    if(iva&&property?.Use==Rental606PropertyUse.Residential&&(c.VatManual??c.ManualOutputVat??Taxes(paper.Cash.SingleOrDefault(x=>x.Key==c.CashEventKey),"002",false))!=0)
                        e.Add("Vivienda ordinaria con IVA distinto0/indeterminado.");
                }
                if(c.InvoiceUuid.Length>0)
                {
                    var row=paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey);
                    if(!iva&&row?.NetBasisMxn==null&&c.NetIncomeManual==null&&c.ManualIncomeWithoutVat==null)
                        e.Add("Base de ingreso desconocida: estimación parcial sin este importe:"+c.CashEventKey);
                    // An unmatched cash row, an invalid link, or incomplete VAT data (IVA only)
                    // blocks the row.
                    if(row==null||!row.LinkValid||iva&&!row.VatDataComplete)
                        e.Add("Vinculación/moneda/impuestos pendientes:"+c.CashEventKey);
                    foreach(var id in new[]{c.InvoiceUuid,row?.SourceUuid??""}.Where(x=>x.Length>0).Distinct())
                    {
                        var source=s.Ledger.SourceDecisions.SingleOrDefault(d=>d.Uuid==id);
                        if(source?.Include!=true||!source.Reviewed||source.Vigence!="Vigente revisado"||source.Reason.Length==0)
                            e.Add("Fuente/vigencia pendiente:"+id);
                        // A PUE source must show full payment and either a payment date or a
                        // payment period.
                        if(row?.Source.StartsWith("PUE")==true&&(source?.FullPuePayment!=true||source.PuePaymentDate==null&&string.IsNullOrWhiteSpace(source.PuePaymentPeriod)))
                            e.Add("PUE no prueba pago completo/periodo.");
                    }
                }
                var cashRow=paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey);
                var tenantRfc=s.Ledger.Dossier.Documents.SingleOrDefault(x=>x.Document.Uuid==c.InvoiceUuid)?.Document.ReceiverRfc??property?.TenantRfc??"";
                var income=c.NetIncomeManual??c.ManualIncomeWithoutVat??cashRow?.NetBasisMxn;
                // The expectation checks run only for 606 rows whose tenant RFC is 12 characters
                // long and whose income is known; they add warnings, not blockers.
                if(c.Regime=="606"&&tenantRfc.Length==12&&income!=null)
                {
                    var isr=c.WithheldIsrManual??c.ManualActualIsr??Taxes(cashRow,"001",true);
                    var retainedVat=c.WithheldVatManual??c.ManualActualVat??Taxes(cashRow,"002",true);
                    var outputVat=c.VatManual??c.ManualOutputVat??Taxes(cashRow,"002",false);
                    // For example, income 10000 expects 1000 withheld ISR within one cent; a null
                    // ISR always warns.
                    if(isr==null||Math.Abs((isr-income*.10m).GetValueOrDefault())>.01m)
                        warnings.Add(c.CashEventKey+": retenciónISR esperada10%PM vs real="+isr+"; no fabricar crédito.");
                    // For example, output VAT 1600 expects about 1066.67 withheld, within two
                    // cents; rows with zero or null output VAT are not checked.
                    if(outputVat>0&&(retainedVat==null||Math.Abs((retainedVat-outputVat*2/3).GetValueOrDefault())>.02m))
                        warnings.Add(c.CashEventKey+": IVA retenido esperado2/3 del impuesto vs real="+retainedVat+"; conservar XML/tolerancia, no10.67%plano.");
                }
                if((c.IncomeAdjustment!=null||c.NetIncomeManual!=null)&&c.AdjustmentReason.Length==0)
                    e.Add("Ajuste ingreso sin motivo.");
                if(c.NetIncomeManual<0||c.ManualIncomeWithoutVat<0)
                    e.Add("Ingreso individual negativo requiere cobro original/tratamiento confirmado.");
                if(c.IncomeAdjustment<0)
                    e.Add("Devolución/nota requiere cobro original/tratamiento/fecha confirmados.");
            }
        }

        // An obligation marked not applicable with a reason returns early with zero payable,
        // ignoring its blockers. Otherwise unconfirmed applicability adds a blocker, and the
        // confirmed payable is set only when no blockers remain.
        void Return(string code,string period,List<string> e,decimal? caused,decimal? pay,decimal? credit)
        {var o=s.Obligations.Single(o=>o.Code==code);if(o.Applies==false&&o.Reason.Length>0){output.Add(new(code,o.Name,period,null,null,0,null,[],[]));return;}if(o.Applies!=true||o.Reason.Length==0)e.Add("Aplicabilidad obligación pendiente.");
            // Pending significance must never look like a confirmed zero liquidation.
            output.Add(new(code,o.Name,period,caused,pay,e.Count==0?pay:null,credit,[..e.Distinct()],[..rows.Where(c=>In(s,CashPeriod(c),code=="IVA")).Select(c=>c.InvoiceUuid.Length>0?c.InvoiceUuid:c.CashEventKey).Distinct()]));
        }
    }

    /// <summary>
    /// Snapshots every entity as JSON under a typed key and appends one timestamped history line
    /// per added or changed key, plus one per removed key, then replaces the stored snapshot.
    /// </summary>
    public static void Record(Rental606Session s)
    {
        var entries = new Dictionary<string,string>();
        // Keys are assigned by indexer, so two entities with the same key keep only the last one
        // serialized.
        void E(string k,object v)=>entries[k]=JsonSerializer.Serialize(v);
        E("Perfil",s.Profile);
        foreach(var x in s.Properties)E("Inmueble:"+x.Key,x);
        foreach(var c in s.Captures)E("Campo:"+c.Code,c);
        foreach(var c in s.CashDecisions)E("Cobro:"+c.CashEventKey,c);
        foreach(var c in s.Expenses)E("Gasto:"+c.Key,c);
        foreach(var c in s.PredialPayments)E("Predial:"+c.Key,c);
        foreach(var c in s.PredialApplications)E("Aplicación:"+c.Key,c);
        foreach(var c in s.DeductionLots)E("Lote:"+c.Key,c);
        foreach(var c in s.Ledger.SourceDecisions)E("Fuente:"+c.Uuid,c);
        foreach(var c in s.MonthlyEligibility)E("Ingreso mensual:"+c.Period,c);
        foreach(var c in s.Obligations)E("Obligación:"+c.Code,c);
        E("Documentos",s.Ledger.Dossier.Documents.Select(d=>new{d.Document.Uuid,d.Sha256}).ToArray());
        foreach(var e in entries) {
            s.RevisionEntries.TryGetValue(e.Key,out var old);
            // A key with no earlier entry is logged with "Sin registro" as its before value.
            if (old!=e.Value) s.History.Add(DateTimeOffset.UtcNow.ToString("O")+" Responsable="+s.Profile.Responsible+" "+e.Key+" Antes="+(old??"Sin registro")+" Después="+e.Value);
        }
        foreach(var k in s.RevisionEntries.Keys.Except(entries.Keys))s.History.Add(DateTimeOffset.UtcNow.ToString("O")+" Retirado "+k+" Antes="+s.RevisionEntries[k]);
        s.RevisionEntries=entries;
    }

    /// <summary>
    /// Resets review flags across the profile, captures, cash decisions, monthly income,
    /// property-tax applications, deduction lots and the underlying ledger, so every item must be
    /// reviewed again before an obligation can be confirmed.
    /// </summary>
    public static void Invalidate(Rental606Session s)
    {
        s.Profile.Reviewed=false;s.Profile.CoverageVatMonthReviewed=s.Profile.CoverageIsrPeriodReviewed=null;
        foreach(var c in s.Captures)c.Reviewed=false;
        foreach(var c in s.CashDecisions){c.VatUseReviewed=c.IsrReviewed=c.CashReviewed=null;}
        foreach(var c in s.MonthlyEligibility)c.Reviewed=false;
        foreach(var c in s.PredialApplications)c.AllocationReviewed=null;
        foreach(var c in s.DeductionLots)c.Reviewed=null;
        Pf612Determination.Invalidate(s.Ledger);
    }

    /// <summary>
    /// Returns null when there are no items or every value is null; otherwise it sums the non-null
    /// values, e.g. 100, null and 50 give 150.
    /// </summary>
    internal static decimal? Sum(IEnumerable<Rental606CashDecision> items,Func<Rental606CashDecision,decimal?> value)
    {
        var rows=items.ToArray();
        return rows.Length==0||rows.All(c=>value(c)==null)?null:rows.Where(c=>value(c)!=null).Sum(value);
    }

    /// <summary>
    /// A missing row gives null, but a row with no matching tax entries gives 0. Retained taxes
    /// match kinds starting with "Reten"; transferred ones need the exact kind "Traslado".
    /// </summary>
    static decimal? Taxes(Pf612CashRow? row,string code,bool retained) =>
        row==null?null:row.Taxes.Where(t=>t.Tax==code&&(retained?t.Kind.StartsWith("Reten"):t.Kind=="Traslado")).Sum(t=>t.AmountMxn);
}
