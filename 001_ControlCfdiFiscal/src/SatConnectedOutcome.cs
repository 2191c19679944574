namespace ControlCfdiFiscal;

using System.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

/// <summary>
/// What the SAT-connected phase left behind, captured from the window's results once it closes.
/// </summary>
internal sealed record SatConnectedOutcome(
    string Outcome,
    string ExcelPath,
    string OutputFolder,
    OrganizedOutputResult Publication = null)
{
    /// <summary>
    /// The job store/job the window ended on, as reported by the window when it closed.
    /// </summary>
    internal GeneralSatJobStore CurrentStore { get; init; }
    /// <summary>
    /// May differ from the job that was passed in, since the window reports where it ended.
    /// </summary>
    internal GeneralSatSavedJob CurrentJob { get; init; }
}

/// <summary>
/// Queries with no XML content yield an empty string. Each direction appears once, with its states
/// de-duplicated in first-seen order, for example "Emitidos A/B; Recibidos A".
/// </summary>
internal static class SatJobScopeText
{
    /// <summary>
    /// Summarizes a job's XML queries as "direction state/state" groups joined by "; ".
    /// </summary>
    internal static string XmlFilters(GeneralSatSavedJob job) => string.Join("; ", job.Queries
        .Where(q => q.Content == SatDownloadContent.Cfdi)
        .GroupBy(q => q.Direction)
        .Select(g => $"{g.Key} {string.Join("/", g.Select(q => q.State).Distinct())}"));
}

internal class GeneralSatWindowRuntime
{
    /// <summary>
    /// The default folder where SAT jobs live.
    /// </summary>
    internal virtual string JobFolder => GeneralSatWorkspace.DefaultFolder;
    /// <summary>
    /// Only the first chosen RFC is returned. A cancelled dialog or an empty selection gives null,
    /// and the current selection is passed in as a one-item list, or an empty one when it is null.
    /// </summary>
    internal virtual string PickSavedRfc(System.Windows.Window owner, string selected) =>
        new SavedFielCatalogWindow(selectionMode: false, selected is null ? [] : [selected]) { Owner = owner }
            is { } catalog && catalog.ShowDialog() == true && catalog.SelectedRfcs.Length > 0
            ? catalog.SelectedRfcs[0]
            : null;
    internal virtual GeneralSatCertificateSelection Selection(string rfc, System.DateTimeOffset now) =>
        new SavedFielCatalog().Selection(rfc, now);
    /// <summary>
    /// Returns null when the dialog is cancelled.
    /// </summary>
    internal virtual string PickSavedJob(System.Windows.Window owner) =>
        new SatSavedJobsWindow(GeneralSatWorkspace.DefaultFolder) { Owner = owner } is { } savedJobs && savedJobs.ShowDialog() == true
            ? savedJobs.SelectedPath
            : null;
    internal virtual (GeneralSatJobStore Store, GeneralSatSavedJob Job) Open(string path) => GeneralSatWorkspace.Open(path);
    internal virtual SatConnectedOutcome Connect(
        System.Windows.Window owner,
        GeneralSatJobStore store,
        GeneralSatSavedJob job,
        string certificate,
        string savedRfc)
    {
        // ShowDialog blocks until the window closes, so the Last* and Current* values read below
        // are its final state. If the window closed without finishing, they are whatever it left
        // set.
        var window = new SatConnectedWindow(store, job, certificate, savedRfc) { Owner = owner };
        window.ShowDialog();
        return new SatConnectedOutcome(
            window.LastOutcome,
            window.LastExcelPath,
            window.LastOutputFolder,
            window.LastPublication)
        {
            CurrentStore = window.CurrentStore,
            CurrentJob = window.CurrentJob,
        };
    }
}
