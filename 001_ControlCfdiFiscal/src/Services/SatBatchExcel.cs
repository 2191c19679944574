using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security;
using System.IO.Compression;
using System.Xml;
using Microsoft.Win32;

namespace ControlCfdiFiscal.Services;

internal static class SatBatchCompletion
{
    /// <summary>
    /// Describe and Stopped both begin with this exact text; Describe ignores its arguments.
    /// </summary>
    internal const string Finished = "Proceso finalizado\nDetalles por RFC";
    internal static string Describe(IReadOnlyList<GeneralSatBatchProgress> progress, int total)
        => Finished;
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
    static readonly System.Xml.Linq.XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly System.Xml.Linq.XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly System.Xml.Linq.XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly System.Xml.Linq.XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// The limits apply to the compressed file, to the total expanded size, and to each single part
    /// inside the package.
    /// </summary>
    const long FileLimit = 2 * 1024 * 1024;
    const long ExpandedLimit = 8 * 1024 * 1024;
    const long PartLimit = 2 * 1024 * 1024;

    /// <summary>
    /// Joins plain text and rich-text runs in document order and skips elements such as phonetic
    /// hints.
    /// </summary>
    static string Text(System.Xml.Linq.XElement parent) => string.Concat(parent.Elements()
        .Where(x => x.Name == S + "t" || x.Name == S + "r")
        .SelectMany(x => x.Name == S + "t" ? [x] : x.Elements(S + "t"))
        .Select(x => x.Value));
    /// <summary>
    /// Compares after trimming and ordinal upper-casing, so choices must be passed already
    /// upper-case.
    /// </summary>
    static bool Header(string value, params string[] choices) => choices.Contains(value.Trim().ToUpperInvariant(), StringComparer.Ordinal);

    sealed class InputError(string message) : Exception(message);
}

internal sealed class SatBatchExcelRow : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    SecureString? secret;
    GeneralSatBatchCredential? validated;
    bool selected = true;
    bool rejected;
    internal SatBatchExcelRow(int excelRow, string rfc, string certificatePath, string keyPath, string password)
    {
        ExcelRow = excelRow;
        Rfc = rfc;
        CertificatePath = certificatePath;
        KeyPath = keyPath;
        // An empty password leaves secret null, which PasswordStatus reports as still needing to
        // be entered.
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
    public bool Selected
    {
        get => selected;
        set { selected = value; Changed(); }
    }
    internal bool CanAccept => validated is not null && !rejected;
    public string State { get; private set; } = "Pendiente de comprobación local";
    internal void Reject(string message)
    { rejected = true; selected = false; Invalidate(); State = message; Changed(); }
    internal void SetPath(bool certificate, string path)
    { if (certificate) CertificatePath = path; else KeyPath = path; Invalidate(); Changed(); }
    void Invalidate() { validated?.Dispose(); validated = null; State = "Pendiente de comprobación local"; }
    /// <summary>
    /// Hands ownership of the credential to the caller and wipes the row's password; a second call
    /// throws because validated is now null.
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
    /// A null property name tells bindings to refresh every property.
    /// </summary>
    void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    public override string ToString() => "Fila Excel de credenciales (contenido omitido)";
}

internal sealed record SatBatchTiming(string Phase, int Calls, double Milliseconds);

internal sealed class SatBatchMetrics
{
    readonly object gate = new();
    readonly Dictionary<string, (int Calls, double Ms)> times = new(StringComparer.Ordinal);
    internal IDisposable Measure(string phase) => new Ticket(this, phase);
    internal void Add(string phase, double ms)
    { lock (gate) { var c = times.GetValueOrDefault(phase); times[phase] = (c.Calls + 1, c.Ms + ms); } }
    internal SatBatchTiming[] Snapshot()
    { lock (gate) return times.Select(p => new SatBatchTiming(p.Key, p.Value.Calls, Math.Round(p.Value.Ms, 3))).OrderBy(p => p.Phase, StringComparer.Ordinal).ToArray(); }
    internal void Clear() { lock (gate) times.Clear(); }
    internal bool Save(string folder)
    {
        try
        {
            folder = SubmissionStoragePath.Check(folder);
            Directory.CreateDirectory(folder);
            // UTC time plus a Guid keeps file names unique when several saves happen in the same
            // second.
            File.WriteAllText(Path.Combine(folder, "LoteMetricas-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json"),
                System.Text.Json.JsonSerializer.Serialize(new { version = 1, phases = Snapshot(), note = "Aggregate phase durations and call counts; no RFC, paths, tokens or credentials." }));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { return false; }
    }
    sealed class Ticket(SatBatchMetrics owner, string phase) : IDisposable
    {
        SatBatchMetrics? parent = owner; string name = phase; readonly Stopwatch timer = Stopwatch.StartNew(); bool closed;
        public void Dispose()
        { if (closed) return; closed = true; timer.Stop(); parent!.Add(name, timer.Elapsed.TotalMilliseconds); }
    }
}
