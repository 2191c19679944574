/*
 * Imports one CFDI XML file into a dossier and records what happened. Import hashes the bytes,
 * parses them and rejects CFDI 3.3. An already-known UUID is then classed as an exact duplicate,
 * an equivalent variant or a conflict. Otherwise the per-dossier count and size limits are checked
 * before the document is stored with its findings. Parse and range errors become a "No importado"
 * outcome instead of escaping. Every handled path then runs RepReconciliation.Refresh and Record,
 * which appends the outcome, logs it with its hash and refreshes coverage review.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

public sealed class ImportService
{
    public const int MaxDocuments = 2000;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. It is checked against the stored original XML of all documents
    /// plus the incoming file.
    /// </summary>
    public const long MaxXmlBytes = 64L * 1024 * 1024;
    private readonly CfdiReader reader = new();

    public ImportOutcome Import(Dossier dossier, string fileName, byte[] bytes, string actor)
    {
        // Only the file name part is kept, so directory segments never reach outcomes or the log.
        var safeName = Path.GetFileName(fileName);
        // The hash is taken before parsing, so even rejected files carry their SHA-256 in the
        // outcome and log.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        ImportOutcome outcome;
        try
        {
            var document = reader.Read(bytes);
            if (Cfdi33View.IsVersion33(document))
            {
                // CFDI 3.3 is shown in the Excel and the PDF, but the
                // pre-check and calculators work only with CFDI 4.0, which is
                // why v3.3 is not added to a dossier.
                throw new FormatException(
                    "CFDI 3.3: el Importador lo incluye en el Excel y el PDF; la precarga y las " +
                    "calculadoras trabajan sólo con CFDI 4.0 (tablas 2025 y 2026), por eso no se agregó.");
            }
            // Identity is the UUID alone. The first stored document with an equal UUID string
            // decides the duplicate or conflict branch.
            var existing = dossier.Documents.FirstOrDefault(x => x.Document.Uuid == document.Uuid);
            if (existing is not null)
            {
                if (existing.Sha256 == hash)
                {
                    outcome = new ImportOutcome(safeName, "Duplicado", "El mismo UUID y contenido ya existen; no se agregó otro registro.", hash);
                }
                else if (SameXmlContent(existing.OriginalXml, bytes))
                {
                    // The stored record stays untouched; only this outcome carries the new
                    // variant's hash.
                    outcome = new ImportOutcome(
                        safeName,
                        "Duplicado",
                        "Mismo UUID y datos XML completos; solo cambia formato/prefijos/orden de atributos. Se conserva el original y se registra el hash de la variante, sin otro registro.",
                        hash);
                }
                else
                {
                    // At most one UUID_CONFLICTO finding is added per document, however many
                    // conflicting files arrive.
                    if (!existing.Findings.Any(x => x.Code == "UUID_CONFLICTO"))
                    {
                        existing.Findings.Add(new Finding(
                            "UUID_CONFLICTO",
                            "Se intentó importar otro archivo con el mismo UUID y contenido diferente. Requiere verificación.",
                            true));
                    }
                    // The existing document's review goes back to Pendiente with a reason naming
                    // the conflict.
                    dossier.SetReview(document.Uuid, ReviewState.Pendiente, "Se detectó otro contenido para el mismo UUID.", actor);
                    outcome = new ImportOutcome(
                        safeName,
                        "Conflicto UUID",
                        "UUID existente con bytes diferentes: se conserva el primero y se bloquea su revisión; el hash del intento queda registrado.",
                        hash);
                }
            }
            else if (dossier.Documents.Count >= MaxDocuments ||
                     dossier.Documents.Sum(x => x.OriginalXml.LongLength) + bytes.LongLength > MaxXmlBytes)
            {
                // Limits are checked only for new UUIDs, so duplicates are still reported at the
                // limit. Example: 1,999 documents totalling 60 MiB plus a 5 MiB file gives 65 MiB,
                // which exceeds 64 MiB and is refused.
                outcome = new ImportOutcome(
                    safeName,
                    "Límite del prototipo",
                    "Límite por expediente: 2,000 comprobantes o 64 MB de XML. Este archivo no se agregó.",
                    hash);
            }
            else
            {
                // ToList makes a new list, so the findings added below do not change
                // document.Findings.
                var findings = document.Findings.ToList();
                if (document.Direction(dossier.Profile) == "RFC ajeno")
                    findings.Add(new Finding("RFC_AJENO", "El RFC del expediente no es emisor ni receptor de este CFDI.", true));
                if (!dossier.Profile.Contains(document.IssuedAt))
                    findings.Add(new Finding(
                        "FUERA_PERIODO",
                        "Fecha de emisión fuera del periodo de revisión. La fecha de emisión no determina por sí sola el periodo fiscal.",
                        false));
                // ToArray stores a copy, so later changes to the caller's array do not alter the
                // kept original.
                dossier.Documents.Add(new ImportedDocument
                {
                    FileName = safeName,
                    Sha256 = hash,
                    OriginalXml = bytes.ToArray(),
                    Document = document,
                    Findings = findings
                });
                outcome = new ImportOutcome(safeName, "Importado", $"{document.Uuid} · {findings.Count} incidencia(s) · Pendiente de revisión", hash);
            }
        }
        catch (Exception ex) when (ex is XmlException or FormatException or OverflowException)
        {
            // XmlException text is replaced by a fixed message, while FormatException messages,
            // including the CFDI 3.3 one, pass through. Other exception types leave the method
            // without reconciliation or Record.
            outcome = new ImportOutcome(safeName, "No importado",
                ex is XmlException ? "XML ilegible o inseguro (DTD y entidades externas no permitidos)." :
                ex is OverflowException ? "Valores fuera de rango." : ex.Message, hash);
        }
        // Reconcile cross-document facts on every import outcome, success or
        // rejection, before the log entry.
        RepReconciliation.Refresh(dossier, actor);
        Record(dossier, outcome, actor);
        return outcome;
    }

    public static void Record(Dossier dossier, ImportOutcome outcome, string actor)
    {
        // Appending comes before logging and the coverage refresh, so the refresh sees this
        // outcome in dossier.Outcomes.
        dossier.Outcomes.Add(outcome);
        dossier.Log("Importación: " + outcome.Status, outcome.FileName, outcome.Detail + " | SHA-256: " + outcome.Hash, actor);
        // Recompute coverage review on every outcome.
        CoverageReviewLedger.Refresh(dossier, actor);
    }

    /// <summary>
    /// The comparison ignores whitespace-only text, namespace declarations and attribute order.
    /// Prefixes may differ only where they map to the same namespace URI, because element and
    /// attribute names compare by namespace and local name.
    /// </summary>
    private static bool SameXmlContent(byte[] first, byte[] second)
    {
        static XElement Read(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes);
            // DTDs are prohibited, no resolver is used and the character count is capped at
            // CfdiReader.MaxFileBytes, so hostile XML fails as XmlException.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = CfdiReader.MaxFileBytes,
                IgnoreWhitespace = true
            };
            using var reader = XmlReader.Create(stream, settings);
            var root = XDocument.Load(reader).Root ?? throw new XmlException("XML sin raíz.");
            return Normalize(root, 0);
        }
        return XNode.DeepEquals(Read(first), Read(second));
    }

    /// <summary>
    /// Namespace declarations are dropped and the remaining attributes are sorted ordinally by
    /// their "{namespace}local" string, so y="1" x="2" becomes x="2" y="1". Text and other
    /// non-element nodes are kept unchanged. Nesting deeper than 128 levels throws.
    /// </summary>
    internal static XElement Normalize(XElement node, int depth)
    {
        if (depth > 128) throw new XmlException("XML demasiado profundo.");
        return new XElement(node.Name,
            node.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString(), StringComparer.Ordinal)
                .Select(a => new XAttribute(a.Name, a.Value)),
            node.Nodes().Select(n => n is XElement child ? (object)Normalize(child, depth + 1) : n));
    }
}
