/*
 * Shows modal dialogs for concept details, free text and read-only tables, and handles three file
 * tasks: saving and recovering the capture file and exporting the Excel report. Every capture edit
 * goes through Mutation. Mutation snapshots `capture` with a JSON round trip, runs the edit,
 * validates it, marks `dirty`, syncs and recalculates. If one of the listed exceptions is thrown,
 * it restores the snapshot and the previous `dirty` flag. `dirty` is shared with Save, Recover,
 * Export and CanClose: Save and Recover clear it, Export reports it, and CanClose uses it to
 * decide whether to ask before closing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// Nesting guard for Mutation. It is 0 outside an edit and 1 while an edit's action runs. Any
    /// Mutation called from inside that action runs its action directly, with no snapshot,
    /// validation or recalculation of its own, because the outer call does all three once at the
    /// end.
    /// </summary>
    private int mutationDepth;
    private readonly PreloadProfile profile;
    private readonly PreloadProfileCaptureStore store;
    private readonly TextBox rfc, year, month; private readonly ComboBox xmlLoadMode;private readonly TabControl tabs; private readonly StackPanel summary, essential, manual, income, vat, payments, payroll; private readonly WrapPanel actionRow; private readonly Expander reportOptions; private readonly Expander summaryIntegration;
    private readonly TextBlock summaryRules; private readonly CheckBox reportSupplierVat; private readonly StateTaxWidget stateTaxes;
    private readonly TextBlock status; private readonly Dictionary<string, TextBox> fields; private readonly Dictionary<string, ComboBox> choices;
    private readonly CheckBox xmlMode; 
    private readonly CheckBox ivaXmlMode; 
    private readonly CheckBox payrollXmlMode; private readonly WrapPanel actions; private readonly WrapPanel contextRow,cancelPanel;
    /// <summary>
    /// `dirty` is true once a Mutation succeeds and false after a successful Save or Recover.
    /// CanClose and the Export status message both read it.
    /// </summary>
    private PreloadContext? context; private PreloadFolderData? data; private PreloadYearCapture? capture; private PreloadPaper? paper; private PreloadResult? result; private CancellationTokenSource? cancellation; private bool setting; private bool dirty, verification; private string? lastCalculationStatus; private bool contextHadMismatch;
    private readonly PayrollPresenceStore payrollPresenceStore;
    private PayrollPresencePeriod? payrollPresence;
    private bool profileDetailsOpen, profileSyncing; private string? profileConcept;
    private FrameworkElement? profileSummaryRoot, profileDetailRoot; private StackPanel? profileDetailBody; private Button? profileReturnButton, platformRetentionsButton;
    private object? profileSummaryTab, profileSummaryHeader, profileDetailsTab; private int profileSummaryIndex; private double profileSummaryHeight;
    private readonly List<RentalSlot> profileSummarySlots, profileDetailSlots;
    private readonly Dictionary<string, Border> profilePanels; private readonly Dictionary<string, ProfileRow> profileRows; private readonly Dictionary<string, TextBlock> profileFeet;
    private readonly StackPanel profileQuick; private readonly TextBlock profileHint; private ComboBox? profileMonth;
    private StackPanel? rentalBody, rentalDataBody; private Grid? rentalControls, rentalCards; private Expander? rentalAdvanced; private Button? rentalReturnButton;
    private ComboBox? rentalMonth; private CheckBox? rentalTenant; private TextBlock? rentalSources, rentalNote, rentalVatTitle, rentalIsrSubtitle, rentalVatFoot, rentalIsrFoot;
    private bool rentalSyncing; private readonly Dictionary<string, RentalRow> rentalRows; private string? rentalConcept; private bool rentalUiSetting;
    private CheckBox? rentalResidence; private TextBlock? rentalAutoHint, rentalPayrollFoot; private readonly Dictionary<string, Border> rentalPanels;
    private bool rentalDetailsOpen; private FrameworkElement? rentalSummaryRoot, rentalDetailsRoot; private object? rentalSummaryTab, rentalDetailsTab, rentalSummaryHeader;
    private double rentalSummaryTabsHeight; private int rentalSummarySelectedTab; private object? rentalSummaryEssentialHeader; private bool rentalSummaryEssentialExpanded;
    private readonly List<RentalSlot> rentalSummarySlots, rentalDetailsSlots;
    private PreloadSourceSnapshot? observedSources; private PreloadSourceChanges? sourceChanges; private string? sourceReviewNotice; private string? promptedContracts;
    private readonly RequiredInputFeedback requiredFeedback;
    private readonly Expander essentialExpander, manualExpander;

    /// <summary>
    /// Builds the detail panel for one concept. When no calculation has run yet (`result` is null),
    /// the headline amount is passed to Money as null and the metric list is skipped.
    /// </summary>
    private void ConceptDetails(PreloadConcept concept)
    {
        var root = new StackPanel();
        root.Children.Add(Text(
            concept.Name + ": " + Money(result == null
                ? (decimal?)null
                : PreloadBookPresentation.ConceptValue(result, concept)), 18));
        root.Children.Add(Text(concept.Formula, 13));
        root.Children.Add(Text("Pendientes: " + string.Join("; ", concept.Pending), 13));
        root.Children.Add(Text("Supuestos: " + string.Join("; ", concept.Assumptions), 13));
        root.Children.Add(Text("Saldo/exceso separado: " + Money(concept.Favor), 13));
        // The source-documents button is limited to this concept's UUIDs and passes the concept
        // code and name as the key and title.
        Button(root, "Documentos fuente", () => Documents(concept.Uuids, concept.Code, concept.Name));
        if (result != null)
        {
            // Metric filter per concept. ISR shows non-Vat metrics and leaves out Payroll ones,
            // except PayrollDeduction, unless the profile is Rental606. IVA shows Vat and
            // Platform metrics. Any other concept shows only Payroll metrics.
            foreach (var metric in result.Metrics.Where(m => concept.Code == "ISR"
                ? !m.Code.StartsWith("Vat") && (profile == PreloadProfile.Rental606
                    || !m.Code.StartsWith("Payroll") || m.Code == "PayrollDeduction")
                : concept.Code == "IVA"
                    ? m.Code.StartsWith("Vat") || m.Code.StartsWith("Platform")
                    : m.Code.StartsWith("Payroll")))
            {
                Metric(root, metric);
            }
        }
        Show(concept.Name, root);
    }

    /// <summary>
    /// For the status-and-notices title, the text passed in is discarded and rebuilt by AllDetails.
    /// ReviewTextContracts(true) runs first, so AllDetails is built after that review, and Refresh
    /// then updates the view before the dialog opens.
    /// </summary>
    private void Details(string title, string text)
    {
        if (title == "Estado y avisos de precarga")
        {
            ReviewTextContracts(true);
            text = AllDetails();
            Refresh();
        }
        Show(title, Text(text, 13));
    }

    /// <summary>
    /// Opens a 1000×660 modal window centred on the owner, with the body inside a scroll viewer.
    /// ShowDialog blocks, so the caller continues only after the user closes the window;
    /// Adjustments relies on this to show its table before its editor.
    /// </summary>
    private void Show(string title, FrameworkElement body)
    {
        var window = new Window
        {
            Owner = Owner,
            Title = title,
            Width = 1000,
            Height = 660,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                Content = body,
                Margin = new Thickness(10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                Focusable = true
            }
        };
        // The window is positioned before ShowDialog because ShowDialog blocks until the window
        // closes.
        LocalQaSession.Position(window);
        window.ShowDialog();
    }

    /// <summary>
    /// Shows rows in a read-only DataGrid whose columns WPF generates from the public properties of
    /// T. The source-documents button above the grid opens the given ids.
    /// </summary>
    private void Table<T>(string title, IEnumerable<T> rows, IEnumerable<string> ids)
    {
        var root = new DockPanel();
        var actions = new WrapPanel();
        Button(actions, "Documentos fuente", () => Documents(ids));
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        // ToArray copies the rows once, so the grid shows a fixed list even if the source
        // enumerable is lazy or changes later.
        root.Children.Add(new DataGrid
        {
            ItemsSource = rows.ToArray(),
            IsReadOnly = true,
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            MaxHeight = 480,
            MinHeight = 160
        });
        Show(title, root);
    }

    /// <summary>
    /// Forwards to ShowSourceDocuments. With no arguments it passes a null selection, an empty key
    /// and title, and a null field.
    /// </summary>
    private void Documents(
        IEnumerable<string>? selected = null,
        string key = "",
        string title = "",
        string? field = null)
    {
        ShowSourceDocuments(selected, key, title, field);
    }

    /// <summary>
    /// Saves only when Matches() succeeds and both `context` and `capture` are loaded, then
    /// requires the licence check to pass.
    /// </summary>
    private void Save()
    {
        if (!Matches() || context == null || capture == null)
        {
            status.Text = "Carga contexto correcto antes de guardar."; return;
        }
        if (!LicensingAccess.EnsureWork(Owner, context.Taxpayer.Rfc)) return;
        // The suggested name has the form Precarga-{Key}-{RFC}-{Year}.cfprecargaperfil. Cancelling
        // the dialog returns a null path and nothing happens.
        var path = PreloadCaptureDialog.ChooseSave(Owner,
            "Precarga-" + context.Key + "-" + context.Taxpayer.Rfc + "-" +
            context.Taxpayer.Year + ".cfprecargaperfil", ".cfprecargaperfil");
        if (path == null) return;
        try
        {
            store.SaveTo(context, capture, path);
            // `dirty` is cleared only after SaveTo returns without throwing. On a listed exception
            // it stays true, which is what lets CanClose detect a failed save.
            dirty = false;
            status.Text = "Expediente cifrado guardado en " + Path.GetFullPath(path) +
                ". Conserva los XML aparte.";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Replaces the whole capture with one read from a file the user picks. The user is asked to
    /// confirm only when there are unsaved edits.
    /// </summary>
    private void Recover()
    {
        if (context == null || data == null) return;
        var path = PreloadCaptureDialog.ChooseOpen(Owner,
            "Precarga-" + context.Key + "-" + context.Taxpayer.Rfc + "-" +
            context.Taxpayer.Year + ".cfprecargaperfil", ".cfprecargaperfil");
        if (path == null) return;
        if (dirty && MessageBox.Show(Owner,
                "Recuperar reemplaza capturas no guardadas. XML cargados permanecen. ¿Continuar?",
                "Recuperar", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // `capture` is reassigned only if LoadFrom succeeds, so a failed load leaves the
            // current capture and `dirty` unchanged.
            capture = store.LoadFrom(context, path);
            dirty = false;
            // `promptedContracts` is reset to empty and the UI is synced before recalculating, so
            // Calculate works from the freshly loaded capture.
            promptedContracts = "";
            Sync();
            Calculate(true);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Exports only when context matches and `paper`, `capture` and `result` all exist, so the
    /// report is built from a completed calculation.
    /// </summary>
    private void Export()
    {
        if (!Matches() || paper == null || capture == null || result == null)
        {
            status.Text = "Carga contexto y revisa datos antes de exportar."; return;
        }
        if (!LicensingAccess.EnsureWork(Owner, context.Taxpayer.Rfc)) return;
        // A path from the current LocalQaSession is used when one is available. Otherwise the user
        // picks a file, and cancelling that dialog aborts the export.
        var path = LocalQaSession.Current?.Export();
        if (path == null)
        {
            // OverwritePrompt is off because SaveNewCopy returns the path it actually wrote, which
            // may differ from the chosen one.
            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                OverwritePrompt = false,
                FileName = "Precarga_" + context.Key + "_" +
                    context.Taxpayer.Rfc + "_" + context.Taxpayer.Period + ".xlsx"
            };
            if (dialog.ShowDialog(Owner) != true) return;
            path = dialog.FileName;
        }
        try
        {
            // Supplier VAT is included when its checkbox is ticked. State taxes are included only
            // when the widget's IncludeInReport is set; otherwise null is passed.
            var saved = PreloadV58Report.SaveNewCopy(
                path,
                PreloadBookReport.Build(paper, capture, result),
                reportSupplierVat.IsChecked == true,
                true,
                stateTaxes.IncludeInReport ? stateTaxes.Capture : null);
            // The returned path must exist on disk, or the export is reported as failed through
            // the IOException handler.
            if (!File.Exists(saved)) throw new IOException("No se confirmo el archivo exportado.");
            // "Expediente guardado" is shown only when there are no unsaved edits and the capture
            // has a LoadedFileSha256. For example, a capture never saved to a file reports unsaved
            // changes even when `dirty` is false.
            status.Text = "Excel generado: " + Path.GetFullPath(saved) + ". " +
                (dirty || string.IsNullOrEmpty(capture.LoadedFileSha256)
                    ? "Capturas con cambios sin guardar." : "Expediente guardado.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Decides whether the view may close or switch RFC. A busy view always refuses, and a view
    /// with no unsaved edits always allows it.
    /// </summary>
    public bool CanClose()
    {
        if (IsBusy) return false;
        if (!dirty) return true;
        // When the CloseChoiceForVerification delegate is set, its answer replaces the message
        // box.
        var answer = CloseChoiceForVerification?.Invoke()
            ?? MessageBox.Show(Owner,
            "Capturas no guardadas en " + PreloadContext.Label(profile) +
            ". ¿Guardar antes de cerrar/cambiar RFC?", "Capturas pendientes",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes)
        {
            // After Save, the method allows closing only if Save cleared `dirty`. A cancelled save
            // dialog, a failed licence check or a save error keeps the view open. Answering No
            // allows closing and drops the edits.
            Save();
            return !dirty;
        }
        return true;
    }

    /// <summary>
    /// Shows a modal form with one labelled text box per spec. It returns null on Cancel; otherwise
    /// it returns the trimmed texts keyed by spec Key, and the keys must be unique because
    /// Dictionary.Add throws on duplicates.
    /// </summary>
    private Dictionary<string, string>? Editor(
        string title, params (string Key, string Label, string Value)[] specs)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        var fields = new Dictionary<string, TextBox>();
        foreach (var spec in specs)
        {
            panel.Children.Add(Text(spec.Label, 13));
            var box = new TextBox { Text = spec.Value, FontSize = 13, MinHeight = 25 };
            // Month and Origin boxes are wrapped in a fiscal-period input tied to the taxpayer's
            // year. The same TextBox is still stored in `fields`, so its text is what gets
            // returned.
            panel.Children.Add(spec.Key == "Month" || spec.Key == "Origin" ? FiscalPeriodInput.Create(
                box, context.Taxpayer.Year, spec.Key == "Origin") : box);
            fields.Add(spec.Key, box);
        }
        var window = new Window { Owner = Owner, Title = title, Width = 560, MaxHeight = 650,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Setting DialogResult closes the modal window, and ShowDialog then returns that value.
        Button(buttons, "Registrar", () => window.DialogResult = true, true);
        Button(buttons, "Cancelar", () => window.DialogResult = false);
        panel.Children.Add(buttons);
        LocalQaSession.Position(window);
        if (window.ShowDialog() != true) return null;
        return fields.ToDictionary(x => x.Key, x => x.Value.Text.Trim());
    }

    /// <summary>
    /// Runs an edit to the capture as one step that is either kept or rolled back. It does nothing
    /// when no capture or context is loaded, and shows a notice instead when the licence does not
    /// allow continuing.
    /// </summary>
    private void Mutation(Action action)
    {
        if (capture == null || context == null) return;
        if (!LicensingAccess.CanContinueWithoutPrompt(context.Taxpayer.Rfc))
        {
            status.Text = "La prueba terminó. Tus archivos exportados siguen disponibles.";
            return;
        }
        if (mutationDepth > 0)
        {
            action();
            return;
        }
        var previous = dirty;
        // The deep copy comes from a JSON round trip. LoadedFileSha256 and VatOwnerKey are then
        // copied over explicitly, so a rollback keeps both values.
        var copy = System.Text.Json.JsonSerializer.Deserialize<PreloadYearCapture>(
            System.Text.Json.JsonSerializer.Serialize(capture))!;
        copy.LoadedFileSha256 = capture.LoadedFileSha256;
        copy.VatOwnerKey = capture.VatOwnerKey;
        try
        {
            // Order matters: history space is ensured, the action runs with the nesting guard set,
            // and Validate checks the result. `dirty`, Sync and Calculate follow only if no
            // exception was thrown.
            PreloadCaptureWorkflow.EnsureHistorySpace(capture);
            mutationDepth = 1;
            try { action(); }
            finally { mutationDepth = 0; }
            PreloadCaptureWorkflow.Validate(capture, context);
            dirty = true;
            Sync();
            Calculate(true);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Only the listed exception types trigger a rollback. Parse errors inside the action,
            // such as a FormatException from Number or Guid.Parse, restore the snapshot and the
            // earlier `dirty` value and show the message.
            capture = copy; dirty = previous; Sync(); Refresh(); status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Parses with the invariant culture, allowing only a leading sign and a decimal point. For
    /// example, "-1500.50" gives -1500.50, while "1,500" or "1e3" throws a FormatException.
    /// </summary>
    private static decimal Number(string text) => decimal.Parse(text,
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
        CultureInfo.InvariantCulture);

    private void Adjustment()
    {
        // Manual adjustments are gated by RentalManualAllowed for the Rental606 profile and by
        // ProfileManualAllowed for every other profile.
        if (!(profile == PreloadProfile.Rental606 ? RentalManualAllowed() : ProfileManualAllowed())) return;
        if (context == null || capture == null) return;
        var values = Editor("Ajuste firmado con soporte",
            ("Concept", "Concepto: Ingreso / Deducción / IVA / Retención ISR", "Ingreso"),
            ("Month", "Mes afectado", context.Taxpayer.Month.ToString()),
            ("Amount", "Importe firmado MXN", ""),
            ("Reason", "Motivo (opcional)", ""),
            ("Support", "Referencia (opcional)", ""));
        if (values == null) return;
        // Parsing happens inside the Mutation action, so a bad month or amount is rolled back
        // rather than left half-applied.
        Mutation(() =>
        {
            PreloadCaptureWorkflow.AddAdjustment(capture, int.Parse(values["Month"]), values["Concept"],
                Number(values["Amount"]), values["Reason"], values["Support"]);
            // Only the "IVA" concept marks IVA as manual. Every other concept text, such as
            // "Deducción" or "Retención ISR", marks ISR.
            MakeManual(values["Concept"] == "IVA" ? "IVA" : "ISR");
        });
    }

    private void Adjustments()
    {
        if (!(profile == PreloadProfile.Rental606 ? RentalManualAllowed() : ProfileManualAllowed())) return;
        if (capture == null) return;
        // The modal table of adjustments blocks until it is closed, so the user sees the ids
        // before the voiding form opens.
        Table("Ajustes conservados", capture.Adjustments, Array.Empty<string>());
        var values = Editor("Anular sin borrar historial", ("Id", "Id ajuste activo (vacío para salir)", ""),
            ("Reason", "Motivo anulación", ""));
        // A blank id exits without changes. A malformed id makes Guid.Parse throw a
        // FormatException inside Mutation, which rolls back the edit and shows the message.
        if (values != null && !string.IsNullOrWhiteSpace(values["Id"]))
            Mutation(() => PreloadCaptureWorkflow.VoidAdjustment(capture,
                Guid.Parse(values["Id"]), values["Reason"]));
    }
}
