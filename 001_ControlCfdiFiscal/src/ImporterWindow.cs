/*
 * Builds the importer's main window in code: the dossier heading and profile, file commands, a
 * grid of the dossier's CFDI, actions on the selected CFDI, SAT query attempts, output
 * publication, a status line and a hub of buttons that open other screens. Most controls are bound
 * to a MainViewModel created with this window as its IUserDialogs, so the model asks for paths,
 * confirmations and portable passwords through the public dialog methods. When the general SAT,
 * batch or CIEC window closes with published months, OfferPreload can read them on a worker thread
 * and open the preload view. Hub buttons show the expected exception kinds in a message box.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal;

/// <summary>
/// Main window of the importer: the working dossier with its document grid, and the hub that
/// opens every other screen. It answers the model's questions with Windows dialogs.
/// </summary>
public sealed class ImporterWindow : Window, IUserDialogs
{
    /// <summary>
    /// Created in the constructor with this window as its dialogs, and also the DataContext every
    /// binding below resolves against.
    /// </summary>
    private readonly MainViewModel model;
    /// <summary>
    /// Filled by Hub, one button per screen, in the order of the Hub calls.
    /// </summary>
    private readonly WrapPanel hub = new();
    // The CIEC job selected when its window last closed; selected again on the next opening.
    private string? ciecResume;
    // Set once the main window closes; the modeless SAT window then closes with it and offers nothing.
    private bool closing;

    public ImporterWindow()
    {
        // Must exist before DataContext is set and before the hub lambdas read it; passing this
        // lets the model open the window's dialogs.
        model = new MainViewModel(this);
        DataContext = model;
        Title = "Importador CFDI · Control CFDI Fiscal";
        AdaptiveWindowLayout.Configure(this, 1180, 860, 640, 480);
        // Keyboard shortcuts for this window are attached here, against the same model.
        MainWindowShortcuts.Attach(this, model);

        var layout = new Grid { Margin = new Thickness(16) };
        // Each element gets a new grid row at the bottom, so the order of Row calls is the
        // top-to-bottom layout.
        void Row(UIElement element)
        {
            layout.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(element, layout.RowDefinitions.Count - 1);
            layout.Children.Add(element);
        }
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = "Importador CFDI", FontSize = 24, FontWeight = FontWeights.SemiBold });
        // The heading text follows DossierName one way; Bound picks OneWay for TextBlock text.
        heading.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) }, TextBlock.TextProperty, nameof(MainViewModel.DossierName)));
        Row(heading);

        // Profile of a new dossier; an open dossier keeps its own profile until "Nuevo expediente".
        var profile = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The whole profile panel is enabled only while CanEditProfile is true.
        BindingOperations.SetBinding(profile, IsEnabledProperty, new Binding(nameof(MainViewModel.CanEditProfile)));
        // This box's text binds two-way, because Bound treats TextBox.TextProperty differently
        // from TextBlock.TextProperty.
        Field(profile, "RFC del expediente", Bound(new TextBox { MinWidth = 150, MaxLength = 13, CharacterCasing = CharacterCasing.Upper }, TextBox.TextProperty, nameof(MainViewModel.Rfc)));
        Field(profile, "Tipo de persona", Bound(new ComboBox { ItemsSource = model.Kinds, MinWidth = 140 }, ComboBox.SelectedItemProperty, nameof(MainViewModel.Kind)));
        Field(profile, "Ejercicio", Bound(new TextBox { MinWidth = 70, MaxLength = 4 }, TextBox.TextProperty, nameof(MainViewModel.Year)));
        // The model's Month receives the MonthChoice number through SelectedValuePath, not the
        // MonthChoice object the combo shows.
        Field(profile, "Mes", Bound(new ComboBox { ItemsSource = model.Months, DisplayMemberPath = nameof(MonthChoice.Name), SelectedValuePath = nameof(MonthChoice.Number), MinWidth = 130 }, ComboBox.SelectedValueProperty, nameof(MainViewModel.Month)));
        Row(profile);

        var actions = new WrapPanel();
        Command(actions, "Importar XML o ZIP…", model.ImportFilesCommand);
        Command(actions, "Importar carpeta…", model.ImportFolderCommand);
        Command(actions, "Abrir expediente (Ctrl+O)", model.OpenCommand);
        Command(actions, "Guardar expediente (Ctrl+S)", model.SaveCommand);
        Command(actions, "Abrir respaldo portable (Ctrl+Shift+O)", model.OpenPortableCommand);
        Command(actions, "Exportar respaldo portable (Ctrl+Shift+S)", model.ExportPortableCommand);
        Command(actions, "Exportar Excel…", model.ExportExcelCommand);
        Command(actions, "Releer XML con el lector actual", model.RereadCommand);
        Command(actions, "Nuevo expediente", model.NewCommand);
        Row(actions);

        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, MaxHeight = 380, MinHeight = 160, Margin = new Thickness(0, 8, 0, 8), SelectionMode = DataGridSelectionMode.Single };
        foreach (var (header, path) in new[] { ("UUID", nameof(DocumentRow.Uuid)), ("Archivo", nameof(DocumentRow.FileName)), ("Dirección", nameof(DocumentRow.Direction)),
            ("Tipo", nameof(DocumentRow.Type)), ("Fecha", nameof(DocumentRow.Date)), ("Moneda", nameof(DocumentRow.Currency)), ("Total", nameof(DocumentRow.Total)),
            ("Revisión", nameof(DocumentRow.Review)), ("Incidencias", nameof(DocumentRow.Incidences)) })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = path == nameof(DocumentRow.Date) ? "yyyy-MM-dd" : null } });
        // ItemsSource is one-way, while SelectedItem is explicitly two-way below, so
        // model.Selected follows the grid.
        grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.Rows)));
        // model.Selected is what the review, SAT query and manual-payment actions below act on.
        grid.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.Selected)) { Mode = BindingMode.TwoWay });
        Row(grid);

        // Actions on the selected CFDI: review state with reason, SAT status, manual payment evidence.
        var selection = new WrapPanel();
        // The review combo lists every ReviewState value, and the handler reads the chosen one
        // directly.
        var review = new ComboBox { ItemsSource = Enum.GetValues<ReviewState>(), MinWidth = 120 };
        var reason = new TextBox { MinWidth = 280, MaxLength = 500 };
        Field(selection, "Estado de revisión", review);
        Field(selection, "Motivo del cambio", reason);
        Button("Aplicar revisión", selection, () =>
        {
            // With no state chosen, the click does nothing.
            if (review.SelectedItem is not ReviewState state) return;
            // The reason is cleared only when the model accepts the change; a rejected change
            // keeps the text so it can be corrected.
            try { model.SetReview(state, reason.Text); reason.Clear(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { MessageBox.Show(this, ex.Message, "Revisión", MessageBoxButton.OK, MessageBoxImage.Warning); }
        });
        Command(selection, "Consultar estatus SAT", model.QuerySatCommand);
        // Without a selected row nothing opens; the payment window receives the row's entry
        // together with the model.
        Button("Evidencia manual de cobro/pago", selection, () => { if (model.Selected is { } row) new ManualPaymentWindow(model, row.Entry) { Owner = this }.ShowDialog(); });
        Row(selection);

        var sat = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        sat.Children.Add(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(MainViewModel.SatSummary)));
        // Spanish headers instead of the row's property names, which the grid would otherwise show.
        var attempts = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, MaxHeight = 160 };
        foreach (var (header, path) in new[] { ("Inicio", nameof(SatAttemptRow.Started)), ("Fin", nameof(SatAttemptRow.Completed)), ("Resultado", nameof(SatAttemptRow.Outcome)),
            ("Estado", nameof(SatAttemptRow.State)), ("Código", nameof(SatAttemptRow.Code)), ("Es cancelable", nameof(SatAttemptRow.Cancelability)),
            ("Estatus de cancelación", nameof(SatAttemptRow.Cancellation)), ("Validación EFOS", nameof(SatAttemptRow.Efos)) })
            attempts.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        sat.Children.Add(Bound(attempts, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.SatAttempts)));
        Row(sat);

        // Organized output of the imported XML for the dossier's RFC and month.
        var output = new WrapPanel();
        // Two-way bound, so a folder typed here and one chosen with the button both end up in
        // model.OutputFolder.
        var destination = Bound(new TextBox { Name = "SatLiveDestination", MinWidth = 320 }, TextBox.TextProperty, nameof(MainViewModel.OutputFolder));
        Field(output, "Carpeta base de resultados", destination);
        // An empty result means the folder dialog was cancelled, and the current folder stays.
        Button("Elegir carpeta…", output, () => { var folder = SelectFolder("Carpeta base para RFC / año / mes"); if (folder.Length > 0) model.OutputFolder = folder; });
        Command(output, "Publicar XML y Excel por RFC y mes…", model.PublishCommand);
        // A cancelled pick passes an empty string to ResumePublicationAsync.
        Button("Continuar publicación interrumpida (.cfoperacion)…", output, async () => await model.ResumePublicationAsync(Pick("Operación local (*.cfoperacion)|*.cfoperacion", false).FirstOrDefault() ?? ""));
        Row(output);

        // A one-way status line showing the model's Status text.
        Row(Bound(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12), Foreground = System.Windows.Media.Brushes.DarkSlateBlue }, TextBlock.TextProperty, nameof(MainViewModel.Status)));

        Row(new TextBlock { Text = "Pantallas", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
        Row(hub);
        // One line per first-level screen.
        Hub("Conciliación documental de pagos", () => new PaymentReconciliationWindow(model.PaymentReconciliation(), true, false) { Owner = this }.ShowDialog());
        Hub("Revisión local de cobertura", () => new CoverageReviewWindow(model) { Owner = this }.ShowDialog());
        // The profile is built from the model's current fields. An invalid one makes the
        // comparison window's constructor throw ArgumentException, which Hub shows in a message
        // box.
        Hub("Comparación papel de trabajo y declaración", () => new DocumentaryComparisonWindow(new TaxpayerProfile(model.Rfc, model.Kind, model.Year, model.Month), RequestPortablePassword) { Owner = this }.ShowDialog());
        Hub("Descarga SAT con e.firma", OpenGeneralSat);
        // The batch window is modal, so its outputs are offered for preload only after it closes,
        // without a summary.
        Hub("Descarga SAT de hasta 10 RFC", () => { var batch = new SatBatchWindow { Owner = this }; batch.ShowDialog(); OfferPreload(batch.PreloadOutputs, null); });
        Hub("Descarga con CIEC", OpenCiec);
        // Opened modeless with Show, unlike most hub screens.
        Hub("Trabajo fiscal por régimen", () => new ModuleHostWindow { Owner = this }.Show());
        Hub("Arrendamiento · ISR mensual asistido", () => new RentalIsrCalculatorWindow { Owner = this }.ShowDialog());
        // Receives the model's current dossier and the same password prompt used for portable
        // backups.
        Hub("Arrendamiento · ingreso de fuentes seleccionadas y soporte PUE", () => new RentalLinkedIncomeWindow(model.Current, RequestPortablePassword) { Owner = this }.ShowDialog());
        Hub("Calculadoras manuales", OpenCalculators);
        Hub("Cálculo mensual asistido y RESICO experimental", () => new AssistedCalculationWindow(model.Year, model.Month) { Owner = this }.ShowDialog());
        Hub("Comprobar el programa en esta PC", () => new LocalDiagnosticWindow { Owner = this }.ShowDialog());
        Hub("Marca del despacho en reportes", () => new OfficeBrandingWindow { Owner = this }.ShowDialog());
        // Null data with the default profile opens the preload with no transfer.
        Hub("Precarga fiscal por perfil", () => OpenPreload(null, default));
        Hub("Guía visual", () => VisualGuide.Open(this));
        Hub("Demo y licencia", () => LicensingAccess.ShowStatus(this));

        Content = layout;
        // Attached after Content is set, against the finished layout.
        ImporterWindowAccessibility.Attach(this, layout);
        // The flag is set on every Closing event, and OfferPreload checks it.
        Closing += (_, _) => closing = true;
    }

    /// <summary>The calculators are a UserControl; the host window's title follows the calculator and period shown.</summary>
    private void OpenCalculators()
    {
        var view = new ManualFiscalCalculatorsView();
        // The title starts as the calculator's context label.
        var host = new Window { Content = view, Owner = this, Title = view.ContextLabel };
        AdaptiveWindowLayout.Configure(host, 1180, 860, 640, 480);
        // Keeps the host's title in step whenever the view reports a new context.
        view.ContextChanged += () => host.Title = view.ContextLabel;
        host.ShowDialog();
    }

    /// <summary>With data, the preload opens with that transfer accepted into the chosen profile.</summary>
    private void OpenPreload(PreloadFolderData? data, PreloadProfile profile)
    {
        var view = new PrecargaProfilesView();
        // Uses a fixed size rather than the adaptive layout used elsewhere.
        var window = new Window { Title = "Precarga fiscal", Content = view, Owner = this, Width = 1200, Height = 820 };
        // Closing is refused for as long as the view's CanClose returns false.
        window.Closing += (_, e) => e.Cancel = !view.CanClose();
        if (data is not null)
            window.Loaded += (_, _) => { if (!view.AcceptTransfer(data, profile)) MessageBox.Show(window, "La precarga no recibió los XML; se conserva la captura abierta.", "Abrir en precarga", MessageBoxButton.OK, MessageBoxImage.Information); };
        window.ShowDialog();
    }

    /// <summary>
    /// The SAT window clears its job's outputs once closed, so they are taken while it agrees to
    /// close (its own Closing handlers run first and may refuse) and offered after it closes.
    /// </summary>
    private void OpenGeneralSat()
    {
        // Shown modeless, so this method returns at once and everything after it runs from the
        // window's events.
        var window = new GeneralSatWindow { Owner = this };
        OrganizedOutputResult[] outputs = [];
        string? summary = null;
        window.Closing += (_, e) =>
        {
            // A close refused by an earlier handler keeps the window open and takes nothing yet.
            if (e.Cancel) return;
            // A copy of the outputs is taken before the SAT window clears them.
            outputs = [.. window.PreloadOutputs];
            // The summary joins only the parts present, one per line, because OfType<string> drops
            // the nulls.
            summary = string.Join("\n", new[] { window.LastOutcome, window.LastOutputFolder is { } folder ? "Resultados: " + folder : null, window.LastExcelPath is { } excel ? "Excel: " + excel : null }.OfType<string>());
        };
        // The offer waits until the window has fully closed; OfferPreload itself returns if the
        // main window is closing.
        window.Closed += (_, _) => OfferPreload(outputs, summary);
        window.Show();
    }

    private void OpenCiec()
    {
        var window = new CiecWindow { Owner = this };
        // Reselects the job kept from the previous opening.
        if (ciecResume is not null)
            try { window.SelectInventory(ciecResume); }
            catch (Exception) { ciecResume = null; } // A moved or finished job is chosen again from "Continuar descarga pendiente".
        window.ShowDialog();
        // The job selected at close is remembered for the next opening.
        ciecResume = window.SelectedResumeReport;
        // Runs after the modal CIEC window closes, with its published outputs and no summary.
        OfferPreload(window.PreloadOutputs, null);
    }

    /// <summary>
    /// After a SAT, batch or CIEC window closes with published months, offers "Abrir en precarga":
    /// one RFC and issue month, read with its earlier months of the same year, into the chosen profile.
    /// </summary>
    private async void OfferPreload(IReadOnlyList<OrganizedOutputResult> published, string? summary)
    {
        // With nothing published, or with the main window already closing, nothing is offered.
        if (published.Count == 0 || closing) return;
        try
        {
            var options = PreloadTransfer.Options(published);
            // When none of the published results yields an option, nothing is offered.
            if (options.Count == 0) return;
            // The last option is selected by default, and the notice below starts with that
            // option's text.
            var items = new ComboBox { ItemsSource = options, SelectedIndex = options.Count - 1, Margin = new Thickness(0, 4, 0, 8) };
            var profiles = new ComboBox { ItemsSource = Enum.GetValues<PreloadProfile>().Select(p => new FiscalUi.Option(p, PreloadContext.Label(p))).ToArray(), SelectedIndex = 0, Margin = new Thickness(0, 4, 0, 8) };
            var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Text = options[^1].Notice };
            // The notice follows the selected item; a non-transfer selection leaves it empty.
            items.SelectionChanged += (_, _) => notice.Text = (items.SelectedItem as PreloadTransferItem)?.Notice ?? "";
            var panel = new StackPanel { Margin = new Thickness(16) };
            if (!string.IsNullOrEmpty(summary)) panel.Children.Add(new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new TextBlock { Text = "RFC y mes de emisión publicados" }); panel.Children.Add(items);
            panel.Children.Add(new TextBlock { Text = "Perfil de precarga" }); panel.Children.Add(profiles);
            panel.Children.Add(notice);
            var dialog = new Window { Title = "Abrir en precarga", Owner = this, Width = 620, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            Button("Abrir en precarga", buttons, () => dialog.DialogResult = true);
            // "Ahora no" closes without setting DialogResult, so ShowDialog does not return true
            // and no preload happens.
            Button("Ahora no", buttons, dialog.Close);
            panel.Children.Add(buttons);
            // Either the dialog was not accepted or a selection was not of the expected type; in
            // both cases nothing is read.
            if (dialog.ShowDialog() != true || items.SelectedItem is not PreloadTransferItem selected || profiles.SelectedItem is not FiscalUi.Option { Value: PreloadProfile profile }) return;
            // Takes the selected month and the earlier months of the same RFC and year: a selected
            // month 3 takes the published months 1, 2 and 3 for that RFC.
            var sources = options.Where(x => x.Rfc == selected.Rfc && x.Year == selected.Year && x.Month <= selected.Month).ToArray();
            // The window is disabled while the read runs on a worker thread, and finally
            // re-enables it even when the read throws.
            IsEnabled = false;
            PreloadFolderData data;
            try { data = await Task.Run(() => PreloadTransfer.Read(selected, profile, sources)); }
            finally { IsEnabled = true; }
            // Back on the UI thread after the await, the preload opens with the data read and the
            // chosen profile.
            OpenPreload(data, profile);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception kinds reach this message; any other kind escapes the async
            // void method.
            MessageBox.Show(this, FiscalUi.Error(ex), "Abrir en precarga", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Every hub screen opens inside this guard, so the expected exception kinds become an
    /// information message titled with the button's caption.
    /// </summary>
    private void Hub(string caption, Action open) => Button(caption, hub, () =>
    {
        try { open(); }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        { MessageBox.Show(this, FiscalUi.Error(ex), caption, MessageBoxButton.OK, MessageBoxImage.Information); }
    });

    private static void Field(Panel panel, string caption, Control input)
    {
        panel.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) });
        // The caller's margin on the input is replaced, so every field has the same spacing.
        input.Margin = new Thickness(0, 0, 14, 6);
        panel.Children.Add(input);
    }

    private static void Command(Panel panel, string caption, System.Windows.Input.ICommand command) =>
        panel.Children.Add(new Button { Content = caption, Command = command, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 6) });

    private static void Button(string caption, Panel panel, Action action)
    {
        var button = new Button { Content = caption, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 6) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    private static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        // TextBlock text and ItemsSource are one-way; every other property, including TextBox
        // text, is two-way.
        element.SetBinding(property, new Binding(path) { Mode = property == TextBlock.TextProperty || property == ItemsControl.ItemsSourceProperty ? BindingMode.OneWay : BindingMode.TwoWay });
        return element;
    }

    private string[] Pick(string filter, bool many)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, Multiselect = many, CheckFileExists = true };
        // A cancelled dialog gives an empty array, so callers taking FirstOrDefault get null.
        return dialog.ShowDialog(this) == true ? dialog.FileNames : [];
    }

    private string SelectFolder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        // A cancelled dialog gives an empty string.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : "";
    }

    private string Save(string title, string filter, string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = filter, FileName = suggestedName, OverwritePrompt = true };
        // Unlike the capture paths in FiscalUi, this save dialog asks before overwriting an
        // existing file.
        return dialog.ShowDialog(this) == true ? dialog.FileName : "";
    }

    public string[] SelectXmlFiles() => Pick("XML o ZIP de CFDI (*.xml;*.zip)|*.xml;*.zip", true);
    public string SelectXmlFolder() => SelectFolder("Carpeta con XML o ZIP de CFDI");
    public string SaveDossier(string suggestedName) => Save("Guardar expediente", "Expediente cifrado (*.cff)|*.cff", suggestedName);
    public string OpenDossier() => Pick("Expediente cifrado (*.cff)|*.cff", false).FirstOrDefault() ?? "";
    public string SaveExcel(string suggestedName) => Save("Exportar Excel", "Libro de Excel (*.xlsx)|*.xlsx", suggestedName);
    /// <summary>
    /// Export proposes a fixed file name, while import also offers all files in its filter.
    /// </summary>
    public string SelectPortablePath(bool exporting) => exporting
        ? Save("Exportar respaldo portable", "Respaldo portable (*.cfb)|*.cfb", "Respaldo-expediente.cfb")
        : Pick("Respaldo portable (*.cfb)|*.cfb|Todos los archivos (*.*)|*.*", false).FirstOrDefault() ?? "";

    /// <summary>
    /// No is the default answer, so pressing Enter keeps the open dossier.
    /// </summary>
    public bool ConfirmReplaceSession() => MessageBox.Show(this,
        "¿Cerrar el expediente abierto? Los cambios que no hayas guardado se perderán.", "Reemplazar expediente",
        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// No is the default answer, so nothing is sent unless the user chooses Yes.
    /// </summary>
    public bool ConfirmSatQuery() => MessageBox.Show(this,
        "Se enviarán al SAT el UUID, los RFC y el total del CFDI seleccionado para consultar su estatus. La respuesta no acredita deducibilidad. ¿Continuar?",
        "Consultar estatus SAT", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// The password is copied out of the PasswordBox's protected buffer into a char array the model
    /// clears after use; exporting asks twice. Cancel or a mismatch returns an empty array.
    /// </summary>
    public char[] RequestPortablePassword(bool exporting)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        var first = new PasswordBox();
        var second = new PasswordBox();
        panel.Children.Add(new TextBlock { Text = exporting ? "Contraseña del respaldo (guárdala: sin ella no se puede abrir)" : "Contraseña del respaldo", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(first);
        // The repeat box appears only when exporting; when importing it stays empty and is never
        // compared.
        if (exporting) { panel.Children.Add(new TextBlock { Text = "Repite la contraseña", Margin = new Thickness(0, 8, 0, 0) }); panel.Children.Add(second); }
        var ok = new Button { Content = "Aceptar", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(ok);
        var dialog = new Window { Title = "Respaldo portable", Owner = this, Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // Closing the dialog any other way leaves DialogResult unset, so ShowDialog does not
        // return true and an empty array comes back.
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => first.Focus();
        if (dialog.ShowDialog() != true) return [];
        // The two entries are compared only after the dialog closes; a mismatch warns and returns
        // empty.
        if (exporting && first.Password != second.Password)
        {
            MessageBox.Show(this, "Las contraseñas no coinciden.", "Respaldo portable", MessageBoxButton.OK, MessageBoxImage.Warning);
            return [];
        }
        // SecurePassword returns a copy, disposed when the method ends; the boxes are cleared at once.
        using var secure = first.SecurePassword;
        first.Clear(); second.Clear();
        // The unmanaged copy is zeroed and freed in finally, even if the copy into the array
        // fails.
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            // The array's length is the password's character count, and the whole unmanaged buffer
            // is copied into it.
            var password = new char[secure.Length];
            Marshal.Copy(pointer, password, 0, password.Length);
            return password;
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
    }
}
