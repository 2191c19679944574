/*
 * Asks the user, in a Yes/No/Cancel box, whether to resend queries whose earlier submission got no
 * acknowledgment, and turns the answer into retry decisions. A null result means stop this start
 * entirely. An empty list means keep those queries unsent and carry on with the rest. Otherwise
 * every candidate gets a decision carrying the same audit text. The dialog lists the affected
 * queries with their RFC, XML state and interval.
 */
using System.Windows;

namespace ControlCfdiFiscal.Services;

internal static class SatUnconfirmedStartDecision
{
    internal static IReadOnlyList<UnconfirmedRetryDecision>? Confirm(Window owner,
        IReadOnlyList<UnconfirmedRetryCandidate> candidates)
    {
        // With no candidates the dialog is never shown and nothing is retried.
        if (candidates.Count==0) return [];
        // Groups queries that differ only in direction, so each line lists its directions joined
        // by " / ", e.g. two directions for the same RFC, state and interval share one line.
        string details=string.Join("\n",candidates.GroupBy(c=>new{c.Query.RequesterRfc,
            c.Query.State,c.Query.Interval.Start,c.Query.Interval.End}).Select(g=>
            $"{g.Key.RequesterRfc}: {string.Join(" / ",g.Select(c=>c.Query.Direction))} XML {g.Key.State}; {g.Key.Start:dd/MM/yyyy HH:mm:ss} a {g.Key.End:dd/MM/yyyy HH:mm:ss}"));
        var answer=MessageBox.Show(owner,details+"\n\nEl envío anterior quedó sin acuse. No se sabe si SAT lo recibió. Puedes solicitar un nuevo intento con estos mismos criterios; se conservarán el historial y los XML ya descargados. SAT puede responder que la solicitud ya existe o que se alcanzó un límite.\n\nSí: autorizar una nueva solicitud para cada consulta indicada y continuar con el acceso de esta sesión. No: conservar estas consultas sin reenviarlas y continuar únicamente las demás operaciones pendientes. Cancelar: detener este inicio sin preparar ni enviar solicitudes.",
            "Nueva solicitud explícita",MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
        if (answer==MessageBoxResult.Cancel)return null;
        // Any answer other than Yes or Cancel keeps the queries without resending them.
        if(answer!=MessageBoxResult.Yes)return [];
        return candidates.Select(candidate=>new UnconfirmedRetryDecision(candidate,
            "El usuario autorizó una nueva solicitud del envío sin acuse desde la acción principal, con los mismos criterios y conservando la evidencia anterior.")).ToArray();
    }
}
