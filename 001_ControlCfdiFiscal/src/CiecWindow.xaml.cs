/*
 * Runs a WPF window that downloads CFDI through CIEC for an RFC, a date range, a direction and a
 * destination folder, resumes saved jobs, and publishes finished inventories locally. RunDownload
 * validates the form and offers to continue a matching pending job. It then checks the Microsoft
 * runtime and the SAT connection, and starts CiecHttpClient.DownloadAsync with ResolveCaptcha as
 * the callback; ResolveCaptcha shows each image and waits until SendCaptcha supplies the typed
 * answer. A ready result flows into ExportCurrent, which can also be run later through Export. The
 * operation field is the single busy marker checked by every handler, and Busy and Finish rebuild
 * the enabled state of the controls from it, selectedResume, allowExport and output. Closing
 * during an operation only cancels it, and Finish completes the close afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>Ventana local y temporal de CIEC. No conserva capturas.</summary>
public partial class CiecWindow : Window
{
    /// <summary>
    /// Non-null while any asynchronous step runs; every entry point returns or throws when it is
    /// set, so only one download, check or export runs at a time.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Pending CAPTCHA answer; null whenever no CAPTCHA is on screen, which makes SendCaptcha a
    /// no-op.
    /// </summary>
    private TaskCompletionSource<string>? captchaAnswer;
    private CiecContext? context;
    /// <summary>
    /// Full path of the reception inventory for the current job; ExportCurrent refuses to run
    /// without it.
    /// </summary>
    private string? report;
    /// <summary>
    /// Folder that OpenResults opens; Busy enables that button only when this is set.
    /// </summary>
    private string? output;
    /// <summary>
    /// Inventory chosen for continuation; while set, Busy locks the RFC, period, direction and
    /// folder controls so the form cannot diverge from the saved job.
    /// </summary>
    private string? selectedResume;
    /// <summary>
    /// Gates the Excel/export button; set only after a ready download, a successful publication, or
    /// a selected inventory that CiecInventoryReceipt allows to be exported locally.
    /// </summary>
    private bool allowExport;
    /// <summary>
    /// Set when the user closes mid-operation, so that Finish closes the window and the runtime and
    /// connection checks report failure.
    /// </summary>
    private bool closing;
    private static bool QaWorker => false;
    /// <summary>
    /// Monthly results of every publication made in this window; each export appends, nothing here
    /// removes entries.
    /// </summary>
    internal List<OrganizedOutputResult> PreloadOutputs { get; } = new();

    public CiecWindow()
    {
        InitializeComponent();
        AdaptiveWindowLayout.Configure(this, 900, 740, 480, 360);
        ImporterWindowAccessibility.Attach(this, CiecLayout);
        // Presets the previous calendar month: taking Year and Month from AddMonths(-1) makes a
        // January today give December of the prior year, and To = From + 1 month − 1 day is that
        // month's last day.
        var now = DateTime.Today;
        From.SelectedDate = new DateTime(now.AddMonths(-1).Year, now.AddMonths(-1).Month, 1);
        To.SelectedDate = From.SelectedDate.Value.AddMonths(1).AddDays(-1);
        Closing += OnClosing;
    }

    private void ChooseDestination(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta base para RFC / año / mes" };
        if (dialog.ShowDialog(this) == true) Destination.Text = dialog.FolderName;
    }

    private async void StartDownload(object sender, RoutedEventArgs e) => await RunDownload(selectedResume);

    private void ResumeDownload(object sender, RoutedEventArgs e)
    {
        // Ignored while busy, because SelectInventory would throw during an operation.
        if (operation is not null) return;
        try
        {
            var path = ChoosePending();
            if (path is null) return;
            // SelectInventory recomputes allowExport, which picks which of the two messages below
            // is shown.
            SelectInventory(path);
            Status.Text = allowExport
                ? "Inventario terminado seleccionado. Generar entrega nuevamente continúa solo la publicación local pendiente, sin iniciar sesión."
                : "Expediente seleccionado. Captura tu contraseña, autoriza la consulta y pulsa Continuar este expediente. La selección se conserva.";
        }
        catch (Exception ex) { Status.Text = SafeError(ex); }
    }

    internal string? SelectedResumeReport => selectedResume;

    /// <summary>
    /// Opens the program's own SAT portal session for an automatic task: a saved task continues
    /// from its Recepcion-CIEC.json, otherwise this window's RFC, period, type and folder start a
    /// new one. The user signs in on the portal page itself; no password is taken here.
    /// </summary>
    private void OpenAutomaticPortal(object sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            if (Consent.IsChecked != true) throw new ArgumentException("Autoriza la consulta y el guardado local.");
            var answer = MessageBox.Show(this, "Sí: continuar una tarea automática guardada (Recepcion-CIEC.json).\nNo: nueva tarea con el RFC, periodo, tipo y carpeta capturados.",
                "Portal SAT automático", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer == MessageBoxResult.Cancel) return;
            CiecFiles files;
            // Yes loads the saved task and its own context, ignoring the form; No builds a context
            // from the form.
            if (answer == MessageBoxResult.Yes)
            {
                var picker = new OpenFileDialog { Title = "Tarea automática CIEC guardada", Filter = "Tarea CIEC|Recepcion-CIEC.json", CheckFileExists = true };
                if (picker.ShowDialog(this) != true) return;
                files = CiecFiles.OpenSaved(picker.FileName);
                if (!LicensingAccess.EnsureWork(this, files.Context.Rfc)) return;
            }
            else
            {
                if (From.SelectedDate is null || To.SelectedDate is null) throw new ArgumentException("Selecciona las fechas inicial y final.");
                // Direction index 0 sets the issued flag and index 2 sets Both; index 1 leaves
                // both false.
                var task = new CiecContext(Rfc.Text, From.SelectedDate.Value, To.SelectedDate.Value, Direction.SelectedIndex == 0, Destination.Text) { Both = Direction.SelectedIndex == 2 }.Checked();
                if (!Directory.Exists(task.Destination)) throw new ArgumentException("Elige una carpeta existente.");
                if (!LicensingAccess.EnsureWork(this, task.Rfc)) return;
                files = new CiecFiles(task);
            }
            // Profiles of earlier sessions that could not be removed are retried on every opening.
            CiecScratch.RetryPending();
            new CiecPortalWindow(files) { Owner = this }.ShowDialog();
            // Reached after the modal portal closes; output is updated and Busy(false) enables
            // Open results for that folder.
            output = files.Context.Destination;
            Status.Text = (files.AutomationSummary ?? "Sesión del portal cerrada.") + " La tarea se conserva en " + files.Output;
            Busy(false);
        }
        catch (Exception ex) { Status.Text = SafeError(ex); }
    }

    /// <summary>
    /// Shows a modal list of saved jobs and returns the chosen inventory path, or null if the user
    /// cancels or closes the dialog.
    /// </summary>
    private string? ChoosePending()
    {
        var pending = CiecWorkspace.Pending();
        var dialog = new Window
        {
            Title = "Continuar descarga CIEC",
            Owner = this,
            Width = 640,
            Height = 420,
            MinWidth = 480,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize
        };
        var panel = new DockPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Text = pending.Count == 0
                ? "No hay descargas CIEC guardadas por el programa. Si tienes una carpeta «CIEC-HTTP» de una versión anterior, usa «Buscar descarga anterior»."
                : "Elige la descarga que quieres continuar. Las terminadas sólo vuelven a generar la entrega, sin entrar al SAT."
        });
        // Child 0 is the explanation text; the buttons are docked before the list is added, so the
        // list, as the last child, fills the remaining space.
        DockPanel.SetDock(panel.Children[0], Dock.Top);
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        var list = new ListBox { FontSize = 13 };
        foreach (var job in pending)
        {
            // Tag carries the report path that is returned when this entry is chosen.
            list.Items.Add(new ListBoxItem
            {
                Tag = job.Report,
                Content = $"{job.Context.Rfc} · {job.Context.From:dd/MM/yyyy} a {job.Context.To:dd/MM/yyyy} · {job.Context.DirectionLabel} · {(job.ReadyForExport ? "terminada" : "pendiente")} · guardada {job.UpdatedLocal:dd/MM/yyyy HH:mm}\n   Resultados en: {job.Context.Destination}"
            });
        }
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        panel.Children.Add(list);
        // Written by the button and double-click closures below, then returned once the modal
        // dialog closes.
        string? chosen = null;
        Button AddButton(string text, Action click)
        {
            var button = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
            button.Click += (_, _) => click();
            buttons.Children.Add(button);
            return button;
        }
        var open = AddButton("Continuar la seleccionada", () =>
        {
            if (list.SelectedItem is ListBoxItem item) { chosen = (string)item.Tag!; dialog.Close(); }
        });
        // With an empty list, only the search for an older inventory or Cancel can close the
        // dialog.
        open.IsEnabled = list.Items.Count > 0;
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem item) { chosen = (string)item.Tag!; dialog.Close(); }
        };
        AddButton("Buscar descarga anterior…", () =>
        {
            var picker = new OpenFileDialog
            {
                Title = "Inventario CIEC de una versión anterior (carpeta CIEC-HTTP)",
                Filter = "Inventario CIEC|Resultado-HTTP-CIEC.json",
                CheckFileExists = true
            };
            // A file picked here bypasses the saved-job list; its path is returned exactly like a
            // list entry.
            if (picker.ShowDialog(dialog) == true) { chosen = picker.FileName; dialog.Close(); }
        });
        AddButton("Cancelar", dialog.Close);
        dialog.Content = panel;
        dialog.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// Fills the form from the inventory's stored context and makes it the job to continue; it
    /// throws if an operation is running.
    /// </summary>
    internal void SelectInventory(string path)
    {
        if (operation is not null) throw new InvalidOperationException("Hay una operación en curso.");
        var selected = CiecInventoryReceipt.Context(path);
        Rfc.Text = selected.Rfc;
        From.SelectedDate = selected.From;
        To.SelectedDate = selected.To;
        // Inverse of the mapping used when building a context: Both becomes 2, issued becomes 0,
        // anything else becomes 1.
        Direction.SelectedIndex = selected.Both ? 2 : selected.Issued ? 0 : 1;
        Destination.Text = selected.Destination;
        // The full path is stored in both fields, so a later RunDownload resumes from it and
        // ExportCurrent publishes it.
        selectedResume = report = Path.GetFullPath(path);
        output = selected.Destination;
        context = selected;
        allowExport = CiecInventoryReceipt.CanTryLocalExport(report);
        UpdateJobIdentity();
        Busy(false);
    }

    private void NewDownload(object sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        selectedResume = report = output = null;
        context = null;
        allowExport = false;
        Status.Text = "Nuevo trabajo seleccionado. Los expedientes anteriores se conservan.";
        UpdateJobIdentity();
        Busy(false);
    }

    /// <summary>
    /// Refreshes the job description and button captions; it must run after any change to
    /// selectedResume so the labels match the job that Start will run.
    /// </summary>
    private void UpdateJobIdentity()
    {
        JobIdentity.Text = selectedResume is null
            ? "Nuevo trabajo: se creará un expediente propio."
            : $"Descarga seleccionada para continuar:\n{Rfc.Text} · {From.SelectedDate:dd/MM/yyyy} a {To.SelectedDate:dd/MM/yyyy} · {context?.DirectionLabel}\nResultados en: {context?.Destination ?? Destination.Text}";
        Start.Content = selectedResume is null ? "Iniciar nuevo trabajo" : "Continuar este expediente";
        Resume.Content = selectedResume is null ? "Continuar descarga pendiente" : "Elegir otra descarga pendiente";
        NewJob.Visibility = selectedResume is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Full download sequence; the finally block always runs Finish, which clears the password and
    /// releases the busy state even on validation errors.
    /// </summary>
    private async Task RunDownload(string? resume)
    {
        if (operation is not null) return;
        try
        {
            if (Consent.IsChecked != true) throw new ArgumentException("Autoriza la consulta y el guardado local.");
            if (From.SelectedDate is null) throw new ArgumentException("Selecciona la fecha inicial.");
            var from = From.SelectedDate.Value;
            if (To.SelectedDate is null) throw new ArgumentException("Selecciona la fecha final.");
            var to = To.SelectedDate.Value;
            context = new CiecContext(
                Rfc.Text, from, to,
                Direction.SelectedIndex == 0, Destination.Text) { Both = Direction.SelectedIndex == 2 }.Checked();
            // The limit allows to − from of up to 365 days, which is 366 calendar days counted
            // inclusively and matches the message.
            if (!Directory.Exists(context.Destination) || (to - from).TotalDays > 365)
                throw new ArgumentException("Elige una carpeta existente y hasta 366 días.");
            if (!LicensingAccess.EnsureWork(this, context.Rfc)) return;
            if (GeneratePdf.IsChecked == true && !LicensingAccess.EnsurePdfOrPrint(this)) return;
            // A matching pending job is looked up only for a new start; an explicit resume keeps
            // the chosen inventory.
            if (resume is null)
            {
                var pending = CiecWorkspace.PendingFor(context!);
                if (pending is not null)
                {
                    var answer = MessageBox.Show(this,
                        $"Hay una descarga pendiente de {context.Rfc} del {context.From:dd/MM/yyyy} al {context.To:dd/MM/yyyy} ({context.DirectionLabel}), guardada el {pending.UpdatedLocal:dd/MM/yyyy HH:mm}.\n\n" +
                        "Sí: continuar donde se quedó (recomendado).\nNo: empezar una descarga nueva.",
                        "Descarga pendiente", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (answer == MessageBoxResult.Cancel) return;
                    // Adopting the pending job also updates selectedResume, so a later cancel or
                    // retry targets the same inventory.
                    if (answer == MessageBoxResult.Yes) { resume = pending.Report; selectedResume = resume; UpdateJobIdentity(); }
                }
            }
            // Checked after the pending-job question, so that choice is offered even before a
            // password is typed.
            if (Password.Password.Length == 0) throw new ArgumentException("Captura tu contraseña CIEC.");
            // Both checks create and dispose their own operation and reset it to null, so the
            // download's token source must be created only after they return.
            if (!await EnsureVcRuntimeAsync()) return;
            if (!QaWorker && !await EnsureSatConnectionAsync()) return;
            // The password leaves the box before the download starts; Finish clears the box again
            // on every exit path.
            var secret = Password.Password;
            Password.Clear();
            operation = new CancellationTokenSource();
            report = resume;
            output = context.Destination;
            allowExport = false;
            Busy(true);
            var download = new CiecHttpClient().DownloadAsync(
                context, secret, ResolveCaptcha, message => Status.Text = message, operation.Token, resume,
                reception => { selectedResume = report = reception.Report; UpdateJobIdentity(); });
            // The running download already received the string; this only drops the local
            // reference.
            secret = "";
            var result = await download;
            report = result.Report;
            // An incomplete inventory is reported in addition to the last progress text and does
            // not enable export.
            if (!result.Ready)
                Status.Text += "\nInventario incompleto: se conservan originales y pendientes. Usa Continuar pendientes con una nueva autenticación humana. Los segundos saturados impiden conocer cuántos documentos faltan.";
            else
            {
                allowExport = true;
                Status.Text = "Descarga terminada; conciliando originales antes de generar la entrega.";
                // Uses the same token, so Cancel also stops the publication that follows the
                // download.
                await ExportCurrent(operation.Token);
            }
        }
        catch (OperationCanceledException) { Status.Text = "Operación cancelada. Los XML y el inventario se conservan; usa Continuar pendientes con nueva autenticación humana. No se exporta automáticamente."; }
        catch (Exception ex) { Status.Text = SafeError(ex); }
        finally { Finish(); }
    }

    /// <summary>
    /// Returns true when the runtime is present, or when an old version is accepted with No;
    /// Missing offers only Yes/No, and Cancel on Old aborts.
    /// </summary>
    private async Task<bool> EnsureVcRuntimeAsync()
    {
        var state = CiecVcRuntime.State();
        if (state == CiecVcState.Ok) return true;
        var answer = MessageBox.Show(this, CiecVcRuntime.Question(state), "Componente de Microsoft para la CIEC",
            state == CiecVcState.Missing ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel,
            MessageBoxImage.Information, MessageBoxResult.Yes);
        if (state == CiecVcState.Old && answer == MessageBoxResult.No) return true;
        if (answer != MessageBoxResult.Yes)
        {
            Status.Text = state == CiecVcState.Missing ? CiecVcRuntime.Declined : "No se inició la descarga con CIEC.";
            return false;
        }
        operation = new CancellationTokenSource();
        Busy(true);
        try
        {
            var prepared = await CiecVcRuntime.InstallFromMicrosoftAsync(
                message => Status.Text = message, operation.Token);
            Status.Text = prepared.Message;
            // A close requested during the install makes this false; RunDownload then returns and
            // its Finish call completes the close.
            return prepared.Ready && !closing;
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Se canceló la descarga del componente de Microsoft. La descarga con CIEC no se inició.";
            return false;
        }
        finally { operation?.Dispose(); operation = null; Busy(false); }
    }

    private async Task<bool> EnsureSatConnectionAsync()
    {
        // Runs its own cancellable operation so Cancel and closing work during the connection
        // check.
        operation = new CancellationTokenSource();
        Busy(true);
        try
        {
            var prepared = await CiecTlsChain.PrepareAsync(
                () => CiecHttpClient.StartInfo(), CiecHttpClient.DefaultComponentRoot,
                message => Status.Text = message, operation.Token);
            Status.Text = prepared.Message;
            return prepared.Ready && !closing;
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Se canceló la comprobación de la conexión con el SAT. La descarga con CIEC no se inició.";
            return false;
        }
        finally { operation?.Dispose(); operation = null; Busy(false); }
    }

    /// <summary>
    /// Called by the download for each CAPTCHA: it shows the image and suspends until SendCaptcha
    /// completes the task or the token is cancelled.
    /// </summary>
    private async Task<string> ResolveCaptcha(CiecCaptcha captcha, CancellationToken token)
    {
        // Asynchronous continuations keep the download from resuming inline inside the Send
        // button's click handler.
        captchaAnswer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using var input = new MemoryStream(captcha.Image, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when this
        // method returns; Freeze makes the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = input;
        image.EndInit();
        image.Freeze();
        CaptchaImage.Source = image;
        CaptchaAnswer.Clear();
        CaptchaHint.Text = "";
        CaptchaPanel.Visibility = Visibility.Visible;
        CaptchaAnswer.Focus();
        // Deferred until the panel has been laid out, so scrolling the actions into view uses its
        // real position.
        Dispatcher.BeginInvoke(() =>
        {
            if (CaptchaPanel.Visibility == Visibility.Visible) CaptchaActions.BringIntoView();
        });
        // Cancellation throws OperationCanceledException to the download, and the finally block
        // hides the panel in every outcome.
        try { return await captchaAnswer.Task.WaitAsync(token); }
        finally
        {
            captchaAnswer = null;
            CaptchaAnswer.Clear();
            CaptchaImage.Source = null;
            CaptchaPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void SendCaptcha(object sender, RoutedEventArgs e)
    {
        if (captchaAnswer is null) return;
        var answer = CaptchaAnswer.Text.Trim();
        // Requires 1 to 12 ASCII letters or digits after trimming, so "ab 3" is rejected with a
        // hint and the wait continues.
        if (!Regex.IsMatch(answer, "^[a-zA-Z0-9]{1,12}$"))
        {
            CaptchaHint.Text = "Usa únicamente letras y números del CAPTCHA.";
            return;
        }
        CaptchaAnswer.Clear();
        // TrySetResult ignores a second completion if one has already happened.
        captchaAnswer.TrySetResult(answer);
    }

    private void CancelOperation(object sender, RoutedEventArgs e) { operation?.Cancel(); Status.Text = "Cancelando la operación; se conservan los XML recibidos."; }

    /// <summary>
    /// Publishes the current inventory off the UI thread and records the monthly outputs; licensing
    /// is checked again because Export can reach this without a download.
    /// </summary>
    private async Task ExportCurrent(CancellationToken token)
    {
        if (report is null || context is null) throw new InvalidOperationException("No hay una recepción verificable.");
        var pdf = GeneratePdf.IsChecked == true;
        if (!LicensingAccess.EnsureWork(this, context.Rfc) || (pdf && !LicensingAccess.EnsurePdfOrPrint(this))) return;
        var publication = await Task.Run(() => CiecInventoryReceipt.Publish(report, context, pdf, token), token);
        PreloadOutputs.AddRange(publication.Months);
        allowExport = true;
        output = context.Destination;
        Status.Text = publication.Summary + " Consulta conciliada; cobertura SAT, vigencia y cancelación pendientes de confirmar.";
    }

    private async void Export(object sender, RoutedEventArgs e)
    {
        // Export needs an idle window and an inventory that is ready or allowed for local
        // publication.
        if (operation is not null || !allowExport) return;
        operation = new CancellationTokenSource();
        Busy(true);
        try { await ExportCurrent(operation.Token); }
        catch (OperationCanceledException) { Status.Text = "Exportación cancelada; se conservan originales y entregas anteriores."; }
        catch (Exception ex) { Status.Text = SafeError(ex); }
        finally { Finish(); }
    }

    private static string SafeError(Exception error) =>
        ImporterFailure.Describe(error);

    private void Busy(bool value)
    {
        Preparation.IsEnabled = !value;
        Start.IsEnabled = !value;
        Resume.IsEnabled = !value;
        NewJob.IsEnabled = !value;
        // Job-defining fields stay locked while a saved job is selected, even when idle;
        // NewDownload unlocks them.
        Rfc.IsEnabled = Direction.IsEnabled = From.IsEnabled = To.IsEnabled = DestinationChooser.IsEnabled = !value && selectedResume is null;
        Cancel.IsEnabled = value;
        Excel.IsEnabled = !value && allowExport;
        OpenOutput.IsEnabled = !value && output is not null;
    }

    /// <summary>
    /// Common end of an operation; when a close was deferred, this calls Close again, and OnClosing
    /// then finds operation null and lets it proceed.
    /// </summary>
    private void Finish()
    {
        operation?.Dispose();
        operation = null;
        Password.Clear();
        Busy(false);
        if (closing) Close();
    }

    private void OpenResults(object sender, RoutedEventArgs e)
    {
        if (output is null) return;
        // Shell execution opens the folder in the system file browser.
        try { Process.Start(new ProcessStartInfo(output) { UseShellExecute = true }); }
        catch { Status.Text = "No se pudo abrir la carpeta de resultados."; }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while work runs; the first attempt cancels the operation, and later
        // attempts only repeat the message.
        if (operation is not null)
        {
            e.Cancel = true;
            if (!closing) { closing = true; operation.Cancel(); }
            Status.Text = "Cerrando CIEC: terminando la operación y conservando XML. No necesitas volver a pulsar la X.";
            return;
        }
        // Cerrar/ocultar la ventana desecha local la contraseña y el secreto del CAPTCHA.
        closing = false;
        Password.Clear();
        CaptchaAnswer.Clear();
        CaptchaImage.Source = null;
    }
}
