/*
 * Builds the two control blocks shared by every manual calculator: a collapsed expander for report
 * identification and a row of report buttons. The identification controls hold no state of their
 * own. Each change handler writes straight into the ReportIdentity passed in, so the caller must
 * keep that object alive and read it later through its snapshot. The buttons call their delegates
 * only when clicked, so the snapshot, owner window and detail flag reflect that moment. Each
 * action runs the licensing check first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>
/// Mismos controles para todas las calculadoras: identificación del reporte y acciones.
/// </summary>
public static class CalculatorReportControls
{
    /// <summary>
    /// When range is true, start and end date pickers are added and the name label asks for a
    /// worker. refreshPeriod, when given, recomputes the period text after each date change and on
    /// each expansion; without it the period text stays as passed.
    /// </summary>
    public static Expander Identification(ReportIdentity state, string period,
        bool range = false, string fallbackName = "", bool workerName = false, Func<string>? refreshPeriod = null)
    {
        var fields = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        // Adds a label and a text box capped at max characters (70 by default). The box is named
        // for screen readers after its label, and every edit is pushed into the state through
        // changed.
        void Text(string label, string value, Action<string> changed, int max = 70)
        {
            fields.Children.Add(new TextBlock{Text = label,FontSize = 13,FontWeight = FontWeights.SemiBold,Margin = new Thickness(0,0,0,6)});
            var box = new TextBox{Text = value,Height = 40,FontSize = 14,Padding = new Thickness(11,8,11,8),MaxLength = max,Margin = new Thickness(0,0,0,15)};
            AutomationProperties.SetName(box, label);
            box.TextChanged += (_,_) => changed(box.Text);
            fields.Children.Add(box);
        }
        // An empty stored name shows fallbackName, but the handler is attached after Text is set,
        // so state.Name stays empty until the user edits the box.
        Text(range || workerName ? "Nombre del trabajador" : "Nombre o razón social", state.Name.Length > 0 ? state.Name : fallbackName, v => state.Name = v);
        fields.Children.Add(new TextBlock { Text = "Periodo del cálculo", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        var periodText = new TextBlock { Text = period, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        fields.Children.Add(periodText);
        if (range)
        {
            var dateRow = new WrapPanel();
            // Each tuple pairs a flag choosing start or end with its label. The loop copies both
            // into locals, so each picker's closure keeps its own pair.
            var items = new[] {(true, "Inicio real de nómina"), (false, "Fin real de nómina")};
            for (var dateIndex = 0; dateIndex < items.Length; dateIndex++)
            {
                bool start = items[dateIndex].Item1;
                string label = items[dateIndex].Item2;
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
                cell.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 0, 0, 5) });
                var date = new DatePicker{SelectedDate = start ? state.Start : state.End,Width = 180,Height = 36};
                AutomationProperties.SetName(date, label);
                // Clearing a picker writes null into the matching state date. The period text is
                // then recomputed at once when a refresher exists.
                date.SelectedDateChanged += (_,_) => { if (start) state.Start = date.SelectedDate; else state.End = date.SelectedDate; if (refreshPeriod != null) periodText.Text = refreshPeriod(); };
                cell.Children.Add(date);
                dateRow.Children.Add(cell);
            }
            fields.Children.Add(dateRow);
            fields.Children.Add(new TextBlock { Text = "Captura el rango real; el mes de pago no determina estas fechas.", FontSize = 11, Foreground = CalculatorTheme.Quiet, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        }
        var options = new WrapPanel();
        // The Checked and Unchecked handlers for this box are wired further down because they need
        // rfcPanel, which does not exist yet.
        var rfc = new CheckBox{Content="Incluir RFC",IsChecked=state.IncludeRfc,FontSize=13,Margin=new Thickness(0,0,18,0)};
        var generated = new CheckBox{Content="Fecha de generación en el pie",IsChecked=state.IncludeGenerated,FontSize=13};
        generated.Checked += (_,_) => state.IncludeGenerated = true;
        generated.Unchecked += (_,_) => state.IncludeGenerated = false;
        options.Children.Add(rfc);
        options.Children.Add(generated);
        fields.Children.Add(options);
        var rfcPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = state.IncludeRfc ? Visibility.Visible : Visibility.Collapsed };
        rfcPanel.Children.Add(new TextBlock{Text="RFC",FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,6)});
        // Limited to 13 characters and forced to upper case. Unchecking the RFC option only
        // collapses the panel, so the typed RFC stays in state.Rfc.
        var rfcBox = new TextBox{Text=state.Rfc,Height=40,FontSize=14,MaxLength=13,CharacterCasing=CharacterCasing.Upper};
        AutomationProperties.SetName(rfcBox, "RFC del reporte");
        rfcBox.TextChanged += (_,_) => state.Rfc = rfcBox.Text;
        rfcPanel.Children.Add(rfcBox);
        fields.Children.Add(rfcPanel);
        rfc.Checked += (_,_) => { state.IncludeRfc = true; rfcPanel.Visibility = Visibility.Visible; };
        rfc.Unchecked += (_,_) => { state.IncludeRfc = false; rfcPanel.Visibility = Visibility.Collapsed; };
        fields.Children.Add(new TextBlock
        {
            Text = "El nombre y el periodo se repiten en cada página. La identificación no es necesaria para calcular.",
            FontSize = 11,
            Foreground = CalculatorTheme.Quiet,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        var expander = new Expander
        {
            Header = "Identificación del reporte",
            Content = fields,
            IsExpanded = false,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0,18,0,14),
            BorderBrush = CalculatorTheme.Line,
            BorderThickness = new Thickness(0,0,0,1)
        };
        // Recomputes the period each time the expander opens, not only after a date edit inside
        // it.
        expander.Expanded += (_,_) => { if (refreshPeriod != null) periodText.Text = refreshPeriod(); };
        return expander;
    }

    /// <summary>
    /// When details is null, every report includes details (true). owner is called anew for each
    /// dialog instead of being captured once.
    /// </summary>
    public static WrapPanel Actions(Func<CalculatorReportSnapshot> snapshot, Func<Window> owner, Func<bool>? details = null)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 18, 0, 10) };
        void Button(string text, Action action, bool primary = false)
        {
            var button = CalculatorTheme.Button(text, action, primary);
            button.Height = 38;
            button.MinHeight = 38;
            button.FontSize = 13;
            button.FontWeight = FontWeights.SemiBold;
            button.Padding = new Thickness(14, 8, 14, 8);
            button.Margin = new Thickness(0, 0, 10, 8);
            // Primary buttons use the brand brush and the rest get a fixed light fill; all share
            // the same border colour.
            button.Background = primary ? CalculatorTheme.Brand : new SolidColorBrush(Color.FromRgb(237, 245, 241));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(204, 222, 213));
            AutomationProperties.SetName(button, text);
            panel.Children.Add(button);
        }
        Button("Imprimir reporte", () =>
        {
            var state = snapshot();
            // The RFC goes to the licensing check only when the report includes it, otherwise
            // null. The final false opens the report for printing, while the send button passes
            // true.
            if (LicensingAccess.EnsureWork(owner(), state.Identity.IncludeRfc ? state.Identity.Rfc : null))
                CalculatorReportWindow.Open(owner(), state, details?.Invoke() ?? true, false);
        }, true);
        Button("Reporte en Excel", () =>
        {
            var state = snapshot();
            if (!LicensingAccess.EnsureWork(owner(), state.Identity.IncludeRfc ? state.Identity.Rfc : null))
                return;
            var dialog = new Microsoft.Win32.SaveFileDialog{Title="Guardar reporte en Excel",Filter="Libro de Excel (*.xlsx)|*.xlsx",FileName=CalculatorReportWindow.SafeName(state)+".xlsx"};
            // ShowDialog returns a nullable bool, so both cancel (false) and a closed dialog
            // (null) stop here.
            if (dialog.ShowDialog(owner()) != true)
                return;
            string path = dialog.FileName;
            try
            {
                // File.Create overwrites an existing file. The using releases the stream even when
                // the export throws, and any error is shown to the user as its message instead of
                // propagating.
                using var file = File.Create(path);
                CalculatorReportExcel.Export(file, state, details?.Invoke() ?? true, true);
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner(), exception.Message, "Reporte en Excel");
            }
        });
        Button("Enviar por WhatsApp o correo", () =>
        {
            var state = snapshot();
            if (LicensingAccess.EnsureWork(owner(), state.Identity.IncludeRfc ? state.Identity.Rfc : null))
                CalculatorReportWindow.Open(owner(), state, details?.Invoke() ?? true, true);
        });
        return panel;
    }
}
