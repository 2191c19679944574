using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView
{
    /// <summary>
    /// Stored values of the prior-income source, in the order of the choices in priorChoice; the
    /// empty value keeps the source pending.
    /// </summary>
    private static readonly string[] PriorSources601 = ["", "xml", "manual", "saved"];

    /// <summary>
    /// Puts the load-mode choice at the start of the action row and wires the prior-income controls
    /// that RefreshGuidedPrior601 places in the ISR details.
    /// </summary>
    private void InitializeGuided601(WrapPanel row)
    {
        loadModeChoice.Items.Add("De un mes");
        loadModeChoice.Items.Add("Varios meses");
        PreloadViewport.Name(loadModeChoice, "Qué XML vas a cargar", "XmlLoadMode");
        var line = new WrapPanel { Margin = new Thickness(0, 0, 6, 2) };
        line.Children.Add(new TextBlock { Text = "¿Qué XML vas a cargar?", FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        line.Children.Add(loadModeChoice);
        row.Children.Add(line);
        foreach (var label in new[] { "Fuente pendiente", "XML de meses anteriores", "Captura manual", "Periodo guardado" })
            priorChoice.Items.Add(label);
        PreloadViewport.Name(priorChoice, "Fuente de ingresos anteriores", "PriorSource");
        PreloadViewport.Name(priorText, "Ingresos anteriores capturados", "PriorIncome");
        priorText.Margin = new Thickness(5, 0, 0, 0);
        priorText.ToolTip = WrappedTip("Ingresos nominales acumulados hasta el mes anterior. Punto decimal; vacío es dato faltante.");
        loadModeChoice.SelectionChanged += (_, _) => LoadModeChanged601();
        priorChoice.SelectionChanged += (_, _) => PriorChanged601();
        priorText.TextChanged += (_, _) => PriorChanged601();
        priorText.LostKeyboardFocus += (_, _) => LogPrior601();
        priorNoApply.Checked += (_, _) => PriorChanged601();
        priorNoApply.Unchecked += (_, _) => PriorChanged601();
    }

    /// <summary>
    /// "multi" when the folder holds several months, "month" otherwise; the values the period
    /// capture stores.
    /// </summary>
    private string SelectedLoadMode601() => loadModeChoice.SelectedIndex == 1 ? "multi" : "month";

    /// <summary>
    /// Shows the current period's load mode and prior-income choice without treating the change as
    /// a user edit.
    /// </summary>
    private void SyncGuided601()
    {
        if (PeriodCapture is not { } period) return;
        var wasSetting = guidedSetting;
        guidedSetting = true;
        try
        {
            loadModeChoice.SelectedIndex = period.XmlLoadMode == "multi" ? 1 : 0;
            priorChoice.SelectedIndex = Math.Max(0, Array.IndexOf(PriorSources601, period.PriorIncomeSource));
            if (priorText.Text != period.PriorIncomeText) priorText.Text = period.PriorIncomeText;
            priorNoApply.IsChecked = period.PriorIncomeNoApply;
            // The typed amount only counts while "No aplica" is off.
            priorText.IsEnabled = !period.PriorIncomeNoApply;
        }
        finally { guidedSetting = wasSetting; }
    }

    private void LoadModeChanged601()
    {
        if (guidedSetting || setting || data is null || yearCapture is null || PeriodCapture is not { } period || !ContextMatches()) return;
        var mode = SelectedLoadMode601();
        if (period.XmlLoadMode == mode) return;
        if (!CanMutateCapture601(1)) { SyncGuided601(); return; }
        period.XmlLoadMode = mode;
        Precarga601Workflow.Log(yearCapture, period.Month, "Alcance XML", mode, "Selección de carga", "La fuente anterior se confirma por separado.");
        manualChanged = true;
        Recalculate();
    }

    private void PriorChanged601()
    {
        if (guidedSetting || setting || data is null || yearCapture is null || PeriodCapture is not { } period || !ContextMatches()) return;
        var source = PriorSources601[Math.Max(0, priorChoice.SelectedIndex)];
        var text = priorText.Text.Trim();
        var noApply = priorNoApply.IsChecked == true;
        if (period.PriorIncomeSource == source && period.PriorIncomeText == text && period.PriorIncomeNoApply == noApply) return;
        if (!CanMutateCapture601(period.PriorIncomeSource == source ? 0 : 1)) { SyncGuided601(); return; }
        // Choosing a source records the fingerprint of the prior invoices it was chosen against, so
        // a later change in those invoices asks for the choice again.
        if (period.PriorIncomeSource != source)
        {
            period.PriorIncomeSource = source;
            period.PriorSourceFingerprint = source.Length == 0 ? "" : Precarga601GuidedIncome.PriorFingerprint(data);
            Precarga601Workflow.Log(yearCapture, period.Month, "ISR.PriorSource", source, "Fuente de ingresos anteriores elegida", "Una sola fuente; las demás se conservan para comparar.");
        }
        period.PriorIncomeText = text;
        period.PriorIncomeNoApply = noApply;
        // A changed antecedent changes the accumulated income, so the ISR review no longer holds.
        period.IsrReviewed = false;
        manualChanged = true;
        SyncReviews();
        Recalculate();
    }

    private void LogPrior601()
    {
        if (guidedSetting || setting || yearCapture is null || PeriodCapture is not { } period) return;
        var value = period.PriorIncomeNoApply ? "0" : period.PriorIncomeText;
        var origin = period.PriorIncomeNoApply ? "No aplica confirmado" : "Captura manual";
        var last = yearCapture.History.LastOrDefault(x => x.Field == "ISR.Prior" && x.Period == data?.Dossier.Profile.Period);
        if ((last?.Value == value && last.Origin == origin) || (last is null && string.IsNullOrWhiteSpace(value))) return;
        if (!CanMutateCapture601(1)) return;
        Precarga601Workflow.Log(yearCapture, period.Month, "ISR.Prior", value, origin, fields["Evidence"].Text);
    }

    /// <summary>
    /// Switches payroll between the XML figures and the manual concept edits. Edits are kept either
    /// way, so switching back restores them.
    /// </summary>
    private void PayrollModeChanged601()
    {
        if (setting || data is null || yearCapture is null || PeriodCapture is null) return;
        var enabled = payrollXmlMode.IsChecked == true;
        if (PeriodCapture.PayrollXmlMode == enabled) return;
        if (!CanMutateCapture601(1)) { SyncReviews(); return; }
        PeriodCapture.PayrollXmlMode = enabled;
        PeriodCapture.PayrollReviewed = false;
        Precarga601Workflow.Log(yearCapture, PeriodCapture.Month, "Modo nómina", enabled ? "XML sin ajustes" : "Manual",
            enabled ? "Modo XML seleccionado por el usuario" : "Modo manual seleccionado por el usuario",
            "Capturas de nómina conservadas; vuelven a aplicarse al desmarcar.");
        manualChanged = true;
        SyncReviews();
        Recalculate();
    }
}
