/*
 * Supports a batch run over many RFCs. It reads a credential list from an .xlsx workbook, keeps
 * per-row state for checking and hand-off, times the phases of the run, and words the completion
 * messages. SatBatchExcelReader.Read opens the package under size, macro and DTD limits and maps
 * header names to columns. It returns one SatBatchExcelRow per non-blank line, rejecting invalid
 * or repeated RFCs. Each row keeps an optional password in a read-only SecureString. Validate
 * turns a selected row into a GeneralSatBatchCredential, and TakeCredential hands that credential
 * to the caller. SatBatchMetrics gathers phase durations under a lock through disposable tickets
 * and can save them as JSON.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security;
using System.IO.Compression;
using System.Xml;
using Microsoft.Win32;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class SatBatchCompletion
{
    internal const string Finished = "Proceso finalizado\nDetalles por RFC";
    internal static string Describe(IReadOnlyList<GeneralSatBatchProgress> progress, int total)
        => Finished;
    /// <summary>
    /// The text always starts with the finished header; a null reason, or any reason not listed,
    /// gets the generic stop message.
    /// </summary>
    internal static string Stopped(SatBatchStopReason? reason) => "Proceso finalizado\nDetalles por RFC\n" + (reason switch
    {
        SatBatchStopReason.UserStop => "Proceso detenido por solicitud del usuario. Se conservaron los archivos ya guardados.",
        SatBatchStopReason.WindowsLocked or SatBatchStopReason.WindowsLoggedOff
            => "Proceso detenido al bloquear o cerrar la sesión de Windows. Se conservaron los archivos ya guardados.",
        SatBatchStopReason.WindowClosed => "Proceso detenido al cerrar la ventana. Se conservaron los archivos ya guardados.",
        _ => "El proceso se detuvo o terminó el tiempo disponible. Se conservaron los archivos ya guardados."
    });
}

internal static class SatBatchExcelReader
{
    /// <summary>
    /// S is the SpreadsheetML main namespace, R the relationship-id attribute namespace, P the
    /// package relationships namespace and C the content-types namespace.
    /// </summary>
    static readonly System.Xml.Linq.XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly System.Xml.Linq.XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly System.Xml.Linq.XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly System.Xml.Linq.XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// The workbook file is limited to 2 MiB, each part to 2 MiB once expanded, and all declared
    /// expanded sizes together to 8 MiB.
    /// </summary>
    const long FileLimit = 2 * 1024 * 1024;
    const long ExpandedLimit = 8 * 1024 * 1024;
    const long PartLimit = 2 * 1024 * 1024;

    /// <summary>
    /// Joins plain "t" children and the "t" inside rich-text runs "r" in document order; an item
    /// with runs "AB" and "C" reads as "ABC". Other children are left out.
    /// </summary>
    static string Text(System.Xml.Linq.XElement parent) => string.Concat(parent.Elements()
        .Where(x => x.Name == S + "t" || x.Name == S + "r")
        .SelectMany(x => x.Name == S + "t" ? [x] : x.Elements(S + "t"))
        .Select(x => x.Value));
    /// <summary>
    /// The match is exact after trimming and upper-casing, so " rfc " matches "RFC" but "RFC
    /// emisor" does not.
    /// </summary>
    static bool Header(string value, params string[] choices) => choices.Contains(value.Trim().ToUpperInvariant(), StringComparer.Ordinal);

    /// <summary>
    /// Carries a message meant for the user; the catch in Read turns it into an
    /// InvalidDataException with the same text.
    /// </summary>
    sealed class InputError(string message) : Exception(message);

    /// <summary>
    /// Reads the first worksheet of a workbook without macros: a header row naming RFC,
    /// certificate, key and, optionally, password, then one row per RFC. A row with an invalid or
    /// repeated RFC comes back rejected with its reason; no e.firma file is opened here.
    /// </summary>
    internal static SatBatchExcelRow[] Read(string path, CancellationToken token)
    {
        // Declared outside the try so the catch can dispose rows that were already built and may
        // hold passwords.
        var rows = new List<SatBatchExcelRow>();
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length is <= 0 or > FileLimit) throw new InputError("El libro está vacío o supera 2 MiB.");
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);
            // Declared sizes are checked before any part is expanded, and again while reading.
            if (zip.Entries.Any(e => e.Length > PartLimit) || zip.Entries.Sum(e => e.Length) > ExpandedLimit)
                throw new InputError("El libro excede el tamaño admitido al descomprimirse.");
            var types = Part(zip, "[Content_Types].xml") ?? throw new InputError("El archivo no es un libro .xlsx.");
            // Macros are refused if any entry ends in vbaProject.bin or any content-type override
            // mentions macroEnabled.
            if (zip.Entries.Any(e => e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)) ||
                types.Descendants(C + "Override").Any(x => ((string?)x.Attribute("ContentType"))?.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) == true))
                throw new InputError("El libro contiene macros; guarda una copia .xlsx sin macros.");
            var workbook = Part(zip, "xl/workbook.xml") ?? throw new InputError("El archivo no es un libro .xlsx.");
            // Only the first sheet element in workbook order is used, through its relationship id.
            var sheetId = (string?)workbook.Descendants(S + "sheet").FirstOrDefault()?.Attribute(R + "id") ?? throw new InputError("El libro no tiene hojas.");
            var target = Part(zip, "xl/_rels/workbook.xml.rels")?.Elements(P + "Relationship")
                .FirstOrDefault(x => (string?)x.Attribute("Id") == sheetId)?.Attribute("Target")?.Value ?? throw new InputError("No se encontró la primera hoja del libro.");
            // A leading "/" marks a path from the package root; otherwise the target is relative
            // to "xl/", so "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            var sheet = Part(zip, target.StartsWith('/') ? target[1..] : "xl/" + target) ?? throw new InputError("No se encontró la primera hoja del libro.");
            // Shared strings are indexed by position; without the part, a shared-string cell
            // indexes an empty array and ends in the generic read error.
            var shared = Part(zip, "xl/sharedStrings.xml")?.Elements(S + "si").Select(Text).ToArray() ?? [];
            string Value(System.Xml.Linq.XElement cell) => (string?)cell.Attribute("t") switch
            {
                "s" => shared[int.Parse(cell.Element(S + "v")?.Value ?? "", System.Globalization.CultureInfo.InvariantCulture)],
                "inlineStr" => cell.Element(S + "is") is { } inline ? Text(inline) : "",
                _ => cell.Element(S + "v")?.Value ?? ""
            };
            // Cells are placed by their reference, so a blank cell that Excel leaves out does not
            // shift the columns after it: "C7" is column 3.
            static int Column(string reference) => reference.TakeWhile(char.IsAsciiLetter).Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1);
            // A row without "r" gets number 0, and a cell without "r" gets column 0. Two cells
            // with the same column in one row make ToDictionary throw ArgumentException, which is
            // reported as the generic read error.
            var table = sheet.Descendants(S + "row").Select(row => (
                Number: int.Parse((string?)row.Attribute("r") ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                Cells: row.Elements(S + "c").ToDictionary(c => Column((string?)c.Attribute("r") ?? ""), Value))).ToArray();
            // Only the first 20 rows are searched for a cell that is exactly "RFC". If none is
            // found, header is the default tuple: Cells is null, so every Find returns 0.
            var header = table.Take(20).FirstOrDefault(r => r.Cells.Values.Any(v => Header(v, "RFC")));
            // Returns the column of the first cell matching any of the names, or 0 when there is
            // none; column 0 means "absent" elsewhere in Read.
            int Find(params string[] names) => header.Cells?.FirstOrDefault(c => Header(c.Value, names)).Key ?? 0;
            int rfc = Find("RFC"), certificate = Find("CERTIFICADO", "CER", ".CER", "CERTIFICADO .CER", "RUTA CERTIFICADO", "RUTA CER"),
                key = Find("LLAVE", "KEY", ".KEY", "LLAVE .KEY", "LLAVE PRIVADA", "RUTA LLAVE", "RUTA KEY"),
                password = Find("CONTRASEÑA", "CONTRASENA", "PASSWORD", "CONTRASEÑA DE LA LLAVE");
            // A missing password column stays 0, and Cell then yields "" for every row.
            if (rfc == 0 || certificate == 0 || key == 0)
                throw new InputError("El libro necesita encabezados RFC, Certificado y Llave; Contraseña es opcional.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Data rows are chosen by their "r" number above the header's, not by their position
            // in the XML.
            foreach (var line in table.Where(r => r.Number > header.Number))
            {
                token.ThrowIfCancellationRequested();
                string Cell(int column) => column == 0 ? "" : line.Cells.GetValueOrDefault(column, "");
                // A row whose four cells are all blank is skipped and does not count toward the
                // limit.
                if (new[] { rfc, certificate, key, password }.All(c => Cell(c).Trim().Length == 0)) continue;
                // The check runs before adding, so the 101st non-blank row fails the whole
                // workbook, and the catch disposes the 100 rows already built.
                if (rows.Count == 100) throw new InputError("El libro tiene más de 100 filas de RFC; divide la lista.");
                // The RFC is trimmed and upper-cased and the paths are trimmed; the password is
                // kept exactly as written.
                var row = new SatBatchExcelRow(line.Number, Cell(rfc).Trim().ToUpperInvariant(), Cell(certificate).Trim(), Cell(key).Trim(), Cell(password));
                rows.Add(row);
                // An invalid RFC is never added to seen, so it cannot mark a later valid row as
                // repeated.
                try { SatDownloadQuery.ValidateRfc(row.Rfc); }
                catch (ArgumentException) { row.Reject("RFC inválido; corrige esta fila en el libro."); continue; }
                // The first row with an RFC stays selectable; each later row with the same RFC
                // stays in the result but is rejected and deselected.
                if (!seen.Add(row.Rfc)) row.Reject("RFC repetido en el libro; se usa sólo su primera fila.");
            }
            if (rows.Count == 0) throw new InputError("El libro no tiene filas de RFC debajo de los encabezados.");
            return rows.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation skips this block because of the filter.
            foreach (var row in rows) row.Dispose();
            if (ex is InputError) throw new InvalidDataException(ex.Message);
            // Known parse and I/O failures become one generic message; any other exception is
            // rethrown unchanged.
            if (ex is InvalidDataException or IOException or XmlException or FormatException or OverflowException or IndexOutOfRangeException or ArgumentException or UnauthorizedAccessException)
                throw new InvalidDataException("No se pudo leer el libro; ábrelo en Excel y guárdalo de nuevo como .xlsx sin macros.");
            throw;
        }
    }

    /// <summary>
    /// One part of the package, parsed without DTDs; a part that expands past PartLimit is
    /// refused even when its declared size was smaller.
    /// </summary>
    static System.Xml.Linq.XElement? Part(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        // A missing part yields null, and each caller chooses its own error or default.
        if (entry is null) return null;
        using var stream = entry.Open();
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = stream.Read(chunk)) > 0;)
        {
            // The limit is checked on the bytes actually decompressed, so a part whose declared
            // size is smaller than its real size still stops at 2 MiB.
            if (buffer.Length + read > PartLimit) throw new InputError("Una parte del libro excede el tamaño admitido.");
            buffer.Write(chunk, 0, read);
        }
        buffer.Position = 0;
        // DTDs are prohibited and no resolver is set, so no external content is loaded while
        // parsing.
        using var reader = XmlReader.Create(buffer, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return System.Xml.Linq.XElement.Load(reader);
    }
}

/// <summary>
/// One workbook line. It is created selected and unchecked, and can be rejected for good,
/// re-checked after path changes, and emptied by TakeCredential or Dispose. Every change raises
/// PropertyChanged.
/// </summary>
internal sealed class SatBatchExcelRow : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Set only when the cell had a password; it is made read-only right after it is filled.
    /// </summary>
    SecureString? secret;
    /// <summary>
    /// Owned by the row until TakeCredential hands it over; Invalidate and Dispose release it.
    /// </summary>
    GeneralSatBatchCredential? validated;
    bool selected = true;
    bool rejected;
    internal SatBatchExcelRow(int excelRow, string rfc, string certificatePath, string keyPath, string password)
    {
        ExcelRow = excelRow;
        Rfc = rfc;
        CertificatePath = certificatePath;
        KeyPath = keyPath;
        if (password.Length > 0)
        {
            secret = new SecureString();
            foreach (char c in password) secret.AppendChar(c);
            secret.MakeReadOnly();
        }
    }
    public int ExcelRow { get; }
    public string Rfc { get; }
    public string CertificatePath { get; private set; }
    public string KeyPath { get; private set; }
    public string PasswordStatus => secret is { Length: > 0 } ? "Proporcionada (oculta)" : "Vacía: capturar en la aplicación";
    /// <summary>
    /// Changing the selection keeps any existing validation.
    /// </summary>
    public bool Selected
    {
        get => selected;
        set { selected = value; Changed(); }
    }
    internal bool CanAccept => validated is not null && !rejected;
    public string State { get; private set; } = "Pendiente de comprobación local";
    /// <summary>
    /// State is set after Invalidate because Invalidate resets it to the pending text.
    /// </summary>
    internal void Reject(string message)
    { rejected = true; selected = false; Invalidate(); State = message; Changed(); }
    /// <summary>
    /// A new path drops the earlier check, so the row must pass Validate again before it can be
    /// accepted.
    /// </summary>
    internal void SetPath(bool certificate, string path)
    { if (certificate) CertificatePath = path; else KeyPath = path; Invalidate(); Changed(); }
    void Invalidate() { validated?.Dispose(); validated = null; State = "Pendiente de comprobación local"; }
    /// <summary>
    /// Local check of one selected row, without the SAT: the certificate must be current and carry
    /// the row's RFC, and with a password the pair must open. A batch already prepared accepts only
    /// its own RFCs; a new list only RFCs it does not hold yet.
    /// </summary>
    internal void Validate(string[] existing, bool savedBatch, DateTimeOffset now, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Rejected or unselected rows return before Invalidate, so their current state is left as
        // it is.
        if (rejected || !selected) return;
        Invalidate();
        try
        {
            // For an open batch the RFC must already be listed; for a new list it must not be.
            // Both other combinations throw.
            if (savedBatch != existing.Contains(Rfc, StringComparer.Ordinal))
                throw new InvalidDataException(savedBatch ? "El RFC no pertenece al lote abierto." : "El RFC ya está en la lista del lote.");
            var certificate = BatchLocalInputPath.Resolve(CertificatePath, ".cer");
            var key = BatchLocalInputPath.Resolve(KeyPath, ".key");
            if (GeneralSatWorkspace.ReadCertificate(certificate, now).Rfc != Rfc)
                throw new InvalidDataException("El certificado corresponde a otro RFC.");
            // With a password the certificate and key are opened together and closed at once.
            // Without one, only the key size is checked, from 1 byte up to 32768 bytes.
            if (secret is { Length: > 0 }) { using (SatDesktopDownload.OpenCredential(certificate, key, Rfc, secret, now)) { } }
            else if (new FileInfo(key).Length is <= 0 or > 32768) throw new InvalidDataException("Llave vacía o superior al límite local de 32 KiB.");
            // A last cancellation check, so a cancelled run does not leave a validated credential
            // behind.
            token.ThrowIfCancellationRequested();
            validated = new GeneralSatBatchCredential(Rfc, certificate, key, secret);
            State = secret is { Length: > 0 } ? "Comprobada; lista para aceptar" : "Archivos comprobados; captura la contraseña en la fila";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Only InvalidDataException messages are shown as they are; crypto, path and I/O
            // failures get one generic hint. validated stays null either way.
            State = "No se aceptará: " + (ex is InvalidDataException ? ex.Message : "revisa certificado, llave y contraseña.");
        }
        Changed();
    }
    /// <summary>
    /// Hands the credential to the caller, who then owns it; the row drops its reference and
    /// password, so CanAccept becomes false.
    /// </summary>
    internal GeneralSatBatchCredential TakeCredential()
    {
        if (!CanAccept) throw new InvalidOperationException("La fila no está comprobada.");
        var result = validated!;
        validated = null;
        secret?.Dispose();
        secret = null;
        Changed();
        return result;
    }
    public void Dispose() { validated?.Dispose(); validated = null; secret?.Dispose(); secret = null; Changed(); }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null property name tells listeners that every property may have changed.
    /// </summary>
    void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    public override string ToString() => "Fila Excel de credenciales (contenido omitido)";
}

internal sealed record SatBatchTiming(string Phase, int Calls, double Milliseconds);

/// <summary>
/// Adds up call counts and milliseconds per phase name under one lock, so tickets can close on any
/// thread.
/// </summary>
internal sealed class SatBatchMetrics
{
    readonly object gate = new();
    readonly Dictionary<string, (int Calls, double Ms)> times = new(StringComparer.Ordinal);
    /// <summary>
    /// Time runs from this call until the ticket is disposed, so callers wrap a phase in a using.
    /// </summary>
    internal IDisposable Measure(string phase) => new Ticket(this, phase);
    internal void Add(string phase, double ms)
    { lock (gate) { var c = times.GetValueOrDefault(phase); times[phase] = (c.Calls + 1, c.Ms + ms); } }
    /// <summary>
    /// Millisecond totals are rounded to three decimals and phases are sorted by ordinal name.
    /// </summary>
    internal SatBatchTiming[] Snapshot()
    { lock (gate) return times.Select(p => new SatBatchTiming(p.Key, p.Value.Calls, Math.Round(p.Value.Ms, 3))).OrderBy(p => p.Phase, StringComparer.Ordinal).ToArray(); }
    internal void Clear() { lock (gate) times.Clear(); }
    /// <summary>
    /// Returns false instead of throwing on I/O, access, security or argument errors. The file name
    /// combines a UTC timestamp with a GUID, so saves made in the same second do not collide.
    /// </summary>
    internal bool Save(string folder)
    {
        try
        {
            folder = SubmissionStoragePath.Check(folder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "LoteMetricas-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json"),
                System.Text.Json.JsonSerializer.Serialize(new { version = 1, phases = Snapshot(), note = "Aggregate phase durations and call counts; no RFC, paths, tokens or credentials." }));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { return false; }
    }
    sealed class Ticket(SatBatchMetrics owner, string phase) : IDisposable
    {
        SatBatchMetrics? parent = owner; string name = phase; readonly Stopwatch timer = Stopwatch.StartNew(); bool closed;
        /// <summary>
        /// The closed flag makes a second Dispose add nothing, so each ticket counts once.
        /// </summary>
        public void Dispose()
        { if (closed) return; closed = true; timer.Stop(); parent!.Add(name, timer.Elapsed.TotalMilliseconds); }
    }
}
