/*
 * Finds the Windows Downloads folder through the shell known-folder API and moves a finished PDF
 * into it under a cleaned-up, non-colliding name. GetFolder is the default folder source for
 * Publish, and both rethrow failures as IOException, keeping the cause as the inner exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ControlCfdiFiscal.ManualCalculators;

public static class SharedPdfDownloads
{
    /// <summary>
    /// Identifier that GetFolder passes to SHGetKnownFolderPath.
    /// </summary>
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);

    /// <summary>La carpeta configurada por Windows para Descargas, independiente del idioma y de redirecciones.</summary>
    public static string GetFolder()
    {
        // The shell allocates this string buffer; the finally block frees it even when the call
        // fails.
        nint raw = IntPtr.Zero;
        try
        {
            // Flags 0 and a zero token request the current user's folder with default behavior.
            int status = SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out raw);
            if (status < 0) Marshal.ThrowExceptionForHR(status);
            // A null string also becomes an IOException, which the catch below wraps again.
            return Path.GetFullPath(Marshal.PtrToStringUni(raw) ?? throw new IOException("Windows no devolvió la carpeta Descargas."));
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or IOException)
        {
            throw new IOException("No se pudo localizar la carpeta Descargas configurada en Windows. " + ex.Message, ex);
        }
        finally { if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw); }
    }

    /// <summary>Copia un PDF ya preparado a Descargas y devuelve la ruta final; nunca sobrescribe archivos existentes.</summary>
    public static string Publish(string preparedPdf, string readableName, Func<string>? folderResolver = null, Action<string, string>? move = null)
    {
        // Callers may supply their own resolver; its result is made absolute before use.
        string folder = Path.GetFullPath((folderResolver ?? GetFolder)());
        try
        {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("La carpeta no está disponible.");
            if (!File.Exists(preparedPdf) || new FileInfo(preparedPdf).Length == 0) throw new IOException("El PDF no se generó correctamente.");
            // Invalid file-name characters become underscores, then spaces and trailing dots are
            // removed, so "Abr/2024." becomes "Abr_2024".
            string stem = string.Concat(readableName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
            if (stem.Length == 0) stem = "Reporte fiscal";
            if (stem.Length > 140) stem = stem[..140];
            // Tries "stem.pdf", then "stem (2).pdf", up to "stem (9999).pdf".
            for (int i = 1; i < 10000; i++)
            {
                string destination = Path.Combine(folder, stem + (i == 1 ? "" : " (" + i + ")") + ".pdf");
                // An IOException is skipped only when the destination already exists as a file or
                // directory; any other failure leaves the loop.
                try
                {
                    if (move is not null) move(preparedPdf, destination);
                    else File.Move(preparedPdf, destination);
                    return destination;
                }
                catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
            }
            // Reached only after all 9999 names are taken.
            throw new IOException("No se encontró un nombre disponible para el reporte.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new IOException("No se pudo guardar el PDF en Descargas (" + folder + "). Revisa la disponibilidad y los permisos de esa carpeta. " + ex.Message, ex);
        }
    }
}
