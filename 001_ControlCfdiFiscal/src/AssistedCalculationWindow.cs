using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Assisted monthly ISR and IVA of a natural person in the general business regime, from reviewed
/// manual figures, with their encrypted capture (.cfcalc); beside it the experimental RESICO
/// monthly estimate. Nothing is imported from CFDI and nothing is sent to SAT.
/// </summary>
internal sealed class AssistedCalculationWindow : Window
{
    private AssistedTaxInput input;
    private ResicoMonthlyInput resico;
    private readonly TextBox result = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    private readonly TextBox resicoResult = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };

    internal AssistedCalculationWindow(int year, int month)
    {
        input = new AssistedTaxInput(year, month, false, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);
        resico = new ResicoMonthlyInput(year, month, 0m, 0m, false, false);
        Title = "Cálculo mensual asistido · PF actividad empresarial y RESICO experimental";
        AdaptiveWindowLayout.Configure(this, 760, 780, 480, 400);
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        void Text(string text, double size = 13) => panel.Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) });
        Text("ISR e IVA mensual · persona física, actividad empresarial y profesional", 16);
        Text("Captura importes revisados en MXN. No importa CFDI ni bancos; el resultado es provisional y se revisa antes de presentar. Tarifa mensual 2026 (Anexo 8 RMF).");
        var actions = new WrapPanel();
        actions.Children.Add(FiscalUi.Button("Capturar importes…", EditInput));
        actions.Children.Add(FiscalUi.Button("Calcular", Calculate));
        actions.Children.Add(FiscalUi.Button("Guardar captura cifrada (.cfcalc)…", Save));
        actions.Children.Add(FiscalUi.Button("Abrir captura (.cfcalc)…", Open));
        panel.Children.Add(actions);
        panel.Children.Add(result);
        Text("La captura guarda sólo los importes y la referencia de la tarifa, cifrados para esta cuenta de Windows; no es portable. Al abrirla confirma de nuevo y calcula.");
        Text("RESICO persona física · estimación mensual EXPERIMENTAL", 16);
        Text("Prototipo aritmético de LISR 113-E a 113-J para 2026: ingreso cobrado sin IVA y retención revisada. No es una declaración ni revisa tu elegibilidad por ti.");
        var resicoActions = new WrapPanel();
        resicoActions.Children.Add(FiscalUi.Button("Capturar RESICO…", EditResico));
        resicoActions.Children.Add(FiscalUi.Button("Estimar RESICO", Estimate));
        panel.Children.Add(resicoActions);
        panel.Children.Add(resicoResult);
        result.Text = "Captura los importes y calcula.";
        resicoResult.Text = "Captura el ingreso del mes y estima.";
    }

    /// <summary>The dialog edits a copy, so a cancelled edit leaves the current figures.</summary>
    private void EditInput()
    {
        var copy = input with { };
        if (!FiscalUi.Edit(this, "Importes del mes", copy, null, new(), null)) return;
        input = copy;
        result.Text = "Importes capturados; calcula para ver el resultado.";
    }

    private void EditResico()
    {
        var copy = resico with { };
        if (!FiscalUi.Edit(this, "RESICO · ingreso del mes", copy, null, new(), null)) return;
        resico = copy;
        resicoResult.Text = "Datos capturados; estima para ver el resultado.";
    }

    private static string Money(decimal value) => value.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

    private void Calculate()
    {
        try
        {
            var r = AssistedTaxCalculator.Calculate(input);
            result.Text = $"Periodo {input.Year}-{input.Month:00}\n"
                + $"Base gravable ISR: {Money(r.TaxBase)}\n"
                + (r.Bracket is { } b ? $"Tramo: límite inferior {Money(b.Lower)} · cuota fija {Money(b.Fixed)} · tasa {b.Percent.ToString("0.##", CultureInfo.InvariantCulture)} %\n" : "Sin tramo: base cero.\n")
                + $"ISR antes de acreditamientos: {Money(r.IsrBeforeCredits)}\n"
                + $"ISR a cargo: {Money(r.IsrPayable)}\n"
                + $"Pagos y retenciones de ISR en exceso: {Money(r.IsrExcessCredits)}\n"
                + $"IVA del mes antes de saldo anterior: {Money(r.VatBeforePriorCredit)}\n"
                + $"Saldo anterior de IVA aplicado: {Money(r.PriorVatCreditApplied)}\n"
                + $"IVA a cargo: {Money(r.VatPayable)}\n"
                + $"Saldo a favor de IVA del mes: {Money(r.VatCurrentCredit)}\n"
                + "Resultado local provisional: revisa obligaciones y pagos antes de presentar.";
        }
        catch (ArgumentException ex) { result.Text = "No se calculó: " + ex.Message; }
    }

    private void Estimate()
    {
        try
        {
            var r = ExperimentalResicoMonthly.Calculate(resico);
            resicoResult.Text = $"Periodo {resico.Year}-{resico.Month:00} · EXPERIMENTAL, no lista para declarar\n"
                + $"Ingreso cobrado sin IVA: {Money(r.Basis)} · tasa {r.RatePercent.ToString("0.0##", CultureInfo.InvariantCulture)} %\n"
                + $"ISR del mes: {Money(r.GrossIsr)} · retención aplicada: {Money(r.WithholdingApplied)}\n"
                + $"ISR estimado a pagar: {Money(r.EstimatedPayable)} · retención no aplicada: {Money(r.UnappliedWithholding)}\n"
                + $"Regla {r.RuleVersion}. Tabla: {ExperimentalResicoMonthly.TableSource} · Retenciones: {ExperimentalResicoMonthly.WithholdingSource}";
        }
        catch (ArgumentException ex) { resicoResult.Text = "No se estimó: " + ex.Message; }
    }

    private void Save()
    {
        var path = FiscalUi.NewCapturePath(this, "Captura cifrada: nombre nuevo, mismo perfil Windows", "Captura de cálculo asistido (*.cfcalc)|*.cfcalc", ".cfcalc", $"Calculo_asistido_{input.Year}_{input.Month:00}");
        if (path.Length == 0) return;
        try
        {
            new EncryptedCalculationInputStore().SaveNew(path, input);
            result.Text = "Captura cifrada guardada: " + path + "\nSólo se abre con esta cuenta de Windows; no guarda resultados ni confirmaciones.";
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se guardó: " + FiscalUi.Error(ex); }
    }

    /// <summary>The confirmation is not restored: the user reviews and confirms again before calculating.</summary>
    private void Open()
    {
        var dialog = new OpenFileDialog { Title = "Abrir captura de cálculo asistido", Filter = "Captura de cálculo asistido (*.cfcalc)|*.cfcalc", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var saved = new EncryptedCalculationInputStore().Load(dialog.FileName);
            input = saved.Input with { GeneralBusinessPfConfirmed = false };
            result.Text = $"Captura abierta (guardada UTC {saved.SavedUtc:O}; tarifa {saved.TariffVersion}). Revisa los importes, confirma y calcula.";
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se abrió: " + FiscalUi.Error(ex); }
    }

    private static bool Expected(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException
        or CryptographicException or ArgumentException or System.Text.Json.JsonException or InvalidOperationException;
}
