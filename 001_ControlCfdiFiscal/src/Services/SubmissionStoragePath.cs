/*
 * Normalizes a storage path and returns the full path, rejecting it unless it lies on a local
 * drive-letter volume with no reparse point anywhere along it.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class SubmissionStoragePath
{
    internal static string Check(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta vacía.");
        var full = Path.GetFullPath(path);
        // Rejects UNC paths, including "\\?\" forms, anything not shaped "X:\", and any later
        // colon such as an NTFS stream name.
        if (full.StartsWith("\\\\", StringComparison.Ordinal)
            || (full.Length < 3 || full[1] != ':' || full[2] != '\\'
                || full.AsSpan(2).Contains(':')))
            throw new ExplainedIOException(
                "La carpeta debe estar en un disco de esta computadora (por ejemplo C:\\renvaFen-Resultados). No se admiten carpetas de red.");
        // Walks from the path up to the root; missing entries are skipped, so a file not yet
        // created still passes.
        for (var item = full; item != null; item = Path.GetDirectoryName(item))
        {
            try
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new ExplainedIOException(
                        "La carpeta elegida es un vínculo o una carpeta sincronizada (por ejemplo, de OneDrive) y el programa no puede usarla con seguridad. Elige una carpeta local, por ejemplo C:\\renvaFen-Resultados.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        return full;
    }
}
