/*
 * Builds the 601 presentation of the fiscal preload view and routes its UI events. PresentationRow
 * draws one labeled amount row, with an optional detail or action button and either a read-only
 * value or the editable control from EffectiveControl601. Compact601Summary reshapes the summary
 * panel into a highlighted total box followed by an expander holding the concept rows.
 * RefreshRequired601 marks missing inputs from the ISR and IVA pending lists in result,
 * AcceptTransfer loads a transferred folder, and the small handlers forward checkbox and text
 * events. The shared state data, result, fields and summary ties these methods together.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    private void PresentationRow(Panel panel, string key, string label, decimal? amount,
        IEnumerable<string>? ids = null, string origin = "",
        string? actionLabel = null, Action? onAction = null)
    {
        // When data is loaded but ContextMatches fails, the amount is blanked so the row does not
        // show a figure for a different context.
        if (data != null && !ContextMatches()) amount = null;
        var row = new Grid { Margin = new Thickness(0, 1, 0, 0) };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The label column stretches, the button column sizes to its content, and the value column
        // is fixed at 177 wide.
        row.ColumnDefinitions.Add(new() { Width = new(177) });
        var labelText = new TextBlock { Text = label, FontSize = 13,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 5, 7, 5) };
        if (origin.Length > 0) labelText.ToolTip = WrappedTip(origin);
        row.Children.Add(labelText);
        // Empty ids are dropped and duplicates removed ignoring case. selected stays null when ids
        // is null, and with editKey and actionLabel it decides whether a button is added.
        var selected = ids?.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var editKey = EditKey601(key);
        // Editable keys take their original from Original601; all other keys use the amount as
        // passed.
        var original = editKey == null ? amount : Original601(editKey, amount);
        if (selected != null || editKey != null || actionLabel != null)
        {
            var effective = editKey == null ? amount : Effective601(editKey, amount, Manual601(editKey));
            // Detail rows are built only for the default viewer. With a custom action the list is
            // empty, so the counts in the tooltip are zero.
            var detailRows = onAction == null ? ConceptRows601(key, selected ?? [], original, effective)
                : new List<ConceptRow601>();
            // Counts distinct non-empty UUIDs ignoring case; rows with "A", "a" and "" give 1 UUID
            // but 3 filas.
            int uuidCount = detailRows.Select(x => x.UUID).Where(x => x.Length > 0).Distinct(
                StringComparer.OrdinalIgnoreCase).Count();
            var button = new Button { Content = actionLabel ?? $"Ver CFDI ({uuidCount} UUID, {detailRows.Count} filas)", FontSize = 12,
                Padding = new(5, 2, 5, 2), Margin = new(0, 1, 5, 1), MinHeight = 25,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = $"{uuidCount} CFDI cargados, {detailRows.Count} filas; " +
                          $"{detailRows.Count(x => x.Sentido == "Manual")} capturas manuales" };
            System.Windows.Controls.Grid.SetColumn(button, 1);
            button.Click += (_, _) =>
            {
                // A custom action replaces the CFDI document viewer completely.
                if (onAction != null) { onAction(); return; }
                ShowConceptDocuments601(key, label, selected ?? [],
                    original, effective);
            };
            row.Children.Add(button);
        }
        // Non-editable keys get plain text. CoefCompact shows four invariant decimals, e.g.
        // 0.12347 becomes "0.1235" and null becomes "Pendiente"; other keys go through Money.
        FrameworkElement value = editKey == null
            ? new TextBlock
            {
                Text = key == "CoefCompact" ? amount?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "Pendiente"
                    : Money(amount), FontSize = 14, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(3, 5, 0, 5)
            }
            : EffectiveControl601(editKey, original, amount);
        System.Windows.Controls.Grid.SetColumn(value, 2);
        row.Children.Add(value);
        // Each row sits in a border that draws only a bottom line, which separates consecutive
        // rows.
        panel.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(224, 232, 240)), BorderThickness = new(0, 0, 0, 1), Child = row });
    }

    private void Compact601Summary()
    {
        // Finds the first TextBlock whose text starts with "Total", restyles it, and reinserts it
        // at index 1 inside a bordered box with a subtitle.
        var total = summary.Children.OfType<TextBlock>().FirstOrDefault(x => x.Text.StartsWith("Total", StringComparison.Ordinal));
        if (total != null)
        {
            summary.Children.Remove(total);
            total.Text = "Total a pagar: " + Money(result?.Total);
            total.Foreground = new SolidColorBrush(Color.FromRgb(26, 66, 96));
            total.FontWeight = FontWeights.SemiBold; total.FontSize = 18;
            total.Margin = new(0, 0, 0, 1);
            var totalBox = new StackPanel();
            totalBox.Children.Add(total);
            totalBox.ToolTip = "Suma de ISR personas morales, ISR retenciones por salarios e IVA personas morales. Un concepto pendiente mantiene el total pendiente; el saldo a favor IVA y otras obligaciones se muestran por separado.";
            totalBox.Children.Add(new TextBlock { Text = "Estimación documental revisable",
                FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(72, 103, 128)) });
            summary.Children.Insert(1, new Border { Background = new SolidColorBrush(Color.FromRgb(232, 243, 251)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(183, 210, 233)), BorderThickness = new(1),
                CornerRadius = new(4), Margin = new(0, 6, 7, 6), Padding = new(10, 8, 10, 8), Child = totalBox });
        }
        // The rest runs only when the presentation is ready, data is loaded and more than two
        // children exist; everything after the first two children moves into the expander.
        if (!presentationReady || data == null || summary.Children.Count <= 2) return;
        var concepts = new StackPanel();
        // ToArray takes a snapshot because children are removed from summary while it is being
        // iterated.
        foreach (var child in summary.Children.Cast<UIElement>().Skip(2).ToArray())
        {
            summary.Children.Remove(child);
            concepts.Children.Add(child);
        }
        // These lines are added after the move, so they appear between the total box and the
        // expander.
        Text(summary, $"{data.Dossier.Profile.Period} · 601 · {data.Documentos.Count} UUID únicos · {data.Avisos.Count} avisos", 12);
        Text(summary, "Coeficiente ISR obligatorio. IVA e ISR tienen modos independientes; antecedentes y ajustes en cada detalle.", 12);
        summary.Children.Add(new Expander { Header = "Integración documental, gastos, pagos y obligaciones adicionales", Content = concepts, Margin = new(0, 4, 0, 4) });
    }

    /// <summary>
    /// During a local QA session, the message is shown as a notice and counts as confirmed.
    /// Otherwise a Yes/No box defaults to No, and only Yes returns true.
    /// </summary>
    private bool Confirm601(string message, string title)
    {
        if (LocalQaSession.Current != null)
        {
            LocalQaSession.Notice(Owner, message, title);
            return true;
        }
        return MessageBox.Show(Owner, message, title,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private void ObserveSources601(Precarga601Data value)
    {
        // The new snapshot is compared with the previous one and then becomes the baseline for the
        // next load.
        var current = PreloadSourceSnapshot.Capture(value.Dossier, null);
        sourceChanges601 = PreloadSourceChanges.Compare(observedSources601, current);
        observedSources601 = current;
    }
    /// <summary>
    /// Falls back to a fixed sentence when no comparison was made, then appends the review notice
    /// and the transfer description.
    /// </summary>
    private string SourceChangesDetails601() =>
        "\n\n" + (sourceChanges601?.Describe() ?? "Sin comparación de fuentes en esta sesión.") + "\n" +
        sourceReviewNotice601 + PreloadTransfer.Describe(data?.Dossier);
    internal bool AcceptTransfer(PreloadFolderData value)
    {
        var profile = value.Dossier.Profile;
        // Replacing a loaded dossier with a different RFC or year requires CanClose to approve it;
        // the same RFC and year skip that check.
        if (data != null && (data.Dossier.Profile.Rfc != profile.Rfc || data.Dossier.Profile.Year != profile.Year)
            && !CanClose()) return false;
        ApplyData(Precarga601Extraction.Build(value.Dossier), true, null, true, null);
        // RFC and period are prefixed to the status text that ApplyData left, and a warning is
        // appended after it.
        status.Text = profile.Rfc + " · " + profile.Period + " · XML seleccionados cargados. " +
            status.Text + " Un mes de emisión no acredita acumulados ni pagos; revisa los datos pendientes.";
        return true;
    }

    private void PrepareQuick601()
    {
        // Moves the containers of the Ptu and Losses fields into the quick ISR panel. Detach601
        // runs first because a WPF element can have only one parent.
        foreach (var key in new[] { "Ptu", "Losses" })
        {
            var box = (FrameworkElement)fields[key].Parent!;
            Detach601(box);
            manualIsrQuick.Children.Add(box);
        }
        ((Panel)fields["Ptu"].Parent!).Children.OfType<TextBlock>().First().Text = "PTU pagada capturada en el ejercicio";
    }

    private void Complete601(string key, string concept)
    {
        Open601Details(concept);
        if (!fields.TryGetValue(key, out var box)) return;
        // When the field is hidden, the advanced expander is opened so that the focus can land on
        // a visible box.
        if (!box.IsVisible && advancedConcept != null) advancedConcept.IsExpanded = true;
        RequiredInputFeedback.Focus(box);
    }

    private void RefreshRequired601()
    {
        // Clears all marks first, so only the problems found in this pass stay marked.
        requiredFeedback.Clear();
        // Checks the RFC by validating a persona moral profile built with a fixed year and month,
        // so only the RFC text decides the result.
        requiredFeedback.Mark(rfc, new TaxpayerProfile(rfc.Text.Trim(),
                TaxpayerKind.PersonaMoral, 2026, 1).Validate() != null, () =>
                RequiredInputFeedback.Focus(rfc), !string.IsNullOrWhiteSpace(rfc.Text));
        // Only 2025 and 2026 are accepted; "2024" or non-numeric text is marked.
        requiredFeedback.Mark(year, !int.TryParse(year.Text, out var validYear) ||
                validYear is not (2025 or 2026), () => RequiredInputFeedback.Focus(year),
            !string.IsNullOrWhiteSpace(year.Text));
        // ISR and IVA fields are marked only when the loaded data matches the current context and
        // a result exists.
        if (data == null || !ContextMatches() || result == null) return;
        foreach (var (key, label) in new[] { ("Coef", "Coeficiente"), ("Ptu", "PTU"), ("Losses", "Pérdidas"),
            ("Advances", "Anticipos"), ("Previous", "Pagos anteriores"), ("Art54", "ISR art.54"),
            ("OtherIsr", "Otros créditos ISR") })
        {
            // A field is marked when its label is pending, or when an ISR error starts with
            // "label:", e.g. "Pérdidas: …" marks Losses. The labels here must match the text that
            // result produces.
            if (result.PendientesIsr.Contains(label) || result.ErroresIsr.Any(x => x.StartsWith(label + ":")))
            {
                var field = fields[key];
                requiredFeedback.Mark(field, true, () => Complete601(key, "ISR"), !string.IsNullOrWhiteSpace(field.Text));
            }
        }
        foreach (var (key, label) in new[] { ("VatAdjustment", "Ajuste acreditable (No aplica si 0)"),
            ("VatCharges", "Otros cargos IVA"), ("VatCredits", "Otros créditos IVA") })
        {
            if (result.PendientesIva.Contains(label))
            {
                var field = fields[key];
                requiredFeedback.Mark(field, true, () => Complete601(key, "IVA"), !string.IsNullOrWhiteSpace(field.Text));
            }
        }
    }

    private Dossier? CurrentDossier() => data?.Dossier;

    private TaxpayerProfile? CurrentProfile() => data?.Dossier.Profile;

    /// <summary>
    /// Event-style entry point that awaits LoadFolder without returning a task.
    /// </summary>
    private async void LoadFolderRequested() => await LoadFolder();

    private void ShowLoadedDocuments() => ShowDocuments(data?.Documentos ?? []);

    private void CancelLoad() => cancel?.Cancel();

    /// <summary>
    /// Checked and unchecked both send only the area name, so the same call handles either state.
    /// </summary>
    private void IsrReviewChecked(object sender, RoutedEventArgs e) => ReviewChanged("ISR");

    private void IsrReviewUnchecked(object sender, RoutedEventArgs e) => ReviewChanged("ISR");

    private void VatReviewChecked(object sender, RoutedEventArgs e) => ReviewChanged("IVA");

    private void VatReviewUnchecked(object sender, RoutedEventArgs e) => ReviewChanged("IVA");

    private void PayrollReviewChecked(object sender, RoutedEventArgs e) => ReviewChanged("Nómina");

    private void PayrollReviewUnchecked(object sender, RoutedEventArgs e) => ReviewChanged("Nómina");

    private void NoPayrollReviewChecked(object sender, RoutedEventArgs e) => ReviewChanged("Sin nómina");

    private void NoPayrollReviewUnchecked(object sender, RoutedEventArgs e) => ReviewChanged("Sin nómina");

    private void IsrModeChecked(object sender, RoutedEventArgs e) => IsrModeChanged();

    private void IsrModeUnchecked(object sender, RoutedEventArgs e) => IsrModeChanged();

    private void VatModeChecked(object sender, RoutedEventArgs e) => VatModeChanged();

    private void VatModeUnchecked(object sender, RoutedEventArgs e) => VatModeChanged();

    private void PayrollModeChecked(object sender, RoutedEventArgs e) => PayrollModeChanged601();

    private void PayrollModeUnchecked(object sender, RoutedEventArgs e) => PayrollModeChanged601();

    private void ContextTextChanged(object sender, TextChangedEventArgs e) => ContextChanged();

    /// <summary>
    /// Reports the row count, the distinct UUIDs and a subtotal. A single null Efectivo replaces
    /// the subtotal, e.g. 10, 20 and null give "Importes pendientes; subtotal incompleto".
    /// </summary>
    private static string DescribeConceptRows(ConceptRow601[] list)
    {
        var totals = list.Select(x => x.Efectivo).ToArray();
        return list.Length.ToString() + " filas · " +
            list.Select(x => x.UUID).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString() +
            " UUID · " + (totals.Any(x => x == null) ? "Importes pendientes; subtotal incompleto" :
            Money(totals.Sum(x => x!.Value)));
    }

    /// <summary>
    /// Decimals are formatted with two invariant decimals (1234.5 becomes "1234.50") and null
    /// becomes "". Tabs and line breaks become spaces, so a value cannot split a delimited row or
    /// cell.
    /// </summary>
    internal static string CleanCell(object value) => (value is decimal amount ? amount
        .ToString("0.00", CultureInfo.InvariantCulture) : value?.ToString() ?? "")
        .Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private sealed partial record ConceptRow601(string Nombre, string RFC, string Fecha, string Sentido, string Tipo,
        string Concepto, string Moneda, decimal? Original, decimal? DiferenciaManual,
        decimal? Efectivo, string Metodo, string Forma, string Fuente, string Archivo, string UUID);

    private void SyncMonthChoice()
    {
        // monthSync is true while SelectedIndex is set, which lets other handlers tell this
        // programmatic update apart from a user change.
        monthSync = true;
        // Month "3" selects index 2; "13" or non-numeric text clears the selection with -1.
        monthChoice!.SelectedIndex = int.TryParse(month.Text, out var value) && value is >= 1 and <= 12
            ? value - 1 : -1;
        monthSync = false;
    }
}
