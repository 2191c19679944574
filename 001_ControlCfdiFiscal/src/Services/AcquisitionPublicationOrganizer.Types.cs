/*
 * Holds the outcome of organizing one publication: positional values give the folder, Excel path,
 * batch, XML list, error and cancellation, and init-only properties add the issued/received split,
 * PDF, receipt and manifest data.
 */
using System.Collections.Generic;
using System.Linq;

namespace ControlCfdiFiscal.Services;

internal sealed record OrganizedPublication(string Folder, string ExcelPath, string ProtectedBatch, IReadOnlyList<PublishedXml> XmlFiles, string Error, bool WasCancelled)
{
    public PublicationBinding Binding { get; init; }
    /// <summary>
    /// XmlFolder defaults to the positional Folder unless an initializer sets it.
    /// </summary>
    public string XmlFolder{get;init;}=Folder; public string IssuedFolder{get;init;} public string ReceivedFolder{get;init;}
    public string ClassificationRfc{get;init;} public IReadOnlyList<PublishedXml> IssuedXml{get;init;}=[]; public IReadOnlyList<PublishedXml> ReceivedXml{get;init;}=[]; public int UnclassifiedXml{get;init;}
    public PdfPublication? Pdf{get;init;} public string ReceiptPath{get;init;} public string IntentPath{get;init;} public IReadOnlyList<PublishedXml> AcceptedXml{get;init;}=[]; public string ManifestPath{get;init;} public string ManifestSha256{get;init;} public string ExcelSha256{get;init;} public bool Reused{get;init;}
    /// <summary>
    /// Re-evaluated on each enumeration, yielding XmlFiles, then IssuedXml, then ReceivedXml.
    /// </summary>
    internal IEnumerable<PublishedXml> AllXml=>XmlFiles.Concat(IssuedXml).Concat(ReceivedXml);
    /// <summary>
    /// Ordinal, case-sensitive prefix test on each status.
    /// </summary>
    internal bool HasXmlConflict=>AllXml.Any(x=>x.Status.StartsWith("Conflicto",System.StringComparison.Ordinal));
}
