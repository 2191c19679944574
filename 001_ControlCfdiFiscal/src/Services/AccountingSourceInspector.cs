using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// A local evidence file as it was when observed: full local path, uppercase hex SHA-256, size
/// in bytes and the UTC time of the observation. Readers compare length and hash again before
/// trusting the file.
/// </summary>
public sealed record LocalAccountingSource(string Path, string Sha256, long Length, DateTimeOffset CapturedUtc);

/// <summary>
/// Path rules shared by the local accounting files (captures, plans, receipts, supports): a fully
/// qualified path on this computer, never a network share or device path, reached only through
/// plain folders (no links or junctions).
/// </summary>
public static class AccountingSourceInspector
{
    /// <summary>Returns the normalized full path, or throws ArgumentException.</summary>
    public static string LocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 32_767 || path.Any(char.IsControl) || !System.IO.Path.IsPathFullyQualified(path))
            throw new ArgumentException("Selecciona un archivo local con ruta completa.");
        var full = System.IO.Path.GetFullPath(path);
        // \\server\share, \\?\ and \\.\ paths are refused, as is any drive Windows reports as a
        // network drive: evidence must stay on this computer.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal) ||
            new DriveInfo(System.IO.Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new ArgumentException("Usa una carpeta local de este equipo; no se admiten rutas de red ni de dispositivo.");
        return full;
    }

    /// <summary>
    /// Every existing folder above the path must be a plain directory, not a symbolic link or
    /// junction; with includeFile the file itself must exist and be a plain file too.
    /// </summary>
    public static void RequirePlainAncestors(string path, bool includeFile = false)
    {
        var full = LocalPath(path);
        if (includeFile)
        {
            var file = new FileInfo(full);
            if (!file.Exists || file.LinkTarget is not null || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("El archivo no existe o es un vínculo; selecciona el archivo local original.");
        }
        for (var folder = new FileInfo(full).Directory; folder is not null; folder = folder.Parent)
            if (!folder.Exists || folder.LinkTarget is not null || folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("La carpeta no existe o pasa por un vínculo o unión; usa una carpeta local simple.");
    }

    /// <summary>
    /// Checks the stored reference only (no file access): local path in normalized form, 64 hex
    /// characters of SHA-256, a positive length and a UTC observation time.
    /// </summary>
    public static void ValidateReference(LocalAccountingSource source, AccountingEvidenceRole role)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!Enum.IsDefined(role) || source.Path is null || LocalPath(source.Path) != source.Path ||
            source.Sha256 is not { Length: 64 } || !source.Sha256.All(char.IsAsciiHexDigit) || source.Length < 1 ||
            source.CapturedUtc == default || source.CapturedUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Referencia de archivo local incompleta o incompatible.");
    }
}
