using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

/// <summary>
/// The payroll-presence part of a preload payroll card. The first child is the guard (did the
/// month have payroll); the rest tell the state and hold the actions, so a card can place the guard
/// above its amount and the rest below it.
/// </summary>
internal static class PayrollPresenceUi
{
    internal static UIElement Build(PayrollPresencePeriod presence, bool enabled, bool hasEvidence,
        Action<bool> changed, Action clear, Action openPending)
    {
        var panel = new StackPanel();
        // Loaded payroll CFDI settle the question, so the guard stays checked and locked.
        var guard = new CheckBox
        {
            Content = "Hubo nómina en este mes", FontSize = 12, Margin = new Thickness(0, 2, 0, 2),
            IsChecked = presence.Enabled || hasEvidence, IsEnabled = enabled && !hasEvidence,
            ToolTip = hasEvidence ? "Hay CFDI de nómina del periodo; no puede desmarcarse." : "Desmarca si el mes no tuvo nómina; después confirma la ausencia.",
        };
        guard.Checked += (_, _) => changed(true);
        guard.Unchecked += (_, _) => changed(false);
        panel.Children.Add(guard);
        panel.Children.Add(new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3),
            Foreground = presence.ConfirmedAbsent || hasEvidence ? Brushes.SlateGray : Brushes.DarkRed,
            Text = hasEvidence ? "CFDI de nómina del periodo cargados."
                : presence.ConfirmedAbsent ? "Ausencia de nómina confirmada; el ISR de salarios es 0."
                : presence.Enabled ? "Sin CFDI de nómina cargados: carga los XML, captura el importe o confirma que no hubo nómina."
                : "Nómina desmarcada: confirma la ausencia para registrar 0.",
        });
        var actions = new WrapPanel();
        var confirm = FiscalUi.Button("Confirmar sin nómina", clear);
        confirm.IsEnabled = enabled && !hasEvidence && !presence.ConfirmedAbsent;
        actions.Children.Add(confirm);
        var pending = FiscalUi.Button("Ver nómina", openPending);
        pending.IsEnabled = enabled;
        actions.Children.Add(pending);
        panel.Children.Add(actions);
        return panel;
    }
}
