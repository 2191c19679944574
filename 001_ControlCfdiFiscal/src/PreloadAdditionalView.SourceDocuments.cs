/*
 * Opens a modal window listing source CFDI rows with filters, multi-row selection, copy and Excel
 * export, and an XML preview on double-click. It also keeps the payroll presence choice of the
 * current period in step with the payroll evidence, exports the additional preload PDF and builds
 * the payroll comparison text. ShowSourceDocuments builds the controls and hands them to a
 * ConceptRowsContext, which filters and exports rows on demand, while local functions connect the
 * control events to it. SyncPayrollPresence and ChangePayrollPresence both write through
 * payrollPresenceStore and then mirror the result into the capture period's PayrollPresence and
 * its "PayrollApplies" choice.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;
public sealed partial class PreloadAdditionalView : UserControl
{
    internal Action<PreloadProfile>? SelectSibling { get; set; }
    private void ShowSourceDocuments(System.Collections.Generic.IEnumerable<string> selected, string key, string? title, string field)
    {
        // Without loaded data and a context no window is built at all.
        if (data == null || context == null) return;
        var all = ProfileSourceRows(selected, key, field);
        // A null, empty or blank title falls back to "Documentos fuente", and the same caption is
        // used in the window title and the heading.
        var caption = string.IsNullOrWhiteSpace(title) ? "Documentos fuente" : title!;
        var window = new Window { Owner = Owner, Title = "Ver CFDI - " + caption, Width = 1160, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var panel = new DockPanel { Margin = new Thickness(9) };
        window.Content = panel;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = caption, FontSize = 16, Margin = new Thickness(0, 0, 0, 5) });
        header.Children.Add(new TextBlock { Text = ProfileCompanyName() + " - " + context.Taxpayer.Rfc + " - " + context.Taxpayer.Period + " - originales y capturas separados; XML local no confirma vigencia", FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var filters = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
        filters.Children.Add(Text("Buscar", 12));
        var search = new TextBox { Width = 245, Height = 27, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(search, "Buscar documentos fuente", "SourceSearch");
        filters.Children.Add(search);
        filters.Children.Add(Text("Desde", 12));
        var from = new DatePicker { Width = 130, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(from, "Fecha inicial de documentos fuente", "SourceFrom");
        filters.Children.Add(from);
        filters.Children.Add(Text("Hasta", 12));
        var to = new DatePicker { Width = 130, Margin = new Thickness(4, 0, 8, 0) };
        PreloadViewport.Name(to, "Fecha final de documentos fuente", "SourceTo");
        filters.Children.Add(to);
        var sense = new ComboBox { Width = 118, Margin = new Thickness(0, 0, 7, 0), ItemsSource = new[] { "Todos", "Emitido", "Recibido", "Manual" }, SelectedIndex = 0 };
        PreloadViewport.Name(sense, "Sentido de documentos fuente", "SourceDirection");
        filters.Children.Add(sense);
        var type = new ComboBox { Width = 105, ItemsSource = new[] { "Todos", "I", "E", "N", "P", "Retenciones" }, SelectedIndex = 0 };
        PreloadViewport.Name(type, "Tipo de documento fuente", "SourceType");
        filters.Children.Add(type);
        header.Children.Add(filters);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
        header.Children.Add(actions);
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.All };
        PreloadViewport.Name(grid, "Tabla de documentos fuente", "SourceTable");
        // Each tuple gives the binding path, the header and the width. Only the three amount
        // columns get the N2 format, and null values show as empty text.
        foreach (var item in new[]
        {
            ("Nombre", "Nombre contraparte", 205d),
            ("RFC", "RFC", 122d),
            ("Fecha", "Fecha", 92d),
            ("Sentido", "Sentido", 82d),
            ("Tipo", "Tipo", 75d),
            ("Concepto", "Concepto", 170d),
            ("Moneda", "Moneda", 67d),
            ("Original", "Original", 99d),
            ("DiferenciaManual", "Diferencia manual", 105d),
            ("Efectivo", "Efectivo", 99d),
            ("Metodo", "Metodo", 74d),
            ("Forma", "Forma", 65d),
            ("Fuente", "Fuente", 170d),
            ("Archivo", "Archivo", 135d),
            ("UUID", "UUID", 265d)
        })
            grid.Columns.Add(new DataGridTextColumn { Header = item.Item2, Width = item.Item3, Binding = new Binding(item.Item1) { TargetNullValue = "", StringFormat = item.Item1 is "Original" or "DiferenciaManual" or "Efectivo" ? "N2" : null } });
        var footer = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        // The grid is added last so that the DockPanel gives it the space left between the header
        // and the footer.
        panel.Children.Add(grid);
        // The context holds the controls themselves rather than their values, so each Filtered
        // call reads the filters as they stand at that moment.
        var rows = new ConceptRowsContext { all = all, search = search, sense = sense, type = type, from = from, to = to, footer = footer, grid = grid, view = this, window = window, caption = caption };
        search.TextChanged += (_, _) => RefreshSourceRows();
        from.SelectedDateChanged += (_, _) => RefreshSourceRows();
        to.SelectedDateChanged += (_, _) => RefreshSourceRows();
        sense.SelectionChanged += (_, _) => RefreshSourceRows();
        type.SelectionChanged += (_, _) => RefreshSourceRows();
        grid.SelectionChanged += (_, _) => RefreshSourceRows();
        // No explicit refresh is needed here, because each control reset raises its own change
        // event, and each of those events refreshes the rows.
        Button(actions, "Limpiar filtros", () => { search.Clear(); from.SelectedDate = null; to.SelectedDate = null; sense.SelectedIndex = 0; type.SelectedIndex = 0; });
        // SelectAll only reaches the rows in ItemsSource, which is the filtered array, so hidden
        // rows are never selected.
        Button(actions, "Seleccionar filtradas", () => { grid.SelectAll(); RefreshSourceRows(); });
        Button(actions, "Quitar seleccion", () => { grid.UnselectAll(); RefreshSourceRows(); });
        Button(actions, "Copiar seleccionadas", () => GridText(false));
        Button(actions, "Copiar filtradas", () => GridText(true));
        Button(actions, "Excel seleccionadas", () => GridExcel(false));
        Button(actions, "Excel filtradas", () => GridExcel(true));
        // Only the grid's SelectedItem is opened, even when several rows are selected.
        grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is ConceptExcel601.Row row) OpenXml(row.UUID); };
        // The rows are replaced only when the filters give another set, so a selection change
        // keeps the selection and only refreshes the footer.
        void RefreshSourceRows()
        {
            var filtered = rows.Filtered();
            // On the first call ItemsSource is still null, so the rows are always assigned. For
            // example, when a search narrows 10 shown rows to 4, the grid is given the 4 rows, and
            // any of them that were selected are selected again.
            if (grid.ItemsSource is not ConceptExcel601.Row[] shown || !shown.SequenceEqual(filtered))
            {
                // The selection is read before ItemsSource is replaced, because the new source
                // starts with no selection.
                var selected = grid.SelectedItems.Cast<ConceptExcel601.Row>().ToHashSet();
                grid.ItemsSource = filtered;
                foreach (var row in filtered) if (selected.Contains(row)) grid.SelectedItems.Add(row);
            }
            rows.UpdateFooter();
        }
        // The flag is inverted before it is passed on, so Copy and Export get true for the
        // "seleccionadas" buttons and false for the "filtradas" buttons.
        void GridText(bool filtered) => rows.Copy(!filtered);
        void GridExcel(bool filtered) => rows.Export(!filtered);
        void OpenXml(string uuid)
        {
            // Manual rows carry no UUID and open nothing.
            var document = uuid.Length == 0 ? null : data.Dossier.Documents.FirstOrDefault(x => x.Document.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase));
            if (document is not null) CfdiSourcePreviewWindow.Show(window, document);
        }
        // The first refresh fills the grid and footer before the window blocks in ShowDialog.
        RefreshSourceRows();
        LocalQaSession.Position(window);
        window.ShowDialog();
    }
    /// <summary>
    /// Payroll counts as present when there is a payroll row without a date or in the taxpayer's
    /// month, or when the captured "PayrollDeduction" parses as a positive invariant number. For
    /// example, "1,250.00" parses as 1250 and counts, while "0" or text that does not parse does
    /// not.
    /// </summary>
    private bool PayrollHasEvidence() => paper?.Payroll.Any(x => !x.Date.HasValue || x.Date.Value.Month == context?.Taxpayer.Month) == true || (capture != null && context != null && capture.Period(context.Taxpayer.Month).Fields.TryGetValue("PayrollDeduction", out var amount) && decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0);
    /// <summary>
    /// The same month filter is used as in PayrollHasEvidence. The UUIDs are sorted ordinally and
    /// joined with "|", so the input order does not change the key. With no paper the key is empty.
    /// </summary>
    private string PayrollEvidenceKey() => paper == null ? "" : string.Join("|", paper.Payroll.Where(x => !x.Date.HasValue || x.Date.Value.Month == context?.Taxpayer.Month).Select(x => x.Uuid).OrderBy(x => x, StringComparer.Ordinal));
    private void SyncPayrollPresence()
    {
        if (context == null || capture == null) return;
        var period = capture.Period(context.Taxpayer.Month);
        try
        {
            var saved = payrollPresenceStore.Load(context.Taxpayer).Period(context.Taxpayer.Month);
            var previous = period.PayrollPresence;
            // When the period has no presence state yet and the store shows no recorded change, an
            // earlier "No" choice is turned into a confirmed-absent state before reconciling.
            if (previous == null && saved.ChangedUtc == DateTimeOffset.MinValue && period.Choices.GetValueOrDefault("PayrollApplies") == "No") previous = new PayrollPresencePeriod { Enabled = false, ConfirmedAbsent = true, ChangedUtc = DateTimeOffset.UtcNow };
            payrollPresence = payrollPresenceStore.Reconcile(context.Taxpayer, previous, PayrollHasEvidence(), PayrollEvidenceKey());
            period.PayrollPresence = payrollPresence.Copy();
            // The choice text comes from the reconciled state: confirmed absent gives "No",
            // enabled gives "Sí", and anything else gives an empty string.
            period.Choices["PayrollApplies"] = payrollPresence.ConfirmedAbsent ? "No" : payrollPresence.Enabled ? "Sí" : "";
            // Comparing the JSON of the old and new state catches a change in any field. The
            // expanded state is only marked dirty when something really changed.
            if (System.Text.Json.JsonSerializer.Serialize(previous) != System.Text.Json.JsonSerializer.Serialize(period.PayrollPresence)) dirty = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            // On a read failure the presence state is reset to a default object, and the capture
            // period keeps whatever it already held.
            payrollPresence = new PayrollPresencePeriod();
            status.Text = "No se pudo leer la selección de nómina: " + ex.Message;
        }
    }
    private void ChangePayrollPresence(bool enabled, bool confirmed)
    {
        // User changes are ignored unless Matches() confirms the loaded RFC and period.
        if (context == null || capture == null || !Matches()) return;
        try
        {
            // The store change runs first, so a failure leaves the capture untouched. Only after
            // it succeeds is the period updated, marked dirty, synced and recalculated.
            payrollPresence = payrollPresenceStore.Change(context.Taxpayer, enabled, confirmed, PayrollHasEvidence(), PayrollEvidenceKey());
            var period = capture.Period(context.Taxpayer.Month);
            period.PayrollPresence = payrollPresence.Copy();
            period.Choices["PayrollApplies"] = confirmed ? "No" : enabled ? "Sí" : "";
            dirty = true;
            Sync();
            Calculate(false);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            status.Text = ex.Message;
            // Refresh redraws the view so that the controls show the state from before the change
            // that failed.
            Refresh();
        }
    }
    private void OpenPayrollPending()
    {
        if (paper == null) return;
        var rows = paper.Payroll.Where(x => !x.Date.HasValue || x.Date.Value.Month == context?.Taxpayer.Month).ToArray();
        // When the month has no payroll rows, the profile's own "NOMINA" detail view opens
        // instead, with rental profiles using the rental details.
        if (rows.Length > 0) Table("Nómina emitida del periodo", rows, rows.Select(x => x.Uuid));
        else if (profile == PreloadProfile.Rental606) OpenRentalDetails("NOMINA");
        else OpenProfileDetails("NOMINA");
    }
    private void ExportPdf()
    {
        // The licensing check runs before any state check, so an unlicensed user never reaches the
        // export.
        if (!LicensingAccess.EnsurePdfOrPrint(Owner)) return;
        if (!Matches() || paper == null || capture == null || result == null || context == null || IsBusy) { status.Text = "Carga y verifica el RFC y periodo antes de exportar PDF."; return; }
        try
        {
            // Recalculating first means the PDF is projected from results that reflect the current
            // captures.
            Calculate(false);
            var pdf = ApprovedPreloadPdfProjection.BuildAdditional(paper, capture, result);
            // The suggested name combines the context key, the RFC of the projection and the
            // period, for example "Precarga-<key>-<rfc>-<period>.pdf".
            var dialog = new SaveFileDialog { Title = "Guardar como · PDF fiscal de precarga", Filter = "Reporte PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = false, FileName = $"Precarga-{context.Key}-{pdf.Rfc}-{context.Taxpayer.Period}.pdf" };
            if (dialog.ShowDialog(Owner) != true) return;
            // A non-PDF destination raises ArgumentException, which the catch below turns into a
            // status message.
            if (!Path.GetExtension(dialog.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("El destino debe ser PDF.");
            ApprovedPreloadPdfFile.SaveNew(dialog.FileName, pdf);
            // The note says there are unsaved changes when the view is dirty or the capture has no
            // loaded file hash.
            status.Text = "PDF generado: " + Path.GetFullPath(dialog.FileName) + ". " + (dirty || string.IsNullOrEmpty(capture.LoadedFileSha256) ? "Capturas con cambios sin guardar." : "Expediente guardado.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { status.Text = "No se exportó PDF. " + ex.Message; }
    }
    private string PayrollComparison(string key)
    {
        var salary = key == "PayrollSalaryIsr";
        // Only the salary and assimilated ISR keys get comparison text, and every other key gets
        // an empty string.
        if (!salary && key != "PayrollAssimilatedIsr") return "";
        // LastOrDefault takes the last metric with the matching code. A missing result or metric
        // leaves null, which for the manual value shows as "Sin dato comparable".
        var xml = result?.Metrics.LastOrDefault(m => m.Code == (salary ? "PayrollSalaryXmlKnown" : "PayrollAssimilatedXmlKnown"))?.Value;
        var manual = result?.Metrics.LastOrDefault(m => m.Code == (salary ? "PayrollSalaryManualDifference" : "PayrollAssimilatedManualDifference"))?.Value;
        return "XML original: " + Money(xml) + ". Ajuste manual frente al XML: " + (manual == null ? "Sin dato comparable" : Money(manual)) + ". La captura reemplaza el importe del grupo y no modifica el CFDI.";
    }
}
