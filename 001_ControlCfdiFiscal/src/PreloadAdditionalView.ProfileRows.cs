/*
 * Builds the rows of the preload profile panel and re-derives the enabled and visible state of its
 * controls. ProfileAddRow lays out one row per key as a label, an optional Ver CFDI or Ver cálculo
 * button, and either an editable TextBox with its tool buttons or the row's read-only Value, then
 * stores the row in profileRows. Edits in a row's editor are copied into the matching entry of
 * fields. RefreshProfileAuto reads profileDetailsOpen, profileConcept, IsBusy and Matches() to
 * decide which fields, choices, panels, tabs and XML-mode toggles are shown or usable.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// The grid has three columns: the label takes the remaining width, column 1 holds buttons and
    /// column 2 holds the editor or value. Total rows get a top margin of 7 instead of 1. Reusing a
    /// key replaces its earlier entry in profileRows.
    /// </summary>
    private void ProfileAddRow(
        Panel parent,
        string key,
        string label,
        bool source = false,
        string? field = null,
        bool total = false)
    {
        var row = new ProfileRow { Field = field };
        var grid = new Grid { Margin = new Thickness(0, total ? 7 : 1, 0, 0) };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = label, FontSize = total ? 15 : 13,
            FontWeight = total ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 5, 8, 5),
        });
        if (source)
        {
            // The lambda captures row, so Ver CFDI reads the row's Ids at click time rather than
            // when the row is built.
            row.Source = Button(grid, "Ver CFDI", () => Documents(row.Ids, key, label, field), false);
            row.Source.FontSize = 12;
            row.Source.MinHeight = 24;
            row.Source.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(row.Source, 1);
        }
        if (field is not null)
        {
            row.Editor = new TextBox
            {
                Width = 112, MinHeight = 26, FontSize = 13,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            PreloadViewport.Name(row.Editor, label, field);
            Grid.SetColumn(row.Editor, 2);
            grid.Children.Add(row.Editor);
            // Text set while profileSyncing is on, or before capture and context exist, is
            // ignored. For XML-sourced fields, a non-matching context or a busy view, the details
            // are refreshed instead of the text being copied into fields.
            row.Editor.TextChanged += (_, _) =>
            {
                if (profileSyncing || capture is null || context is null) return;
                if (FieldIsXml(field) || !Matches() || IsBusy) { RefreshProfileDetails(); return; }
                fields[field].Text = row.Editor.Text;
            };
        }
        else
        {
            // A row with no field shows row.Value in the editor's column instead of a TextBox.
            Grid.SetColumn(row.Value, 2);
            grid.Children.Add(row.Value);
        }
        // A total row gets a tinted background and a 23-point value.
        if (total)
        {
            grid.Background = new SolidColorBrush(Color.FromRgb(245, 249, 253));
            row.Value.FontSize = 23;
            row.Value.FontWeight = FontWeights.Normal;
            Button(grid, "Ver cálculo", () =>
            {
                if (result is not null)
                    ConceptDetails(result.Concepts.Single(c => c.Code == (key == "IsrPay" ? "ISR" : key == "VatPay" ? "IVA" : "NOMINA")));
            }, false);
            // The Ver cálculo button is found as the last Button child of the grid and moved to
            // column 1.
            Grid.SetColumn(grid.Children.OfType<Button>().Last(), 1);
        }
        if (field is not null)
        {
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            // A WPF element can have only one logical parent, so the editor must leave the grid
            // before it is added to tools. The editor and its tools then share column 2.
            grid.Children.Remove(row.Editor!);
            tools.Children.Add(row.Editor!);
            FieldTools(tools, field, label);
            Grid.SetColumn(tools, 2);
            grid.Children.Add(tools);
        }
        // Each row sits in a Border with only a bottom line, which separates it from the next row.
        parent.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(228, 233, 238)),
            BorderThickness = new Thickness(0, 0, 0, 1), Child = grid,
        });
        profileRows[key] = row;
    }

    /// <summary>
    /// The buttons beside a field's editor: only fields listed in NoApplyKeys get a No aplica
    /// button; every editable field gets Restablecer.
    /// </summary>
    private void FieldTools(Panel tools, string field, string label)
    {
        if (PreloadCaptureWorkflow.NoApplyKeys.Contains(field))
        {
            var noApply = Button(tools, "No aplica", () => DeclareNoApply(field), false);
            // Each tool button gets its own name from the field's label.
            PreloadViewport.Name(noApply, $"No aplica: {label}");
            noApply.FontSize = 12;
        }
        var reset = Button(tools, "Restablecer", () => ResetField(field), false);
        PreloadViewport.Name(reset, $"Restablecer: {label}");
        reset.FontSize = 12;
    }

    private void RefreshProfileAuto()
    {
        // Sets the capture's period to the taxpayer month first; this is skipped when context or
        // capture is null.
        if (context is not null) capture?.Period(context.Taxpayer.Month);
        var xml = ActiveXml;
        // Fields sourced from XML become read-only; all others can be edited.
        foreach (var (field, textBox) in fields)
            textBox.IsReadOnly = FieldIsXml(field);
        if (profileDetailBody is not null) profileDetailBody.IsEnabled = Matches() && !IsBusy;
        if (profileReturnButton is not null) profileReturnButton.IsEnabled = !IsBusy;
        // While details are closed, all three XML-mode toggles are visible but disabled. When
        // details are open, only the current concept's toggle shows, and it is enabled if context
        // is null or matches and the view is not busy.
        xmlMode.IsEnabled = profileDetailsOpen && profileConcept == "ISR" && (context is null || Matches()) && !IsBusy;
        ivaXmlMode.IsEnabled = profileDetailsOpen && profileConcept == "IVA" && (context is null || Matches()) && !IsBusy;
        xmlMode.Visibility = !profileDetailsOpen || profileConcept == "ISR" ? Visibility.Visible : Visibility.Collapsed;
        ivaXmlMode.Visibility = !profileDetailsOpen || profileConcept == "IVA" ? Visibility.Visible : Visibility.Collapsed;
        payrollXmlMode.Visibility = !profileDetailsOpen || profileConcept == "NOMINA" ? Visibility.Visible : Visibility.Collapsed;
        payrollXmlMode.IsEnabled = profileDetailsOpen && profileConcept == "NOMINA" && (context is null || Matches()) && !IsBusy;
        profileQuick.IsEnabled = !IsBusy;
        if (platformRetentionsButton is not null) platformRetentionsButton.IsEnabled = Matches() && !IsBusy;
        profileQuick.Visibility = profileDetailsOpen && profileConcept == "NOMINA" ? Visibility.Collapsed : Visibility.Visible;
        profileHint.Text = data is null ? "Carga XML: importes pendientes. Modo XML inicial sin ajustes."
            : xml ? "XML: precarga revisable; faltantes se indican como Sin datos."
            : "Manual: edita los importes. Volver a XML conserva las capturas.";
        // The two payroll ISR fields are always hidden. Otherwise, closed details show every
        // field. Open details show Evidence always, plus Vat fields under IVA or non-Vat fields
        // under ISR, so NOMINA shows only Evidence.
        foreach (var (field, textBox) in fields)
            if (textBox.Parent is FrameworkElement parent)
                parent.Visibility = field is not ("PayrollSalaryIsr" or "PayrollAssimilatedIsr")
                    && (!profileDetailsOpen || field == "Evidence" || profileConcept == "IVA" && field.StartsWith("Vat") || profileConcept == "ISR" && !field.StartsWith("Vat"))
                    ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (field, combo) in choices)
        {
            combo.IsEnabled = Matches() && !IsBusy;
            if (combo.Parent is FrameworkElement parent)
                parent.Visibility = (!profileDetailsOpen
                    || profileConcept == "NOMINA" && field == "PayrollApplies"
                    || profileConcept == "IVA" && (field.StartsWith("Vat") || field is "PlatformVatMode" or "PlatformDeposit" or "PlatformEligibility" or "PlatformRfcRegistered")
                    || profileConcept == "ISR" && !field.StartsWith("Vat") && field is not ("PayrollApplies" or "PlatformVatMode" or "PlatformDeposit" or "PlatformDirectVat"))
                    ? Visibility.Visible : Visibility.Collapsed;
        }
        // After the loop, the PayrollApplies container is forced hidden, overriding whatever the
        // loop set.
        if (choices.TryGetValue("PayrollApplies", out var payrollApplies) && payrollApplies.Parent is FrameworkElement noticeParent)
            noticeParent.Visibility = Visibility.Collapsed;
        manualExpander.Visibility = profileDetailsOpen && profileConcept == "NOMINA" ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (concept, panel) in profilePanels)
            panel.Visibility = concept == profileConcept ? Visibility.Visible : Visibility.Collapsed;
        // The loop starts at index 1, so tab 0 is never changed. With details open, ISR shows tabs
        // 1 and 3, IVA shows 1, 2 and 3, and NOMINA shows only tab 4.
        for (var i = 1; i < tabs.Items.Count; i++)
            ((TabItem)tabs.Items[i]).Visibility = !profileDetailsOpen || i == 1 && profileConcept != "NOMINA"
                || i == 2 && profileConcept == "IVA" || i == 3 && profileConcept != "NOMINA" || i == 4 && profileConcept == "NOMINA"
                ? Visibility.Visible : Visibility.Collapsed;
    }
}
