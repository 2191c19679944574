/*
 * Validates a user-supplied local input path and then hands the full path to
 * SubmissionStoragePath.Check, whose result is returned. Resolve accepts either a file or a folder
 * holding exactly one file with the requested extension, and it re-checks the chosen file.
 */
using System.IO;

namespace ControlCfdiFiscal.Services;

/// <summary>Validación admitida de un archivo o carpeta local de entrada. Sin UI ni red.</summary>
internal static class BatchLocalInputPath
{
    internal static string Check(string path)
    {
        path=path.Trim();
        // Requires a drive-letter root such as "C:\". This rejects UNC paths, relative paths and
        // device prefixes, and also any later colon, so "C:\a.xml:s" fails.
        if(path.Length<3||path.Length>1024||!char.IsAsciiLetter(path[0])||path[1]!=':'||path[2]!='\\'||path.AsSpan(2).Contains(':')||path.Contains('*')||path.Contains('?'))
            throw new InvalidDataException("Usa una ruta absoluta local; no se admiten rutas de red, relativas ni dispositivos.");
        string full=Path.GetFullPath(path);
        var drive=new DriveInfo(Path.GetPathRoot(full)!);
        if(drive.DriveType is not DriveType.Fixed and not DriveType.Removable and not DriveType.CDRom and not DriveType.Ram)
            throw new InvalidDataException("No se admiten unidades de red ni unidades sin identificar.");
        return SubmissionStoragePath.Check(full);
    }

    internal static string Resolve(string path,string extension)
    {
        string full=Check(path);
        if(Directory.Exists(full))
        {
            // Taking 129 entries is enough to detect more than 128 without listing the whole
            // folder.
            var entries=Directory.EnumerateFileSystemEntries(full).Take(129).ToArray();
            if(entries.Length>128)throw new InvalidDataException("Carpeta con demasiadas entradas. Elige el archivo concreto.");
            // Two matches are enough to tell none and one apart from many.
            var matches=entries.Where(p=>Path.GetExtension(p).Equals(extension,StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if(matches.Length!=1)throw new InvalidDataException("La carpeta no contiene un único archivo compatible. Elige el archivo concreto.");
            full=Check(matches[0]);
        }
        // The extension comparison ignores case and has the format Path.GetExtension returns, with
        // its leading dot.
        if(!Path.GetExtension(full).Equals(extension,StringComparison.OrdinalIgnoreCase)||!File.Exists(full))
            throw new InvalidDataException("No se encontró el archivo local de la extensión indicada.");
        return full;
    }
}
