/*
 * Builds the batch download window entirely in code: a table of up to ten RFC rows with a password
 * editor per row, a shared period and result folder, consent checkboxes and the command buttons,
 * all wired to handlers of this class. Any change to the period, dates, folder or PDF option goes
 * through InvalidateConsent, which bumps scopeRevision and clears both consent boxes, so the user
 * must re-authorize the exact scope before running. A one-second timer drives Tick for as long as
 * the window is open. Closing while busy is cancelled and turned into a stop request; Closed
 * releases per-row and per-job resources and detaches the static session event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

internal sealed partial class SatBatchWindow : Window
{
    /// <summary>
    /// Row and column virtualization are off, so every row's cells, including its password editor,
    /// are created and kept rather than recycled between rows while scrolling.
    /// </summary>
    private readonly DataGrid table = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        EnableRowVirtualization = false,
        EnableColumnVirtualization = false,
        SelectionMode = DataGridSelectionMode.Extended,
        MinHeight = 140,
        MaxHeight = 260,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };
    /// <summary>
    /// Index 3 ("Desde / hasta") is the only choice that shows the date pickers; index 0 is the
    /// default.
    /// </summary>
    private readonly ComboBox period = new()
    {
        ItemsSource = new[] { "Mes anterior", "Mes actual", "Año actual", "Desde / hasta" },
        SelectedIndex = 0,
        MinWidth = 160
    };
    /// <summary>
    /// The default custom range is the last seven days through today; the pickers stay hidden until
    /// index 3 is chosen.
    /// </summary>
    private readonly DatePicker from = new() { SelectedDate = DateTime.Today.AddDays(-7) };
    private readonly DatePicker through = new() { SelectedDate = DateTime.Today };
    private readonly StackPanel dates = new() { Orientation = Orientation.Horizontal };
    private readonly TextBox destination = new() { IsReadOnly = true };
    private readonly CheckBox consent = new();
    private readonly CheckBox reviewedMissing = new();
    private readonly CheckBox generatePdf = new() { Content = "También generar PDF" };
    private readonly TextBlock selectionInfo = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock count = new();
    private readonly TextBlock periodInfo = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock activity = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button add = new() { Content = "Agregar RFC" };
    private readonly Button edit = new() { Content = "e.firma / contraseña" };
    private readonly Button remove = new() { Content = "Quitar RFC" };
    private readonly Button load = new() { Content = "Abrir lote guardado" };
    private readonly Button reset = new() { Content = "Nuevo lote" };
    private readonly Button importExcel = new() { Content = "Importar Excel" };
    private readonly Button choose = new() { Content = "Elegir carpeta" };
    private readonly Button recover305 = new()
    {
        Content = "Preparar nuevo intento",
        ToolTip = "Preparación manual de un rechazo confirmado; conserva el historial y no conecta al SAT."
    };
    private readonly Button savedRfcs = new() { Content = "Mis RFC guardados" };
    private readonly Button saveSelected = new() { Content = "Guardar RFC seleccionado" };
    /// <summary>
    /// Starts disabled; its enabled state is set later by the window's update logic.
    /// </summary>
    private readonly Button start = new() { Content = "Descargar los RFC de la lista", IsEnabled = false };
    private readonly Button stop = new() { Content = "Detener", IsEnabled = false };
    private readonly Button open = new() { Content = "Abrir resultados" };
    private readonly Button publishLocal = new() { Content = "Publicar XML ya descargados" };
    /// <summary>
    /// Calls Tick once per second; it is started at the end of the constructor and stopped in
    /// Closed.
    /// </summary>
    private readonly DispatcherTimer pulse = new() { Interval = TimeSpan.FromSeconds(1) };
    private string activePhaseText = "";
    private DateTime filesCheckedUtc = DateTime.MinValue;
    private string filesCheckedFor = "";
    private readonly SavedFielCatalog savedCatalog;
    private readonly SatBatchRuntime runtime;

    /// <summary>
    /// Both parameters are optional; null gives a default SavedFielCatalog built with null
    /// arguments and a new SatBatchRuntime.
    /// </summary>
    internal SatBatchWindow(SavedFielCatalog savedCatalogForVerification = null, SatBatchRuntime runtimeForVerification = null)
    {
        savedCatalog = savedCatalogForVerification ?? new SavedFielCatalog(null, null);
        runtime = runtimeForVerification ?? new SatBatchRuntime();
        Title = "Descarga SAT · Hasta 10 RFC con e.firma";
        AdaptiveWindowLayout.Configure(this, 850d, 670d, 480d, 380d);
        // RegisterName, used by Named, needs a name scope on the window; without this call the
        // registrations would have no scope to go into.
        NameScope.SetNameScope(this, new NameScope());
        // Adding, removing or clearing rows resyncs the window through SyncRows, including the
        // Clear in Closed.
        rows.CollectionChanged += (_, _) => SyncRows();
        // The default destination is ImportadorCFDI\DescargasSAT under the user's Documents
        // folder.
        destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ImportadorCFDI", "DescargasSAT");

        var root = new Grid { Background = new SolidColorBrush(Color.FromRgb(244, 248, 250)) };
        Content = root;
        ImporterWindowAccessibility.Attach(this, root);
        // Row 0 takes the remaining height and holds the scrolling content; row 1 sizes to the
        // footer, so consent and commands stay visible however far the content scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new StackPanel { Margin = new Thickness(18, 14, 18, 8) };
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        content.Children.Add(Text("Descargar hasta 10 RFC", 23));
        content.Children.Add(Text("FIEL: emitidos según la consulta; recibidos solo XML vigentes. Cancelaciones y cobertura total pendientes de comprobar.", 13));
        content.Children.Add(Text("1. Agrega los archivos de cada RFC y captura/valida su contraseña en la fila.  2. Elige periodo y carpeta.  3. Inicia la descarga.", 13));

        var accountButtons = new WrapPanel();
        content.Children.Add(accountButtons);
        Named(add, "BatchAdd");
        Named(edit, "BatchEdit");
        Named(remove, "BatchRemove");
        Named(load, "BatchLoad");
        Named(reset, "BatchReset");
        Named(importExcel, "BatchImportExcel");
        Named(recover305, "BatchRecover305");
        foreach (Button button in new[] { add, edit, recover305, remove, load })
        {
            StyleButton(button);
            accountButtons.Children.Add(button);
        }
        // Reset and Excel import sit in their own horizontal panel, so the WrapPanel moves them to
        // a new line together.
        var batchButtons = new StackPanel { Orientation = Orientation.Horizontal };
        accountButtons.Children.Add(batchButtons);
        foreach (Button button in new[] { reset, importExcel })
        {
            StyleButton(button);
            batchButtons.Children.Add(button);
        }
        foreach (Button button in new[] { savedRfcs, saveSelected })
        {
            StyleButton(button);
            accountButtons.Children.Add(button);
        }

        table.Columns.Add(new DataGridTextColumn { Header = "RFC", Binding = new Binding("Rfc"), Width = new DataGridLength(132) });
        // The template creates one SatBatchPasswordEditor per row, whose data context is that row.
        var passwordTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(SatBatchPasswordEditor)) };
        table.Columns.Add(new DataGridTemplateColumn { Header = "e.firma / contraseña", CellTemplate = passwordTemplate, Width = new DataGridLength(242) });
        // The columns bind to the row properties Rfc, State, Next and LastCheck; WrapStyle also
        // gives each text cell a tooltip from TechnicalDetails.
        table.Columns.Add(new DataGridTextColumn
        {
            Header = "Avance",
            Binding = new Binding("State"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 100,
            ElementStyle = WrapStyle()
        });
        table.Columns.Add(new DataGridTextColumn { Header = "Próxima consulta", Binding = new Binding("Next"), Width = new DataGridLength(110), ElementStyle = WrapStyle() });
        table.Columns.Add(new DataGridTextColumn { Header = "Última SAT", Binding = new Binding("LastCheck"), Width = new DataGridLength(105), ElementStyle = WrapStyle() });
        Named(table, "BatchTable");
        table.ItemsSource = rows;
        content.Children.Add(table);
        content.Children.Add(count);

        content.Children.Add(Text("Periodo común para todos los RFC", 16));
        Named(period, "BatchPeriod");
        content.Children.Add(period);
        dates.Children.Add(Text("Desde", 13));
        dates.Children.Add(from);
        dates.Children.Add(Text("Hasta", 13));
        dates.Children.Add(through);
        content.Children.Add(dates);
        // Switching the period shows or hides the custom dates and withdraws consent, because the
        // queried range may have changed.
        period.SelectionChanged += (_, _) =>
        {
            dates.Visibility = period.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            InvalidateConsent();
        };
        // Collapsed at first because the default period index is 0, not 3.
        dates.Visibility = Visibility.Collapsed;
        from.SelectedDateChanged += (_, _) => InvalidateConsent();
        through.SelectedDateChanged += (_, _) => InvalidateConsent();
        content.Children.Add(periodInfo);

        content.Children.Add(Text("Carpeta de resultados", 16));
        Named(destination, "BatchDestination");
        content.Children.Add(destination);
        StyleButton(choose);
        content.Children.Add(choose);
        content.Children.Add(generatePdf);
        content.Children.Add(Text("Cada RFC tendrá carpetas por año y mes, XML organizados, el Excel aprobado y PDF opcional. Los ZIP originales se conservan en el almacén técnico de esta PC, fuera de la carpeta de resultados. No se descargarán metadatos. Si el SAT deja un RFC en espera, el programa seguirá con los demás.", 13));
        var help = new Expander { Header = "Cómo detener y continuar", Margin = new Thickness(0, 5, 0, 8) };
        help.Content = Text("Cada RFC conserva su avance. Puedes corregir solo una fila pendiente; las finalizadas no se repiten. Si falta e.firma en alguna fila, revisa la lista y autoriza expresamente continuar solo las listas. Al finalizar, detener, cerrar o bloquear Windows se borran las contraseñas; vuelve a ingresar e.firma solo para los pendientes. Una llave que no abre exige revisar contraseña y archivos; no confirma por sí sola contraseña incorrecta. Los ZIP y Excel contienen datos fiscales sin cifrar.", 13);
        content.Children.Add(help);

        var footer = new StackPanel { Margin = new Thickness(18, 6, 18, 12) };
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        consent.Content = Text("Autorizo consultar los RFC de esta lista en el SAT y guardar sus XML/ZIP y Excel en esta PC.", 13);
        Named(consent, "BatchConsent");
        footer.Children.Add(consent);
        Named(selectionInfo, "BatchSelectionInfo");
        footer.Children.Add(selectionInfo);
        reviewedMissing.Content = Text("Revisé la lista: continuar solo los RFC pendientes habilitados y dejar los demás pendientes, sin consultar ni repetir los finalizados.", 13);
        Named(reviewedMissing, "BatchReviewedMissing");
        footer.Children.Add(reviewedMissing);
        var commands = new WrapPanel();
        footer.Children.Add(commands);
        Named(start, "BatchStart");
        Named(stop, "BatchStop");
        Named(open, "BatchOpen");
        Named(publishLocal, "BatchPublishLocal");
        // Without this the tooltip of the open button would not appear while the button is
        // disabled.
        ToolTipService.SetShowOnDisabled(open, true);
        foreach (Button button in new[] { start, stop, publishLocal, open })
        {
            StyleButton(button);
            commands.Children.Add(button);
        }
        Named(status, "BatchStatus");
        // Long status messages scroll inside a box at most 75 units tall instead of pushing the
        // footer off screen.
        footer.Children.Add(new ScrollViewer { Content = status, MaxHeight = 75, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        footer.Children.Add(activity);

        recover305.Click += async (_, _) => await Recover305Async();
        add.Click += (_, _) => Add();
        edit.Click += (_, _) => Edit();
        remove.Click += (_, _) => Remove();
        load.Click += (_, _) => Load();
        reset.Click += (_, _) => Reset();
        importExcel.Click += (_, _) => ImportExcel();
        savedRfcs.Click += async (_, _) => await OpenSavedRfcsAsync();
        saveSelected.Click += (_, _) => SaveSelectedRfc();
        choose.Click += (_, _) =>
        {
            // Normalize returns the folder to use and whether the picked folder was a single RFC's
            // folder; in that case the parent results folder is used and the user is told why.
            var dialog = new OpenFolderDialog { Title = "Carpeta para los resultados de todos los RFC" };
            if (dialog.ShowDialog(this) == true)
            {
                (string folder, bool wasRfcFolder) = SatBatchOutputFolder.Normalize(dialog.FolderName);
                destination.Text = folder;
                // Setting Text already raises TextChanged when the text differs; this explicit
                // call also withdraws consent when the same folder is picked again.
                InvalidateConsent();
                if (wasRfcFolder)
                {
                    status.Text = "Elegiste la carpeta de un RFC. Los resultados se guardarán en «" + folder + "», donde cada RFC tiene su propia carpeta.";
                }
            }
        };
        start.Click += async (_, _) =>
        {
            // With no ready rows but a prepared job, Start publishes the already downloaded XML
            // instead of contacting the SAT again.
            if (Selection().Ready.Length == 0 && prepared != null)
            {
                await PublishLocalAsync(false);
            }
            else
            {
                await StartAsync();
            }
        };
        stop.Click += (_, _) =>
        {
            RequestStop(SatBatchStopReason.UserStop);
            // Disabled at once so repeated clicks do nothing while cancellation completes.
            stop.IsEnabled = false;
            status.Text = "Deteniendo y conservando el avance…";
        };
        open.Click += (_, _) => OpenResults();
        table.SelectionChanged += (_, _) => Update();
        publishLocal.Click += async (_, _) => await PublishLocalAsync(false);
        consent.Checked += (_, _) => Update();
        consent.Unchecked += (_, _) => Update();
        destination.TextChanged += (_, _) => InvalidateConsent();
        generatePdf.Checked += (_, _) => InvalidateConsent();
        generatePdf.Unchecked += (_, _) => InvalidateConsent();
        reviewedMissing.Checked += (_, _) => Update();
        reviewedMissing.Unchecked += (_, _) => Update();
        pulse.Tick += (_, _) => Tick();
        Closing += (_, e) =>
        {
            // While a run is active the close is cancelled, closing is flagged and a WindowClosed
            // stop is requested, so progress is kept rather than cut off.
            if (busy)
            {
                e.Cancel = true;
                closing = true;
                RequestStop(SatBatchStopReason.WindowClosed);
                status.Text = "Deteniendo y conservando el lote…";
            }
        };
        // SystemEvents.SessionSwitch is a static event that keeps a reference to this window; it
        // is removed again in Closed.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        Closed += (_, _) =>
        {
            // Disposes the execution memory kept for the prepared job's folder, if any was found.
            if (prepared != null)
            {
                SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();
            }
            localProofClosed = true;
            CancelLocalProof();
            pulse.Stop();
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            // Each row is disposed before the collection is cleared; Clear then triggers SyncRows
            // through the handler added above.
            foreach (SatBatchRow row in rows)
            {
                row.Dispose();
            }
            rows.Clear();
        };

        status.Text = "Agrega de 1 a 10 RFC o abre el lote guardado. El seguimiento empieza al habilitar las firmas, autorizar e iniciar.";
        // Update sets the initial button states, and Tick runs once now so the first refresh
        // doesn't wait a full second for the timer.
        Update();
        pulse.Start();
        Tick();
    }

    /// <summary>
    /// Shared text factory; every text block wraps and gets the same vertical margin, with size 13
    /// as the default.
    /// </summary>
    private static TextBlock Text(string value, double size = 13)
    {
        return new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 7) };
    }

    /// <summary>
    /// Builds a new style on each call, so every wrapping column gets its own instance with a
    /// TechnicalDetails tooltip bound to the row.
    /// </summary>
    private static Style WrapStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("TechnicalDetails")));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        return style;
    }

    private static void StyleButton(Button button)
    {
        button.Padding = new Thickness(12, 7, 12, 7);
        button.Margin = new Thickness(0, 3, 8, 5);
        button.MinHeight = 34;
    }

    /// <summary>
    /// Sets Name and registers the control in the window's name scope, so it can be looked up by
    /// that name.
    /// </summary>
    private void Named(FrameworkElement control, string name)
    {
        control.Name = name;
        RegisterName(name, control);
    }

    /// <summary>
    /// The ??= keeps the first reason: a user stop followed by closing the window still reports
    /// UserStop. If no cancellation source is set, only the reason is recorded.
    /// </summary>
    private void RequestStop(SatBatchStopReason reason)
    {
        requestedStopReason ??= reason;
        cancellation?.Cancel();
    }

    private void InvalidateConsent()
    {
        // The increment is atomic, so code comparing revisions sees every scope change; the scope
        // is then re-authorized by clearing both consent boxes.
        Interlocked.Increment(ref scopeRevision);
        consent.IsChecked = false;
        reviewedMissing.IsChecked = false;
        // Unchecking a checked box already calls Update through its Unchecked handler; this call
        // covers the case where both were already unchecked.
        Update();
    }
}
