/*
 * Drives the importer window over one Dossier held in memory, together with the path it was saved
 * to or opened from. The profile fields (RFC, kind, year, month) are editable only while no
 * dossier is open. The first import builds the dossier from them, and Replace copies a loaded
 * dossier's profile back into them. Synchronous commands run through Guard, and asynchronous ones
 * are given Fail, so expected errors reach Status. IsBusy disables the commands while work runs
 * off the UI thread. After each change, RefreshRows rebuilds the grid and raises the derived
 * properties; ledger calls go through Current, which throws when no dossier is open.
 */
namespace ControlCfdiFiscal.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Input;

using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

/// <summary>
/// Model of the importer window: one working dossier, its document grid and the thin calls into the
/// Core ledgers that the evidence windows make. It holds no WPF types beyond ICommand, so it runs
/// without a window.
/// </summary>
public sealed class MainViewModel(IUserDialogs dialogs) : INotifyPropertyChanged
{
    /// <summary>
    /// Recorded as the actor of every import, SAT attempt, review and ledger entry made from this
    /// window.
    /// </summary>
    private const string Actor = "Usuario local";
    private readonly IUserDialogs dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    /// <summary>
    /// The store for .cff dossiers. portable handles password-protected backups, whose password
    /// reaches it only inside PortablePassword.Use.
    /// </summary>
    private readonly EncryptedDossierStore store = new();
    private readonly PortableDossierStore portable = new();
    private Dossier? dossier;
    // Null until the dossier is saved or opened as .cff; a portable backup never becomes the save
    // target, so the first save after opening one asks for a new .cff.
    private string? dossierPath;
    private string rfc = "";
    private TaxpayerKind kind;
    /// <summary>
    /// Year and Month default to today's year and month when the model is created.
    /// </summary>
    private int year = DateTime.Today.Year;
    private int month = DateTime.Today.Month;
    private bool busy;
    private string status = "Indica RFC y periodo, importa XML/ZIP o abre un expediente (.cff).";
    private DocumentRow? selected;
    private string outputFolder = "";
    /// <summary>
    /// Each command is created on first read and cached, so every binding receives the same
    /// instance.
    /// </summary>
    private ICommand? open, save, openPortable, exportPortable, newDossier, importFiles, importFolder, exportExcel, querySat, reread, publish;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DocumentRow> Rows { get; } = [];
    /// <summary>
    /// Months 1 to 12, labelled with their es-MX names.
    /// </summary>
    public IReadOnlyList<MonthChoice> Months { get; } = [.. Enumerable.Range(1, 12).Select(x =>
        new MonthChoice(x, CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(x)))];
    public IReadOnlyList<TaxpayerKind> Kinds { get; } = Enum.GetValues<TaxpayerKind>();

    /// <summary>
    /// Open and OpenPortable need only that no work is running. Save, export, new, reread and
    /// publish also need an open dossier.
    /// </summary>
    public ICommand OpenCommand => open ??= new UiCommand(() => Guard(Open), Idle);
    public ICommand SaveCommand => save ??= new UiCommand(() => Guard(Save), HasDossier);
    public ICommand OpenPortableCommand => openPortable ??= new UiCommand(() => Guard(OpenPortable), Idle);
    public ICommand ExportPortableCommand => exportPortable ??= new UiCommand(() => Guard(ExportPortable), HasDossier);
    public ICommand NewCommand => newDossier ??= new UiCommand(() => Guard(New), HasDossier);
    public ICommand ImportFilesCommand => importFiles ??= new AsyncUiCommand(ImportFilesAsync, Idle, Fail);
    public ICommand ImportFolderCommand => importFolder ??= new AsyncUiCommand(ImportFolderAsync, Idle, Fail);
    public ICommand ExportExcelCommand => exportExcel ??= new AsyncUiCommand(ExportExcelAsync, HasDossier, Fail);
    /// <summary>
    /// This needs only a selected row. QuerySatAsync itself checks again for a dossier, for busy
    /// state and for the user's confirmation.
    /// </summary>
    public ICommand QuerySatCommand => querySat ??= new AsyncUiCommand(QuerySatAsync, () => !IsBusy && Selected is not null, Fail);
    public ICommand RereadCommand => reread ??= new AsyncUiCommand(RereadAsync, HasDossier, Fail);
    public ICommand PublishCommand => publish ??= new AsyncUiCommand(PublishAsync, HasDossier, Fail);

    public bool IsBusy { get => busy; private set => Set(ref busy, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    /// <summary>The profile fields only change while no dossier is open; "Nuevo expediente" frees them.</summary>
    public bool CanEditProfile => dossier is null;
    /// <summary>
    /// The value is trimmed and uppercased, and null becomes empty, so " abc " is stored as "ABC".
    /// While a dossier is open, the assignment is silently ignored.
    /// </summary>
    public string Rfc { get => rfc; set { if (CanEditProfile) Set(ref rfc, value?.Trim().ToUpperInvariant() ?? ""); } }
    public TaxpayerKind Kind { get => kind; set { if (CanEditProfile) Set(ref kind, value); } }
    public int Year { get => year; set { if (CanEditProfile) Set(ref year, value); } }
    public int Month { get => month; set { if (CanEditProfile) Set(ref month, value); } }
    /// <summary>
    /// Reads, for example, "RFC · period · 12 CFDI · sin guardar" until a path exists; after that,
    /// the file name replaces "sin guardar".
    /// </summary>
    public string DossierName => dossier is null ? "Sin expediente abierto"
        : $"{dossier.Profile.Rfc} · {dossier.Profile.Period} · {dossier.Documents.Count} CFDI" + (dossierPath is null ? " · sin guardar" : " · " + Path.GetFileName(dossierPath));

    public DocumentRow? Selected
    {
        get => selected;
        // The SAT panels are re-raised only when the selection actually changed.
        set { if (Set(ref selected, value)) { Changed(nameof(SatSummary)); Changed(nameof(SatAttempts)); } }
    }
    public string SatSummary => Selected is null ? "Selecciona un CFDI para ver su historial SAT." : SatHistoryPresentation.Summary(Selected.Entry.SatHistory);
    public IReadOnlyList<SatAttemptRow> SatAttempts => SatHistoryPresentation.Rows(Selected?.Entry.SatHistory);
    /// <summary>Base folder of the organized output: RFC\año\mes with XML and Excel.</summary>
    public string OutputFolder { get => outputFolder; set => Set(ref outputFolder, value?.Trim() ?? ""); }

    public Task ImportFilesAsync() => ImportAsync(dialogs.SelectXmlFiles());

    public Task ImportFolderAsync()
    {
        var folder = dialogs.SelectXmlFolder();
        return ImportAsync(string.IsNullOrEmpty(folder) ? [] : [folder]);
    }

    /// <summary>
    /// The first import creates the dossier from the profile fields; later imports add to it.
    /// Files are read off the UI thread, and the grid is rebuilt once at the end.
    /// </summary>
    private async Task ImportAsync(string[]? paths)
    {
        // A cancelled dialog (null or empty paths) or a running job ends the call before anything
        // changes.
        if (paths is not { Length: > 0 } || IsBusy) return;
        // Profile() throws when the fields fail validation, so no new dossier is attempted and
        // IsBusy is never set.
        var target = dossier ?? new Dossier { Profile = Profile() };
        IsBusy = true;
        Status = "Importando XML/ZIP…";
        try
        {
            // The outcome count before importing lets the status count only this import's
            // outcomes.
            int before = target.Outcomes.Count;
            var result = await Task.Run(() => new XmlBatchImporter().Import(target, paths, Actor));
            // A new dossier is adopted only after the import returns. If Import throws, the new
            // target is discarded and the profile fields stay editable.
            if (dossier is null) { dossier = target; ProfileChanged(); }
            var outcomes = target.Outcomes.Skip(before).ToArray();
            // For example, new outcomes Importado, Importado, Duplicado and one other status
            // report 2 imported, 1 duplicate and 1 not imported.
            Status = $"Entradas revisadas: {result.EntriesReviewed}. Importados: {outcomes.Count(x => x.Status == "Importado")}; " +
                $"duplicados: {outcomes.Count(x => x.Status == "Duplicado")}; no importados u omitidos: {outcomes.Count(x => x.Status is not ("Importado" or "Duplicado"))}. Guarda el expediente.";
        }
        finally { IsBusy = false; RefreshRows(); }
    }

    private TaxpayerProfile Profile()
    {
        var profile = new TaxpayerProfile(Rfc, Kind, Year, Month);
        // Validate returns error text or null. The text becomes an ArgumentException, which Guard
        // or Fail shows in Status.
        return profile.Validate() is { } error ? throw new ArgumentException(error) : profile;
    }

    private void New()
    {
        if (!dialogs.ConfirmReplaceSession()) return;
        Replace(null, null);
        Status = "Expediente cerrado. Indica RFC y periodo para el siguiente.";
    }

    private void Open()
    {
        if (dossier is not null && !dialogs.ConfirmReplaceSession()) return;
        var path = dialogs.OpenDossier();
        if (string.IsNullOrEmpty(path)) return;
        // Load runs before Replace, so if it throws, Guard reports it and the open dossier stays
        // untouched.
        Replace(store.Load(path), path);
        Status = "Expediente abierto: " + Path.GetFileName(path);
    }

    /// <summary>Ctrl+S writes over the open .cff (keeping .bak); a dossier never saved asks for a new name.</summary>
    private void Save()
    {
        if (dossier is null) return;
        // A known path is overwritten with Save. Otherwise the user picks a name, and SaveNew
        // writes the file.
        if (dossierPath is not null) store.Save(dossierPath, dossier);
        else
        {
            var path = dialogs.SaveDossier($"Expediente-{dossier.Profile.Rfc}-{dossier.Profile.Period}.cff");
            if (string.IsNullOrEmpty(path)) return;
            store.SaveNew(path, dossier);
            // The path is stored only after SaveNew succeeds, so a failed first save keeps asking
            // for a name.
            dossierPath = path;
        }
        Changed(nameof(DossierName));
        Status = "Expediente guardado cifrado para este usuario de Windows: " + Path.GetFileName(dossierPath);
    }

    private void OpenPortable()
    {
        if (dossier is not null && !dialogs.ConfirmReplaceSession()) return;
        var path = dialogs.SelectPortablePath(false);
        if (string.IsNullOrEmpty(path)) return;
        // Replace runs inside the password callback, so the session changes only when a password
        // was given and Load succeeded. The path passed is null.
        if (!PortablePassword.Use(dialogs.RequestPortablePassword, false, password => Replace(portable.Load(path, password), null))) return;
        Status = "Respaldo portable abierto. Guárdalo como expediente .cff para seguir trabajando en este equipo.";
    }

    private void ExportPortable()
    {
        if (dossier is not { } current) return;
        var path = dialogs.SelectPortablePath(true);
        if (string.IsNullOrEmpty(path)) return;
        // The password array is cleared once SaveNew returns or throws. A false result leaves the
        // status unchanged.
        if (!PortablePassword.Use(dialogs.RequestPortablePassword, true, password => portable.SaveNew(path, current, password))) return;
        Status = "Respaldo portable guardado con contraseña: " + Path.GetFileName(path);
    }

    /// <summary>Writes through FiscalUi.ExportFile: a temporary file beside the destination, moved into place once complete.</summary>
    public async Task ExportExcelAsync()
    {
        if (dossier is not { } current || IsBusy) return;
        var path = dialogs.SaveExcel($"Expediente-{current.Profile.Rfc}-{current.Profile.Period}.xlsx");
        if (string.IsNullOrEmpty(path)) return;
        // The licence check the published Excel passes in OrganizedOutputService, before anything is written;
        // the dossier's RFC is the workbook's reference RFC, as in the published Excel.
        LicensingAccess.RequireWork(current.Profile.Rfc);
        IsBusy = true;
        Status = "Generando Excel…";
        try
        {
            // The dossier captured at the start is exported even if the session is replaced while
            // the task runs.
            await Task.Run(() => FiscalUi.ExportFile(path, ".xlsx", stream => ApprovedExcelExporter.Export(stream, current, null, current.Profile.Rfc)));
            Status = "Excel generado: " + Path.GetFileName(path);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Asks before sending the UUID, RFCs and total to SAT. A failed attempt is recorded too, so the
    /// history shows it without overwriting an earlier answer.
    /// </summary>
    public async Task QuerySatAsync()
    {
        // The confirmation dialog is shown only after the dossier, selection and busy checks pass.
        if (dossier is not { } current || Selected is not { } row || IsBusy || !dialogs.ConfirmSatQuery()) return;
        IsBusy = true;
        Status = "Consultando estatus SAT del CFDI seleccionado…";
        try
        {
            SatQueryAttempt attempt;
            // A fresh client serves each query and is disposed as soon as the attempt returns.
            using (var client = new SatQueryClient())
                attempt = await client.QueryAsync(row.Entry, CancellationToken.None);
            // The attempt is recorded whether or not a response arrived, before the status is
            // chosen.
            current.RecordSatAttempt(row.Uuid, attempt, Actor);
            Status = attempt.Response is null
                ? "La consulta SAT no obtuvo respuesta; el intento quedó registrado. " + SatFailureMessages.Describe(attempt.Failure)
                : "Respuesta SAT registrada en el expediente. Guarda el expediente.";
        }
        finally { IsBusy = false; RefreshRows(); }
    }

    /// <summary>
    /// Publishes the chosen XML/ZIP of the dossier's RFC and month into OutputFolder; documents of
    /// other RFCs or months are counted, not published. A stopped publication leaves a
    /// .cfoperacion, named in the status, to resume.
    /// </summary>
    public Task PublishAsync()
    {
        if (dossier is not { } current || IsBusy) return Task.CompletedTask;
        var paths = dialogs.SelectXmlFiles();
        if (paths.Length == 0) return Task.CompletedTask;
        // The scope covers the whole profile month. For example, month 2 of a leap year runs from
        // day 1 to day 29.
        var first = new DateTime(current.Profile.Year, current.Profile.Month, 1);
        var scope = new OutputScope(current.Profile.Rfc, first, first.AddMonths(1).AddDays(-1), OutputFolder);
        return Publish(() => OrganizedOutputService.PublishLocal(paths, scope));
    }

    /// <summary>Continues an interrupted publication from its .cfoperacion; failures end in the status line.</summary>
    public async Task ResumePublicationAsync(string path)
    {
        if (IsBusy || string.IsNullOrEmpty(path)) return;
        // This is called outside the command wrappers, so every exception is turned into the
        // status line here.
        try { await Publish(() => OrganizedOutputService.Resume(path)); }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// IsBusy is cleared in every case. Exceptions from the publication reach the caller, which
    /// reports them through Fail.
    /// </summary>
    private async Task Publish(Func<OrganizedOutputResult> publication)
    {
        IsBusy = true;
        Status = "Publicando XML y Excel por RFC, año y mes…";
        try { Status = (await Task.Run(publication)).Summary; }
        finally { IsBusy = false; }
    }

    public void SetReview(ReviewState state, string reason)
    {
        // Current, on the next step, throws in turn when no dossier is open.
        if (Selected is not { } row) throw new ArgumentException("Selecciona un CFDI.");
        Current.SetReview(row.Uuid, state, reason, Actor);
        RefreshRows();
        Status = $"Revisión de {row.Uuid}: {state}. Guarda el expediente.";
    }

    /// <summary>
    /// Re-reads every stored XML with the current reader, off the UI thread as the import reads them;
    /// nothing changes if any XML fails its checks.
    /// </summary>
    private async Task RereadAsync()
    {
        if (dossier is not { } current || IsBusy) return;
        IsBusy = true;
        Status = "Releyendo XML con el lector actual…";
        int count;
        // If Refresh throws, the finally block clears IsBusy, and the rows and status below are
        // skipped.
        try { count = await Task.Run(() => DossierReaderRefresh.Refresh(current, Actor)); }
        finally { IsBusy = false; }
        RefreshRows();
        Status = count == 0 ? "Las lecturas del expediente ya están al día." : $"{count} CFDI releídos con el lector actual. Guarda el expediente.";
    }

    public string PaymentReconciliation() => PaymentReconciliationReport.Build(Current);

    /// <summary>
    /// UUIDs match without regard to case. ToArray snapshots the matches, so later captures do not
    /// alter a list already handed out.
    /// </summary>
    public IEnumerable<ManualPaymentEvidence> ManualPaymentsFor(string uuid) =>
        Current.ManualPayments.Where(x => string.Equals(x.InvoiceUuid, uuid, StringComparison.OrdinalIgnoreCase)).ToArray();
    /// <summary>
    /// Evidence counts as voided as soon as any void record names its id.
    /// </summary>
    public bool ManualPaymentIsVoided(Guid id) => Current.ManualPaymentVoids.Any(x => x.EvidenceId == id);
    public void CaptureManualPayment(string uuid, string xmlSha256, DateTime date, decimal amount, string currency, string reference, string note)
    {
        ManualPaymentLedger.Add(Current, uuid, xmlSha256, date, amount, currency, reference, note, Actor);
        Status = "Evidencia manual registrada, pendiente de conciliación. Guarda el expediente.";
    }
    public void VoidManualPayment(Guid id, string reason)
    {
        ManualPaymentLedger.Void(Current, id, reason, Actor);
        Status = "Evidencia manual anulada; se conserva el original. Guarda el expediente.";
    }

    public IEnumerable<ManualRepCandidate> RepCandidatesFor(Guid evidenceId) => ManualRepDecisionLedger.Candidates(Current, evidenceId);
    public IEnumerable<ManualRepDecisionView> RepDecisionsFor(Guid evidenceId) =>
        ManualRepDecisionLedger.Views(Current).Where(x => x.Decision.EvidenceId == evidenceId).ToArray();
    public void ConfirmRepDecision(Guid evidenceId, ManualRepCandidate candidate, string reason)
    {
        ManualRepDecisionLedger.Confirm(Current, evidenceId, candidate, reason, Actor);
        Status = "Vínculo documental con REP confirmado. Guarda el expediente.";
    }
    public void VoidRepDecision(Guid decisionId, string reason)
    {
        ManualRepDecisionLedger.Void(Current, decisionId, reason, Actor);
        Status = "Vínculo documental anulado; se conserva el historial. Guarda el expediente.";
    }

    public IEnumerable<DocumentaryCashFlowItem> FiscalProposalSources(Guid evidenceId) =>
        DocumentaryCashFlowSummary.Build(Current).Items.Where(x => x.EvidenceId == evidenceId).ToArray();
    public IEnumerable<FiscalProposalView> FiscalProposalsFor(Guid evidenceId) =>
        FiscalProposalLedger.Views(Current).Where(x => x.Proposal.Source.EvidenceId == evidenceId).ToArray();
    public void ProposeFiscalTreatment(DocumentaryCashFlowItem source, ProposedFiscalTreatment treatment, string reason)
    {
        FiscalProposalLedger.Add(Current, source, treatment, reason, Actor);
        Status = "Propuesta fiscal registrada, pendiente de revisión. Guarda el expediente.";
    }
    public void VoidFiscalProposal(Guid id, string reason)
    {
        FiscalProposalLedger.Void(Current, id, reason, Actor);
        Status = "Propuesta fiscal anulada; se conserva el historial. Guarda el expediente.";
    }

    public IvaAllocationContext PrepareIvaAllocation(Guid proposalId) => IvaAllocationPreparation.Prepare(Current, proposalId);
    public IvaAllocationPreview PreviewIvaAllocation(IvaAllocationContext context, IEnumerable<IvaAllocationLine> lines) =>
        IvaAllocationPreparation.Preview(Current, context, lines);
    public void RegisterIvaAllocation(IvaAllocationPreview draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        IvaAllocationLedger.Add(Current, draft.Source, draft.Lines, Actor);
        Status = "Asignación IVA registrada sin aprobación fiscal. Guarda el expediente.";
    }
    public void VoidIvaAllocation(Guid id, string reason)
    {
        IvaAllocationLedger.Void(Current, id, reason, Actor);
        Status = "Asignación IVA anulada; se conserva el historial. Guarda el expediente.";
    }
    public IEnumerable<IvaAllocationView> IvaAllocationsFor(Guid proposalId) =>
        IvaAllocationLedger.Views(Current).Where(x => x.Record.Source.ProposalId == proposalId).ToArray();
    public string DiagnoseIvaAllocation(Guid id) => IvaAllocationDiagnostics.Build(Current, id).Describe();

    public IEnumerable<CoverageReviewView> CoverageReviews() => CoverageReviewLedger.Views(Current);
    public CoverageReviewCandidate PrepareCoverageReview(int month, CoverageObligation obligation) =>
        CoverageReviewLedger.Capture(Current, month, obligation);
    public void RegisterCoverageReview(CoverageReviewCandidate candidate, CoverageReviewExtent extent, string reason)
    {
        CoverageReviewLedger.Add(Current, candidate, extent, reason, Actor);
        Status = "Revisión local de cobertura registrada, sin aprobación fiscal. Guarda el expediente.";
    }
    public void VoidCoverageReview(Guid id, string reason)
    {
        CoverageReviewLedger.Void(Current, id, reason, Actor);
        Status = "Revisión de cobertura anulada; se conserva el historial. Guarda el expediente.";
    }

    /// <summary>
    /// Every ledger and report method goes through this, so each fails with the same message when
    /// no dossier is open.
    /// </summary>
    public Dossier Current => dossier ?? throw new ArgumentException("Abre un expediente o importa XML primero.");
    private bool Idle() => !IsBusy;
    /// <summary>
    /// This also means no command that needs a dossier can start while another job is running.
    /// </summary>
    private bool HasDossier() => !IsBusy && dossier is not null;

    /// <summary>
    /// Backing fields are assigned directly, because the property setters ignore changes while a
    /// dossier is open. Passing null clears the dossier and frees the fields.
    /// </summary>
    private void Replace(Dossier? next, string? path)
    {
        dossier = next;
        dossierPath = path;
        if (next is not null) { rfc = next.Profile.Rfc; kind = next.Profile.Kind; year = next.Profile.Year; month = next.Profile.Month; }
        ProfileChanged();
        RefreshRows();
    }

    private void ProfileChanged()
    {
        foreach (var name in new[] { nameof(CanEditProfile), nameof(Rfc), nameof(Kind), nameof(Year), nameof(Month), nameof(DossierName) }) Changed(name);
    }

    /// <summary>Rows are rebuilt so the grid shows the current review and findings; the selection follows the UUID.</summary>
    private void RefreshRows()
    {
        // The selected UUID is remembered before Clear, so selection can be restored to the same
        // CFDI in the rebuilt rows.
        var uuid = Selected?.Uuid;
        Rows.Clear();
        if (dossier is not null)
            foreach (var entry in dossier.Documents) Rows.Add(new DocumentRow(entry, dossier.Profile));
        // The selection becomes null when that UUID is no longer among the documents.
        Selected = Rows.FirstOrDefault(x => x.Uuid == uuid);
        Changed(nameof(SatSummary)); Changed(nameof(SatAttempts)); Changed(nameof(DossierName));
    }

    /// <summary>Expected failures of the synchronous commands end in the status line instead of the dispatcher.</summary>
    private void Guard(Action action)
    {
        // Only the listed exception types are caught and shown in Status; any other exception
        // propagates.
        try { action(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or ArgumentException or InvalidOperationException) { Fail(ex); }
    }

    private void Fail(Exception ex) => Status = "No se completó la operación: " + ex.Message;

    /// <summary>
    /// The field is assigned, and the event raised under the caller's property name, only when the
    /// value differs. The return value tells the caller whether that happened.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
