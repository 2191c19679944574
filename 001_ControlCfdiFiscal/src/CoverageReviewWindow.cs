/*
 * Builds a WPF window, entirely in code, for recording and voiding local coverage reviews of one
 * month and obligation through MainViewModel. Choosing a month or obligation calls Refresh, which
 * reloads the review history from model.CoverageReviews, asks model.PrepareCoverageReview for a
 * candidate snapshot and lists its references in a read-only preview. The candidate, the consent
 * box, the chosen extent and the reason text are shared local state, and Update recomputes from
 * them whether the register button is enabled. Registering and voiding both send the reason text
 * to the model, clear it and call Refresh, and any ArgumentException from the model is shown in
 * the status line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.ViewModels;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

/// <summary>Local coverage register: never attests that SAT is complete or authorizes nonpayment.</summary>
public sealed class CoverageReviewWindow : Window
{
    /// <summary>
    /// Every control is a local captured by the nested functions and lambdas below, so the window
    /// keeps no fields of its own.
    /// </summary>
    public CoverageReviewWindow(MainViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Title = "Revisión local de cobertura · no aprobación fiscal";
        Width = 850; Height = 780; MinWidth = 520; MinHeight = 400;
        var panel = new StackPanel { Margin = new Thickness(20) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        // Controls are created first and added to the panel later, interleaved with Text labels,
        // so the order of the Add calls alone fixes the layout.
        var extent = new ComboBox { ItemsSource = Enum.GetValues<CoverageReviewExtent>() };
        var preview = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 145, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var consent = new CheckBox { Content = new TextBlock { Text = "Entiendo los límites: guardaré en v6, que versiones anteriores no abren. Conservaré un respaldo previo. No declaro periodo completo, cero ni aprobación fiscal.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 10, 0, 10) };
        // The candidate starts null and the button starts disabled; only a successful Refresh
        // followed by Update can enable it.
        var add = new Button { Content = "Registrar revisión local", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; CoverageReviewCandidate? candidate = null;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateBlue };
        var history = new ComboBox { MaxDropDownHeight = 200 };
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,6) };
        var cancel = new Button { Content = "Anular revisión seleccionada", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var reason = new TextBox { MaxLength = 1000 };
        Text("Registro de lo revisado en este expediente PF 2026, no acreditación de régimen ni periodo completo. No consulta otras carpetas, no admite declarar cero y no aprueba impuestos. Referencias locales revisadas pueden tener faltantes, exclusiones y duplicados.");
        // The choices run from 1 to the model's month clamped into 1..12, so model.Month 4 offers
        // 1, 2, 3 and 4, while 0 offers only 1 and 15 offers 1 to 12.
        Text("Mes de revisión (ISR: enero al mes del expediente; IVA: sólo mes seleccionado del expediente)"); var month = new ComboBox { ItemsSource = Enumerable.Range(1, Math.Clamp(model.Month, 1, 12)).ToArray() }; panel.Children.Add(month);
        Text("Obligación de referencia"); var obligation = new ComboBox { ItemsSource = Enum.GetValues<CoverageObligation>() }; panel.Children.Add(obligation);
        Text("Alcance de tu declaración (ambas opciones quedan sin aprobación fiscal)"); panel.Children.Add(extent);
        panel.Children.Add(preview);
        Text("Motivo, documentos revisados y faltantes (máximo 1000 caracteres; sin contraseñas ni datos bancarios)"); panel.Children.Add(reason);
        panel.Children.Add(consent); panel.Children.Add(add); panel.Children.Add(status);
        Text("Historial: anular conserva la revisión y sus referencias; no cancela CFDI"); panel.Children.Add(history); panel.Children.Add(detail); panel.Children.Add(cancel);
        var refresh = new Button { Content = "Actualizar evidencia e historial", HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; panel.Children.Add(refresh);
        Text("Guardar el expediente al cerrar. Cualquier cambio de fuentes puede invalidar la revisión, incluso de otro mes; volver al dato anterior no la reactiva. El TXT contiene datos fiscales sin cifrar; el expediente y respaldo portable conservan el historial cifrado.");
        // Appends a wrapped label at the panel's current end. C# lets the calls above run before
        // this local function is declared.
        void Text(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        // Enabling requires an idle model, a prepared candidate, a chosen extent, consent and a
        // non-blank reason; the ReferenciasLocalesRevisadas extent is also refused when the snapshot
        // holds zero references, so an empty month can only document gaps.
        void Update() => add.IsEnabled = !model.IsBusy && candidate is not null && extent.SelectedItem is CoverageReviewExtent extentValue && !(extentValue == CoverageReviewExtent.ReferenciasLocalesRevisadas && candidate.Snapshot.References.Count == 0) && consent.IsChecked == true && !string.IsNullOrWhiteSpace(reason.Text);
        // Everything is cleared first, so a failed preparation leaves nothing stale to register. A
        // candidate is prepared only when both a month and an obligation are selected. If the
        // model throws ArgumentException, its message goes to status and the candidate stays null,
        // which keeps the button disabled. Update runs in every case.
        void Refresh() { candidate = null; consent.IsChecked = false; preview.Text = ""; history.ItemsSource = null; detail.Text = ""; cancel.IsEnabled = false; try { history.ItemsSource = model.CoverageReviews().Select(x => new HistoryChoice(x)).ToArray(); if (month.SelectedItem is int reviewMonth && obligation.SelectedItem is CoverageObligation reviewObligation) { candidate = model.PrepareCoverageReview(reviewMonth, reviewObligation); var row = candidate.Snapshot; preview.Text = $"{candidate.Profile.Year}-{reviewMonth:00} · {reviewObligation} · {row.State}\nXML por emisión: {row.XmlIssued}; referencias de flujo: {row.References.Count}. No sumar captura y REP como operaciones distintas.\n" + string.Join("\n", row.References.Select(x => $"{x.Kind} {x.Id} · {x.Date:yyyy-MM-dd} · {x.Currency} · {x.Direction} · anulada {x.Voided} · excluida {x.Excluded}")); if (row.References.Count == 0) preview.Text += "\nSin referencias: sólo puedes documentar faltantes, nunca cero justificado."; } } catch (ArgumentException e) { status.Text = e.Message; } Update(); }
        // Changing the extent or the reason unchecks consent, so a checked box always refers to
        // the extent and text currently shown.
        month.SelectionChanged += (_,_) => Refresh(); obligation.SelectionChanged += (_,_) => Refresh(); extent.SelectionChanged += (_,_) => { consent.IsChecked = false; Update(); }; reason.TextChanged += (_,_) => { consent.IsChecked = false; Update(); };
        consent.Checked += (_,_)=>Update(); consent.Unchecked += (_,_)=>Update();
        // Voiding is offered only while the model is idle and the selected review is not already
        // Anulada. The detail text adds the extent, reason, actor, the round-trip UTC time and the
        // source context hash.
        history.SelectionChanged += (_,_) => { var choice = history.SelectedItem as HistoryChoice; cancel.IsEnabled = !model.IsBusy && choice is not null && choice.Value.State != CoverageReviewState.Anulada; detail.Text = choice is null ? "" : $"{choice.Value.Detail}\n{choice.Value.Review.Extent} · Motivo: {choice.Value.Review.Reason}\nRegistró: {choice.Value.Review.Actor} · UTC {choice.Value.Review.RecordedUtc:O}\nContexto: {choice.Value.Review.Source.ContextSha256}"; };
        // The click re-checks consent, candidate and extent instead of relying on the button
        // state. On success, Refresh drops the used candidate. On failure, consent and candidate
        // are reset, so the user must refresh before registering again.
        add.Click += (_,_) => { if (consent.IsChecked != true || candidate is null || extent.SelectedItem is not CoverageReviewExtent chosen) return; try { model.RegisterCoverageReview(candidate, chosen, reason.Text); status.Text = model.Status; reason.Clear(); Refresh(); } catch (ArgumentException e) { status.Text = e.Message; consent.IsChecked = false; candidate = null; Update(); } };
        // The reason box doubles as the voiding reason. The confirmation dialog defaults to No, so
        // pressing Enter does not void.
        cancel.Click += (_,_) => { if (history.SelectedItem is not HistoryChoice choice || string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Selecciona una revisión y escribe el motivo de anulación."; return; } if (MessageBox.Show(this, "¿Anular esta revisión local? Conservará historial y no modificará CFDI ante SAT.", "Anular revisión", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return; try { model.VoidCoverageReview(choice.Value.Review.Id, reason.Text); status.Text = model.Status; reason.Clear(); Refresh(); } catch (ArgumentException e) { status.Text = e.Message; } };
        refresh.Click += (_,_) => Refresh();
        // Each initial selection raises SelectionChanged and may already trigger a refresh. If
        // model.Month matches no offered month, the month stays unselected and no candidate is
        // prepared.
        month.SelectedItem = model.Month; obligation.SelectedItem = CoverageObligation.Isr; extent.SelectedItem = CoverageReviewExtent.FaltantesDocumentados; Refresh();
    }

    /// <summary>
    /// Wraps a review view so the history combo box displays this ToString text: a two-digit month,
    /// the obligation, the state and the recorded time in universal sortable format.
    /// </summary>
    private sealed record HistoryChoice(CoverageReviewView Value)
    {
        public override string ToString() => $"{Value.Review.Source.Month:00} · {Value.Review.Source.Obligation} · {Value.State} · {Value.Review.RecordedUtc:u}";
    }
}
