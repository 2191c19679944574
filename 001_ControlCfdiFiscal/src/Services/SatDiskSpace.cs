/*
 * Estimates the disk space needed to save a delivery's files and compares it with free space on
 * the target drives. Check returns a Spanish message on a shortfall and null otherwise. When both
 * folders share a drive root, the two needs are added and compared once. Otherwise the visible
 * drive is checked first and the protected drive only if the visible one passes. A drive whose
 * root or free space cannot be read never produces a message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;

namespace ControlCfdiFiscal.Services;

internal static class SatDiskSpace
{
    /// <summary>
    /// Added to both estimates; on its own it shows as 64 MB through Mb.
    /// </summary>
    internal const long Margin = 67108864L;
    internal const long PdfBytesPerCfdi = 102400L;

    /// <summary>
    /// Example: 1,000,000 XML bytes, 10 CFDI with PDF gives 2,500,000 + 1,024,000 + 67,108,864 =
    /// 70,632,864. The integer math truncates, so 3 XML bytes count as 7.
    /// </summary>
    internal static long VisibleBytes(long xmlBytes, int cfdi, bool pdf) =>
        xmlBytes * 5L / 2L + (pdf ? cfdi * PdfBytesPerCfdi : 0L) + Margin;

    internal static long ProtectedBytes(long xmlBytes) => xmlBytes * 3L + Margin;

    internal static string? Check(
        string visibleFolder,
        string protectedFolder,
        long xmlBytes,
        int cfdi,
        bool pdf,
        Func<string, long?>? freeSpace = null)
    {
        // A caller-supplied freeSpace replaces the DriveInfo lookup.
        freeSpace ??= Free;
        var visibleRoot = Root(visibleFolder);
        var protectedRoot = Root(protectedFolder);
        var visibleNeeded = VisibleBytes(xmlBytes, cfdi, pdf);
        var protectedNeeded = ProtectedBytes(xmlBytes);
        var what = pdf ? "los XML, el Excel y los PDF" : "los XML y el Excel";
        // Roots are compared case-insensitively. A null visible root skips the merge, and each
        // folder is checked on its own.
        if (visibleRoot is not null && string.Equals(visibleRoot, protectedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return Compare(visibleRoot, visibleNeeded + protectedNeeded, freeSpace, what + ", con su registro protegido");
        }

        return Compare(visibleRoot, visibleNeeded, freeSpace, what)
            ?? Compare(protectedRoot, protectedNeeded, freeSpace, "el registro protegido de la entrega (datos del programa de esta cuenta Windows)");
    }

    private static string? Compare(string? root, long needed, Func<string, long?> freeSpace, string what)
    {
        // An unknown root, unknown free space or enough space all return null.
        if (root is null || freeSpace(root) is not long available || available >= needed)
        {
            return null;
        }

        return $"Espacio insuficiente en la unidad {root}: hay {Mb(available)} libres y se calculan unos {Mb(needed)} para guardar {what}. "
            + "Libera espacio y vuelve a guardar los archivos ya descargados; no hace falta consultar al SAT. No se guardaron archivos de esta entrega.";
    }

    /// <summary>
    /// Rounds up to whole MB with es-MX grouping; 70,632,864 bytes is 67.36 MB and prints as "68
    /// MB".
    /// </summary>
    internal static string Mb(long bytes) =>
        Math.Ceiling(bytes / 1048576d).ToString("#,0", CultureInfo.GetCultureInfo("es-MX")) + " MB";

    private static string? Root(string folder)
    {
        try
        {
            // Relative folders resolve against the current directory first; e.g. C:\Datos\Salida
            // yields C:\.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? null : root;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or SecurityException)
        {
            return null;
        }
    }

    private static long? Free(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            // A drive that is not ready reports unknown (null) rather than zero.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }
}
