/*
 * Builds the compact result cards, buttons, tabs, grids and status texts of the precarga view for
 * ISR (tab 4), IVA (tab 2) and payroll (tab 5), reading the shared data, result, inputs and
 * captureErrors state. ContextChanged runs when RFC, year or month are edited and compares them
 * with the loaded dossier. If only the month differs, it tries to derive the new period from the
 * loaded one. Otherwise it disables editing until the folder is reread. Card combines Money,
 * ConceptAlert and the payroll presence editor, and ConceptAlert, ConceptNote and the Diagnostic
 * methods turn pending items and errors from result into user-facing text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl 
{
    /// <summary>
    /// While the setting flag is raised or nothing is loaded, only the required-field indicators
    /// are refreshed and no context comparison is made.
    /// </summary>
    private void ContextChanged()
    { if (setting || data is null) { RefreshRequired601(); return; }
        var sameContext = ContextMatches();
        string? change = null;
        // Reuse is tried only when the RFC and year still equal the loaded profile and the month
        // is 1 to 12, so only the month changed. For example, with month 3 loaded and 4 typed,
        // TryBuild gets the profile with Month = 4, and on success the derived data is applied and
        // the method returns early.
        if (!sameContext && yearCapture is not null && rfc.Text.Trim() == data.Dossier.Profile.Rfc &&
            int.TryParse(year.Text, out var currentYear) && currentYear == data.Dossier.Profile.Year &&
            int.TryParse(month.Text, out var currentMonth) && currentMonth is >= 1 and <= 12)
        { if (Precarga601PeriodReuse.TryBuild(data, yearCapture, data.Dossier.Profile with { Month = currentMonth }, out var derived, out var derivedMessage))
            { ApplyData(derived, false, null, true); status.Text = derivedMessage; return; }
            // A failed derivation keeps its message so the status explains why reuse was refused
            // instead of showing the generic reread notice.
            change = derivedMessage; }
        // Tabs, concept editors and the coefficient field follow the match, so values from another
        // period cannot be edited.
        views.IsEnabled = sameContext; conceptHost.IsEnabled = sameContext; if (fields.TryGetValue("Coef", out var coefficient)) coefficient.IsEnabled = sameContext;
        // Only the first row of actions is scanned, and "Elegir carpeta XML" stays enabled so the
        // user can reload the folder for the new context.
        if (actions.Children[0] is Panel row) foreach (var button in row.Children.OfType<Button>())
            button.IsEnabled = sameContext || button.Content?.ToString() == "Elegir carpeta XML";
        Refresh();
        // Un cambio de contexto no es una captura manual ni cambia el resultado:
        // si la vista queda rehabilitada, devuelve el resumen en lugar de dejar un aviso obsoleto.
        if (sameContext && contextHadMismatch601)
        { status.Text = CompactStatus(); contextHadMismatch601 = false; }
        // The flag lets a later return to the loaded context swap this notice back to the compact
        // summary.
        if (!sameContext) { contextHadMismatch601 = true;
            status.Text = change ?? "Cambió el contexto: relee la carpeta antes de editar, guardar o exportar."; }
        RefreshRequired601(); }
    /// <summary>
    /// Primary buttons get larger padding and a 30 minimum height. The button is added to the panel
    /// before being returned, so callers only adjust it further.
    /// </summary>
    private static Button Button(Panel p, string label, Action action, bool primary = false)
    { var b = new Button { Content = label, Padding = primary ? new Thickness(8, 4, 8, 4) : new Thickness(6, 2, 6, 2),
            FontSize = 13, MinHeight = primary ? 30 : 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 5, 2), Background = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(119, 119, 119)), BorderThickness = new Thickness(1) };
        b.Click += (_, _) => action(); p.Children.Add(b); return b; }
    private void Tab(string label, StackPanel body)
    { views.Items.Add(new TabItem { Header = label, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = true, Content = body }, Padding = new Thickness(8, 4, 8, 4) }); }
    /// <summary>
    /// Sizes below 12 are raised to 12, so the 11 passed by Metric renders at 12.
    /// </summary>
    private static void Text(Panel p, string value, double size = 13)
        => p.Children.Add(new TextBlock { Text = value, FontSize = Math.Max(12, size), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 3) });
    /// <summary>
    /// A null amount shows "Pendiente" instead of a currency value, and amounts are formatted in
    /// es-MX currency with two decimals.
    /// </summary>
    private static string Money(decimal? v) => v?.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) ?? "Pendiente";
    /// <summary>
    /// Rows are copied with ToArray, so the grid shows a snapshot taken when it is built.
    /// </summary>
    private static DataGrid Grid<T>(IEnumerable<T> rows) => new() { ItemsSource = rows.ToArray(), IsReadOnly = true, AutoGenerateColumns = true,
        CanUserAddRows = false, MaxHeight = 320, MinHeight = 90, Margin = new Thickness(0, 5, 0, 10),
        HeadersVisibility = DataGridHeadersVisibility.Column };
    /// <summary>
    /// The table opens as a modal dialog centered on the owner window after LocalQaSession
    /// positions it.
    /// </summary>
    private void ShowTable<T>(string title, IEnumerable<T> rows)
    { var w = new Window { Title = title, Width = 1050, Height = 540, Owner = Owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = Grid(rows) }; ControlCfdiFiscal.Services.LocalQaSession.Position(w); w.ShowDialog(); }
    private void ShowDocuments(IEnumerable<PreDocument> rows)
    { var panel = new DockPanel { Margin = new Thickness(10) };
        panel.Children.Add(new TextBlock { Text = "Cada fila conserva UUID, archivo y SHA256. Doble clic abre la factura PDF del XML; el original sigue disponible en el visor.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) }); DockPanel.SetDock(panel.Children[^1], Dock.Top);
        var grid = Grid(rows);
        // The cap set by Grid is lifted so the list fills the docked dialog.
        grid.MaxHeight = double.PositiveInfinity;
        panel.Children.Add(grid);
        var w = new Window { Title = "Documentos fuente", Width = 1100, Height = 570, Owner = Owner, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Double-click maps the row back to the dossier by UUID. Single requires exactly one
        // dossier document with that UUID.
        grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is PreDocument pd && data is not null) { var item = data.Dossier.Documents.Single(x => x.Document.Uuid == pd.Uuid); CfdiSourcePreviewWindow.Show(w, item); }};
    ControlCfdiFiscal.Services.LocalQaSession.Position(w); w.ShowDialog(); }
    /// <summary>
    /// The ids are fixed into a case-insensitive set when the button is built. On click, documents
    /// are filtered from the current data, and an empty list is shown while result is null.
    /// </summary>
    private void SourceButton(Panel p, string label, IEnumerable<string> ids)
    { var selected = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Button(p, label, () => ShowDocuments((result is null ? null : data?.Documentos.Where(doc => selected.Contains(doc.Uuid))) ?? [])); }
    /// <summary>
    /// Each metric row pairs the formatted amount with a button listing its source documents, with
    /// the origin text below in small type.
    /// </summary>
    private void Metric(Panel p, string label, decimal? amount, string origin, IEnumerable<string> ids)
    { var row = new WrapPanel { Margin = new Thickness(0,3,0,3) };
        // El resultado conserva su direccionalidad original: negativo siempre
        // significa remanente/crédito, nunca se reinterpreta por el rótulo de la tarjeta.
        Text(row, label + ": " + Money(amount));
        SourceButton(row, "Documentos", ids);
        p.Children.Add(row);
        Text(p, origin, 11);
    }
    private void Card(Panel p, string label, decimal? value, int tab, string note = "")
    { if (data is not null && !ContextMatches()) { value = null; note = "Periodo pendiente de lectura; no corresponde al cargado."; }
        var box = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(174, 198, 238)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), MinHeight = 157, Margin = new Thickness(0,0,7,6) };
        var outer = new DockPanel { Margin = new Thickness(9, 7, 9, 7), LastChildFill = true };
        var details = new StackPanel();
        // Tab 4 opens ISR details, tab 2 IVA, and any other tab the payroll details.
        Button(details, "Ver detalles", () => Open601Details(tab == 4 ? "ISR" : tab == 2 ? "IVA" : "NOMINA"));
        DockPanel.SetDock(details, Dock.Bottom);
        outer.Children.Add(details);
        var body = new StackPanel();
        outer.Children.Add(body);
        body.Children.Add(new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.Normal, TextWrapping = TextWrapping.Wrap, MinHeight = 38 });
        StackPanel? payrollEditor = null;
        if (tab == 5)
        {
            // The payroll presence editor is enabled only for a loaded, matching context.
            var panel = (StackPanel)PayrollPresenceUi.Build(payrollPresence, data is not null && ContextMatches(), PayrollHasEvidence601(),
                enabled => ChangePayrollPresence601(enabled, false), () => ChangePayrollPresence601(false, true), OpenPayrollPending601);
            // The first child of the built panel is moved above the amount, and the rest of the
            // editor goes after the note.
            var guard = panel.Children[0];
            panel.Children.RemoveAt(0);
            body.Children.Add(guard);
            payrollEditor = panel;
        }
        // Payroll shows zero when presence is disabled and there is no payroll evidence, whatever
        // value was passed.
        body.Children.Add(new TextBlock { Text = Money(tab == 5 && !payrollPresence.Enabled && !PayrollHasEvidence601() ? 0m : value), FontSize = 23, Margin = new Thickness(0, 2, 0, 3) });
        body.Children.Add(new TextBlock { Text = note, FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 3) });
        if (payrollEditor is not null) body.Children.Add(payrollEditor);
        var alert = ConceptAlert(tab);
        // Alert text is trimmed at two or three lines, so the tooltip carries the full text.
        if (alert.Length > 0) body.Children.Add(new TextBlock { Text = alert, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 48, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = WrappedTip(alert),
            Foreground = Brushes.DarkRed, Margin = new Thickness(0,0,0,4) });
        box.Child = outer;
        p.Children.Add(box);
    }
    private string ConceptAlert(int tab)
    { if (result is null) return "Carga los XML.";
        // A period captured as having no payroll and with no payroll XML raises no payroll alert.
        if (tab == 5 && PeriodCapture?.NoPayroll==true && data?.Nomina.Count==0) return "";
        if (tab == 5) return result.IsrSalarios is not null ? "" : "ISR salarios pendiente; captura el importe o revisa su dato XML.";
        var isr = tab == 4;
        var pending = isr ? result.PendientesIsr : result.PendientesIva;
        var errors = isr ? result.ErroresIsr : result.ErroresIva;
        // An invalid coefficient takes the place of the missing-data list, since the other ISR
        // data cannot be judged until it is corrected.
        var invalid = isr && captureErrors.Any(x => x.StartsWith("Importe inválido: Coeficiente", StringComparison.Ordinal));
        var parts = new List<string>();
        if (invalid) parts.Add("Corregir coeficiente.");
        else if (pending.Count > 0) parts.Add("Falta: " + string.Join(", ", pending) + ".");
        if (errors.Count > 0) parts.Add(string.Join(" ", errors));
        // La revisión guiada de ingresos es la fuente numérica anterior reutilizable del
        // ISR; no se añade un campo duplicado de capital en la vista compacta.
        if (isr)
        { var guided = data is not null && yearCapture is not null ? Precarga601GuidedIncome.Build(data, yearCapture) : null;
            // Periods with zero income CFDI are reported only when the guided review has no prior
            // effective figure to stand in for them.
            var missing = result.CoberturaIngresos.Where(x => x.CfdiIngresos == 0).Select(x => x.Periodo).ToArray();
            if (missing.Length > 0 && guided?.PriorEffective is null) parts.Add("Sin CFDI: " + string.Join(", ", missing) + "; falta antecedente numérico.");
            if (guided?.Pending is not null) parts.Add(guided.Pending); }
        return string.Join(" ", parts);
    }
    /// <summary>
    /// Tab 5 has a fixed note. For the other tabs the note depends on whether the XML-only mode is
    /// set for ISR (tab 4) or for IVA.
    /// </summary>
    private string ConceptNote(int tab) => tab == 5 ? "ISR de salarios, XML o captura" :
        tab == 4 ? inputs?.UsarIsrXmlSinAjustes == true ? "Estimación XML con supuestos" : "Captura manual aplicada" :
        inputs?.UsarIvaXmlSinAjustes == true ? "Estimación XML sin ajustes" : "Captura manual aplicada";
    /// <summary>
    /// The details join status, source changes, the result state, capture errors and one line per
    /// warning as UUID, file and reason.
    /// </summary>
    private void ShowStatusDetails() => FiscalUi.Details(Owner, "Estado y avisos de precarga", status.Text + SourceChangesDetails601() +
        "\n\n" + (result?.Estado ?? "Carga XML para ver los resultados.") + "\n\n" + string.Join("\n", captureErrors) +
        "\n\nAvisos completos (UUID | archivo | motivo):\n" + (data?.Avisos.Count > 0
            ? string.Join("\n", data.Avisos.Select(a => a.Uuid + " | " + a.Archivo + " | " + a.Motivo))
            : "Sin avisos registrados."));
    private static ToolTip WrappedTip(string text) => new() { MaxWidth = 320, Padding = new Thickness(8),
        Placement = PlacementMode.Bottom, Content = new TextBlock { Text = text,
            MaxWidth = 292, TextWrapping = TextWrapping.Wrap, FontSize = 13 } };
    /// <summary>
    /// Each column needs 225 pixels, clamped to between 1 and 3. For example, 700 wide gives 3
    /// columns and 400 gives 1. Columns are set only on change to avoid needless relayout.
    /// </summary>
    private static void FitCards(UniformGrid cards, double width)
    { var columns = Math.Clamp((int)(width / 225), 1, 3); if (cards.Columns != columns) cards.Columns = columns; }
    /// <summary>
    /// The true branch describes ISR PM with tab 4 texts, and the false branch describes IVA with
    /// tab 2 texts.
    /// </summary>
    private string DiagnosticText(bool ownIsr) => result is null ? "Carga XML y captura el coeficiente." :
        $"{(ownIsr?"ISR PM":"IVA")} · {ConceptNote(ownIsr?4:2)} · {((ownIsr?result.IsrPm:result.Iva)is null?"Pendiente":"Disponible")}. {ConceptAlert(ownIsr?4:2)}";
    private string PayrollDiagnostic() { if (data is null) return "Carga XML"; return result?.IsrSalarios is not null ? "ISR salarios calculado con XML o captura" : "ISR salarios pendiente; captura el importe o revisa el XML"; }
    /// <summary>
    /// For wages, a missing ISR salarios result shows pending first. Otherwise, no payroll, zero
    /// payroll XML, or XML or capture is shown, in that order.
    /// </summary>
    private string CompactStatus() => data is null ? "Elige carpeta XML y captura el coeficiente." :
        "ISR: " + (result?.IsrPm is null ? "pendiente" : "estimado") + " · sueldos: " + (result?.IsrSalarios is null ? "pendiente" :
            PeriodCapture?.NoPayroll==true ? "No aplica" : data.Nomina.Count == 0 ? "0 XML" : "XML o captura") +
        " · IVA: " + (result?.Iva is null ? "pendiente" : "estimado") + " · avisos: " + data.Avisos.Count + ". Ver detalles.";
    private string DiagnosticDetails(bool ownIsr)
    { if (result is null) return "Carga los XML para revisar datos y capturas.";
        var pending = ownIsr ? result.PendientesIsr : result.PendientesIva;
        var errors = ownIsr ? result.ErroresIsr : result.ErroresIva;
        var amount = ownIsr ? result.IsrPm : result.Iva;
        var text = $"{(ownIsr?"ISR":"IVA")}: {pending.Count} datos faltantes · {errors.Count} validaciones por corregir · cálculo {(amount is null ? "pendiente" : "disponible")}.";
        // In IVA XML mode the whole summary line is replaced, while the lists that follow are
        // still appended.
        if (!ownIsr && inputs?.UsarIvaXmlSinAjustes == true)
            text = $"IVA: modo XML · estimación {(amount is null ? "pendiente" : "disponible")} · {pending.Count} datos faltantes · {errors.Count} validaciones. Ajustes adicionales 0 por configuración.";
        if (pending.Count > 0) text += "\nFaltan: " + string.Join(", ", pending) + ".";
        if (errors.Count > 0) text += "\nCorregir: " + string.Join(" ", errors);
        // In ISR XML mode the assumptions header is placed before the text already built, not
        // after it.
        if (ownIsr && inputs?.UsarIsrXmlSinAjustes == true)
            text = "ISR: modo XML con supuestos; " + (amount is null ? "estimación pendiente" : "estimación disponible") + ". " + result.SupuestosIsr + "\n" + text;
        if (ownIsr && captureErrors.Count > 0) text += "\nCapturas: " + string.Join(" ", captureErrors);
        if (ownIsr && result.AvisosCoeficiente.Count > 0) text += "\nProcedencia (informativa, no bloquea): " + string.Join(" ", result.AvisosCoeficiente);
        if (pending.Count > 0 || errors.Count > 0) text += "\nCompleta el importe en Ver detalles; No aplica registra un cero expreso.";
        // The coefficient is printed in invariant culture, and a literal "0000" in the field gets
        // an explicit note that it counts as zero.
        if (ownIsr && inputs?.Coeficiente is decimal coefficient) text += "\nCoeficiente leído (proporción): " + coefficient.ToString(CultureInfo.InvariantCulture) + "." +
            (fields["Coef"].Text.Trim() == "0000" ? " 0000 se interpreta como cero." : "");
        return text;
    }
}
