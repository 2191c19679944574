/*
 * Estimates a salary receipt: income-tax withholding with the employment subsidy, social-security,
 * retirement and housing contributions, and net pay. The class holds no mutable state; rate
 * lookups, the tariff arrays and the Cent rounding helper are pure functions shared by every entry
 * point. Calculate sorts input problems into three lists: errors stop the tax part, pending items
 * stop the contribution part, and notes are informational. The result carries whichever parts
 * could be computed, and total deduction and net stay null unless both parts and the other
 * deduction exist. Integrate, MonthlyTax and MonthlyBrackets2025 are standalone helpers for
 * callers.
 */
using System.Globalization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.ManualCalculators;

public static class SalaryFiscalEngine
{
    public const string Version = "Control CFDI Integral · Sueldos y salarios";
    public const string LisrSource = "https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf";
    public const string LssSource = "https://www.diputados.gob.mx/LeyesBiblio/pdf/LSS.pdf";
    public const string CeavSource = "https://sidof.segob.gob.mx/notas/docFuente/5607729";
    public const string SubsidySource = "https://sidof.segob.gob.mx/notas/docFuente/5777649";
    public const string SubsidySource2025 = "https://sidof.segob.gob.mx/notas/docFuente/5746529";
    public const string UmaSource = "https://www.inegi.org.mx/contenidos/saladeprensa/boletines/2026/uma/uma2026.pdf";
    public const string UmaSource2025 = "https://www.inegi.org.mx/temas/uma/";

    /// <summary>
    /// Two decimals, with halves rounded away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    public static decimal Cent(decimal v)
        => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// January gets its own value and every other month shares the second one.
    /// </summary>
    public static decimal Uma2026(int month) => month == 1 ? 113.14m : 117.31m;
    public static decimal Subsidy2026(int month) => month == 1 ? 536.21m : 535.65m;
    /// <summary>
    /// Any year other than 2025 falls through to the 2026 values, so callers must check the year
    /// first.
    /// </summary>
    public static decimal Uma(int year, int month) => year == 2025 ? (month == 1 ? 108.57m : 113.14m) : Uma2026(month);
    public static decimal Minimum(int year) => year == 2025 ? 278.80m : 315.04m;
    /// <summary>
    /// As with Uma, January differs from the rest of the year, and years other than 2025 use the
    /// 2026 amounts.
    /// </summary>
    public static decimal Subsidy(int year, int month) => year == 2025 ? (month == 1 ? 474.95m : 474.65m) : Subsidy2026(month);
    /// <summary>
    /// Any value that is not weekly, ten-day or fortnight, including an undefined enum value, is
    /// named as monthly.
    /// </summary>
    public static string PeriodName(SalaryPeriod p)
        => p == SalaryPeriod.Weekly ? "Semanal" : p == SalaryPeriod.TenDay ? "Decenal" : p == SalaryPeriod.Fortnight ? "Quincenal" : "Mensual";
    /// <summary>
    /// Monthly returns 30 here, but Calculate uses 30.4 days for monthly periods instead of this
    /// value.
    /// </summary>
    public static int DefaultDays(SalaryPeriod p)
        => p == SalaryPeriod.Weekly ? 7 : p == SalaryPeriod.TenDay ? 10 : p == SalaryPeriod.Fortnight ? 15 : 30;

    // SBC fijo: salario diario más prestaciones diarias integradas. Este motor no determina
    // si un trabajador es de salario fijo, variable o mixto; solo completa el cálculo con los
    // importes capturados después de esa revisión.
    public static (decimal Factor, decimal Sbc) Integrate(decimal daily, decimal aguinaldo,
        decimal vacation, decimal vacationPercent)
    {
        // Each of the four inputs must lie between 0 and 1,000,000 inclusive, or the call throws.
        if (new[] { daily, aguinaldo, vacation, vacationPercent }.Any(n => n < 0 || n > 1000000))
            throw new ArgumentException("Revisa los datos del SBC fijo.");
        // Factor is 1 plus yearly benefit days over 365, rounded to four places. Example:
        // aguinaldo 15, vacation 12 at 25% gives (15 + 3) / 365 = 0.0493, so the factor is 1.0493
        // and a daily wage of 300 gives an SBC of 314.79.
        var factor = decimal.Round(1m + ((aguinaldo + vacation * vacationPercent / 100m) / 365m), 4, MidpointRounding.AwayFromZero);
        return (factor, Cent(daily * factor));
    }

    // Tarifa mensual del ISR.
    public static decimal MonthlyTax(int year, decimal amount)
    {
        // Zero and negative amounts owe no tax and skip the table lookup.
        if (amount <= 0) return 0m;
        if (year == 2025)
        {
            var i = 0;
            // The scan keeps the last bracket whose lower limit is at or below the amount, which
            // relies on the array being ascending. Example: 10,000 lands on 6,332.06, giving
            // 371.83 + 3,667.94 × 10.88% = 770.90.
            for (var j = 0; j < MonthlyLow2025.Length; j++) if (amount >= MonthlyLow2025[j]) i = j;
            return Cent(MonthlyFixed2025[i] + Math.Max(0m, amount - MonthlyLow2025[i]) * Rates[i]);
        }
        // Every year other than 2025 uses the January 2026 monthly tariff.
        var brackets = Isr2026Tariffs.ForMonth(2026, 1);
        // An amount below every lower limit falls back to the first bracket, and Max keeps the
        // excess from going negative.
        var m = brackets.LastOrDefault(t => amount >= t.Lower) ?? brackets[0];
        // Bracket percentages are whole percents, so they are divided by 100, unlike the fractions
        // in Rates.
        return Cent(m.Fixed + Math.Max(0m, amount - m.Lower) * m.Percent / 100m);
    }

    /// <summary>
    /// Null fails the pattern, so a missing value is rejected the same way as a negative one or one
    /// above 1,000,000,000.
    /// </summary>
    private static bool Amount(decimal? n)
        => n is >= 0m and <= 1000000000m;

    /// <summary>
    /// Requires a non-null integer between 0 and max: 8 passes with max 62, but 7.5 fails.
    /// </summary>
    private static bool WholeDays(decimal? n, decimal max)
        => Amount(n) && n <= max && decimal.Truncate(n.Value) == n.Value;

    /// <summary>
    /// Returns the employer rate as a fraction. An SBC at or below the minimum gets the flat rate.
    /// Otherwise the SBC-to-UMA ratio picks a band: an SBC of 500 against a UMA of 117.31 is a
    /// ratio of about 4.26, which takes the top band.
    /// </summary>
    private static decimal CeavRate(int year, decimal sbc, decimal uma, decimal minimum)
    {
        if (sbc <= minimum) return .0315m;
        var ratio = sbc / uma;
        return year == 2025
            ? ratio switch
            { <= 1.5m => .03544m, <= 2m => .04426m, <= 2.5m => .04954m,
              <= 3m => .05307m, <= 3.5m => .05559m, <= 4m => .05747m, _ => .06422m }
            : ratio switch
            { <= 1.5m => .03676m, <= 2m => .04851m, <= 2.5m => .05556m,
              <= 3m => .06026m, <= 3.5m => .06361m, <= 4m => .06613m, _ => .07513m };
    }

    public static SalaryResult Calculate(SalaryInput input)
    {
        // The segments are copied into a fresh read-only array, so later changes to the caller's
        // collection cannot alter the validation or the returned input.
        input = input with { Segments = Array.AsReadOnly(input.Segments.ToArray()) };
        var errors = new List<string>();
        var pending = new List<string>();
        var notes = new List<string>();
        SalaryIsr? isr = null;
        SalaryImss? imss = null;

        // Un trabajador puede tener bonos/gratificaciones sin incapacidades ni ausencias; el total
        // del mes es la base de ISR y no debe quedar bloqueado por campos que no aplican.
        var totalPay = Amount(input.Salary) && Amount(input.Bonus) && Amount(input.Gratuity)
            ? Cent(input.Salary!.Value + input.Bonus!.Value + input.Gratuity!.Value) : (decimal?)null;
        // An out-of-range month takes priority in the message; otherwise an unsupported year gets
        // the message from FiscalYearTables.
        if (input.Year is not (2025 or 2026) || input.PaymentMonth is < 1 or > 12)
            errors.Add(input.PaymentMonth is < 1 or > 12 ? "Selecciona el mes de pago." : FiscalYearTables.PendingMessage(input.Year));
        if (!Enum.IsDefined(input.Period)) errors.Add("Periodo de tarifa inválido.");
        if (totalPay is null) errors.Add("Falta o es inválido el sueldo, bonos o gratificaciones; captura 0 cuando corresponda.");
        if (!Amount(input.SubsidyAlreadyApplied)) errors.Add("Define el subsidio ya aplicado en el mes de pago (0 si no hubo).");
        // The exemption flag is accepted only with the daily-minimum flag set and bonus and
        // gratuity exactly zero; a null bonus fails this check.
        if (input.OnlyMinimumInMonth && !(input.DailyMinimum && input.Bonus == 0m && input.Gratuity == 0m))
            errors.Add("La excepción del art. 96 exige que el mes tenga únicamente salario mínimo; revisa la confirmación y percepciones adicionales.");

        // The tax part needs a clean error list. Passing the checks above guarantees that totalPay
        // and SubsidyAlreadyApplied are non-null, which the null-forgiving reads below depend on.
        if (errors.Count == 0)
        {
            var income = totalPay!.Value;
            decimal Limit, Fixed, P;
            // The bracket pieces are kept separately, rather than calling MonthlyTax, because the
            // result shows limit, fixed amount, rate, excess and marginal tax.
            if (input.Period == SalaryPeriod.Monthly)
            {
                if (input.Year == 2025)
                {
                    var x = 0;
                    for (int t = 0; t < MonthlyLow2025.Length; t++) if (income >= MonthlyLow2025[t]) x = t;
                    Limit = MonthlyLow2025[x]; Fixed = MonthlyFixed2025[x]; P = Rates[x];
                }
                else
                {
                    var bracket = Isr2026Tariffs.ForMonth(2026, 1).LastOrDefault(t => income >= t.Lower)
                        ?? Isr2026Tariffs.ForMonth(2026, 1)[0];
                    // The percent is converted to a fraction so that P has the same scale as the
                    // Rates entries used by the other branches.
                    Limit = bracket.Lower; Fixed = bracket.Fixed; P = bracket.Percent / 100m;
                }
            }
            else
            {
                // The period's integer value indexes the three-row period tables, so any
                // non-monthly period must map to 0, 1 or 2.
                var i = (int)input.Period;
                var limits = input.Year == 2025 ? Low2025[i] : Low[i];
                var fixedAmounts = input.Year == 2025 ? Fixed2025[i] : SalaryFiscalEngine.Fixed[i];
                var idx = 0; for (int t = 0; t < limits.Length; t++) if (income >= limits[t]) idx = t;
                Limit = limits[idx]; Fixed = fixedAmounts[idx]; P = Rates[idx];
            }
            // With 30.4 days for monthly periods, the subsidy maximum and the income ceiling below
            // equal their full monthly amounts.
            var periodDays = input.Period == SalaryPeriod.Monthly ? 30.4m : DefaultDays(input.Period);
            var excess = Math.Max(0m, Cent(income - Limit));
            var marginal = Cent(excess * P);
            // Zero income withholds nothing, even though the first bracket would also give zero.
            var grossIsr = income == 0m ? 0m : Cent(Fixed + marginal);
            var monthlySubsidy = Subsidy(input.Year, input.PaymentMonth);
            // The monthly subsidy is scaled to the period. Example: 535.65 / 30.4 × 15 days gives
            // 264.30 for a fortnight.
            var subsidyMax = Cent(monthlySubsidy / 30.4m * periodDays);
            // The credit is the smaller of the period maximum and what remains of the month's
            // subsidy after earlier payments, and it never goes below zero.
            var credit = Math.Min(subsidyMax, Math.Max(0m, monthlySubsidy - input.SubsidyAlreadyApplied!.Value));
            // The year's ceiling is scaled the same way: 11,492.66 / 30.4 × 15 gives 5,670.72 for
            // a fortnight.
            var incomeLimit = Cent((input.Year == 2025 ? 10171m : 11492.66m) / 30.4m * periodDays);
            var exempt = input.DailyMinimum && input.OnlyMinimumInMonth;
            // The subsidy applies only when income is at or below the period's scaled income
            // ceiling. The applied subsidy is the credit, capped at the tax itself; the ISR withheld
            // is the tax minus it (zero under the art. 96 exemption).
            var appliedSubsidy = exempt ? 0m : income > 0m && income <= incomeLimit ? Math.Min(credit, grossIsr) : 0m;
            isr = new SalaryIsr(income, Limit, Fixed, P, excess, marginal, grossIsr,
                monthlySubsidy, credit, incomeLimit, appliedSubsidy, exempt ? 0m : Cent(grossIsr - appliedSubsidy), exempt);
            if (exempt) notes.Add("Art. 96 LISR: confirmado que en el mes únicamente se percibió salario mínimo. No se infiere por un promedio ni por el SBC.");
            // This note is added only when the captured prior subsidy exceeds the month's amount;
            // in that case the credit above is already zero.
            if (input.SubsidyAlreadyApplied > monthlySubsidy) notes.Add("El subsidio previo capturado supera el máximo mensual; no se aplica subsidio adicional. Revisa los pagos del mes.");
            notes.Add("Subsidio estimado por tarifa periódica y mes de pago. Revisa ingresos de todo el mes, otros pagos y máximo mensual; el excedente de subsidio no se entrega.");
        }

        // A missing SBC only marks the contributions as pending; the tax computed above is still
        // returned.
        if (input.Sbc is null) pending.Add("Pendiente de SBC: el ISR está calculado; falta el SBC para completar las cuotas y el neto del recibo.");
        else if (!Amount(input.Sbc) || input.Sbc <= 0m) pending.Add("El SBC diario debe ser mayor que cero; cero no completa las cuotas.");
        if (!Amount(input.RiskPercent) || input.RiskPercent > 100m) pending.Add("Captura la prima de riesgo del patrón (%); no se supone una prima.");
        // Period totals must be whole days, with at most 62 days in the period and at least one
        // day.
        if (!WholeDays(input.PeriodDays, 62m) || input.PeriodDays <= 0m || !WholeDays(input.PeriodIncapacity, 62m) || !WholeDays(input.PeriodAbsence, 62m))
            pending.Add("Revisa días, incapacidades y ausencias del periodo (días enteros).");
        if (input.Segments.Count < 1 || input.Segments.Count > 2) pending.Add("Divide la cotización en uno o dos meses explícitos.");

        var days = new List<SalaryDays>();
        foreach (var s in input.Segments)
        {
            // Each segment is checked against a chain of conditions, and only the first failure is
            // reported. Only a segment that passes all of them and has a positive SBC adds a row.
            if (s.Year is not (2025 or 2026) || s.Month is < 1 or > 12)
                pending.Add(FiscalYearTables.PendingMessage(s.Year));
            else if (!WholeDays(s.Days, DateTime.DaysInMonth(s.Year, s.Month)) || s.Days <= 0m || !WholeDays(s.Incapacity, 31m) || !WholeDays(s.UnpaidAbsence, 31m) || !WholeDays(s.AbsencesAlreadyApplied, 7m))
                pending.Add($"{s.Year}-{s.Month:00}: define días e incidencias y ausencias ya aplicadas; los faltantes no son cero.");
            else if (s.Incapacity + s.UnpaidAbsence > s.Days) pending.Add($"{s.Year}-{s.Month:00}: las incidencias se solapan o superan los días del tramo.");
            else if (!Amount(s.Uma) || s.Uma <= 0m || !Amount(s.Minimum) || s.Minimum <= 0m || s.Uma > 100000m || s.Minimum > 100000m) pending.Add($"{s.Year}-{s.Month:00}: revisa UMA y salario mínimo.");
            else if (input.Sbc.HasValue && input.Sbc > 0m && input.Sbc < s.Minimum) pending.Add($"{s.Year}-{s.Month:00}: SBC menor al salario mínimo capturado; requiere revisión.");
            else if (input.Sbc > 0m)
            {
                // The SBC is capped at 25 times the segment's UMA: 25 × 117.31 = 2,932.75.
                var applied = Math.Min(input.Sbc.Value, 25m * s.Uma.Value);
                // Only the part of the month's 7 absences not yet used is deducted. Example: 5
                // unpaid absences with 4 already applied gives 3.
                var unpaidApplied = Math.Min(s.UnpaidAbsence.Value, Math.Max(0m, 7m - s.AbsencesAlreadyApplied.Value));
                // The row stores three day counts: days less incapacity, days less incapacity and
                // applied absences, and days less applied absences.
                days.Add(new(s.Year, s.Month, s.Days.Value, s.Incapacity.Value,
                    s.UnpaidAbsence.Value, s.AbsencesAlreadyApplied.Value, unpaidApplied,
                    s.Days.Value - s.Incapacity.Value, s.Days.Value - s.Incapacity.Value - unpaidApplied,
                    s.Days.Value - unpaidApplied, s.Uma.Value, s.Minimum.Value, applied));
                if (input.Sbc > applied) notes.Add($"{s.Year}-{s.Month:00}: SBC limitado a 25 UMA ({Money(applied)}).");
                if (s.UnpaidAbsence + s.AbsencesAlreadyApplied >= 8m) notes.Add($"{s.Year}-{s.Month:00}: se aplica como máximo el remanente de 7 ausencias del mes con afiliación vigente. Ausencias de 8 días o más, bajas y movimientos requieren revisión; no se presume una baja.");
                if (s.Uma != Uma(s.Year, s.Month)) notes.Add($"{s.Year}-{s.Month:00}: UMA capturada manualmente; referencia diaria {Money(Uma(s.Year, s.Month))}.");
            }
        }
        if (input.Segments.GroupBy(s => (s.Year, s.Month)).Any(g => g.Count() > 1)) pending.Add("Los tramos no pueden repetir el mismo mes.");
        // Year times 12 plus month makes consecutive months differ by exactly one, even across a
        // year change: December followed by January still passes.
        if (input.Segments.Count == 2 && input.Segments[0].Year * 12L + input.Segments[0].Month + 1 != input.Segments[1].Year * 12L + input.Segments[1].Month)
            pending.Add("Los dos meses deben ser consecutivos.");
        // Sum over nullable decimals skips nulls, so the explicit HasValue check is what catches
        // missing segment fields.
        var enteredDays = input.Segments.Sum(s => s.Days);
        var enteredIncapacity = input.Segments.Sum(s => s.Incapacity);
        var enteredAbsences = input.Segments.Sum(s => s.UnpaidAbsence);
        if (input.Segments.Any(s => !s.Days.HasValue || !s.Incapacity.HasValue || !s.UnpaidAbsence.HasValue)
            || enteredDays != input.PeriodDays || enteredIncapacity != input.PeriodIncapacity || enteredAbsences != input.PeriodAbsence)
            pending.Add("La distribución mensual debe sumar los días e incidencias del periodo; no se prorratea automáticamente.");

        // Contributions run only when nothing is pending and every segment produced a day row.
        if (pending.Count == 0 && days.Count == input.Segments.Count)
        {
            var raw = new List<SalaryQuota>();
            // Computes the employer and worker amounts for one line. Under the daily-minimum flag
            // the worker amount moves to the employer and is recorded as absorbed. Example: a
            // basis of 100 × 15 days at 0.25% is 3.75, so the employer gains 3.75 and the worker
            // owes 0.
            static void AddQuota(string name, decimal employerRate, decimal workerRate, decimal basis, decimal count, bool rcv, string? employerRateLabel, ref SalaryInput input, ref List<SalaryQuota> raw)
            {
                var e = Cent(basis * count * employerRate); var w = Cent(basis * count * workerRate);
                var abs = input.DailyMinimum ? w : 0m;
                raw.Add(new(name, employerRateLabel ?? Pct(employerRate), workerRate == 0m ? "—" : Pct(workerRate), Cent(e + abs), w - abs, abs, rcv));
            }
            foreach (var d in days)
            {
                AddQuota("Cuota fija enfermedad y maternidad", .204m, 0, d.Uma, d.EmDays, false, "20.40% UMA", ref input, ref raw);
                // Only the part of the SBC above 3 UMA is charged; an SBC at or below that gives a
                // zero basis.
                AddQuota("Excedente de 3 UMA", .011m, .004m, Math.Max(0, d.AppliedSbc - 3 * d.Uma), d.EmDays, false, null, ref input, ref raw);
                AddQuota("Prestaciones en dinero", .007m, .0025m, d.AppliedSbc, d.EmDays, false, null, ref input, ref raw);
                AddQuota("Gastos médicos de pensionados", .0105m, .00375m, d.AppliedSbc, d.EmDays, false, null, ref input, ref raw);
                // The risk percent is non-null here, because a missing value would have added a
                // pending item and blocked this block.
                AddQuota("Riesgo de trabajo", input.RiskPercent!.Value / 100m, 0, d.AppliedSbc, d.OtherDays, false, null, ref input, ref raw);
                AddQuota("Invalidez y vida", .0175m, .00625m, d.AppliedSbc, d.OtherDays, false, null, ref input, ref raw);
                AddQuota("Guarderías y prestaciones sociales", .01m, 0, d.AppliedSbc, d.OtherDays, false, null, ref input, ref raw);
                AddQuota("Retiro", .02m, 0, d.AppliedSbc, d.RetirementDays, true, null, ref input, ref raw);
                AddQuota("Cesantía y vejez", CeavRate(d.Year, d.AppliedSbc, d.Uma, d.Minimum),
                    .01125m, d.AppliedSbc, d.OtherDays, true, null, ref input, ref raw);
                AddQuota("Infonavit · aportación patronal", .05m, 0, d.AppliedSbc, d.RetirementDays, true, null, ref input, ref raw);
            }
            // With two segments, lines of the same label are added together. Their employer rates
            // are joined with " / " when they differ, for example a CEAV rate that changes between
            // months. The worker rate and the Rcv flag are taken from the first row.
            var rows = raw.GroupBy(r => r.Label).Select(g => new SalaryQuota(g.Key,
                string.Join(" / ", g.Select(x => x.EmployerRate).Distinct()), g.First().WorkerRate,
                g.Sum(r => r.Employer), g.Sum(r => r.Worker), g.Sum(r => r.Absorbed), g.First().Rcv)).ToArray();
            // The Rcv flag decides whether a line counts toward the monthly social-security totals
            // or toward the retirement and housing totals.
            var imssEmployer = rows.Where(r => !r.Rcv).Sum(r => r.Employer);
            var imssWorker = rows.Where(r => !r.Rcv).Sum(r => r.Worker);
            var rcvEmployer = rows.Where(r => r.Rcv).Sum(r => r.Employer);
            var rcvWorker = rows.Where(r => r.Rcv).Sum(r => r.Worker);
            imss = new(Array.AsReadOnly(days.ToArray()), Array.AsReadOnly(rows), imssEmployer, imssWorker, rcvEmployer, rcvWorker,
                imssEmployer + rcvEmployer, imssWorker + rcvWorker, rows.Sum(r => r.Absorbed));
            if (input.DailyMinimum) notes.Add("Art. 36 LSS: cuota diaria mínima confirmada. Cuota obrera absorbida por el patrón: " + Money(imss.AbsorbedWorker) + "; el recibo no la descuenta, aunque el SBC integrado sea mayor.");
        }

        // The total deduction exists only when tax, contributions and the other deduction are all
        // present, and net pay follows it.
        var totalDeduction = isr is not null && imss is not null && Amount(input.OtherDeduction) ? Cent(isr.Withheld + imss.WorkerMonthly + imss.WorkerCeav + input.OtherDeduction!.Value) : (decimal?)null;
        var net = totalPay.HasValue && totalDeduction.HasValue ? Cent(totalPay.Value - totalDeduction.Value) : (decimal?)null;
        if (!Amount(input.OtherDeduction)) notes.Add("Otras deducciones pendientes; define 0 cuando no correspondan.");
        notes.Add("Sueldo, bonos y gratificaciones son importes efectivamente pagados: no se descuentan de nuevo las incidencias. Bonos y gratificaciones integran ISR; este auxiliar de SBC fijo no determina salario variable/mixto.");
        notes.Add("Importes de cotización del periodo, agrupados por entero mensual IMSS y bimestral RCV/Infonavit. No son un cálculo completo de esos meses/bimestres.");
        notes.Add("La aportación Infonavit del patrón se conserva en incapacidad. Amortización de crédito separada: solo importe revisado en Otras deducciones; no se calcula ni se elimina automáticamente.");
        notes.Add("Recibo informativo sin timbrado; no sustituye CFDI de nómina, SUA, declaración, finiquito ni revisión de supuestos especiales.");
        // Duplicate pending messages, such as the same year message from two segments, are
        // removed, while errors and notes are kept as added.
        return new(input, isr, imss, totalPay, totalDeduction, net, errors.AsReadOnly(),
            pending.Distinct().ToList().AsReadOnly(), notes.AsReadOnly(), DateTimeOffset.Now);
    }

    /// <summary>
    /// Null shows as "Pendiente"; a value such as 1234.5 is formatted with es-MX grouping as
    /// "$1,234.50".
    /// </summary>
    public static string Money(decimal? n) => n is null ? "Pendiente" : "$" + n.Value.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Takes a fraction and prints up to five decimals with a point, without trailing zeros: .00625
    /// becomes "0.625%".
    /// </summary>
    public static string Pct(decimal p) => (p * 100m).ToString("0.#####", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// These marginal rates are shared by every tariff in the class; index i matches bracket i of
    /// each lower-limit and fixed-amount table.
    /// </summary>
    static readonly decimal[] Rates = { .0192m, .0640m, .1088m, .1600m, .1792m, .2136m, .2352m, .3000m, .3200m, .3400m, .3500m };
    /// <summary>
    /// Lower limits of the period tariffs for years other than 2025, one ascending row per
    /// non-monthly period, selected by the period's integer value.
    /// </summary>
    static readonly decimal[][] Low = {
        new[]{.01m,194.47m,1650.68m,2900.88m,3372.12m,4037.33m,8142.76m,12834.09m,24502.46m,32669.92m,98009.67m},
        new[]{.01m,277.81m,2358.11m,4144.11m,4817.31m,5767.61m,11632.51m,18334.41m,35003.51m,46671.31m,140013.81m},
        new[]{.01m,416.71m,3537.16m,6216.16m,7225.96m,8651.41m,17448.76m,27501.61m,52505.26m,70006.96m,210020.71m}};
    /// <summary>
    /// Fixed amounts parallel to Low, row for row and index for index.
    /// </summary>
    static readonly decimal[][] Fixed = {
        new[]{0,3.71m,96.95m,232.96m,308.35m,427.56m,1304.45m,2407.86m,5908.35m,8521.94m,30737.49m},
        new[]{0,5.30m,138.50m,332.80m,440.50m,610.80m,1863.50m,3439.80m,8440.50m,12174.20m,43910.70m},
        new[]{0,7.95m,207.75m,499.20m,660.75m,916.20m,2795.25m,5159.70m,12660.75m,18261.30m,65866.05m}};
    /// <summary>
    /// The 2025 counterpart of Low, with the same row order and bracket count.
    /// </summary>
    static readonly decimal[][] Low2025 = {
        new[]{.01m,171.79m,1458.04m,2562.36m,2978.65m,3566.23m,7192.65m,11336.58m,21643.31m,28857.79m,86573.35m},
        new[]{.01m,245.41m,2082.91m,3660.51m,4255.21m,5094.61m,10275.21m,16195.11m,30919.01m,41225.41m,123676.21m},
        new[]{.01m,368.11m,3124.36m,5490.76m,6382.81m,7641.91m,15412.81m,24292.66m,46378.51m,61838.11m,185514.31m}};
    /// <summary>
    /// The 2025 counterpart of Fixed, parallel to Low2025.
    /// </summary>
    static readonly decimal[][] Fixed2025 = {
        new[]{0,3.29m,85.61m,205.80m,272.37m,377.65m,1152.27m,2126.95m,5218.92m,7527.59m,27150.83m},
        new[]{0,4.70m,122.30m,294.00m,389.10m,539.50m,1646.10m,3038.50m,7455.60m,10753.70m,38786.90m},
        new[]{0,7.05m,183.45m,441.00m,583.65m,809.25m,2469.15m,4557.75m,11183.40m,16130.55m,58180.35m}};
    /// <summary>
    /// The 2025 monthly tariff as brackets, for callers that scale it to cumulative months.
    /// </summary>
    public static IReadOnlyList<IsrBracket> MonthlyBrackets2025() => MonthlyLow2025
        .Select((low, i) => new IsrBracket(low, i + 1 < MonthlyLow2025.Length ? MonthlyLow2025[i + 1] - .01m : null, MonthlyFixed2025[i], Rates[i] * 100m))
        .ToArray();
    /// <summary>
    /// Ascending lower limits of the 2025 monthly tariff, read by MonthlyTax, Calculate and
    /// MonthlyBrackets2025.
    /// </summary>
    static readonly decimal[] MonthlyLow2025 = {.01m,746.05m,6332.06m,11128.02m,12935.83m,15487.72m,31236.50m,49233.01m,93993.91m,125325.21m,375975.62m};
    /// <summary>
    /// Fixed amounts parallel to MonthlyLow2025.
    /// </summary>
    static readonly decimal[] MonthlyFixed2025 = {0,14.32m,371.83m,893.63m,1182.88m,1640.18m,5004.12m,9236.89m,22665.17m,32691.18m,117912.32m};
}
