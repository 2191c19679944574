/*
 * Builds and refreshes the rental (606) preload screen. RefreshRentalDetails fills the income,
 * VAT, payments and payroll panels from paper and result. BuildRentalSummaryQuick moves the
 * property-type and deduction combo boxes into a side pair and writes property changes into the
 * capture, where MapRentalProperty derives the VAT type from them. RefreshRentalAuto recomputes
 * read-only state, enablement and visibility from rentalDetailsOpen, rentalConcept, ActiveXml and
 * IsBusy. BuildRentalPayrollCard adds the payroll card, and the setting and rentalUiSetting flags
 * mark programmatic updates so change handlers skip them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView
{
    private void RefreshRentalDetails()
    {
        // All four panels are cleared first so repeated refreshes do not stack rows; when paper or
        // result is missing they stay empty.
        foreach (StackPanel g in new[] { income, vat, payments, payroll }) g.Children.Clear();
        if (paper is null || result is null) return;
        income.Children.Add(Text("Facturación y flujo separados. PPD por FechaPago; fecha real PUE en decisiones de fuente.", 12));
        // Each table is built only when its button is clicked; Table gets the rows plus a flat
        // list holding each row's source and invoice UUID.
        Button(income, "Ingresos / documentos fuente", () => Table("Ingresos cobrados", paper.Cash.Where(c => c.Direction == "Emitido"), paper.Cash.Where(c => c.Direction == "Emitido").SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid })));
        Button(income, "Gastos recibidos candidatos", () => Table("Gastos pagados", paper.Cash.Where(c => c.Direction == "Recibido"), paper.Cash.Where(c => c.Direction == "Recibido").SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid })));
        // Only metrics whose code starts with "Vat" go to the VAT panel.
        foreach (var b in result.Metrics.Where(x => x.Code.StartsWith("Vat"))) Metric(vat, b);
        // Each cash row's taxes are flattened to one row per tax, copying the parent's UUIDs,
        // period and direction so every tax line points back to its documents.
        Button(vat, "Bases y retenciones XML", () => Table("Impuestos documentales", paper.Cash.SelectMany(c => c.Taxes.Select(t => new { c.SourceUuid, c.InvoiceUuid, c.Period, c.Direction, t.Kind, t.Code, t.Factor, t.Rate, t.Basis, t.Amount })), paper.Cash.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid })));
        // Payment rows are the cash rows whose Source starts with "REP".
        Button(payments, "Ver pagos y facturas vinculadas", () => Table("Pagos por FechaPago", paper.Cash.Where(c => c.Source.StartsWith("REP")), paper.Cash.Where(c => c.Source.StartsWith("REP")).SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid })));
        Button(payroll, "Ver trabajadores y XML nómina", () => Table("Nómina", paper.Payroll, paper.Payroll.Select(c => c.Uuid)));
        income.Children.Add(Text(AllDetails(), 12));
    }

    private void BuildRentalSummaryQuick(Panel top)
    {
        // "RentalMethod" must already be in choices when this runs, since the loop and template
        // code below index it directly and the indexer throws on a missing key.
        InitializeRentalMonth();
        Choice(essential, "RentalPropertyType", "Tipo de inmueble", "Local comercial", "Casa habitación", "Uso mixto / otros");
        var right = new StackPanel();
        var pair = new WrapPanel();
        right.Children.Add(pair);
        foreach (var (name, label) in new[] { ("RentalPropertyType", "Inmueble"), ("RentalMethod", "Deducción") })
        {
            // Both the combo box and its old host are detached before rehosting, because a WPF
            // element can have only one logical parent.
            var field = choices[name]; var parent = (FrameworkElement)field.Parent;
            RentalDetach(field); RentalDetach(parent);
            var box = new StackPanel { Margin = new Thickness(0, 1, 15, 1) };
            box.Children.Add(Text(label, 12));
            field.MinWidth = 210;
            field.MaxWidth = 380;
            box.Children.Add(field);
            pair.Children.Add(box);
        }
        // A TextBlock template binds to the item itself through RentalMethodLabel, so the list
        // shows converted labels while SelectedItem keeps the raw value.
        var methodTemplate = new DataTemplate();
        methodTemplate.VisualTree = new FrameworkElementFactory(typeof(TextBlock));
        methodTemplate.VisualTree.SetBinding(TextBlock.TextProperty, new Binding { Converter = new RentalMethodLabel() });
        choices["RentalMethod"].ItemTemplate = methodTemplate;
        right.Children.Add(rentalResidence);
        right.Children.Add(rentalAutoHint);
        top.Children.Add(right);
        choices["RentalPropertyType"].SelectionChanged += (_, _) =>
        {
            // Changes made while either flag is raised, or with no capture or context, are not
            // stored. Index 0 counts as no selection and is stored as an empty string; the VAT
            // type is then remapped inside the same Mutation.
            if (!setting && !rentalUiSetting && capture != null && context != null)
                Mutation(() =>
                {
                    PreloadCaptureWorkflow.Field(capture, context.Taxpayer.Month, "RentalPropertyType",
                        choices["RentalPropertyType"].SelectedIndex > 0 ? choices["RentalPropertyType"].SelectedItem?.ToString() ?? "" : "", true);
                    MapRentalProperty();
                });
        };
        rentalResidence.Checked += (_, _) => Residence();
        rentalResidence.Unchecked += (_, _) => Residence();
        // The previous flag value is restored rather than cleared, so a caller that already raised
        // setting keeps it raised.
        bool old = setting;
        setting = true;
        xmlMode.IsChecked = true;
        setting = old;
    }

    private void MapRentalProperty()
    {
        if (capture is null || context is null) return;
        string? selected = choices["RentalPropertyType"].SelectedItem?.ToString();
        // Example: "Casa habitación" with the residence box checked gives "Habitación exenta";
        // unchecked, it falls through to "" like a null or unknown selection, and that empty value
        // is written as the VAT type.
        string vat = selected switch
        {
            "Local comercial" => "Gravada",
            "Casa habitación" when rentalResidence.IsChecked == true => "Habitación exenta",
            "Uso mixto / otros" => "Mixta",
            _ => ""
        };
        PreloadCaptureWorkflow.Field(capture, context.Taxpayer.Month, "RentalVatType", vat, true);
    }

    private bool RentalManualAllowed()
    {
        // Manual edits are blocked only for the rental (606) profile with loaded capture and
        // context while XML is active. Every other case allows editing.
        if (profile != PreloadProfile.Rental606 || capture is null || context is null || !ActiveXml) return true;
        // The status line tells the user how to unlock editing, and false lets the caller skip the
        // edit.
        status.Text = "Desmarca Usar XML en detalles para editar importes o aplicar ajustes. Las capturas se conservan.";
        return false;
    }

    private void RefreshRentalAuto()
    {
        // entry is null when either context or capture is missing.
        var entry = context is null ? null : capture?.Period(context.Taxpayer.Month);
        bool xml = ActiveXml;
        foreach (var pair in fields)
        {
            string name = pair.Key;
            pair.Value.IsReadOnly = FieldIsXml(name);
        }
        // Each XML toggle is enabled only with details open on its own concept, when not busy, and
        // when there is no context or Matches() holds; with details closed all three stay visible
        // but disabled.
        xmlMode.IsEnabled = rentalDetailsOpen && rentalConcept == "ISR" && (context is null || Matches()) && !IsBusy;
        ivaXmlMode.IsEnabled = rentalDetailsOpen && rentalConcept == "IVA" && (context is null || Matches()) && !IsBusy;
        xmlMode.Visibility = !rentalDetailsOpen || rentalConcept == "ISR" ? Visibility.Visible : Visibility.Collapsed;
        ivaXmlMode.Visibility = !rentalDetailsOpen || rentalConcept == "IVA" ? Visibility.Visible : Visibility.Collapsed;
        payrollXmlMode.Visibility = !rentalDetailsOpen || rentalConcept == "NOMINA" ? Visibility.Visible : Visibility.Collapsed;
        payrollXmlMode.IsEnabled = rentalDetailsOpen && rentalConcept == "NOMINA" && (context is null || Matches()) && !IsBusy;
        foreach (string name in new[] { "RentalPropertyType", "RentalMethod" })
        {
            choices[name].IsEnabled = Matches() && !IsBusy;
            // With details closed the combo boxes get back the widths set in
            // BuildRentalSummaryQuick.
            if (!rentalDetailsOpen)
            {
                choices[name].MinWidth = 210;
                choices[name].MaxWidth = 380;
            }
        }
        rentalResidence.IsEnabled = Matches() && !IsBusy;
        // rentalUiSetting is raised around the programmatic IsChecked change so handlers that test
        // it, such as the property-type handler, skip it; finally lowers it even on an exception.
        rentalUiSetting = true;
        try
        {
            bool casa = entry?.Choices.GetValueOrDefault("RentalPropertyType") == "Casa habitación";
            rentalResidence.Visibility = casa && (!rentalDetailsOpen || rentalConcept == "IVA") ? Visibility.Visible : Visibility.Collapsed;
            // The box is checked only for "Casa habitación" when RentalResidenceExempt is "Sí" or
            // the VAT type is already "Habitación exenta".
            rentalResidence.IsChecked = casa && (entry?.Choices.GetValueOrDefault("RentalResidenceExempt") == "Sí" || entry?.Choices.GetValueOrDefault("RentalVatType") == "Habitación exenta");
        }
        finally { rentalUiSetting = false; }
        rentalAutoHint.Text = data is null ? "Carga XML y elige inmueble y deducción. Modo XML inicial; importes aún pendientes."
            : xml ? "XML: precarga revisable; faltantes se indican como Sin datos."
            : "Manual: edita los importes; XML y capturas se conservan por separado.";
        foreach (var pair in fields)
        {
            string name = pair.Key;
            FrameworkElement? parent = pair.Value.Parent as FrameworkElement;
            if (parent is null) continue;
            bool payrollIsrField = name is "PayrollSalaryIsr" or "PayrollAssimilatedIsr";
            // Payroll ISR fields are always hidden; with details closed every field is hidden.
            // With details open, Vat-prefixed fields show under IVA and the rest under ISR, except
            // Evidence.
            parent.Visibility = payrollIsrField ? Visibility.Collapsed : rentalDetailsOpen && name != "Evidence"
                && (rentalConcept == "IVA" && name.StartsWith("Vat", StringComparison.Ordinal)
                    || rentalConcept == "ISR" && !name.StartsWith("Vat", StringComparison.Ordinal))
                ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var pair in choices)
        {
            string name = pair.Key;
            ComboBox box = pair.Value;
            if (name is "RentalMethod" or "RentalPropertyType") continue;
            FrameworkElement? parent = box.Parent as FrameworkElement;
            if (parent is null) continue;
            // && binds tighter than ||, so the last clause reads ISR and not Vat-prefixed and not
            // RentalVatType or PayrollApplies; with details closed every other choice stays
            // visible.
            bool relevant = !rentalDetailsOpen || rentalConcept == "NOMINA" && name == "PayrollApplies"
                || rentalConcept == "IVA" && name.StartsWith("Vat")
                || rentalConcept == "IVA" && name == "RentalVatType"
                || rentalConcept == "ISR" && !name.StartsWith("Vat")
                && name is not ("RentalVatType" or "PayrollApplies");
            parent.Visibility = relevant ? Visibility.Visible : Visibility.Collapsed;
        }
        // The PayrollApplies host is hidden afterwards in every case, overriding the relevance
        // result above.
        if (choices.TryGetValue("PayrollApplies", out ComboBox? payrollApply) &&
            payrollApply.Parent is FrameworkElement applyHost)
            applyHost.Visibility = Visibility.Collapsed;

        manualExpander.Visibility = rentalDetailsOpen && rentalConcept == "NOMINA"
            ? Visibility.Collapsed : Visibility.Visible;
        // Only the card registered under the current concept key is shown.
        foreach (var pair in rentalPanels) pair.Value.Visibility = pair.Key == rentalConcept ? Visibility.Visible : Visibility.Collapsed;
        // Tab 0 always stays visible; tabs 1 to 4 are income and expenses, VAT, payments and payroll.
        // With details closed every tab shows, otherwise each tab shows only for its concept, so
        // adding or reordering tabs shifts these index checks.
        for (int index = 1; index < tabs.Items.Count; index++)
        {
            bool incomeTab = index == 1;
            bool vatTab = index == 2;
            bool paymentsTab = index == 3;
            bool payrollTab = index == 4;
            ((TabItem)tabs.Items[index]).Visibility = !rentalDetailsOpen
                || incomeTab && rentalConcept != "NOMINA"
                || vatTab && rentalConcept == "IVA"
                || paymentsTab && rentalConcept != "NOMINA"
                || payrollTab && rentalConcept == "NOMINA"
                ? Visibility.Visible : Visibility.Collapsed;
        }
        if (rentalControls is not null)
        {
            // Children are addressed by position: the first shows for IVA, the second for any
            // concept except NOMINA, the third for ISR, so at least three children are required.
            rentalControls.Children[0].Visibility = rentalConcept == "IVA" ? Visibility.Visible : Visibility.Collapsed;
            rentalControls.Children[1].Visibility = rentalConcept != "NOMINA" ? Visibility.Visible : Visibility.Collapsed;
            rentalControls.Children[2].Visibility = rentalConcept == "ISR" ? Visibility.Visible : Visibility.Collapsed;
        }
        // Hidden keeps the note's layout space, unlike Collapsed.
        if (rentalNote is not null) rentalNote.Visibility = rentalConcept == "NOMINA" ? Visibility.Hidden : Visibility.Visible;
        if (rentalBody is not null) RentalLayout();
    }

    private void BuildRentalPayrollCard()
    {
        var (card, panel) = RentalCard("ISR retenido por salarios", out var _);
        // Registered under "NOMINA" so RefreshRentalAuto shows it only for that concept;
        // rentalCards must already exist.
        rentalPanels["NOMINA"] = card;
        rentalCards!.Children.Add(card);
        RentalAddRow(panel, "PayrollWorkers", "Trabajadores distintos en CFDI cargados", false, null);
        RentalAddRow(panel, "PayrollCfdiCount", "CFDI nómina del periodo", true, null);
        RentalAddRow(panel, "PayrollGross", "Pagos de sueldos y asimilados (gravado + exento)", true, null);
        RentalAddRow(panel, "PayrollExemptConsidered", "Pagos exentos", true, null);
        // These two rows pass their own key as the last argument while the others pass null;
        // RefreshRentalAuto always collapses the hosts of fields with these names.
        RentalAddRow(panel, "PayrollSalaryIsr", "ISR retenido por salarios considerado", true, "PayrollSalaryIsr");
        RentalAddRow(panel, "PayrollAssimilatedIsr", "ISR retenido por asimilados · separado", true, "PayrollAssimilatedIsr");
        RentalTotal(panel, "PayrollPay", "ISR retenido por salarios");
        Button(panel, "Ver trabajadores y CFDI", () =>
        {
            if (paper is null) return;
            // Undated rows are kept; dated rows need only a matching month, so with Taxpayer.Month
            // 3 a row dated March of any year passes.
            var rows = paper.Payroll.Where(row => !row.Date.HasValue || row.Date.Value.Month == context!.Taxpayer.Month);
            Table("Nómina emitida por FechaPago", rows, rows.Select(row => row.Uuid));
        });
        Button(panel, "Ver identidad / CURP en XML", () =>
        {
            if (paper is null) return;
            // The UUIDs come from the same month filter as the table above; identities are kept
            // only when their UUID is in the set, which is also passed as the UUID list.
            HashSet<string> ids = paper.Payroll.Where(row => !row.Date.HasValue || row.Date.Value.Month == context!.Taxpayer.Month).Select(row => row.Uuid).ToHashSet();
            Table("Identidad de trabajadores en XML", paper.PayrollIdentities().Where(row => ids.Contains(row.Uuid)), ids);
        });
        // Kept in a field so the footer text can be set after the card is built.
        rentalPayrollFoot = Text("", 12);
        panel.Children.Add(rentalPayrollFoot);
    }
}
