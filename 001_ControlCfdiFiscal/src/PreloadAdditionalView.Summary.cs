using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView
{
    /// <summary>
    /// Redraws the summary (one card per concept, the total, state taxes and the integration
    /// tabs) and then whichever detail layout is open. Shared controls are placed in the summary
    /// only while no detail layout holds them.
    /// </summary>
    private void Refresh()
    {
        summary.Children.Clear();
        var cards = new UniformGrid { Columns = 3, Rows = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var owner = new CardsContext { cards = cards, view = this };
        cards.SizeChanged += owner.ResizeColumns;
        summary.Children.Add(cards);
        foreach (var code in new[] { "ISR", "NOMINA", "IVA" }) SummaryCard(cards, owner, code);
        // A pending concept keeps the total pending; it is never read as zero.
        summary.Children.Add(Text("Total · estimación revisable: " + Money(result is null ? null : PreloadBookPresentation.Total(result)), 19));
        summary.Children.Add(stateTaxes.StatusPanel);
        stateTaxes.Refresh();
        if (!profileDetailsOpen && !rentalDetailsOpen)
            foreach (var item in new FrameworkElement[] { essentialExpander, manualExpander }) { RentalDetach(item); summary.Children.Add(item); }
        summaryRules.Text = result is null ? "Carga XML: sin resultados. Faltantes no son cero." : string.Join("\n", result.Warnings) + "\nReglas: " + result.Rules;
        RentalDetach(summaryIntegration);
        summary.Children.Add(summaryIntegration);
        if (profile == PreloadProfile.Rental606) RefreshRentalDetails();
        else RefreshProfileTabs(owner);
        RefreshDetailAvailability();
        if (profileDetailsOpen) RefreshProfileDetails();
        RefreshRequiredInputs();
    }

    private void SummaryCard(Panel cards, CardsContext owner, string code)
    {
        var concept = result?.Concepts.SingleOrDefault(c => c.Code == code);
        var title = code == "NOMINA" ? "ISR retenido por salarios" : code == "IVA" ? "IVA del mes" : "ISR · " + PreloadContext.Label(profile);
        var box = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(174, 198, 238)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), MinHeight = 157, Margin = new Thickness(0, 0, 7, 6) };
        var outer = new DockPanel { Margin = new Thickness(9, 7, 9, 7), LastChildFill = true };
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        outer.Children.Add(bottom);
        var body = new StackPanel();
        outer.Children.Add(body);
        body.Children.Add(new TextBlock { Text = title, FontSize = 15, TextWrapping = TextWrapping.Wrap, MinHeight = 38 });
        StackPanel? presence = null;
        if (code == "NOMINA")
        {
            // The guard goes above the amount and the rest of the presence panel below the note.
            presence = (StackPanel)PayrollPresenceUi.Build(payrollPresence ?? new(), Matches() && !IsBusy, PayrollHasEvidence(),
                owner.SetPayrollPresence, owner.ClearPayrollPresence, OpenPayrollPending);
            var guard = presence.Children[0];
            presence.Children.RemoveAt(0);
            body.Children.Add(guard);
        }
        var value = concept is null || result is null || !Matches() ? null : PreloadBookPresentation.ConceptValue(result, concept);
        body.Children.Add(new TextBlock { Text = Money(concept is not null && concept.Favor > 0 ? concept.Favor : value), FontSize = 23, Margin = new Thickness(0, 2, 0, 3) });
        body.Children.Add(new TextBlock
        {
            Text = concept is null ? "Carga XML para obtener una precarga revisable." : concept.Favor > 0 ? "Saldo a favor · " + concept.State : concept.State,
            FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 3)
        });
        if (presence is not null) body.Children.Add(presence);
        if (concept is not null && result is not null)
        {
            var card = new ConceptCardContext { concept = concept, owner = owner };
            // Each missing field is a link that opens the concept and focuses the control.
            foreach (var needed in result.MissingFields.Where(card.Matches).Take(4))
            {
                var missing = new MissingFieldContext { needed = needed, card = card };
                var link = Button(body, "Falta: " + needed.Key, missing.Complete);
                link.Foreground = Brushes.Firebrick; link.Background = Brushes.White; link.BorderThickness = new Thickness(0); link.FontSize = 12;
            }
            Button(bottom, "Ver detalles", card.OpenDetails);
        }
        else Button(bottom, "Ver detalles", () => { if (profile == PreloadProfile.Rental606) OpenRentalDetails(code); else OpenProfileDetails(code); });
        box.Child = outer;
        cards.Children.Add(box);
    }

    /// <summary>The integration tabs of the profile summary: source lists and each concept's metrics.</summary>
    private void RefreshProfileTabs(CardsContext owner)
    {
        foreach (var panel in new[] { income, vat, payments, payroll }) panel.Children.Clear();
        if (paper is null || result is null) return;
        Button(income, "Ingresos cobrados", owner.ShowIncome);
        Button(income, "Gastos pagados", owner.ShowExpenses);
        if (profile == PreloadProfile.Platform625) Button(income, "Servicios plataformas", owner.ShowPlatformServices);
        foreach (var metric in result.Metrics.Where(m => !m.Code.StartsWith("Vat", StringComparison.Ordinal) && !m.Code.StartsWith("Payroll", StringComparison.Ordinal) && !m.Code.StartsWith("Platform", StringComparison.Ordinal)))
            Metric(income, metric);
        Button(vat, "Desglose documental impuestos", owner.ShowTaxBreakdown);
        foreach (var metric in result.Metrics.Where(m => m.Code.StartsWith("Vat", StringComparison.Ordinal) || m.Code.StartsWith("Platform", StringComparison.Ordinal))) Metric(vat, metric);
        Button(payments, "Pagos por FechaPago", owner.ShowPaymentsByDate);
        Button(payroll, "Nómina", owner.ShowPayroll);
        foreach (var metric in result.Metrics.Where(m => m.Code.StartsWith("Payroll", StringComparison.Ordinal))) Metric(payroll, metric);
        income.Children.Add(Text(AllDetails(), 12));
    }

    /// <summary>
    /// Row count, distinct UUIDs and the sum of effective amounts; a row without an effective
    /// amount leaves the sum pending.
    /// </summary>
    private static string RowSummary(ConceptExcel601.Row[] rows) =>
        rows.Length + " filas · " + rows.Select(x => x.UUID).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count() + " UUID · "
        + (rows.Any(x => x.Efectivo is null) ? "suma pendiente" : Money(rows.Sum(x => x.Efectivo!.Value)));

    /// <summary>One clipboard cell: invariant amounts with two decimals, no tabs or line breaks.</summary>
    private static string CellText(object? value) => PrecargaFiscalView.CleanCell(value!);

    /// <summary>Support text is required for balances and excesses; it is kept trimmed.</summary>
    private static string Support(string text, string label) =>
        string.IsNullOrWhiteSpace(text) ? throw new ArgumentException(label + " obligatorio.") : text.Trim();

    /// <summary>
    /// Keeps the calculation records (VatCredits, RentalExcess) in step with the lots the screen
    /// edits. Records without a lot (older files) become lots first, so nothing is lost; each lot
    /// then rewrites its record, with the current month's application replacing any earlier one for
    /// that month.
    /// </summary>
    private static void NormalizeVat(PreloadYearCapture capture)
    {
        foreach (var credit in capture.VatCredits.Where(c => !capture.VatCreditLots.Any(l => l.Origin == c.OriginPeriod)))
            capture.VatCreditLots.Add(new PreloadVatCreditLot { Origin = credit.OriginPeriod, Amount = credit.DeclaredAmount, AppliedBeforeYear = credit.PreviouslyApplied, RefundRequested = credit.RefundRequested, Support = credit.Support, Status = "Registrado" });
        capture.VatCredits = capture.VatCreditLots.Select(lot =>
        {
            if (lot.Status.Length == 0) lot.Status = "Registrado";
            var previous = capture.VatCredits.FirstOrDefault(c => c.OriginPeriod == lot.Origin);
            var month = CurrentMonth(lot.Current, capture.Year);
            var applications = (previous?.Applications ?? []).Where(a => a.Month != month).ToList();
            if (month > 0 && lot.AmountApplied > 0) applications.Add(new PreloadVatAllocation(month, lot.AmountApplied));
            return new PreloadVatCredit(previous?.Id ?? Guid.NewGuid(), lot.Origin, lot.Amount, lot.AppliedBeforeYear, lot.RefundRequested, lot.Support, applications.OrderBy(a => a.Month).ToArray());
        }).ToList();
        foreach (var excess in capture.RentalExcess.Where(c => !capture.RentalCarryforwards.Any(l => l.Origin == c.OriginPeriod)))
            capture.RentalCarryforwards.Add(new PreloadRentalCarryforward { Origin = excess.OriginPeriod, Amount = excess.Amount, Support = excess.Support, Status = "Registrado" });
        capture.RentalExcess = capture.RentalCarryforwards.Select(lot =>
        {
            var previous = capture.RentalExcess.FirstOrDefault(c => c.OriginPeriod == lot.Origin);
            var month = CurrentMonth(lot.Current, capture.Year);
            var applications = (previous?.Applications ?? []).Where(a => a.Month != month).ToList();
            // An applicable excess is offered whole to its month; the calculation takes only what
            // the month's income allows.
            if (month > 0 && lot.Status == "Aplicable") applications.Add(new PreloadVatAllocation(month, Math.Max(0m, lot.Amount - applications.Sum(a => a.Amount))));
            return new PreloadRentalExcess(previous?.Id ?? Guid.NewGuid(), lot.Origin, lot.Amount, lot.Support, applications.OrderBy(a => a.Month).ToArray());
        }).ToList();
    }

    /// <summary>Month of a "yyyy-MM" period of the capture's year, or 0.</summary>
    private static int CurrentMonth(string period, int year) =>
        DateTime.TryParseExact(period, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) && at.Year == year ? at.Month : 0;
}
