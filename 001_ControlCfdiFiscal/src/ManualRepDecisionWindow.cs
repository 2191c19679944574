/*
 * Builds, entirely in code, a WPF dialog that links one manual payment capture to a REP candidate,
 * or voids an earlier link. Reset reloads the candidates and the history from the model. Validate
 * enables the confirm button only when consent is checked, the selected candidate is unblocked and
 * the reason is not blank. Changing the candidate or the reason clears consent, so the user must
 * re-check it after every change. Confirm and void both call the model, show model.Status, clear
 * the reason and call Reset; an ArgumentException from the model is shown in the status text
 * instead.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlCfdiFiscal;

/// <summary>Explicit user-controlled link between an operator payment and a REP voucher.</summary>
public sealed class ManualRepDecisionWindow : Window
{
    /// <summary>
    /// Every control is a local captured by the event lambdas, so model and evidence are the only
    /// state shared between handlers.
    /// </summary>
    public ManualRepDecisionWindow(MainViewModel model, ManualPaymentEvidence evidence)
    {
        Title = "Confirmar vínculo documental con REP"; Width = 850; Height = 700; MinWidth = 540; MinHeight = 440;
        var panel = new StackPanel { Margin = new Thickness(20) };
        // Each call appends to the panel at that moment, so the order of Line calls and
        // Children.Add calls fixes the on-screen layout.
        void Line(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        Line($"Captura {evidence.Id}\nFactura {evidence.InvoiceUuid}\nFecha {evidence.PaymentDate:yyyy-MM-dd} · {evidence.Amount} {evidence.Currency} · Referencia: {evidence.Reference}");
        Line("Confirma solo cuando revisaste el soporte y ambos documentos describen el mismo movimiento. Este vínculo ayuda a evitar doble conteo; la determinación fiscal sigue pendiente.");
        Line("Relaciones REP que coinciden por factura, fecha, moneda, importe y partes");
        var candidates = new ComboBox { MaxDropDownHeight = 200 }; panel.Children.Add(candidates);
        var candidateDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; panel.Children.Add(candidateDetail);
        Line("Motivo de confirmación o anulación (obligatorio, máximo 500 caracteres)");
        // One text box serves both actions: it supplies the confirmation reason and the void
        // reason.
        var reason = new TextBox { MaxLength = 500 }; panel.Children.Add(reason);
        var consent = new CheckBox { Content = new TextBlock { Text = "He revisado la evidencia y confirmo que corresponde al mismo movimiento.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 12, 0, 8) };
        panel.Children.Add(consent);
        // Starts disabled; only Validate enables it.
        var confirm = new Button { Content = "Confirmar vínculo documental", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(confirm);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateBlue, Margin = new Thickness(0, 10, 0, 10) }; panel.Children.Add(status);
        Line("Historial de vínculos de esta captura");
        var history = new ComboBox { MaxDropDownHeight = 200 }; panel.Children.Add(history);
        var historyDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; panel.Children.Add(historyDetail);
        var cancel = new Button { Content = "Anular vínculo seleccionado y conservar historial", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left }; panel.Children.Add(cancel);
        Button refresh = new() { Content = "Actualizar candidatos e historial", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(refresh);
        var proposal = new Button { Content = "Proponer clasificación fiscal (pendiente, sin cálculo)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 4) };
        panel.Children.Add(proposal);
        // Opens modally, owned by this window, for the same capture Id; the lists are not
        // refreshed when it closes.
        proposal.Click += (_, _) => new FiscalProposalWindow(model, evidence.Id) { Owner = this }.ShowDialog();
        Line("Guarda el expediente al cerrar. El primer vínculo usa formato v4: versiones anteriores no podrán abrirlo. Los cambios en evidencia, revisión o consultas SAT requieren nueva revisión; no se confirma de nuevo automáticamente.");
        // The property pattern needs a non-null BlockReason of length zero. For example, with
        // consent checked, reason "ok" and a candidate whose BlockReason is "x", the button stays
        // disabled.
        void Validate() => confirm.IsEnabled = consent.IsChecked == true && candidates.SelectedItem is ManualRepCandidate { BlockReason.Length: 0 } && !string.IsNullOrWhiteSpace(reason.Text);
        // Consent is cleared and both selections are set to -1, so nothing is preselected and
        // Validate leaves confirm disabled. If the model throws ArgumentException, both lists are
        // emptied and the message is shown. The reason and status texts are kept.
        void Reset() { consent.IsChecked = false; try { candidates.ItemsSource = model.RepCandidatesFor(evidence.Id); candidates.SelectedIndex = -1; history.ItemsSource = model.RepDecisionsFor(evidence.Id).Select(x => new HistoryChoice(x)).ToArray(); history.SelectedIndex = -1; candidateDetail.Text = candidates.Items.Count == 0 ? "Sin candidatos exactos. Revisar soporte, parcialidades, fechas y moneda; no equivale a ausencia de pago." : "Selecciona el REP revisado."; historyDetail.Text = "Selecciona un vínculo para ver su estado."; } catch (ArgumentException ex) { status.Text = ex.Message; candidates.ItemsSource = null; history.ItemsSource = null; } Validate(); cancel.IsEnabled = false; }
        // A blocked candidate shows its BlockReason as the detail text, and Validate keeps confirm
        // disabled for it.
        candidates.SelectionChanged += (_, _) => { consent.IsChecked = false; candidateDetail.Text = candidates.SelectedItem is ManualRepCandidate candidate ? candidate.BlockReason.Length > 0 ? candidate.BlockReason : "Coincidencia documental; revisa el soporte antes de confirmar. Estatus SAT y procedencia fiscal requieren revisión separada." : "Selecciona un candidato."; Validate(); };
        // Any edit to the reason unchecks consent, so a reviewed reason must be reconfirmed.
        reason.TextChanged += (_, _) => { consent.IsChecked = false; Validate(); };
        consent.Checked += (_, _) => Validate(); consent.Unchecked += (_, _) => Validate();
        // Void is offered only for a selected link whose state is not Anulada; the reason is
        // checked later, on click.
        history.SelectionChanged += (_, _) => { var selected = history.SelectedItem as HistoryChoice; historyDetail.Text = selected is null ? "Selecciona un vínculo." : $"{selected.View.Detail}\nConfirmó {selected.View.Decision.Actor} · Motivo original: {selected.View.Decision.Reason}"; cancel.IsEnabled = selected is not null && selected.View.State != ManualRepDecisionState.Anulada; };
        // The reason is cleared before Reset, so confirm ends disabled. On failure, consent is
        // unchecked so that a retry needs a fresh confirmation.
        confirm.Click += (_, _) => { if (consent.IsChecked != true || candidates.SelectedItem is not ManualRepCandidate candidate) return; try { model.ConfirmRepDecision(evidence.Id, candidate, reason.Text); status.Text = model.Status; reason.Clear(); Reset(); } catch (ArgumentException ex) { status.Text = ex.Message; consent.IsChecked = false; } };
        // The reason must be non-blank. The Yes/No prompt defaults to No, and the link is voided
        // by its decision Id.
        cancel.Click += (_, _) => { if (history.SelectedItem is not HistoryChoice selected) return; if (string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Escribe el motivo de anulación."; return; } if (MessageBox.Show(this, "¿Anular este vínculo documental? Se conservarán el original y el motivo. No modifica CFDI ante SAT.", "Anulación local", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return; try { model.VoidRepDecision(selected.View.Decision.Id, reason.Text); status.Text = model.Status; reason.Clear(); Reset(); } catch (ArgumentException ex) { status.Text = ex.Message; } };
        refresh.Click += (_, _) => Reset();
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };
        // The first Reset fills both lists when the window opens.
        Content = scroller; Reset();
    }
    /// <summary>
    /// Wraps each view so the ComboBox shows ToString: the state, the UTC time in universal
    /// sortable "u" format, and the decision Id.
    /// </summary>
    private sealed record HistoryChoice(ManualRepDecisionView View)
    { public override string ToString() => $"{View.State} · {View.Decision.RecordedUtc:u} · {View.Decision.Id}"; }
}
