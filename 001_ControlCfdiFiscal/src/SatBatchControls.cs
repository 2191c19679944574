/*
 * Shows one RFC row of a SAT download batch in WPF and keeps that row's e.firma password state.
 * SatBatchPasswordEditor binds to a SatBatchRow through DataContext. It passes each password
 * change to CapturePassword, runs ValidatePasswordAsync on click, and redraws when the row raises
 * PropertyChanged. The row holds an unvalidated draft, swaps in a new credential only after it
 * opens on a pool thread, and grants a two-hour access window. A revision counter drops
 * validations overtaken by later edits, and PasswordResetVersion tells the editor when to wipe its
 * box.
 */
namespace ControlCfdiFiscal;

using System;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;

/// <summary>
/// Password entry, Validar button and status line for whichever SatBatchRow is its DataContext; it
/// keeps no password of its own beyond what the PasswordBox holds.
/// </summary>
internal sealed class SatBatchPasswordEditor : StackPanel
{
    private readonly PasswordBox password;
    private readonly Button validate;
    private readonly TextBlock status;
    private SatBatchRow? row;
    /// <summary>
    /// True while the box is cleared from code, so that clear is not taken as the user capturing an
    /// empty password, which would drop the row's stored password.
    /// </summary>
    private bool suppress;
    /// <summary>
    /// Last PasswordResetVersion seen from the bound row; a different value on Refresh means the
    /// row wants the box emptied.
    /// </summary>
    private int resetVersion;

    public SatBatchPasswordEditor()
    {
        password = new PasswordBox { MaxLength = 1024, MinWidth = 105, Width = 122, Margin = new Thickness(0, 0, 6, 0) };
        validate = new Button { Content = "Validar", Padding = new Thickness(6, 3, 6, 3) };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 2) };
        Margin = new Thickness(3);
        AutomationProperties.SetAutomationId(password, "RowPassword");
        AutomationProperties.SetName(password, "Contraseña oculta de esta fila");
        AutomationProperties.SetAutomationId(validate, "RowValidatePassword");
        var entry = new StackPanel { Orientation = Orientation.Horizontal };
        entry.Children.Add(password);
        entry.Children.Add(validate);
        Children.Add(entry);
        Children.Add(status);

        password.PasswordChanged += (_, _) =>
        {
            // The DataContext check skips changes that arrive after the editor moved to another
            // row but before BindRow ran; CapturePassword keeps its own copy, so disposing
            // SecurePassword here is fine.
            if (suppress || row is null || !ReferenceEquals(row, DataContext)) return;
            using SecureString secure = password.SecurePassword;
            row.CapturePassword(secure);
        };
        validate.Click += async (_, _) =>
        {
            // Reads the field once so the DataContext check and the call use the same row.
            SatBatchRow? current = row;
            if (current is not null && ReferenceEquals(current, DataContext))
                await current.ValidatePasswordAsync(DateTimeOffset.UtcNow);
        };
        DataContextChanged += (_, _) => BindRow();
        Loaded += (_, _) => BindRow();
        // On unload the editor stops listening and empties the box, so typed text does not outlive
        // the visible control.
        Unloaded += (_, _) => { Detach(); ClearBox(); };
    }

    /// <summary>
    /// The finally resets suppress even if Clear throws, so later typing is still captured.
    /// </summary>
    private void ClearBox() { suppress = true; try { password.Clear(); } finally { suppress = false; } }

    private void Detach()
    {
        if (row is not null) row.PropertyChanged -= RowChanged;
        row = null;
    }

    private void BindRow()
    {
        // Same row as before: only redraw, and keep what the user has typed.
        if (ReferenceEquals(row, DataContext)) { Refresh(); return; }
        Detach();
        // Text typed for the previous row is wiped before switching, so it is neither shown for
        // nor captured into the new row.
        ClearBox();
        row = DataContext as SatBatchRow;
        if (row is not null)
        {
            // Starts from the row's current version, so the first Refresh does not clear the box
            // again.
            resetVersion = row.PasswordResetVersion;
            row.PropertyChanged += RowChanged;
        }
        Refresh();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Refresh touches controls, so notifications raised off the dispatcher thread are queued
        // onto it with BeginInvoke.
        if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new Action(Refresh));
        else Refresh();
    }

    private void Refresh()
    {
        // The row bumps this after validation, ClearPassword or Replace; the box is emptied once
        // per bump.
        if (row is not null && resetVersion != row.PasswordResetVersion)
        {
            resetVersion = row.PasswordResetVersion;
            ClearBox();
        }
        // A saved credential gets its password elsewhere, so the box and button are hidden rather
        // than disabled.
        bool saved = row?.Credential.SavedSource == true;
        password.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
        validate.Visibility = password.Visibility;
        password.IsEnabled = row?.CanEditPassword == true;
        validate.IsEnabled = row?.CanValidatePassword == true;
        status.Text = row?.Access ?? "";
    }
}

/// <summary>
/// One RFC in the batch: its credential, the typed but unvalidated draft, the access window and the
/// latest progress, exposed as display strings for binding.
/// </summary>
internal sealed class SatBatchRow : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Length of the access window opened by validation, Replace, or constructing with a credential
    /// that already has a password.
    /// </summary>
    internal static readonly TimeSpan AccessLimit = TimeSpan.FromHours(2);
    /// <summary>
    /// Read-only copy of the last non-empty typed password; null when nothing is typed or after
    /// validation.
    /// </summary>
    private SecureString? draft;
    /// <summary>
    /// Set after a capture or clear, reset by successful validation or Replace; selects the "vuelve
    /// a capturar" wording.
    /// </summary>
    private bool cleared;
    private bool disposed;
    private bool validating;
    /// <summary>
    /// Bumped by every edit, clear, replace or loss of editing; ValidatePasswordAsync drops its
    /// result when this moved during the check.
    /// </summary>
    private long revision;
    private DateTimeOffset? accessUntilUtc;
    private DateTimeOffset? lastCheck;

    internal SatBatchRow(GeneralSatBatchCredential credential)
    {
        Credential = credential;
        if (credential.HasPassword)
            accessUntilUtc = DateTimeOffset.UtcNow + AccessLimit;
    }

    internal GeneralSatBatchCredential Credential { get; private set; }
    internal event EventHandler? CredentialEdited;
    public string Rfc => Credential.Rfc;
    internal DateTimeOffset? AccessUntilUtc => accessUntilUtc;
    internal int PasswordResetVersion { get; private set; }
    internal GeneralSatBatchProgress? Progress { get; private set; }
    internal bool Finished => Progress?.State == GeneralSatBatchState.Finished;
    internal bool RecoveryRequired => Progress?.Rejected305Count > 0;
    internal bool CredentialReentered { get; private set; }
    internal bool NetworkEligible => !Finished && !LocalComplete && (Progress?.NetworkEligible ?? true);
    internal bool RequiresStartDecision => !Finished && !LocalComplete && Progress?.UnconfirmedQueries > 0
        && Progress.ManualRetryPossible;
    /// <summary>
    /// A null accessUntilUtc makes the comparison false. Example: window ends 11:15, so at 11:15
    /// exactly the row is no longer ready.
    /// </summary>
    internal bool ReadyToRun => Credential.HasPassword && accessUntilUtc > DateTimeOffset.UtcNow
        && (NetworkEligible || RequiresStartDecision) && (!RecoveryRequired || Progress?.HasRemainingWork == true) && !validating;
    public string TechnicalDetails => Progress?.TechnicalDetails ?? "";
    /// <summary>
    /// Message for a row that has nothing left to run; when not null it takes precedence over
    /// AccessForSession in Access.
    /// </summary>
    private string? reviewAccess => !NetworkEligible && !RequiresStartDecision && !RecoveryRequired
        && !Finished && !LocalComplete
        ? "Detalles del resultado; no necesitas habilitar e.firma para leerlos. " + Progress?.ReviewReason
        : null;
    internal bool PublicationPending => Progress?.PublicationPending == true;
    /// <summary>Rows that take part in the next Start: ready, with access open now.</summary>
    internal bool IsRequested => ReadyToRun;
    internal bool LocalComplete => Progress?.LocalComplete == true;
    internal bool Validating => validating;
    internal bool CanEditPassword => editingAllowed && (NetworkEligible || RequiresStartDecision || RecoveryRequired)
        && !Finished && !validating && !disposed && !Credential.SavedSource;
    /// <summary>
    /// Validation also needs a non-empty draft, so an emptied box disables Validar.
    /// </summary>
    internal bool CanValidatePassword => CanEditPassword && draft is { Length: > 0 };
    private bool editingAllowed = true;
    private string validationMessage = "";
    public string Access => reviewAccess ?? AccessForSession;
    /// <summary>
    /// The first matching condition wins, in order: finished, local complete, validating, saved
    /// credential, validation message, no draft (split by 305 recovery and access), draft waiting
    /// to be validated.
    /// </summary>
    private string AccessForSession => Finished ? "Finalizado; acceso retirado"
        : LocalComplete ? "SAT finalizado; archivos locales pendientes"
        : validating ? "Comprobando el par localmente…"
        : Credential.SavedSource
            ? Credential.HasPassword && accessUntilUtc > DateTimeOffset.UtcNow
                ? "RFC guardado listo; autoriza e inicia. No captures otra contraseña."
                : "Elige este RFC en Mis RFC guardados para habilitarlo; no captures contraseña aquí."
        : validationMessage.Length > 0 ? validationMessage
        : draft is null || draft.Length == 0 ? RecoveryRequired
            ? Credential.HasPassword ? "e.firma revisada; falta preparar 305" : "SAT 305; cambia/revisa e.firma"
            : Credential.HasPassword && accessUntilUtc > DateTimeOffset.UtcNow ? "Lista para esta sesión (máximo 2 h)"
            : cleared ? "Falta contraseña; vuelve a capturar y validar" : "Falta contraseña; captura y valida"
        : "Capturada; pulsa Validar";
    public string State => state;
    public string Next => next;
    public string LastCheck => lastCheck?.ToLocalTime().ToString("dd/MM HH:mm:ss") ?? "Sin consulta guardada";
    private string state = "En cola";
    private string next = "-";
    /// <summary>
    /// Returns the row to queued state; the credential and access window are left as they are.
    /// </summary>
    internal void ResetExecution()
    {
        Progress = null;
        state = "En cola";
        next = "-";
        lastCheck = null;
        CredentialReentered = false;
        Changed();
    }

    internal void SetEditingAllowed(bool allowed)
    {
        if (editingAllowed == allowed) return;
        editingAllowed = allowed;
        // Losing editing bumps revision, so a validation still running is thrown away when it
        // completes.
        if (!allowed) revision++;
        Changed();
    }

    /// <summary>
    /// Any edit, even retyping the same text, drops the stored password and access, so the row is
    /// not ready until validated again. The secret is copied because the caller disposes it; an
    /// empty secret leaves no draft.
    /// </summary>
    internal void CapturePassword(SecureString secret)
    {
        if (!CanEditPassword) return;
        revision++;
        Credential.ClearPassword();
        accessUntilUtc = null;
        CredentialReentered = false;
        DisposeDraft();
        if (secret.Length > 0)
        {
            draft = secret.Copy();
            draft.MakeReadOnly();
        }
        validationMessage = "";
        cleared = true;
        CredentialEdited?.Invoke(this, EventArgs.Empty);
        Changed();
    }

    internal async System.Threading.Tasks.Task<bool> ValidatePasswordAsync(DateTimeOffset now)
    {
        if (!CanValidatePassword) return false;
        // Snapshot of revision; compared after the pool-thread check to detect edits made
        // meanwhile.
        long attempt = revision;
        using SecureString copied = draft!.Copy();
        GeneralSatBatchCredential? candidate = new GeneralSatBatchCredential(Rfc, Credential.CertificatePath, Credential.KeyPath, copied);
        validating = true;
        validationMessage = "";
        CredentialEdited?.Invoke(this, EventArgs.Empty);
        Changed();
        // The lambda captures this variable, which stays set, while candidate is nulled on success
        // so finally does not dispose the kept credential.
        GeneralSatBatchCredential checkedCredential = candidate;
        try
        {
            // Open runs on the thread pool so the UI stays responsive; any exception counts as a
            // failed open.
            bool opened = await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using var session = checkedCredential.Open(now);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
            // Disposed row, a newer edit, or editing turned off: the result is dropped and finally
            // disposes the candidate.
            if (disposed || revision != attempt || !editingAllowed) return false;
            DisposeDraft();
            // Bumped on both success and failure, so the editor empties its box either way.
            PasswordResetVersion++;
            if (!opened)
            {
                Credential.ClearPassword();
                CredentialReentered = false;
                validationMessage = "No abrió: revisa contraseña, archivos y vigencia";
                return false;
            }
            // The old credential is disposed only after the candidate opened; on failure the
            // existing credential object is kept, with its password cleared.
            Credential.Dispose();
            Credential = candidate;
            candidate = null;
            cleared = false;
            CredentialReentered = true;
            // The window counts from the caller's now: validating at 09:15 allows use until 11:15.
            accessUntilUtc = now + AccessLimit;
            return true;
        }
        finally
        {
            candidate?.Dispose();
            validating = false;
            Changed();
        }
    }

    /// <summary>
    /// Installs a different credential and resets execution. The password is dropped when the
    /// caller asks, or when certificate or key paths changed for a credential with no SavedRfc that
    /// was not already validated locally.
    /// </summary>
    internal void Replace(GeneralSatBatchCredential credential, bool requireValidation = false, bool locallyValidated = false)
    {
        ResetExecution();
        bool keyChanged = Credential.CertificatePath != credential.CertificatePath
            || Credential.KeyPath != credential.KeyPath;
        revision++;
        DisposeDraft();
        Credential.Dispose();
        Credential = credential;
        if (requireValidation || (keyChanged && credential.SavedRfc is null && !locallyValidated) || Finished)
            Credential.ClearPassword();
        // A kept password gets a fresh two-hour window counted from now.
        accessUntilUtc = Credential.HasPassword ? DateTimeOffset.UtcNow + AccessLimit : null;
        cleared = false;
        validationMessage = "";
        PasswordResetVersion++;
        CredentialReentered = Credential.HasPassword;
        CredentialEdited?.Invoke(this, EventArgs.Empty);
        Changed();
    }

    internal void Apply(GeneralSatBatchProgress progress, bool keepAccess = false)
    {
        GeneralSatBatchProgress? previous = Progress;
        // A report without an XML summary keeps the previous one, and its technical details are
        // appended after the earlier ones.
        if (previous is not null && progress.XmlSummary.Length == 0 && previous.XmlSummary.Length > 0)
            progress = progress with
            {
                XmlSummary = previous.XmlSummary,
                TechnicalDetails = progress.TechnicalDetails.Length == 0
                    ? previous.TechnicalDetails : previous.TechnicalDetails + "\n" + progress.TechnicalDetails
            };
        // Output paths, published count and stamp are kept only when publication is verified.
        if (!progress.PublicationVerified)
            progress = progress with { ExcelPath = null, PublishedXml = 0, RecoveryPath = null, PublicationStamp = null };
        Progress = progress;
        state = SatBatchPresentation.Display(progress);
        // A report without a check time keeps the previous one.
        lastCheck = progress.LastCheckUtc ?? lastCheck;
        RefreshClock(DateTimeOffset.UtcNow, false);
        // The empty branch keeps access for a re-entered credential facing 305 rejections without
        // a credential failure. Otherwise the listed end states drop the password; && binds
        // tighter than ||. ClearPassword raises Changed itself, hence the return.
        if (keepAccess && CredentialReentered && progress.Rejected305Count > 0 && !progress.CredentialFailure) { }
        else if (Finished || progress.CredentialFailure || progress.Rejected305Count > 0 && !progress.HasRemainingWork
            || progress.LocalComplete || progress.State == GeneralSatBatchState.NeedsAttention
            && !progress.HasRemainingWork && !RequiresStartDecision) { ClearPassword(); return; }
        Changed();
    }

    /// <summary>
    /// Turns a local workflow result into a progress report and applies it with keepAccess set.
    /// </summary>
    internal void ObserveLocal(GeneralSatWorkflowResult result)
    {
        bool localComplete = result.XmlLocallyFinished;
        bool waiting = result.State == GeneralSatWorkflowState.Waiting;
        string message = localComplete
            ? "Descarga local terminada; puedes publicar XML/Excel sin volver a consultar."
            : waiting
            ? "Folios conservados. Seguimiento detenido; habilita e.firma y continúa este lote."
            : SatConnectedWindow.Describe(result);
        // DefaultIfEmpty lets Max return the default value when nothing is tracked instead of
        // throwing.
        Apply(SatBatchPresentation.Observe(new GeneralSatBatchProgress(
            Rfc, localComplete ? GeneralSatBatchState.Publishing
                : waiting ? GeneralSatBatchState.NeedsAttention : GeneralSatBatchState.Waiting,
            result.Tracking.Select(t => t.Checks).DefaultIfEmpty().Max(), result.NextCheckUtc, message)
        {
            Rejected305Count = result.Requests.Count(r => r.State == GeneralSatRequestState.Rejected305),
            LocalComplete = localComplete,
            PublicationPending = localComplete,
            HasRemainingWork = waiting || result.CanContinueSafely,
            PendingQueries = result.PendingQueries,
            ReviewQueries = result.ReviewQueries,
            XmlComplete = result.XmlLocallyFinished,
            PendingMetadataQueries = result.PendingMetadataQueries,
            ReviewMetadataQueries = result.ReviewMetadataQueries,
            LastCheckUtc = result.Tracking.Select(t => t.LastCheckUtc)
                .Concat(result.Requests.Select(r => r.LastResponseUtc)).Max()
        }, result), true);
    }

    /// <summary>
    /// Only Next is raised. When active the countdown rounds up and stops at zero: 12.2 s left
    /// shows "13 s"; a past target shows "0 s".
    /// </summary>
    internal void RefreshClock(DateTimeOffset now, bool active)
    {
        next = Progress?.NextCheckUtc is { } target
            ? active ? $"{target.ToLocalTime():HH:mm:ss} — {Math.Max(0, Math.Ceiling((target - now).TotalSeconds)):0} s"
                : $"Al continuar: {target.ToLocalTime():HH:mm:ss}"
            : "-";
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Next)));
    }

    /// <summary>
    /// The text stays until the next Apply or ResetExecution overwrites state.
    /// </summary>
    internal void SetPhase(string message)
    {
        state = message;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
    }

    /// <summary>
    /// Full wipe of draft and stored password; bumping both counters cancels running validations
    /// and empties the editor's box.
    /// </summary>
    internal void ClearPassword()
    {
        revision++;
        DisposeDraft();
        Credential.ClearPassword();
        accessUntilUtc = null;
        cleared = true;
        CredentialReentered = false;
        validationMessage = "";
        PasswordResetVersion++;
        Changed();
    }

    /// <summary>
    /// Returns true only when it cleared the password; reaching accessUntilUtc exactly counts as
    /// expired.
    /// </summary>
    internal bool ExpireAccess(DateTimeOffset now)
    {
        if (accessUntilUtc is null || now < accessUntilUtc) return false;
        ClearPassword();
        return true;
    }

    private void DisposeDraft()
    {
        draft?.Dispose();
        draft = null;
    }

    private void Changed()
    {
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// disposed is set first, so CanEditPassword is already false while ClearPassword runs; later
    /// calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        ClearPassword();
        Credential.Dispose();
    }

    /// <summary>
    /// Fixed text, so converting a row to a string shows no RFC or credential data.
    /// </summary>
    public override string ToString() => "Fila del lote (datos omitidos)";
}
