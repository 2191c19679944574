/*
 * Checks whether a captured snapshot of the portal page matches the observed structure of the
 * issued-documents results view. Nothing on the page is acted on. Assess runs its checks in order:
 * access and completeness, the issued-filter contract, the results table, the selection and
 * download controls, then the row checkboxes. The first check that fails returns a non-matching
 * assessment with a reason. Every result carries whether the snapshot contained frames.
 */
using System;
using System.Linq;

namespace ControlCfdiFiscal.Services;

internal sealed record CiecResultsAssessment(bool MatchesObservedIssuedResults, int TableRows, int VisibleRowCheckboxes,
    bool HasUninspectedFrames, string NextStep)
{
    /// <summary>
    /// These members return fixed values regardless of the constructor arguments, so even a
    /// matching assessment never reports that selecting or requesting downloads is possible.
    /// </summary>
    internal int? FoundByPortal => null;
    internal bool SelectionScopeVerified => false;
    internal bool RequestBehaviorVerified => false;
    internal bool AuthenticatedRfcVerified => false;
    internal bool CanSelect => false;
    internal bool CanRequestDownload => false;
}

internal static class CiecIssuedResultsContract
{
    internal const string EvidenceFile = "Estructura-Portal-ca604cf77e154886a87f6f56ee4dacd2.json";
    internal const string EvidenceSha256 = "8AF55A20B8B27E0C3559A983F38970C339A5C31D32CE37E0C64CE799D95E10CD";
    internal const string TableId = "ctl00_MainContent_tblResult";
    internal const string RowCheckboxId = "ListaFolios";
    /// <summary>
    /// Each selector must resolve to exactly one element with the expected tag and type that is
    /// visible and enabled.
    /// </summary>
    internal static readonly CiecFilterSelector[] Selectors = new[]
    {
        new CiecFilterSelector("Selección general", "seleccionador", "input", "checkbox"),
        new CiecFilterSelector("Descargar Seleccionados", "ctl00_MainContent_BtnDescargar", "input", "submit"),
        new CiecFilterSelector("Descargar Seleccionados RI", "ctl00_MainContent_BtnDescargarRi", "input", "submit"),
        new CiecFilterSelector("Descargar Metadata", "ctl00_MainContent_BtnMetadata", "input", "submit")
    };

    internal static CiecResultsAssessment Assess(CiecPortalStructure.Snapshot snapshot)
    {
        // A snapshot with any frames is flagged because their contents are not part of this
        // assessment, and the flag travels with every returned result.
        var uninspected = snapshot.Frames > 0;
        if (snapshot.HasAccessChallenge || snapshot.Truncated)
            return new(false, 0, 0, uninspected, "Falta completar el acceso humano o registrar la estructura completa; no se accionan controles.");
        // This check delegates to the filter contract, so the results check only passes when the
        // filter check also passes.
        if (!CiecEmitidosFilterContract.Assess(snapshot).MatchesObservedIssuedFilters)
            return new(false, 0, 0, uninspected, "No se reconoce la estructura Emitidos observada.");
        var tables = snapshot.Tables.Where(t => t.Id == TableId).ToArray();
        // One row is taken as the header alone, so Rows = 1 is rejected rather than read as zero
        // documents. Headers must appear as these exact lowercase strings.
        if (tables.Length != 1 || !tables[0].Visible || tables[0].RowsCapped || tables[0].Rows <= 1
            || !new[] { "acciones", "folio fiscal", "fecha de emision", "total" }.All(h => tables[0].Headers.Contains(h)))
            return new(false, 0, 0, uninspected, "No se confirma una tabla de resultados con filas. Un encabezado vacío no demuestra cero CFDI del periodo.");
        foreach (var s in Selectors)
        {
            var found = snapshot.Elements.Where(e => e.Id == s.Id).ToArray();
            // A missing, duplicated, mistyped, hidden or disabled control fails the check. The
            // table row count is still reported, with zero checkboxes.
            if (found.Length != 1 || found[0].Tag != s.Tag || found[0].Type != s.Type || !found[0].Visible || found[0].Disabled)
                return new(false, tables[0].Rows, 0, uninspected, "Controles de selección/descarga faltantes o ambiguos. No se selecciona ni solicita nada.");
        }
        // Row checkboxes share one id, so they are counted rather than required to be unique. For
        // example, three enabled and one disabled gives 3.
        var rows = snapshot.Elements.Count(e => e.Id == RowCheckboxId && e.Tag == "input" && e.Type == "checkbox" && e.Visible && !e.Disabled);
        if (rows == 0) return new(false, tables[0].Rows, 0, uninspected, "Faltan controles de filas; no se infiere selección de documentos.");
        return new(true, tables[0].Rows, rows, uninspected,
            "Tabla y controles Emitidos observados; no se leen UUID ni se activan casillas o descargas. Faltan alcance de filas, paginación y recuperación de solicitudes verificables."
            + (uninspected ? " Hay un marco no inspeccionado." : ""));
    }
}
