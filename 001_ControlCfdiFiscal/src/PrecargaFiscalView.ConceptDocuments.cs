/*
 * Shows, in a modal window, the source CFDI rows behind one concept amount, with filters, running
 * totals, copy as tab-separated text and Excel export. It also adds VAT base rows per direction
 * and tax rate, either from grouped VAT data or from concept-level invoice tax lines. Both paths
 * build keys with BasisKey601, which EditKey601 turns into "IVA.Basis-..." edit keys. Manual601
 * and the captured concept edits decide whether a manual difference is reported. The shared state
 * read here is data, PeriodCapture, openedConcept and fields.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    private void ShowConceptDocuments601(string key, string title, IReadOnlyCollection<string> ids, decimal? original, decimal? effective)
    {
        // Rows are built once. Every filter pass narrows this fixed array, and its length is the
        // "de N" total shown in the footer.
        var all = ConceptRows601(key, ids, original, effective).ToArray();
        // This is true only when the key maps to an edit key, that tax's capture is not in XML
        // mode, and an edit exists for it. A null PeriodCapture makes the comparison false.
        var manual = EditKey601(key) is { } editKey && Manual601(editKey) && PeriodCapture?.ConceptEdits.ContainsKey(editKey) == true;
        var window = new Window { Title = "Ver CFDI · " + title, Width = 1160, Height = 680, Owner = Owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var root = new DockPanel { Margin = new Thickness(9) };
        window.Content = root;
        var heading = new StackPanel();
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        heading.Children.Add(new TextBlock { Text = title, FontSize = 16, Margin = new Thickness(0, 0, 0, 5) });
        // The heading shows a difference only for manual, non-null effective amounts. For example,
        // original 1000 and effective 1200 give 200, and a null original shows the whole effective
        // amount.
        heading.Children.Add(new TextBlock { Text = OwnName601() + " · " + data?.Dossier.Profile.Rfc + " · " + data?.Dossier.Profile.Period + " · Original: " + Money(original) + " · Efectivo: " + Money(effective) + " · Diferencia manual: " + (manual && effective.HasValue ? (original.HasValue ? Money(effective - original) : Money(effective)) : "Sin ajuste"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var filtersPanel = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
        Text(filtersPanel, "Buscar", 12);
        var searchBox = new TextBox { Width = 245, Height = 27, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(searchBox, "Buscar documentos fuente", "SourceSearch");
        filtersPanel.Children.Add(searchBox);
        Text(filtersPanel, "Desde", 12);
        var fromPicker = new DatePicker { Width = 130, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(fromPicker, "Fecha inicial de documentos fuente", "SourceFrom");
        filtersPanel.Children.Add(fromPicker);
        Text(filtersPanel, "Hasta", 12);
        var toPicker = new DatePicker { Width = 130, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(toPicker, "Fecha final de documentos fuente", "SourceTo");
        filtersPanel.Children.Add(toPicker);
        var senseBox = new ComboBox { Width = 118, Margin = new Thickness(0, 0, 7, 0), ItemsSource = new[] { "Todos", "Emitido", "Recibido", "Manual" }, SelectedIndex = 0 };
        PreloadViewport.Name(senseBox, "Sentido de documentos fuente", "SourceDirection");
        filtersPanel.Children.Add(senseBox);
        var typeBox = new ComboBox { Width = 90, ItemsSource = new[] { "Todos", "I", "E", "N", "P" }, SelectedIndex = 0 };
        PreloadViewport.Name(typeBox, "Tipo de documento fuente", "SourceType");
        filtersPanel.Children.Add(typeBox);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
        heading.Children.Add(filtersPanel);
        heading.Children.Add(actions);
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.All };
        PreloadViewport.Name(grid, "Tabla de documentos fuente", "SourceTable");
        // Each binding path must equal a ConceptRow601 property name. Only the three money columns
        // get the "N2" format.
        foreach (var (bind, header, width) in new[] {
            ("Nombre", "Nombre contraparte", 205), ("RFC", "RFC", 122), ("Fecha", "Fecha", 92), ("Sentido", "Sentido", 82),
            ("Tipo", "Tipo", 53), ("Concepto", "Concepto", 170), ("Moneda", "Moneda", 67), ("Original", "Original", 99),
            ("DiferenciaManual", "Diferencia manual", 105), ("Efectivo", "Efectivo", 99), ("Metodo", "Método", 74),
            ("Forma", "Forma", 65), ("Fuente", "Fuente", 170), ("Archivo", "Archivo", 135), ("UUID", "UUID", 265),
        })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(bind) { TargetNullValue = "", StringFormat = bind is "Original" or "DiferenciaManual" or "Efectivo" ? "N2" : null }, Width = width });
        // The footer is docked before the grid is added, so the grid, as the last DockPanel child,
        // fills the remaining space.
        var footer = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(grid);
        void Apply()
        {
            var query = searchBox.Text.Trim();
            // The selection is captured before ItemsSource is replaced. The rows that still pass
            // the filter are then selected again.
            var selected = grid.SelectedItems.Cast<ConceptRow601>().ToHashSet();
            // Search text matches any column's string form, case-insensitively under the current
            // culture. A row whose Fecha fails ParseDate is dropped even when no date is picked.
            // Both date bounds are inclusive.
            var rows = all.Where(r =>
                (query.Length == 0 || new object?[] { r.Nombre, r.RFC, r.Fecha, r.Sentido, r.Tipo, r.Concepto, r.Moneda, r.Original, r.DiferenciaManual, r.Efectivo, r.Metodo, r.Forma, r.Fuente, r.Archivo, r.UUID }.Any(x => x?.ToString()?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true)) &&
                (senseBox.SelectedItem?.ToString() is not { Length: > 0 } sense || sense == "Todos" || r.Sentido == sense) &&
                (typeBox.SelectedItem?.ToString() is not { Length: > 0 } type || type == "Todos" || r.Tipo == type) &&
                ParseDate(r.Fecha) is DateTime date && (!fromPicker.SelectedDate.HasValue || date >= fromPicker.SelectedDate.Value) && (!toPicker.SelectedDate.HasValue || date <= toPicker.SelectedDate.Value)).ToArray();
            grid.ItemsSource = rows;
            foreach (var row in rows) if (selected.Contains(row)) grid.SelectedItems.Add(row);
            // The row sums skip null amounts. The footer's total difference is computed whether or
            // not the concept is manual, unlike the heading.
            footer.Text = "Mostrando: " + rows.Length + " de " + all.Length + " documentos · Suma original: " + Money(rows.Where(r => r.Original != null).Sum(r => r.Original)) + " · Suma diferencia manual: " + Money(rows.Where(r => r.DiferenciaManual != null).Sum(r => r.DiferenciaManual)) + " · Suma efectiva: " + Money(rows.Where(r => r.Efectivo != null).Sum(r => r.Efectivo)) + " · Original total: " + Money(original) + " · Efectivo total: " + Money(effective) + " · Diferencia manual total: " + (original.HasValue ? Money(effective - original) : Money(effective));
        }
        searchBox.TextChanged += (_, _) => Apply();
        fromPicker.SelectedDateChanged += (_, _) => Apply();
        toPicker.SelectedDateChanged += (_, _) => Apply();
        senseBox.SelectionChanged += (_, _) => Apply();
        typeBox.SelectionChanged += (_, _) => Apply();
        // Clicking rows replaces the filter summary with the selection count and its original sum.
        // Apply writes the footer after reselecting, so its summary wins after each filter change.
        grid.SelectionChanged += (_, _) => footer.Text = "Seleccionadas: " + grid.SelectedItems.Count + " · Suma original: " + Money(grid.SelectedItems.Cast<ConceptRow601>().Where(r => r.Original != null).Sum(r => r.Original));
        // Resetting the controls already fires their change events. The final Apply guarantees one
        // last pass with every control reset.
        Button(actions, "Limpiar filtros", () => { searchBox.Text = ""; fromPicker.SelectedDate = null; toPicker.SelectedDate = null; senseBox.SelectedIndex = 0; typeBox.SelectedIndex = 0; Apply(); }, false);
        Button(actions, "Seleccionar filtradas", () => grid.SelectAll(), false);
        Button(actions, "Quitar selección", () => grid.SelectedItems.Clear(), false);
        Button(actions, "Copiar seleccionadas", () => { var rows = grid.SelectedItems.Cast<ConceptRow601>().ToArray(); if (rows.Length == 0) Information("No hay filas seleccionadas."); else { CopyText(ConceptRowsTsv601(rows)); Information("Copié " + rows.Length + " filas seleccionadas."); } }, false);
        // The filtered rows are the array that Apply last assigned to ItemsSource.
        Button(actions, "Copiar filtradas", () => { var rows = ((IEnumerable<object>)grid.ItemsSource).Cast<ConceptRow601>().ToArray(); if (rows.Length == 0) Information("No hay filas para copiar."); else { CopyText(ConceptRowsTsv601(rows)); Information("Copié " + rows.Length + " filas."); } }, false);
        Button(actions, "Excel seleccionadas", () => { var rows = grid.SelectedItems.Cast<ConceptRow601>().ToArray(); if (rows.Length == 0) Information("No hay filas seleccionadas."); else ExportWorkbook601(window, title, rows); }, false);
        Button(actions, "Excel filtradas", () => { var rows = ((IEnumerable<object>)grid.ItemsSource).Cast<ConceptRow601>().ToArray(); if (rows.Length == 0) Information("No hay filas para exportar."); else ExportWorkbook601(window, title, rows); }, false);
        // A double-click copies the UUID only when the current cell sits in the column whose
        // header is exactly "UUID".
        grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is ConceptRow601 row && row.UUID.Length > 0 && grid.CurrentCell.Column?.Header?.ToString() == "UUID") CopyText(row.UUID); };
        // This first pass fills the grid and footer before the dialog opens.
        Apply();
        LocalQaSession.Position(window);
        window.ShowDialog();
    }

    /// <summary>
    /// The output is a header line followed by one CRLF-separated line per row. Decimals use
    /// invariant culture, so 1234.5 is written as "1234.5" in any locale, and nulls become empty
    /// fields.
    /// </summary>
    private static string ConceptRowsTsv601(IEnumerable<ConceptRow601> rows) => "Nombre contraparte\tRFC\tFecha\tSentido\tTipo\tConcepto\tMoneda\tOriginal\tDiferencia manual\tEfectivo\tMétodo\tForma\tFuente\tArchivo\tUUID" + "\r\n" + string.Join("\r\n", rows.Select(r => string.Join("\t", new object[] { r.Nombre, r.RFC, r.Fecha, r.Sentido, r.Tipo, r.Concepto, r.Moneda, r.Original!, r.DiferenciaManual!, r.Efectivo!, r.Metodo, r.Forma, r.Fuente, r.Archivo, r.UUID }.Select(x => x == null ? "" : x is decimal d ? d.ToString(CultureInfo.InvariantCulture) : x.ToString()))));
    /// <summary>
    /// The effective amount comes from Pre601ConceptAmounts.Effective, which receives the period's
    /// concept edits, or null when there is no capture.
    /// </summary>
    private decimal? Effective601(string key, decimal? original, bool manual) => Pre601ConceptAmounts.Effective(PeriodCapture?.ConceptEdits, key, original, manual);

    private void HideLegacyRows601()
    {
        // Each listed key that has an input box collapses that box's parent container. Keys absent
        // from fields are skipped.
        string[] legacy = new[] { "Ptu", "Advances", "Losses", "Previous", "Art54", "OtherIsr", "VatAdjustment", "VatCharges", "VatCredits" };
        foreach (var key in legacy)
            if (fields.TryGetValue(key, out var box) && box.Parent is FrameworkElement parent) parent.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// For example, Emitido, Tasa and 0.16 give "Basis-Emitido-Tasa0.16", and rate 0 gives
    /// "Basis-Emitido-Tasa0". Any factor other than Tasa or Exento falls to NoObjeto.
    /// </summary>
    private static string BasisKey601(string side, string factor, decimal? rate) => "Basis-" + side + "-" + (factor == "Tasa" ? "Tasa" + rate?.ToString(CultureInfo.InvariantCulture) : factor == "Exento" ? "Exento" : "NoObjeto");
    /// <summary>
    /// Five rows are added per direction, one for each rate category, in the order 16%, 8%, 0%,
    /// exempt and not subject.
    /// </summary>
    private void AddVatBasisRows601(Panel rows)
    {
        foreach (var side in new[] { "Emitido", "Recibido" })
        {
            var subject = side == "Emitido" ? "ingresos" : "gastos";
            var rates = new[] { ("Tasa", (decimal?)(decimal)0.16, "16%"), ("Tasa", (decimal?)(decimal)0.08, "8%"), ("Tasa", (decimal?)0, "0%"), ("Exento", (decimal?)null, "exenta"), ("NoObjeto", (decimal?)null, "no objeto") };
            foreach (var (factor, rate, label) in rates)
            {
                // Only transfer groups are used. NoObjeto accepts both spellings, and Tasa groups
                // must match the rate exactly.
                var matches = (data?.IvaPorTasa ?? Enumerable.Empty<PreVatGroup>()).Where(x => x.Sentido == side && x.Tipo == "Traslado" && (factor == "NoObjeto" ? x.Factor is "NoObjeto" or "No objeto" : x.Factor == factor) && (factor != "Tasa" || x.Tasa == rate)).ToArray();
                // With no matching group the value stays null, so the row shows empty rather than
                // zero.
                var value = matches.Length == 0 ? null : Precarga601Data.Suma(matches.Select(x => x.BaseMxn));
                // Each group's UUIDs are space-separated, and empty entries are removed.
                var ids = matches.SelectMany(x => x.Uuids.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                PresentationRow(rows, BasisKey601(side, factor, rate), "Base de " + subject + " " + label, value, ids,
                    factor == "NoObjeto" ? "Sin clasificación XML disponible: captura opcional, sin inferir cobro o pago" : "Base documental por tasa; no acredita cobro, pago ni procedencia fiscal", null, null);
            }
        }
    }
    private IEnumerable<PreTax> InvoiceTax601(string side)
    {
        if (data == null) return Array.Empty<PreTax>();
        var invoices = data.Documentos.Where(x => x.Sentido == side && x.Tipo == "I").Select(x => x.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The result is a lazy query, so the invoice set is rebuilt on every enumeration.
        return data.Impuestos.Where(x => x.Sentido == side && x.Impuesto == "002" && x.Fuente.StartsWith("CFDI concepto", StringComparison.Ordinal) && invoices.Contains(x.Uuid));
    }
    private void InvoiceBasisRows601(Panel rows, string side, bool primary)
    {
        foreach (var (factor, rate, label) in new[] { ("Tasa", (decimal?)(decimal)0.16, "16 %"), ("Tasa", (decimal?)(decimal)0.08, "8 %"), ("Tasa", (decimal?)0, "0 %"), ("Exento", (decimal?)null, "exenta"), ("NoObjeto", (decimal?)null, "no objeto") })
        {
            // Here the NoObjeto factor must match the exact text "NoObjeto".
            var matches = InvoiceTax601(side).Where(x => x.Factor == factor && (factor != "Tasa" || x.Tasa == rate)).ToArray();
            var value = matches.Length == 0 ? null : Precarga601Data.Suma(matches.Select(x => x.BaseMxn));
            // The keys are the same as those from AddVatBasisRows601, so an edit saved under one
            // key applies to whichever row set is shown.
            PresentationRow(rows, BasisKey601(side, factor, rate), (side == "Emitido" ? "Base facturada de ingresos " : "Base facturada de gastos ") + label, value, matches.Select(x => x.Uuid), "Base del CFDI de factura; no equivale a cobro o pago. Tasa separada.", null, null);
        }
    }

    /// <summary>
    /// The concept currently opened decides which row keys are editable. "Income" is renamed to
    /// "ISR.MonthIncome", and a null result makes the row non-manual.
    /// </summary>
    private string? EditKey601(string key) => openedConcept switch
    {
        "ISR" when key == "Income" => "ISR.MonthIncome",
        "ISR" when key is "PtuCapture" or "Advances" or "Losses" or "Previous" or "Art54" or "OtherIsr" => "ISR." + key,
        "IVA" when key is "Output" or "Client" or "Candidate" or "Supplier" or "VatAdjustment" or "VatCharges" or "VatCredits" => "IVA." + key,
        "IVA" when key.StartsWith("Basis-", StringComparison.Ordinal) => "IVA." + key,
        "NOMINA" when key is "Salary" or "Assimilated" or "Taxable" or "Exempt" => "NOMINA." + key,
        _ => null
    };
    /// <summary>
    /// The key prefix selects the ISR or VAT mode flag, and any other key uses the payroll flag. A
    /// null capture yields false.
    /// </summary>
    private bool Manual601(string key) => key.StartsWith("ISR.", StringComparison.Ordinal) ? PeriodCapture?.IsrXmlMode == false : key.StartsWith("IVA.", StringComparison.Ordinal) ? PeriodCapture?.VatXmlMode == false : PeriodCapture?.PayrollXmlMode == false;
}
