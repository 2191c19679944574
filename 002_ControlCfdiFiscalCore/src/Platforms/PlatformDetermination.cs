/*
 * Computes one month's platform-income determination for a working session: own ISR, own IVA, and
 * four other obligations whose amounts come straight from captures. Rebase first brings
 * collections, retention certificates, operators, expenses and capture values into line with the
 * cash ledger and retention documents. Calculate then picks the year-to-date rows and routes ISR
 * through the combined Pf612Rules computation or monthly activity rates. It routes IVA through the
 * definitive or the ordinary formula. Local helpers share the session, profile, output and warning
 * lists, and each obligation collects its own pending messages for Emit. Initialize must run
 * before Calculate, because Field and IsIncluded look up captures and obligations with Single.
 */
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core.Platforms;

public static class PlatformDetermination
{
    /// <summary>
    /// Builds the result from scratch on each call. Besides returning it, the method overwrites
    /// s.Composition and passes the session to PlatformState.Record, so calling it has side effects
    /// on the session.
    /// </summary>
    public static PlatformResult Calculate(PlatformWorkingSession s)
    {
        const int YearDays = 365;
        // Rebase runs first so that rows, certificates and capture XmlValues reflect the current
        // sources. A rule version that differs from PlatformRules.Version for the taxpayer year
        // throws before anything is emitted.
        var paper=Rebase(s); var p=s.Profile.Taxpayer; var profile=s.Profile; if(s.RuleVersion!=PlatformRules.Version(p.Year)) throw new ArgumentException("Reglas625/año incompatibles.");
        var warnings=new List<string>(); var output=new List<PlatformObligationResult>();
        // rows holds every collection in the same year up to the current period; null Include
        // counts as included, and evidence-only duplicates are left out. Ordinal comparison works
        // because periods are fixed-width "yyyy-MM" text. For example, with period month 05, a
        // month 03 row is in rows but only month 05 rows reach active. Rebase builds the same
        // filter, so the two must stay in step.
        ControlCfdiFiscal.Core.PfGeneral.Pf612Arithmetic? mixedResult=null; var rows=s.Collections.Where(c=>c.Include!=false && !c.EvidenceOnly && c.ConfirmedPeriod.StartsWith(p.Year + "-") && string.CompareOrdinal(c.ConfirmedPeriod,p.Period)<=0).ToArray(); var active=rows.Where(c=>c.ConfirmedPeriod==p.Period).ToArray(); var activeIsr=active.Where(c=>c.Regime=="625").ToArray();
        // The mixed route applies only under the provisional option, when 612 activities are
        // confirmed or the first other-ISR month has already been reached. For example,
        // FirstOtherIsrMonth 4 with period month 6 makes it mixed; month 7 with period month 6
        // does not.
        var mixed=profile.IsrOption==PlatformIsrOption.Provisional && (profile.HasGeneral612Activities==true || (profile.FirstOtherIsrMonth is { } month && month <= p.Month));
        if(profile.FirstOtherIsrMonth is { } otherMonth && (otherMonth<1 || otherMonth>12)) warnings.Add("Mes de ruteoISR inválido: revisar.");
        // This warning and the mixed flag use the same month test, so a routing month already
        // reached keeps ISR on the combined route even if the other activity has stopped.
        if(profile.IsrOption==PlatformIsrOption.Provisional && profile.FirstOtherIsrMonth is { } routingMonth && routingMonth<=p.Month) warnings.Add("ISR continúa por declaración empresarial/profesional desde mes" + routingMonth + " aun si cesó otra actividad. Composición única106.");
        if(profile.OtherVatActivityCurrent==true) warnings.Add("IVA de otras actividades gravadas/tasa0: rutaIVA general actual. Cese devuelve ruta desde ese mes; no copiar persistenciaISR.");
        var general625=rows.Where(c=>c.Regime=="625").ToArray();
        // The warning needs every regime 625 row in the year so far to have a known net amount. A
        // single null Net suppresses it rather than under-counting the sum against 300000.
        if(general625.Length>0 && general625.All(c=>Net(c).HasValue) && general625.Sum(Net)>300000m) warnings.Add("Rebase300000 en año de opción válida: revisar salida ejercicio"+(p.Year+1)+", no reclasificación mensual/retroactiva. No subsana elección inicial inválida.");
        // Annualizes only when both values exist and the day count is positive, so zero days never
        // divides. For example, 20000 income over 100 days gives 200 per day, times 365, which is
        // 73000. The result is only a warning.
        if(profile.InitialIncome is {} initIncome && profile.InitialPeriodDays is {} days and >0) warnings.Add("Anualización informativa inicio="+((initIncome/days)*YearDays)+"; revisar elegibilidad siguiente año, sin generar elección.");
        // Each obligation starts from a fresh copy of the shared profile and coverage checks, so
        // the same gate messages appear under ISR and IVA independently.
        var isrErrors=Errors();
        if(IsIncluded("ISR",isrErrors))
        {
            if(profile.IsrOption==PlatformIsrOption.Unknown) isrErrors.Add("Elegir tratamientoISR respaldado; no automática definitiva/provisional.");
            if(profile.HasGeneral612Activities is null) isrErrors.Add("Clasificar otras actividades612/historial ruteoISR.");
            // Outside the mixed route, any regime 612 row in the year blocks confirmation unless
            // the option is definitive.
            if(!mixed && rows.Any(c=>c.Regime=="612") && profile.IsrOption!=PlatformIsrOption.Definitive) isrErrors.Add("Fuente612 presente: confirmar mes/historial y componer único106.");
            decimal? caused=null,payable=null,retained=null,excess=null; string routeISR;
            if(mixed)
            {
                routeISR="Mixto no definitivo: ÚNICOart106/PF612";
                // All nine year-to-date captures must be present, reviewed and non-negative for
                // the mixed result to be confirmable. The same list gates the Pf612Rules call
                // below.
                Mapped(isrErrors,"GENERAL_INCOME_YTD","PLATFORM_INCOME_YTD","GENERAL_DEDUCT_YTD","PLATFORM_DEDUCT_YTD","PTU_PAID_YTD","LOSS_UPDATED","PREVIOUS_ACTUAL","GENERAL_ISR_RET_YTD","PLATFORM_ISR_RET_YTD");
                if(profile.HistoryYtdReviewed!=true || profile.DeductionsYtdReviewed!=true) isrErrors.Add("HistoriaYTD/deducciones/PTU/pérdidas/pagos pendientes; IVA mensual independiente.");
                // Checks every year-to-date row, not just this month's, because the combined
                // computation consumes cumulative income and withholdings.
                Fields(isrErrors,rows,true);
                Certificates(isrErrors,true);
                // Runs only when all nine captures have considered values, so the .Value calls
                // cannot meet null. General and platform pairs are added before the call. For
                // example, general income 100000 and platform income 50000 are passed as 150000.
                // An ArgumentException from the rules becomes a pending message instead of
                // aborting the calculation.
                if(new[]{"GENERAL_INCOME_YTD","PLATFORM_INCOME_YTD","GENERAL_DEDUCT_YTD","PLATFORM_DEDUCT_YTD","PTU_PAID_YTD","LOSS_UPDATED","PREVIOUS_ACTUAL","GENERAL_ISR_RET_YTD","PLATFORM_ISR_RET_YTD"}.All(c=>Considered(c) is not null)) try { mixedResult=ControlCfdiFiscal.Core.PfGeneral.Pf612Rules.Calculate(p.Year,p.Month,(Considered("GENERAL_INCOME_YTD")+Considered("PLATFORM_INCOME_YTD")).Value,(Considered("GENERAL_DEDUCT_YTD")+Considered("PLATFORM_DEDUCT_YTD")).Value,Considered("PTU_PAID_YTD")!.Value,Considered("LOSS_UPDATED")!.Value,(Considered("GENERAL_ISR_RET_YTD")+Considered("PLATFORM_ISR_RET_YTD")).Value,Considered("PREVIOUS_ACTUAL")!.Value); caused=mixedResult.Caused; payable=mixedResult.Payable; excess=mixedResult.ExcessCredits;} catch(ArgumentException ex){isrErrors.Add(ex.Message);}
            }
            else
            {
                // The non-mixed route looks only at this month's regime 625 rows and this month's
                // certificates, and needs the monthly ISR withholding capture.
                Fields(isrErrors,activeIsr,true); Certificates(isrErrors,false); Mapped(isrErrors,"ISR_RET_MONTH");
                // allViaPlatform is false for a month with no regime 625 rows, so an empty month
                // never takes the fully withheld branch.
                var allViaPlatform = activeIsr.Length>0 && activeIsr.All(c=>c.Channel==CollectionChannel.Platform);
                var definitive = profile.IsrOption==PlatformIsrOption.Definitive;
                if(definitive) DefNotice(isrErrors,true);
                bool unknown = activeIsr.Any(c=>c.Channel==CollectionChannel.Unknown);
                if(unknown) isrErrors.Add("Canal plataforma/directo de operación intermediada desconocido.");
                bool missing = activeIsr.Any(c=>c.Activity==PlatformActivity.Unknown || Net(c) is null);
                // The chain gives caused three outcomes. It stays null when any row lacks an
                // activity or net amount. It is the rate tax when rows exist. It is 0 only when an
                // empty month was explicitly reviewed; otherwise a pending message is added.
                if(missing) isrErrors.Add("Base/actividad pendiente; no generar tasa.");
                else if(activeIsr.Length>0) caused=PlatformRules.RateTax(p.Year,activeIsr.Select(c=>(c.Activity,Net(c)!.Value)));
                else if(profile.ZeroPlatformIncomeMonthReviewed==true) caused=0m; else isrErrors.Add("Sin operación625: confirmar explícitamente ingreso625 cero del mes con soporte, no ausencia.");
                // When every collection went through a platform under the definitive option, the
                // withholding itself settles the tax. Payable is 0 only if the month's withholding
                // capture exists, and a gap above 0.01 between expected and withheld is flagged
                // rather than paid.
                if(definitive && allViaPlatform) { routeISR = "Definitiva íntegramente intermediario: satisfecha por retención real"; payable=Considered("ISR_RET_MONTH") is null?null:0m; retained=Considered("ISR_RET_MONTH"); if(caused is {} exp && retained is {} ret && Math.Abs(exp-ret)>0.01m) isrErrors.Add("Esperado vs retención definitiva discrepante: revisar, no fabricar pago propio adicional."); }
                else
                {
                    routeISR = definitive?"Definitiva con directos: tasas113A menos retención real mensual":"Provisional exclusivo625: tasas actividad mensuales, sin deducciones/art106";
                    // The same-month prior payment is required on this route so that a
                    // complementary filing does not charge the same amount twice.
                    Mapped(isrErrors,"SAME_MONTH_ISR_PAID");
                    if(caused is {} causedIsr && Considered("ISR_RET_MONTH") is {} retainedIsr && Considered("SAME_MONTH_ISR_PAID") is {} paidIsr)
                    { var diff=causedIsr-retainedIsr-paidIsr; payable=Math.Max(0,diff); excess=Math.Max(0,-diff); }
                }
                // These checks compare each platform collection's expected withholding with what
                // was actually withheld. A mismatch only warns and never replaces the real credit.
                // An operator with no recorded RFC communication status adds a pending message but
                // still uses the activity rate.
                foreach(var c in activeIsr.Where(c=>c.Channel==CollectionChannel.Platform && Net(c) is not null && c.Activity!=PlatformActivity.Unknown))
                { var op=s.Operators.SingleOrDefault(o=>o.Key==c.OperatorKey); if(op?.TaxpayerRfcCommunicated is null) isrErrors.Add("RFC comunicado por operador/periodo desconocido:"+c.OperatorKey); var rate=(op?.TaxpayerRfcCommunicated==false)?0.20m:PlatformRules.Rate(p.Year,c.Activity); var expected=Net(c)*rate; if(c.ActualSufferedIsr is {} real && expected is {} exp && Math.Abs(exp-real)>.01m) warnings.Add(c.CashEventKey+": ISR esperado="+expected+", real="+real+"; no reemplazar crédito real."); }
            }
            // Source ids cover all year-to-date rows, using the cash event key where no UUID
            // exists, plus every certificate key in the session. Emit removes blanks and
            // duplicates.
            Emit("ISR",routeISR,isrErrors,caused,payable,retained,excess,rows.Select(c=>c.SourceUuid.Length>0?c.SourceUuid:c.CashEventKey).Concat(s.Certificates.Select(c=>c.Key)));
        }
        var vatErrors=Errors();
        // This message is only reported if the IVA obligation is included. If IsIncluded marks IVA
        // as not applicable, vatErrors is discarded.
        if(profile.HasRental606Activities==true) vatErrors.Add("IVA606 debe componerse una vez en Arrendamiento606; ISR625 permanece separado.");
        if(IsIncluded("IVA",vatErrors))
        {
            // The IVA checks use only this month's rows of any regime and this month's
            // certificates. The third argument makes Certificates test ActualVat instead of
            // ActualIsr.
            Fields(vatErrors,active,false); Certificates(vatErrors,false,false); if(profile.VatOption==PlatformVatOption.Unknown) vatErrors.Add("OpciónIVA desconocida, independiente deISR.");
            decimal? due=null,pay=null,sat=null,fav=null; string routeVAT;
            if(profile.VatOption==PlatformVatOption.Definitive)
            {
                routeVAT="IVA definitivo: plataforma satisfecha por retención; propio8% SOLO directos"; DefNotice(vatErrors,false);
                // Definitive IVA is accepted when no other taxed IVA activity is current, or when
                // the option was valid at year start and the loss of requirements was reviewed
                // with written evidence.
                if(!(profile.OtherVatActivityCurrent==false || (profile.ValidDefinitiveVatAtYearStart==true && profile.CurrentYearRequirementLossReviewed==true && !string.IsNullOrWhiteSpace(profile.RequirementLossEvidence)))) vatErrors.Add("Otra actividadIVA/ruta general requiere transición/elección propia.");
                if(activeIsr.Any(c=>c.Channel==CollectionChannel.Unknown)) vatErrors.Add("Canal directo/plataforma pendiente paraIVA8%.");
                // Direct-customer rows must show a 16% base equal to their net amount, or no
                // definitive IVA is computed. With no direct rows, due and pay are 0. Otherwise
                // they come from PlatformRules.DefinitiveDirectVat over the summed net.
                var direct=activeIsr.Where(c=>c.Channel==CollectionChannel.DirectCustomer).ToArray(); if(direct.Any(c=>Net(c) is null || c.VatBase16!=Net(c))) vatErrors.Add("Directos definitivos: contraprestación comprendida/opción16% necesita soporte, no8% universal ni neto/1.08."); else { due=direct.Length==0?0:PlatformRules.DefinitiveDirectVat(direct.Sum(c=>Net(c)!.Value)); pay=due; }
                // On the definitive route, the suffered IVA is only reported as satisfied and
                // never subtracted from the amount due.
                Mapped(vatErrors,"VAT_SUFFERED"); sat=Considered("VAT_SUFFERED");
            }
            else
            {
                routeVAT = profile.OtherVatActivityCurrent==true?"IVA general compuesto del MES (612+625)":"IVA plataformas ordinario del MES";
                Mapped(vatErrors,"VAT_OUT","VAT_CREDIT","VAT_SUFFERED","VAT_PRIOR_AVAILABLE","VAT_ADJUST_OUT","VAT_ADJUST_CREDIT","VAT_CREDIT_PRIOR_RETAINED");
                if(profile.VatCreditabilityReviewed!=true) vatErrors.Add("Acreditamiento/pago/uso/proporción/timing/saldosIVA pendiente.");
                // Each expense in the period that lacks a reviewed fiscal treatment or evidence
                // blocks the ordinary IVA, because its creditable IVA feeds VAT_CREDIT.
                foreach(var e in s.Expenses.Where(e=>e.Period==p.Period)) if(e.FiscalTreatmentReviewed!=true || string.IsNullOrWhiteSpace(e.Evidence)) vatErrors.Add("Revisar gasto/IVA/comisión sin duplicar:"+e.Key);
                if(new[]{"VAT_OUT","VAT_CREDIT","VAT_SUFFERED","VAT_PRIOR_AVAILABLE","VAT_ADJUST_OUT","VAT_ADJUST_CREDIT","VAT_CREDIT_PRIOR_RETAINED"}.All(c=>Considered(c) is not null))
                {
                    // The net is output plus output adjustments, minus credit, credit adjustments,
                    // previously withheld credit and suffered IVA. The prior balance only reduces
                    // the payable. For example, 1600 output, 400 credit and 800 suffered give net
                    // 400; a prior balance of 100 leaves pay 300 and fav 0. A negative net gives
                    // pay 0 and fav equal to its absolute value.
                    decimal? net=Considered("VAT_OUT")+Considered("VAT_ADJUST_OUT")-Considered("VAT_CREDIT")-Considered("VAT_ADJUST_CREDIT")-Considered("VAT_CREDIT_PRIOR_RETAINED")-Considered("VAT_SUFFERED");due=net;pay=Math.Max(0,net!.Value-Considered("VAT_PRIOR_AVAILABLE").GetValueOrDefault());fav=Math.Max(0,-net.Value);
                }
            }
            // The expected IVA withholding is the full output IVA when the operator is recorded as
            // not having the RFC, or in the hard-coded year when it uses a foreign deposit
            // account; otherwise it is half. For example, output 160 expects 80, or 160 in those
            // cases. A mismatch warns, and blocks only under the definitive option.
            foreach(var c in activeIsr.Where(c=>c.Channel==CollectionChannel.Platform && c.OutputVat is not null)) { var op=s.Operators.SingleOrDefault(o=>o.Key==c.OperatorKey); if(op?.TaxpayerRfcCommunicated is null) vatErrors.Add("RFC comunicado por operador/periodo desconocidoIVA:"+c.OperatorKey); var exp=c.OutputVat*((op?.TaxpayerRfcCommunicated==false || (p.Year==2026 && op?.ForeignDepositAccount==true))?1.00m:0.5m); if(c.ActualSufferedVat is {} real && Math.Abs(exp!.Value-real)>.01m) { warnings.Add(c.CashEventKey+": IVA esperado="+exp+", real="+real+"; no crédito fabricado."); if(profile.VatOption==PlatformVatOption.Definitive) vatErrors.Add("RetenciónIVA definitiva distinta esperado, revisar soporte."); } }
            // IVA evidence ids cover only this month's rows, unlike ISR, which lists the whole
            // year so far.
            Emit("IVA",routeVAT,vatErrors,due,pay,sat,fav,active.Select(c=>c.SourceUuid.Length>0?c.SourceUuid:c.CashEventKey).Concat(s.Certificates.Select(c=>c.Key)));
        }
        // Each of these four obligations reports its capture's considered value as both caused and
        // payable, with no credit or balance, because they are remitted separately from the
        // taxpayer's own tax.
        foreach(var (code,capture) in new[]{("IVA_RET","IVA_RETAIN_OTHERS"),("ISR_RET","ISR_RETAIN_OTHERS"),("SAL","PAYROLL_SAL"),("ASIM","PAYROLL_ASIM")})
        {
            var otherErrors=Errors();
            if(IsIncluded(code,otherErrors)) { Mapped(otherErrors,capture); Emit(code,"Entero separado, no crédito propio",otherErrors,Considered(capture),Considered(capture),null,null,Field(s,capture).SourceUuids); }
        }
        // When the 606 rental case owns this period, the IVA output loses its confirmed payable
        // and gains a pending message. This keeps IVA from being confirmed in two places.
        if(ControlCfdiFiscal.Core.Rental606.Rental606VatOwnership.Owns(p))
        {
            // The record is replaced with a with-copy, keeping all other IVA fields. The IVA entry
            // always exists here, because IsIncluded or Emit adds exactly one per run.
            int vi=output.FindIndex(o=>o.Code=="IVA"); if(vi>=0) output[vi]=output[vi] with{ReviewedPayable=null,Pending=output[vi].Pending.Concat(new[]{"IVA compuesto606+612/625 pertenece al expediente Arrendamiento606 abierto; no confirmar un segundo IVA ni aplicar gasto/retención/saldo dos veces."}).ToArray()};
        }
        // Replaces the whole composition with two claims per year-to-date row, one for ISR and one
        // for IVA. On the mixed route, ISR claims point to the combined 612 owner, and every other
        // claim is platform-only. Each claim counts as reviewed only when its obligation has no
        // pending messages. Single succeeds because ISR and IVA each produce exactly one output.
        s.Composition=rows.SelectMany(c=>new[]{CompositionTax.Isr,CompositionTax.Vat}.Select(t=>new ActivityCompositionClaim{CashEventKey=c.CashEventKey,SourceSha256=c.SourceSha256,ComponentKey=c.CashEventKey+":"+t,Tax=t,Route=t==CompositionTax.Isr && mixed?CompositionRoute.General612Mixed:CompositionRoute.PlatformOnly,OwnerObligationKey=t==CompositionTax.Isr && mixed ? "ISR612-compuesto" : "625-"+t,Evidence=c.Evidence,Reviewed=t==CompositionTax.Isr?output.Single(o=>o.Code=="ISR").Pending.Count==0:output.Single(o=>o.Code=="IVA").Pending.Count==0})).ToList();
        PlatformState.Record(s);
        return new(p.Rfc,p.Period,s.RuleVersion,output,warnings,mixedResult);
        // Builds the gate messages shared by every obligation: profile review, residence and
        // activity, special cases, coverage, and whether the period falls inside the regime
        // window.
        List<string> Errors()
        {
            var e=new List<string>();
            if(!profile.Reviewed || string.IsNullOrWhiteSpace(profile.Responsible) || string.IsNullOrWhiteSpace(profile.Evidence)) e.Add("Confirmar perfil625/responsable/soporte.");
            if(profile.ResidenceReviewed!=true || profile.IndependentActivityReviewed!=true) e.Add("Confirmar PF residente/actividad independiente, no nómina.");
            if(profile.NoSpecialCases!=true) e.Add("Caso fuera ordinario o revisión especial pendiente (IEPS/juego/frontera/otros).");
            if(!s.CoverageMonthReviewed || profile.EconomicCoverageReviewed!=true) e.Add("Confirmar cobertura y unidad económica: ausencia no demuestra cero ni deduplicación.");
            // Periods are compared as absolute month numbers, year*12 + month. For example, a
            // regime start of month 7 of the same year against period month 5 gives 5 < 7, which
            // adds the message. An unparsable start also adds it.
            if(!DateTime.TryParseExact(profile.RegimeFromPeriod,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out var from) || p.Year*12+p.Month < from.Year*12+from.Month) e.Add("Vigencia625 inicial pendiente/fuera periodo.");
            // An empty end period means no upper limit. A non-empty value that does not parse
            // counts as incompatible.
            if(profile.RegimeToPeriod.Length>0 && (!DateTime.TryParseExact(profile.RegimeToPeriod,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out var to) || p.Year*12+p.Month > to.Year*12+to.Month)) e.Add("Vigencia625 final incompatible.");
            return e;
        }
        // Checks capture fields by code: missing considered value, missing review or reason, and
        // negative values. A null value only triggers the first message, because the lifted
        // comparison with 0 is false for null.
        void Mapped(List<string> e,params string[] codes)
        {
            foreach(var c in codes)
            {
                var f=Field(s,c);
                if(f.Considered==null) e.Add("Dato faltante: "+c+" / "+f.Concept);
                if(!f.Reviewed || string.IsNullOrWhiteSpace(f.Reason)) e.Add("Revisar campo/soporte: "+c);
                if(f.Considered<0) e.Add("Valor negativo requiere tratamiento específico: "+c);
            }
        }
        // Runs per-collection source checks. The isr flag adds activity and net-amount checks and
        // selects the ISR or IVA review for additional items and for blocking issues.
        void Fields(List<string> e,IEnumerable<PlatformCollection> source,bool isr)
        {
            foreach(var c in source)
            {
                if(!(c.Include==true && c.SourceReviewed==true && c.CashReviewed==true && !string.IsNullOrWhiteSpace(c.Evidence))) e.Add("Revisar inclusión/cobro/fuente:"+c.CashEventKey);
                if(!(c.Currency=="MXN" && c.ExchangeRate is {} fx && fx>0)) e.Add("Moneda/cambio requiere adaptación revisada:"+c.CashEventKey);
                if(c.GrossToNetReviewed!=true) e.Add("Conciliar bruto/retenciones/comisión/depósito:"+c.CashEventKey);
                // A recorded deposit must match PlatformRules.TheoreticalDeposit within 0.01. A
                // row without a recorded deposit skips the check, while a null theoretical deposit
                // fails it.
                if(c.ReceivedDeposit is {} dep && !(PlatformRules.TheoreticalDeposit(c) is {} theory && Math.Abs(dep-theory)<=0.01m)) e.Add("Dispersión no conciliada:"+c.CashEventKey);
                if(isr && c.Regime=="625" && c.Activity==PlatformActivity.Unknown) e.Add("ActividadISR desconocida:"+c.CashEventKey);
                if(isr && Net(c) is null) e.Add("Contraprestación bruta sinIVA desconocida:"+c.CashEventKey);
                if((c.GrossManualOverride is not null || c.GrossAdjustment is not null) && string.IsNullOrWhiteSpace(c.AdjustmentReason)) e.Add("Corrección manual sin motivo:"+c.CashEventKey);
                if(c.IsAdditional && (isr?c.AdditionalIsrReviewed:c.VatClassificationReviewed)!=true) e.Add("Clasificación adicionalISR/IVA pendiente:"+c.CashEventKey);
                // A negative net amount, or any non-zero refund amount, marks the row as an
                // adjustment that needs manual review of the original month. A null net does not
                // match the pattern.
                if(Net(c) is < 0m || ((c.RefundWithoutVat is { } rw && rw!=0) || (c.RefundVat is { } rv && rv!=0))) e.Add("Devolución/ajuste: propuesta; revisar mes original, restitución/complementaria/FED; sin cierre automático:"+c.CashEventKey);
                // Retention-sourced rows rely on Rebase having created exactly one source decision
                // per retention document; Single throws otherwise. For IVA, an unsupported
                // service-type issue is skipped only for unknown activity outside the listed
                // codes. For ISR, issues starting with "IVA fuera" are skipped.
                if(c.Origin=="Retenciones625") { var d=s.RetentionDocuments.Single(x=>x.Uuid==c.SourceUuid); var dec=s.RetentionSources.Single(x=>x.Uuid==d.Uuid); if(d.ReceiverRfc!=p.Rfc || dec.Include!=true || !dec.Reviewed || dec.Vigence!="Vigente revisado" || string.IsNullOrWhiteSpace(dec.Reason)) e.Add("RFC/vigencia/soporte constancia:"+d.Uuid); foreach(var t in d.BlockingIssues) { if(!isr && t.StartsWith("TipoDeServ no soportado:") && c.Activity==PlatformActivity.Unknown && !new[]{"07","08","09","11"}.Contains(c.ServiceType)) continue; if(!(isr && t.StartsWith("IVA fuera"))) e.Add(d.Uuid+": "+t); } }
                else if(c.Origin=="CFDI/REP")
                {
                    // CFDI/REP rows must appear in the rebuilt cash paper with a valid link, and
                    // for IVA their tax data must be complete.
                    var row=paper.Cash.SingleOrDefault(r=>r.Key==c.CashEventKey); if(row is null || !row.LinkValid || (!isr && !row.VatDataComplete)) e.Add("CFDI/REP vinculación/impuestos pendientes:"+c.CashEventKey);
                    // Both the paying document and the invoice need an included, reviewed and
                    // current source decision. Distinct avoids reporting the same UUID twice when
                    // they coincide.
                    foreach(var id in new[]{c.SourceUuid,c.InvoiceUuid}.Where(x=>x.Length>0).Distinct()) { var dec=s.CashLedger.SourceDecisions.SingleOrDefault(x=>x.Uuid==id); if(!(dec?.Include==true && dec.Reviewed && dec.Vigence=="Vigente revisado" && !string.IsNullOrWhiteSpace(dec.Reason))) e.Add("FuenteCFDI vigencia/inclusión pendiente:"+id); }
                    // PUE-sourced rows also need the invoice decision to confirm full payment and
                    // either a payment date or a payment period.
                    if(row?.Source.StartsWith("PUE")==true) { var dec=s.CashLedger.SourceDecisions.Single(x=>x.Uuid==c.InvoiceUuid); if(dec.FullPuePayment!=true || (dec.PuePaymentDate is null && dec.PuePaymentPeriod.Length==0)) e.Add("PUE pago completo y fecha/mes real pendientes:"+c.InvoiceUuid); }
                }
                // The confirmed period must parse, and when a collection date exists its month
                // must equal that period.
                if(!(DateTime.TryParseExact(c.ConfirmedPeriod,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out _) && (c.CollectionDate is null || c.CollectionDate.Value.ToString("yyyy-MM")==c.ConfirmedPeriod))) e.Add("Periodo/fecha de cobro incompatibles:"+c.CashEventKey);
                // Every regime 625 row needs a reviewed operator with evidence. In the hard-coded
                // year, a foreign deposit account that is unknown or true also keeps the row out
                // of ordinary closing.
                if(c.Regime=="625") { var op=s.Operators.SingleOrDefault(o=>o.Key==c.OperatorKey); if(op is null || !op.Reviewed || string.IsNullOrWhiteSpace(op.Evidence)) e.Add("Revisar plataforma/operador:"+c.OperatorKey); if(p.Year==2026 && (op is null || op.ForeignDepositAccount!=false)) e.Add("Cuenta extranjera2026 o dato desconocido: fuera cierre ordinario."); }
            }
            // Evidence-only duplicates are checked against all session collections, and each must
            // point at a primary cash event present in rows so it adds no second sale.
            foreach(var c in s.Collections.Where(c=>c.EvidenceOnly && c.Include!=false)) if(c.SourceReviewed!=true || string.IsNullOrWhiteSpace(c.Evidence) || !rows.Any(r=>r.CashEventKey==c.PrimaryCashEventKey)) e.Add("Evidencia duplicada sin vinculación económica revisada:"+c.CashEventKey);
            // A repeated cash event key among the included rows would be summed twice by Values,
            // so it is flagged.
            if(rows.GroupBy(c=>c.CashEventKey).Any(g=>g.Count()>1)) e.Add("Clave evento económico repetida; no sumar.");
        }
        // ytd selects certificates from the start of the year to the current period, rather than
        // only this month. The isr flag picks which actual withholding must be present.
        void Certificates(List<string> e,bool ytd,bool isr=true)
        {
            foreach(var cert in s.Certificates.Where(c=>c.FiscalPeriod.StartsWith(p.Year+"-") && (ytd ? !(string.CompareOrdinal(c.FiscalPeriod,p.Period)>0) : c.FiscalPeriod==p.Period)))
            {
                if((isr ? cert.ActualIsr : cert.ActualVat) is null) e.Add("Retención real faltante, no equivale a cero:"+cert.Key);
                if(cert.Reconciled!=true || string.IsNullOrWhiteSpace(cert.Evidence)) e.Add("Retenciones reales/identidad crédito no conciliadas:"+cert.Key);
                if(cert.Currency!="MXN") e.Add("Constancia debe contenerMXN:"+cert.Key);
                if(s.RetentionDocuments.Any(d=>d.Uuid==cert.Key)) { var d=s.RetentionSources.Single(x=>x.Uuid==cert.Key); if(d.Include!=true || !d.Reviewed || d.Vigence!="Vigente revisado") e.Add("Fuente del crédito no aprobada:"+cert.Key); }
                // Skips the linking message only when the certificate lists at least one cash
                // event and every listed key is an included row. An empty key list, or any key
                // outside rows, adds the message.
                if(cert.CashEventKeys.Length>0 && !cert.CashEventKeys.Any(k=>!rows.Any(c=>c.CashEventKey==k))) continue; e.Add("Relacionar constancia a eventos canónicos, no otra venta:"+cert.Key);
            }
            if(s.Certificates.GroupBy(c=>c.Key).Any(g=>g.Count()>1)) e.Add("Crédito constancia duplicado.");
            // Certificates whose retention source was explicitly excluded are ignored. Among the
            // rest, a cash event claimed by two different certificate keys is flagged so that its
            // credit is not counted twice.
            if(s.Certificates.Where(c=>!s.RetentionSources.Any(d=>d.Uuid==c.Key && d.Include==false)).SelectMany(c=>c.CashEventKeys.Select(k=>new{Key=k,Certificate=c.Key})).GroupBy(x=>x.Key).Any(g=>g.Select(x=>x.Certificate).Distinct().Count()>1)) e.Add("Más de una constancia reclama el mismo evento económico: resolver crédito sin doble conteo.");
        }
        // Checks eligibility and notice evidence for the definitive option of one tax. isr selects
        // the ISR or IVA flags, dates and evidence.
        void DefNotice(List<string> e,bool isr)
        {
            if((isr?profile.EligibilityIsrReviewed:profile.EligibilityVatReviewed)!=true) e.Add("Elegibilidad definitiva no revisada:"+(isr?"ISR":"IVA"));
            if(profile.NoHistoricalOptionLoss!=true) e.Add("Pérdida histórica opción/continuidad requiere revisión.");
            // The previous-year platform income takes precedence, and the start-of-activity
            // estimate is used only when it is null.
            var income=profile.PreviousPlatformIncome ?? profile.StartIncomeEstimate;
            if(income is null) e.Add("Ingreso previo o estimación inicio faltante.");
            // Both comparisons are false for a null income, so a missing reference produces only
            // the earlier message.
            if(income>300000) e.Add("Referencia supera300000; no iniciar opción inválida."); if(income<0) e.Add("Referencia negativa.");
            var validAtStart=(isr ? profile.ValidDefinitiveIsrAtYearStart : profile.ValidDefinitiveVatAtYearStart)==true && profile.CurrentYearRequirementLossReviewed==true && !string.IsNullOrWhiteSpace(profile.RequirementLossEvidence);
            // Unless both 612 and 606 activities are explicitly false, the option needs the
            // valid-at-start record. Without it this is blocking; with it there is only a warning.
            if(!(profile.HasGeneral612Activities==false && profile.HasRental606Activities==false))
            {
                if(!validAtStart) e.Add("Otros ingresos distintos salarios/intereses: revisar derecho/elección y transición.");
                else warnings.Add("Opción definitiva válida al inicio y pérdida de requisito del año sustentada: revisar salida siguiente ejercicio, sin reclasificación retroactiva.");
            }
            if(profile.FirstCollectionDate is null) e.Add("Fecha primer cobro requerida, no inferir de timbrado.");
            // The notice date must fall between the first collection and 30 days after it,
            // inclusive. A notice 30 days later passes, and 31 days later fails. The option start
            // period must parse and must not be after the current period.
            var notice=isr?profile.IsrNoticeDate:profile.VatNoticeDate; var evidence=isr?profile.IsrOptionEvidence:profile.VatOptionEvidence; var from=isr?profile.IsrOptionFromPeriod:profile.VatOptionFromPeriod; if(notice is null || (profile.FirstCollectionDate is {} first && (notice<first || notice>first.AddDays(30)))) e.Add("Aviso/30días desde primer ingreso requiere evidencia."); if(string.IsNullOrWhiteSpace(evidence) || !DateTime.TryParseExact(from,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out var optionStart) || optionStart.Year*12+optionStart.Month>p.Year*12+p.Month) e.Add("Aviso/vigencia opción pendientes."); if((isr?profile.IsrOptionContinuityReviewed:profile.VatOptionContinuityReviewed)!=true) e.Add("Continuidad elección5años/requisitos no revisados.");
            // Only for ISR: an income at or under 300000 that goes over it once salary and
            // interest are added needs an explicit conflict review. For example, 250000 plus 60000
            // gives 310000.
            if(isr && income is <=300000m && profile.PreviousSalaryInterestIncome is { } salaryInterest && (income.Value + salaryInterest)>300000m && profile.CombinedLimitConflictReviewed!=true) e.Add("Discrepancia orientaciónISR sobre salarios/intereses vs113B: revisar elegibilidad/aviso, sin denegación automática ni herencia aIVA.");
            if(isr && profile.HasSalaryInterestIncome==true && (profile.PreviousSalaryInterestIncome is null)) e.Add("Salarios/intereses de referencia desconocidos, separados del ingreso625.");
        }
        // Returns false only for an obligation explicitly marked not applicable with a reason. It
        // then adds a finished output with reviewed payable 0 and no pending messages. An
        // undecided or unsupported obligation is still calculated, with a pending message.
        bool IsIncluded(string code,List<string> errors)
        {
            var o=s.Obligations.Single(x=>x.Code==code);
            if(o.Applies==false && !string.IsNullOrWhiteSpace(o.Reason))
            {
                output.Add(new(code,o.Name,"No aplica revisado",null,null,0m,null,null,Array.Empty<string>(),Array.Empty<string>()));
                return false;
            }
            if(o.Applies is not true || string.IsNullOrWhiteSpace(o.Reason)) errors.Add("Aplicabilidad/soporte de "+o.Name+" pendientes.");
            return true;
        }
        // ReviewedPayable carries the payable only when no message is pending; otherwise it is
        // null. Messages and ids are de-duplicated, and blank ids are dropped.
        void Emit(string code,string route,List<string> errors,decimal? causedN,decimal? payN,decimal? satN,decimal? favN,IEnumerable<string> ids)
        {
            output.Add(new(code,s.Obligations.Single(o=>o.Code==code).Name,route,causedN,payN,errors.Count==0?payN:null,satN,favN,errors.Distinct().ToArray(),ids.Where(i=>i.Length>0).Distinct().ToArray()));
        }
        decimal? Considered(string code)=>Field(s,code).Considered;
    }

    /// <summary>
    /// Throws if the code was never registered or was registered twice, so Initialize must run
    /// exactly once per session.
    /// </summary>
    public static ControlCfdiFiscal.Core.PfGeneral.Pf612Capture Field(PlatformWorkingSession s,string code)=>s.Captures.Single(c=>c.Code==code);

    /// <summary>
    /// Registers every capture and obligation code that Calculate and Rebase look up, then runs
    /// Rebase to fill the first XmlValues.
    /// </summary>
    public static void Initialize(PlatformWorkingSession s)
    {
        // Obligation defaults to ISR, which the calls below mostly pass explicitly anyway.
        void C(string code,string concept,string obligation="ISR"){s.Captures.Add(new ControlCfdiFiscal.Core.PfGeneral.Pf612Capture{Code=code,Concept=concept,Obligation=obligation});}
        C("ISR_RET_MONTH","ISR sufrido real elegible del mes; raíz/complemento/CFDI no se suman dos veces","ISR");
        C("PLATFORM_ISR_RET_YTD","ISR sufrido625 acumulado para composición106","ISR");
        C("GENERAL_ISR_RET_YTD","ISR sufrido612 acumulado para composición106; nunca salarial","ISR");
        C("PLATFORM_INCOME_YTD","Ingresos625 no definitivos acumulados conciliados","ISR");
        C("GENERAL_INCOME_YTD","Ingresos612 acumulados; apertura revisada si falta historiaXML","ISR");
        C("PLATFORM_DEDUCT_YTD","Deducciones fiscales625 acumuladas autorizadas SOLO ruta mixta106, sin duplicar comisión","ISR");
        C("GENERAL_DEDUCT_YTD","Deducciones fiscales612 acumuladas: gasto/nómina/inversión revisados","ISR");
        C("PTU_PAID_YTD","PTU realmente pagada acumulada, sin doble contar en deducciones","ISR");
        C("LOSS_UPDATED","Saldo inicial pérdidas previas actualizado, origen/aplicaciones/plazo/soporte","ISR");
        C("PREVIOUS_ACTUAL","Provisionales anteriores realmente pagados/acreditados para único106","ISR");
        C("SAME_MONTH_ISR_PAID","Pago propio previo misma obligación/mes, solo complementaria sustentada; ordinario confirmar0","ISR");
        // The seven IVA captures, all under the IVA obligation, are the same set that the ordinary
        // IVA route requires together.
        foreach(var (code,concept) in new[]{("VAT_OUT","IVA trasladado efectivamente cobrado DEL MES"),("VAT_CREDIT","IVA acreditable pagado/uso empresarial revisado, incluido IVA comisión solo una vez"),("VAT_SUFFERED","IVA sufrido real del mes, no retención a terceros"),("VAT_PRIOR_AVAILABLE","SaldoIVA anterior disponible, origen/aplicaciones/devoluciones en soporte"),("VAT_ADJUST_OUT","AjusteIVA cargo justificado"),("VAT_ADJUST_CREDIT","AjusteIVA acreditable justificado"),("VAT_CREDIT_PRIOR_RETAINED","IVA previamente retenido/enterado acreditable por timing legal")})C(code,concept,"IVA");
        C("IVA_RETAIN_OTHERS","IVA retenido a terceros, entero separado","IVA_RET");
        C("ISR_RETAIN_OTHERS","ISR retenido a terceros, no crédito propio","ISR_RET");
        C("PAYROLL_SAL","ISR salarios emitidos FechaPago","SAL");C("PAYROLL_ASIM","ISR asimilados emitidos FechaPago","ASIM");
        // The six obligation codes match the codes that Calculate passes to IsIncluded and Emit,
        // each added once so Single lookups succeed.
        foreach(var (code,name) in new[]{("ISR","ISR propio PF plataformas / composición106"),("IVA","IVA propio mensual / composición"),("IVA_RET","IVA retenido a terceros"),("ISR_RET","ISR retenido a terceros"),("SAL","ISR salarios emitidos"),("ASIM","ISR asimilados emitidos")})s.Obligations.Add(new ControlCfdiFiscal.Core.PfGeneral.Pf612ObligationChoice{Code=code,Name=name});
        Rebase(s);
    }

    /// <summary>
    /// Every net amount in this class comes through PlatformRules.Considered, so overrides and
    /// adjustments are applied consistently in all sums.
    /// </summary>
    public static decimal? Net(PlatformCollection c)=>PlatformRules.Considered(c);

    /// <summary>
    /// Reads the taxpayer's own regime from the CFDI 4.0 XML. It uses the issuer's RegimenFiscal
    /// when the document was issued by the taxpayer, and the receiver's RegimenFiscalReceptor
    /// otherwise. A missing element or attribute returns an empty string.
    /// </summary>
    static string OwnRegime(ImportedDocument e,TaxpayerProfile p) => (string?)ControlCfdiFiscal.Core.PfGeneral.Pf612CashPaper.Xml(e).Element(XNamespace.Get("http://www.sat.gob.mx/cfd/4")+(e.Document.Direction(p)=="Emitido"?"Emisor":"Receptor"))?.Attribute(e.Document.Direction(p)=="Emitido"?"RegimenFiscal":"RegimenFiscalReceptor") ?? "";

    /// <summary>
    /// Keeps session data in step with its sources and is safe to repeat. It adds missing records
    /// without replacing existing ones, overwrites source-derived amounts, and recomputes capture
    /// XmlValues. The cash paper it builds is returned for Calculate's CFDI/REP checks.
    /// </summary>
    public static ControlCfdiFiscal.Core.PfGeneral.Pf612Paper Rebase(PlatformWorkingSession s)
    {
        string[] Ids(IEnumerable<PlatformCollection> list)=>list.Select(c=>c.SourceUuid.Length>0?c.SourceUuid:c.CashEventKey).ToArray();
        // The taxpayer context is validated before any session data changes.
        const int UnitExchangeRate=1; var p=s.Profile.Taxpayer; new Platform625Context(p).Validate();
        var paper=ControlCfdiFiscal.Core.PfGeneral.Pf612CashPaper.Build(s.CashLedger,PlatformWorkflow.Regimes);
        // Retention documents add a source decision, an operator keyed by issuer RFC, and a
        // certificate only when one with that key is missing, so reviewed flags on existing
        // records survive a rebase.
        foreach(var doc in s.RetentionDocuments)
        {
            if(!s.RetentionSources.Any(d=>d.Uuid==doc.Uuid)) s.RetentionSources.Add(new ControlCfdiFiscal.Core.PfGeneral.Pf612SourceDecision{Uuid=doc.Uuid});
            if(!s.Operators.Any(o=>o.Key==doc.IssuerRfc)) s.Operators.Add(new PlatformOperator{Key=doc.IssuerRfc,Rfc=doc.IssuerRfc,Name=doc.IssuerRfc});
            if(!s.Certificates.Any(c=>c.Key==doc.Uuid)) s.Certificates.Add(new PlatformRetentionCertificate{Key=doc.Uuid,OperatorKey=doc.IssuerRfc,FiscalPeriod=doc.Period,UuidOrFolio=doc.Uuid,SourceSha256=doc.Sha256,Currency="MXN",DocumentedGrossIncome=doc.GrossComplement,ActualIsr=doc.WithheldIsr,ActualVat=doc.WithheldVat});
            foreach(var d in doc.Details)
            {
                // Each retention detail gets the stable key "RET:", then the document UUID, ":"
                // and the detail index. A rebase finds the same row again instead of adding a new
                // one.
                string key="RET:"+doc.Uuid+":"+d.Index; var row=s.Collections.SingleOrDefault(c=>c.CashEventKey==key);
                // Channel and the additional flag are fixed from the detail's payment code when
                // the row is first created; later rebases leave them as they were.
                if(row is null) { row=new PlatformCollection{CashEventKey=key,OperatorKey=doc.IssuerRfc,Origin="Retenciones625",Regime="625",SourceUuid=doc.Uuid,SourceSha256=doc.Sha256,SourcePeriod=doc.Period,ConfirmedPeriod=doc.Period,RetentionCertificateReference=doc.Uuid,ServiceType=d.ServiceType,ServicePaymentCode=d.PaymentCode,Activity=PlatformRules.Activity(d.ServiceType),Channel=d.PaymentCode=="01"?CollectionChannel.DirectCustomer:CollectionChannel.Unknown,Currency="MXN",ExchangeRate=UnitExchangeRate,IsAdditional=d.PaymentCode=="09"}; s.Collections.Add(row);}
                row.GrossConsiderationWithoutVat=d.Gross;row.OutputVat=d.OutputVat;row.VatBase16=d.VatBase16;row.VatBase0=d.VatBase0;row.VatExemptBasis=d.VatExempt;row.FeeWithoutVat=d.Fee;row.SourceStatus=string.Join("; ",doc.BlockingIssues);
                // Document-level withholding totals are assigned to the row only when the document
                // has a single non-direct detail, because with several details the split is
                // unknown.
                if(doc.Details.Count==1 && row.Channel!=CollectionChannel.DirectCustomer) { row.ActualSufferedIsr=doc.WithheldIsr;row.ActualSufferedVat=doc.WithheldVat; }
                // Direct-customer detail rows are set to zero withholding on every rebase,
                // overriding any earlier value.
                if(row.Channel==CollectionChannel.DirectCustomer) { row.ActualSufferedIsr=0;row.ActualSufferedVat=0; }
            }
        }
        foreach(var row in paper.Cash)
        {
            var doc=s.CashLedger.Dossier.Documents.Single(e=>e.Document.Uuid==row.SourceUuid); var emisorRegime=OwnRegime(doc,p);
            // Only documents issued by the taxpayer under regime 625 or 612 become collections.
            // Everything else is skipped, and received documents become expenses.
            bool ownEmitted=row.Direction=="Emitido" && (emisorRegime=="625" || emisorRegime=="612");
            if(!ownEmitted)
            {
                // An expense is added only once per cash key. Its creditable IVA is the sum of tax
                // code 002 traslados, and stays null when the row's IVA data is incomplete, which
                // later keeps VAT_CREDIT null.
                if(row.Direction=="Recibido" && !s.Expenses.Any(e=>e.Key==row.Key)) s.Expenses.Add(new PlatformExpense{Key=row.Key,InvoiceUuid=row.InvoiceUuid,SourceSha256=doc.Sha256,Period=row.Period,PaymentDate=row.Date,PaidWithoutVat=row.NetBasisMxn,ReviewedCreditableVat=row.VatDataComplete?row.Taxes.Where(t=>t.Kind=="Traslado" && t.Tax=="002").Sum(t=>t.AmountMxn):null});
                continue;
            }
            var existing=s.Collections.SingleOrDefault(c=>c.CashEventKey==row.Key);
            // A new collection takes its regime from the issuer regime read from the XML. The REP
            // UUID is filled only for rows whose source starts with "REP".
            if(existing is null) {existing=new PlatformCollection{CashEventKey=row.Key,Origin="CFDI/REP",Regime=emisorRegime,SourceUuid=row.SourceUuid,SourceSha256=doc.Sha256,InvoiceUuid=row.InvoiceUuid,RepUuid=row.Source.StartsWith("REP")?row.SourceUuid:"",RepPaymentKey=row.Key,Installment=row.Installment,SourcePeriod=row.Period,ConfirmedPeriod=row.Period,CollectionDate=row.Date,Currency="MXN",ExchangeRate=row.ExchangeRate};s.Collections.Add(existing);} 
            existing.GrossConsiderationWithoutVat=row.NetBasisMxn;
            // Output IVA stays null when the row's tax data is incomplete, so VAT_OUT also becomes
            // null instead of being under-stated.
            existing.OutputVat=row.VatDataComplete ? row.Taxes.Where(t=>t.Kind=="Traslado" && t.Tax=="002").Sum(t=>t.AmountMxn) : null;
            existing.ActualSufferedIsr=row.Taxes.Where(t=>t.Kind.StartsWith("Reten") && t.Tax=="001").Sum(t=>t.AmountMxn);
            existing.ActualSufferedVat=row.Taxes.Where(t=>t.Kind.StartsWith("Reten") && t.Tax=="002").Sum(t=>t.AmountMxn);
            // The 16% and 0% bases select by rate, and the exempt base selects by factor, all from
            // tax code 002 traslados.
            existing.VatBase16=row.Taxes.Where(t=>t.Kind=="Traslado" && t.Tax=="002" && t.Rate==.16m).Sum(t=>t.BaseMxn);
            existing.VatBase0=row.Taxes.Where(t=>t.Kind=="Traslado" && t.Tax=="002" && t.Rate==0m).Sum(t=>t.BaseMxn);
            existing.VatExemptBasis=row.Taxes.Where(t=>t.Kind=="Traslado" && t.Tax=="002" && t.Factor=="Exento").Sum(t=>t.BaseMxn);
            // The status is empty only when the link is valid and IVA data is complete; otherwise
            // it carries the row status, prefixed when only IVA is pending.
            existing.SourceStatus=!row.LinkValid?row.Status:!row.VatDataComplete?"IVA pendiente: "+row.Status:"";
        }
        var rows=s.Collections.Where(c=>c.Include!=false && !c.EvidenceOnly && c.ConfirmedPeriod.StartsWith(p.Year + "-") && string.CompareOrdinal(c.ConfirmedPeriod,p.Period)<=0).ToArray();
        var monthRows=rows.Where(c=>c.ConfirmedPeriod==p.Period).ToArray();
        // Values returns null when a regime has no rows or any net is missing, so an empty year is
        // null rather than 0.
        Set("PLATFORM_INCOME_YTD",Values(rows.Where(c=>c.Regime=="625"),Net),Ids(rows.Where(c=>c.Regime=="625")),"Unión económica625 acumulada, evidencia-only no agrega otra venta");
        Set("GENERAL_INCOME_YTD",Values(rows.Where(c=>c.Regime=="612"),Net),Ids(rows.Where(c=>c.Regime=="612")),"Ingresos612 acumulados separados para único106");
        // The certificate ids cover the year so far and are attached as support to the monthly,
        // year-to-date and IVA retention captures alike.
        var certificateIds=s.Certificates.Where(c=>c.FiscalPeriod.StartsWith(p.Year+"-") && !(string.CompareOrdinal(c.FiscalPeriod,p.Period)>0)).Select(c=>c.Key).ToArray();
        Set("ISR_RET_MONTH",RetentionSum(true,false),certificateIds,"Retenciones625 reales del mes; constancia una vez, CFDI ligado no duplica");
        Set("PLATFORM_ISR_RET_YTD",RetentionSum(true,true),certificateIds,"Retenciones625 reales acumuladas para ruta106 única");
        Set("GENERAL_ISR_RET_YTD",Values(rows.Where(c=>c.Regime=="612"),c=>c.ActualSufferedIsr),Ids(rows.Where(c=>c.Regime=="612")),"ISR612 sufrido, excluye nómina");
        // generalVat is 0 when there are no regime 612 rows this month, so the sum depends only on
        // the certificates. With such rows, a null from Values makes VAT_SUFFERED null.
        var vatSuffered=RetentionSum(false,false); var generalVat=monthRows.Any(c=>c.Regime=="612")?Values(monthRows.Where(c=>c.Regime=="612"),c=>c.ActualSufferedVat):0m;
        Set("VAT_SUFFERED",vatSuffered+generalVat,certificateIds.Concat(Ids(monthRows.Where(c=>c.Regime=="612"))),"IVA retenido real del mes; no sumar de nuevo raíz/CFDI ligado");
        Set("VAT_OUT",Values(monthRows,c=>c.OutputVat),Ids(monthRows),"IVA fuente mensual por clasificación propia; no16% automático por tipoISR");
        var expList=s.Expenses.Where(e=>e.Period==p.Period).ToArray();
        // Creditable IVA is summed only when the period has expenses and each has a reviewed
        // creditable amount; otherwise the capture is null.
        Set("VAT_CREDIT",expList.Length>0 && !expList.Any(e=>e.ReviewedCreditableVat is null) ? expList.Sum(e=>e.ReviewedCreditableVat) : null,expList.Select(e=>e.InvoiceUuid),"IVA potencial pagado: confirmar requisitos/pago/uso/timing y comisión no duplicada");
        // Payroll documents are sorted into SAL or ASIM by the TipoRegimen attribute of the
        // payroll receiver. The total is null when no document matches or any document lacks
        // withheld ISR.
        foreach(var code in new[]{"SAL","ASIM"}) { XNamespace n="http://www.sat.gob.mx/nomina12"; var nomRows=paper.Current.Payroll.Where(x=>{var doc=s.CashLedger.Dossier.Documents.Single(e=>e.Document.Uuid==x.Uuid); var regime=(string?)ControlCfdiFiscal.Core.PfGeneral.Pf612CashPaper.Xml(doc).Descendants(n+"Nomina").Elements(n+"Receptor").FirstOrDefault()?.Attribute("TipoRegimen"); return code=="SAL"?regime=="02":regime is "05" or "06" or "07" or "08" or "09" or "10" or "11";}).ToArray(); Set("PAYROLL_"+code,nomRows.Length>0 && !nomRows.Any(x=>x.WithheldIsr is null)?nomRows.Sum(x=>x.WithheldIsr):null,nomRows.Select(x=>x.Uuid),"Nómina emitida porFechaPago, obligación separada");}
        return paper;
        // Writes the XmlValue, source ids and label for a capture. Any change in value or ids
        // clears Reviewed, so a changed source always needs review again.
        void Set(string code,decimal? value,IEnumerable<string> ids,string label)
        {
            var f=Field(s,code); var values=ids.Where(i=>i.Length>0).Distinct().ToArray();
            // SequenceEqual depends on order, so the same ids in a different order also clear the
            // review.
            if(f.XmlValue!=value || !f.SourceUuids.SequenceEqual(values)) f.Reviewed=false;
            f.XmlValue=value; f.SourceUuids=values; f.Source=label;
        }
        // Adds the actual withholdings on certificates to regime 625 rows that have no certificate
        // reference, so no amount is counted once on the certificate and again on the row.
        // Certificates whose source was explicitly excluded are left out. For example,
        // certificates of 100 and 50 plus one uncovered row of 20 give 170.
        decimal? RetentionSum(bool isr,bool ytd)
        {
            var data=s.Certificates.Where(c=>!s.RetentionSources.Any(d=>d.Uuid==c.Key && d.Include==false)).Where(c=>c.FiscalPeriod.StartsWith(p.Year + "-") && (ytd ? string.CompareOrdinal(c.FiscalPeriod, p.Period) <= 0 : c.FiscalPeriod == p.Period)).ToArray();
            var uncovered=rows.Where(c=>c.Regime=="625" && (ytd||c.ConfirmedPeriod==p.Period) && c.RetentionCertificateReference.Length==0).ToArray();
            // Returns null instead of 0 when no certificate or row applies, so absence is never
            // read as a reviewed zero.
            if(data.Length==0 && uncovered.Length==0) return null;
            if(data.Any(c=>(isr?c.ActualIsr:c.ActualVat) is null) || uncovered.Any(c=>(isr?c.ActualSufferedIsr:c.ActualSufferedVat) is null)) return null;
            return data.Sum(c=>isr?c.ActualIsr:c.ActualVat)+uncovered.Sum(c=>isr?c.ActualSufferedIsr:c.ActualSufferedVat);
        }
    }

    /// <summary>
    /// Clears every review flag in the session and in the underlying cash ledger. Values stay in
    /// place, but Calculate will report them all as pending until they are reviewed again.
    /// </summary>
    public static void Invalidate(PlatformWorkingSession s) {s.Profile.Reviewed=false;s.CoverageMonthReviewed=false;s.Profile.EconomicCoverageReviewed=null;s.Profile.HistoryYtdReviewed=null;s.Profile.DeductionsYtdReviewed=null;s.Profile.VatCreditabilityReviewed=null;s.Profile.EligibilityIsrReviewed=null;s.Profile.EligibilityVatReviewed=null;foreach(var c in s.Captures)c.Reviewed=false;foreach(var c in s.Collections){c.GrossToNetReviewed=null;c.SourceReviewed=null;c.RetentionsReviewed=null;c.CashReviewed=null;}foreach(var c in s.RetentionSources)c.Reviewed=false;foreach(var c in s.Certificates)c.Reconciled=null;foreach(var e in s.Expenses)e.FiscalTreatmentReviewed=null;ControlCfdiFiscal.Core.PfGeneral.Pf612Determination.Invalidate(s.CashLedger);}

    /// <summary>
    /// Returns null both for an empty list and when any element's value is null, so sums never
    /// treat a missing amount as 0.
    /// </summary>
    internal static decimal? Values(IEnumerable<PlatformCollection> list,Func<PlatformCollection,decimal?> value) { var a=list.ToArray(); return a.Length>0 && !a.Any(c=>value(c) is null)?a.Sum(value):null;}
}
