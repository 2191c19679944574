/*
 * Builds a window in code for recording and reviewing manual payment evidence for one imported
 * invoice. All state lives in MainViewModel: saving calls CaptureManualPayment, voiding calls
 * VoidManualPayment, and the status line then shows model.Status. After each successful change,
 * RefreshHistory re-reads the invoice's evidences from the model. A consent checkbox gates the
 * save button, and any edit to the form clears it, so the user must confirm again after changing
 * anything.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal;

public sealed class ManualPaymentWindow : Window
{
    /// <summary>
    /// Pairs an evidence with its voided flag as read at refresh time. ToString supplies the combo
    /// box text because no item template is set, and it formats the amount with the invariant
    /// culture, so 1234.5 always shows with a dot.
    /// </summary>
    private sealed record Choice(ManualPaymentEvidence Evidence, bool Voided)
    { public override string ToString() => $"{(Voided ? "ANULADA" : "Pendiente")} · {Evidence.PaymentDate:yyyy-MM-dd} · {Evidence.Amount.ToString(CultureInfo.InvariantCulture)} {Evidence.Currency} · {Evidence.Reference}"; }
    public ManualPaymentWindow(MainViewModel model, ImportedDocument invoice)
    {
        ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(invoice);
        // The UUID, hash and currency are read once here and reused by every capture. The currency
        // is always the invoice's own, so the user never chooses one.
        var uuid = invoice.Document.Uuid; var hash = invoice.Sha256; var currency = invoice.Document.Currency;
        Title = "Evidencia manual de cobro/pago · pendiente de conciliación"; Width = 820; Height = 760; MinWidth = 520; MinHeight = 420;
        var panel = new StackPanel { Margin = new Thickness(20) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        void Add(string value) => panel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) });
        // Adds the caption as a label above a length-limited TextBox. It also sets the caption as
        // the box's automation name, so assistive tools can announce the field.
        TextBox Text(string caption, int length) { Add(caption); var box = new TextBox { MaxLength = length, Margin = new Thickness(0, 0, 0, 4) }; AutomationProperties.SetName(box, caption); panel.Children.Add(box); return box; }
        Add($"Factura: {uuid} · Moneda de captura: {currency}");
        Add("Registro manual, no comprobación bancaria. No establece base ISR/IVA, no aprueba deducciones y no se suma a REP automáticamente. Si también existe un REP, ambos pueden describir el mismo pago.");
        Add("No introduzcas contraseñas, números completos de cuenta ni datos innecesarios. La referencia solo identifica tu soporte; no se adjuntan archivos.");
        Add("Fecha efectiva declarada del cobro/pago (puede ser de otro periodo)"); var date = new DatePicker { SelectedDate = DateTime.Today }; panel.Children.Add(date);
        var amount = Text("Importe total del movimiento en moneda de la factura (punto decimal, sin separadores de miles)", 22);
        var reference = Text("Referencia del soporte (obligatoria, hasta 200 caracteres)", 200);
        var note = Text("Nota opcional (hasta 500 caracteres)", 500);
        var consent = new CheckBox { Content = new TextBlock { Text = "Confirmo que es una declaración manual pendiente de conciliación y que debo guardar el expediente.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 12, 0, 8) }; panel.Children.Add(consent);
        var save = new Button { Content = "Registrar evidencia en el expediente", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; panel.Children.Add(save);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12), Foreground = System.Windows.Media.Brushes.DarkSlateBlue }; panel.Children.Add(status);
        Add("Historial de evidencias de esta factura (anular conserva el original y NO cancela el CFDI ante SAT)");
        var history = new ComboBox { MaxDropDownHeight = 240 }; panel.Children.Add(history);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; panel.Children.Add(detail);
        var reason = Text("Motivo para anular una captura incorrecta (obligatorio, hasta 500 caracteres)", 500);
        var remove = new Button { Content = "Anular la evidencia seleccionada (sin borrarla)", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; panel.Children.Add(remove);
        var link = new Button { Content = "Revisar y confirmar vínculo con REP", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0,10,0,4) }; panel.Children.Add(link);
        // Opens the REP decision dialog modally for the selected evidence, whether or not it is
        // voided. Without a selection the click does nothing.
        link.Click += (_, _) => { if (history.SelectedItem is Choice choice) new ManualRepDecisionWindow(model, choice.Evidence){Owner=this}.ShowDialog(); };
        Add("Cambios en memoria hasta pulsar Guardar expediente en la ventana principal. El formato v3 no se abre con versiones anteriores; el respaldo portable conserva estas evidencias.");
        void RefreshHistory()
        {
            // Replaces the list, clears the selection and detail text, and disables voiding, so a
            // stale selection cannot be voided after the list changes.
            history.ItemsSource = model.ManualPaymentsFor(uuid).Select(x => new Choice(x, model.ManualPaymentIsVoided(x.Id))).ToArray(); history.SelectedIndex = -1; detail.Text = "Selecciona una captura para ver su identidad y responsable."; remove.IsEnabled = false;
        }
        // Editing the amount, reference, note or date unchecks consent, and the Unchecked handler
        // then disables save. This keeps the confirmation tied to the values currently shown.
        consent.Checked += (_, _) => save.IsEnabled = true; consent.Unchecked += (_, _) => save.IsEnabled = false; amount.TextChanged += (_, _) => consent.IsChecked = false;
        reference.TextChanged += (_, _) => consent.IsChecked = false; note.TextChanged += (_, _) => consent.IsChecked = false; date.SelectedDateChanged += (_, _) => consent.IsChecked = false;
        save.Click += (_, _) => {
            if (consent.IsChecked != true) return; var d = date.SelectedDate;
            // Only digits and a decimal point are accepted after trimming. "1234.50" parses, while
            // "1,234.50", "-5" and an empty box fail. The date must also be set.
            if (d is not { } day || !decimal.TryParse(amount.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) { status.Text = "Selecciona fecha y captura un importe válido sin separadores de miles."; return; }
            // The time of day is dropped and the kind is set to Unspecified. The reference and
            // note are passed as typed. ArgumentException messages from the model are shown in the
            // status line and the form is left as it was.
            try { model.CaptureManualPayment(uuid, hash, DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), value, currency, reference.Text, note.Text); consent.IsChecked = false; status.Text = model.Status; RefreshHistory(); }
            catch (ArgumentException ex) { status.Text = ex.Message; }
        };
        // Voiding is enabled only for an evidence that is not yet voided, while the REP link
        // accepts any selection. The recorded time uses the round-trip "O" format.
        history.SelectionChanged += (_, _) => { var c = history.SelectedItem as Choice; remove.IsEnabled = c is not null && !c.Voided; link.IsEnabled = c != null; detail.Text = c is null ? "Selecciona una captura." : $"ID {c.Evidence.Id} · Registró {c.Evidence.Actor} · UTC {c.Evidence.RecordedUtc:O}\nNota: {c.Evidence.Note}"; };
        remove.Click += (_, _) => {
            // Checks again that the selection is not voided, because the click could follow a list
            // change.
            if (history.SelectedItem is not Choice { Voided: false } choice) return;
            // A blank or whitespace-only reason is rejected before the confirmation dialog
            // appears.
            if (string.IsNullOrWhiteSpace(reason.Text)) { status.Text = "Indica por qué debe anularse esta captura."; return; }
            // The dialog defaults to No, and any answer other than Yes cancels the void.
            if (MessageBox.Show(this, "¿Anular esta evidencia manual? Se conservará el original y el motivo. No cambia el CFDI ante SAT.", "Confirmar anulación local", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The reason is cleared only after a successful void, so after an error it stays
            // available for a retry.
            try { model.VoidManualPayment(choice.Evidence.Id, reason.Text); status.Text = model.Status; reason.Clear(); RefreshHistory(); }
            catch (ArgumentException ex) { status.Text = ex.Message; }
        };
        // Fills the history once when the window is built, before any capture.
        RefreshHistory();
    }
}
