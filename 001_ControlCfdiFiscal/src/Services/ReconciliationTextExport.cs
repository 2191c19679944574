/*
 * Writes a reconciliation report as a new UTF-8 text file behind a fixed warning header stamped
 * with the UTC snapshot time. Content goes to a uniquely named temporary file beside the target,
 * is flushed to disk, then moved into place without overwriting, and the temporary file is removed
 * if any step fails.
 */
using System;
using System.IO;
using System.Text;

namespace ControlCfdiFiscal.Services;

public static class ReconciliationTextExport
{
    public static void SaveNew(string path, string report, DateTimeOffset snapshotUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(report);
        // Only an offset of zero is accepted: a +00:00 value passes, a -06:00 value is rejected
        // even if it denotes the same instant.
        if (snapshotUtc == default || snapshotUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("La fecha de generación debe ser UTC.", nameof(snapshotUtc));
        var content = "COPIA DOCUMENTAL SIN CIFRAR · CONTIENE DATOS FISCALES" + Environment.NewLine
            + $"Instantánea de la vista generada UTC: {snapshotUtc:O}" + Environment.NewLine
            + "No es declaración, acuse SAT ni autorización de cálculo. No acredita cambios posteriores a esta instantánea." + Environment.NewLine
            + "Conservar el expediente cifrado para el historial y los XML originales. Compartir solo con destinatarios autorizados." + Environment.NewLine + Environment.NewLine
            + report;
        // Keeping the temporary file beside the target keeps the final move within the same
        // folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var ownsTemp = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so a pre-existing file with the same name is
                // never deleted.
                ownsTemp = true;
                // No BOM is written and invalid text throws; leaveOpen lets the writer flush
                // before the stream flushes through to disk.
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false, true), -1, leaveOpen: true))
                {
                    writer.Write(content); writer.Flush(); stream.Flush(true);
                }
            }
            // An existing target makes the move fail; the finally block then deletes the temporary
            // copy.
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            if (ownsTemp && File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
