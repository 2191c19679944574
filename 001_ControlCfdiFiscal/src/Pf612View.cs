/*
 * A WPF user control, built entirely in code, for preparing a regime 612 working paper for one RFC
 * and month: provisional ISR accumulated from January, plus monthly VAT. The constructor lays out
 * the identity boxes, an action toolbar and tabs whose grids bind directly to the lists of a
 * Pf612WorkingSession. Refresh rebinds those grids and fills the derived grids from a preview
 * paper built by Pf612Determination.Rebase. Load, calculate, save, reopen and export each call
 * Commit first, then run their heavy work on Task.Run while SetBusy blocks input. The shared flags
 * dirty and sync and the cached result decide when figures are stale: user edits clear the result,
 * while updates made with sync set are not treated as edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml;
using ControlCfdiFiscal.Core; using ControlCfdiFiscal.Core.PfGeneral; using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// The public constructor always builds the PersonaFisica flavor. The private constructor takes the
/// flavor, which picks the texts, the taxpayer kind and the value passed to loading, saving and
/// export file names.
/// </summary>
public class Pf612View : UserControl
{
    /// <summary>
    /// Fixed at construction. Profile uses it to choose TaxpayerKind, and it is passed to
    /// Pf612Workflow.Load, to Pf612SessionStore.Load and into saved and exported file names.
    /// </summary>
    private readonly Pf612Flavor flavor;
    /// <summary>
    /// Year starts as 2026 and month as the current calendar month. Profile parses both with
    /// int.TryParse and throws ArgumentException when either is not an integer.
    /// </summary>
    private readonly TextBox rfc = new(), year = new() { Text = "2026" }, month = new() { Text = DateTime.Today.Month.ToString() };
    /// <summary>
    /// ReadSettings copies these boxes into the session and Attach copies them back. Their
    /// TextChanged handlers mark the work changed only while a session exists and sync is off.
    /// </summary>
    private readonly TextBox responsible = new(), evidence = new(), from = new(), to = new();
    /// <summary>
    /// The four confirmations map to ProfileConfirmed, CoverageReviewed, CreditabilityReviewed and
    /// BorderStimulusReviewed. ReadSettings compares IsChecked with true, so an indeterminate box
    /// is stored as false.
    /// </summary>
    private readonly CheckBox profile = new() { Content = "Confirmo tipo/RFC/régimen612 y vigencia respaldados" }, coverage = new() { Content = "Cobertura revisada; faltantes no son cero" }, creditability = new() { Content = "Acreditamiento IVA art5 y uso empresarial revisado" }, border = new() { Content = "Estímulo IVA8% y requisitos revisados" };
    private readonly TextBlock status = new() { Text = "Selecciona XML/ZIP, incluido enero a mes y facturas anteriores de REP. No se descarga SAT.", TextWrapping = TextWrapping.Wrap }, total = new() { Text = "Sin determinación", TextWrapping = TextWrapping.Wrap }, path = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Read-only cross grids on the Pagos tab, filled from Pf612Cross using the preview paper.
    /// Double-clicking a row opens the documents whose UUIDs the row lists.
    /// </summary>
    private readonly DataGrid paymentCross = Grid(), taxCross = Grid();
    private readonly TabControl tabs = new();
    /// <summary>
    /// income, fields, questions, choices, sources, movements, notes and investments are the
    /// editable grids: Commit flushes them, and their cell edits clear the result. The other grids
    /// only display data.
    /// </summary>
    private readonly DataGrid income = Grid(), fields = Grid(), questions = Grid(), choices = Grid(), sources = Grid(), movements = Grid(), results = Grid(), documents = Grid(), cash = Grid(), vat = Grid(), payroll = Grid(), notes = Grid(), investments = Grid(), history = Grid();
    /// <summary>
    /// Every control in busyControls is disabled while busy. Buttons in sessionButtons also stay
    /// disabled when there is no session, so calculate, save and the exports need loaded work.
    /// </summary>
    private readonly List<Control> busyControls = []; private readonly List<Button> sessionButtons = [];
    /// <summary>
    /// sync suppresses change handlers during updates made in code, and dirty drives the
    /// unsaved-changes prompts. importCancellation is non-null only while LoadSources runs, which
    /// is what lets the cancel button enable. recoveryShown makes Save show the recovery notice
    /// until it is first accepted.
    /// </summary>
    private Pf612WorkingSession? session; private Pf612Result? result; private bool dirty, sync; private CancellationTokenSource? importCancellation; private Button? cancelImport; private bool recoveryShown;
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Columns are declared explicitly unless AutoGenerateColumns is turned back on later, and
    /// users cannot add or delete rows. Rows therefore change only through code, such as the
    /// investment add and remove buttons.
    /// </summary>
    private static DataGrid Grid() => new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MinHeight = 180, MaxHeight = 430, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, Margin = new(0, 5, 0, 8), EnableRowVirtualization = true, EnableColumnVirtualization = true };
    /// <summary>
    /// Editable columns bind two-way and push their value on lost focus, which is why Commit must
    /// end editing before any action reads the session. ValidatesOnExceptions turns unparsable
    /// input into a validation error that makes CommitEdit fail. Read-only columns bind one-way
    /// with an optional StringFormat.
    /// </summary>
    private static void Text(DataGrid grid, string heading, string property, bool editable = false, int width = 135, string? format = null) => grid.Columns.Add(new DataGridTextColumn { Header = heading, IsReadOnly = !editable, Width = width, Binding = new Binding(property) { Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, ValidatesOnExceptions = true, StringFormat = format } });
    /// <summary>
    /// Three-state checkbox, so a null value shows differently from false. It writes back as soon
    /// as it is clicked.
    /// </summary>
    private static void Bool(DataGrid grid, string heading, string property) => grid.Columns.Add(new DataGridCheckBoxColumn { Header = heading, IsThreeState = true, Width = 110, Binding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
    /// <summary>
    /// Combo column that writes the chosen string back as soon as it changes. Only values in the
    /// given array can be picked from the list.
    /// </summary>
    private static void Pick(DataGrid grid, string heading, string property, string[] values) => grid.Columns.Add(new DataGridComboBoxColumn { Header = heading, Width = 190, ItemsSource = values, SelectedItemBinding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
    /// <summary>
    /// Optional hook that Calculate and Export call with the session profile. When it returns true,
    /// both refuse and direct the user to the 625 module instead.
    /// </summary>
    public Func<TaxpayerProfile, bool>? ComposedIn625 { get; set; }
    public Pf612View() : this(Pf612Flavor.PersonaFisica) { }
    private Pf612View(Pf612Flavor flavor)
    {
        // The es-MX language makes bindings without an explicit culture format and parse numbers
        // and dates with Mexican Spanish conventions.
        this.flavor = flavor; Language = XmlLanguage.GetLanguage("es-MX");
        var moduleTitle = "P.F. Actividad Empresarial y Profesional";
        var all = new StackPanel { Margin = new Thickness(16) };
        Content = new ScrollViewer { Content = all, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        all.Children.Add(new TextBlock { Text = moduleTitle + " / régimen612", FontSize = 24, FontWeight = FontWeights.SemiBold }); all.Children.Add(new TextBlock { Text = flavor == Pf612Flavor.PersonaFisica ? "ISR provisional acumulado enero a mes: ingresos, deducciones autorizadas, PTU, pérdidas y pagos reales. IVA mensual." : "ISR provisional sobre utilidad cobrada/pagada acumulada, sin coeficiente. PTU pagada acumulada; inversiones fiscales validadas.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 10) });
        var identity = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 }; all.Children.Add(identity);
        // Each identity box gets an automation id made from the title without spaces plus a
        // suffix. Editing RFC, year or month while a session exists hides the tabs and drops the
        // result but keeps the session. ReadSettings and the checks after each await then reject
        // work whose profile no longer matches the boxes. Attach and SetContext set sync, so their
        // own updates do not trigger this.
        foreach (var field in new[] { ("RFC " + (flavor == Pf612Flavor.PersonaFisica ? "PF13" : "PM12"), rfc, "Rfc"), ("Ejercicio2025/2026", year, "Year"), ("Mes1-12", month, "Month") })
        { var slot = new StackPanel { Margin = new(0, 0, 8, 8) }; slot.Children.Add(new TextBlock { Text = field.Item1 }); slot.Children.Add(field.Item2); identity.Children.Add(slot); AutomationProperties.SetAutomationId(field.Item2, moduleTitle.Replace(" ", "") + field.Item3); busyControls.Add(field.Item2); field.Item2.TextChanged += (_, _) => { if (session is not null && !sync) { tabs.Visibility = Visibility.Collapsed; result = null; results.ItemsSource = null; total.Text = "Contexto cambiado: vuelve a cargar el RFC/periodo correcto. Sesión previa conservada."; } }; }
        var buttons = new WrapPanel(); all.Children.Add(buttons);
        // The cancel button is kept out of busyControls so SetBusy does not disable it with the
        // rest. It is enabled only while a cancellation source exists.
        cancelImport = FiscalUi.Button("Cancelar importación", RequestCancel, "Pf612.CancelImport"); cancelImport.IsEnabled = false; buttons.Children.Add(cancelImport);
        // Adds an async toolbar button and registers it for busy disabling. With needsSession set
        // it also registers it for the extra session check in SetBusy.
        Button b(string text, Func<Task> callback, bool needsSession = false) { var x = new Button { Content = text, Padding = new(9,6,9,6), Margin = new(0,0,6,6) }; x.Click += async (_, _) => await callback(); buttons.Children.Add(x); busyControls.Add(x); if (needsSession) sessionButtons.Add(x); return x; }
        b("Cargar XML/ZIP", ChooseFiles);
        b("Cargar carpeta", ChooseFolder);
        b("Actualizar determinación", Calculate, true);
        b("Guardar versión local", Save, true);
        b("Reabrir trabajo", Open);
        // All three exports go through Export: the flags choose Excel, a summary PDF, or a PDF
        // with annex tables the user picks. Only the Excel and summary PDF buttons get automation
        // ids.
        var excel = b("Exportar Excel revisable", () => Export(false), true); var pdf = b("PDF resumen", () => Export(true), true); var pdfAnnex = b("PDF con anexos", () => Export(true, true), true); AutomationProperties.SetAutomationId(excel, moduleTitle + "ExportExcel"); AutomationProperties.SetAutomationId(pdf, moduleTitle + "ExportPdf");
        all.Children.Add(status); all.Children.Add(path); all.Children.Add(tabs);
        void Tab(string name, UIElement body) => tabs.Items.Add(new TabItem { Header = name, Content = body });
        // Shared layout for capture rows. XML prefill, Considered and Source are read-only, while
        // manual value, separate adjustment, review flag and reason are editable. Manual and
        // adjustment use a plain format with no thousands separators, so an edited value parses
        // back without grouping characters.
        static void FieldColumns(DataGrid g) { Text(g, "Código", "Code", width: 165); Text(g, "Concepto / criterio", "Concept", width: 340); Text(g, "Precarga XML", "XmlValue", width: 135, format: "{0:#,##0.00########}"); Text(g, "Captura manual", "ManualValue", true, 135, "{0:0.########}"); Text(g, "Ajuste separado", "Adjustment", true, 135, "{0:0.########}"); Text(g, "Considerado", "Considered", width: 135, format: "{0:#,##0.00########}"); Bool(g, "Revisado", "Reviewed"); Text(g, "Motivo / soporte", "Reason", true, 300); Text(g, "Fuente", "Source", width: 300); }
        // Wraps a capture grid with a bulk action that records an explicitly confirmed zero,
        // because an empty manual value counts as pending.
        UIElement CapturePanel(DataGrid grid)
        {
            var c = new StackPanel(); c.Children.Add(new TextBlock { Text = "Vacío es pendiente. La captura sustituye la propuesta y el ajuste queda separado. Selecciona filas para un cero expresamente confirmado; no se crea automáticamente.", TextWrapping = TextWrapping.Wrap });
            var reason = new TextBox { MinHeight = 26 }; c.Children.Add(new TextBlock { Text = "Soporte común para captura0 en filas seleccionadas" }); c.Children.Add(reason);
            var zero = new Button { Content = "Capturar 0 confirmado en selección", HorizontalAlignment = HorizontalAlignment.Left };
            // The zero is written only when not busy, Commit succeeds and the reason is not blank.
            // Each selected capture then gets ManualValue 0, Reviewed true and the trimmed reason.
            // Items.Refresh redraws the rows and Changed invalidates the result. With nothing
            // selected, only the refresh and Changed run.
            zero.Click += (_, _) => { if (IsBusy || !Commit() || reason.Text.Trim().Length == 0) { status.Text = "Escribe soporte y selecciona los campos cuyo cero hayas confirmado."; return; } foreach (Pf612Capture item in grid.SelectedItems.OfType<Pf612Capture>()) { item.ManualValue = 0; item.Reviewed = true; item.Reason = reason.Text.Trim(); } grid.Items.Refresh(); Changed(); };
            c.Children.Add(zero); c.Children.Add(grid); busyControls.Add(reason); busyControls.Add(zero); return c;
        }
        FieldColumns(income); FieldColumns(fields);
        // Refresh splits captures by code prefix: codes starting with INCOME_ fill the Ingresos
        // tab and all others fill Determinación.
        Tab("Ingresos", CapturePanel(income)); Tab("Determinación", CapturePanel(fields));
        // Resumen is the third tab, index 2, and Calculate selects it by that index. Adding a tab
        // before it would change which tab opens after a determination.
        var summary = new StackPanel(); summary.Children.Add(total); Text(results, "Obligación", "Name", width: 190); Text(results, "Causado MXN", "Calculated", width: 135, format: "{0:#,##0.00########}"); Text(results, "Propuesta no aprobada", "PreliminaryPayable", width: 135, format: "{0:#,##0.00########}"); Text(results, "Pago revisable", "ReviewedPayable", width: 135, format: "{0:#,##0.00########}"); Text(results, "Pago pesos CFF20", "PaymentPesos"); Text(results, "Exceso / favor separado", "CreditBalance"); Text(results, "Estado", "State", width: 240); summary.Children.Add(results); Tab("Resumen", summary);
        // Double-click only works after a calculation. It filters Documentos to the obligation's
        // source UUIDs and shows its formula and pending items in the status line.
        results.MouseDoubleClick += (_, _) => { if (result is not null && results.SelectedItem is Pf612ObligationResult item) { ShowDocuments(item.SourceUuids); status.Text = item.Formula + " | " + string.Join("; ", item.Pending); } };
        var settings = new StackPanel();
        void Field(string name, TextBox box) { settings.Children.Add(new TextBlock { Text = name }); settings.Children.Add(box); busyControls.Add(box); }
        // In order, these boxes feed Responsible, ReviewEvidence, RegimeFromPeriod and
        // RegimeToPeriod in ReadSettings.
        Field("", responsible); Field("", evidence); Field("", from); Field("", to);
        foreach (var confirmation in new[] { profile, coverage, creditability, border }) { settings.Children.Add(confirmation); busyControls.Add(confirmation); }
        Text(questions, "Pregunta de elegibilidad/caso ordinario", "Question", width: 600); Bool(questions, "Confirmado", "Confirmed"); Text(questions, "Soporte", "Evidence", true, 330);
        Text(choices, "Obligación", "Name", width: 300); Bool(choices, "Aplica", "Applies"); Text(choices, "Motivo incluso si no aplica", "Reason", true, 450);
        var decideQuestions = new Button { Content = "Aplicar soporte de perfil a preguntas seleccionadas", HorizontalAlignment = HorizontalAlignment.Left };
        // Copies the trimmed profile evidence into every selected question. Confirmed is left to
        // the grid checkbox. Nothing happens when the evidence box is blank.
        decideQuestions.Click += (_, _) => { if (IsBusy || !Commit() || evidence.Text.Trim().Length == 0) return; foreach (Pf612Question q in questions.SelectedItems.OfType<Pf612Question>()) q.Evidence = evidence.Text.Trim(); questions.Items.Refresh(); Changed(); };
        settings.Children.Add(decideQuestions); busyControls.Add(decideQuestions); settings.Children.Add(questions); settings.Children.Add(choices); Tab("Perfil y obligaciones", settings);
        // One decision per CFDI: inclusion, declared validity from a fixed list, review and
        // reason. For PUE invoices there are also payment date, payment month, a full-payment flag
        // and the exchange rate.
        Text(sources, "UUID", "Uuid", width: 310); Bool(sources, "Incluir", "Include"); Pick(sources, "Vigencia declarada", "Vigence", ["Desconocida", "Vigente revisado", "Cancelado revisado", "Excluido revisado"]); Bool(sources, "Revisado", "Reviewed"); Text(sources, "Soporte", "Reason", true, 300); Text(sources, "Fecha pagoPUE", "PuePaymentDate", true, 135, "{0:yyyy-MM-dd}"); Text(sources, "Mes pagoPUE", "PuePaymentPeriod", true, 135); Bool(sources, "PagoPUE completo", "FullPuePayment"); Text(sources, "CambioPUE", "PueExchangeRate", true, 135);
        var reviewSources = new StackPanel();
        reviewSources.Children.Add(new TextBlock { Text = "Revisión por fuente o selección con soporte común. Vigente revisado es manifestación respaldada del usuario, no consulta SAT.", TextWrapping = TextWrapping.Wrap });
        // The bulk validity combo lacks the "Excluido revisado" value that the grid column offers,
        // so that value can only be set row by row.
        var sourceSupport = new TextBox(); var puePeriod = new TextBox { }; var include = new ComboBox { ItemsSource = new[] { "Incluir", "Excluir" }, SelectedIndex = 0 }; var vigence = new ComboBox { ItemsSource = new[] { "Desconocida", "Vigente revisado", "Cancelado revisado" }, SelectedIndex = 0 }; var fullPue = new CheckBox { Content = "Confirmo pagoPUE completo en mes común" };
        reviewSources.Children.Add(new TextBlock { Text = "Soporte común" }); reviewSources.Children.Add(sourceSupport); var sourceRow = new WrapPanel(); sourceRow.Children.Add(include); sourceRow.Children.Add(vigence); reviewSources.Children.Add(sourceRow); reviewSources.Children.Add(new TextBlock { Text = "MesPUE común opcional yyyy-MM (solo facturasPUE seleccionadas)" }); reviewSources.Children.Add(puePeriod); reviewSources.Children.Add(fullPue);
        var reviewSourcesButton = new Button { Content = "Aplicar revisión a fuentes seleccionadas", HorizontalAlignment = HorizontalAlignment.Left };
        reviewSourcesButton.Click += (_, _) => { if (IsBusy || !Commit() || session is null || sourceSupport.Text.Trim().Length == 0) return; foreach (Pf612SourceDecision d in sources.SelectedItems.OfType<Pf612SourceDecision>()) { d.Include = include.SelectedIndex == 0; d.Vigence = vigence.SelectedItem?.ToString() ?? "Desconocida"; d.Reviewed = true; d.Reason = sourceSupport.Text.Trim(); CfdiDocument document = session.Dossier.Documents.Single(e => e.Document.Uuid == d.Uuid).Document; if (puePeriod.Text.Length > 0 && document.Type == "I" && document.PaymentMethod == "PUE") { d.PuePaymentPeriod = puePeriod.Text; d.PuePaymentDate = null; d.FullPuePayment = fullPue.IsChecked == true; } } sources.Items.Refresh(); Changed(); };
        reviewSources.Children.Add(reviewSourcesButton); reviewSources.Children.Add(sources); Tab("Revisar fuentes", reviewSources); busyControls.AddRange(new Control[] { sourceSupport, puePeriod, include, vigence, fullPue, reviewSourcesButton });
        // Editable columns bind through Decision, so edits land on the session's
        // Pf612MovementDecision. UUID, period, direction, proposed basis and status come from the
        // preview row and are read-only.
        Text(movements, "Actividad", "Decision.ActivityLabel", true, 170); Pick(movements, "Operación", "Decision.TransactionType", ["Pendiente", "Empresarial", "Profesional"]); Pick(movements, "Contraparte", "Decision.CounterpartyKind", ["Pendiente", "PF", "PM"]); Text(movements, "UUID factura", "InvoiceUuid", width: 300); Text(movements, "Periodo", "Period", width: 85); Text(movements, "Sentido", "Direction", width: 90); Text(movements, "Contraprestación propuesta", "NetBasis", width: 135, format: "{0:#,##0.00########}"); Text(movements, "Corrección manual neta", "Decision.NetBasisOverride", true, 135, "{0:0.########}"); Pick(movements, "Naturaleza", "Decision.Nature", ["Pendiente", "Actividad PF612", "Gasto autorizado", "Inversión", "Otro ingreso", "Excluir"]); Bool(movements, "Caja revisada", "Decision.CashReviewed"); Bool(movements, "ISR revisado", "Decision.IsrReviewed"); Bool(movements, "IVA revisado", "Decision.VatReviewed"); Text(movements, "Soporte", "Decision.Reason", true, 300); Text(movements, "Estado documental", "Status", width: 450);
        var flow = new StackPanel(); flow.Children.Add(new TextBlock { Text = "ImpPagado bruto NO es ingreso neto. Revisa propuesta y clasificación por movimiento. Gasto fiscal autorizado e inversión por calendario revisado; compra de activo no es gasto íntegro.", TextWrapping = TextWrapping.Wrap });
        var flowSupport = new TextBox(); var nature = new ComboBox { ItemsSource = new[] { "Pendiente", "Actividad PF612", "Gasto autorizado", "Inversión", "Otro ingreso", "Excluir" }, SelectedIndex = 0 }; var flowCash = new CheckBox { Content = "Caja" }; var flowIsr = new CheckBox { Content = "ISR" }; var flowVat = new CheckBox { Content = "IVA" }; flow.Children.Add(flowSupport); var flowRow = new WrapPanel(); foreach (UIElement item in new UIElement[] { nature, flowCash, flowIsr, flowVat }) flowRow.Children.Add(item); flow.Children.Add(flowRow);
        var applyFlow = new Button { Content = "Aplicar naturaleza/revisión a movimientos seleccionados", HorizontalAlignment = HorizontalAlignment.Left };
        // Sets the nature and all three review flags from the bulk controls. An unchecked box
        // therefore clears a review already recorded on the selected rows.
        applyFlow.Click += (_, _) => { if (IsBusy || !Commit() || flowSupport.Text.Trim().Length == 0) return; foreach (MovementEditor item in movements.SelectedItems.OfType<MovementEditor>()) { item.Decision.Nature = nature.SelectedItem?.ToString() ?? "Pendiente"; item.Decision.CashReviewed = flowCash.IsChecked == true; item.Decision.IsrReviewed = flowIsr.IsChecked == true; item.Decision.VatReviewed = flowVat.IsChecked == true; item.Decision.Reason = flowSupport.Text.Trim(); } movements.Items.Refresh(); Changed(); };
        flow.Children.Add(applyFlow); flow.Children.Add(movements); Tab("Flujo ISR IVA", flow); busyControls.AddRange(new Control[] { flowSupport, nature, flowCash, flowIsr, flowVat, applyFlow });
        // These grids show anonymous projections built in Refresh and ShowDocuments. Their columns
        // are generated from the projected property names and kept read-only.
        documents.AutoGenerateColumns = cash.AutoGenerateColumns = vat.AutoGenerateColumns = payroll.AutoGenerateColumns = history.AutoGenerateColumns = true; documents.IsReadOnly = history.IsReadOnly = cash.IsReadOnly = vat.IsReadOnly = payroll.IsReadOnly = true;
        Text(paymentCross, "Mes", "Period", width: 80); Text(paymentCross, "Sentido", "Direction", width: 95); Text(paymentCross, "Pagado MXN válido", "PaidMxn", width: 160, format: "{0:#,##0.00########}"); Text(paymentCross, "Pagado monedaDR", "PaidDr", width: 160, format: "{0:#,##0.00########}"); Text(paymentCross, "MonedaDR", "CurrencyDr", width: 80); Text(paymentCross, "MonedaP", "CurrencyP", width: 80); Text(paymentCross, "Vinculadas", "Linked", width: 85); Text(paymentCross, "Pendientes", "Pending", width: 85);
        Text(taxCross, "Mes", "Period", width: 80); Text(taxCross, "Sentido", "Direction", width: 95); Text(taxCross, "Base MXN válida", "BaseMxn", width: 160, format: "{0:#,##0.00########}"); Text(taxCross, "Impuesto MXN válido", "AmountMxn", width: 160, format: "{0:#,##0.00########}"); Text(taxCross, "Impuesto", "Tax", width: 85); Text(taxCross, "Tipo", "Kind", width: 85); Text(taxCross, "Factor", "Factor", width: 85); Text(taxCross, "Tasa", "Rate", width: 80);
        paymentCross.MinHeight = taxCross.MinHeight = 100; paymentCross.MaxHeight = taxCross.MaxHeight = 160; paymentCross.IsReadOnly = taxCross.IsReadOnly = true; cash.MaxHeight = 230;
        // Payments tab order: payment cross, tax cross, then the REP cash detail with its own
        // smaller height cap.
        var pago = new StackPanel(); pago.Children.Add(new TextBlock { Text = "Cruces documentales vinculados por FechaPago. Pendientes fuera de suma; no aprobación fiscal. Doble clic abre UUID.", TextWrapping = TextWrapping.Wrap }); pago.Children.Add(paymentCross); pago.Children.Add(taxCross); pago.Children.Add(cash); Tab("Pagos", pago);
        // Uuids is a space-separated list; empty entries are dropped before the documents tab is
        // filtered.
        paymentCross.MouseDoubleClick += (_, _) => { if (paymentCross.SelectedItem is Pf612PaymentCross item) ShowDocuments(item.Uuids.Split(' ', StringSplitOptions.RemoveEmptyEntries)); };
        taxCross.MouseDoubleClick += (_, _) => { if (taxCross.SelectedItem is Pf612TaxCross item) ShowDocuments(item.Uuids.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }; Tab("IVA detalle", vat); Tab("Nómina", payroll);
        // Notes link to an invoice UUID and a treatment, and the three condition flags record what
        // was checked. The month is typed as text, so its format is not enforced by the grid.
        Text(notes, "UUID nota", "Uuid", width: 310); Text(notes, "UUID factura", "InvoiceUuid", true, 310); Pick(notes, "Tratamiento", "Treatment", ["Pendiente", "Saldo nunca cobrado", "Devolución cobro reconocido", "No aplicar"]); Text(notes, "Mes confirmado devolución", "Period", true, 135); Bool(notes, "Ingreso reconocido antes", "PriorIncomeRecognized"); Bool(notes, "Saldo nunca cobrado", "NeverCollectedBalance"); Bool(notes, "No neteada antes", "NotAlreadyNetted"); Bool(notes, "Revisado", "Reviewed"); Text(notes, "Soporte", "Reason", true, 300); Tab("Notas", notes);
        Text(investments, "UUID activo", "AssetUuid", true, 310); Text(investments, "Periodo yyyy-MM", "Period", true, 135); Text(investments, "Deducción fiscal MXN", "FiscalDeduction", true, 135); Bool(investments, "Revisado", "Reviewed"); Text(investments, "Criterio/calendario fiscal", "Criterion", true, 450);
        var investmentsPanel = new StackPanel(); investmentsPanel.Children.Add(new TextBlock { Text = "PF612. Captura calendario/importes fiscales validados arts104/31. No compra íntegra ni depreciación automática. Activos pueden tener excepciones de pago íntegro; documenta criterio.", TextWrapping = TextWrapping.Wrap });
        // New allocations start at the session period and leave every other field for the grid.
        // The grid cannot add rows itself. The button is not a session button, so without a
        // session a click does nothing.
        var addInvestment = new Button { Content = "Añadir asignación fiscal de inversión", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = true }; addInvestment.Click += (_, _) => { if (session is null || IsBusy || !Commit()) return; session.Investments.Add(new() { Period = session.Dossier.Profile.Period }); investments.Items.Refresh(); Changed(); }; investmentsPanel.Children.Add(addInvestment);
        // Works only when a single row is selected. RecordRevision is called once while the row is
        // still present and once after it is removed. The grid is then redrawn and the result
        // invalidated.
        var deleteInvestment = new Button { Content = "Retirar asignación seleccionada (historial)", HorizontalAlignment = HorizontalAlignment.Left }; deleteInvestment.Click += (_, _) => { if (session is not null && !IsBusy && Commit() && investments.SelectedItem is Pf612InvestmentAllocation row) { Pf612Determination.RecordRevision(session); session.Investments.Remove(row); Pf612Determination.RecordRevision(session); investments.Items.Refresh(); Changed(); } }; investmentsPanel.Children.Add(deleteInvestment); busyControls.Add(deleteInvestment); investmentsPanel.Children.Add(investments); Tab("Inversiones", investmentsPanel); busyControls.Add(addInvestment); Tab("Documentos", documents); Tab("Historial", history);
        // Any cell edit in an editable grid marks the work dirty and drops the previous result,
        // unless sync is set.
        foreach (DataGrid grid in new[] { income, fields, questions, choices, sources, movements, notes, investments }) { busyControls.Add(grid); grid.CellEditEnding += (_, _) => { if (!sync) { dirty = true; result = null; results.ItemsSource = null; total.Text = "Entradas modificadas. Actualiza determinación; cifras aprobadas anteriores retiradas."; } }; }
        // Settings edits call Changed only while a session is loaded. The closing SetBusy(false)
        // applies the starting enabled state, which keeps session buttons off until work exists.
        foreach (TextBox t in new[] { responsible, evidence, from, to }) t.TextChanged += (_, _) => { if (!sync && session is not null) Changed(); }; foreach (CheckBox c in new[] { profile, coverage, creditability, border }) c.Click += (_, _) => { if (!sync && session is not null) Changed(); }; SetBusy(false);
    }
    /// <summary>
    /// Builds the profile from the identity boxes, with the RFC trimmed and upper-cased and the
    /// kind chosen by flavor. The profile is passed to Pf612ModuleContext.Validate before it is
    /// returned.
    /// </summary>
    private TaxpayerProfile Profile()
    {
        // A parse failure raises ArgumentException, which Expected treats as a reportable error.
        if (!int.TryParse(year.Text, out int y) || !int.TryParse(month.Text, out int m)) throw new ArgumentException("Ejercicio/mes inválidos.");
        TaxpayerProfile p = new(rfc.Text.Trim().ToUpperInvariant(), flavor == Pf612Flavor.PersonaFisica ? TaxpayerKind.PersonaFisica : TaxpayerKind.PersonaMoral, y, m);
        new Pf612ModuleContext(p, flavor).Validate(); return p;
    }
    /// <summary>
    /// Ends cell editing, then row editing, in each editable grid so pending text reaches the bound
    /// objects. It stops at the first grid that rejects its edit, shows a status message and
    /// returns false.
    /// </summary>
    private bool Commit()
    {
        foreach (DataGrid g in new[] { income, fields, questions, choices, sources, movements, notes, investments })
        {
            if (!g.CommitEdit(DataGridEditingUnit.Cell, true) || !g.CommitEdit(DataGridEditingUnit.Row, true)) { status.Text = "Corrige captura inválida antes de continuar; sesión conservada."; return false; }
        }
        return true;
    }
    private void ReadSettings()
    {
        // Refuses to write settings into a session loaded for another RFC or period. The
        // comparison uses TaxpayerProfile's != operator against the profile rebuilt from the
        // boxes.
        if (session is null) return; if (Profile() != session.Dossier.Profile) throw new ArgumentException("Contexto cambiado; recarga XML para otro RFC/periodo.");
        session.Responsible = responsible.Text.Trim(); session.ReviewEvidence = evidence.Text.Trim(); session.RegimeFromPeriod = from.Text.Trim(); session.RegimeToPeriod = to.Text.Trim(); session.ProfileConfirmed = profile.IsChecked == true; session.CoverageReviewed = coverage.IsChecked == true; session.CreditabilityReviewed = creditability.IsChecked == true; session.BorderStimulusReviewed = border.IsChecked == true;
    }
    /// <summary>
    /// Makes s the current session and mirrors its profile and settings into the controls with sync
    /// set, so the change handlers stay silent. The finally clears sync even if Refresh throws. It
    /// leaves dirty true, and Open resets it after attaching.
    /// </summary>
    private void Attach(Pf612WorkingSession s)
    {
        sync = true;
        try { result = null; results.ItemsSource = null; total.Text = "Revisión pendiente del trabajo actual."; session = s; rfc.Text = s.Dossier.Profile.Rfc; year.Text = s.Dossier.Profile.Year.ToString(); month.Text = s.Dossier.Profile.Month.ToString(); responsible.Text = s.Responsible; evidence.Text = s.ReviewEvidence; from.Text = s.RegimeFromPeriod; to.Text = s.RegimeToPeriod; profile.IsChecked = s.ProfileConfirmed; coverage.IsChecked = s.CoverageReviewed; creditability.IsChecked = s.CreditabilityReviewed; border.IsChecked = s.BorderStimulusReviewed; Refresh(); }
        finally { sync = false; }
        dirty = true; SetBusy(false);
    }
    private void Refresh()
    {
        // Rebase yields the preview paper that every derived grid reads. Each movement editor
        // pairs a preview cash row with the session movement of the same key through Single, so
        // every cash row needs exactly one matching movement.
        if (session is null) return; tabs.Visibility = Visibility.Visible; Pf612Paper preview = Pf612Determination.Rebase(session);
        paymentCross.ItemsSource = Pf612Cross.Payments(preview); taxCross.ItemsSource = Pf612Cross.Taxes(preview);
        // The payment-detail grid shows only cash rows whose Source starts with REP. The VAT grid
        // flattens each cash row's taxes into one row per tax. History rows are wrapped as { h },
        // so one generated column shows each entry. ShowDocuments with no ids lists every document
        // without switching tabs.
        income.ItemsSource = session.Captures.Where(f => f.Code.StartsWith("INCOME_")).ToArray(); fields.ItemsSource = session.Captures.Where(f => !f.Code.StartsWith("INCOME_")).ToArray(); questions.ItemsSource = session.Questions; choices.ItemsSource = session.Obligations; sources.ItemsSource = session.SourceDecisions; movements.ItemsSource = preview.Cash.Select(r => new MovementEditor(session.Movements.Single(m => m.Key == r.Key), r.InvoiceUuid, r.Period, r.Direction, r.NetBasisMxn, r.Status)).ToArray(); cash.ItemsSource = preview.Cash.Where(r => r.Source.StartsWith("REP")).Select(r => new { r.Period, r.SourceUuid, r.InvoiceUuid, r.Date, r.PaidDr, r.CurrencyDr, r.CurrencyP, r.PaidMxn, r.NetBasisMxn, r.Installment, r.Previous, r.Remaining, r.ExchangeRate, r.Equivalence, r.Status }).ToArray(); vat.ItemsSource = preview.Cash.SelectMany(r => r.Taxes.Select(t => new { r.Period, r.SourceUuid, r.InvoiceUuid, r.Direction, t.Kind, t.Tax, t.Factor, t.Rate, t.BaseMxn, t.AmountMxn, r.Status })).ToArray(); payroll.ItemsSource = preview.Current.Payroll; notes.ItemsSource = session.Notes; investments.ItemsSource = session.Investments; history.ItemsSource = session.History.Select(h => new { h }).ToArray(); ShowDocuments();
    }
    /// <summary>
    /// With ids, it keeps documents whose UUID is in the set, matched case-insensitively, and
    /// switches to the tab whose header is Documentos. An empty id list shows no documents but
    /// still switches. Without ids it shows all documents.
    /// </summary>
    private void ShowDocuments(IEnumerable<string>? ids = null)
    {
        if (session is null) return; HashSet<string>? selected = ids?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        documents.ItemsSource = session.Dossier.Documents.Where(e => selected is null || selected.Contains(e.Document.Uuid)).Select(e => new { e.Document.Uuid, e.FileName, e.Document.Type, e.Document.IssuedAt, e.Document.IssuerRfc, e.Document.ReceiverRfc, e.Document.PaymentMethod, e.Document.Usage, e.Document.Currency, e.Document.Subtotal, e.Document.Discount, e.Document.Total, e.Sha256 }).ToArray();
        if (ids is not null) tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => t.Header?.ToString() == "Documentos");
    }
    /// <summary>
    /// Marks the work unsaved and discards the last result so stale totals never stay beside edited
    /// inputs.
    /// </summary>
    private void Changed() { dirty = true; result = null; results.ItemsSource = null; total.Text = "Actualiza determinación para revisar los cambios."; }
    /// <summary>
    /// The cancel button is enabled only while busy with an active import. Tabs and busy controls
    /// follow the busy flag, and session buttons also require a session.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        if (cancelImport is not null) cancelImport.IsEnabled = busy && importCancellation is not null;
        tabs.IsEnabled = !busy;
        foreach (Control control in busyControls) control.IsEnabled = !busy;
        foreach (Button button in sessionButtons) button.IsEnabled = !busy && session is not null;
    }
    /// <summary>
    /// Public so a host can cancel. It only signals the token; LoadSources then reports the
    /// cancellation and leaves the previous session attached.
    /// </summary>
    public void RequestCancel() { importCancellation?.Cancel(); if (cancelImport is not null) cancelImport.IsEnabled = false; status.Text = "Cancelando; trabajo anterior conservado."; }
    /// <summary>
    /// Asks only when a session exists with unsaved changes, and No is the default answer. It
    /// returns true when no question is needed.
    /// </summary>
    private bool ReplaceWork() => session is null || !dirty || MessageBox.Show(Window.GetWindow(this), "Hay cambios sin guardar. ¿Continuar y reemplazar solo el trabajo en pantalla? Los archivos guardados se conservan.", "Trabajo PF612", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    public bool HasUnsavedChanges => dirty;
    /// <summary>
    /// Same rule as ReplaceWork, used by hosts before closing and by SetContext before it discards
    /// work.
    /// </summary>
    public bool CanClose() => session is null || !dirty || MessageBox.Show(Window.GetWindow(this), "Hay cambios PF612 sin guardar. ¿Cerrar sin guardar estos cambios?", "Trabajo PF612", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    private async Task ChooseFiles()
    {
        if (IsBusy) return; OpenFileDialog d = new() { Title = "XML/ZIP locales PF612", Filter = "XML y ZIP|*.xml;*.zip", Multiselect = true };
        if (d.ShowDialog(Window.GetWindow(this)) == true) await LoadSources(d.FileNames);
    }
    private async Task ChooseFolder() { if (IsBusy) return; OpenFolderDialog d = new() { Title = "Carpeta local XML/ZIP PF612" }; if (d.ShowDialog(Window.GetWindow(this)) == true) await LoadSources([d.FolderName]); }
    /// <summary>
    /// Imports local XML or ZIP paths, appending them to the current session when the profile
    /// matches and otherwise loading a new one. Errors of the types Expected accepts leave the
    /// previous session in place.
    /// </summary>
    private async Task LoadSources(string[] paths)
    {
        if (IsBusy || !Commit()) return;
        try
        {
            TaxpayerProfile p = Profile();
            if (!LicensingAccess.EnsureWork(Window.GetWindow(this), p.Rfc)) return;
            Pf612WorkingSession? previous = session;
            // With the same profile, the on-screen settings are saved into the session first and
            // the files are appended to it. With a different profile or no session, the user must
            // agree to replace unsaved work and a fresh session is loaded.
            if (previous is not null && previous.Dossier.Profile == p) ReadSettings(); else if (!ReplaceWork()) return;
            using CancellationTokenSource cts = new(); importCancellation = cts; SetBusy(true); status.Text = "Importando; puedes cancelar sin sustituir el trabajo anterior.";
            // A Progress created on the UI thread posts reports back to it. Reports that arrive
            // after the import is no longer busy are ignored.
            Progress<int> progress = new(n => { if (IsBusy) status.Text = "Revisando " + n + " entradas."; });
            // Load or Append is chosen by the same profile test on the captured previous session.
            // The token goes both to the workflow and to Task.Run.
            Pf612WorkingSession s = await Task.Run(() => previous is null || previous.Dossier.Profile != p ? Pf612Workflow.Load(p, flavor, paths, cts.Token, n => ((IProgress<int>)progress).Report(n)) : Pf612Workflow.Append(previous, paths, cts.Token, n => ((IProgress<int>)progress).Report(n)), cts.Token);
            // The cancellation and the profile are checked again after the await, so a batch is
            // never attached for a profile that differs from the boxes. The summary skips outcomes
            // the previous dossier already had, so an append reports only the new batch.
            cts.Token.ThrowIfCancellationRequested(); if (Profile() != p) throw new InvalidOperationException("El contexto cambió durante la importación; no se aplicó el lote."); Attach(s); status.Text = $"{s.Dossier.Documents.Count} XML únicos; revisa perfil/fuentes/flujo y obligaciones. No se inventaron ceros ni aprobación. " + FiscalUi.Summary(s.Dossier.Outcomes.Skip(previous?.Dossier.Outcomes.Count ?? 0)); tabs.SelectedIndex = 0;
        }
        catch (Exception e) when (Expected(e)) { status.Text = "No se cargó; sesión previa conservada. " + FiscalUi.Error(e); }
        finally { importCancellation = null; SetBusy(false); }
    }
    /// <summary>
    /// Runs the determination in the background, then rechecks the profile before storing the
    /// result. Refresh runs before results is bound, because Refresh rebuilds the preview grids. A
    /// null TotalReviewedPayable shows the pending text; otherwise the total uses es-MX N2, so
    /// 12345.6 shows as 12,345.60. dirty stays true after a calculation.
    /// </summary>
    private async Task Calculate()
    {
        if (IsBusy || session is null || !Commit() || !LicensingAccess.EnsureWork(Window.GetWindow(this), session.Dossier.Profile.Rfc)) return;
        try { ReadSettings(); if (ComposedIn625?.Invoke(session.Dossier.Profile) == true) throw new ArgumentException("Este RFC/mes tiene composición612+625. Calcule el ISR único en Plataformas625; no sume un ISR612 separado."); SetBusy(true); Pf612Result r = await Task.Run(() => Pf612Determination.Calculate(session)); if (Profile() != session.Dossier.Profile) throw new InvalidOperationException("Cambió el contexto; no se aplicó la determinación."); result = r; Refresh(); results.ItemsSource = r.Obligations; total.Text = r.TotalReviewedPayable is null ? "TOTAL PENDIENTE; cada obligación tiene datos/revisiones propios. Doble clic muestra motivos y documentos." : "TOTAL REVISABLE: " + r.TotalReviewedPayable.Value.ToString("N2", CultureInfo.GetCultureInfo("es-MX")) + " MXN; sin envío ni aprobación SAT. Pago a pesos separado por obligación."; status.Text = string.Join(" | ", r.Warnings); tabs.SelectedIndex = 2; dirty = true; }
        catch (Exception e) when (Expected(e)) { status.Text = "No se determinó. " + e.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// The recovery notice must be accepted before the first save; declining cancels. The default
    /// name carries flavor, RFC, period and a timestamp, and an existing file is refused instead of
    /// overwritten, so each save creates a new version. dirty is cleared only after SaveNew
    /// completes.
    /// </summary>
    private async Task Save()
    {
        if (IsBusy || session is null || !Commit() || !LicensingAccess.EnsureWork(Window.GetWindow(this), session.Dossier.Profile.Rfc)) return;
        try { ReadSettings(); if (!recoveryShown && !FiscalUi.RecoveryNotice(Window.GetWindow(this))) return; recoveryShown = true; SaveFileDialog d = new() { Title = "Guardar nueva versión PF612 cifrada", Filter = "Trabajo PF612|*.cfpf612", DefaultExt = ".cfpf612", AddExtension = true, OverwritePrompt = false, FileName = $"PF612_{flavor}_{session.Dossier.Profile.Rfc}_{session.Dossier.Profile.Period}_{DateTime.Now:yyyyMMdd-HHmmss}.cfpf612" }; if (d.ShowDialog(Window.GetWindow(this)) != true) return; if (File.Exists(d.FileName)) throw new IOException("El archivo existe; elige un nombre nuevo. Se conserva la versión anterior."); SetBusy(true); await Task.Run(() => new Pf612SessionStore().SaveNew(d.FileName, session)); dirty = false; path.Text = "Guardado: " + d.FileName; status.Text = "Guardado cifrado para esta cuentaWindows. Al reabrir debes renovar confirmaciones."; }
        catch (Exception e) when (Expected(e)) { status.Text = "No se guardó. " + FiscalUi.Error(e); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Replacement is confirmed before the file dialog opens, and the flavor is passed to the
    /// store. Attach leaves dirty true, so it is reset afterwards, and the result is cleared, so
    /// reopened work always needs a new calculation.
    /// </summary>
    private async Task Open()
    {
        if (IsBusy || !ReplaceWork()) return;
        OpenFileDialog d = new() { Title = "Reabrir PF612 del módulo seleccionado", Filter = "Trabajo PF612|*.cfpf612" };
        if (d.ShowDialog(Window.GetWindow(this)) != true) return;
        try { SetBusy(true); Pf612WorkingSession s = await Task.Run(() => new Pf612SessionStore().Load(d.FileName, flavor)); Attach(s); dirty = false; result = null; results.ItemsSource = null; total.Text = "Reabierto sin aprobación restaurada. Revisa nuevamente."; path.Text = "Reabierto: " + d.FileName; status.Text = "XML, capturas, ajustes y soportes recuperados. Confirmaciones renovables; no cambio de módulo/ejercicio."; }
        catch (Exception e) when (Expected(e)) { status.Text = "No se abrió; trabajo anterior conservado. " + FiscalUi.Error(e); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Builds a report snapshot in the background and stamps its tables with RFC, period, rules,
    /// time and a fingerprint of the tables. For annexed PDFs the user then picks tables, and
    /// cancelling the picker writes nothing. The file is written to a uniquely named temporary file
    /// opened with CreateNew and then moved over the destination, so a failed render leaves the old
    /// file as it was. Afterwards Refresh and Changed run, which clears any shown result.
    /// </summary>
    private async Task Export(bool pdf, bool annexes = false)
    {
        if (IsBusy || session is null || !Commit()) return; if (!LicensingAccess.EnsureWork(Window.GetWindow(this), session.Dossier.Profile.Rfc) || pdf && !LicensingAccess.EnsurePdfOrPrint(Window.GetWindow(this))) return;
        try
        {
        ReadSettings();
        // The same composition hook as Calculate blocks a separate 612 report for profiles handled
        // in the 625 module.
        if (ComposedIn625?.Invoke(session.Dossier.Profile) == true) throw new ArgumentException("El reporte fiscal compuesto está en Plataformas625; no exportar un segundo ISR612.");
        // The dialog may return a name with another extension, so the extension is checked against
        // the chosen format before any work starts.
        string extension = pdf ? ".pdf" : ".xlsx"; SaveFileDialog d = new() { Title = "Exportar reporte revisable PF612", Filter = pdf ? "PDF|*.pdf" : "Excel|*.xlsx", DefaultExt = extension, AddExtension = true, OverwritePrompt = true, FileName = $"PF612_{flavor}_{session.Dossier.Profile.Rfc}_{session.Dossier.Profile.Period}{extension}" }; if (d.ShowDialog(Window.GetWindow(this)) != true) return; if (!Path.GetExtension(d.FileName).Equals(extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Extensión destino debe ser " + extension); SetBusy(true);
        // The fingerprint is computed from the tables before annex selection, and the summary PDF
        // computes it again from the tables it writes.
        Pf612ReportSnapshot snapshot = await Task.Run(() => Pf612Report.Create(session)); snapshot = snapshot with { Tables = FiscalUi.IdentifyTables(snapshot.Tables, snapshot.Rfc, snapshot.Period, snapshot.Rules, snapshot.GeneratedUtc, FiscalUi.ReportFingerprint(snapshot.Tables)) }; if (Profile() != session.Dossier.Profile) throw new InvalidOperationException("Cambió el contexto; no se exportó.");
        if (pdf && annexes) { var selected = FiscalAnnexSelection.Select(Window.GetWindow(this), snapshot.Tables); if (selected is null) return; snapshot = snapshot with { Tables = selected }; }
        await Task.Run(() => { string temp = d.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (pdf) if (annexes) Pf612PdfRenderer.Export(output, snapshot); else FiscalSummaryPdf.Export(output, snapshot.Tables, snapshot.Rfc, snapshot.Period, snapshot.ModuleLabel, snapshot.State, snapshot.Rules, snapshot.GeneratedUtc, FiscalUi.ReportFingerprint(snapshot.Tables)); else ExcelExporter.ExportPf612Report(output, snapshot); } File.Move(temp, d.FileName, true); } finally { if (File.Exists(temp)) File.Delete(temp); } });
        Refresh(); Changed(); status.Text = "Reporte del mismo modelo guardado: " + d.FileName;
        }
        catch (Exception e) when (Expected(e)) { status.Text = "No se exportó; destino previo protegido. " + e.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Prefers the session profile. Otherwise it tries the boxes and returns null when they do not
    /// form a valid profile.
    /// </summary>
    public TaxpayerProfile? ActiveProfile => session?.Dossier.Profile ?? (TryProfile(out TaxpayerProfile? p) ? p : null);
    /// <summary>
    /// Any exception from Profile, including a Validate failure, counts as no profile.
    /// </summary>
    private bool TryProfile(out TaxpayerProfile? p) { try { p = Profile(); return true; } catch { p = null; return false; } }
    /// <summary>
    /// Host entry point for switching RFC and period. With the same profile as the session, it only
    /// resyncs the boxes and shows the tabs. Otherwise, after CanClose, it drops the session,
    /// clears every grid, setting and confirmation, and returns true. It returns false when busy,
    /// when licensing refuses, or when the user keeps unsaved work. Exceptions from Validate reach
    /// the caller.
    /// </summary>
    public bool SetContext(TaxpayerProfile p)
    {
        if (IsBusy || !LicensingAccess.EnsureWork(Window.GetWindow(this), p.Rfc)) return false; new Pf612ModuleContext(p, flavor).Validate();
        if (session?.Dossier.Profile == p) { sync = true; try { rfc.Text = p.Rfc; year.Text = p.Year.ToString(); month.Text = p.Month.ToString(); tabs.Visibility = Visibility.Visible; } finally { sync = false; } return true; }
        if (!CanClose()) return false;
        sync = true; try { session = null; result = null; dirty = false; foreach (DataGrid g in new[] { income, fields, questions, choices, sources, movements, results, documents, cash, vat, payroll, notes, investments, history, paymentCross, taxCross }) g.ItemsSource = null; rfc.Text = p.Rfc; year.Text = p.Year.ToString(); month.Text = p.Month.ToString(); responsible.Text = evidence.Text = from.Text = to.Text = ""; profile.IsChecked = coverage.IsChecked = creditability.IsChecked = border.IsChecked = false; tabs.Visibility = Visibility.Visible; total.Text = "Nuevo contexto. Importa para preparar este trabajo."; path.Text = ""; } finally { sync = false; }
        SetBusy(false); return true;
    }
    /// <summary>
    /// Public entry that runs the same reopen flow as the toolbar button.
    /// </summary>
    public Task OpenWork() => Open();
    /// <summary>
    /// Row model for the movements grid. Decision is the session's own object, so edits go to the
    /// session; the other values are copied from the preview row.
    /// </summary>
    private sealed record MovementEditor(Pf612MovementDecision Decision, string InvoiceUuid, string Period, string Direction, decimal? NetBasis, string Status);
    /// <summary>
    /// Exception types the handlers show in the status line; any other type propagates. A cancelled
    /// import arrives here as OperationCanceledException.
    /// </summary>
    private static bool Expected(Exception e) => e is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or OverflowException or XmlException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or OperationCanceledException;
}
