/*
 * Lets the user choose which report tables to attach as annexes, and builds a month picker
 * (optionally with a year) that is bound to a text box. EstimatePages turns table sizes into a
 * rough page count, and CheckSize rejects any selection above 200 pages. Select shows one checkbox
 * per offered table and recomputes the estimate whenever a box changes. It runs CheckSize again
 * before accepting a selection. FiscalPeriodInput writes the chosen period back into the given
 * text box each time the user edits the month or year.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class FiscalAnnexSelection
{
    /// <summary>
    /// Each table is counted as 8 columns per page width and 24 rows per page height. Every
    /// non-header cell longer than 280 characters adds 3 extra rows. Pages are width times height,
    /// summed over all tables. Example: 10 columns and 50 rows with 2 long cells give 2 × ((50 + 6
    /// + 23) / 24) = 2 × 3 = 6 pages. Row 0 is read for the column count, so each table needs a
    /// header row.
    /// </summary>
    internal static int EstimatePages(IEnumerable<Pm601ReportTable> tables) => tables.Sum(t =>
    {
        var rows = t.CopyRows();
        int columns = rows[0].Length;
        int widthPages = Math.Max(1, (columns + 7) / 8);
        int wrapped = rows.Skip(1).Sum(r => r.Count(c => c?.ToString()?.Length > 280));
        int rowPages = Math.Max(1, (rows.Length + wrapped * 3 + 23) / 24);
        return widthPages * rowPages;
    });

    internal static void CheckSize(IEnumerable<Pm601ReportTable> tables)
    {
        // The exception message is the text Select shows in its error line when the user tries to
        // accept an oversized selection.
        if (EstimatePages(tables) > 200) throw new InvalidOperationException("Anexos demasiado extensos para esta salida. Selecciona menos secciones o usa Excel para el detalle completo.");
    }

    internal static IReadOnlyList<Pm601ReportTable>? Select(Window owner, IReadOnlyList<Pm601ReportTable> tables)
    {
        // These two tables are never offered as choices, so Select can never return them.
        var offered = tables.Where(t => t.Name is not "Historial local" and not "Importaciones").ToArray();
        Pm601ReportTable[]? result = null;
        var window = new Window { Owner = owner, Title = "Seleccionar anexos del mismo resultado", Width = 720, Height = 580, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        AdaptiveWindowLayout.Configure(window, 720, 580, 480, 360);
        var root = new DockPanel { Margin = new Thickness(14) };
        var actions = new StackPanel { }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var estimate = new TextBlock { TextWrapping = TextWrapping.Wrap }; actions.Children.Add(estimate);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed }; actions.Children.Add(error);
        var buttons = new WrapPanel(); actions.Children.Add(buttons);
        var form = new StackPanel(); form.Children.Add(new TextBlock { Text = "El resumen es la salida breve. Aquí eliges secciones del resultado congelado para anexar. La estimación es aproximada; los registros completos permanecen en Excel. Historial e importaciones se consultan allí.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        // Tables with rows beyond the header start checked. The identity table's box is disabled,
        // so it keeps that initial state.
        var selectable = offered.Select(t => (Table: t, Box: new CheckBox { Content = t.Name + " · " + (t.CopyRows().Length - 1) + " renglones", IsChecked = t.CopyRows().Length > 1, IsEnabled = t.Name != "Identidad del reporte", Margin = new Thickness(0, 5, 0, 5) })).ToArray();
        foreach (var item in selectable) { form.Children.Add(item.Box); item.Box.Checked += (_, _) => Estimate(); item.Box.Unchecked += (_, _) => Estimate(); }
        Pm601ReportTable[] Selected() => selectable.Where(x => x.Box.IsChecked == true).Select(x => x.Table).ToArray();
        void Estimate() => estimate.Text = "Extensión estimada: " + EstimatePages(Selected()) + " páginas. Si supera 200, divide las secciones en varios archivos.";
        // Called once before the dialog opens, so the estimate line reflects the initial checks.
        Estimate();
        // result is set only after the selection passes both the empty check and CheckSize. Any
        // exception keeps the dialog open and shows its message.
        buttons.Children.Add(FiscalUi.Button("Usar estas secciones", () => { try { var selected = Selected(); if (selected.Length == 0) throw new ArgumentException("Selecciona al menos una sección."); CheckSize(selected); result = selected; window.DialogResult = true; } catch (Exception ex) { error.Text = ex.Message; } }));
        buttons.Children.Add(FiscalUi.Button("Cancelar", () => window.DialogResult = false));
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        // Cancel or closing the window yields null; only an accepted selection is returned.
        return window.ShowDialog() == true ? result : null;
    }
}

internal static class FiscalPeriodInput
{
    /// <summary>
    /// The value box holds "yyyy-MM" when includeYear is set, and otherwise the month number 1–12.
    /// Text that doesn't parse leaves the month unselected.
    /// </summary>
    public static FrameworkElement Create(TextBox value, int contextYear, bool includeYear)
    {
        var row = new WrapPanel();
        var month = new ComboBox { MinWidth = 130, FontSize = 13, MinHeight = 25, Tag = "Mes" };
        // MonthNames has 13 entries, the last one empty, hence Take(12). Combo index i maps to
        // month i + 1.
        foreach (var item in System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12)) month.Items.Add(System.Globalization.CultureInfo.GetCultureInfo("es-MX").TextInfo.ToTitleCase(item));
        var year = new TextBox { Width = 60, MinHeight = 25, FontSize = 13, Margin = new Thickness(0, 0, 8, 0), Text = contextYear.ToString() };
        if (includeYear && DateTime.TryParseExact(value.Text, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) { year.Text = parsed.Year.ToString(); month.SelectedIndex = parsed.Month - 1; }
        else if (!includeYear && int.TryParse(value.Text, out var parsedMonth) && parsedMonth is >= 1 and <= 12) month.SelectedIndex = parsedMonth - 1;
        else month.SelectedIndex = -1;
        // An unselected month empties the value, and so does a year that isn't numeric or falls
        // outside 1900–2100. Example: year 2024 with index 2 gives "2024-03"; without a year, the
        // same index gives "3".
        void Sync() => value.Text = month.SelectedIndex < 0 ? "" : includeYear ? (int.TryParse(year.Text, out var y) && y is >= 1900 and <= 2100 ? $"{y:0000}-{month.SelectedIndex + 1:00}" : "") : (month.SelectedIndex + 1).ToString();
        if (includeYear) { row.Children.Add(new TextBlock { Text = "Ejercicio", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) }); row.Children.Add(year); }
        row.Children.Add(month);
        // The handlers are attached after the initial selection and year text are set. Building
        // the control therefore leaves the value box untouched; it changes only on user edits.
        month.SelectionChanged += (_, _) => Sync();
        year.TextChanged += (_, _) => Sync();
        return row;
    }
}
