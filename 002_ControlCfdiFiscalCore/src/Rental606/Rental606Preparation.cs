/*
 * Builds a reviewable report snapshot for an individual's property-rental tax preparation. The
 * classes here hold the user's reviewed profile, the properties, the cash-receipt and expense
 * decisions, and the property-tax payments with their allocations, all inside one serializable
 * preparation record. Rental606Report.Create takes a finished session and asks
 * Rental606Determination for the calculation and for rebased cash facts. It then renders both,
 * next to the raw inputs, as an ordered list of titled tables. The snapshot also carries a status
 * label, a fingerprint and the inputs, so the same session can be shown again and compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Rental606;

/// <summary>
/// Reviewed answers and elections for the taxpayer. Most flags are nullable, so an unanswered
/// question (null) stays distinct from an explicit false; the report serializes every property as
/// it stands.
/// </summary>
public sealed class Rental606Profile {
 public TaxpayerProfile Taxpayer{get;set;}
 public Rental606PeriodMode IsrPeriodMode{get;set;} public Rental606DeductionOption DeductionOption{get;set;} public bool? ExerciseOptionConsistencyReviewed{get;set;}
 public bool? QuarterlyEligibilityReviewed{get;set;} public decimal? MonthlyIncomeEligibilityReference{get;set;} public bool? ResidentPfReviewed{get;set;} public bool? NoSpecialCasesReviewed{get;set;}
 /// <summary>
 /// Reviewed is a plain bool, unlike the nullable review flags around it, so it defaults to false
 /// rather than unanswered.
 /// </summary>
 public bool? HasGeneral612Income{get;set;} public bool? HasPlatform625Income{get;set;} public bool? HasSalaryInterestIncome{get;set;} public bool? CoverageIsrPeriodReviewed{get;set;} public bool? CoverageVatMonthReviewed{get;set;} public bool? VatCreditabilityReviewed{get;set;} public bool? PredialAllocationReviewed{get;set;} public bool Reviewed{get;set;}
 public string RegimeFromPeriod{get;set;}=""; public string RegimeToPeriod{get;set;}=""; public bool? RegisteredFrequencyReviewed{get;set;} public bool? FirstFilingElectionReviewed{get;set;} public bool? FirstProvisionalAlreadyFiled{get;set;} public Rental606DeductionOption FirstFiledDeductionOption{get;set;} public DateTime? FirstProvisionalFiledDate{get;set;} public bool? ResidentialSalaryInterestQuarterException{get;set;} public bool? QuarterBoundarySpecificReviewed{get;set;} public bool? FullQuarterIsrReviewed{get;set;} public bool? NoIncomePeriodReviewed{get;set;} public bool? TaxpayerVatCompositionReviewed{get;set;} public bool? PlatformDefinitiveVatResolved{get;set;} public bool? LastProvisionalSpecialRequested{get;set;}
 public string ExerciseOptionEvidence{get;set;}=""; public string QuarterlyEligibilityEvidence{get;set;}=""; public string Responsible{get;set;}=""; public string Evidence{get;set;}=""; public string FirstFilingEvidence{get;set;}=""; public string CompositionEvidence{get;set;}="";
}
/// <summary>
/// One rented property. Key is what cash decisions, expenses and property-tax payments reference
/// through their PropertyKey fields.
/// </summary>
public sealed class Rental606Property {
 public string Key{get;set;}="";
 public string Description{get;set;}="";
 public string CadastralAccount{get;set;}=""; public Rental606PropertyUse Use{get;set;}
 public DateTime? RentalFrom{get;set;} public DateTime? RentalTo{get;set;} public decimal? ReviewedIncomeShare{get;set;} public decimal? ReviewedTaxableVatShare{get;set;} public bool? OwnershipReviewed{get;set;} public bool? OwnOrFreeUse{get;set;} public bool? Sublease{get;set;} public bool? CoOwnership{get;set;} public bool? TaxTreatmentReviewed{get;set;}
 public string Evidence{get;set;}=""; public string TenantRfc{get;set;}=""; public string MunicipalityState{get;set;}=""; public string ContractReference{get;set;}=""; public decimal? ConstructionArea{get;set;} public decimal? OwnFreeArea{get;set;}
}
/// <summary>
/// The user's ruling on one cash event. Regime and Nature start as "606" and "Pendiente" until the
/// user changes them.
/// </summary>
public sealed class Rental606CashDecision {
 public string CashEventKey{get;set;}=""; public string InvoiceUuid{get;set;}=""; public string RepUuid{get;set;}=""; public string PropertyKey{get;set;}=""; public string Regime{get;set;}="606"; public string Nature{get;set;}="Pendiente"; public string SourceSha256{get;set;}="";
 /// <summary>
 /// Each Manual field has a twin on the next line (for example NetIncomeManual and
 /// ManualIncomeWithoutVat). The report shows the first of each pair when it is set and falls back
 /// to the second.
 /// </summary>
 public bool? Include{get;set;} public bool EvidenceOnly{get;set;} public string PrimaryCashEventKey{get;set;}=""; public DateTime? ConfirmedPaymentDate{get;set;} public string ConfirmedPaymentPeriod{get;set;}=""; public decimal? NetIncomeManual{get;set;} public decimal? IncomeAdjustment{get;set;} public string AdjustmentReason{get;set;}=""; public bool? CashReviewed{get;set;} public bool? IsrReviewed{get;set;} public bool? VatUseReviewed{get;set;} public decimal? VatManual{get;set;} public decimal? WithheldIsrManual{get;set;} public decimal? WithheldVatManual{get;set;} public string Evidence{get;set;}="";
 public decimal? ManualIncomeWithoutVat{get;set;} public decimal? ManualOutputVat{get;set;} public decimal? ManualActualIsr{get;set;} public decimal? ManualActualVat{get;set;} public string SecurityContractReference{get;set;}=""; public string OriginalSecurityEventKey{get;set;}="";
}
/// <summary>
/// A reviewed expense tied to a property and period; the reviewed amounts are nullable and stay
/// empty until entered.
/// </summary>
public sealed class Rental606ExpenseDecision {
 public string Key{get;set;}=""; public string InvoiceUuid{get;set;}=""; public string PropertyKey{get;set;}=""; public string Period{get;set;}=""; public DateTime? PaidDate{get;set;} public string Category{get;set;}=""; public decimal? ReviewedActualDeduction{get;set;} public decimal? ReviewedVatCredit{get;set;} public bool? Investment{get;set;} public bool? PaidReviewed{get;set;} public bool? DeductibilityReviewed{get;set;} public bool? VatCreditabilityReviewed{get;set;} public string Evidence{get;set;}="";
}
/// <summary>
/// An actual property-tax payment with the span of periods it covers. The allocations to periods
/// live separately in Rental606PredialApplication and point back through PaymentKey.
/// </summary>
public sealed class Rental606PredialPayment {
 public string Key{get;set;}=""; public string PropertyKey{get;set;}=""; public string DocumentReference{get;set;}=""; public string SourceSha256{get;set;}=""; public DateTime? ActualPaymentDate{get;set;} public string CoveredFromPeriod{get;set;}=""; public string CoveredToPeriod{get;set;}=""; public decimal? ActualPaid{get;set;} public bool? PaidReviewed{get;set;} public bool? NotAlreadyDeductedReviewed{get;set;} public string Evidence{get;set;}="";
}
/// <summary>
/// Allocates part of one property-tax payment, found by PaymentKey, to a single ISR period.
/// </summary>
public sealed class Rental606PredialApplication {
 public string Key{get;set;}=""; public string PaymentKey{get;set;}=""; public string IsrPeriod{get;set;}=""; public decimal? AppliedAmount{get;set;} public bool? AllocationReviewed{get;set;} public bool? NoDuplicateReviewed{get;set;} public string Evidence{get;set;}="";
}
/// <summary>
/// Persisted preparation document. The list properties start empty, but Ledger has no initializer
/// and stays null until assigned.
/// </summary>
public class Rental606Preparation { public int FormatVersion{get;set;}=1; public string ModuleKey{get;set;}="PF-RENTAL-606"; public string RuleVersion{get;set;}="PENDING-VERIFIED-606-SPEC";
 public Rental606Profile Profile{get;set;}=new(); public List<Rental606Property> Properties{get;set;}=[]; public List<Rental606CashDecision> CashDecisions{get;set;}=[]; public List<Rental606ExpenseDecision> Expenses{get;set;}=[]; public List<Rental606PredialPayment> PredialPayments{get;set;}=[]; public List<Rental606PredialApplication> PredialApplications{get;set;}=[]; public Pf612WorkingSession Ledger{get;set;} public List<Pf612Capture> Captures{get;set;}=[]; public List<Pf612ObligationChoice> Obligations{get;set;}=[]; public List<string> History{get;set;}=[];
 /// <summary>
 /// ReadyForCalculation depends only on the runtime type: it is true when the object is actually a
 /// Rental606Session. Create accepts only sessions for that reason.
 /// </summary>
 public bool ReadyForCalculation=>this is Rental606Session; public bool ReadyForDeclaration=>false;
}
/// <summary>
/// Builds the snapshot from the session in a fixed table order, then wraps the result with the
/// identity, status, fingerprint and inputs.
/// </summary>
public static class Rental606Report { public static Rental606Snapshot Create(Rental606Session s){
 // Calculate supplies the periods, obligations, warnings and arithmetic. Rebase supplies the
 // normalized cash facts and the current payroll that feed the fact, VAT-detail and payroll
 // tables.
 var r=Rental606Determination.Calculate(s); var p=Rental606Determination.Rebase(s);
 var tables=new List<Pm601ReportTable>();
 var tp=s.Profile.Taxpayer;
 // Local helper that puts the header row first and adds the table to the captured list. The order
 // of the calls below is the order of tables in the snapshot.
 void T(string name,object[] heads,IEnumerable<object[]> rows)=>tables.Add(new(name,new[]{heads}.Concat(rows)));
 // Cover table: identity, the computed ISR and VAT periods, the election, scope text, references,
 // and the tariff source and hash for the taxpayer's year.
 T("Portada y alcance",new object[]{"Campo","Información"},new object[][]{new object[]{"Módulo","Arrendamiento PF606 ordinario2025/2026"},new object[]{"RFC",tp.Rfc},new object[]{"ISR periodo",r.IsrPeriod},new object[]{"IVA periodo",r.VatPeriod},new object[]{"Responsable",s.Profile.Responsible},new object[]{"Elección",s.Profile.DeductionOption.ToString()},new object[]{"Alcance","ISR del mes/trimestre sobre portafolio. Sin acumulado612 ni pagos anteriores. IVA propio por uso/periodo. Especiales pendientes, sin anual/ISN/ISH/SAT."},new object[]{"LISR","https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf"},new object[]{"LIVA","https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf"},new object[]{"RLISR","https://www.diputados.gob.mx/LeyesBiblio/regley/Reg_LISR_060516.pdf"},new object[]{"Tarifa art116",Rental606Rules.Source(tp.Year)},new object[]{"SHA256 tarifa",Rental606Rules.SourceHash(tp.Year)},new object[]{"Reglas","PF606-ART116-BVI-2025-2026-v1"}});
 // One row per calculated obligation. Pending items are joined with "; " and source ids with
 // single spaces, so each list fits in one cell.
 T("Resumen obligaciones",new object[]{"Código","Obligación","Periodo","Causado","Propuesta","Pago revisable","Retención no aplicada / favor","Pesos CFF20","Pendientes","Fuentes"},r.Obligations.Select(o=>new object[]{o.Code,o.Name,o.Period,o.Caused,o.Preliminary,o.Reviewed,o.Credit,o.PaymentPesos,string.Join("; ",o.Pending),string.Join(" ",o.SourceIds)}));
 // Reflection lists every public profile property. Each value is JSON-serialized, so null shows as
 // null and the nested Taxpayer object appears as one JSON text.
 T("Perfil y elección",new object[]{"Campo","Valor"},s.Profile.GetType().GetProperties().Select(k=>new object[]{k.Name,JsonSerializer.Serialize(k.GetValue(s.Profile))}));
 T("Inmuebles y uso",new object[]{"Clave","Descripción","Cuenta predial","Municipio/estado","Uso","Contrato","Inquilino","Inicio","Fin","Cuota ingreso","Metros construcción","Metros propios/gratis","Revisado","Evidencia"},s.Properties.Select(x=>new object[]{x.Key,x.Description,x.CadastralAccount,x.MunicipalityState,x.Use.ToString(),x.ContractReference,x.TenantRfc,x.RentalFrom,x.RentalTo,x.ReviewedIncomeShare,x.ConstructionArea,x.OwnFreeArea,x.TaxTreatmentReviewed,x.Evidence}));
 T("Capturas y ajustes",new object[]{"Código","Concepto","Propuesta fuentes/renglones","Manual","Ajuste","Considerado","Revisado","Soporte","Fuentes"},s.Captures.Select(f=>new object[]{f.Code,f.Concept,f.XmlValue,f.ManualValue,f.Adjustment,f.Considered,f.Reviewed,f.Reason,string.Join(" ",f.SourceUuids)}));
 // The manual-amount columns use ?? so the first field of each pair wins. For example,
 // NetIncomeManual 1000 with ManualIncomeWithoutVat 900 shows 1000; if NetIncomeManual is null, it
 // shows 900.
 T("Cobros y clasificación",new object[]{"Evento","Inmueble","Régimen","Naturaleza","Fecha confirmada","Periodo confirmado","Manual ingreso","Ajuste","IVA manual","ISR real manual","IVA retenido manual","Solo evidencia","Evento principal","UUID","REP","Revisión caja","Revisión ISR","Revisión IVA","Soporte"},s.CashDecisions.Select(c=>new object[]{c.CashEventKey,c.PropertyKey,c.Regime,c.Nature,c.ConfirmedPaymentDate,c.ConfirmedPaymentPeriod,c.NetIncomeManual ?? c.ManualIncomeWithoutVat,c.IncomeAdjustment,c.VatManual ?? c.ManualOutputVat,c.WithheldIsrManual ?? c.ManualActualIsr,c.WithheldVatManual ?? c.ManualActualVat,c.EvidenceOnly,c.PrimaryCashEventKey,c.InvoiceUuid,c.RepUuid,c.CashReviewed,c.IsrReviewed,c.VatUseReviewed,c.Evidence}));
 // Shows the rebased cash facts rather than the user's decisions, including currency, exchange
 // rate, installment and balances, with paid and proposed base amounts in MXN.
 T("Hechos de cobro",new object[]{"Evento","Fuente","UUID","Factura","Periodo","FechaPago","MonedaP","MonedaDR","Cambio","Equivalencia","Parcialidad","Saldo anterior","ImpPagado DR","Saldo insoluto","Pagado MXN","Base propuesta MXN","Estado"},p.Cash.Select(x=>new object[]{x.Key,x.Source,x.SourceUuid,x.InvoiceUuid,x.Period,x.Date,x.CurrencyP,x.CurrencyDr,x.ExchangeRate,x.Equivalence,x.Installment,x.Previous,x.PaidDr,x.Remaining,x.PaidMxn,x.NetBasisMxn,x.Status}));
 // Flattens the tax entries, one row per tax entry of each cash fact, each tagged with its event
 // key, source UUID and period.
 T("IVA detalle",new object[]{"Evento","UUID","Periodo","Tipo","Impuesto","Factor","Tasa","Base MXN","Importe MXN"},p.Cash.SelectMany(r=>r.Taxes.Select(t=>new object[]{r.Key,r.SourceUuid,r.Period,t.Kind,t.Tax,t.Factor,t.Rate,t.BaseMxn,t.AmountMxn})));
 T("Gastos y acreditamiento",new object[]{"Clave","Inmueble","UUID","Periodo","Pago","Categoría","Deducción real","IVA revisado","Inversión","Pago revisado","ISR revisado","IVA revisado","Soporte"},s.Expenses.Select(e=>new object[]{e.Key,e.PropertyKey,e.InvoiceUuid,e.Period,e.PaidDate,e.Category,e.ReviewedActualDeduction,e.ReviewedVatCredit,e.Investment,e.PaidReviewed,e.DeductibilityReviewed,e.VatCreditabilityReviewed,e.Evidence}));
 T("Predial pagado",new object[]{"Clave","Inmueble","Documento","Fecha pago","Monto pagado","Cobertura inicio","Cobertura fin","Pago revisado","Sin duplicación","Soporte"},s.PredialPayments.Select(e=>new object[]{e.Key,e.PropertyKey,e.DocumentReference,e.ActualPaymentDate,e.ActualPaid,e.CoveredFromPeriod,e.CoveredToPeriod,e.PaidReviewed,e.NotAlreadyDeductedReviewed,e.Evidence}));
 T("Aplicaciones predial",new object[]{"Clave","Pago","Periodo ISR","Aplicado","Revisado","Sin duplicación","Soporte"},s.PredialApplications.Select(e=>new object[]{e.Key,e.PaymentKey,e.IsrPeriod,e.AppliedAmount,e.AllocationReviewed,e.NoDuplicateReviewed,e.Evidence}));
 // The proposed remainder is derived rather than stored: valid amount minus amount already claimed
 // minus amount applied now. For example, 1000 − 300 − 200 gives 500.
 T("Deducciones no tomadas",new object[]{"Lote","Inmueble","UUID","Periodo origen","Periodo aplicación","Categoría","Importe válido","Ya tomado","Aplicar ahora","Remanente propuesto","Revisado","Soporte"},s.DeductionLots.Select(e=>new object[]{e.Key,e.PropertyKey,e.SourceUuid,e.SourcePeriod,e.AppliedPeriod,e.Category,e.ValidAmount,e.PreviouslyClaimed,e.ApplyNow,(e.ValidAmount-e.PreviouslyClaimed-e.ApplyNow),e.Reviewed,e.Evidence}));
 // Period is parsed after "-01" is appended, so it must be in year-month form: "2025-03" gives
 // year 2025 and month 3 for QuarterLimit. Other forms make DateTime.Parse throw. The Considered
 // column prefers the manual value over the XML value.
 T("Elegibilidad trimestral",new object[]{"Mes","XML","Manual","Considerado","Revisado","Límite inferior interpretativo","Límite superior interpretativo","Soporte"},s.MonthlyEligibility.Select(e=>{var d=System.DateTime.Parse(e.Period+"-01");var l=Rental606Rules.QuarterLimit(d.Year,d.Month);return new object[]{e.Period,e.XmlValue,e.ManualValue,e.ManualValue??e.XmlValue,e.Reviewed,l.Item1,l.Item2,e.Evidence};}));
 // The ledger's per-UUID source decisions, including the PUE payment date, month and full-payment
 // flag. This dereferences Ledger, which a session must have set.
 T("Revisión de fuentes",new object[]{"UUID","Incluir","Vigencia","Revisado","Motivo","Fecha PUE","Mes PUE","PUE completo"},s.Ledger.SourceDecisions.Select(d=>new object[]{d.Uuid,d.Include,d.Vigence,d.Reviewed,d.Reason,d.PuePaymentDate,d.PuePaymentPeriod,d.FullPuePayment}));
 // One row per dossier document with its stored SHA-256, so each row can be matched to the file it
 // came from.
 T("Documentos CFDI",new object[]{"UUID","Fecha","Emisor","Receptor","Tipo","Moneda","Subtotal","Total","SHA256"},s.Ledger.Dossier.Documents.Select(d=>new object[]{d.Document.Uuid,d.Document.IssuedAt,d.Document.IssuerRfc,d.Document.ReceiverRfc,d.Document.Type,d.Document.Currency,d.Document.Subtotal,d.Document.Total,d.Sha256}));
 // Issued payroll from the rebased current data, with the withheld ISR kept in its own column.
 T("Nómina emitida",new object[]{"UUID","RFC trabajador","Nombre","FechaPago","Gravado","Exento","ISR retenido separado"},p.Current.Payroll.Select(n=>new object[]{n.Uuid,n.WorkerRfc,n.WorkerName,n.Date,n.Taxable,n.Exempt,n.WithheldIsr}));
 // Added only when the calculation produced arithmetic. Band is read with ?., so missing band
 // values leave empty cells instead of throwing.
 if(r.Arithmetic is {} a)T("ISR único art116",new object[]{"Campo","Importe"},new object[][]{new object[]{"Ingreso portafolio",a.Income},new object[]{"Deducciones",a.Deductions},new object[]{"Base decimal",a.RawBasis},new object[]{"Base tarifa",a.Basis},new object[]{"Límite inferior",a.Band?.Lower},new object[]{"Cuota fija",a.Band?.Fixed},new object[]{"Tasa excedente",a.Band?.Percent},new object[]{"ISR decimal",a.TaxExact},new object[]{"ISR centavos",a.TaxCents},new object[]{"Retención real periodo",a.ActualWithheld},new object[]{"Pago propuesto",a.Payable},new object[]{"Retención no aplicada",a.UnappliedRetention}});
 // Merges each obligation's pending items, labeled with its code, with the calculation warnings,
 // labeled "Control".
 T("Pendientes",new object[]{"Obligación","Pendiente"},r.Obligations.SelectMany(o=>o.Pending.Select(e=>new object[]{o.Code,e})).Concat(r.Warnings.Select(w=>new object[]{"Control",w})));
 // Local history events, one per row, in stored order.
 T("Historial local",new object[]{"Evento"},s.History.Select(e=>new object[]{e}));
 // The status is "ESTIMACIÓN / pendientes" if any obligation still has Reviewed null; otherwise it
 // is the user-reviewed label. The timestamp is taken at call time, so two snapshots of the same
 // session differ in it, while Fingerprint stays tied to the inputs.
 return new(tp.Rfc,"Contribuyente "+tp.Rfc,$"{r.IsrPeriod} / IVA {r.VatPeriod}","Arrendamiento PF606","PF606-ART116-BVI-2025-2026-v1",DateTimeOffset.UtcNow,r.Obligations.Any(o=>o.Reviewed is null)?"ESTIMACIÓN / pendientes":"REVISADO POR USUARIO / sin aprobación SAT",Rental606Determination.Fingerprint(s),Rental606Determination.Inputs(s),r,tables.AsReadOnly());
}}
