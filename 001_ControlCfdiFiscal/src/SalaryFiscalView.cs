/*
 * A WPF control that estimates Mexican payroll ISR withholding and IMSS contributions and lays
 * them out as a printable pay receipt. Each (year, month) keeps its own Draft of raw text inputs
 * and flags, so switching context brings back what was typed for that month. Build tears down and
 * recreates every input and result control from the current draft. Recalculate parses the draft
 * text with N, packs it into a SalaryInput through Input, runs SalaryFiscalEngine.Calculate and
 * writes the figures into the registered TextBlocks. While code itself writes to controls, the
 * syncing flag makes every change handler return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ControlCfdiFiscal.ManualCalculators;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed class SalaryFiscalView : UserControl
{
    /// <summary>
    /// Brand is defined here; the other brushes are taken from CalculatorTheme so this view matches
    /// the other calculators.
    /// </summary>
    static readonly Brush Brand = Brush("#0F6B5C"), Ink = CalculatorTheme.Ink, Quiet = CalculatorTheme.Quiet, Line = CalculatorTheme.Line, Panel = CalculatorTheme.Panel, Tint = CalculatorTheme.Tint;
    /// <summary>
    /// All state for one year/month pair. Inputs are kept as the raw text the user typed, keyed by
    /// editor id, and are parsed only when needed by N.
    /// </summary>
    sealed class Draft
    {
        public SalaryPeriod Period;
        public bool Cross, DailyMinimum, OnlyMinimum, Example;
        public ReportIdentity Report { get; } = new();
        public Dictionary<string, string> Values { get; } = [];
        /// <summary>
        /// -1 means no payment month is chosen. 0 picks the first month of a month-crossing period
        /// and 1 picks the next month. Input and Receipt read it only when Cross is set.
        /// </summary>
        public int PayMonth = -1;
    }
    /// <summary>
    /// Each (year, month) key maps to its draft, which lives for as long as the view does.
    /// </summary>
    readonly Dictionary<(int,int), Draft> sessions = [];
    /// <summary>
    /// Replaced by SetContext with the draft for the active year/month.
    /// </summary>
    Draft draft = new();
    /// <summary>
    /// These lookups point at the controls made by the latest Build. Build clears them first so
    /// they never refer to discarded controls.
    /// </summary>
    readonly Dictionary<string, TextBox> editors = [];
    readonly Dictionary<string, TextBlock> amounts = [], inputMessages = [];
    readonly Dictionary<string, Button> buttons = [];
    /// <summary>
    /// These controls are created once and reused across rebuilds. Build detaches them from their
    /// old parent before placing them again.
    /// </summary>
    readonly ComboBox period = new(), paymentMonth = new();
    readonly CheckBox cross = new(), minimum = new(), onlyMinimum = new();
    readonly StackPanel body = new(), isrDetail = new(), imssDetail = new(), monthlyDistribution = new();
    readonly Border isrDetails = new(), imssDetails = new(), leftCard = new(), rightCard = new();
    readonly Grid columns = new(), receiptColumns = new();
    readonly TextBlock status = new(), isrNotice = new(), imssNotice = new(), factor = new();
    readonly StackPanel payMonthPanel = new();
    /// <summary>
    /// Starting values only; the constructor's SetContext call replaces them.
    /// </summary>
    int year = 2026, month = 02;
    /// <summary>
    /// Set while code writes to editors, combo boxes or check boxes. The handlers check it so that
    /// a programmatic change does not write back into the draft, clear the example flag or start a
    /// nested recalculation.
    /// </summary>
    bool syncing;
    /// <summary>
    /// Null until the first Recalculate runs. After that it holds the last engine result, which the
    /// report, copy and share actions read.
    /// </summary>
    public SalaryResult? Result { get; private set; }
    public SalaryFiscalView()
    {
        FontFamily = new FontFamily("Segoe UI"); FontSize = 15; CalculatorTheme.Apply(this); Foreground = Ink; Background = Brush("#EEF2F1");
        // An implicit style makes every TextBlock in this control wrap by default. Result amounts
        // turn wrapping off one by one in Row.
        Style text = new(typeof(TextBlock)); text.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)); Resources[typeof(TextBlock)] = text;
        Content = new Border { Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(18), Padding = new Thickness(0), Child = body, MaxWidth = 1120, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Changing the period resets "dias" to that period's default day count and then
        // recalculates. Set writes under syncing, so the editor's TextChanged handler does not run
        // a second recalculation. Math.Max keeps a cleared selection (-1) from being cast into the
        // enum.
        period.SelectionChanged += (_,_) => { if (syncing) return; draft.Period = (SalaryPeriod)Math.Max(0, period.SelectedIndex); Set("dias", DefaultDays().ToString()); Recalculate(); };
        // A full rebuild is needed because the receipt's identification line shows the payment
        // month.
        paymentMonth.SelectionChanged += (_,_) => { if (!syncing) { draft.PayMonth = paymentMonth.SelectedIndex; Build(); Recalculate(); Responsive(); } };
        cross.Checked += (_,_) => CrossChange(true); cross.Unchecked += (_,_) => CrossChange(false);
        minimum.Checked += (_,_) => MinimumChange(); minimum.Unchecked += (_,_) => MinimumChange(); onlyMinimum.Checked += (_,_) => MinimumChange(); onlyMinimum.Unchecked += (_,_) => MinimumChange(); SizeChanged += (_, _) => Responsive();
        // Creates the first draft and builds the UI, so the control is usable straight after
        // construction.
        SetContext(2026, 2);
    }
    /// <summary>
    /// Parses a "#RRGGBB" string into a SolidColorBrush.
    /// </summary>
    static Brush Brush(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));

    /// <summary>
    /// A monthly period uses the real length of the month, so 2026-02 gives 28 and 2024-02 gives
    /// 29. Every other period takes its default from the engine. The year is clamped to DateTime's
    /// range, but month must already be 1 to 12.
    /// </summary>
    int DefaultDays()
    {
        if (draft.Period != SalaryPeriod.Monthly) return SalaryFiscalEngine.DefaultDays(draft.Period);
        return DateTime.DaysInMonth(Math.Clamp(year, 1, 9999), month);
    }

    /// <summary>
    /// Reuses the stored draft for y/m if one exists. Otherwise it creates one seeded with
    /// defaults, then rebuilds and recalculates for that month.
    /// </summary>
    public void SetContext(int y, int m)
    {
        year = y; month = m;
        if (!sessions.TryGetValue((y, m), out draft!))
        {
            sessions[(y, m)] = draft = new Draft();
            // UMA and minimum wage are seeded from the engine's tables for the chosen year/month.
            // They are written with invariant culture so the decimal point is '.', which is the
            // only form N accepts. "dias" starts at 7 whatever the period is.
            foreach (var kv in new[] { ("sg", ""), ("sbc", ""), ("dias", "7"), ("inc", "0"), ("aus", "0"), ("uma", SalaryFiscalEngine.Uma(y, m).ToString(System.Globalization.CultureInfo.InvariantCulture)), ("smg", SalaryFiscalEngine.Minimum(y).ToString(System.Globalization.CultureInfo.InvariantCulture)), ("pri", ""), ("sd", ""), ("agu", "15"), ("vac", "12"), ("pv", "25"), ("bon", "0.00"), ("gra", "0.00"), ("otr", "0.00"), ("trab", ""), ("patr", ""), ("prev", "0"), ("subprev", "0") }) draft.Values[kv.Item1] = kv.Item2;
        }
        // The order matters: Build creates the controls and the amounts dictionary, Recalculate
        // needs those to exist, and Responsive then arranges the columns built by Build.
        Build(); Recalculate(); Responsive();
    }

    static TextBlock Text(string text, double size = 16, bool bold = false) => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Ink };
    static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Quiet, Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Each button is stored in buttons under its id. Toggle and Helper look buttons up there, so
    /// "b-sbc" must exist before Helper runs.
    /// </summary>
    Button Btn(string id, string text, Action click, bool secondary = false, bool primary = false)
    {
        Button button = new() { Content = text, Height = secondary ? 32 : 36, Margin = new Thickness(0, 0, 9, 7), HorizontalAlignment = HorizontalAlignment.Left, Background = primary ? Brand : Brushes.White, Foreground = primary ? Brushes.White : secondary ? Ink : Brand, BorderBrush = secondary ? Line : Brand };
        AutomationProperties.SetAutomationId(button, id); AutomationProperties.SetName(button, text); button.Click += (_,_) => click(); buttons[id] = button; return button;
    }
    /// <summary>
    /// Makes an editor whose text starts from the draft value for id. Every user edit is written
    /// back to the draft, clears the example flag and triggers a recalculation.
    /// </summary>
    TextBox Edit(string id, string label, double height = 33, double font = 14)
    {
        // Only the worker and employer name fields are left-aligned; all numeric fields align
        // right.
        TextBox box = new() { Text = draft.Values.GetValueOrDefault(id, ""), Height = height, FontSize = font, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = id is "trab" or "patr" ? TextAlignment.Left : TextAlignment.Right, BorderBrush = Line, BorderThickness = new Thickness(1), Background = Brushes.White };
        AutomationProperties.SetAutomationId(box, id); AutomationProperties.SetName(box, label); editors[id] = box;
        if (id is "sg" or "sbc" or "sd" or "smg" or "bon" or "gra" or "otr" or "uma") CalculatorTheme.Money(box, height >= 42, "0.00");
        box.TextChanged += (_,_) => { if (syncing) return; draft.Values[id] = box.Text; draft.Example = false; Recalculate(); };
        // When focus leaves a money field with a valid amount, the text is rewritten as es-MX
        // "N2": comma thousands separators and two decimals. A value that Cent returns as 2281.4
        // therefore shows as "2,281.40", which N can still parse. syncing stops the rewrite from
        // firing TextChanged, so one explicit Recalculate follows. Invalid text is left exactly as
        // typed.
        if (id is "sg" or "sbc" or "sd" or "bon" or "gra" or "otr") box.LostKeyboardFocus += (_,_) => { if (syncing || N(id) is not { } number) return; syncing = true; try { box.Text = SalaryFiscalEngine.Cent(number).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")); draft.Values[id] = box.Text; } finally { syncing = false; } Recalculate(); };
        return box;
    }
    /// <summary>
    /// A label, an editor and a red message line. Recalculate fills the message line through
    /// inputMessages.
    /// </summary>
    StackPanel Field(string id, string label, double height = 33, double font = 14)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(Text(label, 14, true)); panel.Children.Add(Edit(id, label, height, font));
        TextBlock message = Text("", 12); message.Foreground = Brushes.DarkRed; inputMessages[id] = message;
        panel.Children.Add(message);
        return panel;
    }
    Border Card(UIElement content, Thickness? padding = null) => new() { Background = Panel, CornerRadius = new CornerRadius(12), Padding = padding ?? new Thickness(18), Child = content };
    /// <summary>
    /// A label-and-amount row. The amount starts as a dash and is registered in amounts under id so
    /// Value can fill it later.
    /// </summary>
    Grid Row(string label, string id, bool total = false, bool small = false)
    {
        Grid row = new() { Margin = new Thickness(0, small ? 6 : 8, 0, small ? 6 : 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock label1 = Text(label, total ? 17 : 15, total); label1.VerticalAlignment = VerticalAlignment.Center; label1.Margin = new Thickness(0, 0, 12, 0); row.Children.Add(label1);
        TextBlock amount = Text("—", total ? 31 : 27, true); amount.TextWrapping = TextWrapping.NoWrap; amount.HorizontalAlignment = HorizontalAlignment.Right; amount.Foreground = total ? CalculatorTheme.Dark : Ink;
        AutomationProperties.SetAutomationId(amount, id); amounts[id] = amount; Grid.SetColumn(amount, 1); row.Children.Add(amount);
        return row;
    }
    /// <summary>
    /// Rebuilds the whole visual tree from the draft. syncing is held for the entire rebuild so
    /// that setting SelectedIndex, IsChecked and editor text does not fire handlers that would
    /// overwrite the draft.
    /// </summary>
    void Build()
    {
        syncing = true;
        try
        {
            // A WPF element can have only one logical parent, and adding one that is still in
            // another panel throws. The reused controls are therefore removed from their previous
            // panels before being placed again.
            foreach (FrameworkElement element in new FrameworkElement[] { period, paymentMonth, minimum, onlyMinimum, cross, factor, isrNotice, imssNotice, monthlyDistribution, receiptColumns }) if (element.Parent is Panel panel) panel.Children.Remove(element);
            body.Children.Clear(); editors.Clear(); inputMessages.Clear(); amounts.Clear(); buttons.Clear(); isrDetail.Children.Clear(); imssDetail.Children.Clear(); monthlyDistribution.Children.Clear(); payMonthPanel.Children.Clear();
            WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 18) }; actions.Children.Add(Text("Calculadora de impuestos", 26, true)); actions.Children.Add(new Border { Background = Tint, CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(12, 3, 0, 0), Child = Text("Sueldos y salarios", 14, true) });
            // The title row is added only while this control has no logical parent.
            if (Parent is null) body.Children.Add(actions);
            WrapPanel tools = new() { Margin = new Thickness(0, 0, 0, 12) };
            tools.Children.Add(Btn("n-isr", "Desglose del ISR", () => Toggle(isrDetails, "n-isr")));
            tools.Children.Add(Btn("n-imss", "Desglose del IMSS", () => Toggle(imssDetails, "n-imss")));
            tools.Children.Add(Btn("b-ejemplo", "Ver ejemplo", ApplyExample, true));
            tools.Children.Add(Btn("b-limpiar", "Limpiar", Clear, true)); body.Children.Add(tools);
            WrapPanel inputs = new();
            StackPanel periodPanel = new() { Width = 146, Margin = new Thickness(0, 0, 12, 8) }; periodPanel.Children.Add(Text("Periodo de pago", 14, true));
            period.ItemsSource = Enum.GetValues<SalaryPeriod>().Select(SalaryFiscalEngine.PeriodName).ToArray(); period.SelectedIndex = (int)draft.Period; period.Height = 40; period.FontSize = 16; AutomationProperties.SetAutomationId(period, "per"); AutomationProperties.SetName(period, "Periodo de pago"); periodPanel.Children.Add(period);
            inputs.Children.Add(periodPanel);
            foreach ((string id, string label) in new[] { ("dias", "Días del periodo"), ("inc", "Incapacidades (días)"), ("aus", "Ausencias (días)"), ("uma", "UMA diaria"), ("smg", "Salario mínimo"), ("pri", "Prima de riesgo (%)") }) { StackPanel item = Field(id, label); item.Width = id == "pri" ? 146 : 132; item.Margin = new Thickness(0, 0, 12, 8); inputs.Children.Add(item); }
            body.Children.Add(Card(inputs, new Thickness(16, 14, 4, 4)));
            StackPanel daily = new() { Margin = new Thickness(0, 10, 0, 18) };
            minimum.Content = "Percibe cuota diaria igual al salario mínimo (art. 36 LSS)"; minimum.IsChecked = draft.DailyMinimum; minimum.FontSize = 13; minimum.Margin = new Thickness(0, 0, 0, 6); AutomationProperties.SetAutomationId(minimum, "minimum-daily");
            // "Only minimum wage this month" stays disabled unless the daily minimum-wage box is
            // ticked, which matches the rule kept in MinimumChange.
            onlyMinimum.Content = "En el mes únicamente percibió salario mínimo (art. 96 LISR)"; onlyMinimum.IsChecked = draft.OnlyMinimum; onlyMinimum.IsEnabled = draft.DailyMinimum; onlyMinimum.FontSize = 13; onlyMinimum.Margin = new Thickness(0, 0, 0, 8); AutomationProperties.SetAutomationId(onlyMinimum, "minimum-month");
            StackPanel capPanel = new() { Margin = new Thickness(0, 8, 0, 0) }; capPanel.Children.Add(minimum); capPanel.Children.Add(onlyMinimum);
            StackPanel subsidyPanel = Field("subprev", "Subsidio ya aplicado en el mes de pago (0 si no hubo)", 36, 16);
            subsidyPanel.MaxWidth = 370; subsidyPanel.HorizontalAlignment = HorizontalAlignment.Left; capPanel.Children.Add(subsidyPanel);
            TextBlock subsidyWarning = Text("Sin confirmar la excepción se usa la tarifa ordinaria. Revisa ingresos de todo el mes y otros pagos antes de aplicar el subsidio.", 12); subsidyWarning.Foreground = Quiet; capPanel.Children.Add(subsidyWarning);
            daily.Children.Add(new Expander { Header = "Salario mínimo y control del subsidio mensual", Content = capPanel, FontSize = 13 });
            cross.Content = "El periodo de cotización IMSS cruza al mes siguiente"; cross.IsChecked = draft.Cross; cross.FontSize = 13; cross.Margin = new Thickness(0, 8, 0, 8); AutomationProperties.SetAutomationId(cross, "cross-month");
            daily.Children.Add(cross);
            StackPanel distribution = new();
            // "prev" is shared: it is the absences already applied for a single-month period and
            // also for the first segment when the period crosses months.
            StackPanel firstPrevBox = Field("prev", $"Ausencias ya aplicadas en {year}-{month:00} (0 a 7)", 36, 16);
            firstPrevBox.MaxWidth = 370; firstPrevBox.HorizontalAlignment = HorizontalAlignment.Left;
            distribution.Children.Add(firstPrevBox);
            // The year is clamped to 9998 so adding a month cannot leave DateTime's range. For
            // example, 2026-12 gives 2027-01.
            DateTime next = new DateTime(Math.Clamp(year, 1, 9998), month, 1).AddMonths(1);
            monthlyDistribution.Children.Add(Text("Distribuye días e incidencias por mes. Los tramos deben sumar el periodo; no se inventa su reparto.", 12));
            WrapPanel segments = new();
            // The segment field ids are built from a prefix and a mark: d1/i1/f1 for this month
            // and d2/i2/f2 for the next. Only the second segment gets its own "prev2".
            foreach ((string mark, string segmentLabel) in new[] { ("1", $"{year}-{month:00}"), ("2", $"{next.Year}-{next.Month:00}") }) { StackPanel one = new() { Width = 210, Margin = new Thickness(0, 6, 16, 0) }; one.Children.Add(Text(segmentLabel, 14, true)); foreach ((string prefix, string inner) in new[] { ("d", "Días del tramo"), ("i", "Incapacidades del tramo"), ("f", "Ausencias del tramo") }) one.Children.Add(Field(prefix + mark, inner, 36, 16)); if (mark == "2") one.Children.Add(Field("prev2", "Ausencias ya aplicadas (0 a 7)", 36, 16)); segments.Children.Add(one); }
            monthlyDistribution.Children.Add(segments);
            // The second month's UMA is looked up from the engine and shown here, because Input
            // uses that value instead of the typed "uma" for the second segment.
            monthlyDistribution.Children.Add(Text("Segundo mes: UMA diaria " + SalaryFiscalEngine.Money(SalaryFiscalEngine.Uma(next.Year, next.Month)) + ". SBC, salario mínimo y prima capturados se mantienen; si cambian, usa periodos separados.", 12));
            // SelectedIndex -1 leaves the combo empty, matching a draft that has no payment month
            // yet.
            payMonthPanel.Children.Add(Text("Mes de pago para ISR", 14, true)); paymentMonth.ItemsSource = new[] { $"{year}-{month:00}", $"{next.Year}-{next.Month:00}" }; paymentMonth.SelectedIndex = draft.PayMonth; paymentMonth.Height = 36; paymentMonth.MaxWidth = 220; paymentMonth.HorizontalAlignment = HorizontalAlignment.Left; AutomationProperties.SetAutomationId(paymentMonth, "payment-month"); payMonthPanel.Children.Add(paymentMonth);
            monthlyDistribution.Children.Add(payMonthPanel);
            // The per-month breakdown is shown only when the period crosses into the next month.
            // Its Expander also opens by default in that case.
            monthlyDistribution.Visibility = draft.Cross ? Visibility.Visible : Visibility.Collapsed;
            distribution.Children.Add(monthlyDistribution);
            daily.Children.Add(new Expander { Header = "Distribución mensual de incidencias", Content = distribution, IsExpanded = draft.Cross, FontSize = 13 });
            body.Children.Add(daily);
            // The two-column grid is reset on each rebuild. Responsive later decides whether the
            // right card shares the row or drops below.
            columns.Children.Clear(); columns.ColumnDefinitions.Clear(); columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) }); columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            StackPanel left = new(); left.Children.Add(Heading("ISR de sueldos y salarios")); left.Children.Add(Field("sg", "Sueldo gravable del periodo", 46, 21));
            StackPanel isr = new(); isr.Children.Add(Row("ISR a cargo", "i-c", false, true)); isr.Children.Add(Row("(−) Subsidio para el empleo", "i-s", false, true)); isr.Children.Add(Row("ISR a retener", "i-r", true, false)); isrNotice.FontSize = 13; isrNotice.Foreground = Quiet; isr.Children.Add(isrNotice); left.Children.Add(Card(isr));
            leftCard.Child = left;
            StackPanel right = new(); right.Children.Add(Heading("IMSS")); right.Children.Add(Field("sbc", "SBC diario vigente", 46, 21));
            StackPanel helper = new() { Margin = new Thickness(0, 6, 0, 12) }; foreach ((string id, string label) in new[] { ("sd", "Salario diario"), ("agu", "Días de aguinaldo"), ("vac", "Días de vacaciones"), ("pv", "Prima vacacional (%)") }) helper.Children.Add(Field(id, label, 36, 16));
            factor.FontSize = 12; factor.Foreground = Quiet; factor.Margin = new Thickness(0, 0, 0, 6); helper.Children.Add(factor); helper.Children.Add(Btn("b-sbc", "Usar este SBC", UseSbc, true));
            right.Children.Add(new Expander { Header = "Calcular el SBC desde el salario diario", Content = Card(helper, new Thickness(12)), FontSize = 13, Margin = new Thickness(0, 0, 0, 12) });
            StackPanel mensual = new(); foreach ((string label, string id, bool total) in new[] { ("Cuotas IMSS patronales (mensuales)", "m-p", false), ("Cuotas IMSS obrero (mensuales)", "m-o", false), ("Infonavit y RCV patronales (bimestrales)", "m-i", false), ("Cesantía y vejez obrero (bimestral)", "m-c", false), ("Total patrón", "m-tp", true), ("Total obrero", "m-to", true) }) mensual.Children.Add(Row(label, id, total, true));
            imssNotice.FontSize = 13; imssNotice.Foreground = Brush("#6B4400"); imssNotice.Margin = new Thickness(0, 8, 0, 0); mensual.Children.Add(imssNotice);
            right.Children.Add(Card(mensual));
            rightCard.Child = right;
            columns.Children.Add(leftCard); columns.Children.Add(rightCard); body.Children.Add(columns);
            // Both detail panels start collapsed on every rebuild, so any rebuild closes a
            // breakdown the user had opened.
            isrDetails.Background = Panel; isrDetails.CornerRadius = new CornerRadius(12); isrDetails.Padding = new Thickness(18); isrDetails.Margin = new Thickness(0, 20, 0, 0); isrDetails.Child = isrDetail; isrDetails.Visibility = Visibility.Collapsed;
            imssDetails.Background = Panel; imssDetails.CornerRadius = new CornerRadius(12); imssDetails.Padding = new Thickness(18); imssDetails.Margin = new Thickness(0, 20, 0, 0); imssDetails.Child = imssDetail; imssDetails.Visibility = Visibility.Collapsed;
            body.Children.Add(isrDetails); body.Children.Add(imssDetails);
            body.Children.Add(Receipt());
            TextBlock note = Text("Cálculo estimado: confírmalo con tu contador. Recibo informativo sin timbrado. Datos temporales por ejercicio y mes.", 12); note.Foreground = Quiet; note.Margin = new Thickness(0, 16, 0, 5); body.Children.Add(note);
            // The legal note has its own wording for 2025; every other year shows the 2026
            // wording.
            TextBlock legal = Text(year == 2025
                ? "ISR: Anexo 8 RMF 2025 y subsidio del mes de pago (enero $474.95; febrero-diciembre $474.65), sin entrega del excedente. IMSS: días por ramo; afiliación vigente, máximo 7 ausencias por mes y SBC limitado a 25 UMA. Baja, ausencias especiales y salario variable/mixto requieren revisión. Infonavit patronal separado de crédito."
                : "ISR: Anexo 8 RMF 2026 y subsidio del mes de pago (enero $536.21; febrero-diciembre $535.65), sin entrega del excedente. IMSS: días por ramo; afiliación vigente, máximo 7 ausencias por mes y SBC limitado a 25 UMA. Baja, ausencias especiales y salario variable/mixto requieren revisión. Infonavit patronal separado de crédito.", 12); legal.Foreground = Quiet; body.Children.Add(legal);
            status.FontSize = 12; status.Foreground = Brand; status.Margin = new Thickness(0, 8, 0, 0); body.Children.Add(status); AutomationProperties.SetAutomationId(status, "estado");
            AutomationProperties.SetAutomationId(factor, "fi"); AutomationProperties.SetAutomationId(isrNotice, "av-isr"); AutomationProperties.SetAutomationId(imssNotice, "av-imss"); AutomationProperties.SetAutomationId(isrDetails, "det-isr"); AutomationProperties.SetAutomationId(imssDetails, "det-imss");
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Builds the pay receipt. The bonus, gratification and other-deduction editors sit inside it,
    /// so their values reach the ISR base and the deductions through the same draft keys.
    /// </summary>
    Border Receipt()
    {
        StackPanel panel = new(); panel.Children.Add(Heading("Recibo de nómina"));
        WrapPanel headline = new(); foreach ((string id, string label) in new[] { ("trab", "Trabajador"), ("patr", "Patrón") }) { StackPanel item = Field(id, label, 36, 16); item.Width = 270; item.Margin = new Thickness(0, 0, 14, 12); headline.Children.Add(item); } panel.Children.Add(headline);
        // The period line is registered in amounts like the figures, so Recalculate can rewrite
        // its text.
        TextBlock periodText = Text("", 14); amounts["r-per"] = periodText; AutomationProperties.SetAutomationId(periodText, "r-per"); periodText.Margin = new Thickness(0, 0, 0, 12); panel.Children.Add(periodText);
        receiptColumns.Children.Clear(); receiptColumns.ColumnDefinitions.Clear(); receiptColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); receiptColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        StackPanel earnings = new() { Margin = new Thickness(0, 0, 14, 0) }; earnings.Children.Add(Text("Percepciones", 14, true)); earnings.Children.Add(Row("Sueldo base", "r-sb", false, true)); earnings.Children.Add(Row("Subsidio para el empleo a entregar", "r-sub", false, true)); earnings.Children.Add(ReceiptField("bon", "Bonos")); earnings.Children.Add(ReceiptField("gra", "Gratificaciones")); earnings.Children.Add(Row("Total percepciones", "r-tp", false, true)); receiptColumns.Children.Add(earnings);
        StackPanel deductions = new() { Margin = new Thickness(14, 0, 0, 0) }; deductions.Children.Add(Text("Deducciones", 14, true)); deductions.Children.Add(Row("ISR", "r-isr", false, true)); deductions.Children.Add(Row("IMSS", "r-imss", false, true)); deductions.Children.Add(Row("Cesantía y vejez", "r-cv", false, true)); deductions.Children.Add(ReceiptField("otr", "Otras deducciones")); deductions.Children.Add(Row("Total deducciones", "r-td", false, true)); Grid.SetColumn(deductions, 1); receiptColumns.Children.Add(deductions); panel.Children.Add(receiptColumns);
        Border net = new() { Background = Tint, CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 14, 0, 0), Child = Row("Neto pagado", "r-neto", true, false) }; panel.Children.Add(net);
        TextBlock detail = Text("Los bonos y gratificaciones se suman a la base del ISR. Este auxiliar no recalcula el SBC variable/mixto ni vuelve a descontar incidencias del sueldo pagado.", 12); detail.Foreground = Quiet; detail.Margin = new Thickness(0, 10, 0, 0); panel.Children.Add(detail);
        Grid signatures = new() { Margin = new Thickness(0, 34, 0, 18) }; signatures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); signatures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach ((string label, int index) in new[] { ("Firma del trabajador", 0), ("Firma del patrón", 1) }) { TextBlock signature = Text(label, 13); signature.HorizontalAlignment = HorizontalAlignment.Center; Border box = new() { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 6, 0, 0), Margin = new Thickness(index == 0 ? 0 : 20, 0, index == 0 ? 20 : 0, 0), Child = signature }; Grid.SetColumn(box, index); signatures.Children.Add(box); }
        panel.Children.Add(signatures);
        // The payment month is moved to the next month only when the period crosses months and the
        // second month is selected. Otherwise it is the current year/month.
        DateTime pay = new DateTime(Math.Clamp(year, 1, 9998), month, 1).AddMonths(draft.Cross && draft.PayMonth == 1 ? 1 : 0);
        // The period text is passed as a lambda, so it is read from the latest Result when the
        // control asks for it, not when the receipt is built.
        panel.Children.Add(CalculatorReportControls.Identification(draft.Report, $"{SalaryFiscalEngine.PeriodName(draft.Period)} · pago {pay.Year}-{pay.Month:00}", true, draft.Values.GetValueOrDefault("trab", ""), false, () => ReportSnapshot().Period));
        panel.Children.Add(CalculatorReportControls.Actions(ReportSnapshot, () => Window.GetWindow(this)));
        Border result = new() { BorderBrush = Line, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), Padding = new Thickness(22), Margin = new Thickness(0, 22, 0, 0), Child = panel };
        AutomationProperties.SetAutomationId(result, "recibo");
        return result;
    }

    Grid ReceiptField(string id, string label)
    {
        // The label takes the remaining width and the editor a fixed 130 units, which keeps the
        // inline amounts aligned with the Row amounts.
        Grid row = new() { Margin = new Thickness(0, 6, 0, 6) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        TextBlock caption = Text(label, 15); caption.VerticalAlignment = VerticalAlignment.Center; caption.Margin = new Thickness(0, 0, 10, 0); row.Children.Add(caption); TextBox box = Edit(id, label, 36, 16); Grid.SetColumn(box, 1); row.Children.Add(box); return row;
    }
    /// <summary>
    /// Shows or hides a breakdown, records the new state as the button's automation help text and
    /// scrolls the opened panel into view.
    /// </summary>
    void Toggle(Border detail, string id) { detail.Visibility = detail.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; AutomationProperties.SetHelpText(buttons[id], detail.Visibility == Visibility.Visible ? "Abierto" : "Cerrado"); if (detail.Visibility == Visibility.Visible) detail.BringIntoView(); }
    /// <summary>
    /// Returns early until Build has created the column definitions. At 720 units wide or less, the
    /// right card and the deductions column move to a second row and the second column shrinks to
    /// zero. Above that, both stay side by side with a gap margin of 14 up to 900 units and 23
    /// beyond. For example, a width of 800 keeps two columns with 14-unit margins.
    /// </summary>
    void Responsive() { if (columns.ColumnDefinitions.Count == 0) return; bool compact = ActualWidth <= 720; columns.RowDefinitions.Clear(); columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); if (compact) columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); columns.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star); columns.ColumnDefinitions[0].Width = new GridLength(1.1, GridUnitType.Star); Grid.SetColumn(rightCard, compact ? 0 : 1); Grid.SetRow(rightCard, compact ? 1 : 0); leftCard.Margin = compact ? new Thickness(0, 0, 0, 20) : new Thickness(0, 0, ActualWidth <= 900 ? 14 : 23, 0); rightCard.Margin = compact ? new Thickness(0) : new Thickness(ActualWidth <= 900 ? 14 : 23, 0, 0, 0); receiptColumns.RowDefinitions.Clear(); receiptColumns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); if (compact) receiptColumns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); receiptColumns.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star); if (receiptColumns.Children.Count == 2) { Grid.SetColumn(receiptColumns.Children[1], compact ? 0 : 1); Grid.SetRow(receiptColumns.Children[1], compact ? 1 : 0); ((FrameworkElement)receiptColumns.Children[1]).Margin = compact ? new Thickness(0, 18, 0, 0) : new Thickness(14, 0, 0, 0); } }
    decimal? N(string id)
    {
        // Strips "$", "%", spaces and non-breaking spaces, then accepts only plain digits or
        // comma-grouped thousands, with up to six decimals. "$2,281.44" becomes 2281.44, but
        // "2281,44", "1,0000", "-5" and "" return null. Parsed values outside 0 to 1,000,000,000
        // are also rejected.
        string s = draft.Values.GetValueOrDefault(id, "").Trim().Replace("$","").Replace("%","").Replace(" ","").Replace("\u00a0",""); if (!System.Text.RegularExpressions.Regex.IsMatch(s,@"^(?:\d+|\d{1,3}(?:,\d{3})+)(?:\.\d{1,6})?$")) return null; return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal d) && d is >=0 and <=1000000000 ? d : null;
    }
    /// <summary>
    /// Packs the draft into the engine's input. A normal period is one segment built from the main
    /// day fields. A month-crossing period is two segments built from the per-month fields.
    /// </summary>
    SalaryInput Input()
    {
        List<SalarySegment> segments = [];
        DateTime next = new DateTime(Math.Clamp(year, 1, 9998), month, 1).AddMonths(1);
        int payYear=year, payMonth=month;
        // The second segment uses the engine's UMA for the next month and shares the typed minimum
        // wage. PayMonth maps 0 to the current month and 1 to the next month, which also moves
        // payYear, so 2026-12 with option 1 pays in 2027-01. A PayMonth of -1 passes month 0.
        if (draft.Cross) { segments.Add(new SalarySegment(year, month, N("d1"), N("i1"), N("f1"), N("prev"), N("uma"), N("smg"))); segments.Add(new SalarySegment(next.Year, next.Month, N("d2"), N("i2"), N("f2"), N("prev2"), SalaryFiscalEngine.Uma(next.Year, next.Month), N("smg"))); payMonth = draft.PayMonth == 0 ? month : draft.PayMonth == 1 ? next.Month : 0; if (draft.PayMonth == 1) payYear = next.Year; }
        else segments.Add(new SalarySegment(year, month, N("dias"), N("inc"), N("aus"), N("prev"), N("uma"), N("smg")));
        // The main day fields are passed even when segments are used, and unparsable fields are
        // sent as null for the engine to report as pending.
        return new SalaryInput(payYear, payMonth, draft.Period, N("sg"), N("bon"), N("gra"), N("otr"), N("sbc"), N("pri"), N("dias"), N("inc"), N("aus"), draft.DailyMinimum, draft.OnlyMinimum, N("subprev"), draft.Values.GetValueOrDefault("trab",""), draft.Values.GetValueOrDefault("patr",""), draft.Example, Array.AsReadOnly(segments.ToArray()));
    }
    /// <summary>
    /// Writes an engine amount into the registered TextBlock through the engine's money formatting.
    /// </summary>
    void Value(string id, decimal? value) => amounts[id].Text = SalaryFiscalEngine.Money(value);
    void DetailRow(StackPanel panel, string label, string value, bool bold = false)
    {
        Grid row = new() { Margin = new Thickness(0, 4, 0, 4) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock left = Text(label, 14, bold); left.Margin = new Thickness(0, 0, 12, 0); row.Children.Add(left); TextBlock right = Text(value, 14, bold); Grid.SetColumn(right, 1); row.Children.Add(right); panel.Children.Add(row);
    }
    /// <summary>
    /// Runs the engine on the current draft and refreshes every figure, notice and breakdown.
    /// </summary>
    void Recalculate()
    {
        // When licensing refuses to continue after the control has loaded, only the status text
        // changes, and the previous figures stay on screen.
        if (IsLoaded && !LicensingAccess.CanContinueGenericWithoutPrompt()) { status.Text = "La prueba terminó. Tus archivos exportados siguen disponibles."; return; }
        // Skipped during a rebuild or before the first Build, since the amounts dictionary would
        // be empty or half-filled.
        if (syncing || amounts.Count == 0) return;
        Result = SalaryFiscalEngine.Calculate(Input());
        // Marks required inputs. Text that cannot be parsed is flagged, and SBC, days, UMA and
        // minimum wage are also flagged at zero. An empty box reads "Falta dato" and anything else
        // reads "Revisa importe". For example, "0" in "dias" is flagged, while "0" in "sg" is
        // accepted.
        foreach (string id in new[]{"sg","sbc","pri","dias","uma","smg"}) if (editors.TryGetValue(id,out var editor) && inputMessages.TryGetValue(id,out var message)){bool negative=N(id) is {} value && (id is "sbc" or "dias" or "uma" or "smg" ? value <= 0 : false);editor.Background=N(id)==null||negative?CalculatorTheme.Missing:Brushes.White;message.Text=N(id)==null||negative?(editor.Text.Length==0?"Falta dato":"Revisa importe"):"";}
        Value("i-c", Result.Isr?.Gross); Value("i-s", Result.Isr?.AppliedSubsidy); Value("i-r", Result.Isr?.Withheld); Value("m-p", Result.Imss?.EmployerMonthly); Value("m-o", Result.Imss?.WorkerMonthly); Value("m-i", Result.Imss?.EmployerRcvHousing); Value("m-c", Result.Imss?.WorkerCeav); Value("m-tp", Result.Imss?.EmployerTotal); Value("m-to", Result.Imss?.WorkerTotal);
        // Pending ISR messages take priority. Next comes the confirmed minimum-wage exception, and
        // otherwise a general subsidy note is shown.
        isrNotice.Text = Result.IsrPending.Count > 0 ? string.Join(" ", Result.IsrPending) : Result.Isr?.MinimumException == true ? "Art. 96: mes únicamente de salario mínimo confirmado." : "Subsidio estimado sujeto al límite mensual; la diferencia no se entrega.";
        imssNotice.Text = Result.ImssPending.Count > 0 ? string.Join(" ", Result.ImssPending) : Result.Input.DailyMinimum ? "Art. 36: cuota obrera absorbida por el patrón; no se descuenta del recibo." : "Importes del periodo. Días de cotización por ramo disponibles en el desglose.";
        // The receipt always shows zero in the subsidy-to-deliver line.
        Value("r-sb", Result.Input.Salary); Value("r-sub", 0); Value("r-tp", Result.Perceptions); Value("r-isr", Result.Isr?.Withheld); Value("r-imss", Result.Imss?.WorkerMonthly); Value("r-cv", Result.Imss?.WorkerCeav); Value("r-td", Result.Deductions); Value("r-neto", Result.Net); amounts["r-per"].Text = "Periodo: " + SalaryFiscalReport.Period(Result);
        // Without an SBC the IMSS-based deductions cannot be computed, so those lines and the net
        // show a pending message instead of amounts.
        if (Result.Input.Sbc is null) foreach (string id in new[] { "r-imss", "r-cv", "r-td", "r-neto" }) amounts[id].Text = "Pendiente de SBC";
        isrDetail.Children.Clear();
        isrDetail.Children.Add(Heading("Desglose del ISR"));
        if (Result.Isr is { } isr)
        {
            // The ISR steps are listed in calculation order. Only the gross and withheld ISR rows
            // are bold.
            foreach ((string name, decimal amount) in new[] { ("Base gravable (sueldo, bonos y gratificaciones)", isr.Base), ("Límite inferior", isr.Lower), ("Excedente sobre el límite inferior", isr.Excess), ("Impuesto marginal", isr.Marginal), ("(+) Cuota fija", isr.Fixed), ("ISR a cargo", isr.Gross), ("Subsidio mensual de referencia", isr.MonthlySubsidy), ("Subsidio máximo disponible del periodo", isr.MaximumSubsidy), ("Límite de ingresos del periodo", isr.IncomeLimit), ("(−) Subsidio aplicado", isr.AppliedSubsidy), ("ISR a retener", isr.Withheld) }) DetailRow(isrDetail, name, SalaryFiscalEngine.Money(amount), name is "ISR a cargo" or "ISR a retener");
            DetailRow(isrDetail, "Tasa sobre el excedente", SalaryFiscalEngine.Pct(isr.Rate));
        }
        else isrDetail.Children.Add(Text(string.Join(" ", Result.IsrPending), 13));
        imssDetail.Children.Clear();
        imssDetail.Children.Add(Heading("Desglose del IMSS"));
        if (Result.Imss is { } imss)
        {
            // Five proportional columns: concept, employer rate and amount, then worker rate and
            // amount.
            Grid table = new(); foreach (double width in new[] { 2.3, 1, 1.2, 1, 1.2 }) table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            // Appends one auto-height row to the table. The first cell is left-aligned and the
            // numeric cells are right-aligned.
            void Table(string[] cells, bool bold = false) { int row = table.RowDefinitions.Count; table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); for (int c = 0; c < cells.Length; c++) { TextBlock cell = Text(cells[c], 13, bold); cell.TextAlignment = c == 0 ? TextAlignment.Left : TextAlignment.Right; cell.Margin = new Thickness(4, 6, 4, 6); Grid.SetRow(cell, row); Grid.SetColumn(cell, c); table.Children.Add(cell); } }
            Table(new[] { "Concepto", "% patrón", "Patrón", "% obrero", "Obrero" }, true);
            // Monthly IMSS branches come first, then their subtotal, then the RCV/Infonavit rows
            // with their bimonthly subtotal, and finally the grand total.
            foreach (SalaryQuota quota in imss.Rows.Where(r => !r.Rcv)) Table(new[] { quota.Label, quota.EmployerRate, SalaryFiscalEngine.Money(quota.Employer), quota.WorkerRate, SalaryFiscalEngine.Money(quota.Worker) });
            Table(new[] { "Suma IMSS (mensual)", "", SalaryFiscalEngine.Money(imss.EmployerMonthly), "", SalaryFiscalEngine.Money(imss.WorkerMonthly) }, true);
            foreach (SalaryQuota quota in imss.Rows.Where(r => r.Rcv)) Table(new[] { quota.Label, quota.EmployerRate, SalaryFiscalEngine.Money(quota.Employer), quota.WorkerRate, SalaryFiscalEngine.Money(quota.Worker) });
            Table(new[] { "Suma Infonavit y RCV (bimestral)", "", SalaryFiscalEngine.Money(imss.EmployerRcvHousing), "", SalaryFiscalEngine.Money(imss.WorkerCeav) }, true);
            Table(new[] { "Total", "", SalaryFiscalEngine.Money(imss.EmployerTotal), "", SalaryFiscalEngine.Money(imss.WorkerTotal) }, true);
            imssDetail.Children.Add(table);
            // One line per month segment, showing the days behind each group of insurance branches
            // and the SBC and UMA applied in that month.
            foreach (SalaryDays day in imss.Days) imssDetail.Children.Add(Text($"{day.Year}-{day.Month:00}: D {day.Days}, I {day.Incapacity}, F {day.Absence}, P {day.AlreadyApplied}; ausencias aplicadas {day.AppliedAbsence}. E&M/GMP: {day.EmDays}; RT/IV/Guard/CEAV: {day.OtherDays}; Retiro/Infonavit: {day.RetirementDays}. SBC {SalaryFiscalEngine.Money(day.AppliedSbc)} · UMA {SalaryFiscalEngine.Money(day.Uma)}.", 12));
            if (imss.AbsorbedWorker > 0) imssDetail.Children.Add(Text("Cuota obrera absorbida, incluida en patrón: " + SalaryFiscalEngine.Money(imss.AbsorbedWorker), 12, true));
        }
        else imssDetail.Children.Add(Text(string.Join(" ", Result.ImssPending), 13));
        // The SBC helper is refreshed on every pass. The status is cleared unless the example data
        // is still unchanged.
        Helper(); status.Text = draft.Example ? "Ejemplo ficticio · sustituye cantidades y prima de riesgo." : "";
    }
    (decimal factor,decimal sbc)? Helper()
    {
        // All four helper inputs must parse. Otherwise the helper shows a prompt and the button
        // returns to its plain caption. The caption uses buttons["b-sbc"], so Build must already
        // have run.
        decimal? d = N("sd"), a = N("agu"), v = N("vac"), p = N("pv"); if (d is null || a is null || v is null || p is null) { factor.Text = "Captura salario diario y prestaciones del SBC fijo."; buttons["b-sbc"].Content = "Usar este SBC"; return null; }
        // The engine returns the integration factor and the resulting SBC. The factor is shown to
        // four decimals, and the SBC goes into the button caption.
        try { (decimal factor, decimal sbc) item = SalaryFiscalEngine.Integrate(d.Value, a.Value, v.Value, p.Value); factor.Text = "Factor de integración: " + item.factor.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture); buttons["b-sbc"].Content = "Usar SBC: " + SalaryFiscalEngine.Money(item.sbc); return item; }
        catch (ArgumentException error) { factor.Text = error.Message; return null; }
    }
    /// <summary>
    /// Updates the draft and, if the editor exists, its text. syncing stops the editor's
    /// TextChanged from clearing the example flag or recalculating, so callers recalculate when
    /// they need to.
    /// </summary>
    void Set(string id, string value) { draft.Values[id] = value; if (editors.TryGetValue(id, out TextBox? box)) { syncing = true; try { box.Text = value; } finally { syncing = false; } } }
    void UseSbc()
    {
        // The SBC is stored with invariant "0.00" formatting, such as "341.99", so N reads it
        // back. The status is set after Recalculate because Recalculate clears the status at its
        // end.
        if (Helper() is { } item) { Set("sbc", item.sbc.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); draft.Example = false; Recalculate(); status.Text = "SBC aplicado"; }
        else status.Text = "Revisa los datos del auxiliar de SBC.";
    }
    void MinimumChange()
    {
        // OnlyMinimum can be true only together with DailyMinimum. Unticking the daily box also
        // unticks and disables the monthly box, and syncing makes the resulting Unchecked event
        // return early.
        if (syncing) return; draft.DailyMinimum = minimum.IsChecked == true; draft.OnlyMinimum = draft.DailyMinimum && onlyMinimum.IsChecked == true; syncing = true; onlyMinimum.IsEnabled = draft.DailyMinimum; if (!draft.DailyMinimum) onlyMinimum.IsChecked = false; syncing = false; draft.Example = false; Recalculate();
    }
    /// <summary>
    /// Turning month-crossing on or off changes which day fields exist and the receipt's payment
    /// month, so the view is rebuilt.
    /// </summary>
    void CrossChange(bool value) { if (syncing) return; draft.Cross = value; draft.Example = false; Build(); Recalculate(); Responsive(); }
    public void ApplyExample()
    {
        // The example always uses a single weekly period with no minimum-wage flags and no payment
        // month.
        draft.Cross = false; draft.DailyMinimum = false; draft.OnlyMinimum = false; draft.PayMonth = -1; draft.Period = SalaryPeriod.Weekly;
        // UMA and minimum wage come from the engine for the current year/month. The per-segment
        // fields are left as they were.
        foreach ((string id, string value) in new[] { ("sg", "2,281.44"), ("sbc", "341.99"), ("dias", "7"), ("inc", "0"), ("aus", "0"), ("uma", SalaryFiscalEngine.Uma(year, month).ToString(System.Globalization.CultureInfo.InvariantCulture)), ("smg", SalaryFiscalEngine.Minimum(year).ToString(System.Globalization.CultureInfo.InvariantCulture)), ("pri", "1.13065"), ("sd", "325.92"), ("agu", "15"), ("vac", "12"), ("pv", "25"), ("bon", "0.00"), ("gra", "0.00"), ("otr", "0.00"), ("prev", "0"), ("subprev", "0"), ("trab", "Trabajador de ejemplo"), ("patr", "Empresa de ejemplo S.A. de C.V.") }) draft.Values[id] = value;
        // Example is set only after the values are in place. Build writes them to the editors
        // under syncing, so no TextChanged clears the flag.
        draft.Example = true; Build(); Recalculate(); Responsive();
    }
    /// <summary>
    /// Resets the inputs for the current month. Identity and amount fields become blank, counters
    /// and extra amounts become "0", and "dias" returns to the default for the period still
    /// selected.
    /// </summary>
    void Clear()
    {
        foreach (string id in new[] { "sg", "sbc", "pri", "sd", "trab", "patr", "d1", "i1", "f1", "d2", "i2", "f2", "prev2" }) Set(id, "");
        // Focus goes to the salary editor from the new Build, because Build replaced every editor.
        foreach (string id in new[] { "bon", "gra", "otr", "inc", "aus", "prev", "subprev" }) Set(id, "0"); Set("dias", DefaultDays().ToString()); draft.DailyMinimum = false; draft.OnlyMinimum = false; draft.Example = false; draft.PayMonth = -1; draft.Cross = false; Build(); Recalculate(); Responsive(); editors["sg"].Focus();
    }
    /// <summary>
    /// Clipboard access can throw, so any failure is reported in the status line.
    /// </summary>
    void Copy() { try { Clipboard.SetText(SalaryFiscalReport.Text(Result!, false)); status.Text = "Resumen copiado"; } catch (Exception error) { status.Text = "No se pudo copiar: " + error.Message; } }
    /// <summary>
    /// Requires Result to be set, which happens on the first Recalculate after Build.
    /// </summary>
    CalculatorReportSnapshot ReportSnapshot() => CalculatorReportFactory.Salary(Result!, draft.Report);
    /// <summary>
    /// Opens the share URI through the shell. Any failure to start it is shown in the status line.
    /// </summary>
    void WhatsApp() { try { Process.Start(new ProcessStartInfo(SalaryFiscalReport.WhatsAppUri(Result!)) { UseShellExecute = true }); status.Text = "Resumen abierto para compartir"; } catch (Exception error) { status.Text = "No se pudo abrir WhatsApp: " + error.Message; } }
}
