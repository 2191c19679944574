/*
 * Builds a plain-text inventory report in memory from a snapshot and a publication result, with
 * sections for headline counts, delivery files, queries and packages, issues, and per-UUID detail.
 * Every line passes through OneLine, so embedded control characters cannot break the line layout.
 * The text goes to a .partial file that is then moved to its final name without overwriting, and
 * the final path is returned.
 */
using System.Text;

namespace ControlCfdiFiscal.Services;

// Writes the authoritative inspection report beside the per-UUID outputs.
internal static class SatInventoryReportWriter
{
    internal static string Write(
        string root, SatInventorySnapshot snapshot, OrganizedOutputResult publication)
    {
        root = SubmissionStoragePath.Check(root);
        // The base folder is never created here, and a missing one throws before any work is done.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Falta la carpeta base de resultados.");
        // The name joins the RFC, a UTC timestamp in invariant yyyyMMddTHHmmss form, and the first
        // 8 hex characters of a GUID.
        string path = SubmissionStoragePath.Check(Path.Combine(
            root,
            "Resumen-Importador-V68-" + snapshot.Rfc + "-" +
            DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmss",
                System.Globalization.CultureInfo.InvariantCulture) + "-" +
            Guid.NewGuid().ToString("N")[..8] + ".txt"));
        var content = new StringBuilder();
        void Line(string text = "") => content.AppendLine(OneLine(text));
        Line("CONTROL CFDI INTEGRAL - INVENTARIO DOCUMENTAL Y ENTREGA");
        Line($"RFC: {snapshot.Rfc} | Periodo solicitado: {snapshot.From:yyyy-MM-dd} a {snapshot.Through:yyyy-MM-dd}");
        Line($"Generado UTC: {snapshot.GeneratedUtc:yyyy-MM-dd HH:mm:ss} | Alcance: consultas guardadas de este trabajo.");
        Line(snapshot.Summary);
        Line("Los conteos no acreditan universo SAT global, vigencia actual ni efecto fiscal. Metadata y XML tienen filtros diferentes.");
        Line($"Entrega local: {publication.SelectedDocuments} UUID seleccionados; XML aceptados: {publication.AvailableXml}; " +
             $"incidencias de entrada: {publication.RejectedEntries}; partes: {publication.Deliveries.Count}/{publication.TotalParts}.");
        // Counts the deliveries that carry a PDF result.
        Line($"PDF opcional: {publication.Deliveries.Count(x => x.Pdf is not null)} partes con reporte PDF.");
        Line("");
        Line("ARCHIVOS DE ENTREGA");
        foreach (OrganizedPublication delivery in publication.Deliveries)
        {
            Line($"Carpeta: {delivery.Folder}");
            Line($"  XML originales aceptados: {delivery.AcceptedXml.Count}; carpeta: {delivery.XmlFolder}");
            Line($"  Excel aprobado: {delivery.ExcelPath ?? "pendiente"}");
            Line($"  PDF opcional: {delivery.Pdf?.ReportPath ?? "no generado"}");
            Line($"  Manifiesto de orígenes y huellas: {delivery.ManifestPath ?? "pendiente"}");
            if (delivery.Error is not null)
                Line($"  Incidencia: {delivery.Error}");
        }

        Line("");
        Line("CONSULTAS Y PAQUETES");
        foreach (SatInventoryScope scope in snapshot.Scopes)
        {
            // A scope with a folio shows that folio instead of its date range; missing codes and
            // verification times print placeholder text.
            Line($"{scope.Direction} | {scope.Content} | {scope.Filter} | " +
                 $"{(scope.Folio is null ? $"{scope.From:yyyy-MM-dd HH:mm:ss} a {scope.Through:yyyy-MM-dd HH:mm:ss}" : "folio fiscal " + scope.Folio)} | " +
                 $"{scope.State} | paquetes guardados/listados {scope.Saved}/{scope.Packages}; listos {scope.Ready}; inciertos {scope.Uncertain}; " +
                 $"código de solicitud {scope.ResponseCode ?? "no registrado"}; verificación de folio UTC {scope.VerificationUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "no registrada"}");
        }

        Line("");
        Line("INCIDENCIAS");
        // When the list is empty, only the placeholder line appears, because the loop below adds
        // nothing.
        if (snapshot.Issues.Count == 0)
            Line("Ninguna incidencia local registrada en este corte.");
        foreach (string issue in snapshot.Issues)
            Line(issue);
        Line("");
        Line("UUID Y CAUSA DOCUMENTAL");
        foreach (SatInventoryItem item in snapshot.Items)
        {
            Line($"{item.Direction} | {item.Uuid} | {item.Result} | XML {(item.HasXml ? "sí" : "no")} | metadata {(item.HasMetadata ? "sí" : "no")}");
            Line("  " + item.Cause);
            Line($"  Estado literal metadata: {item.MetadataStatusLiteral ?? "no disponible"}; " +
                 $"paquete verificado UTC: {item.MetadataPackageVerificationUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "no registrado"}; " +
                 $"fecha de cancelación en metadata: {item.MetadataCancellationDate?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "no registrada"}");
            Line("  Origen de última metadata: " + (item.MetadataSource ?? "no disponible"));
            Line("  Historial metadata (hasta 100 filas): " + item.MetadataHistory);
            Line($"  Última consulta de estado: {item.StatusCheckedUtc?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "no comprobada"} UTC; " +
                 $"estado literal: {item.CurrentStatusLiteral ?? "desconocido"}; error reciente: {item.LatestStatusFailure ?? "ninguno"}.");
            // The previous observation is printed only when its timestamp exists.
            if (item.PreviousStatusCheckedUtc.HasValue)
            {
                Line($"  Observación anterior: {item.PreviousStatusLiteral ?? "desconocido"}; UTC {item.PreviousStatusCheckedUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}.");
            }
        }

        string temporary = SubmissionStoragePath.Check(path + ".partial");
        // Tracks whether this call owns a partial file that must be removed if any step fails.
        bool created = false;
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                // Set right after opening, so a failed write or flush still leads to deletion in
                // finally.
                created = true;
                // UTF-8 without a byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(content.ToString());
                output.Write(bytes);
                output.Flush(true);
            }
            // Throws if the final name exists; created is still true then, so the partial file is
            // deleted.
            File.Move(temporary, path, overwrite: false);
            created = false;
            return path;
        }
        finally
        {
            if (created && File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Replaces every control character except tab with a space, so a newline inside a value
    /// becomes a space.
    /// </summary>
    private static string OneLine(string text) =>
        new(text.Select(c => char.IsControl(c) && c != '\t' ? ' ' : c).ToArray());
}
