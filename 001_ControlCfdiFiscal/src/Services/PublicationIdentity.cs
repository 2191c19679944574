/*
 * Verifies that a stored publication receipt belongs to one job part before it is accepted.
 * PartHash fingerprints a batch's content, Expected builds the binding a receipt for a plan slice
 * must carry, and SamePath compares paths after SubmissionStoragePath.Check. Validate chains
 * these: folders, RFC, binding and the protected batch hash are checked first, then every listed
 * XML entry is matched against the part's variants and, where no source hash was recorded, against
 * the file on disk. Any mismatch throws through the single Reject helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class PublicationIdentity
{
    /// <summary>
    /// Variants are reduced to upper-cased UUID plus hash and sorted ordinally, so variant order
    /// and UUID casing do not change the hash; the other members are serialized in their existing
    /// order, which does.
    /// </summary>
    internal static string PartHash(DocumentaryBatch batch) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        Variants = batch.Variants.Select(v => v.Uuid.ToUpperInvariant() + ":" + v.Sha256).Order(StringComparer.Ordinal).ToArray(),
        batch.Outcomes,
        batch.Conflicts,
        batch.DownloadCoverage,
        batch.Result.SourceFiles,
        batch.Result.EntriesReviewed
    })));

    /// <summary>
    /// The index must address an existing plan slice; the slice supplies year and month, and the
    /// month folder is derived from the plan scope.
    /// </summary>
    internal static PublicationBinding Expected(string path, PublicationPlan plan, int index, DocumentaryBatch part)
    {
        if (index < 0 || index >= plan.Parts.Length)
            throw new ArgumentOutOfRangeException(nameof(index));

        var slice = plan.Parts[index];
        return new PublicationBinding(
            1,
            OrganizedBatchPublisher.FileHash(path),
            index,
            plan.Scope.Rfc,
            slice.Year,
            slice.Month,
            OrganizedOutputService.MonthFolder(plan.Scope.BaseFolder, plan.Scope.Rfc, slice.Year, slice.Month),
            PartHash(part));
    }

    /// <summary>
    /// Null on either side is false; comparison ignores case and one trailing separator, so
    /// "C:\Data\" and "c:\data" compare equal.
    /// </summary>
    internal static bool SamePath(string? a, string? b)
        => a is not null && b is not null
            && StringComparer.OrdinalIgnoreCase.Equals(
                Path.TrimEndingDirectorySeparator(SubmissionStoragePath.Check(a)),
                Path.TrimEndingDirectorySeparator(SubmissionStoragePath.Check(b)));

    internal static void Validate(
        OrganizedPublication p,
        DocumentaryBatch part,
        string folder,
        string protectedFolder,
        string rfc,
        PublicationBinding? expected)
    {
        // Reject always throws, so each call ends validation.
        void Reject() => throw new InvalidDataException("El recibo no corresponde a este trabajo y parte. Conserva los archivos para revisión; no se reutiliza ni reemplaza ese recibo.");
        // A receipt without a binding passes the binding test, but one with a binding is rejected
        // when no expected binding is supplied; the stored protected batch is reloaded and must
        // hash the same as the part.
        if (!SamePath(p.Folder, folder) || !SamePath(Path.GetDirectoryName(p.ProtectedBatch), protectedFolder)
            || (p.ClassificationRfc is not null && !StringComparer.OrdinalIgnoreCase.Equals(p.ClassificationRfc, rfc))
            || (p.Binding is not null && (expected is null || p.Binding != expected))
            || PartHash(DocumentaryBatchStore.Load(p.ProtectedBatch)) != PartHash(part))
            Reject();

        // Duplicate UUIDs differing only in case make ToDictionary throw ArgumentException, which
        // is not converted into Reject.
        var variants = part.Variants.ToDictionary(v => v.Uuid, StringComparer.OrdinalIgnoreCase);
        var sources = variants.ToDictionary(v => v.Key, v => v.Value.Sha256, StringComparer.OrdinalIgnoreCase);
        var root = SubmissionStoragePath.Check(folder);
        // Index 0 is the root, 1 the combined XML folder, 2 issued and 3 received; the checks
        // below rely on these positions.
        string[] allowed =
        [
            root,
            Path.Combine(root, "xml importador", "todos xml"),
            Path.Combine(root, "xml importador", "emitidos"),
            Path.Combine(root, "xml importador", "recibidos")
        ];
        // && binds tighter than ||, so the XML folder must be the root or the combined folder,
        // while issued and received folders are only checked when present.
        if (!SamePath(p.XmlFolder, allowed[0]) && !SamePath(p.XmlFolder, allowed[1])
            || (p.IssuedFolder is not null && !SamePath(p.IssuedFolder, allowed[2]))
            || (p.ReceivedFolder is not null && !SamePath(p.ReceivedFolder, allowed[3])))
            Reject();
        IReadOnlyList<PublishedXml>[] lists = [p.XmlFiles, p.IssuedXml, p.ReceivedXml, p.AcceptedXml];
        foreach (var list in lists)
        {
            if (list.Select(x => x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count)
                Reject();
            foreach (var x in list)
            {
                if (!sources.ContainsKey(x.Uuid))
                    Reject();
                // A path must sit directly in one of the allowed folders and its file name must be
                // the UUID plus ".xml".
                if (x.Path is not null && (!allowed.Any(a => SamePath(Path.GetDirectoryName(x.Path), a))
                    || !StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileName(x.Path), x.Uuid + ".xml")))
                    Reject();
            }
        }
        // Confirms a listed file on disk: it must be readable, within the size limit, hash to the
        // recorded value, parse with the same UUID, and either equal the variant's hash or be
        // importer-equivalent to it; conflict entries and entries without a path return false.
        bool VariantOrStored(PublishedXml x)
        {
            if (x.Path is null || x.Status.StartsWith("Conflicto", StringComparison.Ordinal) || !variants.TryGetValue(x.Uuid, out var v))
                return false;
            try
            {
                using var f = new FileStream(SubmissionStoragePath.Check(x.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
                if (f.Length is < 1 or > CfdiReader.MaxFileBytes)
                    return false;
                // The cast cannot overflow because the length was just bounded by MaxFileBytes.
                var bytes = new byte[(int)f.Length];
                f.ReadExactly(bytes);
                if (Convert.ToHexString(SHA256.HashData(bytes)) != x.Hash)
                    return false;
                var document = new CfdiReader().Read(bytes);
                return StringComparer.OrdinalIgnoreCase.Equals(document.Uuid, x.Uuid)
                    && (x.Hash == v.Sha256 || ImporterXmlIdentity.Equivalent(bytes, v.CopyXml()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException or ArgumentException)
            {
                return false;
            }
        }
        foreach (var x in p.XmlFiles.Concat(p.AcceptedXml))
        {
            if (!sources.TryGetValue(x.Uuid, out var sourceHash))
                Reject();
            // A recorded source hash must equal the variant's; without one, the stored file itself
            // has to verify.
            if (x.SourceHash is null ? !VariantOrStored(x) : x.SourceHash != sourceHash)
                Reject();
        }
        foreach (var x in p.AcceptedXml)
        {
            // Every accepted entry must duplicate an XmlFiles entry with the same UUID, hash and
            // path.
            if (!p.XmlFiles.Any(v => StringComparer.OrdinalIgnoreCase.Equals(v.Uuid, x.Uuid) && v.Hash == x.Hash && SamePath(v.Path, x.Path)))
                Reject();
        }
        foreach (var x in p.IssuedXml.Concat(p.ReceivedXml))
        {
            // Issued and received entries need a matching XmlFiles UUID whose hash agrees, or
            // whose stored files both verify against the variant.
            if (!p.XmlFiles.Any(v => StringComparer.OrdinalIgnoreCase.Equals(v.Uuid, x.Uuid)
                && (x.SourceHash is null ? VariantOrStored(x) : v.Hash == x.SourceHash)
                && (v.Hash == x.Hash || (VariantOrStored(v) && VariantOrStored(x)))))
                Reject();
        }
        if (p.ExcelPath is not null && !SamePath(Path.GetDirectoryName(p.ExcelPath), Path.Combine(root, "Excel"))
            || p.ManifestPath is not null && !SamePath(Path.GetDirectoryName(p.ManifestPath), protectedFolder) && !SamePath(Path.GetDirectoryName(p.ManifestPath), root)
            || p.Pdf is not null && p.Pdf.Items.Any(x =>
                !sources.ContainsKey(x.Uuid) || x.Paths.Any(p => !SubmissionStoragePath.Check(p).StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))))
            Reject();
    }
}
