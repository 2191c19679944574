/*
 * Loads a preload folder's XML into a dossier plus a list of platform retention documents, then
 * decides which documents, issues and file outcomes bear on a tax concept for the taxpayer's
 * period. PreloadFolderReader walks the folder tree once. It sends CFDI to the import service and
 * retention documents through PreloadRetentionReader, and records an outcome for each XML file it
 * handles. PreloadIssueScope works from a paper's context, dossier, cash rows, issues and year
 * capture. It caches parsed roots per UUID and linked invoice sets per concept. Its relevance
 * tests limit dates to a month window that runs from First(concept) to the taxpayer month.
 */
using System.Globalization;
using System.Xml.Linq;
using ControlCfdiFiscal.Core.Resico;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public sealed record PreloadFolderData(Dossier Dossier, IReadOnlyList<PreloadRetention> Retentions);
public static class PreloadFolderReader
{
    /// <summary>
    /// Rebuilds an element tree with namespace declarations dropped and attributes sorted by name,
    /// so two documents that differ only in attribute order or prefix choice compare equal under
    /// XNode.DeepEquals.
    /// </summary>
    private static XElement Normalize(XElement e) => new(e.Name, e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString(), StringComparer.Ordinal).Select(a => new XAttribute(a.Name, a.Value)), e.Nodes().Select(n => n is XElement child ? Normalize(child) : n));

    /// <summary>
    /// Reads every XML under the folder for one preload context: CFDI go into the dossier through
    /// the import service and platform retention documents (Retenciones 1.0/2.0) into their own
    /// list. Each file leaves an outcome; nothing is read from the SAT.
    /// </summary>
    public static PreloadFolderData Read(string folder, PreloadContext context, CancellationToken token)
    {
        // Validation runs before anything touches the disk, so an invalid context produces no
        // outcomes at all.
        context.Validate();
        var dossier = new Dossier { Profile = context.Taxpayer };
        var import = new ImportService();
        var retentions = new List<PreloadRetention>();
        // Every outcome written here is tagged with the "Precarga" source, the same tag passed to
        // the CFDI import.
        void Record(string name, string status, string detail, string hash = "") => ImportService.Record(dossier, new(name, status, detail, hash), "Precarga");
        // An explicit stack instead of recursion, so deep folder trees cannot overflow the call
        // stack; entries are sorted so every run imports in the same order.
        var pending = new Stack<string>(); pending.Push(folder); var seen = 0;
        while (pending.Count > 0)
        {
            // Files of a folder are handled as they are listed, and subfolders are only pushed.
            // Because the stack pops the last push first, sibling subfolders are visited in
            // reverse sorted order after the current folder's files.
            token.ThrowIfCancellationRequested(); var current = pending.Pop();
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(current).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    // The counter covers files and folders alike across the whole walk, and it
                    // includes non-XML files. When it reaches 12,000, one coverage outcome is
                    // recorded and the partial dossier and retentions are returned.
                    if (++seen > 12000) { Record("Carpeta", "Límite de recorrido", "Se detuvo en 12,000 entradas; cobertura incompleta."); return new(dossier, retentions); }
                    // If reading attributes fails with an I/O or access error, the outer catch
                    // handles it: the rest of this folder is abandoned and recorded as an unread
                    // folder.
                    var attributes = File.GetAttributes(entry);
                    // Linked folders are never descended into, which also keeps the walk from looping.
                    if ((attributes & FileAttributes.ReparsePoint) != 0) { Record(Path.GetFileName(entry), "Omitido", "Enlace o punto de reanálisis: revisar por separado."); continue; }
                    // This test must follow the reparse check, since a linked folder carries both
                    // flags.
                    if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); continue; }
                    // Files without an .xml extension are skipped and leave no outcome.
                    if (!Path.GetExtension(entry).Equals(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    // Read and parse failures are recorded for this file only, and the walk goes
                    // on. Cancellation and any other exception type propagate to the caller.
                    try
                    {
                        // Size is checked from file metadata before any bytes are loaded.
                        if (new FileInfo(entry).Length > CfdiReader.MaxFileBytes) { Record(Path.GetFileName(entry), "No importado", "XML supera 10 MB."); continue; }
                        var bytes = File.ReadAllBytes(entry);
                        // Only retention documents continue past here; every other XML, including
                        // one that fails the root check, goes to the CFDI import with the bytes
                        // already read.
                        if (!IsRetention(bytes)) { import.Import(dossier, entry, bytes, "Precarga"); continue; }
                        // The hash is uppercase hex of SHA-256 over the raw bytes, attached to
                        // every outcome of this retention so Blocks can match outcomes to
                        // documents by hash.
                        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                        var retention = PreloadRetentionReader.Read(entry, bytes);
                        var document = retention.Document;
                        // A retention is kept when the taxpayer is either its issuer or its
                        // receiver; both comparisons are exact and case-sensitive.
                        if (document.IssuerRfc != context.Taxpayer.Rfc && document.ReceiverRfc != context.Taxpayer.Rfc)
                        { Record(document.FileName, "No importado", "Retenciones de otro RFC; no se integran.", hash); continue; }
                        // The same UUID is kept once: equal content (attribute order and prefixes
                        // aside) is a duplicate, other content a conflict that keeps the first file.
                        var existing = retentions.FirstOrDefault(r => r.Document.Uuid == document.Uuid);
                        // The UUID lookup above uses ordinal equality, so UUIDs that differ only
                        // in letter case are treated as different documents.
                        if (existing is null) { retentions.Add(retention); Record(document.FileName, "Importado", document.Uuid + " · retenciones plataformas · " + document.BlockingIssues.Count + " incidencia(s)", hash); }
                        else if (XNode.DeepEquals(Normalize(PreloadRetentionReader.Xml(existing.Document.OriginalXml)), Normalize(PreloadRetentionReader.Xml(bytes))))
                            Record(document.FileName, "Duplicado", "Mismas retenciones ya leídas; no se agregó otro registro.", hash);
                        else Record(document.FileName, "Conflicto UUID", "UUID de retenciones existente con contenido diferente: se conserva el primero.", hash);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Record(Path.GetFileName(entry), "No importado", "No se pudo leer; cobertura incompleta."); }
                    catch (Exception ex) when (ex is System.Xml.XmlException or FormatException) { Record(Path.GetFileName(entry), "No importado", ex is FormatException ? ex.Message : "XML ilegible o inseguro (DTD y entidades externas no permitidos)."); }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Record(Path.GetFileName(current), "Carpeta no leída", "Revisar acceso; cobertura incompleta."); }
        }
        // Reached once the stack is empty, meaning every reachable folder was listed or recorded
        // as unread.
        return new(dossier, retentions);
    }

    /// <summary>A retention document is told apart by its root element, before either reader parses it.</summary>
    private static bool IsRetention(byte[] bytes)
    {
        // Only the root's local name is tested, so any namespace is accepted. A parse failure
        // returns false, which sends the file down the CFDI import path.
        try { return PreloadRetentionReader.Xml(bytes).Name.LocalName == "Retenciones"; }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException) { return false; }
    }
}

/// <summary>
/// Answers, per concept ("ISR", "IVA", "NOMINA" and others), whether an issue, document or failed
/// file outcome affects the current period, and prepares a period-limited dossier for cash
/// calculations.
/// </summary>
internal sealed class PreloadIssueScope
{
    /// <summary>
    /// Namespaces of the payments (Pagos 2.0) and payroll (nómina 1.2) complements, used to find
    /// Pago and Nomina elements.
    /// </summary>
    private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20", N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// Pago captures the payment number from text such as "Pago 3"; Uuid matches any UUID-shaped
    /// token in issue details.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Pago = new("\\bPago (\\d+)\\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant), Uuid = new(@"\b[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// roots and linkedByConcept are lazy caches filled on first use. exclusions holds UUIDs whose
    /// source decision explicitly sets Include to false; a null Include does not exclude.
    /// </summary>
    private readonly PreloadPaper paper; private readonly PreloadYearCapture year; private readonly Dictionary<string, ImportedDocument> documents; private readonly Dictionary<string, XElement> roots; private readonly HashSet<string> exclusions; private readonly Dictionary<string, HashSet<string>> linkedByConcept;
    /// <summary>
    /// ToDictionary throws if two dossier documents share a UUID when case is ignored.
    /// </summary>
    public PreloadIssueScope(PreloadPaper paper, PreloadYearCapture year) { this.paper = paper; this.year = year; documents = this.paper.Dossier.Documents.ToDictionary(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase); roots = []; exclusions = this.year.SourceDecisions.Where(s => s.Include == false).Select(s => s.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase); linkedByConcept = []; }
    private PreloadContext C => paper.Context;
    private PreloadPeriodCapture Capture => year.Period(C.Taxpayer.Month);
    /// <summary>
    /// Each document's XML is parsed once per scope and reused by later relevance checks.
    /// </summary>
    private XElement Root(ImportedDocument e) => roots.TryGetValue(e.Document.Uuid, out var r) ? r : roots[e.Document.Uuid] = ResicoCashPaper.Xml(e);
    private bool Excluded(string id) => exclusions.Contains(id);
    /// <summary>
    /// Collects the invoice UUIDs of cash rows whose period month falls in the window. Only the
    /// text after the fifth character is parsed, so "2024-03" yields 3 and the year is not
    /// compared. The cache key is the concept alone, which works because First depends only on the
    /// concept.
    /// </summary>
    private HashSet<string> Linked(string concept, int first) => linkedByConcept.TryGetValue(concept, out var ids) ? ids : linkedByConcept[concept] = paper.Cash.Where(r => int.TryParse(r.Period.AsSpan(5), out var m) && m >= first && m <= C.Taxpayer.Month).Select(r => r.InvoiceUuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Start month of the window. NOMINA always uses the current month. IVA starts at the quarter
    /// start for quarterly Rental606 and otherwise at the current month. Any other concept starts
    /// at January for ResicoPf, Platform625, or Rental606 with RentalLastAnnual "Sí"; at the
    /// quarter start for quarterly Rental606 rent; and otherwise at the current month. Example:
    /// month 8 quarterly gives (7/3)*3+1 = 7.
    /// </summary>
    private int First(string concept) => concept == "NOMINA" ? C.Taxpayer.Month : concept == "IVA" ? (C.Profile == PreloadProfile.Rental606 && Capture.Choices.GetValueOrDefault("VatFrequency") == "Trimestral" ? ((C.Taxpayer.Month - 1) / 3 * 3) + 1 : C.Taxpayer.Month) : C.Profile is PreloadProfile.ResicoPf or PreloadProfile.Platform625 || (C.Profile == PreloadProfile.Rental606 && Capture.Choices.GetValueOrDefault("RentalLastAnnual") == "Sí") ? 1 : C.Profile == PreloadProfile.Rental606 && Capture.Choices.GetValueOrDefault("RentalFrequency") == "Trimestral" ? ((C.Taxpayer.Month - 1) / 3 * 3) + 1 : C.Taxpayer.Month;
    /// <summary>
    /// A missing date counts as inside the window. Otherwise the date must fall in the taxpayer
    /// year, between the first month and the current month inclusive.
    /// </summary>
    private bool Within(DateTime? date, int first) => !date.HasValue || (date.Value.Year == C.Taxpayer.Year && date.Value.Month >= first && date.Value.Month <= C.Taxpayer.Month);
    /// <summary>
    /// Payroll counts toward ISR only for RESICO or platform profiles, and then only when ISR comes
    /// from XML or no deduction override was typed.
    /// </summary>
    private bool PayrollDeducted => C.Profile is PreloadProfile.ResicoPf or PreloadProfile.Platform625 && (Capture.IsXml("ISR") || string.IsNullOrWhiteSpace(Capture.Fields.GetValueOrDefault("DeductionOverride")));
    /// <summary>
    /// Filters an issue detail down to the kept payments. A "PAGO_" detail naming a payment number
    /// outside the kept set, or a "REP_" detail whose UUIDs are all outside the kept related
    /// documents, is rejected. Details without a number or UUID always pass.
    /// </summary>
    private static bool Touches(string detail, IReadOnlySet<int> numbers, IReadOnlySet<string> ids) {
        if (detail.StartsWith("PAGO_", StringComparison.Ordinal) && Pago.Match(detail) is { Success: true } p && !numbers.Contains(int.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture))) return false;
        if (detail.StartsWith("REP_", StringComparison.Ordinal) && Uuid.Matches(detail).Select(m => m.Value).ToArray() is { Length: > 0 } ids2 && !ids2.Any(ids.Contains)) return false;
        return true;
    }
    private bool DocumentRelevant(ImportedDocument e, string concept, string detail = "") {
        var d = e.Document;
        if (Excluded(d.Uuid) || d.Direction(C.Taxpayer) == "RFC ajeno") return false;
        var first = First(concept);
        // Payroll is relevant only when issued by the taxpayer, for NOMINA or for deducted-payroll
        // ISR, and when the first Nomina payment date lies in the window.
        if (d.Type == "N") return d.IssuerRfc == C.Taxpayer.Rfc && (concept == "NOMINA" || concept == "ISR" && PayrollDeducted) && Within(Precarga601Extraction.Date(Root(e).Descendants(N + "Nomina").FirstOrDefault(), "FechaPago"), first);
        // Non-payroll documents never affect NOMINA. Received documents do not affect ISR for
        // RESICO or platform profiles, or for Rental606 when the 35% rental method is chosen.
        if (concept == "NOMINA" || concept == "ISR" && d.ReceiverRfc == C.Taxpayer.Rfc && (C.Profile is PreloadProfile.ResicoPf or PreloadProfile.Platform625 || C.Profile == PreloadProfile.Rental606 && Capture.Choices.GetValueOrDefault("RentalMethod") == "35%")) return false;
        var linked = Linked(concept, first);
        if (d.Type == "P") {
            var numbers = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var pays = Root(e).Descendants(P + "Pago").ToArray();
            // A payment is kept if its date is in the window, or if it precedes the end of the
            // current month and pays an invoice linked to this concept. The kept numbers are
            // 1-based, to match "Pago N" in details.
            for (var i = 0; i < pays.Length; i++) { var date = Precarga601Extraction.Date(pays[i], "FechaPago"); var related = pays[i].Elements(P + "DoctoRelacionado").Select(dr => Precarga601Extraction.A(dr, "IdDocumento")).ToArray(); if (!Within(date, first) && !(date < new DateTime(C.Taxpayer.Year, C.Taxpayer.Month, 1).AddMonths(1) && related.Any(linked.Contains))) continue; numbers.Add(i + 1); foreach (var id in related) ids.Add(id); }
            return numbers.Count > 0 && Touches(detail, numbers, ids);
        }
        // Only income and egress invoices reach the date test below.
        if (d.Type is not ("I" or "E")) return false;
        // A linked invoice is always relevant. Otherwise a PUE invoice is dated by its recorded
        // PUE payment date when one exists, and every other invoice by its issue date.
        return linked.Contains(d.Uuid) || Within(d.PaymentMethod == "PUE" ? year.SourceDecisions.FirstOrDefault(s => s.Uuid.Equals(d.Uuid, StringComparison.OrdinalIgnoreCase))?.PuePaymentDate ?? d.IssuedAt : d.IssuedAt, first);
    }
    public bool Relevant(PreloadIssue issue, string concept) {
        // Scope checks run first: Nómina issues reach only NOMINA, or ISR when payroll is
        // deducted; ISR/IVA issues never reach NOMINA; ISR issues reach only ISR.
        if (issue.Concept == "Nómina" && concept != "NOMINA" && !(concept == "ISR" && PayrollDeducted) || (issue.Concept == "ISR/IVA" && concept == "NOMINA" || issue.Concept == "ISR" && concept != "ISR")) return false;
        if (documents.TryGetValue(issue.Uuid, out var d)) return DocumentRelevant(d, concept, issue.Detail);
        // Retention issues count for any concept but NOMINA, provided the taxpayer is the
        // receiver, the period matches exactly and the UUID is not excluded.
        if (paper.Retentions.FirstOrDefault(r => r.Document.Uuid.Equals(issue.Uuid, StringComparison.OrdinalIgnoreCase)) is { } h) return concept != "NOMINA" && h.Document.ReceiverRfc == C.Taxpayer.Rfc && h.Document.Period == C.Taxpayer.Period && !Excluded(issue.Uuid);
        // Issues with no document and an unparsable period always count. Otherwise the first day
        // of the stated month must fall in the window.
        return !DateTime.TryParseExact(issue.Period, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodStart) || Within(periodStart, First(concept));
    }
    /// <summary>
    /// True when an excluded payroll CFDI issued by the taxpayer is paid in the current month; a
    /// missing payment date also counts.
    /// </summary>
    public bool HasExcludedPayroll => documents.Values.Any(e => e.Document.Type == "N" && e.Document.IssuerRfc == C.Taxpayer.Rfc && Excluded(e.Document.Uuid) && Within(Precarga601Extraction.Date(Root(e).Descendants(N + "Nomina").FirstOrDefault(), "FechaPago"), C.Taxpayer.Month));
    /// <summary>
    /// An outcome other than imported or duplicate blocks when its file maps to no dossier
    /// document, matched by hash when one was recorded and by file name otherwise, or when the
    /// matched document is relevant to the concept.
    /// </summary>
    public bool Blocks(string concept) => paper.Issues.Any(i => i.Blocking && Relevant(i, concept)) || paper.Dossier.Outcomes.Where(o => o.Status is not ("Importado" or "Duplicado")).Any(o => paper.Dossier.Documents.FirstOrDefault(d => o.Hash.Length > 0 ? d.Sha256 == o.Hash : d.FileName == o.FileName) is not { } d || DocumentRelevant(d, concept));
    internal static Dossier CashDossier(Dossier original) {
        // limit is the first day after the taxpayer month; for month 12 it rolls over to January
        // of the next year.
        var limit = new DateTime(original.Profile.Year, original.Profile.Month, 1).AddMonths(1); var history = Precarga601Scope.HistoryUntilPeriodEnd(original); var dossier = new Dossier { Profile = original.Profile };
        // Payment CFDI keep only payments that have no date or are dated before the limit. A CFDI
        // with payments but none kept is dropped entirely, and its findings are narrowed by
        // Touches on "Code: Message". Other documents keep every period finding.
        foreach (var e in original.Documents) { var findings = Precarga601Scope.FindingsForPeriod(e, history); if (e.Document.Type == "P") { var pays = ResicoCashPaper.Xml(e).Descendants(P + "Pago").ToArray(); var numbers = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); for (var i = 0; i < pays.Length; i++) { var date = Precarga601Extraction.Date(pays[i], "FechaPago"); if (date is { } day && day >= limit) continue; numbers.Add(i + 1); foreach (var doc in pays[i].Elements(P + "DoctoRelacionado")) ids.Add(Precarga601Extraction.A(doc, "IdDocumento")); } if (pays.Length > 0 && numbers.Count == 0) continue; findings = findings.Where(f => Touches($"{f.Code}: {f.Message}", numbers, ids)); } dossier.Documents.Add(new() { FileName = e.FileName, Sha256 = e.Sha256, OriginalXml = e.OriginalXml, Document = e.Document, Findings = findings.ToList() }); }
        return dossier;
    }
}
