/*
 * Immutable records describe the per-document PDF outcomes of a publication run and build a
 * Spanish summary by counting those outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlCfdiFiscal.Services;

internal sealed record PdfItem(string Uuid, string Status, string Detail)
{
    public string[] Paths { get; init; } = Array.Empty<string>();
    public string? PdfHash { get; init; }
    /// <summary>
    /// PathHashes and Paths default to empty collections, so an item built with only Uuid, Status
    /// and Detail has no paths and no hashes.
    /// </summary>
    public IReadOnlyDictionary<string, string> PathHashes { get; init; } = new Dictionary<string, string>();
}

internal sealed record PdfPublication(string Folder, IReadOnlyList<PdfItem> Items, bool Cancelled, string ReportPath)
{
    public string? CombinedPath { get; init; }
    public int RejectedEntries { get; init; }
    /// <summary>
    /// Counts use exact status text, so an item with any other status is counted nowhere; for
    /// example, 3 "Generado", 1 "Error" and RejectedEntries 2 give "3 generados … 1 con error … 2".
    /// </summary>
    public string Summary => $"PDF: {Items.Count(x => x.Status == "Generado")} generados; {Items.Count(x => x.Status == "Existente verificado")} existentes verificados; {Items.Count(x => x.Status == "Limitado")} de lectura limitada; {Items.Count(x => x.Status == "Omitido")} existentes pendientes de origen; {Items.Count(x => x.Status == "Error")} con error. Rechazos/conflictos de entrada: {RejectedEntries}." + (Cancelled ? " Operación detenida; se conservan los ya guardados." : "");
}
