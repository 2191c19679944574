/*
 * Shows the RFCs stored in a SavedFielCatalog and lets the user tick one, or up to ten in batch
 * mode, returning the ticked set in SelectedRfcs once Apply is pressed. The catalog is read off
 * the UI thread when the window loads and again after each edit or removal. The reading flag keeps
 * those operations from overlapping, and readable keeps Apply and Add disabled after a failed
 * read. Every tick change rebuilds the rows from items and chosen. Closing the window cancels the
 * shared token so a pending read leaves the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Services;
namespace ControlCfdiFiscal;

internal sealed class SavedFielCatalogWindow : Window
{
    private readonly SavedFielCatalog catalog;
    private readonly bool batch;
    /// <summary>
    /// Ticked RFCs with ordinal comparison; the constructor and the Checked handler keep it at 10
    /// entries in batch mode and 1 otherwise.
    /// </summary>
    private readonly HashSet<string> chosen;
    private readonly StackPanel rows = new();
    private readonly TextBlock count = new();
    private readonly TextBlock status = new()
    {
        Text = "Lectura administrada y en segundo plano.",
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 8, 0, 8),
        Foreground = Brushes.DimGray
    };
    private readonly Button add = new() { Content = "Agregar otro →", Width = 175, Height = 32 };
    private readonly Button apply = new() { Content = "Usar seleccionados →", MinWidth = 180, Height = 32 };
    /// <summary>
    /// One source serves every read; it is cancelled and disposed on close, so RefreshAsync must
    /// check closed before taking its token.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// reading is true while a list or removal runs and blocks overlapping actions; readable is
    /// true only after the latest read succeeded.
    /// </summary>
    private bool reading, closed, readable;
    private SavedFielCatalog.Item[] items = [];
    internal string[]? SelectedRfcs { get; private set; }

    /// <summary>
    /// selectionMode true allows up to 10 RFC (batch); false keeps a single choice. The RFC given
    /// as selected start ticked and are dropped after the read if the catalog no longer holds them.
    /// </summary>
    internal SavedFielCatalogWindow(bool selectionMode, IEnumerable<string> selected, SavedFielCatalog? catalogForVerification = null)
    {
        batch = selectionMode;
        catalog = catalogForVerification ?? new SavedFielCatalog();
        // Take caps the preselection: passing 12 RFCs in batch mode keeps the first 10, and single
        // mode keeps only the first.
        chosen = new(batch ? selected.Take(10) : selected.Take(1), StringComparer.Ordinal);
        Title = batch ? "RFC guardados para el lote" : "RFC guardado";
        AdaptiveWindowLayout.Configure(this, 640, 560, 480, 360);
        var root = new DockPanel { Margin = new(20), Background = Brushes.White };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = Title, FontSize = 21, Margin = new(0, 0, 0, 6) });
        header.Children.Add(count);
        header.Children.Add(status);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };
        var clear = new Button { Content = "Limpiar selección", Width = 150, Height = 32, Margin = new(0, 0, 8, 0) };
        add.Margin = new(0, 0, 8, 0);
        footer.Children.Add(add); footer.Children.Add(clear); footer.Children.Add(apply);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Add and Apply stay off until the first successful read turns them on in RefreshAsync's
        // finally block.
        add.IsEnabled = apply.IsEnabled = false;
        add.Click += Add_Click;
        clear.Click += Clear_Click;
        apply.Click += Apply_Click;
        Closed += Window_Closed;
        // The catalog read starts only after the window has loaded, with accessible names assigned
        // to the inputs first.
        Loaded += async (_, _) => { ImporterWindowAccessibility.NameInputs(root); await RefreshAsync(); };
    }

    private async Task RefreshAsync()
    {
        if (reading || closed) return;
        reading = true;
        // Cleared before reading so that a failed read leaves rows, Add and Apply disabled when
        // the finally block runs.
        readable = false;
        add.IsEnabled = rows.IsEnabled = apply.IsEnabled = false;
        status.Text = "Leyendo el catálogo protegido en segundo plano…";
        var token = cancellation.Token;
        try
        {
            // List runs on the thread pool with the current UTC time; passing the token to
            // Task.Run as well skips the work if cancellation comes before it starts.
            items = await Task.Run(() => catalog.List(DateTimeOffset.UtcNow, token), token);
            token.ThrowIfCancellationRequested();
            if (closed) return;
            // Drops preselected or earlier ticked RFCs that the catalog no longer lists, so Apply
            // can only return stored ones.
            chosen.IntersectWith(items.Select(static x => x.Rfc));
            readable = true;
            status.Text = "Marca los RFC que usarás; no necesitas capturar otra vez su contraseña.";
            Render();
        }
        catch (OperationCanceledException)
        {
            if (!closed) status.Text = "Lectura detenida; no se modificó el catálogo.";
        }
        catch (Exception)
        {
            if (closed) return;
            count.Text = "Catálogo pendiente de revisión";
            status.Text = "No se pudo abrir el catálogo protegido. Conserva sus archivos y revisa esta cuenta Windows.";
        }
        finally
        {
            reading = false;
            if (!closed)
            {
                // Add also needs fewer than 15 stored entries: with 15 items it stays disabled
                // while Apply remains usable.
                rows.IsEnabled = readable; apply.IsEnabled = readable; add.IsEnabled = readable && items.Length < 15;
            }
        }
    }

    private void Render()
    {
        rows.Children.Clear();
        // For example "3 de 15 guardados · 2 de 10 seleccionados" in batch mode, or "… de 1
        // seleccionados" in single mode.
        count.Text = $"{items.Length} de 15 guardados · {chosen.Count} de {(batch ? 10 : 1)} seleccionados";
        foreach (var item in items)
        {
            var root = new Grid { Margin = new(0, 2, 0, 2) };
            root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new() { Width = new(125) });
            root.ColumnDefinitions.Add(new() { Width = new(60) });
            var tick = new CheckBox
            {
                Content = item.Name + " · " + item.Rfc,
                IsChecked = chosen.Contains(item.Rfc),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 4, 7, 4)
            };
            // In single mode the previous choice is cleared so the new one replaces it. In batch
            // mode with 10 already chosen, the box is unticked again. That raises Unchecked, whose
            // Remove does nothing and which re-renders.
            tick.Checked += (_, _) =>
            {
                if (!batch) chosen.Clear();
                else if (chosen.Count >= 10)
                {
                    tick.IsChecked = false;
                    status.Text = "Máximo 10 RFC por descarga. Desmarca uno antes de elegir otro.";
                    return;
                }
                chosen.Add(item.Rfc);
                // Rebuilding every row from the set makes the other boxes show a cleared single
                // choice.
                Render();
            };
            tick.Unchecked += (_, _) => { chosen.Remove(item.Rfc); Render(); };
            root.Children.Add(tick);
            var edit = new Button
            {
                Content = item.IsCurrent ? "Actualizar FIEL" : "⚠ FIEL caducada · revisar",
                FontSize = 11, Foreground = item.IsCurrent ? Brushes.Black : Brushes.Firebrick,
                Background = Brushes.White, BorderThickness = new(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            edit.Click += async (_, _) => await EditAsync(item);
            Grid.SetColumn(edit, 1);
            root.Children.Add(edit);
            var remove = new Button { Content = "Quitar", Padding = new(4, 2, 4, 2), Margin = new(2) };
            remove.Click += async (_, _) =>
            {
                // Ignored while a read or removal is running, and it acts only on an explicit Yes.
                if (reading || MessageBox.Show(this, "Quitar la copia protegida de " + item.Rfc + " del catálogo? Los archivos originales no se tocan.",
                    "Quitar RFC", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // reading is reset before the refresh because RefreshAsync returns at once while
                // it is still true.
                reading = true;
                rows.IsEnabled = add.IsEnabled = apply.IsEnabled = false;
                try
                {
                    await Task.Run(() => catalog.Remove(item.Rfc));
                    // The RFC is unticked only after Remove succeeds; after a failure the
                    // refresh's intersection decides whether it stays chosen.
                    chosen.Remove(item.Rfc);
                    status.Text = "Se quitó la copia administrada por el programa.";
                }
                catch (Exception) { status.Text = "No se pudo quitar; comprueba si este RFC está en uso."; }
                finally
                {
                    reading = false;
                    if (!closed) await RefreshAsync();
                }
            };
            Grid.SetColumn(remove, 2);
            root.Children.Add(remove);
            rows.Children.Add(root);
            rows.Children.Add(new Separator { Background = Brushes.LightGray });
        }
    }

    private async Task EditAsync(SavedFielCatalog.Item? item)
    {
        if (reading || closed) return;
        // The editor shares this catalog; a null item opens it for a new entry. The list is reread
        // only when the dialog returns true.
        var dialog = new SavedFielEditorWindow(item, catalogForVerification: catalog) { Owner = this };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Add_Click(object? sender, RoutedEventArgs e) => await EditAsync(null);
    private void Clear_Click(object? sender, RoutedEventArgs e) { if (!reading) { chosen.Clear(); Render(); } }
    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // Apply is ignored mid-read or after a failed read. It snapshots chosen, and setting
        // DialogResult closes the modal window.
        if (reading || !readable) return;
        SelectedRfcs = chosen.ToArray();
        DialogResult = true;
    }
    private void Window_Closed(object? sender, EventArgs e)
    {
        // closed is set first so in-flight continuations skip UI updates. Cancel then stops the
        // background list before the source is disposed.
        closed = true;
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
