/*
 * Builds a window that loads a set of saved rental captures for one taxpayer profile, shows a
 * textual comparison and exports it as a new plain-text file. Both the select and export buttons
 * hand their work to Run, which lets only one operation run at a time, drives button states and
 * cancellation, and turns handled failures into a status message. A read stores its result in
 * snapshot, and export uses that stored result, so a successful read must come before any export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Work runs on the UI thread between awaits, so the handlers, Run and the Closing guard share
/// fields without locking.
/// </summary>
public sealed class RentalAnnualReviewWindow : Window
{
    readonly TaxpayerProfile profile;
    readonly TextBox report = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 440,
        FontSize = 13, Padding = new Thickness(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    readonly Button select = new() { Content = "Seleccionar capturas .cfrenta y comparar…" };
    readonly Button export = new() { Content = "Revalidar fuentes y exportar TXT SIN CIFRAR…", IsEnabled = false };
    readonly Button cancel = new() { Content = "Cancelar operación", IsEnabled = false };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the last successful comparison; it is cleared when a new read starts and whenever a
    /// read or export is cancelled or fails, and export is enabled only while it is set.
    /// </summary>
    Services.RentalAnnualReviewSnapshot? snapshot;
    /// <summary>
    /// Set only for the duration of Run; IsBusy and the cancel button both depend on it.
    /// </summary>
    CancellationTokenSource? operation;
    internal bool IsBusy => operation != null;

    public RentalAnnualReviewWindow(TaxpayerProfile scope)
    {
        RentalTaxpayerIdentity.FromProfile(scope);
        profile = scope;
        // Gives the window its own name scope so that RegisterName in Add succeeds.
        NameScope.SetNameScope(this, new NameScope());
        Title = "Arrendamiento · revisión entre capturas seleccionadas";
        Width = 880; Height = 740; MinWidth = 660; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 246, 248));

        var body = new StackPanel { Margin = new Thickness(22) };
        var scroll = new ScrollViewer { Content = body, Background = Background,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        body.Children.Add(Label("Método y predial entre capturas guardadas", 23));
        body.Children.Add(Label($"RFC {profile.Rfc} · 2026 · enero a {profile.Month:00}. Sólo este contexto; no mezcla personas ni periodos posteriores.", 14));
        body.Children.Add(Label("Elige hasta 24 archivos locales .cfrenta del mismo RFC. Se comparan las capturas seleccionadas, no declaraciones ni recibos de predial. No se suman cifras ni se transfiere nada al motor. Archivos antiguos sin identidad requieren revisión y copia v2 previa.", 14));
        body.Children.Add(Label("La coincidencia de métodos NO acredita elección oportuna ni todos los inmuebles. Prediales iguales sólo son indicios: no prueban duplicidad. Los meses ausentes no son cero. No se exige declaración del periodo.", 14));
        // Each control gets a name and a matching automation ID through Add, so it can be found by
        // name or by UI automation.
        Add(body, select, "RentalAnnualSelect"); Add(body, export, "RentalAnnualExport"); Add(body, cancel, "RentalAnnualCancel");
        Add(body, status, "RentalAnnualStatus"); Add(body, report, "RentalAnnualReport");
        body.Children.Add(Label("Sólo lectura de originales. TXT nuevo contiene RFC, importes y rutas SIN CIFRAR; no se sobrescribe. Revalida archivos antes de exportar. La selección no se guarda en la captura mensual/expediente: al cerrar, vuelve a seleccionar para una revisión futura.", 14));

        select.Click += async (_, _) =>
        {
            // Ignores clicks while an operation runs, so two reads can't overlap.
            if (IsBusy) return;
            var dialog = new OpenFileDialog { Title = "Selecciona capturas del mismo RFC hasta el mes de corte",
                Filter = "Capturas de arrendamiento|*.cfrenta", Multiselect = true };
            if (dialog.ShowDialog(this) == true) await ReadAsync(dialog.FileNames);
        };
        export.Click += async (_, _) =>
        {
            if (snapshot is null || IsBusy) return;
            var save = new SaveFileDialog { Title = "Informe SIN CIFRAR: RFC, rutas e importes; nombre nuevo",
                Filter = "Texto|*.txt", DefaultExt = ".txt",
                FileName = $"Revision_capturas_arrendamiento_2026_{profile.Month:00}_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                OverwritePrompt = false };
            if (save.ShowDialog(this) == true) await ExportAsync(save.FileName);
        };
        cancel.Click += (_, _) => operation?.Cancel();
        // While busy, closing is refused and the running operation is cancelled; once Run's
        // finally clears operation, a second close goes through.
        Closing += (_, e) => { if (IsBusy) { operation!.Cancel(); e.Cancel = true; status.Text = "Cancelando; espera a que termine y cierra de nuevo."; } };
        status.Text = "Sin archivos seleccionados; no hay revisión anual realizada.";
    }

    static TextBlock Label(string text, double size = 14) => new()
    { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
    /// <summary>
    /// Buttons get extra padding; every item gets the same vertical margin and is appended to the
    /// body in call order.
    /// </summary>
    void Add(StackPanel body, FrameworkElement item, string name)
    {
        item.Name = name; RegisterName(name, item); System.Windows.Automation.AutomationProperties.SetAutomationId(item, name);
        if (item is Button button) button.Padding = new Thickness(8, 6, 8, 6); item.Margin = new Thickness(0, 6, 0, 6); body.Children.Add(item);
    }
    internal async Task ReadAsync(IReadOnlyList<string> paths)
    {
        if (IsBusy) return;
        // Clears the previous result before reading, so a cancelled or failed read can't leave an
        // older comparison on screen or ready for export.
        snapshot = null; report.Text = "";
        await Run(async token =>
        {
            var loaded = await Services.RentalAnnualReviewService.ReadAsync(profile, paths, token);
            // Rechecks the token after the await, so a cancel that arrives as loading finishes
            // does not publish the result.
            token.ThrowIfCancellationRequested();
            snapshot = loaded;
            report.Text = Services.RentalAnnualReviewService.Describe(loaded);
            status.Text = "Comparación terminada sólo para archivos seleccionados. No equivale a revisión/aprobación fiscal anual.";
        });
    }
    internal async Task ExportAsync(string path)
    {
        if (IsBusy || snapshot is null) return;
        // Keeps a local copy, because Run's error handling can set snapshot to null while the
        // export is still working.
        var current = snapshot;
        await Run(async token =>
        {
            await Services.RentalAnnualReviewService.ExportNewAsync(current, path, token);
            status.Text = "Informe guardado SIN CIFRAR en: " + path + ". Las fuentes se revalidaron; no se modificaron.";
        });
    }
    async Task Run(Func<CancellationToken, Task> action)
    {
        // The source is disposed when the method returns, after finally has already cleared
        // operation, so the cancel handler no longer reaches it.
        using var pending = new CancellationTokenSource();
        try
        {
            operation = pending;
            select.IsEnabled = false; export.IsEnabled = false; cancel.IsEnabled = true;
            status.Text = "Operación local en curso…";
            try { await action(pending.Token); }
            catch (OperationCanceledException) { snapshot = null; report.Text = ""; status.Text = "Cancelado; no hay resultado vigente. Selecciona nuevamente."; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException)
            { snapshot = null; report.Text = ""; status.Text = ex is CryptographicException ? "No se pudo descifrar una captura: requiere el mismo perfil Windows y un archivo íntegro. No hay resultado vigente." : "No se completó: comprueba RFC/periodo, capturas v2/v3, integridad, rutas y permisos; para exportar usa nombre nuevo. No hay resultado vigente; selecciona otra vez. No se modificaron originales."; }
        }
        finally { operation = null; select.IsEnabled = true; export.IsEnabled = snapshot != null; cancel.IsEnabled = false; }
    }
}
