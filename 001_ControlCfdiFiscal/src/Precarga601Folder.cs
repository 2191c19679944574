/*
 * Walks a folder tree with an explicit stack and imports each .xml file into a new Dossier for the
 * given profile, recording every skipped or unreadable entry on that dossier under "Precarga".
 * Entries of one directory are taken in case-insensitive ordinal order, and subdirectories are
 * pushed and read after their parent finishes. Cancellation is checked before each directory and
 * each entry, and hitting the entry cap returns the partial dossier at once.
 */
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

internal static class Precarga601Folder
{
    internal static Dossier Read(string folder, TaxpayerProfile p, CancellationToken token)
    {
        var d = new Dossier { Profile = p }; var import = new ImportService();
        var pending = new Stack<string>(); pending.Push(folder); var seen = 0;
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested(); var current = pending.Pop();
            try { foreach (var entry in Directory.EnumerateFileSystemEntries(current).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                // Every entry counts toward the cap, including directories and non-XML files, so
                // the 12,001st entry stops the walk.
                if (++seen > 12000) { ImportService.Record(d, new("Carpeta", "Límite de recorrido", "Se detuvo en 12,000 entradas; cobertura incompleta.", ""), "Precarga"); return d; }
                var attr = File.GetAttributes(entry);
                // This check comes before the directory test, so linked folders are never
                // descended into.
                if ((attr & FileAttributes.ReparsePoint) != 0) { ImportService.Record(d, new(Path.GetFileName(entry), "Omitido", "Enlace o punto de reanálisis: revisar por separado.", ""), "Precarga"); continue; }
                if ((attr & FileAttributes.Directory) != 0) { pending.Push(entry); continue; }
                // Files with other extensions are ignored without a note. An XML over 10,485,760
                // bytes is recorded instead of read, and a read failure records only that file and
                // moves on.
                if (Path.GetExtension(entry).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    try { if (new FileInfo(entry).Length > 10485760L) { ImportService.Record(d, new(Path.GetFileName(entry), "No importado", "XML supera 10 MB.", ""), "Precarga"); continue; } import.Import(d, entry, File.ReadAllBytes(entry), "Precarga"); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ImportService.Record(d, new(Path.GetFileName(entry), "No importado", "No se pudo leer; cobertura incompleta.", ""), "Precarga"); }
            }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ImportService.Record(d, new(Path.GetFileName(current), "Carpeta no leída", "Revisar acceso; cobertura incompleta.", ""), "Precarga"); }
        }
        return d;
    }
}
