using System.IO;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>What the batch window may say about its results folder without opening any file.</summary>
internal static class SatBatchResults
{
    /// <summary>
    /// True when some RFC of the list already has a file under its own folder, for example from a
    /// batch of an earlier session; unreadable folders count as no files.
    /// </summary>
    internal static bool HasFiles(string destination, IEnumerable<string> rfcs)
    {
        try
        {
            return Directory.Exists(destination) && rfcs.Any(rfc =>
                Directory.Exists(Path.Combine(destination, rfc)) &&
                Directory.EnumerateFiles(Path.Combine(destination, rfc), "*", SearchOption.AllDirectories).Any());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>Only a verified delivery or a recorded workbook counts as a known result.</summary>
    internal static bool Known(IEnumerable<GeneralSatBatchProgress?> progress) =>
        progress.Any(p => p is { PublicationVerified: true } || p?.ExcelPath is not null);

    internal static string MissingFolder(string folder) =>
        "No se encontró la carpeta de resultados «" + folder + "». Si la moviste o renombraste, elige la nueva ubicación; " +
        "los originales descargados se conservan en el almacén técnico de esta PC.";
}

/// <summary>The list, period or folder changed while a background step ran; its result is discarded.</summary>
internal sealed class SatBatchScopeChangedException(string message) : InvalidOperationException(message);

/// <summary>How a prepared RFC resumes when a saved batch is started again.</summary>
internal static class OperationDiagnostics
{
    /// <summary>An entry without certificate and key paths resumes from the saved e.firma catalog.</summary>
    internal static string ClassifyResume(GeneralSatBatchEntry entry) =>
        entry.CertificatePath.Length == 0 && entry.KeyPath.Length == 0 ? "FIEL guardada" : "Archivos e.firma";
}
