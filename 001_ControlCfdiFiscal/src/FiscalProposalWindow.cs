/*
 * A WPF dialog where the user records, reviews and voids pending fiscal treatment proposals for
 * one evidence item, and opens the IVA allocation windows for a selected proposal. The constructor
 * builds the whole layout in code and wires two local functions: Reload refills the source and
 * history lists from the MainViewModel for evidenceId, and Validate decides whether the register
 * button is enabled. Changing the source, treatment or reason unchecks the consent box, so consent
 * always applies to the exact values submitted. Registering and voiding call the model, show
 * model.Status, clear the reason and reload. Errors that arrive as ArgumentException are shown in
 * the status line instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal;

public sealed class FiscalProposalWindow : Window
{
    /// <summary>
    /// Wraps a cash-flow item so the combo box shows it through ToString; the amount uses the
    /// invariant culture so its decimal separator does not depend on the user's locale.
    /// </summary>
    private sealed record SourceChoice(DocumentaryCashFlowItem Item)
    {
        public override string ToString()
            => $"{Item.Direction} · {Item.PaymentDate:yyyy-MM-dd} · {Item.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Item.Currency} · REP {Item.RepUuid}";
    }

    /// <summary>
    /// Pairs a treatment value with the Spanish label the combo box shows.
    /// </summary>
    private sealed record TreatmentChoice(ProposedFiscalTreatment Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Shows state, treatment and the recording time in the universal sortable "u" format.
    /// </summary>
    private sealed record HistoryChoice(FiscalProposalView View)
    {
        public override string ToString()
            => $"{View.State} · {View.Proposal.Treatment} · {View.Proposal.RecordedUtc:u}";
    }

    /// <summary>
    /// evidenceId is not checked here; it goes to the model calls in Reload, whose
    /// ArgumentException is caught and shown.
    /// </summary>
    public FiscalProposalWindow(MainViewModel model, Guid evidenceId)
    {
        ArgumentNullException.ThrowIfNull(model);
        Title = "Propuesta fiscal pendiente · sin cálculo";
        Width = 850;
        Height = 740;
        MinWidth = 540;
        MinHeight = 440;

        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = System.Windows.Media.Brushes.White
        };
        Line(panel, "Borrador de clasificación para PF general 2026. No verifica que pertenezcas al régimen. La determinación normativa, base e impuesto siguen pendientes; aquí no existe aprobación fiscal.");
        Line(panel, "Sólo permite proponer sobre un vínculo manual–REP confirmado del periodo. El importe mostrado es bruto en moneda de factura: no se convierte ni se considera base o impuesto.");

        Line(panel, "Movimiento documental de esta captura");
        var source = new ComboBox { MaxDropDownHeight = 200 };
        panel.Children.Add(source);

        Line(panel, "Tratamiento que propones para revisión");
        var treatment = new ComboBox
        {
            ItemsSource = new[]
            {
                new TreatmentChoice(ProposedFiscalTreatment.IngresoIsr, "Ingreso ISR — propuesta por revisar"),
                new TreatmentChoice(ProposedFiscalTreatment.DeduccionIsr, "Deducción ISR — propuesta por revisar"),
                new TreatmentChoice(ProposedFiscalTreatment.IvaTrasladado, "IVA trasladado — propuesta por revisar"),
                new TreatmentChoice(ProposedFiscalTreatment.IvaAcreditable, "IVA acreditable — propuesta por revisar"),
                new TreatmentChoice(ProposedFiscalTreatment.NoIncluir, "No incluir — propuesta por revisar")
            }
        };
        panel.Children.Add(treatment);

        Line(panel, "Motivo de propuesta o anulación (obligatorio; máximo 500 caracteres; sin contraseñas ni datos bancarios)");
        // The same text box supplies the reason for both proposing and voiding, so a successful
        // action clears it for the next one.
        var reason = new TextBox { MaxLength = 500 };
        panel.Children.Add(reason);

        var consent = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Entiendo que queda pendiente, no autoriza cálculo y guardaré en formato v5, incompatible con versiones anteriores. Conservaré mi respaldo previo.",
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 12, 0, 8)
        };
        panel.Children.Add(consent);
        // Starts disabled; only Validate enables it.
        var add = new Button { Content = "Registrar propuesta pendiente", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(add);

        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10),
            Foreground = System.Windows.Media.Brushes.DarkSlateBlue
        };
        panel.Children.Add(status);

        Line(panel, "Historial — anular conserva la propuesta y NO cancela CFDI");
        var history = new ComboBox { MaxDropDownHeight = 200 };
        panel.Children.Add(history);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(detail);
        var cancel = new Button { Content = "Anular propuesta seleccionada", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(cancel);

        var refresh = new Button { Content = "Actualizar evidencia e historial", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(refresh);
        // The allocation and ledger buttons start disabled and are enabled only by the history
        // selection handler.
        var allocation = new Button { Content = "Preparar asignación IVA temporal (sin guardar ni aprobar)", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(allocation);
        var actions = new StackPanel();
        panel.Children.Add(actions);
        var ledger = new Button { Content = "Historial y anulación de asignaciones IVA v7", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        actions.Children.Add(ledger);
        Line(panel, "Guarda el expediente al cerrar. El respaldo portable conserva propuestas e invalidaciones. Cambios de evidencia retiran la propuesta de revisión actual; volver al dato anterior no la reactiva. No se transfiere nada a la calculadora.");

        // All conditions must hold: the model is not busy, consent is explicitly checked
        // (IsChecked is a nullable bool, so null counts as unchecked), a source and a treatment
        // are selected, and the reason has non-whitespace text. IsBusy is only re-read when one of
        // these handlers runs.
        void Validate()
        {
            add.IsEnabled = !model.IsBusy && consent.IsChecked == true
                && source.SelectedItem is SourceChoice
                && treatment.SelectedItem is TreatmentChoice
                && !string.IsNullOrWhiteSpace(reason.Text);
        }

        void Reload()
        {
            // Clears consent so a confirmation given for the old lists does not carry over to the
            // new ones.
            consent.IsChecked = false;
            // Emptying both lists before the try leaves them empty, not stale, if the model
            // throws.
            source.ItemsSource = null;
            history.ItemsSource = null;
            detail.Text = "";
            try
            {
                source.ItemsSource = model.FiscalProposalSources(evidenceId)
                    .Select(x => new SourceChoice(x))
                    .ToArray();
                // No source is preselected, so the user must choose one.
                source.SelectedIndex = -1;
                history.ItemsSource = model.FiscalProposalsFor(evidenceId)
                    .Select(x => new HistoryChoice(x))
                    .ToArray();
                history.SelectedIndex = -1;
                // The status text is replaced only when there are no sources; otherwise it keeps
                // its last message, such as the model status after registering.
                if (source.Items.Count == 0)
                {
                    status.Text = "Sin vínculo resumible en este periodo. Revisa conciliación y estatus; no demuestra ausencia de pago.";
                }
            }
            catch (ArgumentException ex)
            {
                status.Text = ex.Message;
            }
            // Consent is false at this point, so Validate disables the register button; cancel is
            // disabled because no history entry is selected.
            Validate();
            cancel.IsEnabled = false;
        }

        // Any edit to the inputs withdraws consent, so the user must reconfirm after the last
        // change.
        source.SelectionChanged += (_, _) => { consent.IsChecked = false; Validate(); };
        treatment.SelectionChanged += (_, _) => { consent.IsChecked = false; Validate(); };
        reason.TextChanged += (_, _) => { consent.IsChecked = false; Validate(); };
        consent.Checked += (_, _) => Validate();
        consent.Unchecked += (_, _) => Validate();
        history.SelectionChanged += (_, _) =>
        {
            var selected = history.SelectedItem as HistoryChoice;
            // Cancel is allowed in every state except Anulada.
            cancel.IsEnabled = selected is not null && selected.View.State != FiscalProposalState.Anulada;
            // The ledger only needs an IVA treatment, while allocation also needs
            // PendienteDeRevisionFiscal. A voided IvaAcreditable proposal therefore enables the
            // ledger but neither allocation nor cancel.
            ledger.IsEnabled = !model.IsBusy && selected is not null
                && selected.View.Proposal.Treatment is ProposedFiscalTreatment.IvaTrasladado
                    or ProposedFiscalTreatment.IvaAcreditable;
            allocation.IsEnabled = !model.IsBusy && selected is not null
                && selected.View.State == FiscalProposalState.PendienteDeRevisionFiscal
                && selected.View.Proposal.Treatment is ProposedFiscalTreatment.IvaTrasladado
                    or ProposedFiscalTreatment.IvaAcreditable;
            // Shows the view detail, then the id, reason and actor, with the timestamp in the
            // round-trip "O" format.
            detail.Text = selected is null
                ? ""
                : $"{selected.View.Detail}\nID {selected.View.Proposal.Id} · Motivo: {selected.View.Proposal.Reason}\nResponsable: {selected.View.Proposal.Actor} · UTC {selected.View.Proposal.RecordedUtc:O}";
            if (selected is not null)
            {
                detail.Text += $"\n{FiscalReviewRequirements.Describe(selected.View)}";
            }
        };

        add.Click += (_, _) =>
        {
            // Repeats the consent and selection checks to get the typed selections; the
            // empty-reason case is left to Validate and the model.
            if (consent.IsChecked != true || source.SelectedItem is not SourceChoice selectedSource || treatment.SelectedItem is not TreatmentChoice selectedTreatment)
            {
                return;
            }
            try
            {
                // On success the status comes from the model, and Reload resets the selections and
                // consent.
                model.ProposeFiscalTreatment(selectedSource.Item, selectedTreatment.Value, reason.Text);
                status.Text = model.Status;
                reason.Clear();
                Reload();
            }
            catch (ArgumentException ex)
            {
                status.Text = ex.Message;
                // On failure the inputs stay for correction, but consent is withdrawn so the user
                // must reconfirm before retrying.
                consent.IsChecked = false;
            }
        };

        cancel.Click += (_, _) =>
        {
            if (history.SelectedItem is not HistoryChoice selected)
            {
                return;
            }
            // An empty reason stops the void before the confirmation dialog appears.
            if (string.IsNullOrWhiteSpace(reason.Text))
            {
                status.Text = "Escribe el motivo de anulación.";
                return;
            }
            // The default result is No, so only an explicit Yes continues.
            if (MessageBox.Show(
                    this,
                    "¿Anular esta propuesta? Se conservará con su motivo. No modifica impuestos ni CFDI ante SAT.",
                    "Anulación local",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Voids by proposal id; the reload then shows the new state in the history list.
                model.VoidFiscalProposal(selected.View.Proposal.Id, reason.Text);
                status.Text = model.Status;
                reason.Clear();
                Reload();
            }
            catch (ArgumentException ex)
            {
                status.Text = ex.Message;
            }
        };

        // Refreshing discards the current selections and consent.
        refresh.Click += (_, _) => Reload();
        // Runs after the input handlers are attached, so the initial Validate and cancel state are
        // applied.
        Reload();
        allocation.Click += (_, _) =>
        {
            // IsBusy is checked again here because the button's enabled state was only computed
            // when the history selection last changed.
            if (model.IsBusy || history.SelectedItem is not HistoryChoice selected)
            {
                return;
            }
            // Opens a modal child window owned by this one; the history is not reloaded after it
            // closes.
            new IvaAllocationWindow(model, selected.View.Proposal.Id) { Owner = this }.ShowDialog();
        };
        ledger.Click += (_, _) =>
        {
            if (model.IsBusy || history.SelectedItem is not HistoryChoice selected)
            {
                return;
            }
            // Opens the ledger modally for the selected proposal, with null as the third argument.
            new IvaAllocationLedgerWindow(model, selected.View.Proposal.Id, null) { Owner = this }.ShowDialog();
        };
    }

    /// <summary>
    /// Adds a wrapped text block with vertical spacing; used for every heading and notice in the
    /// panel.
    /// </summary>
    private static void Line(StackPanel panel, string value)
        => panel.Children.Add(new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6)
        });
}
