/*
 * Builds a WPF window, entirely in its constructor, for registering an optional draft IVA
 * allocation for one proposal, browsing that proposal's allocation history with a per-record
 * diagnosis, and voiding a selected record. The register and void handlers call the model and then
 * Refresh, which reloads the history and unchecks both consent boxes. UpdateButtons reads the
 * captured draft, the consent boxes, the selection and the reason text to enable or disable the
 * two action buttons. The draft parameter is captured by the handlers and set to null after a
 * successful registration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal;

/// <summary>Registro local, pendiente de aprobación, de asignaciones IVA derivadas de una propuesta; no aprueba periodo ni presenta.</summary>
public sealed class IvaAllocationLedgerWindow : Window
{
    /// <summary>
    /// proposalId limits the history to one proposal and must match the draft's source; a null
    /// draft leaves the window for viewing and voiding only.
    /// </summary>
    public IvaAllocationLedgerWindow(MainViewModel model, Guid proposalId, IvaAllocationPreview? draft = null)
    {
        Title = "Registro de asignaciones IVA · sin aprobación fiscal";
        Width = 900; Height = 780; MinWidth = 540; MinHeight = 420;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };
        Content = scroll;
        Label("Registro pendiente, NO aprobación fiscal. Reserva importes dentro de ESTE expediente, incluso cuando cambie la evidencia. Otros archivos/expedientes NO se comparan. Anular libera la reserva y conserva historial; no cancela CFDI ante SAT.");
        Label("Registrar requiere formato v7, incompatible con versiones antiguas. Conserva respaldo portable previo. El cambio se hace en memoria: después debes GUARDAR el expediente. Guardar como o exportar portable no crean un control global de saldos entre copias.");
        var snapshot = new TextBox { Text = draft?.Describe() ?? "Sin borrador para registrar. Consulta o anula registros existentes; prepara una nueva asignación desde una propuesta IVA pendiente.", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(snapshot);
        var consent = new CheckBox { Content = new TextBlock { Text = "Revisé estas filas y sus fuentes. Acepto registrar sin aprobación, conservar respaldo y usar v7; guardaré el expediente.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(consent);
        var register = new Button { Content = "Registrar filas y reservar sólo en este expediente", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, IsEnabled = false };
        panel.Children.Add(register);
        Label("Historial de esta propuesta (incluye registros anulados o con evidencia cambiada)");
        var history = new ComboBox { MaxDropDownHeight = 160 };
        panel.Children.Add(history);
        var detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(detail);
        Label("Motivo de anulación (máximo 1000 caracteres, sin secretos)");
        var reason = new TextBox { MaxLength = 1000 };
        panel.Children.Add(reason);
        var voidConsent = new CheckBox { Content = new TextBlock { Text = "Confirmo anular el registro seleccionado, liberar su reserva local y conservar su historial. No es una cancelación SAT.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(voidConsent);
        var cancel = new Button { Content = "Anular asignación seleccionada", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, IsEnabled = false };
        panel.Children.Add(cancel);
        var refresh = new Button { Content = "Actualizar historial y comprobar evidencia", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(refresh);
        var status = new TextBlock { Foreground = Brushes.DarkSlateBlue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(status);
        Label("Selecciona un registro para ver producto base×tasa exacto, diferencias y alertas de ajustes. Diferencia no significa XML inválido ni aplica tolerancias SAT. Conciliación/TXT incluye el diagnóstico; TXT no cifrado. No aprueba elegibilidad ni periodo y no alimenta la calculadora.");
        consent.Checked += (_, _) => UpdateButtons(); consent.Unchecked += (_, _) => UpdateButtons();
        voidConsent.Checked += (_, _) => UpdateButtons(); voidConsent.Unchecked += (_, _) => UpdateButtons();
        // Any edit to the reason unchecks the void confirmation, so the user has to confirm again
        // against the final text.
        reason.TextChanged += (_, _) => { voidConsent.IsChecked = false; UpdateButtons(); };
        history.SelectionChanged += (_, _) =>
        {
            voidConsent.IsChecked = false;
            // An ArgumentException from the diagnosis is shown in the detail box instead of
            // escaping the handler.
            try { detail.Text = history.SelectedItem is Choice choice ? model.DiagnoseIvaAllocation(choice.View.Record.Id) : ""; }
            catch (ArgumentException exception) { detail.Text = "Diagnóstico no disponible: " + exception.Message; }
            UpdateButtons();
        };
        register.Click += (_, _) =>
        {
            // Checks the same conditions as UpdateButtons, because IsBusy is read only when the
            // buttons are updated and no handler here follows its changes.
            if (model.IsBusy || draft is null || consent.IsChecked != true) return;
            try
            {
                // A draft from another proposal goes down the same ArgumentException path, so the
                // status shows the message and the consent is reset.
                if (draft.Source.ProposalId != proposalId) throw new ArgumentException("Borrador de otra propuesta.");
                model.RegisterIvaAllocation(draft);
                // Clearing the captured draft makes UpdateButtons, called through Refresh, keep
                // register disabled, so the same draft cannot be registered a second time.
                draft = null;
                snapshot.Text = "Registro agregado a memoria. Guarda el expediente para conservarlo.";
                status.Text = model.Status;
                Refresh();
            }
            catch (ArgumentException exception) { status.Text = exception.Message; consent.IsChecked = false; UpdateButtons(); }
        };
        cancel.Click += (_, _) =>
        {
            if (model.IsBusy || voidConsent.IsChecked != true || history.SelectedItem is not Choice choice) return;
            // reason.Clear raises TextChanged, which also unchecks voidConsent before Refresh
            // reloads the list.
            try { model.VoidIvaAllocation(choice.View.Record.Id, reason.Text); status.Text = model.Status; reason.Clear(); Refresh(); }
            catch (ArgumentException exception) { status.Text = exception.Message; voidConsent.IsChecked = false; UpdateButtons(); }
        };
        refresh.Click += (_, _) => Refresh();
        // The first Refresh fills the history and sets both buttons' starting state.
        Refresh();

        void Label(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });

        void UpdateButtons()
        {
            // Register needs a non-null draft and the checked consent while the model is not busy.
            register.IsEnabled = !model.IsBusy && draft is not null && consent.IsChecked == true;
            // Void needs a selected record that is not Anulada, the checked confirmation and a
            // reason with non-space text; for example, a reason of only spaces keeps the button
            // disabled.
            cancel.IsEnabled = !model.IsBusy && history.SelectedItem is Choice { View.State: not IvaAllocationState.Anulada } && voidConsent.IsChecked == true && !string.IsNullOrWhiteSpace(reason.Text);
        }

        void Refresh()
        {
            // Any refresh may replace or remove the selected row, so the void choice is always explicit again.
            consent.IsChecked = false;
            voidConsent.IsChecked = false;
            // Clearing ItemsSource and the detail first means that if loading throws, no outdated
            // rows or diagnosis are left on screen.
            history.ItemsSource = null; detail.Text = "";
            // ToArray runs the query inside the try, so an ArgumentException raised while
            // enumerating is caught here rather than later during binding.
            try { history.ItemsSource = model.IvaAllocationsFor(proposalId).Select(x => new Choice(x)).ToArray(); }
            catch (ArgumentException exception) { status.Text = exception.Message; }
            UpdateButtons();
        }
    }

    /// <summary>
    /// Wraps a view so the combo box shows its state, its recorded time in the "u" pattern
    /// (yyyy-MM-dd HH:mm:ssZ) and its id.
    /// </summary>
    private sealed record Choice(IvaAllocationView View) { public override string ToString() => $"{View.State} · {View.Record.RecordedUtc:u} · {View.Record.Id}"; }
}
