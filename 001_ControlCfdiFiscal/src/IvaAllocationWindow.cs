/*
 * Builds a WPF window, entirely in code, where the user assembles a temporary list of IVA
 * allocation rows for one proposal, has the view model check them, previews them as text, or
 * passes them to a separate ledger window. Refresh loads a context from model.PrepareIvaAllocation
 * and discards all rows. Each handler ends by calling Update, which recomputes which buttons are
 * enabled. A new row is kept only if the view model accepts it together with every row already
 * added. Changing the candidate, any text box or the row list clears the consent checkbox, and the
 * rows exist only in a local list that is lost when the window closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.ViewModels;

namespace ControlCfdiFiscal;

public sealed class IvaAllocationWindow : Window
{
    /// <summary>
    /// Pairs a checked line with its concept number for display; the ListBox shows ToString because
    /// no item template is set.
    /// </summary>
    private sealed record LineChoice(IvaAllocationLine Line, int Concept)
    {
        /// <summary>
        /// Invariant culture keeps a period as the decimal separator, matching the entry prompts.
        /// </summary>
        public override string ToString()
            => $"Concepto {Concept} · base propuesta {Line.ProposedBase.ToString(CultureInfo.InvariantCulture)} · impuesto propuesto {Line.ProposedTax.ToString(CultureInfo.InvariantCulture)}";
    }

    public IvaAllocationWindow(MainViewModel model, Guid proposalId)
    {
        Title = "Preparar asignación IVA · borrador temporal";
        Width = 880;
        Height = 780;
        MinWidth = 540;
        MinHeight = 420;
        var panel = new StackPanel { Margin = new Thickness(20) };
        // The ScrollViewer keeps the long column of controls reachable when the window is shrunk
        // toward MinHeight 420.
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        Content = scroll;
        // Note is a local function declared further down, which C# allows to be called here; each
        // call appends immediately, so call order sets the on-screen order of notes, inputs and
        // buttons.
        Note("BORRADOR TEMPORAL. Sólo traslados IVA con factor Tasa, incluida tasa cero, de propuesta pendiente ligada a REP. No guarda decisiones en el expediente, no reserva importes entre pagos/borradores ni habilita cálculo.");
        Note("Elige un candidato documental. Coincidir en tasa no acredita procedencia. No se aplica reparto proporcional ni conversión de moneda.");
        var candidates = new ComboBox { MaxDropDownHeight = 180 };
        panel.Children.Add(candidates);
        var limits = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(limits);
        var basis = Entry("Base propuesta (punto decimal, hasta 6 decimales)", 25);
        var tax = Entry("Impuesto propuesto (punto decimal, hasta 6 decimales)", 25);
        var criterion = Entry("Criterio de asignación declarado (no comprobado)", 1000);
        var foundation = Entry("Soporte/fundamento declarado (no comprobado; sin secretos)", 1000);
        var consent = new CheckBox { Margin = new Thickness(0, 10, 0, 10), Content = new TextBlock { Text = "Entiendo que es temporal, se descarta al cerrar y no equivale a aprobación. Los límites sólo consideran estas filas, no otros pagos. No se comprueba base×tasa.", TextWrapping = TextWrapping.Wrap } };
        panel.Children.Add(consent);
        var add = new Button { Content = "Añadir renglón al borrador temporal", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(add);
        var rows = new ListBox { Height = 100 };
        panel.Children.Add(rows);
        var remove = new Button { Content = "Retirar renglón seleccionado", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(remove);
        var preview = new Button { Content = "Comprobar y abrir borrador (permite copia TXT)", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(preview);
        var restart = new Button { Content = "Actualizar candidatos y descartar todas las filas", HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(restart);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateBlue, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(status);
        Note("Este borrador se descarta al cerrar. Para conservar una instantánea, usa el registro v7 separado con consentimiento; sólo entonces reserva importes en este expediente. El TXT es copia no reimportable, SIN CIFRAR y sin aprobación fiscal.");

        var registerPanel = new StackPanel();
        panel.Children.Add(registerPanel);
        var register = new Button { Content = "Revisar registro v7 de estas filas (sin aprobación)", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        registerPanel.Children.Add(register);

        // While context is null, Update keeps add, preview and register disabled.
        IvaAllocationContext? context = null;
        var lines = new List<LineChoice>();

        void Note(string value)
            => panel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        TextBox Entry(string label, int length) { Note(label); var box = new TextBox { MaxLength = length, Tag = label }; panel.Children.Add(box); return box; }
        void Update()
        {
            // Base must parse and be greater than zero, but tax only has to parse, so a zero tax
            // passes this check, as a tasa cero row would need.
            add.IsEnabled = !model.IsBusy && context is not null && candidates.SelectedItem is IvaAllocationCandidate && IvaAllocationPreparation.TryAmount(basis.Text, out var baseAmount) && baseAmount > 0m && IvaAllocationPreparation.TryAmount(tax.Text, out _) && !string.IsNullOrWhiteSpace(criterion.Text) && !string.IsNullOrWhiteSpace(foundation.Text) && consent.IsChecked == true;
            preview.IsEnabled = !model.IsBusy && context is not null && lines.Count > 0;
            register.IsEnabled = preview.IsEnabled;
            // Remove depends only on a row being selected, not on context or busy state.
            remove.IsEnabled = rows.SelectedItem is not null;
        }
        void Refresh()
        {
            // Everything is cleared before calling the model, so a failed preparation leaves an
            // empty window rather than stale rows.
            context = null;
            consent.IsChecked = false;
            candidates.ItemsSource = null;
            lines.Clear();
            rows.ItemsSource = null;
            limits.Text = "";
            try
            {
                context = model.PrepareIvaAllocation(proposalId);
                candidates.ItemsSource = context.Candidates;
                status.Text = context.Candidates.Count == 0
                    ? "Sin candidatos del alcance: revisa impuestos declarados y fuente. No significa IVA cero."
                    : $"{context.Currency} · {context.Candidates.Count} candidatos. Contexto {context.ContextSha256}.";
            }
            catch (ArgumentException error)
            {
                // Only ArgumentException is caught here; context stays null, so the action buttons
                // stay disabled.
                status.Text = error.Message;
            }
            Update();
        }
        candidates.SelectionChanged += (_, _) =>
        {
            // Switching candidate withdraws consent and shows that candidate's original concept
            // and DR limits, or clears them when nothing is selected.
            consent.IsChecked = false;
            limits.Text = candidates.SelectedItem is IvaAllocationCandidate candidate
                ? $"Límites originales, NO saldos disponibles de otras parcialidades: concepto base {candidate.ConceptBase.ToString(CultureInfo.InvariantCulture)}, impuesto {candidate.ConceptTax.ToString(CultureInfo.InvariantCulture)}; DR base {candidate.RepBase.ToString(CultureInfo.InvariantCulture)}, impuesto {candidate.RepTax.ToString(CultureInfo.InvariantCulture)} {context?.Currency}."
                : "";
            Update();
        };
        foreach (var box in new[] { basis, tax, criterion, foundation })
            box.TextChanged += (_, _) => { consent.IsChecked = false; Update(); };
        consent.Checked += (_, _) => Update();
        consent.Unchecked += (_, _) => Update();
        rows.SelectionChanged += (_, _) => Update();
        add.Click += (_, _) =>
        {
            // The guards repeat Update's checks because the handler can still run with stale
            // input; it returns silently instead of reporting.
            if (context is null || consent.IsChecked != true || candidates.SelectedItem is not IvaAllocationCandidate candidate || !IvaAllocationPreparation.TryAmount(basis.Text, out var baseAmount) || !IvaAllocationPreparation.TryAmount(tax.Text, out var taxAmount)) return;
            try
            {
                var line = new IvaAllocationLine(candidate.Key, baseAmount, taxAmount, criterion.Text, foundation.Text);
                // The view model validates the existing lines plus the new one as a set; the last
                // entry of the result ([^1]) is stored as the new row, not the raw input.
                var checkedPreview = model.PreviewIvaAllocation(context, lines.Select(x => x.Line).Append(line));
                lines.Add(new LineChoice(checkedPreview.Lines[^1], candidate.ConceptNumber));
                // A fresh array is assigned because List<T> raises no change notifications, so the
                // ListBox would not redraw otherwise.
                rows.ItemsSource = lines.ToArray();
                status.Text = "Renglón temporal añadido; no guardado ni aprobado.";
                // Consent is cleared after each successful add, forcing a new confirmation before
                // the next row.
                consent.IsChecked = false;
                Update();
            }
            catch (ArgumentException error) { status.Text = error.Message; consent.IsChecked = false; Update(); }
        };
        remove.Click += (_, _) =>
        {
            if (rows.SelectedItem is not LineChoice selected) return;
            // Removing a row does not re-run the check; the remaining rows are checked again when
            // preview or register is used.
            lines.Remove(selected); rows.ItemsSource = lines.ToArray(); consent.IsChecked = false; Update();
        };
        preview.Click += (_, _) =>
        {
            if (context is null) return;
            try
            {
                // The whole current row list is checked again before the text view opens.
                var result = model.PreviewIvaAllocation(context, lines.Select(x => x.Line)); new PaymentReconciliationWindow(result.Describe(), false, true) { Owner = this }.ShowDialog();
            }
            catch (ArgumentException error) { status.Text = error.Message; context = null; Update(); }
        };
        register.Click += (_, _) =>
        {
            if (model.IsBusy || context is null) return;
            try
            {
                // The preview is rebuilt from the current rows so the ledger window receives the
                // checked result.
                var result = model.PreviewIvaAllocation(context, lines.Select(x => x.Line));
                new IvaAllocationLedgerWindow(model, proposalId, result) { Owner = this }.ShowDialog();
                // This status is set after the ledger dialog closes, whatever the user did there.
                status.Text = "Revisa el historial v7 y guarda el expediente si registraste cambios. Estas filas siguen siendo una copia temporal.";
            }
            catch (ArgumentException error) { status.Text = error.Message; context = null; Update(); }
        };
        restart.Click += (_, _) => Refresh();
        // The first load runs after every handler is attached, so its Update call sees fully wired
        // controls.
        Refresh();
    }
}
