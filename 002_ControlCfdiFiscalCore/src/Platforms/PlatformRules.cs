/*
 * Maps activity codes to PlatformActivity values and picks a rate by year and activity. It also
 * derives payment and deposit amounts from a PlatformCollection.
 */
namespace ControlCfdiFiscal.Core.Platforms;
public static class PlatformRules
{
 public const string Lisr="https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf", Liva="https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf", Lif2026="https://www.diputados.gob.mx/LeyesBiblio/pdf/LIF_2026.pdf", Rmf2026="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf", Rmf2025="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf";
 /// <summary>
 /// Any year other than 2025 or 2026 gets the fixed out-of-scope text instead of a version tag.
 /// </summary>
 public static string Version(int year) => year is 2025 or 2026?$"PF625-{year}-ordinario-v1 / LISR113A-B / LIF{year} / RMF12.3 / Ret2.0-pt1.0-referenciaCD-E(no certificación)":"Ejercicio fuera alcance";
 /// <summary>
 /// Any other code, null included, falls to Unknown.
 /// </summary>
 public static PlatformActivity Activity(string code)=>code switch{"01" or "02" or "03"=>PlatformActivity.TransportDelivery,"04"=>PlatformActivity.Lodging,"05" or "06"=>PlatformActivity.GoodsServices,_=>PlatformActivity.Unknown};
 /// <summary>
 /// Only goods and services depend on the year; Unknown, or goods outside 2025–2026, throws.
 /// </summary>
 public static decimal Rate(int year, PlatformActivity activity)=>activity switch{PlatformActivity.TransportDelivery=>0.021m,PlatformActivity.Lodging=>0.04m,PlatformActivity.GoodsServices when year==2025=>0.01m,PlatformActivity.GoodsServices when year==2026=>0.025m,_=>throw new ArgumentException("Actividad/año desconocidos; no tasa inventada.")};
 /// <summary>
 /// One transport row of 1000 in 2025 gives 21; a single Unknown row makes the whole sum throw.
 /// </summary>
 public static decimal RateTax(int year, IEnumerable<(PlatformActivity,decimal)> rows)=>rows.Sum(r=>r.Item2*Rate(year,r.Item1));
 /// <summary>
 /// A missing adjustment counts as zero, but null gross and override make the result null.
 /// </summary>
 public static decimal? Considered(PlatformCollection c)=>(c.GrossManualOverride??c.GrossConsiderationWithoutVat)+(c.GrossAdjustment??0m);
 /// <summary>
 /// Clamped at zero, so tax 21 against a retention of 30 pays 0.
 /// </summary>
 public static decimal OwnRatePayment(decimal tax, decimal actualRetention)=>Math.Max(0,tax-actualRetention);
 public static decimal DefinitiveDirectVat(decimal directBasis)=>directBasis*0.08m;
 /// <summary>
 /// Null whenever Considered is null, because decimal? arithmetic propagates null.
 /// </summary>
 public static decimal? TheoreticalDeposit(PlatformCollection c)=>((Considered(c)+c.OutputVat)-c.FeeWithoutVat-c.FeeVat)-c.ActualSufferedIsr-c.ActualSufferedVat-c.RefundWithoutVat-c.RefundVat;
}
