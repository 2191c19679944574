/*
 * Checks a captured portal-page snapshot against a fixed list of expected controls and returns an
 * assessment with a Spanish state label and next-step message. Assess runs its checks in order:
 * access challenge, truncated capture, presence and shape of every selector, the date-mode radio
 * and search button being enabled, and finally the time dropdowns being enabled. The first failing
 * check decides the result, so later steps can index the element groups directly.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed record CiecFilterSelector(string Role, string Id, string Tag, string Type);

internal sealed record CiecFilterAssessment(
    bool MatchesObservedIssuedFilters,
    bool DateModeEnabled,
    string State,
    string NextStep)
{
    /// <summary>
    /// Set only on the two date-mode results, true when the snapshot reports any frames; every
    /// other result leaves it false.
    /// </summary>
    internal bool HasUninspectedFrames { get; init; }
    internal bool AuthenticatedRfcVerified => false;
    internal bool ResultsContractVerified => false;
    internal bool PendingRequestsContractVerified => false;
    internal bool CanExecuteQuery => false;
};

internal static class CiecEmitidosFilterContract
{
    internal const string EvidenceFile = "Estructura-Portal-5db1f5e23b484d9ab21b4cb7577c3006.json";
    internal const string EvidenceSha256 = "1E1C9DDB6FA2BB861FA12E0BE11A97C88A1394C18AC9A71174CB357C5D9387C3";
    internal static readonly CiecFilterSelector[] Selectors =
    [
        new("Modo por fechas", "ctl00_MainContent_RdoFechas", "input", "radio"),
        new("Modo folio", "ctl00_MainContent_RdoFolioFiscal", "input", "radio"),
        new("Fecha inicial", "ctl00_MainContent_CldFechaInicial2_Calendario_text", "input", "text"),
        new("Hora inicial", "ctl00_MainContent_CldFechaInicial2_DdlHora", "select", ""),
        new("Minuto inicial", "ctl00_MainContent_CldFechaInicial2_DdlMinuto", "select", ""),
        new("Segundo inicial", "ctl00_MainContent_CldFechaInicial2_DdlSegundo", "select", ""),
        new("Fecha final", "ctl00_MainContent_CldFechaFinal2_Calendario_text", "input", "text"),
        new("Hora final", "ctl00_MainContent_CldFechaFinal2_DdlHora", "select", ""),
        new("Minuto final", "ctl00_MainContent_CldFechaFinal2_DdlMinuto", "select", ""),
        new("Segundo final", "ctl00_MainContent_CldFechaFinal2_DdlSegundo", "select", ""),
        new("Receptor en vista Emitidos", "ctl00_MainContent_TxtRfcReceptor", "input", "text"),
        new("Estado", "ctl00_MainContent_DdlEstadoComprobante", "select", ""),
        new("Complemento", "ddlComplementos", "select", ""),
        new("Buscar CFDI", "ctl00_MainContent_BtnBusqueda", "input", "submit"),
    ];

    internal static CiecFilterAssessment Assess(CiecPortalStructure.Snapshot snapshot)
    {
        if (snapshot.HasAccessChallenge)
            return new CiecFilterAssessment(false, false, "Acceso humano pendiente", "Completa tú el acceso o CAPTCHA; conserva la tarea. No se envía ninguna consulta.");
        if (snapshot.Truncated)
            return new CiecFilterAssessment(false, false, "Estructura incompleta", "Falta inspeccionar la estructura completa de la ventana principal.");
        // Elements without an Id are dropped and the rest grouped by exact Id, keeping duplicates
        // so the loop below can reject an Id that appears twice.
        var groups = snapshot.Elements.Where(e => e.Id != null).GroupBy(e => e.Id!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // Every selector must appear exactly once, with equal tag and type, and be visible; one
        // miss gives the unrecognized-screen result with both flags false.
        foreach (var selector in Selectors)
            if (!groups.TryGetValue(selector.Id, out var matches) || matches.Length != 1
                || matches[0].Tag != selector.Tag || matches[0].Type != selector.Type || !matches[0].Visible)
                return new CiecFilterAssessment(false, false, "Pantalla no reconocida",
                    "Se necesitan controles observados de esta pantalla. No se supone que sea Emitidos, resultados ni recuperación.");
        // Index 0 is the date-mode radio and 13 the search button; the loop above guarantees each
        // has a one-element group. Either being disabled still counts as a recognized screen, with
        // date mode off.
        if (groups[Selectors[0].Id][0].Disabled || groups[Selectors[13].Id][0].Disabled)
            return new CiecFilterAssessment(true, false, "Controles no disponibles",
                "Espera a que termine la carga y comprueba de nuevo; no se acciona la búsqueda.");
        // Picks the six time dropdowns, the selects whose role contains " inicial" or " final";
        // the date text inputs fail the tag test. Any disabled one means date mode is not active
        // yet.
        if (Selectors.Where(s => s.Tag == "select" && (s.Role.Contains(" inicial", StringComparison.Ordinal) || s.Role.Contains(" final", StringComparison.Ordinal)))
             .Any(s => groups[s.Id][0].Disabled))
            return new CiecFilterAssessment(true, false, "Modo por fechas pendiente",
                "Activa tú el radio por fechas en lugar de Folio Fiscal; revisa fechas y horas del periodo y ejecuta Buscar CFDI para obtener la pantalla de resultados.") { HasUninspectedFrames = snapshot.Frames > 0 };
        return new CiecFilterAssessment(true, true, "Modo por fechas disponible",
            "Los campos de fecha son de calendario; su formato y selección siguen pendientes de verificar. No se ejecuta ninguna búsqueda.") { HasUninspectedFrames = snapshot.Frames > 0 };
    }
}
