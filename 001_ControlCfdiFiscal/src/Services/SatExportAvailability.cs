/*
 * Turns the eight counters of a SAT download job into an export decision, a one-line Spanish
 * status summary and a suggested next step. Every property is computed on read from the immutable
 * record values, so nothing here keeps or changes state.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record SatExportAvailability(int Queries, int NotSubmitted, int Pending,
    int EmptyQueries, int SavedPackages, int UnavailablePackages,
    int KnownCfdi, int KnownCountQueries)
{
    /// <summary>
    /// True with any verified local package, or when every query reported zero CFDI. For example,
    /// Queries=3 and EmptyQueries=3 give true, while Queries=0 gives false.
    /// </summary>
    internal bool CanExport => SavedPackages > 0 || (Queries > 0 && EmptyQueries == Queries);
    private string CfdiText => KnownCountQueries == 0
        ? "CFDI informados: sin dato (sin verificación final)"
        : $"CFDI informados: {KnownCfdi} en {KnownCountQueries}/{Queries} consultas";
    internal string Summary =>
        $"Consultas: {Queries}; no enviadas: {NotSubmitted}; pendientes SAT: {Pending}; sin CFDI informados: {EmptyQueries}. {CfdiText}; paquetes locales comprobados: {SavedPackages}; paquetes pendientes o con incidencia: {UnavailablePackages}.";
    /// <summary>
    /// With no saved packages and CanExport true, every query must have been empty, which the last
    /// branch reports.
    /// </summary>
    internal string NextAction => SavedPackages > 0
        ? "Puedes publicar los XML ya descargados sin autenticar nuevamente. Revisa la cobertura y los rechazos."
        : !CanExport ? (NotSubmitted > 0
            ? "Aún hay consultas sin enviar. Generar un Excel no descarga XML. Usa Descargar del SAT / continuar y autoriza tu sesión."
            : "Todavía no hay paquetes locales comprobados para publicar. Continúa la consulta o revisa la incidencia; no se generará un Excel vacío como descarga.")
        : "El SAT informó cero CFDI en todas las consultas de este trabajo. Solo se puede generar un reporte sin XML; revisa RFC y periodo.";
}
