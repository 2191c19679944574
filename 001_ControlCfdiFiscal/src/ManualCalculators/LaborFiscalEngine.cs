/*
 * Computes payroll perceptions and separation settlements, splitting each amount into exempt,
 * taxable and integrable parts using reference tables keyed by year and month. Perceptions and
 * Settlement both collect input problems in an error dictionary keyed by short codes. If basic
 * fields fail, they return early with one placeholder row. Otherwise they add LaborRow entries
 * through local helpers and pass everything to Finish, which totals the columns. A null in any row
 * column makes that column's total null, so a pending value reaches the result instead of being
 * counted as zero. Perceptions then goes through LaborPayrollCalculator.Apply, while Settlement
 * computes its ordinary and special withholding itself.
 */
namespace ControlCfdiFiscal.ManualCalculators;
using System.Globalization;
using ControlCfdiFiscal.Core;
using System.Collections.ObjectModel;

public static class LaborFiscalEngine
{
    public const string Sources = "LFT arts.48-53,61,66-68,73,75,76,79-80,84,87,89,162,485-486; LISR arts.27XI,93-96; LSS27-32,36; SCJN2013286,2023036,2022609,ejecutoria29510; decretos subsidio2025/2026. Revisión oficial 12-10-2026.";
    /// <summary>
    /// Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35; every stored amount passes through here.
    /// </summary>
    public static decimal C(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// For 2025 and 2026, January uses one daily value and every later month the next one. Any
    /// other year yields 0, so callers must reject those years first or only compare against the
    /// result.
    /// </summary>
    public static decimal Uma(DateOnly date) => date.Year == 2026 ? date.Month == 1 ? 113.14m : 117.31m : date.Year == 2025 ? date.Month == 1 ? 108.57m : 113.14m : 0m;
    /// <summary>
    /// The border flag picks the zone value; outside 2025 and 2026 this returns 0. Perceptions
    /// calls it with border false for the onerous lodging and food threshold.
    /// </summary>
    public static decimal Minimum(DateOnly date, bool border) => date.Year == 2026 ? border ? 440.87m : 315.04m : date.Year == 2025 ? border ? 419.88m : 278.80m : 0m;
    /// <summary>
    /// Follows the same January split as Uma and feeds the annual cap for social-benefit exemption.
    /// </summary>
    public static decimal AnnualUma(DateOnly date) => date.Year == 2026 ? date.Month == 1 ? 41273.52m : 42794.64m : date.Year == 2025 ? date.Month == 1 ? 39606.36m : 41273.52m : 0m;
    /// <summary>
    /// The one-argument overload is fixed to the 2026 tariff; both overloads delegate to
    /// SalaryFiscalEngine.
    /// </summary>
    public static decimal MonthlyTax(decimal amount) => MonthlyTax(2026, amount);
    public static decimal MonthlyTax(int year, decimal amount) => SalaryFiscalEngine.MonthlyTax(year, amount);
    /// <summary>
    /// Remaining annual exemption: the payment limited by what is left of the cap. With payment
    /// 5000 and cap 3000, used 1000 gives 2000 and used 4000 gives 0.
    /// </summary>
    public static decimal AnnualAvailable(decimal payment, decimal cap, decimal used) => C(Math.Min(payment, Math.Max(0m, cap - used)));
    /// <summary>
    /// Years 1 to 5 give 12, 14, 16, 18 and 20 days, and 0 or negative counts as year 1. From year
    /// 6 each five-year block adds 2, so years 6 to 10 give 22 and 11 to 15 give 24.
    /// </summary>
    public static int VacationEntitlement(int serviceYear) => serviceYear <= 5 ? 10 + 2 * Math.Max(1, serviceYear) : 22 + 2 * ((serviceYear - 6) / 5);
    /// <summary>
    /// Counts whole anniversaries reached by end. From 2020-03-15 to 2025-03-14, y starts at 5, but
    /// 2025-03-15 is after end, so the result is 4. Negative spans clamp to 0.
    /// </summary>
    public static int CompletedYears(DateOnly start, DateOnly end) { int y = end.Year - start.Year; if (start.AddYears(y) > end) y--; return Math.Max(0, y); }
    /// <summary>
    /// Adds one year only when end is strictly more than six months past the last anniversary. From
    /// 2020-01-10 to 2025-07-11 this gives 6, while 2025-07-10 exactly gives 5.
    /// </summary>
    public static int SeparationYears(DateOnly start, DateOnly end) { var y = CompletedYears(start, end); return y + (end > start.AddYears(y).AddMonths(6) ? 1 : 0); }
    public static decimal CalendarMonths(DateOnly start, DateOnly end)
    {
        // Finds the whole months first, then adds the fraction of the following month measured in
        // days. From 2025-01-15 to 2025-03-01, n drops from 2 to 1 and 14 of 28 days remain,
        // giving 1.5. An end before start returns 0.
        int n = (end.Year - start.Year) * 12 + end.Month - start.Month; if (start.AddMonths(n) > end) n--; if (n < 0) return 0;
        var a = start.AddMonths(n); var b = start.AddMonths(n + 1);
        return n + (decimal)(end.DayNumber - a.DayNumber) / (b.DayNumber - a.DayNumber);
    }
    /// <summary>
    /// The factor 450 is 15 months of 30 days. A base of 500 with 3 months after the first 12 gives
    /// 500 × 450 × 0.02 × 3 = 13500. A negative month count yields 0.
    /// </summary>
    public static decimal SimpleInterest(decimal daily, decimal monthsAfter12) => C(daily * 450m * .02m * Math.Max(0m, monthsAfter12));

    /// <summary>
    /// Null fails; otherwise the value must lie between 0 and one billion inclusive, and must be
    /// above zero when positive is set.
    /// </summary>
    static bool Valid(decimal? n, bool positive = false) => n is not null and >=0 and <=1_000_000_000m && (!positive || n > 0m);
    static decimal? Sum(IEnumerable<decimal?> items)
    {
        // Returns null as soon as any item is null, so a pending row column nulls the total; an
        // empty sequence sums to 0.
        var a = items.ToArray(); return a.Any(v => v is null) ? null : C(a.Sum(v => v!.Value));
    }
    /// <summary>
    /// NoIncome is never null and is summed directly. Net needs canNet plus gross, ISR and
    /// deduction all present. A negative net becomes null and adds an "odd" entry; a null net skips
    /// that check, because lifted comparison with null is false.
    /// </summary>
    static LaborResult Finish(string name, DateOnly date, List<LaborRow> rows, Dictionary<string, string> missing, List<string> notes, decimal? isr = null, decimal? deduction = null, bool canNet = false)
    {
        var p = Sum(rows.Select(r => r.Amount)); var ex = Sum(rows.Select(r => r.Exempt)); var t = Sum(rows.Select(r => r.Taxable)); var i = Sum(rows.Select(r => r.Integrable));
        decimal? net = canNet && p is not null && isr is not null && deduction is not null ? C(p.Value - isr.Value - deduction.Value) : null;
        if (net < 0m) { missing["odd"] = "Descuentos mayores al disponible; revisa."; net = null; }
        return new LaborResult(name, date, Array.AsReadOnly(rows.ToArray()), p, ex, t, rows.Sum(r=>r.NoIncome), i, isr, net, new ReadOnlyDictionary<string, string>(missing), notes.AsReadOnly());
    }

    /// <summary>
    /// Validates the period, then builds rows for salary, overtime and rest days, Sunday premium,
    /// vacation premium, aguinaldo, PTU, awards, bonuses, pantry, savings fund and each benefit.
    /// Errors found after the early return do not stop the calculation; they travel in the result
    /// beside the affected rows.
    /// </summary>
    public static LaborResult Perceptions(PerceptionsInput a)
    {
        // Days caps both the paid days and the span of the period; Hours caps the daily shift.
        const int Days = 366, Hours = 12;
        var rows = new List<LaborRow>(); var errors = new Dictionary<string, string>(); var notes = new List<string>();
        // A daily salary is optional only for an additional payment with no day-based items and no
        // valued lodging or food benefit, because those items are priced from the daily salary.
        bool dailyRequired = !a.AdditionalPayment || a.ExtraDays.Count>0 || a.Sundays>0 || a.VacationDays>0 || a.AguinaldoDays>0 || a.Benefits.Any(b=>b.Value>0 && b.Kind is "Habitación" or "Alimentación");
        if (!Valid(a.Daily, dailyRequired)) errors["sd"] = "Captura salario diario; 0 solo si este pago no lo usa.";
        // Paid days must be above zero for a regular payment; an additional payment may use 0.
        if (Valid(a.Days, !a.AdditionalPayment) && a.Days <= Days) {} else errors["dias"] = "Revisa días pagados.";
        if (Valid(a.HoursPerDay,true) && a.HoursPerDay<=Hours) {} else errors["jor"] = $"Jornada de 1 a {Hours} horas.";
        if (!Valid(a.Uma, true)) errors["uma"] = "UMA mayor que cero.";
        if (!Valid(a.Minimum, true)) errors["smg"] = "Revisa salario mínimo.";
        if (a.End < a.Start || (a.End.DayNumber-a.Start.DayNumber) > Days) errors["periodo"]="Revisa fechas del periodo.";
        if (a.PaymentDate.Year is not (2025 or 2026)) errors["fecha"]=FiscalYearTables.PendingMessage(a.PaymentDate.Year);
        // The placeholder row's null columns make every total null, so no partial figures come
        // back with these errors.
        if (errors.Count>0) { rows.Add(new("Sueldo","Sueldo",null,null,null,0,null,"")); return Finish("Percepciones laborales",a.PaymentDate,rows,errors,notes); }

        decimal daily=a.Daily!.Value, days=a.Days!.Value, uma=a.Uma!.Value, h=a.HoursPerDay!.Value;
        // A mismatch is only recorded. Later the weekly full exemption still requires the daily
        // salary to equal the minimum, so a mismatched worker falls back to the capped rule.
        bool minimumWageWorker = a.MinimumWorker; if (minimumWageWorker && daily!=a.Minimum!.Value) errors["smg"]="Salario mínimo exige cuota diaria igual al mínimo de la zona.";
        // An additional payment books zero salary; the salary row is fully taxable and never
        // integrable.
        decimal salary = a.AdditionalPayment ? 0 : C(daily * days);
        rows.Add(new("Sueldo","Sueldo incluido en este pago", salary,0,salary,0,0,a.AdditionalPayment?"Pago adicional: no se vuelve a sumar el sueldo ya pagado.":"Base fija; no se suma otra vez al SBC."));
        var extras=a.ExtraDays.OrderBy(x=>x.Date).ToArray();
        // One bad entry skips the whole overtime block and adds a null placeholder row. A bad
        // entry is a date outside the period, hours outside 0 to 24, hours that push the shift
        // past 24, or a repeated date.
        if (extras.Any(InvalidExtra) || extras.GroupBy(x=>x.Date).Any(g=>g.Count()>1)) { errors["extras"]="Revisa fechas, horas y duplicados por día."; rows.Add(new("Percepciones","Horas extra y descansos",null,null,null,0,null,"")); }
        else
        {
            decimal doublePay=0, tripleTax=0, overtimeIntegrable=0, restTotal=0, restExempt=0, overtimeExempt=0;
            // The key is the Monday of each date's week, since (DayOfWeek + 6) % 7 is 0 for Monday
            // and 6 for Sunday. For example, a Sunday moves back 6 days.
            foreach(var week in extras.GroupBy(x=>x.Date.AddDays(-((int)x.Date.DayOfWeek+6)%7)))
            {
                // Each week starts with 9 double hours. remainingDouble is a separate weekly
                // budget of double hours that can count toward the exemption.
                decimal doubleHoursLeft = 9, remainingDouble = 9, doubleTax=0, tripleT=0, restT=0, totalWeek=0, totalWeekExempt=0; int restCount=0;
                foreach(var x in week.OrderBy(e=>e.Date))
                {
                    // Double hours are used in date order. Entries of 5 and then 6 hours give 5
                    // double hours, then 4 double and 2 triple.
                    decimal d=Math.Min(x.Hours, doubleHoursLeft); doubleHoursLeft-=d; var t=x.Hours-d;
                    doubleTax += d*daily/h*2; tripleT += t*daily/h*3;
                    bool may2026=x.Date>=new DateOnly(2026,5,1);
                    // From 2026-05-01, up to 4 worked days a week qualify, and each day's eligible
                    // hours are 12 minus the shift, capped at 4. An 8-hour shift gives 4 and a
                    // 10-hour shift gives 2. Earlier dates use 3 days and 3 hours.
                    int max=may2026?4:3; decimal rh=may2026?Math.Max(0,Math.Min(4,12-h)):3m;
                    // Eligible hours are the smallest of that day's double hours, the daily cap
                    // and the weekly budget. Only days with hours count toward the qualifying
                    // days.
                    decimal rd=x.Hours>0 && restCount<max?Math.Min(d,Math.Min(rh,remainingDouble)):0m; if(x.Hours>0)restCount++;
                    remainingDouble-=rd; restT += rd*daily/h*2;
                    if(x.RestWorked) {
                        // A worked rest day adds twice the daily salary on top of the salary
                        // already paid. It counts toward the exemption unless it is a substituted
                        // rest day.
                        decimal rr=2m*daily; totalWeek+=rr; if(!x.SubstituteRest) totalWeekExempt+=rr;
                    }
                    // Integrable overtime is the double hours not counted as eligible plus every
                    // triple hour.
                    overtimeIntegrable+= (d-rd)*daily/h*2+t*daily/h*3;
                }
                decimal eligible=restT+totalWeekExempt;
                // The exemption is all eligible pay for a minimum-wage worker; otherwise it is
                // half, capped at 5 UMA per week. Eligible pay of 4000 with UMA 100 gives
                // min(2000, 500) = 500.
                decimal weekExempt=minimumWageWorker && daily==a.Minimum!.Value ? eligible : Math.Min(0.5m*eligible, 5*uma);
                // The weekly exemption is split in proportion to overtime and rest pay. Overtime
                // of 1000 within 4000 eligible takes 125 of a 500 exemption, and the rest days
                // take 375.
                decimal extraExempt=eligible==0?0:weekExempt*restT/eligible;
                // Each week is rounded before being added, so unused budget never carries to
                // another week.
                overtimeExempt += C(extraExempt); restExempt += C(weekExempt-extraExempt); doublePay+=C(doubleTax); tripleTax+=C(tripleT); restTotal+=C(totalWeek);
            }
            AddRow("Horas extra", doublePay+tripleTax, overtimeExempt, overtimeIntegrable, "9 horas dobles por semana en 2025/2026; márgenes diarios según fecha. Resto triple/gravado; no se trasladan cupos entre semanas.",0);
            AddRow("Descansos trabajados · adicional", restTotal, restExempt, restTotal, "La cuota ordinaria ya está en sueldo. Exención conjunta con extras, semana a semana; sustitución no exenta.",0);
        }
        // Counts the Sundays in the inclusive period: span plus one days from Start.
        int sundayDays = Enumerable.Range(0,a.End.DayNumber-a.Start.DayNumber+1).Count(IsSunday);
        // A valid count adds a premium of 25% of the daily salary per Sunday, exempt up to one UMA
        // per Sunday and fully integrable. A bad count adds a zero row with null columns.
        if (a.Sundays<0 || a.Sundays>sundayDays) { errors["dom_d"]="Domingos mayores a los del periodo."; AddRow("Prima dominical",0,null,null); }
        else { decimal premium=.25m*daily*a.Sundays; AddRow("Prima dominical",premium,Math.Min(premium,uma*a.Sundays),premium); }
        // A daily salary of 500, 12 vacation days and 25% give a vacation premium of 1500.
        decimal prima=daily*a.VacationDays*a.VacationPercent/100, ag=daily*a.AguinaldoDays;
        // These checks come after the amounts are computed, so the rows are still added and the
        // error rides along.
        if (a.VacationDays<0 || a.VacationPercent<25 || a.AguinaldoDays<0 || new[]{a.Ptu,a.Punctuality,a.Attendance,a.Bonus,a.Pantry,a.Saving,a.UsedAguinaldoExempt,a.UsedVacationExempt,a.UsedPtuExempt}.Any(v=>v<0||v>1000000000m)) errors["prestaciones"]="Revisa importes y prima vacacional mínima25%.";
        // The exemption applies only with GeneralBenefits, up to 15 UMA a year minus what was
        // already used. Integration is zero when the confirmed factor already includes the
        // benefit.
        AddRow("Prima vacacional",prima,a.GeneralBenefits?AnnualAvailable(prima,15m*uma,a.UsedVacationExempt):0,a.FactorIncludesBenefits?0:prima,a.FactorIncludesBenefits?"Ya considerada en factor confirmado.":"Prestación adicional: revisar salario fijo/variable.");
        AddRow("Aguinaldo",ag,a.GeneralBenefits?AnnualAvailable(ag,30m*uma,a.UsedAguinaldoExempt):0,a.FactorIncludesBenefits?0:ag,a.FactorIncludesBenefits?"Ya considerado en factor confirmado.":"Revisar salario fijo/variable.");
        // PTU always gets its own annual 15 UMA exemption and never integrates.
        AddRow("PTU",a.Ptu,AnnualAvailable(a.Ptu,15m*uma,a.UsedPtuExempt),0,"No integra SBC.");
        foreach((string label,decimal award) in new[]{("Premio de puntualidad",a.Punctuality),("Premio de asistencia",a.Attendance)})
        {
            // The ISR exemption is zero, and only the excess over 10% of current SBC times days
            // integrates. An award of 800 with SBC 300 over 15 days integrates 350. A nonzero
            // award without a valid SBC stays pending.
            decimal? val = award==0?0m : !Valid(a.ActualSbc,true)?(decimal?)null : Math.Max(0,award-a.ActualSbc!.Value*days*.1m);
            if(val is null) errors["sbc"]="SBC vigente para cuantificar premios.";
            AddRow(label,award,0,val,"Excedente de 10% por premio sobre SBC vigente; clasificación distinta de ISR.");
        }
        AddRow("Bonos, comisiones y gratificaciones",a.Bonus,0,a.Bonus);
        decimal? socialRemaining=null;
        // When salary plus social benefits stay within 7 annual UMA, all social benefits are
        // exempt. Otherwise the cap is social benefits, limited to the larger of one annual UMA
        // and 7 annual UMA minus salary. With an annual UMA of 40000, salary 250000 and social
        // 50000, the cap is max(40000, 30000) = 40000. The budget stays null unless requested with
        // valid inputs.
        if(a.SocialRequirements && Valid(a.AnnualSalary,false)&&Valid(a.AnnualSocial,false)){ decimal au=AnnualUma(a.PaymentDate),all=a.AnnualSalary!.Value+a.AnnualSocial!.Value,limit=all<=7*au?a.AnnualSocial!.Value:Math.Min(a.AnnualSocial!.Value,Math.Max(au,7*au-a.AnnualSalary!.Value));socialRemaining=Math.Max(0,limit-a.SocialExemptUsed);}
        // Pantry draws on the shared social budget before any benefit does. For IMSS, only the
        // part above 40% of UMA times days integrates.
        AddRow("Despensa",a.Pantry,a.PantrySocial?SocialExempt(a.Pantry):0,Math.Max(0,a.Pantry-.4m*uma*days),"ISR: naturaleza/requisitos propios. IMSS: excedente40% UMA; no se presume exención por nombre.");
        // Any status other than the two recognized ones leaves the amount null and records a
        // confirmation error. Meeting requirements makes the ISR amount fully exempt and the IMSS
        // integration zero.
        decimal? isrSaving=a.Saving==0?0:a.SavingIsr=="Cumple requisitos"?a.Saving:a.SavingIsr=="No cumple"?0:(decimal?)null, imssSaving=a.Saving==0?0:a.SavingImss=="Cumple requisitos"?0:a.SavingImss=="No cumple"?a.Saving:(decimal?)null;
        if(isrSaving is null) errors["ahorroISR"]="Confirma requisitos ISR del ahorro."; if(imssSaving is null) errors["ahorroIMSS"]="Confirma depósitos/retiros del ahorro.";
        AddRow("Fondo de ahorro · aportación patrón",a.Saving,isrSaving,imssSaving,"ISR: generalidad, igualdad, permanencia y límites anuales13%/1.3UMA anual. IMSS: igualdad y hasta2 retiros/año, separados. Fuera del tope general de previsión social si cumple.");
        foreach(var benefit in a.Benefits)
        {
            // An invalid benefit adds a null placeholder row and moves on. Errors are keyed by
            // benefit kind, so a later benefit of the same kind overwrites the message.
            if(!Valid(benefit.Value)||!Valid(benefit.WorkerPaid)) { errors[benefit.Kind]="Revisa valor y pago del trabajador."; rows.Add(new("Especie", benefit.Kind,null,null,null,0,null,"")); continue; }
            // Only the part the worker did not pay counts; a fully paid benefit adds no row at
            // all.
            decimal taxable=Math.Max(0,benefit.Value!.Value-benefit.WorkerPaid!.Value); if(taxable==0) continue;
            bool notIncome = benefit.InKind && (benefit.Kind=="Alimentación" && benefit.TaxTreatment=="Comedor art94" || benefit.Kind=="Otras prestaciones" && benefit.TaxTreatment=="Herramienta laboral art94");
            // Income-excluded items and the taxed treatment get zero exemption. Lodging with
            // requirements is fully exempt, and social benefit with requirements draws from the
            // shared budget. Anything else stays pending.
            decimal? ex1 = notIncome ? 0 : benefit.TaxTreatment=="Gravado"?0:benefit.TaxTreatment=="Habitación art93X"&&benefit.Requirements?(decimal?)taxable:benefit.TaxTreatment=="Previsión social"&&benefit.Requirements?SocialExempt(taxable):null;
            if(ex1 is null) errors[benefit.Kind]="Naturaleza/requisitos ISR pendientes.";
            // Cash integrates fully. In-kind lodging or food is onerous when the worker pays at
            // least 20% of the general minimum times days, which gives zero integration. Otherwise
            // it integrates at 25% of salary times days for lodging or three meals, or 8.33% per
            // meal, with 0 meals clamped to 1. A daily salary of 400 over 15 days with 2 meals
            // gives 999.6.
            decimal? integration; string rowNote;
            if(!benefit.InKind){ integration=taxable; rowNote="Efectivo: no aplicar exclusión por especie."; }
            else if(benefit.Kind is "Habitación" or "Alimentación") { decimal min=Minimum(a.PaymentDate,false)*.2m*days; bool due=benefit.WorkerPaid>=min; integration=due?0:daily*days*(benefit.Kind=="Habitación"?.25m:benefit.Meals==3?.25m:.0833m*Math.Clamp(benefit.Meals,1,2)); rowNote=due?"Onerosa: criterio literal IMSS02/2024, 20%SMG-CDMX por concepto; supuesto visible, no UMA ni frontera.":"Adición legal LSS32:25% habitación/3 comidas;8.33% por comida. No usar valor comercial como SBC."; }
            else { integration=notIncome?0:taxable; rowNote=notIncome?"Herramienta de trabajo: no ingresoISR, clasificación IMSS separada.":"Prestación personal integrable; revisar fijo/variable."; }
            // The note text comes from rowNote.
            AddRow(benefit.Kind,taxable,ex1,integration,rowNote,notIncome?taxable:0);
        }
        notes.Add("Previos de exención en0 son supuesto visible y editable. Aguinaldo/PV/PTU tienen límites independientes; generalidad cuando procede.");
        notes.Add("Importe integrable es clasificación; no equivale a SBC diario ni se divide por días. Las cuotas usan el SBC vigente capturado. Variables: bimestre previo y días devengados, LSS30.");
        // Adds a note only when the entered UMA differs from the date table.
        if(a.Uma!=Uma(a.PaymentDate)) notes.Add($"UMA modificada manualmente; referencia por fecha: {Uma(a.PaymentDate)}");
        // The finished result passes with its input to LaborPayrollCalculator.Apply, which
        // produces the value returned.
        return LaborPayrollCalculator.Apply(Finish("Percepciones laborales",a.PaymentDate,rows,errors,notes),a);

        // The local functions capture the input, the shift hours, rows, errors and the social
        // budget.
        bool InvalidExtra(ExtraDay x)=>x.Date<a.Start||x.Date>a.End||x.Hours<0||x.Hours>24||x.Hours+h>24;
        bool IsSunday(int i)=>a.Start.AddDays(i).DayOfWeek==DayOfWeek.Sunday;
        // Zero amounts return 0 without needing the budget. Each call reduces the shared
        // remainder, so items earlier in processing order keep priority.
        decimal? SocialExempt(decimal amount) { if(amount==0) return 0; if(socialRemaining is null) { errors["social"]="Acumulados anuales para previsión social."; return null; } decimal value=Math.Min(amount,socialRemaining.Value); socialRemaining-=value; return C(value); }
        // Taxable is amount minus exemption minus non-income, never below 0: 1000 with 300 exempt
        // gives 700. A null exemption makes taxable null too.
        void AddRow(string label,decimal amount,decimal? ex,decimal? integration,string note="",decimal noIncome=0) { amount=C(amount); rows.Add(new("Percepciones",label,amount,ex is null?null:C(ex.Value),ex is null?null:C(Math.Max(0,amount-ex.Value-noIncome)),C(noIncome),integration is null?null:C(integration.Value),note)); }
    }

    /// <summary>
    /// Builds settlement rows (Finiquito), separation rows (Separación) and court-related rows
    /// (Vencidos), then computes ordinary withholding on the first group and one special
    /// withholding on the other two combined.
    /// </summary>
    public static LaborResult Settlement(SettlementInput a)
    {
        var rows=new List<LaborRow>(); var errors=new Dictionary<string, string>(); var notes=new List<string>();
        if (!Valid(a.Daily, true)) errors["sd"]="Captura salario diario ordinario.";
        if (!Valid(a.Uma,true)) errors["uma"]="UMA mayor que cero.";
        // The minimum-wage message depends on whether that payment year's tables are loaded.
        if (!Valid(a.Minimum,true)) errors["smg"]= a.PaymentDate==default || FiscalYearTables.IsLoaded(a.PaymentDate.Year)?"Revisa salario mínimo y zona.":FiscalYearTables.PendingMessage(a.PaymentDate.Year);
        // Rejects a missing entry date, an exit before entry, a payment before exit, and more than
        // 80 calendar years of service.
        if (a.Entry==default || a.Exit<a.Entry || a.PaymentDate<a.Exit || a.Exit.Year-a.Entry.Year>80) errors["fechas"]="Revisa ingreso, baja y pago.";
        if (a.AguinaldoDays<15) errors["agu"]="Aguinaldo mínimo15 días.";
        if (a.VacationPercent<25) errors["pv"]="Prima vacacional mínima25%.";
        if (new[]{a.SalaryDaysDue,a.VacationBalance,a.VacationTakenCurrentCycle,a.AguinaldoPaid,a.Ptu,a.OtherPayment,a.OtherDeduction,a.UsedAguinaldoExempt,a.UsedVacationExempt,a.UsedPtuExempt,a.PriorTaxable,a.PriorIsr,a.PriorSubsidy}.Any(v=>v<0||v>1000000000m)) errors["importes"]="Importes de0 o más; revisa captura.";
        if (!new[] { "Renuncia","Despido justificado","Despido injustificado","Rescisión por causa del patrón"}.Contains(a.Cause)) errors["mot"]="Selecciona supuesto de baja.";
        // Returns with a null placeholder so every total and the net stay pending.
        if (errors.Count>0) { rows.Add(new("Finiquito","Finiquito",null,null,null,0,null,"")); return Finish("Finiquito e indemnización",a.PaymentDate,rows,errors,notes); }
        decimal daily=a.Daily!.Value, uma=a.Uma!.Value;
        // The current service cycle runs from the last anniversary up to, but not including, the
        // next one.
        int completed=CompletedYears(a.Entry,a.Exit); DateOnly anniversary=a.Entry.AddYears(completed), nextAnniversary=a.Entry.AddYears(completed+1);
        int anniversaryDays=nextAnniversary.DayNumber-anniversary.DayNumber;
        // Counts exit-day-inclusive progress through the cycle, capped at 1. Entry 2020-03-01 and
        // exit 2025-08-31 give 184 of 365 days, or about 0.504.
        decimal cycleFraction=Math.Min(1,(decimal)(a.Exit.DayNumber-anniversary.DayNumber+1)/anniversaryDays);
        decimal fractionalYears=completed+cycleFraction;
        // Uses the entitlement of the year in progress. Year 6 gives 22 × 0.504, about 11.09 days.
        decimal cycleEntitlement=C(VacationEntitlement(completed+1)*cycleFraction);
        decimal vacationDaysDue=Math.Max(0,cycleEntitlement-a.VacationTakenCurrentCycle);
        // The earned balance plus the cycle days still due, never negative, are paid at the daily
        // salary.
        decimal vacationPayment=C(daily*(a.VacationBalance+vacationDaysDue));
        // Aguinaldo days count from January 1 of the exit year, or from entry if that is later,
        // through exit inclusive.
        var year=new DateOnly(a.Exit.Year,1,1); var start=a.Entry>year?a.Entry:year; int yearDays=DateTime.IsLeapYear(a.Exit.Year)?366:365; int days=a.Exit.DayNumber-start.DayNumber+1;
        // A daily salary of 500 and 15 days give 7500. For 181 of 365 days that is 3719.18, and
        // after 1000 already paid, 2719.18. The result never drops below 0.
        decimal fullAg=daily*a.AguinaldoDays; decimal aguinaldo=Math.Max(0,C(fullAg*days/yearDays)-a.AguinaldoPaid);
        decimal pv=C(vacationPayment*a.VacationPercent/100);
        Add("Finiquito","Salarios pendientes",C(daily*a.SalaryDaysDue),0,"");
        Add("Finiquito","Vacaciones",vacationPayment,0,$"Saldo ganado {a.VacationBalance} días + proporción del ciclo {cycleEntitlement} − tomadas ciclo {a.VacationTakenCurrentCycle}. Ciclo{anniversary:yyyy-MM-dd} a{nextAnniversary:yyyy-MM-dd}; denominador{anniversaryDays}.");
        Add("Finiquito","Prima vacacional",pv,AnnualAvailable(pv,15m*uma,a.UsedVacationExempt));
        Add("Finiquito","Aguinaldo proporcional",aguinaldo,AnnualAvailable(aguinaldo,30m*uma,a.UsedAguinaldoExempt),$"Días de derecho{days}/{yearDays}; ya pagado{Money(a.AguinaldoPaid)} es distinto de exención usada.");
        Add("Finiquito","PTU pendiente",a.Ptu,AnnualAvailable(a.Ptu,15m*uma,a.UsedPtuExempt));
        Add("Finiquito","Otros pagos pendientes",a.OtherPayment,0);

        // The seniority premium applies only to permanent workers dismissed or rescinding, or
        // resigning with at least 15 fractional years.
        bool twelve = a.Permanent && (a.Cause is "Despido justificado"or"Despido injustificado"or"Rescisión por causa del patrón" || a.Cause=="Renuncia" && fractionalYears>=15);
        // The daily base is clamped between one and two minimum wages. A minimum of 300 and a
        // salary of 900 give 600, so 10.5 years pays 12 × 10.5 × 600 = 75600.
        decimal prima = !twelve ? 0 : C(12*fractionalYears*Math.Min(Math.Max(daily,a.Minimum!.Value),2*a.Minimum!.Value));
        // Null means pending: the integrated salary is needed but missing.
        decimal? threeIntegration=0, article50=0;
        bool fixedUnjustified=a.Cause is "Despido injustificado"or"Rescisión por causa del patrón"; bool article50Included=a.Article50=="Incluido confirmado";
        if((fixedUnjustified || article50Included) && !Valid(a.Integrated,true)) errors["sdi"]="Captura integrado laboral art89; no SBC.";
        // Three months is 90 days of integrated salary.
        if(fixedUnjustified) { if(!Valid(a.Integrated,true)) threeIntegration=null; else threeIntegration=C(90*a.Integrated!.Value); }
        // For indefinite contracts the amount is 20 days per fractional year. A fixed-term
        // contract of exactly one year uses the agreed amount. Less than a year pays half the days
        // worked, inclusive. A longer fixed term pays 180 days plus 20 per year beyond the first,
        // so 2.5 years gives 210 days.
        if(article50Included) { if(a.Contract=="Indeterminado"){ if(!Valid(a.Integrated,true)) article50=null; else article50=C(20m*fractionalYears*a.Integrated!.Value);} else if(a.Exit==a.Entry.AddYears(1)) { article50=Valid(a.AgreedArticle50,false)?a.AgreedArticle50:null; if(article50 is null) errors["acuerdo50"]="Exactamente un año: importe convenido/estimado."; notes.Add("Determinado exactamente un aniversario: art50I distingue menor y excediera; no se afirma180 días como mandato universal."); } else if(a.Exit<a.Entry.AddYears(1)) article50=!Valid(a.Integrated,true)?null:C((a.Exit.DayNumber-a.Entry.DayNumber+1)*a.Integrated!.Value/2); else article50=!Valid(a.Integrated,true)?null:C((180+20*Math.Max(0,fractionalYears-1))*a.Integrated!.Value);}
        else if(a.Article50=="No confirmado") notes.Add("Artículo50 no sumado: procedencia sin confirmar. Despido injustificado no causa automáticamente20 días/año. Puede seleccionar supuesto confirmado; vencimiento ordinario no lo causa por sí solo.");
        var lines=new List<(string,decimal?)>();
        if(prima>0) lines.Add(("Prima de antigüedad",prima)); if(fixedUnjustified) lines.Add(("Indemnización 3 meses",threeIntegration)); if(article50Included) lines.Add(("Indemnización artículo 50",article50));
        // All separation lines share one cap, consumed in line order. UMA 100 over 6 years gives
        // 54000. A premium of 40000 takes 40000 of it, and a 30000 three-month payment gets only
        // 14000 exempt. A null gross consumes nothing.
        int fiscalYears=SeparationYears(a.Entry,a.Exit); decimal separationCap=90*uma*fiscalYears;
        foreach((string label,decimal? gross) in lines){ decimal? exempt=gross is null?null:Math.Min(gross.Value,separationCap); if(exempt is not null) separationCap-=exempt.Value; Add("Separación",label,gross,exempt,$"Exención conjunta90UMA×{fiscalYears} años fiscales; fracción solo si supera6 meses calendario. Art89 integrado laboral distinto de SBC."); }
        // The suggestion needs a dismissal date no later than payment and a valid base whenever
        // either backpay amount is left blank.
        if(a.IncludeBackpay && ((a.BackpayPaid is null || a.InterestPaid is null) && (a.Dismissal==default || a.PaymentDate<a.Dismissal || !Valid(a.BackpayBase,true)))) errors["baseVencidos"]="Fecha de despido y base para sugerir importes.";
        if(a.IncludeBackpay && !errors.ContainsKey("baseVencidos") && ((a.BackpayPaid is not null && !Valid(a.BackpayPaid,false)) || (a.InterestPaid is not null && !Valid(a.InterestPaid,false)))) errors["vencidos"]="Revisa importes judiciales de este pago.";
        // The block runs only without backpay errors; if either error exists, a single null row is
        // added instead.
        if(a.IncludeBackpay && !errors.ContainsKey("baseVencidos") && !errors.ContainsKey("vencidos"))
        {
            // Months are computed only when something has to be suggested.
            decimal months = a.BackpayPaid is null || a.InterestPaid is null ? CalendarMonths(a.Dismissal,a.PaymentDate) : 0;
            // Backpay is capped at 12 months of 30 days. Interest accrues only after 12 months.
            // For 14.5 months at a base of 400, backpay is 144000 and interest is 400 × 450 × 0.02
            // × 2.5 = 9000.
            decimal back = a.BackpayPaid ?? C(Math.Min(months,12)*30*a.BackpayBase!.Value);
            decimal intr = a.InterestPaid ?? (months>12 ? SimpleInterest(a.BackpayBase!.Value,months-12) : 0);
            Add("Vencidos","Salarios vencidos de este pago",back,0,a.BackpayPaid is null?"Importe laboral sugerido: hasta12 meses; editable. Se estima gravado completo, sin añadir exención90UMA.":"Importe de este pago capturado manualmente; gravado completo en esta estimación.");
            Add("Vencidos","Intereses de este pago",intr,0,a.InterestPaid is null?"Interés simple sugerido:15 meses × base diaria ×2% × meses después de12; fracción por mes calendario. Editable.":"Importe de este pago capturado manualmente.");
            notes.Add("Salarios caídos: criterio indemnizatorio registro2023036 para art95; aquí se estima solo retención art96, no el impuesto anual. Registro2022609 niega la exención a salarios caídos; es criterio de Pleno de Circuito, no se afirma obligatoriedad nacional.");
            if(intr>0) notes.Add("SUPUESTO DE ESTIMACIÓN: intereses art48 tratados como accesorios indemnizatorios (SCJN ejecutoria29510, apartados23–25). No se encontró criterio fiscal directo de retención. Se agrupan sin exención adicional para estimar art96; puede capturarse ISR especial manual revisado. No es determinación definitiva.");
            notes.Add("Los importes judiciales capturados son exclusivamente de este pago. No hay historial ni conciliación de parcialidades; no incluya importes ya pagados. La estimación laboral completa es referencia editable, no sentencia ni saldo judicial verificado.");
        }
        else if(errors.ContainsKey("baseVencidos") || errors.ContainsKey("vencidos")) Add("Vencidos","Vencidos/intereses pendientes",null,null);
        decimal? ordinaryIsr=null, specialIsr=null;
        if(a.PaymentDate.Year is not (2025 or 2026))
            errors["fecha"]=FiscalYearTables.PendingMessage(a.PaymentDate.Year)+" El bruto puede revisarse por fecha.";
        else
        {
            // A null taxable in any settlement row leaves the ordinary withholding null, and the
            // total with it.
            decimal? g=Sum(rows.Where(r=>r.Group=="Finiquito").Select(r=>r.Taxable));
            if(g is not null)
            {
                // Earlier month amounts count only when OtherPayments is set.
                decimal previous=a.OtherPayments ? a.PriorTaxable : 0m,prevIsr=a.OtherPayments ? a.PriorIsr : 0m,prevSub=a.OtherPayments ? a.PriorSubsidy : 0m,monthBase=g.Value+previous;
                decimal monthlyTax=MonthlyTax(a.PaymentDate.Year,monthBase),appliedSubsidy=0;
                // Subsidy is considered only when the month base is above zero and within the
                // year's ceiling.
                if(monthBase>0 && monthBase<=(a.PaymentDate.Year==2025?10171m:11492.66m))
                {
                    if(a.SubsidyDays<=0 || a.SubsidyDays>31) errors["subdias"]="Días cubiertos para subsidio (hasta31).";
                    else
                    {
                        // The monthly subsidy is prorated by days over 30.4, capped at the full
                        // amount. A subsidy of 400 for 15 days gives 197.37.
                        decimal s=SalaryFiscalEngine.Subsidy(a.PaymentDate.Year,a.PaymentDate.Month), part=Math.Min(s,s/30.4m*a.SubsidyDays);
                        // Subsidy already applied earlier in the month is added to what remains of
                        // the monthly amount, and the total is capped at both the subsidy and the
                        // tax. With 100 already applied, the result is 100 + min(197.37, 300) =
                        // 297.37.
                        appliedSubsidy=Math.Min(monthlyTax,Math.Min(s,prevSub+Math.Min(part,Math.Max(0,s-prevSub))));
                    }
                }
                // Earlier ISR is deducted, and the result never goes below 0. When this payment's
                // settlement taxable is zero, the withholding is 0 even if earlier income exists.
                if(!errors.ContainsKey("subdias")) ordinaryIsr=g==0?0:Math.Max(0,C(monthlyTax-appliedSubsidy-prevIsr));
                notes.Add($"Finiquito: art96, base del mes {Money(monthBase)}, ISR previo {Money(prevIsr)}, subsidio del mes considerado {Money(appliedSubsidy)}. Previos en0 son supuesto editable; no se usa alternativa art174.");
            }
            // Null when backpay inputs are in error or any special row is pending.
            decimal? all=!errors.ContainsKey("baseVencidos") && !errors.ContainsKey("vencidos") ? Sum(rows.Where(r=>r.Group=="Separación"||r.Group=="Vencidos").Select(r=>r.Taxable)) : null;
            if(all is not null && all==0) specialIsr=0;
            else if(all is not null)
            {
                decimal final=all.Value;
                if(!Valid(a.LastMonthly,true)) errors["ultimo"]="Último sueldo mensual ordinario real.";
                else specialIsr=final<a.LastMonthly!.Value ? MonthlyTax(a.PaymentDate.Year,final) : C(final*MonthlyTax(a.PaymentDate.Year,a.LastMonthly.Value)/a.LastMonthly.Value); // art96
            }
            // A manual special withholding replaces the estimate and drops the last-salary
            // requirement.
            if(a.SpecialIsrMode=="Manual")
            {
                specialIsr=Valid(a.ManualSpecialIsr,false)?a.ManualSpecialIsr:null;
                if(specialIsr is null) errors["isrEspecialManual"]="Captura ISR especial de este pago.";
                else errors.Remove("ultimo");
            }
            if(all is not null) notes.Add($"Base especial agrupada {Money(all)}: separación gravada más vencidos/intereses de este pago, sin tarifa independiente por renglón ni subsidio. Último sueldo ordinario {Money(a.LastMonthly)}; retención especial {Money(specialIsr)}. Origen: {(a.SpecialIsrMode=="Manual"?"manual revisado":"estimación art96")}. Tarifa y resultado redondeados a centavos, mitad hacia arriba.");
        }
        // The total exists only when both withholdings are known; Finish computes net only if no
        // error remains.
        decimal? total = ordinaryIsr is null || specialIsr is null ? null : C(ordinaryIsr.Value + specialIsr.Value);
        notes.Add($"Antigüedad: {completed} años, ciclo actual {a.Exit.DayNumber-anniversary.DayNumber+1}/{anniversaryDays} días inclusivos; fiscal{fiscalYears} años. Aniversarios29feb se ajustan al último día de febrero cuando corresponde.");
        notes.Add("Finiquito e indemnizaciones son conceptos distintos. Prima de antigüedad para planta, 12días/año y base entre1 y2SM según arts485-486; no UMA. Retención provisional, no impuesto anual art95.");
        notes.Add("Saldos de vacaciones por aniversario y exenciones previas en0 son supuestos visibles/editables. No se solicitan documentos ni expediente probatorio.");
        if(a.Uma!=Uma(a.PaymentDate)) notes.Add("UMA modificada manualmente respecto de fecha de pago.");
        // The with-expression attaches the split withholdings and origin text, and recomputes the
        // special taxable base from the rows.
        return Finish("Finiquito e indemnización", a.PaymentDate, rows, errors, notes, total, a.OtherDeduction, errors.Count==0) with { OrdinaryIsr=ordinaryIsr,SpecialIsr=specialIsr,SpecialTaxable=Sum(rows.Where(r=>r.Group=="Separación"||r.Group=="Vencidos").Select(r=>r.Taxable)),JudicialEstimate=a.IncludeBackpay && a.SpecialIsrMode!="Manual",IsrOrigin=a.SpecialIsrMode=="Manual"?"Ordinario calculado + especial manual revisado":a.IncludeBackpay?"Ordinario calculado + especial estimado art96":"Calculado art96" };

        // Settlement rows never carry non-income or integration; taxable is null when the amount
        // or exemption is pending.
        void Add(string group, string label, decimal? amount, decimal? ex, string note="") => rows.Add(new(group,label,amount,ex,amount is null||ex is null?null:C(Math.Max(0,amount.Value-ex.Value)),0,0,note));
    }

    /// <summary>
    /// Null prints as "Pendiente"; otherwise es-MX grouping with two decimals, so 1234.5 becomes
    /// "$1,234.50".
    /// </summary>
    public static string Money(decimal? value) => value is null ? "Pendiente" : "$" + value.Value.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));
}
