/*
 * A WPF user control for preparing monthly tax figures for regime 601 legal entities. It builds
 * its whole layout in code: a header, RFC/year/month context boxes, action buttons, a status row,
 * and tabs for summary, income, VAT, period payments, ISR and payroll ISR. The loaded data, the
 * per-year capture and the field text boxes are shared state. Edits are compared against the
 * capture's history, and before a capture changes, history space is reserved for the new events
 * plus all pending field logs. If that reservation fails, every field is rolled back to the stored
 * values.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    /// <summary>
    /// Both report checkboxes only feed optional rows of the Excel summary, as the caption added in
    /// Initialize601ReportOptions states.
    /// </summary>
    private readonly CheckBox reportSupplierVat = new() { Content = "IVA retenido a proveedores por enterar", Margin = new Thickness(4) };
    private readonly CheckBox reportAssimilated = new() { Content = "ISR de asimilados", Margin = new Thickness(4) };
    private readonly TextBox rfc = new() { Width = 130, CharacterCasing = CharacterCasing.Upper };
    /// <summary>
    /// Year and month default to today's date; ContextMatches parses them as integers, so
    /// non-numeric text never matches the loaded profile.
    /// </summary>
    private readonly TextBox year = new() { Width = 58, Text = DateTime.Today.Year.ToString() };
    private readonly TextBox month = new() { Width = 38, Text = DateTime.Today.Month.ToString() };
    private readonly TabControl views = new();
    private readonly StackPanel context = new(), actions = new(), summary = new(), income = new(), vat = new();
    private readonly StackPanel payments = new(), isr = new(), payroll = new();
    private readonly TextBlock status = new()
    {
        Text = "Elige RFC, ejercicio, mes y carpeta de XML. Incluye facturas anteriores para conciliar pagos.",
        TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12,
        Margin = new Thickness(0, 2, 6, 2),
    };
    /// <summary>
    /// Capture text boxes keyed by capture key; FieldNeedsLog601 compares their text to history,
    /// and CanMutateCapture601 writes stored values back into them.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = [];
    private readonly CheckBox reviewed = new()
    {
        Content = "Revisé cobertura, régimen 601 ordinario, pagos efectivos y procedencia de ajustes y acreditamiento.",
        Margin = new Thickness(0, 10, 0, 6),
    };
    private readonly CheckBox noPayroll = new()
    { Content = "Confirmo que no hubo nómina en este mes (solo si no existen CFDI N del periodo)." };
    private Precarga601Data? data;
    private Precarga601Inputs? inputs;
    private PreResult? result;
    /// <summary>
    /// Non-null exactly while a read is running, which is what IsBusy reports; the "Cancelar
    /// lectura" button calls Cancel on it.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// CanMutateCapture601 raises setting while writing stored values back and restores the
    /// previous value afterwards, so an outer true survives nesting.
    /// </summary>
    private bool manualChanged, setting;
    private readonly WrapPanel cancelPanel = new() { Visibility = Visibility.Collapsed };
    private Pre601YearCapture? yearCapture;
    /// <summary>
    /// With a local QA session the store is rooted at its StoreRoot plus "601"; without one the
    /// store receives null.
    /// </summary>
    private readonly Precarga601CaptureStore store = new(LocalQaSession.Current is null ? null
        : Path.Combine(LocalQaSession.Current.StoreRoot, "601"));
    private readonly StackPanel isrDetails = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel vatDetails = new() { Visibility = Visibility.Collapsed };
    private readonly CheckBox vatReviewed = new()
    { Content = "Confirmo cobertura IVA, pago efectivo y procedencia del acreditamiento.", Margin = new Thickness(0, 8, 0, 5) };
    private readonly CheckBox payrollReviewed = new()
    { Content = "Confirmo nómina y retenciones del periodo; no son ISR propio.", Margin = new Thickness(0, 8, 0, 5) };
    private readonly CheckBox isrXmlMode = new() { Content = "Usar ingresos de los XML, sin ajustes adicionales", Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox vatXmlMode = new() { Content = "Usar IVA de los XML, sin ajustes adicionales", Margin = new Thickness(0, 6, 0, 6) };
    private readonly List<string> captureErrors = [];
    private readonly StateTaxWidget stateTaxes;
    private readonly TextBlock isrMissing = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly TextBlock vatMissing = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private bool contextHadMismatch601;
    private readonly StackPanel isrResult = new();
    /// <summary>
    /// Payroll starts in XML mode, unlike the ISR and VAT mode boxes, which start unchecked.
    /// </summary>
    private readonly CheckBox payrollXmlMode = new() { Content = "Usar XML sin ajustes", FontSize = 13, Margin = new Thickness(0, 6, 0, 6), IsChecked = true };
    private string? editFocusKey;
    private int editFocusCaret;
    private bool editRefreshPending;
    private readonly ComboBox loadModeChoice = new() { Width = 231, MinHeight = 27, FontSize = 13, SelectedIndex = 0 };
    private readonly ComboBox priorChoice = new() { Width = 216, MinHeight = 27, FontSize = 13 };
    private readonly TextBox priorText = new() { Width = 125, Height = 27, FontSize = 13, Tag = "ISR.Prior" };
    private readonly CheckBox priorNoApply = new() { Content = "No aplica", FontSize = 12, Margin = new Thickness(5, 3, 5, 0) };
    private readonly StackPanel priorPanel = new() { Margin = new Thickness(7, 2, 7, 5) };
    private readonly TextBlock priorComparison = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
    private Button? loadFolderButton;
    private bool guidedSetting;
    private readonly PayrollPresenceStore payrollPresenceStore = new(null);
    private PayrollPresencePeriod payrollPresence = new();

    /// <summary>
    /// True from the moment a cancellation source is assigned until it is cleared again.
    /// </summary>
    public bool IsBusy => cancel is not null;

    /// <summary>
    /// Null until a folder has been loaded.
    /// </summary>
    public TaxpayerProfile? ActiveProfile => data?.Dossier.Profile;
    public void RefreshStateTaxes() => stateTaxes.Sync();

    private readonly ContentControl conceptHost = new();
    private readonly StackPanel conceptBody = new();
    private readonly TextBlock conceptTitle = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 6) };
    private readonly Button returnSummary = new()
    {
        Content = "Volver al resumen",
        FontSize = 13,
        Padding = new Thickness(6, 2, 6, 2),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };
    private readonly Dictionary<string, Border> conceptPanels = [];
    private string openedConcept = "INITIAL";
    private bool presentationReady;
    private bool monthSync;
    private ComboBox? monthChoice;
    private FrameworkElement? coefficientGroup, coefficientOrigin;
    private Expander? advancedConcept;
    private string displayedConcept = "INITIAL";
    private StackPanel? compactRows;
    private readonly TextBlock conceptDiagnostic = new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 3),
    };
    private readonly HashSet<string> expandedConcepts = [];
    private readonly WrapPanel incomeQuickActions = new() { Margin = new Thickness(0, 2, 0, 3) };
    private readonly StackPanel isrExtraRows = new() { Margin = new Thickness(7, 3, 7, 4) };
    private readonly StackPanel vatExtraRows = new();
    private PreloadSourceSnapshot? observedSources601;
    private PreloadSourceChanges? sourceChanges601;
    private string sourceReviewNotice601 = "";
    private readonly RequiredInputFeedback requiredFeedback = new();
    private readonly StackPanel manualIsrQuick = new() { Margin = new Thickness(0, 3, 0, 3) };

    /// <summary>
    /// Null while the control is not hosted in a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    public PrecargaFiscalView()
    {
        // stateTaxes is created first because Initialize601ReportOptions docks its Header; the
        // lambdas read data at call time, so later loads are seen without rebuilding the widget.
        stateTaxes = new StateTaxWidget(this, () => data?.Dossier, () => data?.Dossier.Profile, "PM601");
        var layout = new DockPanel { Margin = new Thickness(7), LastChildFill = true, Background = Brushes.White };
        Content = layout;
        var topArea = new StackPanel();
        DockPanel.SetDock(topArea, Dock.Top);
        layout.Children.Add(topArea);
        topArea.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(26, 66, 96)),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new TextBlock { Text = "Precarga fiscal · Personas morales · Régimen general 601",
                Foreground = Brushes.White, FontSize = 14 },
        });
        var identity = new WrapPanel { Margin = new Thickness(0, 4, 0, 1) };
        topArea.Children.Add(context);
        context.Children.Add(identity);
        AddContext(identity, "RFC", rfc);
        AddContext(identity, "Ejercicio", year);
        AddContext(identity, "Mes", month);

        var firstActionRow = new WrapPanel();
        actions.Children.Add(firstActionRow);
        topArea.Children.Add(actions);
        InitializeGuided601(firstActionRow);
        // The button is kept in a field, unlike the other action buttons, which are discarded.
        loadFolderButton = Button(firstActionRow, "Elegir carpeta XML", async () => await LoadFolder(), true);
        Button(firstActionRow, "Exportar Excel", Export, true);
        Button(firstActionRow, "Guardar expediente", SaveCaptures, true);
        Button(firstActionRow, "Recuperar expediente", RecoverCaptures, true);
        Button(firstActionRow, "Ver documentos", () => ShowDocuments(data?.Documentos ?? []), false);
        Button(firstActionRow, "Exportar a PDF", ExportPdf, false);
        // This panel starts collapsed, so the cancel button is hidden until the panel is made
        // visible.
        Button(cancelPanel, "Cancelar lectura", () => cancel?.Cancel(), false);
        topArea.Children.Add(cancelPanel);

        var statusRow = new DockPanel();
        // The button is docked right before status is added, so the status text, as the last
        // child, fills the remaining width and trims with an ellipsis.
        DockPanel.SetDock(Button(statusRow, "Ver detalles", ShowStatusDetails, false), Dock.Right);
        statusRow.Children.Add(status);
        topArea.Children.Add(statusRow);

        layout.Children.Add(views);
        Tab("Resumen", summary);
        Tab("Ingresos", income);
        Tab("IVA", vat);
        Tab("Pagos del periodo", payments);
        Tab("ISR PM", isr);
        Tab("ISR sueldos", payroll);

        // Inputs are created before the checkbox handlers are wired and before the first Refresh.
        CreateInputs();
        // This replaces the caption given in the field initializer.
        reviewed.Content = "Confirmo cobertura de ingresos y datos numéricos ISR revisados; estimación preliminar.";
        reviewed.Checked += (_, _) => ReviewChanged("ISR");
        reviewed.Unchecked += (_, _) => ReviewChanged("ISR");
        vatReviewed.Checked += (_, _) => ReviewChanged("IVA");
        vatReviewed.Unchecked += (_, _) => ReviewChanged("IVA");
        payrollReviewed.Checked += (_, _) => ReviewChanged("Nómina");
        payrollReviewed.Unchecked += (_, _) => ReviewChanged("Nómina");
        noPayroll.Checked += (_, _) => ReviewChanged("Sin nómina");
        noPayroll.Unchecked += (_, _) => ReviewChanged("Sin nómina");
        isrXmlMode.Checked += (_, _) => IsrModeChanged();
        isrXmlMode.Unchecked += (_, _) => IsrModeChanged();
        vatXmlMode.Checked += (_, _) => VatModeChanged();
        vatXmlMode.Unchecked += (_, _) => VatModeChanged();
        payrollXmlMode.Checked += (_, _) => PayrollModeChanged601();
        payrollXmlMode.Unchecked += (_, _) => PayrollModeChanged601();
        // Any edit to RFC, year or month goes through ContextChanged.
        foreach (var box in new[] { rfc, year, month })
            box.TextChanged += (_, _) => ContextChanged();
        Initialize601ReportOptions();
        Initialize601Presentation(layout);
        // The layout is first set as Content so earlier setup works on a hosted tree, then
        // replaced by the viewport wrapper before the first Refresh.
        Content = PreloadViewport.Wrap(layout);
        Refresh();
    }

    /// <summary>
    /// Builds a horizontal label-plus-box pair and resets the box's margin, height and font so all
    /// three context boxes look alike.
    /// </summary>
    private static void AddContext(Panel p, string name, TextBox b)
    {
        var field = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 1) };
        field.Children.Add(new TextBlock { Text = name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        PreloadViewport.Name(b, name);
        b.Margin = new Thickness(0);
        b.MinHeight = 25;
        b.FontSize = 13;
        field.Children.Add(b);
        p.Children.Add(field);
    }

    /// <summary>
    /// True only when data is loaded and the trimmed RFC, the parsed year and the parsed month all
    /// equal the loaded profile; for example, a month of "03" parses to 3 and matches Month 3.
    /// </summary>
    private bool ContextMatches() => data is not null && rfc.Text.Trim() == data.Dossier.Profile.Rfc
        && int.TryParse(year.Text, out var y) && y == data.Dossier.Profile.Year
        && int.TryParse(month.Text, out var m) && m == data.Dossier.Profile.Month;

    /// <summary>
    /// Adds one row to the actions area: the state-tax header docked right and an expander with the
    /// Excel-only options filling the rest.
    /// </summary>
    private void Initialize601ReportOptions()
    {
        var reportOptions = new StackPanel();
        reportOptions.Children.Add(new TextBlock { Text = "Filas opcionales del resumen Excel. No cambian cálculos ni capturas.", FontSize = 12 });
        reportOptions.Children.Add(reportSupplierVat);
        reportOptions.Children.Add(reportAssimilated);
        var rateRow = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(0, 3, 0, 3),
        };
        DockPanel.SetDock(stateTaxes.Header, Dock.Right);
        rateRow.Children.Add(stateTaxes.Header);
        rateRow.Children.Add(new Expander
        {
            Header = "Opciones del reporte Excel 601",
            Content = reportOptions,
        });
        actions.Children.Add(rateRow);
    }

    /// <summary>
    /// Decides whether a field's current value differs from its last logged entry for this period.
    /// Fields owned by an active XML mode are skipped. The origin is chosen in order: confirmed "No
    /// aplica", then an XML-mode default, otherwise manual capture. With no history, blank text
    /// yields false and "100" yields true, because a null last makes the first test true and
    /// short-circuits past last.Origin.
    /// </summary>
    private bool FieldNeedsLog601(string key)
    {
        if (yearCapture is null || data is null || PeriodCapture is not { } period) return false;
        if (period.IsrXmlMode.GetValueOrDefault() && Precarga601IsrMode.CaptureKeys.Contains(key) ||
            period.VatXmlMode.GetValueOrDefault() && Precarga601VatMode.CaptureKeys.Contains(key)) return false;
        // Only the newest history entry for this key and period counts.
        var last = yearCapture.History.LastOrDefault(x => x.Field == key && x.Period == data.Dossier.Profile.Period);
        var origin = period.NoApply.Contains(key) ? "No aplica confirmado"
            : period.VatDefaultFields.Contains(key) || period.IsrDefaultFields.Contains(key) ? "Predeterminado del modo XML"
            : "Captura manual";
        return (last?.Value != fields[key].Text || last.Origin != origin)
            && (last is not null || !string.IsNullOrWhiteSpace(fields[key].Text));
    }

    /// <summary>
    /// Every field key is counted, annual and periodic alike.
    /// </summary>
    private int PendingFieldLogs601() => fields.Keys.Count(FieldNeedsLog601);

    /// <summary>
    /// Reserves history room for the requested events plus every pending field log. If
    /// EnsureHistorySpace throws ArgumentException, the on-screen edits are discarded: each field
    /// is reset from storage, reviews are resynced, the view refreshes and the exception message
    /// appears in the status line.
    /// </summary>
    private bool CanMutateCapture601(int events = 1)
    {
        // Without a year capture nothing can be recorded, so any change is refused.
        if (yearCapture is null) return false;
        try
        {
            Precarga601Workflow.EnsureHistorySpace(yearCapture, events + PendingFieldLogs601());
            return true;
        }
        catch (ArgumentException exception)
        {
            var wasSetting = setting;
            setting = true;
            try
            {
                foreach (var (key, field) in fields)
                    field.Text = (Precarga601Workflow.AnnualKeys.Contains(key)
                        ? yearCapture.AnnualFields : PeriodCapture!.Fields).GetValueOrDefault(key, "");
                SyncReviews();
            }
            finally { setting = wasSetting; }
            // Refresh runs after setting has been restored.
            Refresh();
            status.Text = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Friendly labels for the ISR capture keys; any other key is shown as the key itself.
    /// </summary>
    private static string EditLabel601(string key) => key switch
    {
        "ISR.MonthIncome" => "Ingreso nominal del mes",
        "ISR.PtuCapture" => "PTU pagada deducible",
        "ISR.Advances" => "Anticipos a socios",
        "ISR.Losses" => "Pérdidas fiscales aplicadas",
        "ISR.Art54" => "ISR acreditable del artículo 54",
        "ISR.OtherIsr" => "Otros créditos de ISR",
        "ISR.Previous" => "Pagos provisionales anteriores",
        _ => key,
    };

    /// <summary>
    /// Resolves the period from the loaded profile's month, not from the month text box, and stays
    /// null until both data and a year capture exist.
    /// </summary>
    private Pre601PeriodCapture? PeriodCapture
        => data is not null && yearCapture is not null ? yearCapture.Period(data.Dossier.Profile.Month) : null;
}
