/*
 * Completes a LaborResult that already has its concepts classified by adding payroll withholding,
 * IMSS quotas and net pay. Contribution segments come from the input or from the payment date
 * range. The captured amounts are checked, then SalaryFiscalEngine.Calculate runs. Its subsidy and
 * ISR figures are recomputed for additional payments in the same period, and the modes then pick
 * the source of ISR and of quotas. The missing-item dictionary and the notes list start as copies
 * of the classified result's entries and build up through the method. They are returned in a new
 * copy of the result.
 */
using System.Collections.ObjectModel;

namespace ControlCfdiFiscal.ManualCalculators;

public static class LaborPayrollCalculator
{
    /// <summary>
    /// A value is accepted only when it is non-null and between 0 and 1,000,000,000 inclusive.
    /// </summary>
    private static bool Amount(decimal? v) => v is >= 0 and <= 1_000_000_000;

    /// <summary>
    /// Splits a date range into per-month segments whose UMA and minimum wage come from each
    /// segment's first day. For example, 2025-01-20 to 2025-02-10 yields January with 12 days and
    /// February with 10. An unset start, a reversed range or a span of 62 days or more gives no
    /// segments.
    /// </summary>
    public static IReadOnlyList<SalarySegment> CalendarSegments(DateOnly start, DateOnly end)
    {
        if (start == default || end < start || end.DayNumber - start.DayNumber >= 62) return Array.Empty<SalarySegment>();
        var list = new List<SalarySegment>();
        for (var d = start; d <= end;)
        {
            // The segment ends on the last day of d's month, or at end if that comes first.
            var month = new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            if (month > end) month = end;
            list.Add(new SalarySegment(d.Year, d.Month, month.DayNumber - d.DayNumber + 1, 0, 0, 0, LaborFiscalEngine.Uma(d), LaborFiscalEngine.Minimum(d, false)));
            d = month.AddDays(1);
        }
        // Ranges that touch three months are rejected: Jan 31 to Mar 1 spans only 29 days but
        // yields 1, 28 and 1 day segments, so the result is empty.
        return list.Count > 2 ? Array.Empty<SalarySegment>() : list.AsReadOnly();
    }

    public static LaborResult Apply(LaborResult classified, PerceptionsInput a)
    {
        var missing = classified.Missing.ToDictionary(x => x.Key, x => x.Value);
        var notes = classified.Notes.ToList();
        // Captured segments take precedence. Otherwise calendar segments are used, with a captured
        // minimum wage overriding each segment's default. With no segments at all, the day count
        // passed to the engine is null.
        var segments = a.CotisationSegments.Count > 0 ? a.CotisationSegments : CalendarSegments(a.Start, a.End).Select(s => s with { Minimum = a.Minimum ?? s.Minimum }).ToArray();
        var monthTaxable = classified.Taxable;
        if (!Amount(a.PriorTaxable) || !Amount(a.PriorIsr) || !Amount(a.PriorSubsidy) || !Amount(a.OtherMonthSubsidy))
            missing["priorBase"] = "Revisa acumulados del periodo y subsidio del mes.";
        if (!Amount(a.OtherDeduction))
            missing["odd"] = "Revisa otras deducciones.";
        // For an additional payment in the same period, the tariff is applied to the combined
        // base: 3,000 now plus 5,000 prior gives 8,000. A null current taxable amount stays null.
        var taxableInput = a.AdditionalPayment && monthTaxable is { } current ? current + a.PriorTaxable : monthTaxable;
        var minimumDaily = a.Daily is { } daily && daily > 0 && daily == a.Minimum;
        var soloMinimo = minimumDaily && a.OnlyMinimumInMonth;
        if (a.OnlyMinimumInMonth)
        {
            // A claim that the month paid only the minimum wage is rejected when the daily wage is
            // not exactly the captured minimum, or when any row after the first has income above
            // its non-income part.
            if (!soloMinimo || classified.Rows.Skip(1).Any(r => r.Amount > r.NoIncome))
            {
                missing["soloMinimo"] = "El mes debe tener únicamente salario mínimo.";
                soloMinimo = false;
            }
        }
        var input = new SalaryInput(a.PaymentDate.Year, a.PaymentDate.Month, a.Period, taxableInput, 0, 0, a.OtherDeduction, a.ActualSbc, a.RiskPercent ?? 0, segments.Count == 0 ? null : segments.Sum(s => s.Days), segments.Sum(s => s.Incapacity), segments.Sum(s => s.UnpaidAbsence), minimumDaily, soloMinimo, 0, "", "", false, segments);
        SalaryResult res = SalaryFiscalEngine.Calculate(input);
        // The engine ran with a risk premium of 0. Restoring null lets the report show the premium
        // as pending instead of 0.
        if (a.RiskPercent is null) res = res with { Input = res.Input with { RiskPercent = null } };
        if (res.Isr is { } periodIsr)
        {
            var priorSub = a.AdditionalPayment ? a.PriorSubsidy : 0;
            // The subsidy is recomputed for the month. With a monthly subsidy of 500, prior 200
            // and other-month 100, available is 200 and max is the smallest of MaximumSubsidy, 500
            // and 400. The subsidy is applied only when the base is positive and within
            // IncomeLimit, and never beyond gross ISR.
            var available = Math.Max(0, periodIsr.MonthlySubsidy - priorSub - a.OtherMonthSubsidy);
            var max = Math.Min(periodIsr.MaximumSubsidy, Math.Min(periodIsr.MonthlySubsidy, priorSub + available));
            var application = periodIsr.MinimumException ? 0 : periodIsr.Base > 0 && periodIsr.Base <= periodIsr.IncomeLimit ? Math.Min(max, periodIsr.Gross) : 0;
            var withheld = periodIsr.MinimumException ? 0 : LaborFiscalEngine.C(periodIsr.Gross - application);
            // Prior ISR is subtracted and the result floored at zero. For example, 800 withheld
            // minus 650 prior gives 150, while 900 prior gives 0 with no refund.
            var adjusted = Math.Max(0, LaborFiscalEngine.C(withheld - (a.AdditionalPayment ? a.PriorIsr : 0)));
            periodIsr = periodIsr with { MaximumSubsidy = max, AppliedSubsidy = application, Withheld = adjusted };
            res = res with { Isr = periodIsr };
            if (a.AdditionalPayment) notes.Add($"Pago adicional del mismo periodo: gravado previo {LaborFiscalEngine.Money(a.PriorTaxable)}, ISR previo {LaborFiscalEngine.Money(a.PriorIsr)}, subsidio previo {LaborFiscalEngine.Money(a.PriorSubsidy)}. Tarifa y subsidio acumulados una sola vez; se retiene solo la diferencia. Si resulta saldo a favor, el auxiliar no genera devolución automática.");
        }
        decimal? isr = res.Isr?.Withheld, worker = null, employer = null; string origin = "Motor de Sueldos: tarifa del periodo y mes de pago", quotaOrigin = "Motor de Sueldos: SBC vigente y días de afiliación por mes";
        // In manual mode, an invalid captured ISR becomes null and is flagged. In engine mode, ISR
        // is suppressed when the minimum-wage or prior-accumulation checks failed.
        if (a.IsrMode == "Manual") { isr = Amount(a.ManualIsr) ? a.ManualIsr : null; origin = "ISR manual revisado"; if (isr is null) missing["isrManual"] = "Captura ISR manual de este pago."; }
        else { if (res.IsrPending.Count > 0) missing["ISR"] = "ISR pendiente: " + res.IsrPending[0]; if (missing.ContainsKey("soloMinimo") || missing.ContainsKey("priorBase")) isr = null; }
        // Covered days set both quotas to 0, and manual mode accepts captured values. Engine mode
        // reports the employer total only when a risk premium was captured, because the engine ran
        // with 0 in that case.
        if (a.QuotaMode == "Cubiertas") { worker = employer = 0; quotaOrigin = "Días ya cotizados: no se retienen ni suman cuotas nuevamente"; }
        else if (a.QuotaMode == "Manual") { worker = Amount(a.ManualWorkerQuota) ? a.ManualWorkerQuota : null; employer = Amount(a.ManualEmployerQuota) ? a.ManualEmployerQuota : null; quotaOrigin = "Cuotas manuales revisadas de este pago"; if (worker is null) missing["imssManualWorker"] = "Captura cuota obrera manual."; if (employer is null) notes.Add("Aportación patronal manual pendiente; no se descuenta al neto del trabajador."); }
        else { worker = res.Imss?.WorkerTotal; employer = a.RiskPercent is not null && res.Imss is not null ? res.Imss.EmployerTotal : null; quotaOrigin = "Motor de Sueldos: SBC vigente y días de afiliación por mes"; if (a.ActualSbc is not > 0) missing["sbc"] = "Captura SBC diario vigente."; if (a.RiskPercent is null) { missing["riesgo"] = "Falta para total patronal; cuota obrera independiente."; notes.Add("Prima de riesgo pendiente: el total patronal no se determina. La cuota obrera no depende de ese parámetro y puede calcularse con SBC e incidencias conocidos."); } if (res.ImssPending.Count > 0) missing["IMSS"] = "IMSS pendiente: " + res.ImssPending[0]; }
        // In-kind amount is the sum, over in-kind benefits, of value minus the worker-paid part
        // (floored at 0), plus savings deposited to the fund. For example, 1,000 less 150, plus
        // 300 in savings, gives 1,150.
        decimal? inKind = classified.Gross is null ? null : LaborFiscalEngine.C(a.Benefits.Where(b => b.InKind).Sum(b => Math.Max(0, (b.Value ?? 0) - (b.WorkerPaid ?? 0))) + (a.SavingInCash ? 0 : a.Saving));
        decimal? cashGross = classified.Gross is { } gross && inKind is { } kind ? LaborFiscalEngine.C(gross - kind) : null;
        // Net is cash minus ISR, the worker quota and other deductions, and only when every part
        // is known; the employer quota never enters it.
        decimal? net = cashGross is { } cash && isr is { } tax && worker is { } quota && Amount(a.OtherDeduction) ? LaborFiscalEngine.C(cash - tax - quota - a.OtherDeduction) : null;
        // A negative net becomes null and replaces any earlier other-deductions message with one
        // saying deductions exceed the cash.
        if (net is < 0) { net = null; missing["odd"] = "Deducciones mayores al efectivo disponible."; }
        notes.Add("Efectivo y prestaciones en especie/depósito al fondo se muestran separados. La cuota patronal nunca se descuenta al neto. Otras deducciones son manuales; no se descuentan otra vez ausencias o incapacidades del sueldo capturado.");
        notes.Add("SBC vigente independiente: incluye el salario fijo/variable registrado. El integrable clasificado del pago no se añade automáticamente; los variables corresponden al bimestre posterior según LSS30. La sugerencia de SBC fijo requiere prestaciones confirmadas.");
        notes.Add(quotaOrigin + ". Importes del tramo capturado, no liquidación completa del mes/bimestre ni sustituto de SUA.");
        // Engine notes starting with the two listed prefixes are left out.
        notes.AddRange(res.Notes.Where(n => !n.StartsWith("Sueldo, bonos") && !n.StartsWith("Recibo informativo")));
        return classified with { Payroll = res, CashGross = cashGross, InKindGross = inKind, WorkerQuota = worker, EmployerQuota = employer, Isr = isr, Net = net, IsrOrigin = origin, QuotaOrigin = quotaOrigin, Missing = new ReadOnlyDictionary<string, string>(missing), Notes = notes.AsReadOnly() };
    }
}
