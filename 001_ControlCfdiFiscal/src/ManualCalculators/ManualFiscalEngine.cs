/*
 * Turns manually captured amounts into a monthly or quarterly ISR and VAT calculation for several
 * taxpayer regimes. ChoiceFields and Fields decide, from the regime and the choices already made
 * in the draft, which options and amounts the user must capture. Calculate calls them again,
 * parses each captured text with Parse, and computes a tax only once no shared or tax-specific
 * item is pending. Platform and rental regimes go through SpecificChoices and SpecificFields, so
 * their field keys must match what Calculate reads through its v lookup. Money results go through
 * Cent before they are shown or compared.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Platforms;

namespace ControlCfdiFiscal.ManualCalculators
{
    /// <summary>ISR and retained IVA of Monthly Tax Return derived from every manual capture.</summary>
    public static class ManualFiscalEngine
    {
        /// <summary>
        /// Appended after the legal references in the source text of each result Calculate returns.
        /// </summary>
        public const string Version = "Control CFDI Integral · Otros negocios y periodos";
        /// <summary>
        /// Display name stored in the result; any regime value not listed explicitly, Rental606
        /// included, falls to the last arm.
        /// </summary>
        public static string Name(ManualRegime r) => r switch
        {
            ManualRegime.Pm601 => "PM régimen general 601",
            ManualRegime.ResicoPf => "RESICO personas físicas",
            ManualRegime.ResicoPm => "RESICO personas morales",
            ManualRegime.Pf612 => "PF actividad empresarial y profesional 612",
            ManualRegime.Platform625 => "Plataformas tecnológicas 625",
            _ => "Arrendamiento 606"
        };
        /// <summary>
        /// Rounds to cents with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        public static decimal Cent(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Accepts money or a coefficient in either comma-thousands or comma-decimal form and
        /// returns false instead of throwing on anything else. Money allows two decimals,
        /// coefficients four, and the value may not exceed one trillion. Examples: "1,234.56" gives
        /// 1234.56 and "12,5" gives 12.5. "1,234" fails as money because a lone comma is followed
        /// by three digits, but as a coefficient it gives 1.234.
        /// </summary>
        public static bool Parse(string text, bool coefficient, out decimal value)
        {
            value = 0;
            // Strips currency decoration first, so "$ 1 234.50 MXN", with ordinary or non-breaking
            // spaces and MXN in any case, reduces to "1234.50".
            string s = text.Trim().Replace("$", "").Replace("MXN", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "").Replace("\u00a0", "");
            // Only digits, points and commas pass this check, so a minus sign, letters or an empty
            // capture all fail; negative amounts cannot be entered.
            if (s.Length == 0 || s.Any(c => !char.IsAsciiDigit(c) && c != '.' && c != ',')) return false;
            if (s.Contains(','))
            {
                if (s.Contains('.'))
                {
                    // With both separators present, the commas must form thousands groups before
                    // the point: at least two groups, the first of one to three digits and each
                    // later one exactly three. So "12,345.6" passes, while "1234,5.6" and "1,23.4"
                    // fail.
                    string[] g = s[..s.IndexOf('.')].Split(',');
                    if (g.Length < 2 || g[0].Length is < 1 or > 3 || g.Skip(1).Any(x => x.Length != 3)) return false;
                    s = s.Replace(",", "");
                }
                else
                {
                    // A lone comma is read as the decimal separator; more than one comma without a
                    // point, or too many digits after the comma, is rejected.
                    if (s.Count(c => c == ',') != 1 || s.Split(',')[1].Length > (coefficient ? 4 : 2)) return false;
                    s = s.Replace(',', '.');
                }
            }
            // Counts decimals after the first point; a second point makes TryParse fail. Because
            // AllowDecimalPoint carries no thousands flag, the commas had to be removed or
            // converted above.
            return (s.Contains('.') ? s.Length - s.IndexOf('.') - 1 : 0) <= (coefficient ? 4 : 2) && decimal.TryParse(s, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value) && value <= 1000_000_000_000m;
        }

        /// <summary>
        /// Lists the option groups the user must pick for the regime; Calculate turns each
        /// unanswered one into a pending item shared by ISR and VAT.
        /// </summary>
        public static IReadOnlyList<ManualChoice> ChoiceFields(ManualContext c, ManualDraft d)
        {
            // Platform and rental regimes take their option set from SpecificChoices and return
            // here.
            if (c.Regime is ManualRegime.Platform625 or ManualRegime.Rental606) return SpecificChoices(c, d);
            var f = new List<ManualChoice>();
            if (c.Regime == ManualRegime.Platform625)
            {
                f.Add(new("PlatformRoute", "Modalidad ISR", new[] { "Provisional exclusivo", "Mixto con actividad 612", "Definitivo" }));
                f.Add(new("PlatformActivity", "Actividad de plataforma", new[] { "Transporte / entrega", "Hospedaje", "Bienes / servicios", "Varias actividades" }));
                f.Add(new("PlatformVat", "Modalidad IVA (independiente)", new[] { "Ordinario", "Definitivo" }));
                f.Add(new("PlatformAccount", "Cuenta de depósito / RFC", new[] { "México y RFC comunicado", "Extranjera o situación especial" }));
                if (d.Choice("PlatformRoute") == "Definitivo") f.Add(new("IsrDefEligible", "Opción ISR definitiva", new[] { "Vigente y requisitos revisados", "Pendiente de revisar" }));
                if (d.Choice("PlatformVat") == "Definitivo") f.Add(new("VatDefEligible", "Opción IVA definitiva", new[] { "Vigente; operaciones directas al 16% revisadas", "Pendiente de revisar" }));
            }
            if (c.Regime == ManualRegime.Rental606)
            {
                f.Add(new("RentalScope", "Periodo ISR", new[] { "Mensual", "Trimestral", "Último provisional anualizado" }));
                f.Add(new("RentalMethod", "Deducción del ejercicio", new[] { "35% más predial", "Deducciones reales" }));
                f.Add(new("RentalUse", "Uso del inmueble / IVA", new[] { "Vivienda sin muebles (exenta)", "Gravado", "Mixto", "Caso especial" }));
                f.Add(new("RentalReviewed", "Elección y frecuencia", new[] { "Consistentes; caso ordinario revisado", "Pendiente de revisar" }));
                if (d.Choice("RentalScope") == "Trimestral")
                    f.Add(new("QuarterEligible", "Derecho al trimestre", new[] { "Solo arrendamiento dentro de 10 UMA", "Vivienda con salarios/intereses: excepción revisada", "Pendiente de revisar" }));
            }
            return f.AsReadOnly();
        }

        /// <summary>
        /// Lists the amounts to capture for the regime, month and current choices. Calculate parses
        /// exactly these keys and treats any other key as zero. A key listed here but not read
        /// there is collected and ignored, and a key read there but not listed here silently counts
        /// as zero.
        /// </summary>
        public static IReadOnlyList<ManualField> Fields(ManualContext c, ManualDraft d)
        {
            // Platform and rental regimes take their fields from SpecificFields; the rest of this
            // method serves Pm601, ResicoPf, ResicoPm and Pf612.
            if (c.Regime is ManualRegime.Platform625 or ManualRegime.Rental606) return SpecificFields(c, d);
            var f = new List<ManualField>();
            bool mixed = c.Regime == ManualRegime.Platform625 && d.Choice("PlatformRoute") == "Mixto con actividad 612";
            // Set for the cumulative-payment regimes, which need prior-month totals, earlier
            // payments and the PTU, loss and withholding lines.
            bool isr = c.Regime is ManualRegime.Pm601 or ManualRegime.ResicoPm or ManualRegime.Pf612 || mixed;
            if (c.Regime == ManualRegime.Platform625)
            {
                if (d.Choice("PlatformActivity") == "Varias actividades")
                    foreach (var a in new[] { ("Transport", "Transporte / entrega"), ("Lodging", "Hospedaje"), ("Goods", "Bienes / servicios") })
                    {
                        Add("Platform" + a.Item1, a.Item2 + ": cobro por plataforma sin IVA");
                        Add("Direct" + a.Item1, a.Item2 + ": cobro directo sin IVA");
                    }
                else { Add("PlatformIncome", "Ingreso bruto del mes por plataforma, sin IVA"); Add("DirectIncome", "Cobros directos del mes intermediados, sin IVA"); }
                if (mixed) Add("GeneralIncome", "Otros ingresos 612 cobrados del mes, sin IVA");
            }
            else if (c.Regime == ManualRegime.Rental606)
            {
                string period = d.Choice("RentalScope") == "Trimestral" ? "trimestre" : d.Choice("RentalScope") == "Último provisional anualizado" ? "año completo" : "mes";
                Add("Income", "Renta cobrada del " + period + ", sin IVA");
                if (d.Choice("RentalMethod") == "35% más predial") Add("Predial", "Predial pagado aplicable al " + period + " (una sola vez)");
                else Add("Deductions", "Deducciones reales del " + period + " (incluyen predial)");
                if (d.Choice("RentalScope") != "Último provisional anualizado") Add("CarryDeductions", "Deducciones pendientes del mismo ejercicio para aplicar", "ISR", true);
                else Add("PreviousPayments", "Pagos provisionales efectivos anteriores del ejercicio");
                if (d.Choice("RentalScope") == "Trimestral" && d.Choice("QuarterEligible") == "Solo arrendamiento dentro de 10 UMA")
                    Add("EligibilityIncome", "Referencia mensual revisada para límite de 10 UMA");
                Add("Withholding", "ISR retenido real del " + period,"ISR",true,false);
            }
            else Add("Income", c.Regime == ManualRegime.Pm601 ? "Ingreso nominal del mes, sin IVA" : "Ingreso efectivamente cobrado del mes, sin IVA");
            // The coef flag lets Parse accept four decimals for this proportion, for example
            // 0.1234.
            if (c.Regime == ManualRegime.Pm601) Add("Coefficient", "Coeficiente de utilidad (proporción: 0.1234)", "ISR", false, true);
            if (mixed || c.Regime is ManualRegime.ResicoPm or ManualRegime.Pf612) Add("Deductions", "Deducciones autorizadas del mes, sin IVA");
            bool exemptRental = c.Regime == ManualRegime.Rental606 && d.Choice("RentalUse") == "Vivienda sin muebles (exenta)";
            bool definitiveVat = c.Regime == ManualRegime.Platform625 && d.Choice("PlatformVat") == "Definitivo";
            if (!exemptRental)
            {
                Add("VatOutput", definitiveVat ? "IVA trasladado por plataforma del mes" : "IVA trasladado efectivamente cobrado del mes (total)", "IVA");
                if (!definitiveVat) Add("VatInput", "IVA acreditable procedente del mes, ya revisado", "IVA");
            }
            // Prior income is requested only from the second month on. In January the cumulative
            // totals are just the month's figures, because v returns zero for unlisted keys. For
            // ResicoPf this value feeds only the annual limit note.
            if (isr || c.Regime == ManualRegime.ResicoPf) if (c.Month > 1) Add("PriorIncome", c.Regime == ManualRegime.ResicoPf ? "Ingreso cobrado enero–mes anterior (solo límite anual)" : "Ingresos enero–mes anterior, sin IVA");
            if (isr && c.Month > 1)
            {
                // Pm601 derives its profit from a coefficient applied to income, so it has no
                // prior deductions.
                if (c.Regime != ManualRegime.Pm601) Add("PriorDeductions", "Deducciones autorizadas enero–mes anterior");
                Add("PreviousPayments", "Pagos provisionales efectivos enero–mes anterior");
            }
            if (isr)
            {
                // For Pm601 the PTU line appears only from month 5 on; before that v("Ptu") is
                // zero.
                if (c.Regime != ManualRegime.Pm601 || c.Month >= 5) Add("Ptu", c.Regime == ManualRegime.Pm601 ? "PTU pagada en el ejercicio (distribución mayo–diciembre)" : "PTU pagada acumulada","ISR",true,false);
                if (c.Regime == ManualRegime.Pm601) Add("Advances", "Anticipos / rendimientos a socios acumulados procedentes","ISR",true,false);
                Add("Loss", "Pérdida fiscal anterior actualizada, disponible","ISR",true,false);
                Add("Withholding",c.Regime is ManualRegime.Pm601 or ManualRegime.ResicoPm ? "ISR retenido art. 54 acumulado, realmente sufrido" : "ISR retenido acumulado real (todas las actividades)","ISR",true,false);
            }
            else if (c.Regime == ManualRegime.ResicoPf) Add("Withholding", "ISR realmente retenido del mes","ISR",true,false);
            else if (c.Regime == ManualRegime.Platform625)
            { Add("Withholding", "ISR retenido real del mes por plataforma","ISR",true,false); Add("SameMonthPaid", "ISR propio ya pagado de este mismo mes","ISR",true,false); }
            // Withholding and the remaining VAT adjustments are all tagged IVA, so a missing one
            // blocks only VAT.
            if (!exemptRental)
            {
                Add("VatWithholding", "IVA retenido real sufrido del mes","IVA",true,false);
                if (!definitiveVat)
                {
                    Add("VatPrior", "Saldo a favor IVA anterior disponible que se desea aplicar","IVA",true,false);
                    Add("VatCharges", "Otros cargos procedentes de IVA del mes","IVA",true,false);
                    Add("VatExtraCredit", "Otros acreditamientos IVA procedentes, sin duplicar","IVA",true,false);
                }
            }
            return f.AsReadOnly();
            // Local helper whose tax argument defaults to ISR; the tax decides whether a missing
            // value blocks the ISR or the VAT calculation.
            void Add(string k, string l, string tax = "ISR", bool a = false, bool coef = false) => f.Add(new ManualField(k, l, tax, a, coef));
        }

        /// <summary>
        /// Reads every captured field and works out ISR and VAT for the period. A tax stays null
        /// (never zero) while one of its inputs or a shaping choice is missing; the missing items
        /// are listed as pending instead.
        /// </summary>
        public static ManualResult Calculate(ManualContext c, ManualDraft d)
        {
            // Spanish (Mexico) formatting for the month names and amounts written into the rental
            // limit notes.
            var es = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
            // Fields is recomputed from the same draft, so the inputs match the fields the screen
            // asked for.
            var fields = Fields(c, d);
            var inputs = new List<ManualInput>();
            foreach (var f in fields)
            {
                // An uncaptured key reads as empty text.
                string text = d.Values.GetValueOrDefault(f.Key, "");
                // A field marked as not applying counts as a declared zero even if text was
                // captured, so it never blocks a tax. Otherwise an empty or unparsable text gives
                // a null value, which becomes a "falta" pending item below. The status string
                // distinguishes example data, empty entries and captured entries.
                if (d.NoApply.Contains(f.Key)) inputs.Add(new(f.Key, f.Label, f.Tax, text, 0m, "No aplica · cero declarado"));
                else inputs.Add(new(f.Key, f.Label, f.Tax, text, Parse(text, f.Coefficient, out var parsed) ? parsed : null, d.ExampleFields.Contains(f.Key) ? "Ejemplo" : text.Length == 0 ? "Pendiente" : "Capturado"));
            }
            // Absent keys (fields this route does not ask for) count as zero.
            decimal v(string key) => inputs.FirstOrDefault(i => i.Key == key)?.Value ?? 0m;
            // Each choice is echoed into the result, with "Pendiente" where no option was picked.
            var choices = ChoiceFields(c, d).Select(x => x.Label + ": " + (d.Choice(x.Key).Length == 0 ? "Pendiente" : d.Choice(x.Key))).ToList();
            // Every unanswered choice blocks both taxes. As a result, PlatformAmounts never
            // reaches its throwing arm from Calculate.
            var shared = ChoiceFields(c, d).Where(x => d.Choice(x.Key).Length == 0).Select(x => "elige " + x.Label.ToLowerInvariant()).ToList();
            // When the year's tables are not loaded, the message goes first and both taxes stay
            // null.
            if (!FiscalYearTables.IsLoaded(c.Year)) shared.Insert(0, FiscalYearTables.PendingMessage(c.Year));
            // A foreign deposit account adds a pending item to both taxes, so nothing is computed
            // for it.
            if (c.Regime == ManualRegime.Platform625 && d.Choice("PlatformAccount").StartsWith("Extranjera")) shared.Add("cuenta de depósito extranjera: fuera del alcance de esta calculadora");
            // Each tax starts with its own copy of the shared items and then gains only its own
            // missing inputs, so one tax can be computed while the other stays pending.
            var isrPending = new List<string>(shared); var vatPending = new List<string>(shared);
            isrPending.AddRange(inputs.Where(i => i.Tax == "ISR" && i.Value is null).Select(i => "falta " + i.Label));
            vatPending.AddRange(inputs.Where(i => i.Tax == "IVA" && i.Value is null).Select(i => "falta " + i.Label));
            var notes = new List<string>();
            var isrRows = new List<ManualRow>(); var vatRows = new List<ManualRow>();
            // Null means not calculated; Settle sets both values only when the ISR branch runs.
            decimal? isrPayable = null, isrCredit = null;
            // Only the rental regime with the quarterly choice is treated as quarterly.
            bool quarter = IsQuarter(c, d);
            string isrPeriod = quarter ? QuarterPeriod(c) : $"{c.Year}-{c.Month:00}";
            // For rentals, VAT follows the quarter only when RentalQuarterVat holds. Otherwise it
            // uses the month chosen in RentalVatMonth, falling back to the context month when no
            // number parses.
            string vatPeriod = c.Regime == ManualRegime.Rental606 ? (RentalQuarterVat(c, d) ? QuarterPeriod(c) : $"{c.Year}-{VatMonth(c, d):00}") : $"{c.Year}-{c.Month:00}";
            // Credits (previous payments and withholding) never turn the payable negative; the
            // unused part is reported apart as an informative credit.
            void Settle(decimal caused, params (string Label, decimal Amount)[] credits)
            {
                // Only the caused tax is rounded here; credit amounts are shown as captured.
                isrRows.Add(new("ISR causado", Cent(caused)));
                foreach (var (label, amount) in credits) isrRows.Add(new("Menos " + label, amount));
                // Example: caused 1000.004 rounds to 1000.00. Credits of 600 and 500 give a net of
                // -100, so isrPayable is 0 and isrCredit is 100.
                var net = Cent(caused) - credits.Sum(x => x.Amount);
                isrPayable = Math.Max(0m, net); isrCredit = Math.Max(0m, -net);
            }
            // Cumulative (or quarterly) art. 96 tariff: the monthly table times the months.
            decimal Tariff(decimal basis, int months)
            {
                // A zero or negative basis skips the table and causes no tax. Settle still runs,
                // so the credits surface as a credit balance.
                if (basis <= 0) { isrRows.Add(new("Base gravable", 0m)); return 0m; }
                // One year has a dedicated cumulative tariff source. Any other year scales the
                // salary engine's monthly brackets by the months: the lower limit becomes (L −
                // 0.01) × m + 0.01, the upper limit and fixed fee are multiplied by m, and the
                // rate is unchanged. With m = 3, a bracket from 100.01 to 200.00 becomes 300.01 to
                // 600.00.
                var table = c.Year == 2026 ? Isr2026Tariffs.ForMonth(2026, months) : SalaryFiscalEngine.MonthlyBrackets2025().Select(b => new IsrBracket(Cent((b.Lower - 0.01m) * months + 0.01m), b.Upper is null ? null : Cent(b.Upper.Value * months), Cent(b.Fixed * months), b.Percent)).ToArray();
                // Picks the highest bracket whose lower limit the basis reaches.
                var row = table.Last(b => basis >= b.Lower);
                isrRows.Add(new("Base gravable", Cent(basis)));
                isrRows.Add(new("Límite inferior", row.Lower));
                isrRows.Add(new("Excedente sobre límite inferior", Cent(basis - row.Lower)));
                isrRows.Add(new("Tasa sobre excedente", row.Percent, "%"));
                isrRows.Add(new("Cuota fija", row.Fixed));
                // Percent is stored as a percentage. Example: a basis of 1000.00 in a bracket with
                // lower limit 900.01, fixed fee 50 and rate 10% gives 50 + 99.99 × 0.10 = 59.999,
                // rounded to 60.00.
                return Cent(row.Fixed + (basis - row.Lower) * row.Percent / 100m);
            }
            // Any pending item leaves ISR null rather than zero, and the switch is skipped.
            if (isrPending.Count == 0)
            {
                switch (c.Regime)
                {
                    case ManualRegime.Pm601:
                    {
                        // Cumulative from January: with 100000 this month, 200000 before and a
                        // coefficient of 0.1234, the profit is 37020.00.
                        decimal income = v("Income") + v("PriorIncome"), profit = Cent(income * v("Coefficient"));
                        // The basis is clamped at zero. With a 5000 loss it is 32020, giving
                        // 9606.00 caused at 30%.
                        decimal basis = Math.Max(0m, profit - v("Ptu") - v("Advances") - v("Loss"));
                        isrRows.Add(new("Ingresos nominales acumulados", income)); isrRows.Add(new("Coeficiente de utilidad", v("Coefficient") * 100m, "%")); isrRows.Add(new("Utilidad fiscal estimada", profit));
                        isrRows.Add(new("Menos PTU, anticipos y pérdida", v("Ptu") + v("Advances") + v("Loss"))); isrRows.Add(new("Resultado fiscal", basis)); isrRows.Add(new("Tasa", 30m, "%"));
                        Settle(basis * .30m, ("pagos provisionales anteriores", v("PreviousPayments")), ("ISR retenido", v("Withholding")));
                        break;
                    }
                    case ManualRegime.ResicoPf:
                    {
                        // ResicoPf is monthly, not cumulative. Only this month's income and
                        // withholding go to the rule, and prior income is used for the limit note
                        // alone.
                        var r = Core.Resico.ResicoRules.Pf(v("Income"), v("Withholding"));
                        isrRows.Add(new("Ingresos cobrados del mes", r.Basis)); isrRows.Add(new("Tasa RESICO", r.Rate * 100m, "%"));
                        Settle(r.Caused, ("ISR retenido", v("Withholding")));
                        decimal total = v("PriorIncome") + v("Income");
                        // The month is passed only when this month's income carries the year's
                        // total over 3,500,000 for the first time; otherwise the argument is null.
                        notes.Add(Core.Resico.ResicoRules.LimitMessage(Core.Resico.ResicoFlavor.PersonaFisica, total, c.Year, total > 3_500_000m && v("PriorIncome") <= 3_500_000m ? c.Month : null));
                        break;
                    }
                    case ManualRegime.ResicoPm:
                    {
                        decimal income = v("Income") + v("PriorIncome"), deductions = v("Deductions") + v("PriorDeductions");
                        // ResicoPm is cumulative; the rule result supplies every displayed step
                        // and the caused tax.
                        var r = Core.Resico.ResicoRules.Pm(income, deductions, v("Ptu"), v("Loss"), v("PreviousPayments"), v("Withholding"));
                        isrRows.Add(new("Ingresos cobrados acumulados", r.Income)); isrRows.Add(new("Deducciones autorizadas acumuladas", r.Deductions)); isrRows.Add(new("PTU pagada", r.Ptu));
                        isrRows.Add(new("Utilidad fiscal", r.Utility)); isrRows.Add(new("Pérdida aplicada", r.LossApplied)); isrRows.Add(new("Resultado fiscal", r.TaxBasis)); isrRows.Add(new("Tasa", 30m, "%"));
                        Settle(r.Caused, ("pagos provisionales anteriores", v("PreviousPayments")), ("ISR retenido art. 54", v("Withholding")));
                        notes.Add(Core.Resico.ResicoRules.LimitMessage(Core.Resico.ResicoFlavor.PersonaMoral, income, c.Year, null));
                        break;
                    }
                    case ManualRegime.Pf612:
                    {
                        // Pf612 sums this month and the prior months and applies the tariff scaled
                        // to the current month count, so in month 4 the table is four times the
                        // monthly one.
                        decimal income = v("Income") + v("PriorIncome"), deductions = v("Deductions") + v("PriorDeductions");
                        isrRows.Add(new("Ingresos acumulados", income)); isrRows.Add(new("Deducciones acumuladas", deductions)); isrRows.Add(new("PTU y pérdida aplicadas", v("Ptu") + v("Loss")));
                        Settle(Tariff(income - deductions - v("Ptu") - v("Loss"), c.Month), ("pagos provisionales anteriores", v("PreviousPayments")), ("ISR retenido", v("Withholding")));
                        break;
                    }
                    case ManualRegime.Platform625:
                    {
                        // One entry per activity, or three entries when several activities were
                        // chosen.
                        var amounts = PlatformAmounts(c, d, v);
                        decimal rated = 0m, direct = 0m;
                        foreach (var a in amounts)
                        {
                            var rate = Core.Platforms.PlatformRules.Rate(c.Year, a.Activity);
                            isrRows.Add(new(a.Label + " · tasa", rate * 100m, "%"));
                            // rated taxes platform plus direct collections, while direct keeps
                            // only the direct part, which the definitive route with another
                            // business uses alone. Each product is rounded before it is summed.
                            rated += Cent((a.Platform + a.Direct) * rate); direct += Cent(a.Direct * rate);
                        }
                        // Without another business, both the provisional and the definitive route
                        // settle the rated amount against platform withholding and the ISR already
                        // paid this month.
                        if (!OtherBusiness(d)) Settle(rated, ("ISR retenido por plataforma", v("Withholding")), ("ISR propio ya pagado del mes", v("SameMonthPaid")));
                        else if (d.Choice("PlatformRoute") == "Mixto con actividad 612")
                        {
                            // The mixed route pools platform and other-business income into one
                            // cumulative 612 payment. Prior-month keys are asked only from month
                            // 2, so in January they read as zero.
                            decimal income = amounts.Sum(a => a.Platform + a.Direct) + v("PriorIncome") + v("GeneralIncome") + v("GeneralPriorIncome");
                            decimal deductions = v("Deductions") + v("PriorDeductions") + v("GeneralDeductions") + v("GeneralPriorDeductions");
                            isrRows.Add(new("Ingresos acumulados (plataformas y 612)", income)); isrRows.Add(new("Deducciones acumuladas", deductions)); isrRows.Add(new("PTU y pérdida aplicadas", v("Ptu") + v("Loss")));
                            Settle(Tariff(income - deductions - v("Ptu") - v("Loss"), c.Month), ("pagos provisionales anteriores", v("PreviousPayments")), ("ISR retenido por plataformas", v("Withholding")), ("ISR retenido otro negocio", v("GeneralWithholding")));
                        }
                        else
                        {
                            // Definitive platform ISR: the platform's withholding settles platform
                            // collections, direct collections pay the same rate, and the other
                            // business pays its own cumulative 612 payment.
                            decimal income = v("GeneralIncome") + v("GeneralPriorIncome"), deductions = v("GeneralDeductions") + v("GeneralPriorDeductions");
                            isrRows.Add(new("ISR definitivo de cobros directos", direct));
                            isrRows.Add(new("Otro negocio: ingresos acumulados", income)); isrRows.Add(new("Otro negocio: deducciones acumuladas", deductions));
                            var general = Tariff(income - deductions - v("Ptu") - v("Loss"), c.Month);
                            // The credits here omit platform withholding, so it cannot reduce the
                            // direct or other-business tax.
                            Settle(direct + general, ("pagos provisionales anteriores", v("PreviousPayments")), ("ISR retenido otro negocio", v("GeneralWithholding")));
                            notes.Add("ISR definitivo de plataformas: la retención de la plataforma cubre sus cobros; no se acredita contra el otro negocio.");
                        }
                        break;
                    }
                    default:
                    {
                        // The quarter's three months are read from their own keys. For month 5 the
                        // start is ((5 − 1) / 3) × 3 + 1 = 4, so Rent04, Rent05 and Rent06 are
                        // summed.
                        decimal income = quarter ? Enumerable.Range(((c.Month - 1) / 3) * 3 + 1, 3).Sum(m => v("Rent" + m.ToString("00"))) : v("Income");
                        // Example of the 35% method: 30000 of rent gives 10500, plus a 1200
                        // predial makes 11700, leaving a basis of 18300 before pending deductions.
                        decimal deduction = d.Choice("RentalMethod") == "35% más predial" ? Cent(income * .35m) + v("Predial") : v("Deductions");
                        isrRows.Add(new("Rentas cobradas del " + (quarter ? "trimestre" : "mes"), income));
                        isrRows.Add(new(d.Choice("RentalMethod") == "35% más predial" ? "Deducción opcional 35% más predial" : "Deducciones reales", deduction));
                        isrRows.Add(new("Deducciones pendientes aplicadas", v("CarryDeductions")));
                        // The tariff is scaled by 3 for a quarter and used as is for a month; only
                        // withholding is credited.
                        Settle(Tariff(income - deduction - v("CarryDeductions"), quarter ? 3 : 1), ("ISR retenido", v("Withholding")));
                        // Each quarter month is checked against RentalMonthlyLimit only when the
                        // choice claims rent-only income. A month above the limit adds a warning
                        // but does not stop the calculation.
                        if (quarter && d.Choice("QuarterEligible") == "Solo arrendamiento")
                            foreach (int m in Enumerable.Range(((c.Month - 1) / 3) * 3 + 1, 3).Where(m => v("Rent" + m.ToString("00")) > RentalMonthlyLimit(c.Year, m)))
                                notes.Add($"Límite de 10 UMA mensuales rebasado en {es.DateTimeFormat.GetMonthName(m)} ({RentalMonthlyLimit(c.Year, m).ToString("N2", es)}): revisa el derecho al pago trimestral.");
                        break;
                    }
                }
            }
            // vatRemaining is set only by the ordinary path; exempt and definitive results leave
            // it null.
            decimal? vatPayable = null, vatCredit = null, vatRemaining = null;
            if (vatPending.Count == 0)
            {
                // Exempt rentals have no VAT fields, so only shared pending items can block this
                // zero result.
                if (c.Regime == ManualRegime.Rental606 && RentalExempt(d))
                {
                    vatRows.Add(new("Casa habitación sin muebles: actos exentos", 0m)); vatPayable = 0m;
                }
                else if (c.Regime == ManualRegime.Platform625 && d.Choice("PlatformVat") == "Definitivo")
                {
                    // Definitive VAT: the platform's withholding settles platform sales and direct
                    // collections pay 8% of their value; another business keeps ordinary VAT.
                    decimal direct = PlatformAmounts(c, d, v).Sum(a => a.Direct), own = Cent(Core.Platforms.PlatformRules.DefinitiveDirectVat(direct));
                    vatRows.Add(new("IVA trasladado por plataforma", v("VatOutput"))); vatRows.Add(new("IVA retenido por plataforma (definitivo)", v("VatWithholding")));
                    vatRows.Add(new("IVA definitivo de cobros directos (8%)", own));
                    // These keys exist only when there is another business; otherwise v yields
                    // zero and general is 0.
                    decimal general = v("GeneralVatOutput") - v("GeneralVatInput") - v("GeneralVatWithholding");
                    if (OtherBusiness(d)) vatRows.Add(new("Otro negocio: IVA neto", general));
                    vatPayable = Math.Max(0m, own + general); vatCredit = Math.Max(0m, -(own + general));
                }
                else
                {
                    // General* keys fold the other business's VAT into one figure when captured;
                    // absent keys count as zero.
                    decimal output = v("VatOutput") + v("GeneralVatOutput"), input = v("VatInput") + v("GeneralVatInput"), withheld = v("VatWithholding") + v("GeneralVatWithholding");
                    vatRows.Add(new("IVA trasladado cobrado", output)); vatRows.Add(new("Menos IVA acreditable", input)); vatRows.Add(new("Menos IVA retenido", withheld));
                    vatRows.Add(new("Más otros cargos", v("VatCharges"))); vatRows.Add(new("Menos otros acreditamientos", v("VatExtraCredit")));
                    decimal net = output - input - withheld + v("VatCharges") - v("VatExtraCredit");
                    // A prior balance only reduces a positive result; what is left of it carries on.
                    decimal applied = Math.Min(v("VatPrior"), Math.Max(0m, net));
                    vatRows.Add(new("IVA del periodo", net)); vatRows.Add(new("Saldo a favor anterior aplicado", applied));
                    // Example: a net of 5000 with a 7000 prior balance applies 5000, leaving 0
                    // payable and 2000 remaining. A net of -2000 applies nothing, gives a 2000
                    // credit and leaves all 7000 remaining.
                    vatPayable = Math.Max(0m, net) - applied; vatCredit = Math.Max(0m, -net); vatRemaining = v("VatPrior") - applied;
                }
            }
            // Quarterly rental ISR with monthly VAT gets a note explaining the split periods.
            if (c.Regime == ManualRegime.Rental606 && quarter && !RentalQuarterVat(c, d)) notes.Add("El IVA se calcula por mes aunque el ISR sea trimestral.");
            notes.Add("Las cifras son las capturadas; no se leen CFDI ni se validan requisitos de deducción o acreditamiento.");
            // The result is stamped with the current time and flags example drafts. The ISR part
            // has no remaining-balance value, and VatPeriod is filled by the initializer.
            return new(c, Name(c.Regime), isrPeriod, DateTimeOffset.Now, d.Example,
                new(isrPayable, isrCredit, null, isrRows.AsReadOnly(), isrPending.AsReadOnly()),
                new(vatPayable, vatCredit, vatRemaining, vatRows.AsReadOnly(), vatPending.AsReadOnly()),
                inputs.AsReadOnly(), choices.AsReadOnly(), notes.AsReadOnly(),
                "LISR, LIVA y " + Rmf(c.Year) + " · " + Version)
            { VatPeriod = vatPeriod };
        }

        /// <summary>
        /// One activity's collections, split into platform and direct parts, with the label shown
        /// in the ISR rows.
        /// </summary>
        private sealed record PlatformAmount(PlatformActivity Activity, string Label, decimal Platform, decimal Direct);
        /// <summary>
        /// v is Calculate's lookup, so uncaptured keys count as zero. An empty or unknown single
        /// activity throws ArgumentException.
        /// </summary>
        private static IReadOnlyList<PlatformAmount> PlatformAmounts(ManualContext c, ManualDraft d, Func<string, decimal> v)
        {
            if (d.Choice("PlatformActivity") == "Varias actividades")
                return new[] { new PlatformAmount(PlatformActivity.TransportDelivery, "Transporte / entrega", v("PlatformTransport"), v("DirectTransport")), new(PlatformActivity.Lodging, "Hospedaje", v("PlatformLodging"), v("DirectLodging")), new(PlatformActivity.GoodsServices, "Bienes / servicios", v("PlatformGoods"), v("DirectGoods")) };
            var act = d.Choice("PlatformActivity") switch { "Transporte / entrega" => PlatformActivity.TransportDelivery, "Hospedaje" => PlatformActivity.Lodging, "Bienes / servicios" => PlatformActivity.GoodsServices, _ => throw new ArgumentException("Actividad de plataforma pendiente") };
            return new[] { new PlatformAmount(act, d.Choice("PlatformActivity"), v("PlatformIncome"), v("DirectIncome")) };
        }
        /// <summary>
        /// Matches the "Sí" option of the OtherBusiness choice offered by SpecificChoices; any
        /// other answer, including none, means no other business.
        /// </summary>
        public static bool OtherBusiness(ManualDraft d) => d.Choice("OtherBusiness") == "Sí";
        /// <summary>
        /// Quarterly ISR applies only to rentals with the quarterly choice; months 1–3, 4–6 and so
        /// on form the quarters.
        /// </summary>
        public static bool IsQuarter(ManualContext c, ManualDraft d) => c.Regime == ManualRegime.Rental606 && d.Choice("RentalScope") == "Trimestral";
        public static bool RentalExempt(ManualDraft d) => d.Choice("RentalUse") == "Vivienda sin muebles (exenta)";
        public static bool RentalHouse(ManualDraft d) => RentalExempt(d) || d.Choice("RentalUse") == "Casa habitación amueblada (gravada)";
        /// <summary>
        /// For month 8 the start is 7, giving "Y-07 a Y-09", where Y is the year.
        /// </summary>
        public static string QuarterPeriod(ManualContext c) { int start = ((c.Month - 1) / 3) * 3 + 1; return $"{c.Year}-{start:00} a {c.Year}-{start + 2:00}"; }
        /// <summary>
        /// Reads the RentalVatMonth choice as an integer, falling back to the context month when
        /// the choice is empty or not a number.
        /// </summary>
        public static int VatMonth(ManualContext c, ManualDraft d) => int.TryParse(d.Choice("RentalVatMonth"), out int m) ? m : c.Month;
        /// <summary>
        /// VAT follows the ISR quarter only for quarterly rentals whose eligibility choice is
        /// rent-only.
        /// </summary>
        public static bool RentalQuarterVat(ManualContext c, ManualDraft d) => IsQuarter(c, d) && d.Choice("QuarterEligible") == "Solo arrendamiento";
        /// <summary>
        /// Monthly limits for two years, with January set apart from the other months. Any other
        /// year, or a month outside 1–12, throws with the pending-tables message.
        /// </summary>
        public static decimal RentalMonthlyLimit(int year, int month) => (year, month) switch
        {
            (2025, 1) => 33_005.30m,
            (2025, >= 2 and <= 12) => 34_394.60m,
            (2026, 1) => 34_394.60m,
            (2026, >= 2 and <= 12) => 35_662.20m,
            _ => throw new ArgumentException(FiscalYearTables.PendingMessage(year))
        };
        /// <summary>
        /// Picks the resolution reference named in the result's legal basis text; one year matches
        /// the first reference exactly, and any other year gets the second.
        /// </summary>
        private static string Rmf(int y) => y == 2025 ? "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/rmf/RMF_2025-30122024.pdf" : "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf";

        /// <summary>
        /// Option groups for the platform and rental regimes.
        /// </summary>
        private static IReadOnlyList<ManualChoice> SpecificChoices(ManualContext c, ManualDraft d)
        {
            var f=new List<ManualChoice>();
            if(c.Regime==ManualRegime.Platform625)
            {
                f.Add(new("OtherBusiness","Ingresos de otro negocio",new[]{"No","Sí"}));
                // The offered ISR routes depend on the OtherBusiness answer: with another business
                // the choice is mixed or definitive, without it provisional-only or definitive.
                f.Add(new("PlatformRoute","Modalidad ISR",OtherBusiness(d)?new[]{"Mixto con actividad 612","Definitivo"}:new[]{"Provisional exclusivo","Definitivo"}));
                f.Add(new("PlatformActivity","Actividad de plataforma",new[]{"Transporte / entrega","Hospedaje","Bienes / servicios","Varias actividades"}));
                f.Add(new("PlatformVat","Modalidad IVA",new[]{"Ordinario","Definitivo"}));
                f.Add(new("PlatformAccount","Cuenta de depósito",new[]{"México","Extranjera (fuera de alcance)"}));
                f.Add(new("PlatformRfc","¿Proporcionaste tu RFC a la plataforma?",new[]{"Sí","No","No lo sé"}));
            }
            else { f.Add(new("RentalScope","Periodicidad ISR",new[]{"Mensual","Trimestral"})); f.Add(new("RentalMethod","Deducción del ejercicio",new[]{"35% más predial","Deducciones reales"})); f.Add(new("RentalUse","Uso del inmueble / IVA",new[]{"Vivienda sin muebles (exenta)","Casa habitación amueblada (gravada)","Gravado","Mixto"}));
             // Eligibility is asked only for quarterly ISR.
             if(IsQuarter(c,d))
             {
                 f.Add(new("QuarterEligible","Ingresos para derecho al trimestre",new[]{"Solo arrendamiento","Casa habitación con sueldos/asimilados/intereses"}));
                 // When VAT does not follow the quarter and the use is not exempt, the user picks
                 // which of the quarter's three months the VAT is for. The options are two-digit
                 // strings that VatMonth parses.
                 if(!RentalExempt(d)&&!RentalQuarterVat(c,d)) f.Add(new("RentalVatMonth","Mes del IVA (no se hereda trimestre ISR)",Enumerable.Range(((c.Month-1)/3)*3+1,3).Select(m=>m.ToString("00")).ToArray()));
             } }
            return f.AsReadOnly();
        }
        /// <summary>
        /// Amount fields for the platform and rental regimes; the keys must match what Calculate
        /// and PlatformAmounts read.
        /// </summary>
        private static IReadOnlyList<ManualField> SpecificFields(ManualContext c, ManualDraft d)
        {
            var f=new List<ManualField>();
            // other is computed once and used only in the platform branch.
            bool other=OtherBusiness(d);
            if(c.Regime==ManualRegime.Platform625)
            {
                if(d.Choice("PlatformActivity")=="Varias actividades")
                    foreach(var a in new[]{("Transport","Transporte / entrega"),("Lodging","Hospedaje"),("Goods","Bienes / servicios")}){Add("Platform"+a.Item1,a.Item2+": ingreso bruto por plataforma sin IVA");Add("Direct"+a.Item1,a.Item2+": cobro directo intermediado sin IVA");}
                else { Add("PlatformIncome","Ingreso bruto del mes por plataforma, sin IVA");Add("DirectIncome","Cobro directo intermediado del mes, sin IVA"); }
                // With another business, each income, deduction and withholding line is split into
                // platform and other-business keys. The prior-month keys and previous payments are
                // added only from month 2.
                if(other){Add("GeneralIncome","Otro negocio: ingreso cobrado del mes, sin IVA");Add("Deductions","Plataformas: deducciones autorizadas del mes");Add("GeneralDeductions","Otro negocio: deducciones autorizadas del mes");if(c.Month>1){Add("PriorIncome","Plataformas: ingresos enero–mes anterior");Add("GeneralPriorIncome","Otro negocio: ingresos enero–mes anterior");Add("PriorDeductions","Plataformas: deducciones enero–mes anterior");Add("GeneralPriorDeductions","Otro negocio: deducciones enero–mes anterior");Add("PreviousPayments","ISR único: pagos efectivos enero–mes anterior");}Add("Ptu","PTU pagada acumulada procedente","ISR",true);Add("Loss","Pérdida fiscal anterior actualizada disponible","ISR",true);Add("Withholding","Plataformas: ISR retenido real acumulado, documentado","ISR",true);Add("GeneralWithholding","Otro negocio: ISR retenido real acumulado, documentado","ISR",true);}
                else{Add("Withholding","ISR retenido real del mes por plataforma, documentado","ISR",true);Add("SameMonthPaid","ISR propio ya pagado de este mismo mes","ISR",true);}
                // Definitive VAT drops the platform's input VAT and the prior-balance adjustments.
                // The other business's VAT lines are added whenever that business exists.
                bool definitive=d.Choice("PlatformVat")=="Definitivo";Add("VatOutput","Plataformas: IVA trasladado cobrado del mes","IVA");if(!definitive)Add("VatInput","Plataformas: IVA acreditable procedente del mes","IVA");Add("VatWithholding","Plataformas: IVA retenido real del mes, documentado","IVA",true);if(other){Add("GeneralVatOutput","Otro negocio: IVA trasladado cobrado del mes","IVA");Add("GeneralVatInput","Otro negocio: IVA acreditable procedente del mes","IVA");Add("GeneralVatWithholding","Otro negocio: IVA retenido real del mes, documentado","IVA",true);}if(!definitive){Add("VatPrior","IVA único: saldo anterior disponible a aplicar","IVA",true);Add("VatCharges","Otros cargos IVA procedentes","IVA",true);Add("VatExtraCredit","Otros acreditamientos IVA procedentes, sin duplicar","IVA",true);}
            }
            else
            {
                // Quarterly rent is captured per month under keys such as Rent04, labelled with
                // Spanish month names; monthly rent uses Income.
                if(IsQuarter(c,d))foreach(int m in Enumerable.Range(((c.Month-1)/3)*3+1,3))Add("Rent"+m.ToString("00"),"Renta cobrada de "+System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(m)+", sin IVA");
                else Add("Income","Renta efectivamente cobrada del mes, sin IVA");
                string p=IsQuarter(c,d)?"trimestre":"mes";
                if(d.Choice("RentalMethod")=="35% más predial")Add("Predial","Predial pagado aplicable al "+p+" (una sola vez)");else Add("Deductions","Deducciones reales del "+p+" (incluyen predial)");
                Add("CarryDeductions","Deducciones pendientes del mismo ejercicio a aplicar","ISR",true);
                Add("Withholding","ISR retenido real del "+p+", documentado","ISR",true);
                // Exempt use adds no VAT fields. Otherwise the labels name either the quarter or
                // the VAT month chosen through VatMonth.
                if(!RentalExempt(d)){string tp=RentalQuarterVat(c,d)?"trimestre":"mes "+VatMonth(c,d).ToString("00");Add("VatOutput","IVA trasladado cobrado del "+tp,"IVA");Add("VatInput","IVA acreditable procedente del "+tp,"IVA");Add("VatWithholding","IVA retenido real del "+tp,"IVA",true);Add("VatPrior","Saldo IVA anterior disponible a aplicar","IVA",true);Add("VatCharges","Otros cargos IVA del "+tp,"IVA",true);Add("VatExtraCredit","Otros acreditamientos IVA del "+tp,"IVA",true);}
            }
            return f.AsReadOnly();
            // This helper never marks a field as a coefficient, so every value here accepts at
            // most two decimals.
            void Add(string k,string l,string tax="ISR",bool a=false)=>f.Add(new ManualField(k,l,tax,a,false));
        }
    }
}
