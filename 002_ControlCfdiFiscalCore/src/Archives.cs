using System.Collections.Immutable;
using System.IO.Compression;

namespace ControlCfdiFiscal.Core;

/// <summary>Resumen seguro, sin rutas absolutas, de un paquete auditado.</summary>
public sealed record PackageArchiveSummary(int EntryCount, int XmlFiles, int OtherFiles, long ExpandedBytes);

/// <summary>Inspección controlada de paquetes ZIP.</summary>
public static class PackageArchiveInspector
{
    public const int MaxEntries = 20_000;
    public const long MaxExpandedBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Reads every entry once, without writing anything, and checks its real size and CRC-32
    /// against the central directory. Rooted or parent-relative names, duplicated names and
    /// packages over the entry or expanded-size limits throw InvalidDataException.
    /// </summary>
    public static PackageArchiveSummary Inspect(byte[] bytes, CancellationToken cancellation = default)
    {
        if (bytes is null || bytes.Length == 0) throw new InvalidDataException("Paquete ZIP vacío.");
        using var stream = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("El paquete excede el límite de entradas.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int xml = 0, other = 0; long expanded = 0;
        var buffer = new byte[81920];
        foreach (var entry in archive.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            if (name.Length == 0 || name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(x => x == "..") || !names.Add(name))
                throw new InvalidDataException("Entrada ZIP con ruta no segura o duplicada.");
            // Directories carry no content and are counted only in EntryCount.
            if (name.EndsWith('/')) continue;
            // The declared size is charged before reading, so an oversized package stops early.
            if (entry.Length < 0 || entry.Length > MaxExpandedBytes - expanded) throw new InvalidDataException("El paquete excede el tamaño descomprimido permitido.");
            expanded += entry.Length;
            long read = 0; var crc = 0xFFFFFFFFU;
            using (var input = entry.Open())
            {
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    read += count;
                    if (read > entry.Length) throw new InvalidDataException("Entrada ZIP mayor que su tamaño declarado.");
                    for (var i = 0; i < count; i++) crc = CrcTable[(int)(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
            }
            if (read != entry.Length || (crc ^ 0xFFFFFFFFU) != entry.Crc32) throw new InvalidDataException("Integridad de entrada ZIP incorrecta.");
            if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) xml++; else other++;
        }
        return new(archive.Entries.Count, xml, other, expanded);
    }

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
