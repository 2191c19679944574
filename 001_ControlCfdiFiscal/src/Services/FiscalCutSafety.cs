/*
 * Immutable records hold an inspection of a VAT owner change, the balance applications that block
 * it, a logged change and a publication binding; only the inspection computes anything, namely its
 * report text.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

public sealed record VatOwnerInspection(string Previous, string Target, IReadOnlyList<string> Affected, IReadOnlyList<VatOwnerBlock> Blocks)
{
    /// <summary>
    /// Recomputed on each read: an empty Previous prints as "sin elegir", any block switches to the
    /// blocked branch with one line per block and Amount in two decimals using the current culture,
    /// and Affected is listed in both cases.
    /// </summary>
    public string Details => "Alcance: cinco perfiles nuevos; 601 conserva su expediente independiente.\n"
        + "Responsable actual: " + (Previous.Length == 0 ? "sin elegir" : Previous) + ". Destino: " + Target + ".\n"
        + (Blocks.Count == 0 ? "No se encontraron aplicaciones de saldos. Rectificar conserva cifras y lotes; invalida revisiones y confirmación de IVA consolidado.\n"
            : "Rectificación bloqueada; no se modificó el responsable ni los expedientes.\n"
            + string.Join("\n", Blocks.Select(b => b.Profile + ": saldo origen " + b.Origin + ", aplicación " + b.Period + ", $" + b.Amount.ToString("0.00") + ". Expediente: " + b.File))
            + "\nRuta segura: abrir el perfil/ejercicio indicado y revisar Saldos IVA declarados, aplicaciones y antecedentes con sus acuses. Conservar las aplicaciones realmente usadas; no borrar archivos ni lotes para forzar el cambio. Una transferencia con aplicaciones requiere conciliación asistida fuera de este corte.\n")
        + "Expedientes a revisar:\n" + string.Join("\n", Affected);
}
/// <summary>
/// One balance application found in a profile's file, shown as one line of the report.
/// </summary>
public sealed record VatOwnerBlock(string Profile, string File, string Origin, string Period, decimal Amount);
public sealed record VatOwnerChange(string Previous, string Current, string Reason, string Support, DateTimeOffset At, IReadOnlyList<string> Affected);
internal sealed record PublicationBinding(int Version, string OperationHash, int PartIndex, string Rfc, int Year, int Month, string Destination, string PartHash);
