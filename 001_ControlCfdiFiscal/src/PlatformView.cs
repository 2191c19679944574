/*
 * A WPF control for a platform-income taxpayer's workspace: it holds one working session, imports
 * CFDI and retention XML into it, lets rows be edited, computes a result snapshot, and saves,
 * reopens or exports that work. Every action button goes through a shared wrapper that skips the
 * click while busy and writes any exception to the status line. Long steps run on Task.Run against
 * the session taken at the start. A new session or result is applied only if StillCurrent shows
 * that the session, the generation counter and the RFC/year/month boxes are unchanged. Edits bump
 * the generation, drop the cached snapshot and mark the work unsaved.
 */
using System.Diagnostics;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Platforms;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Window = System.Windows.Window;
using UserControl = System.Windows.Controls.UserControl;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ControlCfdiFiscal;

public sealed class PlatformView : UserControl
{
    /// <summary>
    /// Active working session; null until a profile is created or a file is opened, and every
    /// action except create and open then fails through Require.
    /// </summary>
    private PlatformWorkingSession? session;
    /// <summary>
    /// Last computed result; cleared by InvalidateResult, so a non-null value belongs to the
    /// current generation of the session.
    /// </summary>
    private PlatformSnapshot? snapshot;
    /// <summary>
    /// Set by edits, imports and calculations and cleared only after a successful save or open;
    /// CanClose asks for confirmation while it is set.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Context boxes that Require and StillCurrent compare with the session's taxpayer; SetBoxes
    /// writes them without triggering invalidation.
    /// </summary>
    private readonly TextBox rfc = new() { Width = 145 }, year = new() { Text = "2026", Width = 65 }, month = new() { Text = DateTime.Today.Month.ToString(), Width = 45 };
    private readonly TextBlock status = new()
    {
        Text = "Plataformas PF625: cree un perfil; importe CFDI/REP y constancias Retenciones2.0. Cada revisión requiere soporte.",
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Tab picker handed to FiscalUi.ContentTabs when the tabs are built in the constructor.
    /// </summary>
    private readonly ComboBox navigation = new() { MinWidth = 260, Margin = new(0, 8, 0, 8) };
    private readonly TabControl tabs;
    /// <summary>
    /// Every button created through the Button helper, including per-page toolbar buttons, so
    /// SetBusy can enable or disable them together.
    /// </summary>
    private readonly List<Button> controls = [];
    /// <summary>
    /// Set only for the duration of LoadSources, which is why the cancel button is enabled only
    /// during source imports.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Bumped by InvalidateResult; background work records it at the start and discards its output
    /// if it changed in the meantime.
    /// </summary>
    private long generation;
    /// <summary>
    /// True while SetBoxes writes the boxes, so the TextChanged handlers do not treat the write as
    /// a user context change.
    /// </summary>
    private bool sync;
    /// <summary>
    /// Remembers that the recovery notice was accepted once, so Save shows it only until the first
    /// acceptance.
    /// </summary>
    private bool recoveryShown;
    /// <summary>
    /// Path of the last file saved, opened or exported; null after a new profile, and used by the
    /// open-folder button.
    /// </summary>
    private string? lastPath;
    private readonly TextBlock savedPath = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button cancel = new() { Content = "Cancelar importación", IsEnabled = false };
    private static string Label(string key) => Labels.GetValueOrDefault(key, key);
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["Code"] = "Código", ["Concept"] = "Concepto", ["XmlValue"] = "Propuesta XML", ["ManualValue"] = "Captura manual",
        ["Adjustment"] = "Ajuste", ["Considered"] = "Considerado", ["Reviewed"] = "Revisado", ["Reason"] = "Motivo / soporte",
        ["Evidence"] = "Evidencia", ["Source"] = "Fuente", ["Key"] = "Clave", ["Name"] = "Nombre", ["CashEventKey"] = "Evento económico",
        ["Include"] = "Incluir", ["Activity"] = "Actividad ISR", ["Channel"] = "Canal de cobro", ["CollectionDate"] = "Fecha de cobro",
        ["ConfirmedPeriod"] = "Mes confirmado", ["Currency"] = "Moneda", ["ExchangeRate"] = "Tipo de cambio",
        ["GrossConsiderationWithoutVat"] = "Bruto sin IVA XML", ["GrossManualOverride"] = "Bruto manual", ["GrossAdjustment"] = "Ajuste bruto",
        ["AdjustmentReason"] = "Motivo ajuste", ["OutputVat"] = "IVA trasladado", ["ActualSufferedIsr"] = "ISR retenido real",
        ["ActualSufferedVat"] = "IVA retenido real", ["ActualIsr"] = "ISR real constancia", ["ActualVat"] = "IVA real constancia",
        ["EvidenceOnly"] = "Solo evidencia, no otro cobro", ["PrimaryCashEventKey"] = "Evento principal relacionado",
        ["CashEventKeys"] = "Eventos relacionados (coma)", ["OperatorKey"] = "Clave operador", ["Responsible"] = "Responsable",
        ["SourceIds"] = "Fuentes del total", ["SourceUuids"] = "UUID de fuentes", ["TaxpayerRfcCommunicated"] = "RFC comunicado al operador",
        ["ForeignDepositAccount"] = "Depósito en cuenta extranjera", ["IsrOption"] = "Opción ISR", ["VatOption"] = "Opción IVA",
        ["RegimeFromPeriod"] = "Vigencia625 desde (yyyy-MM)", ["RegimeToPeriod"] = "Vigencia625 hasta (yyyy-MM)",
        ["HasGeneral612Activities"] = "Actividad empresarial/profesional612", ["HasRental606Activities"] = "Ingresos de arrendamiento606",
        ["HasSalaryInterestIncome"] = "Salarios / intereses separados", ["PreviousPlatformIncome"] = "Ingreso625 ejercicio anterior",
        ["PreviousSalaryInterestIncome"] = "Salarios/intereses ejercicio anterior", ["StartIncomeEstimate"] = "Estimación de ingreso al iniciar",
        ["IsrOptionFromPeriod"] = "Opción ISR desde mes", ["VatOptionFromPeriod"] = "Opción IVA desde mes",
        ["IsrOptionEvidence"] = "Soporte elección ISR", ["VatOptionEvidence"] = "Soporte elección IVA",
        ["EligibilityIsrReviewed"] = "Elegibilidad ISR definitiva revisada", ["EligibilityVatReviewed"] = "Elegibilidad IVA definitiva revisada",
        ["ResidenceReviewed"] = "PF residente revisada", ["IndependentActivityReviewed"] = "Actividad independiente revisada",
        ["EconomicCoverageReviewed"] = "Cobertura y vínculo económico revisados", ["VatCreditabilityReviewed"] = "Requisitos acreditamiento IVA revisados",
        ["NoSpecialCases"] = "Caso ordinario confirmado", ["FirstCollectionDate"] = "Fecha primer ingreso efectivo",
        ["IsrNoticeDate"] = "Fecha aviso ISR", ["VatNoticeDate"] = "Fecha aviso IVA", ["FirstOtherIsrMonth"] = "Primer mes de composición ISR612",
        ["OtherVatActivityCurrent"] = "Otra actividad gravada IVA en este mes", ["HistoryYtdReviewed"] = "Historia acumulada enero-mes revisada",
        ["DeductionsYtdReviewed"] = "Deducciones/PTU/pérdida acumuladas revisadas", ["ZeroPlatformIncomeMonthReviewed"] = "Ingreso625 cero del mes confirmado con soporte",
        ["NoHistoricalOptionLoss"] = "Sin pérdida histórica del derecho de opción", ["CombinedLimitConflictReviewed"] = "Discrepancia límite ISR combinado revisada",
        ["FiscalPeriod"] = "Periodo fiscal",
        ["PaymentDate"] = "Fecha de pago", ["PaidWithoutVat"] = "Pagado sin IVA", ["ReviewedCreditableVat"] = "IVA potencial a revisar",
        ["FiscalTreatmentReviewed"] = "Tratamiento fiscal revisado", ["FeeWithoutVat"] = "Comisión sin IVA", ["FeeVat"] = "IVA comisión",
        ["ReceivedDeposit"] = "Depósito recibido", ["CashReviewed"] = "Cobro revisado", ["SourceReviewed"] = "Fuente revisada",
        ["GrossToNetReviewed"] = "Bruto a depósito conciliado", ["Reconciled"] = "Retención y evento conciliados", ["Regime"] = "Régimen",
        ["Applies"] = "Aplica obligación", ["Caused"] = "Causado", ["PreliminaryPayable"] = "Propuesta de pago", ["ReviewedPayable"] = "Pago revisable",
        ["PaymentPesos"] = "Pago pesos CFF20", ["SatisfiedByRetention"] = "Satisfecho por retención real", ["ExcessInformative"] = "Exceso informativo",
        ["State"] = "Estado", ["Route"] = "Ruta fiscal", ["Pending"] = "Pendientes"
    };

    /// <summary>
    /// True while an action runs; checked by the click wrapper, CanClose and LoadSources to prevent
    /// overlapping work.
    /// </summary>
    public bool IsBusy { get; private set; }

    public PlatformView()
    {
        // Tabs must exist before the header is built because the navigation combo and Refresh both
        // depend on them.
        tabs = FiscalUi.ContentTabs(navigation);
        var root = new DockPanel { Margin = new(12) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Plataformas · persona física 625", FontSize = 22, FontWeight = FontWeights.SemiBold });
        var context = new WrapPanel();
        header.Children.Add(context);
        context.Children.Add(new TextBlock { Text = "RFC PF ", VerticalAlignment = VerticalAlignment.Center });
        context.Children.Add(rfc);
        context.Children.Add(new TextBlock { Text = " Ejercicio " });
        context.Children.Add(year);
        context.Children.Add(new TextBlock { Text = " Mes " });
        context.Children.Add(month);
        var actions = new WrapPanel();
        header.Children.Add(actions);
        // ReadContext runs inside the click, so non-numeric year or month text throws and the
        // wrapper shows the error instead of creating a profile.
        Button(actions, "Crear perfil", () => SetContext(ReadContext()));
        Button(actions, "Abrir expediente", Open);
        Button(actions, "Importar XML / ZIP", () => Import(false));
        Button(actions, "Importar carpeta", () => Import(true));
        Button(actions, "Calcular / revisar", Calculate);
        Button(actions, "Guardar expediente", Save);
        Button(actions, "Exportar Excel", () => Export(false));
        Button(actions, "PDF resumen", () => Export(true));
        cancel.Click += (_, _) => RequestCancel();
        actions.Children.Add(cancel);
        var advanced = new WrapPanel();
        header.Children.Add(new Expander { Header = "Perfil, nuevas filas, composición y anexos", Content = advanced });
        Button(advanced, "Perfil y opciones ISR / IVA", () => Edit(Require().Profile));
        Button(advanced, "Incorporar expediente612", Import612);
        Button(advanced, "Agregar cobro manual", () =>
        {
            // Manual collections get a unique MAN:-prefixed key, the session period and MXN at
            // rate 1, so they can be chosen as cash events before any edit.
            var work = Require(); work.Collections.Add(new()
            { CashEventKey = "MAN:" + Guid.NewGuid(), ConfirmedPeriod = work.Profile.Taxpayer.Period, Currency = "MXN", ExchangeRate = 1 });
            // Changed drops any stale result before Refresh rebuilds the tabs with the new row.
            Changed(); Refresh();
        });
        Button(advanced, "Agregar operador", () => { Require().Operators.Add(new() { Key = "OP:" + Guid.NewGuid() }); Changed(); Refresh(); });
        Button(advanced, "Agregar gasto", () => { Require().Expenses.Add(new() { Key = "EXP:" + Guid.NewGuid(), Period = Require().Profile.Taxpayer.Period }); Changed(); Refresh(); });
        Button(advanced, "Agregar constancia manual", () => { Require().Certificates.Add(new() { Key = "CERT:" + Guid.NewGuid(), FiscalPeriod = Require().Profile.Taxpayer.Period, Currency = "MXN" }); Changed(); Refresh(); });
        // Only sets the flag and the status; the tabs are not rebuilt, and Changed still drops the
        // previous result.
        Button(advanced, "Cobertura mensual revisada", () => { Require().CoverageMonthReviewed = true; Changed(); status.Text = "Cobertura marcada; debe respaldarla en perfil/evidencia. Faltantes permanecen pendientes."; });
        Button(advanced, "PDF con anexos", () => Export(true, true));
        Button(advanced, "Abrir carpeta del último archivo", () => FiscalUi.OpenFolder(lastPath));
        header.Children.Add(status);
        header.Children.Add(savedPath);
        header.Children.Add(navigation);
        root.Children.Add(tabs);
        Content = root;
        // Typing into any context box while a session exists hides the tabs and drops the result
        // but keeps the session, so Require keeps failing until the boxes match again or another
        // profile is created or opened.
        foreach (var box in new[] { rfc, year, month }) box.TextChanged += (_, _) =>
        {
            if (sync || session == null) return;
            InvalidateResult(); tabs.Visibility = Visibility.Collapsed; status.Text = "Contexto cambiado: crea o abre el trabajo correcto. El anterior se conserva hasta confirmar.";
        };
        SetBusy(false);
    }

    /// <summary>
    /// Adapter so synchronous actions share the async wrapper and its busy guard and error
    /// handling.
    /// </summary>
    private void Button(Panel panel, string text, Action action) => Button(panel, text, () => { action(); return Task.CompletedTask; });

    private void Button(Panel panel, string text, Func<Task> action)
    {
        // The button is created with a no-op action and the real handler is attached below, so
        // that handler is the one that reports errors to the status line.
        var button = FiscalUi.Button(text, () => { }, "Platform625." + text);
        button.Click += async (_, _) =>
        {
            // A click while busy is ignored; any exception, including Require's context mismatch,
            // ends up as a status message rather than escaping the handler.
            if (IsBusy) return; try { await action(); }
            catch (Exception ex) { status.Text = "No se completó. " + FiscalUi.Error(ex); }
        };
        panel.Children.Add(button);
        controls.Add(button);
    }

    /// <summary>
    /// Public entry to the same open flow as the button, including the unsaved-changes prompt.
    /// </summary>
    public Task OpenWork() => Open();
    public Core.TaxpayerProfile? ActiveProfile => session?.Profile.Taxpayer;

    /// <summary>
    /// RFC is trimmed and upper-cased the same way Require compares it; int.Parse throws on empty
    /// or non-numeric year or month.
    /// </summary>
    private Core.TaxpayerProfile ReadContext() => new(rfc.Text.Trim().ToUpperInvariant(), TaxpayerKind.PersonaFisica,
        int.Parse(year.Text), int.Parse(month.Text));

    /// <summary>
    /// Returns false when busy, when licensing refuses the RFC, or when the user declines to
    /// discard unsaved work. If the taxpayer equals the active one, only the boxes are resynced and
    /// the existing session is kept.
    /// </summary>
    public bool SetContext(TaxpayerProfile p)
    {
        if (IsBusy || !Services.LicensingAccess.EnsureWork(Window.GetWindow(this), p.Rfc)) return false;
        if (session?.Profile.Taxpayer == p) { SetBoxes(p); return true; }
        if (!CanClose()) return false;
        // A new session starts unsaved (Changed sets dirty) and without a last path, and SetBusy
        // re-evaluates which buttons a session enables.
        session = PlatformWorkflow.Create(p); SetBoxes(p); lastPath = null; Changed(); Refresh(); SetBusy(false); return true;
    }

    private void SetBoxes(TaxpayerProfile p)
    {
        // The try/finally makes sure sync is reset even if a write throws, otherwise later context
        // edits would go unnoticed.
        sync = true;
        try { rfc.Text = p.Rfc; year.Text = p.Year.ToString(); month.Text = p.Month.ToString(); tabs.Visibility = Visibility.Visible; }
        finally { sync = false; }
    }

    private void InvalidateResult()
    {
        // Incrementing the generation makes any in-flight import or calculation fail StillCurrent.
        // The results tab is removed so a stale snapshot is never shown.
        generation++; snapshot = null;
        foreach (var page in tabs.Items.Cast<TabItem>().Where(t => t.Header?.ToString() == "Resultados y pendientes").ToArray())
            tabs.Items.Remove(page);
    }

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        // Without a session only the create and open buttons stay enabled, matched by their
        // caption text; during work every button is off.
        foreach (var b in controls) b.IsEnabled = !busy && (session != null || b.Content?.ToString() is "Crear perfil" or "Abrir expediente");
        tabs.IsEnabled = navigation.IsEnabled = rfc.IsEnabled = year.IsEnabled = month.IsEnabled = !busy;
        // Cancel is usable only while busy and a cancellation source exists, which only
        // LoadSources provides.
        cancel.IsEnabled = busy && cancellation != null;
    }

    public void RequestCancel()
    {
        // Only signals the token; LoadSources catches the cancellation and keeps the previous
        // session because it never assigned the new one.
        cancellation?.Cancel(); cancel.IsEnabled = false;
        status.Text = "Cancelando; se conserva el trabajo previo al lote.";
    }

    /// <summary>
    /// All three must hold: the session object is the same one the work started from, no edit
    /// bumped the generation, and the boxes still match its taxpayer.
    /// </summary>
    private bool StillCurrent(PlatformWorkingSession previous, long stamp) => ReferenceEquals(session, previous)
        && generation == stamp && previous.Profile.Taxpayer == ReadContext();

    /// <summary>
    /// Guards each action against a session whose taxpayer no longer matches what the boxes show,
    /// for example after the user typed another month.
    /// </summary>
    private PlatformWorkingSession Require()
    {
        var work = session ?? throw new InvalidOperationException("Cree o abra un perfil antes de continuar.");
        var taxpayer = work.Profile.Taxpayer;
        // TryParse is used here so bad box text yields the mismatch message rather than a
        // FormatException.
        if (taxpayer.Rfc != rfc.Text.Trim().ToUpperInvariant() || !int.TryParse(year.Text, out var y) || y != taxpayer.Year
            || !int.TryParse(month.Text, out var m) || m != taxpayer.Month)
            throw new InvalidOperationException("RFC/ejercicio/mes cambiaron: cree o abra el perfil correspondiente; no reasignar esta captura.");
        return work;
    }

    private void Changed()
    {
        // Every edit path funnels here, so each edit both drops the cached result and marks the
        // work unsaved.
        InvalidateResult(); dirty = true;
        status.Text = "Captura modificada: vuelva a calcular. Revisiones de fuentes requieren evidencia externa; XML no confirma vigencia.";
    }

    private void Refresh()
    {
        // The selected tab header is remembered because all tabs are recreated; Require also
        // refuses to show a session from another context.
        var work = Require(); tabs.Visibility = Visibility.Visible; var selected = (tabs.SelectedItem as TabItem)?.Header?.ToString(); tabs.Items.Clear();
        Page("Capturas y ajustes", work.Captures);
        Page("Cobros / vínculo económico", work.Collections);
        Page("Constancias / créditos", work.Certificates);
        Page("Operadores", work.Operators); Page("Gastos y comisión", work.Expenses); Page("Opciones obligaciones", work.Obligations);
        Page("Revisión retenciones XML", work.RetentionSources);
        Page("Revisión CFDI / PUE", work.CashLedger.SourceDecisions); Page("Notas / devoluciones", work.CashLedger.Notes);
        Page("Documentos CFDI", work.CashLedger.Dossier.Documents, false); Page("Constancias XML", work.RetentionDocuments, false);
        Page("Composición única", work.Composition, false);
        // The results tab exists only while a snapshot is cached, which is why InvalidateResult
        // removes it by header.
        if (snapshot != null) Page("Resultados y pendientes", snapshot.Result.Obligations, false);
        Page("Historial", work.History.Select(h => new { Historial = h }), false);
        Page("Avisos de importación", work.ImportNotices.Select(h => new { Aviso = h }), false);
        // Restores the previously selected tab by header and falls back to the first tab when that
        // header no longer exists, e.g. after results were invalidated.
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Header?.ToString() == selected)?? tabs.Items[0];
        // Re-applies the busy state so toolbar buttons just added by Page get the right enabled
        // state.
        SetBusy(IsBusy);
    }

    private void Page(string title, System.Collections.IEnumerable items, bool edit = true)
    {
        // Materialised once so the first row can drive column discovery and the grid gets a stable
        // array.
        object[] rows = [.. items.Cast<object>()];
        // Columns default to the first eight readable public properties of the first row, skipping
        // the raw XML, document and taxpayer properties; an empty collection gives no columns.
        string[] columns = rows.FirstOrDefault()?.GetType().GetProperties().Where(p => p.CanRead &&
            p.Name is not "OriginalXml" and not "Document" and not "Taxpayer").Select(p => p.Name).Take(8).ToArray() ?? [];
        // Obligation results and 612 captures use fixed column sets instead of reflection order.
        if (rows.FirstOrDefault() is PlatformObligationResult)
            columns = ["Name", "Caused", "PreliminaryPayable", "ReviewedPayable", "PaymentPesos", "State", "Pending", "SourceIds"];
        else if (rows.FirstOrDefault() is ControlCfdiFiscal.Core.PfGeneral.Pf612Capture)
            columns = ["Concept", "XmlValue", "ManualValue", "Adjustment", "Considered", "Reviewed", "Reason", "SourceUuids"];
        var grid = FiscalUi.Grid(rows, columns);
        var panel = new DockPanel();
        var toolbar = new WrapPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        // Read-only pages such as documents, composition, results and history get no edit button.
        if (edit) Button(toolbar, "Editar fila seleccionada", () =>
        {
            if (grid.SelectedItem != null) Edit(grid.SelectedItem); else status.Text = "Selecciona una fila.";
        });
        Button(toolbar, "Ver detalle y fuentes", () =>
        { if (grid.SelectedItem != null) FiscalUi.Details(Window.GetWindow(this), title, Describe(grid.SelectedItem)); });
        panel.Children.Add(toolbar);
        // Double-click opens details only for obligation results, showing the route, the pending
        // items line by line, and the source ids.
        grid.MouseDoubleClick += (_, _) =>
        {
            if (grid.SelectedItem is PlatformObligationResult r)
                FiscalUi.Details(Window.GetWindow(this), r.Name, r.Route + "\n\n" + string.Join("\n", r.Pending) + "\n\nFuentes: " + string.Join("\n", r.SourceIds));
        };
        panel.Children.Add(grid); tabs.Items.Add(new TabItem { Header = title, Content = panel });
    }

    /// <summary>
    /// Lists each readable property except the same three excluded ones; string sequences are one
    /// item per line and null values read "Sin dato".
    /// </summary>
    private static string Describe(object value) => string.Join("\n\n", value.GetType().GetProperties()
        .Where(p => p.CanRead && p.Name is not "OriginalXml" and not "Document" and not "Taxpayer")
        .Select(p => FiscalUi.Label(p.Name) + ": " + (p.GetValue(value) is IEnumerable<string> values ? string.Join("\n", values) : p.GetValue(value)?.ToString() ?? "Sin dato")));

    private void Edit(object value)
    {
        // Require runs first so a row cannot be edited under a changed context.
        var work = Require();
        var reviewOnly = new HashSet<string>();
        // Certificates with a source hash have their XML-derived amounts, period, currency and
        // folio locked to review-only in the editor.
        if (value is PlatformRetentionCertificate cert && cert.SourceSha256.Length > 0)
            reviewOnly.UnionWith(new[] { "ActualIsr", "ActualVat", "FiscalPeriod", "DocumentedGrossIncome", "Currency", "UuidOrFolio" });
        // Non-manual collections keep their invoice-derived tax bases, taxes, currency, rate,
        // UUID, installment and date locked; only manual rows allow editing them.
        if (value is PlatformCollection collection && collection.Origin != "Manual")
            reviewOnly.UnionWith(new[] { "OutputVat", "VatBase16", "VatBase0", "VatExemptBasis", "ActualSufferedIsr", "ActualSufferedVat",
                "FeeWithoutVat", "VatNonObjectBasis", "Currency", "ExchangeRate", "InvoiceUuid", "Installment", "CollectionDate" });
        // Each cash event is labelled by invoice UUID, else transaction reference, else "Cobro
        // manual", followed by period and gross without VAT.
        var eventOptions = work.Collections.Select(c => new FiscalUi.Option(c.CashEventKey,
            (c.InvoiceUuid.Length > 0 ? c.InvoiceUuid : c.TransactionReference.Length > 0 ? c.TransactionReference : "Cobro manual") +
            " · " + c.ConfirmedPeriod + " · " + c.GrossConsiderationWithoutVat));
        // The single-key pickers start with an empty-key "none" option, while the multi-key
        // CashEventKeys list offers only real events.
        Dictionary<string, IEnumerable<FiscalUi.Option>> choices = new()
        {
            ["OperatorKey"] = new[] { new FiscalUi.Option("", "Sin operador asignado") }
                .Concat(work.Operators.Select(o => new FiscalUi.Option(o.Key, o.Name + " · " + o.Rfc))),
            ["PrimaryCashEventKey"] = new[] { new FiscalUi.Option("", "Sin cobro principal") }.Concat(eventOptions),
            ["RelatedCashEventKey"] = new[] { new FiscalUi.Option("", "Sin cobro relacionado") }.Concat(eventOptions),
            ["CashEventKeys"] = eventOptions
        };
        // Rows are edited in place, so a confirmed dialog must be followed by Changed to drop the
        // now stale result and rebuild the tabs.
        if (FiscalUi.Edit(Window.GetWindow(this), "Captura de plataformas", value, null, choices,
            reviewOnly)) { Changed(); Refresh(); }
    }

    private async Task Import(bool folder)
    {
        // Require throws first under a changed context; the licence check uses the session's RFC.
        if (!Services.LicensingAccess.EnsureWork(Window.GetWindow(this), Require().Profile.Taxpayer.Rfc)) return;
        string[] paths;
        // A folder import passes the single folder path; a file import passes all chosen XML or
        // ZIP files, and cancelling either dialog ends silently.
        if (folder) { var d = new OpenFolderDialog { Title = "Carpeta de CFDI y constancias de plataformas" }; if (d.ShowDialog(Window.GetWindow(this)) != true) return; paths = [d.FolderName]; }
        else { var d = new OpenFileDialog { Title = "CFDI, REP y constancias de plataformas", Multiselect = true, Filter = "XML o ZIP|*.xml;*.zip" }; if (d.ShowDialog(Window.GetWindow(this)) != true) return; paths = d.FileNames; }
        await LoadSources(paths);
    }

    internal async Task LoadSources(string[] paths)
    {
        // The session and generation are captured before any await so StillCurrent can tell
        // whether the context moved during the import.
        if (IsBusy) return; var previous = Require(); var stamp = generation;
        // Number of outcomes before the batch; Skip(offset) later summarises only this batch's
        // outcomes.
        int offset = previous.CashLedger.Dossier.Outcomes.Count;
        // The source is disposed at method end; the field reference is cleared in finally so
        // RequestCancel cannot reach a disposed source.
        using var cts = new CancellationTokenSource(); cancellation = cts; SetBusy(true);
        // Progress is created on the UI thread so reports from the worker update the status there;
        // reports arriving after the work ends are ignored.
        var progress = new Progress<int>(n => { if (IsBusy) status.Text = $"Revisando {n} entradas; puedes cancelar sin sustituir el trabajo previo."; });
        try
        {
            // Append builds the next session from the captured one on a worker thread; the current
            // session stays active until the result is assigned below.
            var next = await Task.Run(() => PlatformWorkflow.Append(previous, paths, cts.Token, n => ((IProgress<int>)progress).Report(n)), cts.Token);
            // Covers a cancel that arrived after Append returned, so a cancelled batch is never
            // applied.
            cts.Token.ThrowIfCancellationRequested();
            // A context change during the import throws, the wrapper shows the message, and the
            // previous session stays active.
            if (!StillCurrent(previous, stamp)) throw new InvalidOperationException("El contexto cambió; el lote no se aplicó.");
            session = next; Changed(); Refresh(); status.Text = $"{next.CashLedger.Dossier.Documents.Count} CFDI y {next.RetentionDocuments.Count} constancias. {FiscalUi.Summary(next.CashLedger.Dossier.Outcomes.Skip(offset))}. Revisa avisos, fuentes y vínculo económico.";
        }
        catch (OperationCanceledException) { status.Text = "Cancelado; trabajo anterior conservado."; }
        finally { cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// No cancellation is offered here, but the same StillCurrent check keeps a stale composition
    /// from being applied.
    /// </summary>
    private async Task Import612()
    {
        var previous = Require(); var stamp = generation;
        var d = new OpenFileDialog { Filter = "Trabajo PF612|*.cfpf612" }; if (d.ShowDialog(Window.GetWindow(this)) != true) return;
        SetBusy(true);
        try
        {
            // The 612 work file is loaded as persona física and merged with a label naming only
            // the file, not its folder.
            var next = await Task.Run(() => PlatformWorkflow.Import612(previous,
                new Services.Pf612SessionStore().Load(d.FileName, Core.PfGeneral.Pf612Flavor.PersonaFisica), "Archivo local " + Path.GetFileName(d.FileName)));
            if (!StillCurrent(previous, stamp)) throw new InvalidOperationException("Cambió el contexto; no se aplicó la composición.");
            session = next; Changed(); Refresh(); status.Text = "Composición612+625 incorporada. Usa el ISR único aquí y renueva revisiones.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Exits quietly when busy or unlicensed, leaving any previous snapshot as it was.
    /// </summary>
    private async Task Calculate()
    {
        if (IsBusy) return; var previous = Require();
        if (!Services.LicensingAccess.EnsureWork(Window.GetWindow(this), previous.Profile.Taxpayer.Rfc)) return;
        var stamp = generation; SetBusy(true);
        try
        {
            // Esta copia exacta evita que fuentes del auxiliar queden por referencia
            // mutable en la posible base fiscal sin depender de la traza del entorno.
            var next = JsonSerializer.Deserialize<PlatformWorkingSession>(
                JsonSerializer.Serialize(previous, PlatformState.Options), PlatformState.Options)!;
            // The report is built from the copy, not the live session, so edits made during the
            // await cannot leak into the result.
            var result = await Task.Run(() => PlatformReport.Create(next));
            // Tables are stamped with RFC, period, rules, timestamp and input fingerprint so
            // exports carry the identity of this result.
            result = result with { Tables = FiscalUi.IdentifyTables(result.Tables, result.Rfc, result.Period,
                result.Rules, result.GeneratedUtc, result.InputFingerprint) };
            if (!StillCurrent(previous, stamp)) throw new InvalidOperationException("Cambió el contexto; no se aplicó el resultado.");
            // The copy replaces the session so session and snapshot agree; dirty is set but the
            // generation stays, so the snapshot remains valid.
            session = next; snapshot = result; dirty = true;
            // First cannot fail here because Refresh adds the results tab whenever a snapshot
            // exists.
            Refresh(); tabs.SelectedItem = tabs.Items.Cast<TabItem>().First(t => t.Header?.ToString() == "Resultados y pendientes");
            status.Text = result.State + " · Doble clic en una obligación abre pendientes y fuentes.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Returns the cached snapshot when it matches the session's RFC and input fingerprint,
    /// otherwise recalculates; throws if no snapshot exists afterwards.
    /// </summary>
    private async Task<PlatformSnapshot> Current()
    {
        var work = Require();
        if (snapshot == null || snapshot.Rfc != work.Profile.Taxpayer.Rfc
            || snapshot.InputFingerprint != PlatformState.Fingerprint(work)) await Calculate();
        return snapshot ?? throw new InvalidOperationException("Calcula en el contexto actual.");
    }

    private async Task Export(bool pdf, bool annexes = false)
    {
        // Checked once before any calculation and again with the snapshot's RFC, plus PDF
        // permission for PDF output.
        if (!Services.LicensingAccess.EnsureWork(Window.GetWindow(this), null)) return;
        var snap = await Current();
        if (!Services.LicensingAccess.EnsureWork(Window.GetWindow(this), snap.Rfc) || (pdf && !Services.LicensingAccess.EnsurePdfOrPrint(Window.GetWindow(this))))
            return;
        if (pdf && annexes)
        {
            // A null selection means the user cancelled the annex picker, so nothing is exported.
            var chosen = Services.FiscalAnnexSelection.Select(Window.GetWindow(this), snap.Tables);
            if (chosen == null) return; snap = snap with { Tables = chosen };
        }
        // Default name example: RFC ABC, period P, summary Excel gives
        // "Plataformas625-ABC-P-resumen.xlsx".
        string ext = pdf ? ".pdf" : ".xlsx"; var dialog = new SaveFileDialog
        { Title = pdf ? "Guardar PDF de plataformas" : "Guardar Excel de plataformas", Filter = pdf ? "PDF|*.pdf" : "Excel|*.xlsx",
          DefaultExt = ext, AddExtension = true, FileName = "Plataformas625-" + snap.Rfc + "-" + snap.Period + (annexes ? "-anexos" : "-resumen") + ext };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        SetBusy(true);
        try { await Task.Run(() => FiscalUi.ExportFile(dialog.FileName, ext, stream =>
        {
            // Annexed PDFs go to the platform renderer, summary PDFs to the generic summary writer
            // with the snapshot identity, otherwise Excel.
            if (pdf)
            {
                if (annexes) Services.PlatformPdfRenderer.Export(stream, snap);
                else Services.FiscalSummaryPdf.Export(stream, snap.Tables, snap.Rfc, snap.Period,
                    snap.ModuleLabel, snap.State, snap.Rules, snap.GeneratedUtc, snap.InputFingerprint);
            }
            else ExcelExporter.ExportPlatformReport(stream, snap);
        })); lastPath = dialog.FileName; savedPath.Text = "Último reporte: " + lastPath; status.Text = "Reporte del mismo resultado revisable; guarda el trabajo por separado."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The snapshot is computed or refreshed before the dialog so the saved file pairs the work
    /// with a result for the same input.
    /// </summary>
    private async Task Save()
    {
        if (!Services.LicensingAccess.EnsureWork(Window.GetWindow(this), Require().Profile.Taxpayer.Rfc)) return;
        var snap = await Current();
        // Declining the recovery notice cancels the save; after one acceptance it is not shown
        // again in this view.
        if (!recoveryShown && !FiscalUi.RecoveryNotice(Window.GetWindow(this))) return; recoveryShown = true;
        // Overwrite prompting is off and the name carries a millisecond timestamp because each
        // save is meant to create a new file.
        var dialog = new SaveFileDialog { Title = "Guardar nueva versión de plataformas", Filter = "Trabajo de plataformas|*.cfplat625", DefaultExt = ".cfplat625",
            AddExtension = true, OverwritePrompt = false, FileName = $"Plataformas625-{snap.Rfc}-{snap.Period}-{DateTime.Now:yyyyMMdd-HHmmssfff}.cfplat625" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // An existing name is refused, so a previous version is never replaced.
        if (File.Exists(dialog.FileName)) throw new IOException("Ese nombre existe. Elige uno nuevo; se conserva el anterior.");
        if (Path.GetExtension(dialog.FileName) != ".cfplat625") throw new ArgumentException("Usa extensión .cfplat625.");
        var work = Require(); SetBusy(true);
        // dirty is cleared only after the store call succeeds; on failure the work stays marked
        // unsaved.
        try { await Task.Run(() => new Services.PlatformSessionStore().SaveNew(dialog.FileName, work, snap)); dirty = false; lastPath = dialog.FileName;
            savedPath.Text = "Trabajo guardado: " + lastPath; status.Text = "Versión cifrada guardada; al reabrir renueva revisiones."; }
        finally { SetBusy(false); }
    }

    private async Task Open()
    {
        // Returns without prompting for a file when busy or when the user keeps unsaved work.
        if (!CanClose()) return;
        var d = new OpenFileDialog { Title = "Abrir trabajo de plataformas", Filter = "Trabajo de plataformas|*.cfplat625" };
        if (d.ShowDialog(Window.GetWindow(this)) != true) return; SetBusy(true);
        try { var loaded = await Task.Run(() => new Services.PlatformSessionStore().Load(d.FileName));
            // SetBoxes runs under sync so the box writes do not count as a context change; the
            // snapshot is dropped and the reopened work starts clean.
            session = loaded; SetBoxes(loaded.Profile.Taxpayer); InvalidateResult(); dirty = false; lastPath = d.FileName; Refresh();
            savedPath.Text = "Reabierto: " + lastPath; status.Text = "Originales y capturas recuperados; revisa y recalcula."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// True only when this view holds the same taxpayer with the Provisional ISR option and either
    /// has 612 activities or a first 612 month no later than the profile's month. For example, a
    /// FirstOtherIsrMonth of 3 qualifies months 3 through 12.
    /// </summary>
    public bool OwnsMixed(Core.TaxpayerProfile p) => session?.Profile.Taxpayer == p
        && session.Profile.IsrOption == PlatformIsrOption.Provisional
        && (session.Profile.HasGeneral612Activities.GetValueOrDefault()
            || (session.Profile.FirstOtherIsrMonth is int first && first <= p.Month));
    /// <summary>
    /// Reflects only the dirty flag, not whether a result is cached.
    /// </summary>
    public bool HasUnsavedChanges => dirty;

    /// <summary>
    /// Always false while busy; when dirty, a Yes/No warning defaulting to No decides, and when
    /// clean it returns true without asking.
    /// </summary>
    public bool CanClose()
    {
        return !IsBusy && (!dirty || MessageBox.Show(Window.GetWindow(this), "Hay captura625 sin guardar. ¿Cerrar o cambiar perfil sin guardar?",
            "Plataformas625", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
    }
}
