using System.Collections.Immutable;
using System.IO.Compression;

namespace ControlCfdiFiscal.Core;

/// <summary>Resumen seguro, sin rutas absolutas, de un paquete auditado.</summary>
public sealed record PackageArchiveSummary(int EntryCount, int XmlFiles, int OtherFiles, long ExpandedBytes);

/// <summary>Inspección controlada de paquetes ZIP.</summary>
public static class PackageArchiveInspector
{
    /// <summary>
    /// Builds the reflected CRC-32 lookup table with polynomial 0xEDB88320, one entry per byte
    /// value, so the checksum consumes a whole byte per step.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (var i = 0U; i < table.Length; i++)
        {
            var value = i;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1U) == 0U ? value >> 1 : 0xEDB88320U ^ (value >> 1);
            }

            table[i] = value;
        }

        return table;
    }

    private static readonly uint[] CrcTable = MakeCrcTable();

    internal static uint ComputeCrc32(ReadOnlySpan<byte> bytes)
    {
        // Starts at all ones and inverts at the end, as standard CRC-32 does; an empty span yields
        // 0.
        var crc = 0xFFFFFFFFU;
        foreach (var b in bytes)
        {
            // The low byte of the running value selects the table entry and the rest shifts right,
            // matching the reflected table.
            crc = CrcTable[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFU;
    }
}
