using System.IO;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>
/// Host of the start screen and the regime modules. StartView answers Navigate(module, profile,
/// reopen); the chosen module view then takes the window until "Inicio", and is asked whether it
/// can be left before it is dropped.
/// </summary>
public sealed class ModuleHostWindow : Window
{
    /// <summary>The members every module view offers its host; the views share no base type.</summary>
    private sealed record Module(UserControl View, Func<bool> IsBusy, Func<TaxpayerProfile, bool> SetContext, Func<Task> OpenWork,
        Action RequestCancel, Func<bool> HasUnsavedChanges, Func<bool> CanClose, Func<TaxpayerProfile?> ActiveProfile);

    private readonly StartView start = new();
    private readonly ContentControl body = new();
    private readonly Button home = new() { Content = "Inicio", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    private Module? module;
    private int current = ModuleIndex.Home;

    public ModuleHostWindow()
    {
        Title = "Trabajo fiscal por régimen · Control CFDI Fiscal";
        AdaptiveWindowLayout.Configure(this, 1180, 860, 640, 480);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(home, Dock.Top);
        root.Children.Add(home); root.Children.Add(body);
        Content = root;
        start.Navigate = Navigate;
        home.Click += (_, _) => { if (Leave()) ShowStart(); };
        Closing += (_, e) => e.Cancel = !Leave();
        ShowStart();
    }

    private static Module Of(Pm601View v) => new(v, () => v.IsBusy, v.SetContext, v.OpenWork, v.RequestCancel, () => v.HasUnsavedChanges, v.CanClose, () => v.ActiveProfile);
    private static Module Of(ResicoView v) => new(v, () => v.IsBusy, v.SetContext, v.OpenWork, v.RequestCancel, () => v.HasUnsavedChanges, v.CanClose, () => v.ActiveProfile);
    private static Module Of(Pf612View v) => new(v, () => v.IsBusy, v.SetContext, v.OpenWork, v.RequestCancel, () => v.HasUnsavedChanges, v.CanClose, () => v.ActiveProfile);
    private static Module Of(PlatformView v) => new(v, () => v.IsBusy, v.SetContext, v.OpenWork, v.RequestCancel, () => v.HasUnsavedChanges, v.CanClose, () => v.ActiveProfile);
    private static Module Of(Rental606View v) => new(v, () => v.IsBusy, v.SetContext, v.OpenWork, v.RequestCancel, () => v.HasUnsavedChanges, v.CanClose, () => v.ActiveProfile);

    private static Module Create(int index) => index switch
    {
        ModuleIndex.Pm601 => Of(new Pm601View()),
        ModuleIndex.ResicoPf => Of(new ResicoPfView()),
        ModuleIndex.ResicoPm => Of(new ResicoPmView()),
        ModuleIndex.Pf612 => Of(new Pf612View()),
        ModuleIndex.Platform625 => Of(new PlatformView()),
        ModuleIndex.Rental606 => Of(new Rental606View()),
        _ => throw new ArgumentException("Módulo no disponible.")
    };

    /// <summary>
    /// Conversion only (-1) turns chosen XML/ZIP into one workbook, with no profile or dossier.
    /// A module is shown first, so its dialogs have this window as owner; if it refuses the
    /// profile or throws, the start screen comes back and the error reaches StartView's text.
    /// </summary>
    private async Task Navigate(int index, TaxpayerProfile? profile, bool reopen)
    {
        if (index == ModuleIndex.Importer) { await Convert(); return; }
        var next = Create(index);
        module = next; current = index; body.Content = next.View; home.Visibility = Visibility.Visible;
        bool accepted;
        try { accepted = profile == null || next.SetContext(profile); }
        catch { ShowStart(); throw; }
        if (!accepted) { ShowStart(); return; }
        if (reopen) await next.OpenWork();
    }

    /// <summary>
    /// Work without a confirmed RFC only records trial use. The window is disabled while the files
    /// are read off the UI thread; failures reach StartView's error text.
    /// </summary>
    private async Task Convert()
    {
        var sources = new Microsoft.Win32.OpenFileDialog { Title = "XML o ZIP a convertir", Filter = "XML o ZIP de CFDI (*.xml;*.zip)|*.xml;*.zip", Multiselect = true, CheckFileExists = true };
        if (sources.ShowDialog(this) != true) return;
        var target = new Microsoft.Win32.SaveFileDialog { Title = "Guardar Excel", Filter = "Libro de Excel (*.xlsx)|*.xlsx", FileName = "CFDI.xlsx", OverwritePrompt = true };
        if (target.ShowDialog(this) != true || !LicensingAccess.EnsureWork(this)) return;
        IsEnabled = false;
        try
        {
            var result = await Task.Run(() => GeneralImportOperation.Convert(sources.FileNames, target.FileName, CancellationToken.None));
            MessageBox.Show(this, $"Excel generado: {Path.GetFileName(target.FileName)}\nArchivos: {result.SourceFiles} · entradas revisadas: {result.EntriesReviewed} · CFDI únicos: {result.UniqueDocuments} · rechazados: {result.RejectedEntries}.",
                "Solo convertir XML / ZIP a Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Busy work is cancelled, never abandoned: the view stays until it finishes. Otherwise the
    /// view itself asks about unsaved changes.
    /// </summary>
    private bool Leave()
    {
        if (module == null) return true;
        if (module.IsBusy())
        {
            module.RequestCancel();
            MessageBox.Show(this, "Hay un proceso en curso; se pidió cancelarlo. Espera a que termine antes de salir.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return !module.HasUnsavedChanges() || module.CanClose();
    }

    private void ShowStart()
    {
        start.ShowContext(module?.ActiveProfile(), current);
        module = null; current = ModuleIndex.Home; body.Content = start; home.Visibility = Visibility.Collapsed;
    }
}
