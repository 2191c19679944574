/*
 * Runs the WPF screen for a persona física 606 rental work. The screen binds an RFC, year and
 * month context to one Rental606Session held in preparation, and lets the user import XML or ZIP
 * sources, edit the review grids, calculate a snapshot, export Excel or PDF, and save or reopen
 * versions. Every header button goes through Add, which ignores clicks while IsBusy and shows
 * exceptions in the status line. Long operations run on Task.Run against the session captured at
 * their start. StillCurrent must then confirm that the same session, the same generation counter
 * and the same visible context still hold before the result replaces preparation. Each edit calls
 * Changed, which bumps generation, drops the cached snapshot and result tabs and marks the work
 * dirty, so CanClose asks before discarding it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Rental606;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

public sealed class Rental606View : UserControl
{
    /// <summary>
    /// The open work. It is null until a profile is created or a file is opened, and while it is
    /// null SetBusy keeps every needsProfile button disabled.
    /// </summary>
    private Rental606Session? preparation;
    /// <summary>
    /// Last calculated report for preparation. InvalidateResult clears it, Calculate rebuilds it,
    /// and Current recalculates when its RFC or input fingerprint no longer matches the session.
    /// </summary>
    private Rental606Snapshot? snapshot;
    /// <summary>
    /// dirty marks unsaved edits for CanClose. sync silences the box and combo change handlers
    /// while SetBoxes writes to them. recoveryShown makes Save show the recovery notice only until
    /// the user accepts it once.
    /// </summary>
    private bool dirty, sync, recoveryShown;
    /// <summary>
    /// Incremented on every invalidation. Background work records it at start and discards its
    /// result if it moved: an import starts at 3, an edit during it raises it to 4, and
    /// StillCurrent then fails.
    /// </summary>
    private long generation;
    private string? lastPath;
    /// <summary>
    /// Set only while LoadSources runs, so RequestCancel and the cancel button can reach the
    /// running import. LoadSources resets it to null in its finally.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private readonly TextBox rfc = new() { Width = 155 };
    /// <summary>
    /// year and month are never added to the layout. They hold the text form of the combo
    /// selections, receive TextChanged like rfc, and are what ReadContext parses.
    /// </summary>
    private readonly TextBox year = new() { Text = "2026" }, month = new() { Text = "1" };
    private readonly ComboBox years = new() { ItemsSource = new[] { 2025, 2026 }, SelectedItem = 2026, Width = 80 };
    private readonly ComboBox months = new() { Width = 155 };
    private readonly TextBlock status = new() { Text = "Crea o abre un trabajo. Después importa, revisa pendientes y calcula.", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock savedPath = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox navigation = new() { MinWidth = 260, Margin = new(0, 8, 0, 8) };
    private readonly TabControl tabs;
    /// <summary>
    /// actions holds every button built by Add and is toggled by SetBusy. needsProfile is the
    /// subset that also stays disabled while no session is open.
    /// </summary>
    private readonly List<Button> actions = [];
    private readonly List<Button> needsProfile = [];
    private readonly Button cancel;
    /// <summary>
    /// True while an async operation runs. Add's click handlers and the Agregar and Editar buttons
    /// of each tab return early while it is set.
    /// </summary>
    public bool IsBusy { get; private set; }

    /// <summary>
    /// Builds the header above the tab control: title, context pickers, action row, expander,
    /// status, saved path and navigation. It ends with SetBusy(false) so that buttons needing a
    /// session start disabled.
    /// </summary>
    public Rental606View()
    {
        // navigation is handed to ContentTabs, and Refresh later keeps it in step by assigning the
        // selected tab to it.
        tabs = FiscalUi.ContentTabs(navigation);
        // Each option pairs the month number with its es-MX name, so 3 shows as "3 · marzo".
        // SetBoxes relies on the list index being month minus one.
        months.ItemsSource = Enumerable.Range(1, 12).Select(m => new FiscalUi.Option(m, $"{m} · {CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(m)}")).ToArray();
        months.SelectedIndex = 0;
        var root = new DockPanel { Margin = new Thickness(12) };
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Arrendamiento · persona física 606", FontSize = 22, FontWeight = FontWeights.SemiBold });
        var context = new WrapPanel();
        context.Children.Add(new TextBlock { Text = "RFC ", VerticalAlignment = VerticalAlignment.Center });
        context.Children.Add(rfc);
        context.Children.Add(new TextBlock { Text = " Ejercicio " });
        context.Children.Add(years);
        context.Children.Add(new TextBlock { Text = " Mes de referencia " });
        context.Children.Add(months);
        header.Children.Add(context);
        // Stable identifiers for UI automation on the three visible context controls.
        AutomationProperties.SetAutomationId(rfc, "Rental606.Rfc");
        AutomationProperties.SetAutomationId(years, "Rental606.Year");
        AutomationProperties.SetAutomationId(months, "Rental606.Month");
        // A combo change is copied into the hidden text box unless sync is set. User picks
        // therefore take the same TextChanged path as typing.
        years.SelectionChanged += (_, _) => { if (!sync) year.Text = years.SelectedItem?.ToString() ?? ""; };
        months.SelectionChanged += (_, _) => { if (!sync) month.Text = ((FiscalUi.Option?)months.SelectedItem)?.Value?.ToString() ?? ""; };
        // Once a session exists, any context edit drops the results and hides the tabs but keeps
        // preparation. Require and StillCurrent then refuse to work until the visible context
        // matches the session again, or a new work is created or opened.
        foreach (var box in new[] { rfc, year, month })
            box.TextChanged += (_, _) => { if (!sync && preparation is not null) { InvalidateResult(); tabs.Visibility = Visibility.Collapsed; status.Text = "Contexto cambiado. Crea o abre el trabajo correcto; el anterior se conserva hasta confirmar el cambio."; } };

        var row = new WrapPanel(); header.Children.Add(row);
        // Create and Open are registered without require, so they stay usable while no session
        // exists.
        Add(row, "Crear trabajo", () => { CreateProfile(); return Task.CompletedTask; }, id: "Rental606.Create");
        Add(row, "Abrir trabajo", Open, id: "Rental606.Open");
        Add(row, "Importar XML / ZIP", () => Import(false), true, "Rental606.ImportFiles");
        Add(row, "Importar carpeta", () => Import(true), true, "Rental606.ImportFolder");
        Add(row, "Calcular y revisar", Calculate, true, "Rental606.Calculate");
        Add(row, "Guardar nueva versión", Save, true, "Rental606.Save");
        Add(row, "Excel completo", () => Export(false), true, "Rental606.Excel");
        Add(row, "PDF resumen", () => Export(true), true, "Rental606.Pdf");
        // cancel is built outside Add, so it is not in actions. SetBusy enables it only while busy
        // with a live cancellation source, which happens only during an import.
        cancel = FiscalUi.Button("Cancelar importación", RequestCancel, "Rental606.Cancel"); cancel.IsEnabled = false;
        row.Children.Add(cancel);
        var file = new WrapPanel();
        var drilldown = new Expander { Header = "Continuar periodo, respaldo y anexos", Content = file };
        header.Children.Add(drilldown);
        // NextPeriod reads preparation, so this button is in needsProfile. The folder and help
        // buttons below stay available without a session.
        Add(file, "Nuevo periodo con perfil guardado", () => { NextPeriod(); return Task.CompletedTask; }, true);
        Add(file, "PDF con anexos", () => Export(true, true), true);
        // lastPath is set by export, save and open, and cleared when a new work or period starts.
        Add(file, "Abrir carpeta del último archivo", () => { FiscalUi.OpenFolder(lastPath); return Task.CompletedTask; });
        Add(file, "Cómo conservar y recuperar", () => { FiscalUi.Details(Window.GetWindow(this), "Guardado y recuperación local", "El expediente queda cifrado para esta cuenta de Windows. Copiarlo no garantiza abrirlo en otro equipo o después de perder el perfil. Conserva los XML originales y versiones anteriores. Excel y PDF son reportes sin cifrar, no un expediente recuperable."); return Task.CompletedTask; });
        header.Children.Add(status); header.Children.Add(savedPath); header.Children.Add(navigation);
        root.Children.Add(tabs); Content = root; SetBusy(false);
    }

    /// <summary>
    /// Wraps an async action as a button. The FiscalUi callback is a no-op and the real handler is
    /// attached to Click, so the action can be awaited. Clicks while busy are ignored. Any
    /// exception, including the ArgumentException thrown by ReadContext or CreateProfile, ends as a
    /// "No se completó" status rather than escaping. With require set, the button also joins
    /// needsProfile.
    /// </summary>
    private Button Add(Panel panel, string text, Func<Task> action, bool require = false, string? id = null)
    {
        var b = FiscalUi.Button(text, () => { }, id);
        b.Click += async (_, _) => { if (IsBusy) return; try { await action(); } catch (Exception exception) { status.Text = "No se completó. " + FiscalUi.Error(exception); } };
        panel.Children.Add(b); actions.Add(b);
        if (require) needsProfile.Add(b);
        return b;
    }

    public Task OpenWork() => Open();
    public TaxpayerProfile? ActiveProfile => preparation?.Profile.Taxpayer;

    /// <summary>
    /// Switches the view to profile p. It returns false while busy or when the licensing check for
    /// p's RFC fails. The same taxpayer only resyncs the boxes. Otherwise it asks CanClose; if the
    /// user keeps unsaved work, the boxes go back to the open session and false is returned.
    /// </summary>
    public bool SetContext(TaxpayerProfile p)
    {
        if (IsBusy || !LicensingAccess.EnsureWork(Window.GetWindow(this), p.Rfc)) return false;
        if (preparation?.Profile.Taxpayer == p)
        {
            SetBoxes(p);
            return true;
        }

        if (!CanClose())
        {
            if (preparation is not null) SetBoxes(preparation.Profile.Taxpayer);
            return false;
        }

        // lastPath is cleared so the open-folder button does not point at the previous work's
        // file.
        preparation = Rental606Workflow.Create(p);
        lastPath = null;
        SetBoxes(p);
        // Changed marks the new session dirty and clears results. Refresh then rebuilds the tabs
        // and replaces Changed's status text with the context summary.
        Changed();
        Refresh();
        return true;
    }

    /// <summary>
    /// sync stays true during the assignments so the change handlers do not treat them as user
    /// edits. The finally resets it even if an assignment throws. Tabs hidden by a context change
    /// become visible again here.
    /// </summary>
    private void SetBoxes(TaxpayerProfile p)
    {
        sync = true;
        try
        {
            rfc.Text = p.Rfc;
            year.Text = p.Year.ToString();
            month.Text = p.Month.ToString();
            years.SelectedItem = p.Year;
            // Month 1 maps to index 0, matching the order of the months list.
            months.SelectedIndex = p.Month - 1;
            tabs.Visibility = Visibility.Visible;
        }
        finally
        {
            sync = false;
        }
    }

    /// <summary>
    /// Parses the hidden boxes; a non-numeric year or month throws ArgumentException. The RFC is
    /// trimmed and upper-cased, so " abc1 " and "ABC1" give the same profile, and the kind is
    /// always PersonaFisica. No range check happens here.
    /// </summary>
    private TaxpayerProfile ReadContext()
    {
        if (!int.TryParse(year.Text, out var parsedYear) || !int.TryParse(month.Text, out var parsedMonth)) throw new ArgumentException("Selecciona ejercicio y mes.");
        return new TaxpayerProfile(rfc.Text.Trim().ToUpperInvariant(), TaxpayerKind.PersonaFisica, parsedYear, parsedMonth);
    }

    /// <summary>
    /// Validate returns an issue text, or null when none; any issue becomes an ArgumentException
    /// that Add reports. The boolean from SetContext is discarded.
    /// </summary>
    private void CreateProfile()
    {
        var p = ReadContext();
        if (p.Validate() is { } issue) throw new ArgumentException(issue);
        SetContext(p);
    }

    /// <summary>
    /// Gate for every session operation. It throws if no work is open, or if the visible context
    /// differs from the session taxpayer, for example when the session is for month 3 but the
    /// picker now shows 4.
    /// </summary>
    private Rental606Session Require()
    {
        var s = preparation ?? throw new InvalidOperationException("Primero crea o abre un trabajo de arrendamiento.");
        if (s.Profile.Taxpayer != ReadContext()) throw new InvalidOperationException("El RFC o periodo visible cambió. Crea o abre ese trabajo antes de continuar.");
        return s;
    }

    /// <summary>
    /// Removes only the three result tabs, matched by header text; data tabs stay. ToArray
    /// materialises the matches before tabs.Items is modified.
    /// </summary>
    private void InvalidateResult()
    {
        generation++;
        snapshot = null;
        foreach (var item in tabs.Items.Cast<TabItem>().Where(t => t.Header?.ToString() is "Resultados y pendientes" or "Detalle del cálculo ISR" or "Lista completa de pendientes").ToArray()) tabs.Items.Remove(item);
    }

    private void Changed()
    {
        InvalidateResult();
        dirty = true;
        status.Text = "Datos cambiaron. Vuelve a calcular; las confirmaciones requieren su soporte.";
    }

    /// <summary>
    /// Refresh calls this with the current IsBusy so that needsProfile buttons are re-evaluated
    /// after preparation changes. Disabling tabs also disables the buttons inside each tab page.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        foreach (var action in actions) action.IsEnabled = !busy;
        foreach (var action in needsProfile) action.IsEnabled = !busy && preparation is not null;
        rfc.IsEnabled = years.IsEnabled = months.IsEnabled = tabs.IsEnabled = navigation.IsEnabled = !busy;
        cancel.IsEnabled = busy && cancellation is not null;
    }

    /// <summary>
    /// Cancels the running import, if any. The previous session stays because LoadSources only
    /// replaces preparation after Append finishes and passes its checks.
    /// </summary>
    public void RequestCancel() { cancellation?.Cancel(); cancel.IsEnabled = false; status.Text = "Cancelando. Se conservará el trabajo anterior al lote."; }

    /// <summary>
    /// All three must hold: the same session object, no invalidation since the stamp, and a visible
    /// context still equal to the session taxpayer.
    /// </summary>
    private bool StillCurrent(Rental606Session original, long stamp)
        => ReferenceEquals(original, preparation) && stamp == generation && original.Profile.Taxpayer == ReadContext();

    /// <summary>
    /// Adds one tab holding a grid and an action bar. Agregar checks Require, runs add, marks
    /// Changed and rebuilds the tabs while reselecting this one by title. Editar opens EditRow on
    /// the selected row object itself, so an edit changes the session row in place, and the tabs
    /// are rebuilt afterwards. The local actions panel shadows the field, so these buttons are not
    /// tracked by SetBusy.
    /// </summary>
    private void Page(string title, System.Collections.IEnumerable items, string[] columns, Action? add = null, bool edit = true)
    {
        var page = new DockPanel();
        var grid = FiscalUi.Grid(items, columns);
        var actions = new WrapPanel(); DockPanel.SetDock(actions, Dock.Top); page.Children.Add(actions);
        if (add is not null) actions.Children.Add(FiscalUi.Button("Agregar", () => { if (IsBusy) return; try { Require(); add(); Changed(); Refresh(title); } catch (Exception exception) { status.Text = FiscalUi.Error(exception); } }));
        if (edit) actions.Children.Add(FiscalUi.Button("Editar selección", () => { if (IsBusy || grid.SelectedItem is null) { status.Text = "Selecciona una fila para editarla."; return; } try { EditRow(grid.SelectedItem); Refresh(title); } catch (Exception exception) { status.Text = FiscalUi.Error(exception); } }));
        actions.Children.Add(FiscalUi.Button("Ver detalle", () => { if (grid.SelectedItem is not null) FiscalUi.Details(Window.GetWindow(this), title, Describe(grid.SelectedItem)); }));
        page.Children.Add(grid);
        tabs.Items.Add(new TabItem { Header = title, Content = page });
    }

    /// <summary>
    /// Reflects each readable property except OriginalXml, Document and Taxpayer and labels it
    /// through FiscalUi.Label. String sequences go one per line, and null shows "Sin dato". A plain
    /// string is not an IEnumerable&lt;string&gt;, so it prints as is. Entries are separated by
    /// blank lines.
    /// </summary>
    private static string Describe(object row) => string.Join("\n\n", row.GetType().GetProperties()
        .Where(p => p.CanRead && p.Name is not ("OriginalXml" or "Document" or "Taxpayer"))
        .Select(p => FiscalUi.Label(p.Name) + ": " + (p.GetValue(row) is IEnumerable<string> list ? string.Join("\n", list) : p.GetValue(row)?.ToString() ?? "Sin dato")));

    /// <summary>
    /// Opens the generic editor on value, limited to fields when they are given. The options map
    /// supplies dropdown choices by property name. Reference properties start with an empty-key
    /// "none" entry so that a row can be unlinked, followed by the current session items. Changed
    /// runs only when Edit returns true.
    /// </summary>
    private void EditRow(object value, IEnumerable<string>? fields = null)
    {
        var s = Require();
        var options = new Dictionary<string, IEnumerable<FiscalUi.Option>>
        {
            ["PropertyKey"] = new[] { new FiscalUi.Option("", "Sin inmueble asignado") }.Concat(s.Properties.Select(p => new FiscalUi.Option(p.Key, p.Description + " · " + p.CadastralAccount))),
            ["PaymentKey"] = new[] { new FiscalUi.Option("", "Sin pago relacionado") }.Concat(s.PredialPayments.Select(p => new FiscalUi.Option(p.Key, p.DocumentReference + " · " + p.ActualPaid))),
            ["Vigence"] = new[] { "Desconocida", "Vigente revisado", "Cancelado", "Sustituido" }.Select(v => new FiscalUi.Option(v, v)),
            ["PrimaryCashEventKey"] = new[] { new FiscalUi.Option("", "Sin cobro principal") }.Concat(s.CashDecisions.Select(c => new FiscalUi.Option(c.CashEventKey, c.InvoiceUuid + " · " + c.ConfirmedPaymentPeriod))),
            ["OriginalSecurityEventKey"] = new[] { new FiscalUi.Option("", "Sin garantía relacionada") }.Concat(s.CashDecisions.Select(c => new FiscalUi.Option(c.CashEventKey, c.InvoiceUuid + " · " + c.Nature))),
            ["Nature"] = new[] { "Pendiente", "Renta", "Anticipo renta", "Garantía pendiente", "Garantía revisada", "Aplicación garantía", "Otra actividad", "Excluir revisado" }.Select(v => new FiscalUi.Option(v, v)),
            ["Regime"] = new[] { "606", "612", "625" }.Select(v => new FiscalUi.Option(v, v)),
        };
        // Cash rows created from documents keep InvoiceUuid read-only. Manual cash rows, whose
        // keys start with MAN: as created in Refresh, may edit it.
        var readOnly = value is Rental606CashDecision cashRow && !cashRow.CashEventKey.StartsWith("MAN:", StringComparison.Ordinal) ? new HashSet<string> { "InvoiceUuid" } : null;
        if (FiscalUi.Edit(Window.GetWindow(this), "Captura de arrendamiento", value, fields, options, readOnly)) Changed();
    }

    /// <summary>
    /// Rebuilds every tab from the session and returns silently with no session. It keeps the
    /// requested or current tab header, rebases to get derived cash data, clears and re-adds the
    /// profile, data, derived and result tabs, then reselects by header.
    /// </summary>
    private void Refresh(string? select = null)
    {
        if (preparation is null) return;
        var s = Require(); tabs.Visibility = Visibility.Visible;
        var selected = select ?? (tabs.SelectedItem as TabItem)?.Header?.ToString();
        // paper.Cash feeds the two read-only tabs with original REP payments and their taxes.
        var paper = Rental606Determination.Rebase(s);
        tabs.Items.Clear();
        var profile = new StackPanel { Margin = new Thickness(8) };
        profile.Children.Add(new TextBlock { Text = $"{s.Profile.Taxpayer.Rfc} · {s.Profile.Taxpayer.Period}\nISR: {FiscalUi.Choice(s.Profile.IsrPeriodMode.ToString())} · Deducción: {FiscalUi.Choice(s.Profile.DeductionOption.ToString())}\nRevisa el perfil, identifica inmuebles e importa antes de confirmar cobros.", TextWrapping = TextWrapping.Wrap, FontSize = 15 });
        // Each of the three buttons edits the Profile object limited to one group of fields, then
        // rebuilds the tabs and stays on this tab.
        profile.Children.Add(FiscalUi.Button("1. Periodo, método y actividades", () => { EditRow(s.Profile, ["IsrPeriodMode", "DeductionOption", "RegimeFromPeriod", "RegimeToPeriod", "ResidentPfReviewed", "NoSpecialCasesReviewed", "HasGeneral612Income", "HasPlatform625Income", "HasSalaryInterestIncome", "RegisteredFrequencyReviewed", "Responsible", "Evidence", "Reviewed"]); Refresh("Perfil y elección"); }));
        profile.Children.Add(FiscalUi.Button("2. Elección del ejercicio y primera provisional", () => { EditRow(s.Profile, ["DeductionOption", "FirstProvisionalAlreadyFiled", "FirstFiledDeductionOption", "FirstProvisionalFiledDate", "FirstFilingEvidence", "FirstFilingElectionReviewed", "ExerciseOptionEvidence", "ExerciseOptionConsistencyReviewed"]); Refresh("Perfil y elección"); }));
        profile.Children.Add(FiscalUi.Button("3. Cobertura, IVA y requisitos del trimestre", () => { EditRow(s.Profile, ["CoverageIsrPeriodReviewed", "CoverageVatMonthReviewed", "VatCreditabilityReviewed", "PredialAllocationReviewed", "TaxpayerVatCompositionReviewed", "PlatformDefinitiveVatResolved", "CompositionEvidence", "QuarterlyEligibilityReviewed", "QuarterlyEligibilityEvidence", "ResidentialSalaryInterestQuarterException", "QuarterBoundarySpecificReviewed", "FullQuarterIsrReviewed", "NoIncomePeriodReviewed", "LastProvisionalSpecialRequested"]); Refresh("Perfil y elección"); }));
        profile.Children.Add(new TextBlock { Text = "No se presume vigencia SAT, pago, cobertura completa ni derecho a una opción. Los casos especiales conservan datos y quedan pendientes.", TextWrapping = TextWrapping.Wrap }); tabs.Items.Add(new TabItem { Header = "Perfil y elección", Content = profile });
        // New rows get a prefixed GUID key (INM:, MAN:, EXP:, PRED:, APL:, LOT:) that other rows
        // reference through PropertyKey, PaymentKey and the cash keys. Manual cash and expense
        // rows default to the taxpayer period. Predial applications and deduction lots default to
        // the ISR period.
        Page("Inmuebles", s.Properties, ["Description", "CadastralAccount", "TenantRfc", "Use", "TaxTreatmentReviewed"], () => s.Properties.Add(new Rental606Property { Key = "INM:" + Guid.NewGuid() }));
        Page("Cobros y clasificación", s.CashDecisions, ["InvoiceUuid", "ConfirmedPaymentPeriod", "Nature", "PropertyKey", "NetIncomeManual", "CashReviewed", "IsrReviewed", "VatUseReviewed"], () => s.CashDecisions.Add(new Rental606CashDecision { CashEventKey = "MAN:" + Guid.NewGuid(), ConfirmedPaymentPeriod = s.Profile.Taxpayer.Period }));
        Page("Precarga y ajustes", s.Captures, ["Concept", "XmlValue", "ManualValue", "Adjustment", "Considered", "Reviewed", "Reason"]);
        Page("Fuentes y pago PUE", s.Ledger.SourceDecisions, ["Uuid", "Include", "Vigence", "Reviewed", "FullPuePayment", "PuePaymentPeriod", "Reason"]);
        // The batch bar is then inserted at the top of the last tab added, which must still be
        // "Fuentes y pago PUE". It is docked to the top so the grid keeps filling the rest. These
        // buttons catch their own errors because they are not built through Add.
        var batch = new WrapPanel();
        batch.Children.Add(FiscalUi.Button("Confirmar PUE ordinarios con soporte", () => { try { ConfirmBatch(); } catch (Exception exception) { status.Text = FiscalUi.Error(exception); } }));
        batch.Children.Add(FiscalUi.Button("Aplicar clasificación de inmuebles revisados", () => { try { ClassifyBatch(); } catch (Exception exception) { status.Text = FiscalUi.Error(exception); } }));
        ((DockPanel)((TabItem)tabs.Items[^1]).Content).Children.Insert(0, batch);
        DockPanel.SetDock(batch, Dock.Top);
        Page("Gastos e IVA", s.Expenses, ["InvoiceUuid", "Period", "PropertyKey", "ReviewedActualDeduction", "ReviewedVatCredit", "PaidReviewed", "VatCreditabilityReviewed"], () => s.Expenses.Add(new Rental606ExpenseDecision { Key = "EXP:" + Guid.NewGuid(), Period = s.Profile.Taxpayer.Period }));
        Page("Predial pagado", s.PredialPayments, ["DocumentReference", "ActualPaymentDate", "ActualPaid", "PropertyKey", "PaidReviewed", "NotAlreadyDeductedReviewed"], () => s.PredialPayments.Add(new Rental606PredialPayment { Key = "PRED:" + Guid.NewGuid() }));
        Page("Aplicaciones de predial", s.PredialApplications, ["PaymentKey", "IsrPeriod", "AppliedAmount", "AllocationReviewed", "NoDuplicateReviewed"], () => s.PredialApplications.Add(new Rental606PredialApplication { Key = "APL:" + Guid.NewGuid(), IsrPeriod = Rental606Determination.IsrPeriod(s) }));
        Page("Deducciones pendientes de tomar", s.DeductionLots, ["SourcePeriod", "AppliedPeriod", "ValidAmount", "PreviouslyClaimed", "ApplyNow", "Reviewed", "Evidence"], () => s.DeductionLots.Add(new Rental606DeductionLot { Key = "LOT:" + Guid.NewGuid(), AppliedPeriod = Rental606Determination.IsrPeriod(s) }));
        Page("Ingreso mensual y trimestre", s.MonthlyEligibility, ["Period", "XmlValue", "ManualValue", "Reviewed", "Evidence"]);
        Page("Obligaciones", s.Obligations, ["Name", "Applies", "Reason"]);
        // Tabs with edit false and no add action are read-only views of imported or derived data
        // and only offer Ver detalle.
        Page("Pagos REP: datos originales", paper.Cash, ["Source", "InvoiceUuid", "Period", "Date", "PaidDr", "CurrencyDr", "Installment", "NetBasisMxn"], edit: false);
        // Flattens each cash entry's taxes into one row per tax with Spanish column names, keeping
        // the cash Key for the detail view.
        Page("Impuestos de cobros", paper.Cash.SelectMany(c => c.Taxes.Select(t => new { c.Key, UUID = c.SourceUuid, Periodo = c.Period, Tipo = t.Kind, Impuesto = t.Tax, t.Factor, Tasa = t.Rate, Base = t.BaseMxn, Importe = t.AmountMxn })), ["UUID", "Periodo", "Tipo", "Impuesto", "Factor", "Tasa", "Base", "Importe"], edit: false);
        Page("Documentos", s.Ledger.Dossier.Documents.Select(d => new { d.Document.Uuid, d.Document.IssuedAt, d.Document.IssuerRfc, d.Document.ReceiverRfc, d.Document.Type, d.Document.Currency, d.Document.Subtotal, d.Document.Total, d.FileName, d.Sha256 }), ["Uuid", "IssuedAt", "IssuerRfc", "ReceiverRfc", "Type", "Currency", "Total"], edit: false);
        Page("Avisos del lote", s.Ledger.Dossier.Outcomes, ["FileName", "Status", "Detail", "Hash"], edit: false);
        Page("Historial", s.History.Select(h => new { Evento = h }), ["Evento"], edit: false);
        // Result tabs exist only while a snapshot is cached. Changed removes them through
        // InvalidateResult.
        if (snapshot is not null)
        {
            var result = FiscalUi.Grid(snapshot.Result.Obligations, ["Name", "Period", "Caused", "Preliminary", "Reviewed", "Credit", "PaymentPesos"]);
            // Column 4 is Reviewed, shown as the payment open to review.
            result.Columns[4].Header = "Pago revisable";
            var page = new DockPanel(); var actions = new WrapPanel { }; DockPanel.SetDock(actions, Dock.Top); page.Children.Add(actions);
            // Passing null makes ShowObligation fall back to the first obligation.
            actions.Children.Add(FiscalUi.Button("Ver pendientes y documentos", () => ShowObligation(result.SelectedItem as Rental606Obligation)));
            page.Children.Add(result);
            result.MouseDoubleClick += (_, _) => ShowObligation(result.SelectedItem as Rental606Obligation);
            tabs.Items.Add(new TabItem { Header = "Resultados y pendientes", Content = page });
            // Merges each obligation's pending items with the report warnings, which are listed
            // under "Control".
            var pending = snapshot.Result.Obligations.SelectMany(o => o.Pending.Select(p => new { Obligacion = o.Name, Pendiente = p })).Concat(snapshot.Result.Warnings.Select(p => new { Obligacion = "Control", Pendiente = p })).ToArray();
            Page("Lista completa de pendientes", pending, ["Obligacion", "Pendiente"], edit: false);
            // Single throws if the "ISR único art116" table is missing or repeated. Skip(1) drops
            // its header row, and each remaining row shows its first two cells.
            if (snapshot.Result.Arithmetic is not null)
                Page("Detalle del cálculo ISR", snapshot.Tables.Single(t => t.Name == "ISR único art116").CopyRows().Skip(1).Select(row => new { Campo = row[0], Importe = row[1] }), ["Campo", "Importe"], edit: false);
        }
        // Reselects by header and falls back to the first tab, "Perfil y elección", when the
        // previous tab no longer exists.
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Header?.ToString() == selected) ?? tabs.Items[0];
        navigation.SelectedItem = tabs.SelectedItem; status.Text = $"{s.Profile.Taxpayer.Rfc} · {s.Profile.Taxpayer.Period} · {s.Ledger.Dossier.Documents.Count} CFDI. ISR {Rental606Determination.IsrPeriod(s)} / IVA {Rental606Determination.VatPeriod(s)}. " + (snapshot is null ? "Revisión pendiente: calcula para ver obligaciones." : snapshot.State);
        // preparation may have changed, so enablement is reapplied without changing IsBusy.
        SetBusy(IsBusy);
    }

    /// <summary>
    /// Shows one obligation in a dialog: its own properties, the session documents whose UUID
    /// appears in SourceIds (compared case-insensitively), every capture in the session, not only
    /// those of this obligation, and the snapshot rules and fingerprint. It does nothing without a
    /// snapshot or without obligations.
    /// </summary>
    private void ShowObligation(Rental606Obligation? obligation)
    {
        if (snapshot is null) return; var value = obligation ?? snapshot.Result.Obligations.FirstOrDefault(); if (value is null) return;
        var s = Require();
        var ids = value.SourceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sources = s.Ledger.Dossier.Documents.Where(d => ids.Contains(d.Document.Uuid)).Select(d => d.Document.Uuid + " · " + d.Document.IssuedAt.ToString("yyyy-MM-dd") + " · " + d.FileName);
        var captured = s.Captures.Select(f => f.Concept + ": precarga=" + f.XmlValue + ", manual=" + f.ManualValue + ", ajuste=" + f.Adjustment + ", considerado=" + f.Considered + " · " + f.Reason);
        FiscalUi.Details(Window.GetWindow(this), value.Name + " · " + value.Period, Describe(value) + "\n\nDocumentos localizados\n" + string.Join("\n", sources) + "\n\nCapturas y ajustes (manuales no son XML)\n" + string.Join("\n", captured) + "\n\nReglas: " + snapshot.Rules + "\nHuella de entrada: " + snapshot.InputFingerprint);
    }

    private async Task Import(bool folder)
    {
        // Require runs before the dialogs, so a changed context fails before any file is chosen. A
        // cancelled dialog returns with no change.
        if (!LicensingAccess.EnsureWork(Window.GetWindow(this), Require().Profile.Taxpayer.Rfc)) return;
        string[] selected;
        if (folder)
        {
            var dialog = new OpenFolderDialog { Title = "Carpeta de XML o ZIP de arrendamiento" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            selected = [dialog.FolderName];
        }
        else
        {
            var dialog = new OpenFileDialog { Title = "Seleccionar XML o ZIP de arrendamiento", Multiselect = true, Filter = "XML o ZIP|*.xml;*.zip" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            selected = dialog.FileNames;
        }
        await LoadSources(selected);
    }

    /// <summary>
    /// offset counts the outcomes that existed before the batch, so the final summary covers only
    /// this batch: 10 earlier outcomes plus 3 new ones gives Skip(10), leaving 3.
    /// </summary>
    internal async Task LoadSources(string[] paths)
    {
        if (IsBusy) return;
        var original = Require(); var stamp = generation; var offset = original.Ledger.Dossier.Outcomes.Count;
        // cancellation is assigned before SetBusy(true) so the cancel button comes on. The source
        // is disposed when the method ends.
        using var cts = cancellation = new CancellationTokenSource(); SetBusy(true);
        // Progress is created on the UI thread, so its callback runs there and may write the
        // status. Reports arriving after IsBusy clears are ignored.
        var progress = new Progress<int>(n => { if (IsBusy) status.Text = $"Revisando {n} entradas. Puedes cancelar sin sustituir el trabajo anterior."; });
        try
        {
            var next = await Task.Run(() => Rental606Workflow.Append(original, paths, cts.Token, n => ((IProgress<int>)progress).Report(n)), cts.Token);
            // Checked again after Append returns, so a cancel that lands late still discards the
            // batch.
            cts.Token.ThrowIfCancellationRequested();
            // The throw escapes to Add's handler, which shows the message; preparation is left
            // unchanged.
            if (!StillCurrent(original, stamp)) throw new InvalidOperationException("El contexto cambió durante la importación. El lote no se aplicó.");
            preparation = next; Changed(); Refresh();
            // Overwrites the status text set by Changed and Refresh with the batch summary.
            status.Text = $"{next.Ledger.Dossier.Documents.Count} CFDI únicos. " + FiscalUi.Summary(next.Ledger.Dossier.Outcomes.Skip(offset)) + ". Revisa fuentes y excepciones.";
        }
        catch (OperationCanceledException) { status.Text = "Importación cancelada; expediente, capturas y resultados anteriores conservados."; }
        finally { cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Deep copy through a JSON round trip. Read-only properties are skipped both ways, so only
    /// settable state is carried into the copy.
    /// </summary>
    private static Rental606Session Clone(Rental606Session s) => System.Text.Json.JsonSerializer.Deserialize<Rental606Session>(System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { IgnoreReadOnlyProperties = true }), new System.Text.Json.JsonSerializerOptions { IgnoreReadOnlyProperties = true })!;

    /// <summary>
    /// Runs the report on a clone, so the live session stays untouched if the context changes
    /// meanwhile. It has no catch: failures reach Add or the exporting caller.
    /// </summary>
    private async Task Calculate()
    {
        if (IsBusy) return; var original = Require();
        if (!LicensingAccess.EnsureWork(Window.GetWindow(this), original.Profile.Taxpayer.Rfc)) return;
        var stamp = generation; SetBusy(true);
        try
        {
            var next = Clone(original); var result = await Task.Run(() => Rental606Report.Create(next));
            // Appends an "Importaciones" table with a header row and then one row per import
            // outcome: file, status, detail and hash.
            result = result with { Tables = result.Tables.Concat([new Pm601ReportTable("Importaciones", new object[][] { new object[] { "Archivo", "Resultado", "Motivo", "Huella del archivo" } }.Concat(next.Ledger.Dossier.Outcomes.Select(o => new object[] { o.FileName, o.Status, o.Detail, o.Hash })).ToArray())]).ToArray() };
            // Tags every table with the report's RFC, period, rules, generation time and input
            // fingerprint.
            result = result with { Tables = FiscalUi.IdentifyTables(result.Tables, result.Rfc, result.Period, result.Rules, result.GeneratedUtc, result.InputFingerprint) };
            if (!StillCurrent(original, stamp)) throw new InvalidOperationException("El contexto cambió; no se aplicó el resultado.");
            // The clone the report ran on becomes the session and the snapshot is cached. The
            // status lists the ISR and IVA reviewed amounts in N2 format, or "pendiente" when
            // null, with their pending counts.
            preparation = next; snapshot = result; dirty = true; Refresh("Resultados y pendientes"); status.Text = result.State + " · " + string.Join(" | ", result.Result.Obligations.Where(o => o.Code is "ISR" or "IVA").Select(o => $"{o.Name}: {o.Reviewed?.ToString("N2") ?? "pendiente"} · {o.Pending.Count} asuntos por revisar"));
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Recalculates when there is no snapshot, when it belongs to another RFC, or when the session
    /// fingerprint has moved since it was built. If no snapshot remains afterwards, it throws.
    /// </summary>
    private async Task<Rental606Snapshot> Current()
    {
        var s = Require(); if (snapshot is null || snapshot.Rfc != s.Profile.Taxpayer.Rfc || snapshot.InputFingerprint != Rental606Determination.Fingerprint(s)) await Calculate();
        return snapshot ?? throw new InvalidOperationException("Calcula en el contexto actual antes de exportar.");
    }

    /// <summary>
    /// Exports the current snapshot to one file. An annex PDF lets the user choose tables first,
    /// and a cancelled choice aborts. The with expression replaces the tables only in the local
    /// copy. The default name follows Arrendamiento606-RFC-period-resumen, or -anexos, plus the
    /// extension; Excel also uses -resumen.
    /// </summary>
    private async Task Export(bool pdf, bool annexes = false)
    {
        if (!LicensingAccess.EnsureWork(Window.GetWindow(this), null!)) return;
        var current = await Current();
        var snap = current;
        if (!(LicensingAccess.EnsureWork(Window.GetWindow(this), snap.Rfc) && (!pdf || LicensingAccess.EnsurePdfOrPrint(Window.GetWindow(this))))) return;
        if (pdf && annexes)
        {
            var selected = FiscalAnnexSelection.Select(Window.GetWindow(this), snap.Tables);
            if (selected is null) return;
            snap = snap with { Tables = selected };
        }
        var ext = pdf ? ".pdf" : ".xlsx";
        var save = new SaveFileDialog { Title = pdf ? (annexes ? "Guardar PDF con anexos" : "Guardar resumen PDF") : "Guardar Excel completo", Filter = pdf ? "PDF|*.pdf" : "Excel|*.xlsx", DefaultExt = ext, AddExtension = true, FileName = "Arrendamiento606-" + snap.Rfc + "-" + Require().Profile.Taxpayer.Period + (annexes ? "-anexos" : "-resumen") + ext };
        if (save.ShowDialog(Window.GetWindow(this)) != true) return; SetBusy(true);
        try
        {
            // snap is captured for the worker thread; only the chosen renderer writes to the
            // stream.
            await Task.Run(() => FiscalUi.ExportFile(save.FileName, ext, stream =>
            {
                if (pdf && annexes) Rental606PdfRenderer.Export(stream, snap);
                else if (pdf) FiscalSummaryPdf.Export(stream, snap.Tables, snap.Rfc, snap.Period, snap.ModuleLabel, snap.State, snap.Rules, snap.GeneratedUtc, snap.InputFingerprint);
                else ExcelExporter.ExportRental606Report(stream, snap);
            }));
            // lastPath and the saved-path text change only after the write completes.
            lastPath = save.FileName; savedPath.Text = "Último reporte: " + lastPath; status.Text = "Reporte del mismo resultado revisable. El trabajo se guarda por separado.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The snapshot is ensured before saving so it is stored with the session. The recovery notice
    /// appears until the user accepts it once.
    /// </summary>
    private async Task Save()
    {
        if (!LicensingAccess.EnsureWork(Window.GetWindow(this), Require().Profile.Taxpayer.Rfc)) return; var current = await Current(); var snap = current;
        if (!recoveryShown && !FiscalUi.RecoveryNotice(Window.GetWindow(this))) return; recoveryShown = true;
        // The default name carries a millisecond timestamp. OverwritePrompt is off because an
        // existing name is refused below, so every save is a new file.
        var save = new SaveFileDialog { Title = "Guardar nueva versión de arrendamiento", Filter = "Trabajo de arrendamiento|*.cfrental606", DefaultExt = ".cfrental606", AddExtension = true, OverwritePrompt = false, FileName = $"Arrendamiento606-{snap.Rfc}-{Require().Profile.Taxpayer.Period}-{DateTime.Now:yyyyMMdd-HHmmssfff}.cfrental606" };
        if (save.ShowDialog(Window.GetWindow(this)) != true) return;
        if (System.IO.File.Exists(save.FileName)) throw new System.IO.IOException("Ese nombre ya existe; elige uno nuevo. La versión anterior se conserva.");
        // The extension comparison is exact and case-sensitive, so ".CFRENTAL606" is rejected.
        if (System.IO.Path.GetExtension(save.FileName) != ".cfrental606") throw new ArgumentException("Guarda con extensión .cfrental606.");
        var s = Require(); SetBusy(true);
        // dirty is reset only after SaveNew completes, so a failed write keeps the prompt in
        // CanClose.
        try { await Task.Run(() => new Rental606SessionStore().SaveNew(save.FileName, s, snap)); dirty = false; lastPath = save.FileName; savedPath.Text = "Trabajo guardado: " + lastPath; status.Text = "Nueva versión cifrada guardada. Al reabrir renueva revisiones."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Asks CanClose before the dialog and loads the file in the background.
    /// </summary>
    private async Task Open()
    {
        if (!CanClose()) return;
        var dialog = new OpenFileDialog { Title = "Abrir trabajo de arrendamiento", Filter = "Trabajo de arrendamiento|*.cfrental606" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return; SetBusy(true);
        try
        {
            var opened = await Task.Run(() => new Rental606SessionStore().Load(dialog.FileName));
            // SetBoxes must run before Refresh, because Refresh calls Require, which compares the
            // session with the visible context. InvalidateResult drops any snapshot from the
            // previous work, so the reopened file starts without results.
            preparation = opened; SetBoxes(opened.Profile.Taxpayer); InvalidateResult(); dirty = false; lastPath = dialog.FileName; Rental606VatOwnership.Claim(opened); Refresh("Perfil y elección");
            savedPath.Text = "Reabierto: " + lastPath; status.Text = "Originales y capturas recuperados. Revisa y recalcula; no se restauró un impuesto aprobado.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Needs Responsible and Evidence in the profile, plus a Yes answer to a dialog whose default
    /// is No. It confirms only type I PUE documents issued by the taxpayer's own RFC on a date that
    /// Contains places in the profile period. Single throws if a document has no source decision or
    /// several.
    /// </summary>
    private void ConfirmBatch()
    {
        var s = Require(); if (s.Profile.Evidence.Length == 0 || s.Profile.Responsible.Length == 0) throw new InvalidOperationException("En Perfil registra responsable y soporte del lote.");
        if (MessageBox.Show(Window.GetWindow(this), "¿Confirma con soporte externo vigencia y pago COMPLETO de las facturas PUE emitidas en este mes? No confirma PPD ni cobros de otros meses.", "Confirmar únicamente lote PUE ordinario", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        foreach (var entry in s.Ledger.Dossier.Documents.Where(e => e.Document.IssuerRfc == s.Profile.Taxpayer.Rfc && e.Document.Type == "I" && e.Document.PaymentMethod == "PUE" && s.Profile.Taxpayer.Contains(e.Document.IssuedAt)))
        {
            var d = s.Ledger.SourceDecisions.Single(x => x.Uuid == entry.Document.Uuid);
            d.Include = d.Reviewed = true; d.Vigence = "Vigente revisado"; d.Reason = "Lote confirmado por " + s.Profile.Responsible + ": " + s.Profile.Evidence;
            d.FullPuePayment = true; d.PuePaymentPeriod = s.Profile.Taxpayer.Period;
            foreach (var c in s.CashDecisions.Where(c => c.InvoiceUuid == entry.Document.Uuid))
            {
                // Cash rows of the same invoice are included and dated to the current period,
                // carrying the decision's reason as evidence.
                c.Include = c.CashReviewed = true; c.ConfirmedPaymentPeriod = s.Profile.Taxpayer.Period; c.Evidence = d.Reason;
            }
        }
        Changed(); Refresh("Fuentes y pago PUE");
    }

    /// <summary>
    /// Classifies cash rows whose property has reviewed tax treatment, non-empty evidence and a
    /// residential, furnished residential or commercial use. Other rows, and rows with no matching
    /// property, are left untouched. SingleOrDefault throws if two properties share a key.
    /// </summary>
    private void ClassifyBatch()
    {
        var s = Require();
        Rental606Determination.Rebase(s);
        foreach (var c in s.CashDecisions)
        {
            var p = s.Properties.SingleOrDefault(p => p.Key == c.PropertyKey);
            if (p?.TaxTreatmentReviewed == true && p.Evidence.Length > 0 && p.Use is Rental606PropertyUse.Residential or Rental606PropertyUse.FurnishedResidential or Rental606PropertyUse.Commercial)
            {
                c.Nature = "Renta"; c.IsrReviewed = c.VatUseReviewed = true; c.Evidence = p.Evidence + " / clasificación guardada";
            }
        }
        Changed(); Refresh("Cobros y clasificación");
    }

    /// <summary>
    /// Reads preparation directly instead of through Require, because the visible month is expected
    /// to differ. The RFC and year must still match the open session.
    /// </summary>
    private void NextPeriod()
    {
        var s = preparation ?? throw new InvalidOperationException("Abre un trabajo previo."); var p = ReadContext();
        if (p.Rfc != s.Profile.Taxpayer.Rfc || p.Year != s.Profile.Taxpayer.Year) throw new InvalidOperationException("Solo conserva el perfil dentro del mismo RFC y ejercicio. Para otro, crea trabajo nuevo.");
        if (!CanClose()) return;
        // The clone keeps the new session from sharing objects with the old one. The profile,
        // properties, predial data, deduction lots, documents and history are carried over, while
        // every other collection keeps what Create(p) built. The profile taxpayer is switched to p
        // before it is shared.
        var next = Clone(s); var fresh = Rental606Workflow.Create(p);
        next.Profile.Taxpayer = p; fresh.Profile = next.Profile; fresh.Properties = next.Properties; fresh.PredialPayments = next.PredialPayments; fresh.PredialApplications = next.PredialApplications; fresh.DeductionLots = next.DeductionLots; fresh.Ledger.Dossier.Documents.AddRange(next.Ledger.Dossier.Documents); fresh.History = next.History;
        // After Invalidate, the fresh session replaces preparation. Changed marks it dirty, and
        // Refresh passes Require because the boxes already show p.
        Rental606Determination.Invalidate(fresh); preparation = fresh; lastPath = null; Changed(); Refresh();
    }

    /// <summary>
    /// True only when the open session is for p and its profile marks 612 or 625 income as true; a
    /// null flag counts as false.
    /// </summary>
    public bool OwnsVat(TaxpayerProfile p) => preparation?.Profile.Taxpayer == p && (preparation.Profile.HasGeneral612Income == true || preparation.Profile.HasPlatform625Income == true);
    public bool HasUnsavedChanges => dirty;
    /// <summary>
    /// False while busy. With unsaved changes it asks, defaulting to No; without them it returns
    /// true at once.
    /// </summary>
    public bool CanClose() => !IsBusy && (!dirty || MessageBox.Show(Window.GetWindow(this), "Hay cambios de arrendamiento sin guardar. ¿Descartarlos? Puedes volver para guardar una nueva versión.", "Cambiar o cerrar trabajo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
}
