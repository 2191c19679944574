using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Fuente mensual aceptada: archivo, huella SHA256, tamaño y papel de trabajo capturado.</summary>
public sealed record RentalPeriodSource(string Path,string Sha256,long Length,SavedRentalWorkingPaper Capture);

/// <summary>
/// Revisión de integridad por ejercicio de los papeles de trabajo de arrendamiento: meses faltantes,
/// meses con más de una fuente y métodos de deducción distintos. Ningún resultado aquí declara
/// ni verifica la elección del método.
/// </summary>
public sealed class RentalAnnualReviewSnapshot
{
 public TaxpayerProfile Profile{get;}
 public DateTimeOffset ObservedUtc{get;}
 public IReadOnlyList<RentalPeriodSource> Sources{get;}
 public IReadOnlyList<int> MissingMonths{get;}
 public IReadOnlyList<int> AmbiguousMonths{get;}
 public bool MethodsDiffer{get;}
 public bool ReadyForDeclaration=>false;
 public bool ElectionVerified=>false;
 internal RentalAnnualReviewSnapshot(TaxpayerProfile profile,IEnumerable<RentalPeriodSource> sources)
 {
  Profile=profile;ObservedUtc=DateTimeOffset.UtcNow;
  // Ordering by month then path, case-insensitively, keeps the list stable whatever the
  // enumeration order.
  Sources=Array.AsReadOnly(sources.OrderBy(x=>x.Capture.Month).ThenBy(x=>x.Path,StringComparer.OrdinalIgnoreCase).ToArray());
  // Meses del 1 al mes del perfil sin fuente.
  MissingMonths=Array.AsReadOnly(Enumerable.Range(1,profile.Month).Except(Sources.Select(x=>x.Capture.Month)).ToArray());
  // A month with two or more sources is listed once, never chosen between.
  AmbiguousMonths=Array.AsReadOnly(Sources.GroupBy(x=>x.Capture.Month).Where(g=>g.Count()>1).Select(g=>g.Key).ToArray());
  // True as soon as two sources use different methods; with no sources it is false.
  MethodsDiffer=Sources.Select(x=>x.Capture.Method).Distinct().Count()>1;
 }
}
