/*
 * Builds printable report snapshots from three kinds of calculator results: manual monthly ISR/IVA
 * payments, salary payroll, and labor payments or settlements. Each public builder takes a result
 * record and a ReportIdentity and returns a CalculatorReportSnapshot. A snapshot is made of titled
 * pages, and each page holds sections of ReportLine rows plus a list of pending items or notes.
 * The small helpers M and T build money and text lines, Month and Date format periods in Spanish,
 * and Short maps input keys to labels. The salary builder reuses the public SalaryIsrRows for its
 * ISR breakdown, and no builder keeps state between calls.
 */
using System.Globalization;

namespace ControlCfdiFiscal.ManualCalculators;

public static class CalculatorReportFactory
{
    /// <summary>
    /// A null amount passes straight into the line, so salary rows built from r.Isr?.Gross or
    /// r.Imss?... still appear, with a null value, when that result is missing.
    /// </summary>
    private static ReportLine M(string label, decimal? n, string style = "")
        => new(label, n, "money", style);

    private static ReportLine T(string label, string text)
        => new(label, text, "text");

    /// <summary>
    /// Uses es-MX month names, so month 3 gives "marzo de {year}". GetMonthName throws
    /// ArgumentOutOfRangeException for a month outside 1–13.
    /// </summary>
    private static string Month(int year, int month)
    {
        return $"{CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month)} de {year}";
    }

    /// <summary>
    /// An unset DateOnly (the default value) shows as "Pendiente". The invariant culture keeps the
    /// dd/MM/yyyy slashes whatever the current culture is.
    /// </summary>
    private static string Date(DateOnly d)
        => d == default ? "Pendiente" : d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lays out the manual ISR/IVA result as a "Resumen" page and a "Procedimientos" page. Both
    /// taxes appear side by side in each page.
    /// </summary>
    public static CalculatorReportSnapshot Manual(ManualResult r, ReportIdentity identity)
    {
        var choices = r.Choices
            .Select(c =>
            {
                // Each choice is split at its first colon: "Tipo: Mensual" becomes label "Tipo"
                // and text "Mensual". A missing colon (-1) or a leading colon (0) leaves the label
                // empty and keeps the whole string as text.
                var i = c.IndexOf(':');
                return i <= 0 ? T("", c) : T(c[..i], c[(i + 1)..].Trim());
            })
            .ToList();

        // Inputs follow the choices. The label comes from Short, falling back to the input's own
        // label. An origin containing "No aplica" adds that marker to the label, and only the
        // Coefficient key uses the coefficient format instead of money.
        choices.AddRange(r.Inputs.Select(i => new ReportLine(
            Short(i.Key, i.Label) + (i.Origin.Contains("No aplica") ? " · No aplica" : ""),
            i.Value,
            i.Key == "Coefficient" ? "coefficient" : "money")));

        // Rows whose note is exactly "%" are shown as percent and their note is dropped. Every
        // other row is money and keeps its note as the trailing argument.
        ReportSection Tax(string name, ManualTax tax) => new(
            name,
            [.. tax.Rows.Select(x => new ReportLine(x.Label, x.Value, x.Note == "%" ? "percent" : "money", "", x.Note == "%" ? "" : x.Note))]);

        // The three payable lines always appear. The credit and remainder lines below are added
        // only when they are strictly positive, so zero or negative values are left out.
        var result = new List<ReportLine>
        {
            M("ISR a pagar", r.Isr.Payable, "result"),
            M("IVA a pagar", r.Vat.Payable, "result"),
            M("Total a pagar", r.Total, "total")
        };

        if (r.Isr.MonthCredit > 0) result.Add(M("Retenciones / pagos ISR no aplicados", r.Isr.MonthCredit));
        if (r.Vat.MonthCredit > 0) result.Add(M("IVA a favor del periodo", r.Vat.MonthCredit));
        if (r.Vat.PriorRemaining > 0) result.Add(M("Remanente IVA anterior", r.Vat.PriorRemaining));

        // Distinct drops pending messages repeated across ISR and IVA, keeping the first
        // occurrence in order.
        var pending = r.Isr.Pending.Concat(r.Vat.Pending).Distinct().ToArray();
        var title = r.Context.Regime switch
        {
            ManualRegime.Platform625 => "Plataformas tecnológicas",
            ManualRegime.Rental606 => "Arrendamiento de inmuebles",
            _ => r.Name
        };

        // A single month name is shown only when both periods match the context formatted as
        // "{Year}-{Month:00}". For month 3 both must read "{Year}-03", and "{Year}-3" would fall
        // back to showing both raw periods.
        string periodText = r.IsrPeriod == r.VatPeriod && r.IsrPeriod == $"{r.Context.Year}-{r.Context.Month:00}"
            ? Month(r.Context.Year, r.Context.Month)
            : $"ISR: {r.IsrPeriod} · IVA: {r.VatPeriod}";

        // The procedures page ends with the result's own notes, then the fixed disclaimer, then
        // the source line.
        return new CalculatorReportSnapshot(
            title,
            periodText,
            identity.Copy(),
            r.Example,
            r.Generated,
            [new ReportPage("Resumen",
                    [new ReportSection("Datos capturados", choices),
                     new ReportSection("Resultado", result)],
                    pending),
             new ReportPage("Procedimientos",
                    [Tax("Desglose · ISR", r.Isr),
                     Tax("Desglose · IVA", r.Vat)],
                    [.. r.Notes,
                     "Cálculo revisable; no es declaración ni impuesto definitivo.",
                     "Fuentes: " + r.Source])]);
    }

    public static CalculatorReportSnapshot Salary(SalaryResult r, ReportIdentity identity)
    {
        // The name fallback is written to the value returned by Copy, not to the identity the
        // caller passed in.
        var ident = identity.Copy();
        if (string.IsNullOrWhiteSpace(ident.Name)) ident.Name = r.Input.Worker;

        // Both Start and End are needed for a date range. If either is null, the period shows a
        // placeholder and a pending message is added further down.
        string period = ident.Start is null || ident.End is null
            ? "rango real pendiente"
            : $"{ident.Start.Value:dd/MM/yyyy} al {ident.End.Value:dd/MM/yyyy}";
        string time = $"{SalaryFiscalEngine.PeriodName(r.Input.Period)} · {period} · pago {Month(r.Input.Year, r.Input.PaymentMonth)}";

        var data = new List<ReportLine>
        {
            T("Periodo de pago", SalaryFiscalEngine.PeriodName(r.Input.Period)),
            new("Días del periodo", r.Input.PeriodDays, "number"),
            new("Incapacidades", r.Input.PeriodIncapacity, "number"),
            new("Ausencias", r.Input.PeriodAbsence, "number"),
            M("Sueldo pagado", r.Input.Salary),
            M("Bonos", r.Input.Bonus),
            M("Gratificaciones", r.Input.Gratuity),
            M("SBC diario vigente", r.Input.Sbc),
            new("Prima de riesgo", r.Input.RiskPercent, "percent")
        };

        var resultRows = new List<ReportLine>
        {
            M("ISR antes del subsidio", r.Isr?.Gross),
            M("Subsidio aplicado", r.Isr?.AppliedSubsidy),
            M("ISR a retener", r.Isr?.Withheld, "total"),
            M("IMSS mensual · patrón", r.Imss?.EmployerMonthly),
            M("IMSS mensual · obrero", r.Imss?.WorkerMonthly),
            M("Infonavit y RCV · patrón", r.Imss?.EmployerRcvHousing),
            M("Cesantía y vejez · obrero", r.Imss?.WorkerCeav),
            M("Total patrón", r.Imss?.EmployerTotal, "emphasis"),
            M("Total obrero", r.Imss?.WorkerTotal, "emphasis"),
            M("Neto pagado", r.Net, "total")
        };

        var sections = new List<ReportSection>
        {
            new("Datos capturados", data),
            new("Resultado", resultRows)
        };

        // ISR pending messages come before IMSS ones. Unlike the manual report, duplicates are
        // kept.
        var pending = r.IsrPending.Concat(r.ImssPending).ToList();
        if (ident.Start is null || ident.End is null)
            pending.Add("Falta capturar el rango real de la nómina para entregar el reporte.");

        var isrDetail = SalaryIsrRows(r);

        // Each IMSS row carries four values after its label: employer rate as text, employer
        // amount, worker rate as text, worker amount. These match the five-column header below. A
        // null Imss gives an empty list.
        var imssRows = r.Imss?.Rows.Select(q => new ReportLine(q.Label,
            [new ReportValue(q.EmployerRate, "text"), new ReportValue(q.Employer),
             new ReportValue(q.WorkerRate, "text"), new ReportValue(q.Worker)])).ToList() ?? [];
        if (r.Imss is { } imss)
        {
            // Empty text cells in the rate columns keep the totals under the amount columns.
            imssRows.Add(new ReportLine("Total",
                [new ReportValue("", "text"), new ReportValue(imss.EmployerTotal),
                 new ReportValue("", "text"), new ReportValue(imss.WorkerTotal)],
                "total"));
        }

        var notes = new List<string>();
        // All engine notes are joined into one paragraph. The IMSS day segments become a second
        // paragraph, one sentence per segment, with money formatted by SalaryFiscalEngine.Money.
        if (r.Notes.Count > 0) notes.Add(string.Join(" ", r.Notes));
        if (r.Imss is { } quotas)
        {
            notes.Add(string.Join(" ", quotas.Days.Select(d =>
                $"Cotización {d.Year}-{d.Month:00}: días {d.Days}; E&M {d.EmDays}; otras cuotas {d.OtherDays}; retiro {d.RetirementDays}; SBC aplicado {SalaryFiscalEngine.Money(d.AppliedSbc)}; UMA {SalaryFiscalEngine.Money(d.Uma)}.")));
        }
        notes.Add("ISR: art. 96 LISR y tarifa periódica del Anexo 8; subsidio 2026. IMSS: cuotas y días de los segmentos capturados. Recibo informativo, sin timbrado.");

        var procedures = new ReportPage(
            "Procedimientos",
            [new("Desglose · ISR", isrDetail),
             new("Desglose · IMSS",
                imssRows,
                ["Concepto", "% patrón", "Patrón", "% obrero", "Obrero"])],
            notes);

        // The receipt page is passed to the snapshot separately from the pages list. Missing names
        // fall back to "Sin capturar", and the ISR and IMSS deductions may be null when those
        // results are absent.
        var receipt = new ReportPage(
            "Recibo",
            [new("Identificación",
                [T("Trabajador", string.IsNullOrWhiteSpace(ident.Name) ? "Sin capturar" : ident.Name),
                 T("Patrón", string.IsNullOrWhiteSpace(r.Input.Employer) ? "Sin capturar" : r.Input.Employer)]),
             new("Percepciones",
                [M("Sueldo base", r.Input.Salary),
                 M("Bonos", r.Input.Bonus),
                 M("Gratificaciones", r.Input.Gratuity),
                 M("Total percepciones", r.Perceptions, "total")]),
             new("Deducciones",
                [M("ISR", r.Isr?.Withheld),
                 M("IMSS", r.Imss?.WorkerMonthly),
                 M("Cesantía y vejez", r.Imss?.WorkerCeav),
                 M("Otras deducciones", r.Input.OtherDeduction),
                 M("Total deducciones", r.Deductions, "emphasis"),
                 M("Neto pagado", r.Net, "total")])],
            ["Firma del trabajador: ____________________     Firma del patrón: ____________________",
             "Recibo informativo sin timbrado; no sustituye CFDI de nómina."]);

        return new CalculatorReportSnapshot(
            "Sueldos y salarios", time, ident, r.Input.Example, r.Generated,
            [new ReportPage("Resumen", sections, pending.ToArray()), procedures],
            receipt)
        {
            // Among the builders in this class, only the salary snapshot sets RequiresRange.
            RequiresRange = true
        };
    }

    /// <summary>
    /// When ISR could not be computed, returns one text line joining the pending messages with ";
    /// ". An empty pending list yields just "Pendiente: ". Otherwise it returns twelve rows in
    /// calculation order, from taxable base to the amount withheld. The previous subsidy row is
    /// read from the input, not from the ISR result.
    /// </summary>
    public static IReadOnlyList<ReportLine> SalaryIsrRows(SalaryResult r)
    {
        var isr = r.Isr;
        if (isr is null)
            return [T("ISR", "Pendiente: " + string.Join("; ", r.IsrPending))];

        return
        [
            M("Base gravable", isr.Base),
            M("Límite inferior", isr.Lower),
            M("Excedente", isr.Excess),
            new("Tasa sobre excedente", isr.Rate, "fractionPercent"),
            M("Impuesto marginal", isr.Marginal),
            M("Cuota fija", isr.Fixed),
            M("ISR antes del subsidio", isr.Gross),
            M("Subsidio máximo del periodo", isr.MaximumSubsidy),
            M("Subsidio previo capturado", r.Input.SubsidyAlreadyApplied),
            M("Límite de ingreso del periodo", isr.IncomeLimit),
            M("Subsidio aplicado", isr.AppliedSubsidy),
            M("ISR a retener", isr.Withheld, "emphasis")
        ];
    }

    /// <summary>
    /// The settlement flag switches every part of the layout: the result lines, the detail columns
    /// and headers, the ISR section, and the title. Captured lines are passed through with their
    /// own labels and formats.
    /// </summary>
    public static CalculatorReportSnapshot Labor(
        LaborResult r,
        ReportIdentity identity,
        IReadOnlyList<ReportCapture> captured,
        bool settlement,
        string period)
    {
        var data = captured
            .Select(c => new ReportLine(c.Label, c.Value, c.Format))
            .ToArray();

        var result = settlement
            ? new List<ReportLine>
            {
                M("Total bruto", r.Gross, "emphasis"),
                M("Exento ISR", r.Exempt),
                M("Gravado ISR", r.Taxable),
                M("ISR ordinario", r.OrdinaryIsr),
                M("Base especial agrupada", r.SpecialTaxable),
                M("ISR especial · separación/judicial", r.SpecialIsr),
                M("ISR retenido total", r.Isr, "emphasis"),
                M("Neto estimado de este pago", r.Net, "total")
            }
            : new List<ReportLine>
            {
                M("Percepciones valoradas", r.Gross),
                M("Efectivo de este pago", r.CashGross),
                M("Especie / depósito al fondo", r.InKindGross),
                M("Exento ISR", r.Exempt),
                M("Gravado ISR", r.Taxable),
                M("No ingreso ISR", r.NoIncome),
                M("Integrable clasificado · no SBC diario", r.Integrable),
                M("ISR retenido de este pago", r.Isr),
                M("IMSS obrero retenido", r.WorkerQuota),
                M("Aportaciones patronales", r.EmployerQuota),
                M("Neto efectivo estimado", r.Net, "total")
            };

        var detail = r.Rows.Select(x =>
            {
                string label = x.Label;
                // Both layouts give four values per row, matching the four non-label headers. A
                // settlement row starts with the engine's note as text, and a regular payment row
                // ends with the integrable amount.
                var values = settlement
                    ? (IReadOnlyList<ReportValue>)[
                        new ReportValue(x.Note, "text"),
                        new ReportValue(x.Amount),
                        new ReportValue(x.Exempt),
                        new ReportValue(x.Taxable)
                    ]
                    : [
                        new ReportValue(x.Amount),
                        new ReportValue(x.Exempt),
                        new ReportValue(x.Taxable),
                        new ReportValue(x.Integrable)
                    ];
                return new ReportLine(label, values);
            })
            .ToArray();

        var sections = new List<ReportSection>
        {
            new("Detalle del cálculo", detail,
                settlement
                    ? ["Concepto", "Criterio del motor", "Importe", "Exento ISR", "Gravado ISR"]
                    : ["Concepto", "Importe", "Exento ISR", "Gravado ISR", "Integrable SBC"])
        };

        if (settlement)
        {
            sections.Add(new ReportSection("ISR estimado", new[]
            {
                M("ISR ordinario", r.OrdinaryIsr),
                M("Base especial agrupada", r.SpecialTaxable),
                M("ISR especial", r.SpecialIsr),
                M("ISR retenido total", r.Isr, "emphasis"),
                T("Origen", r.IsrOrigin)
            }));
        }
        else
        {
            // For a regular payment, the origins of the ISR and worker quota are shown as each
            // line's trailing note.
            sections.Add(new ReportSection("Retención y cuotas de este pago", new[]
            {
                new ReportLine("ISR retenido", r.Isr, "money", "", r.IsrOrigin),
                new ReportLine("IMSS obrero retenido", r.WorkerQuota, "money", "", r.QuotaOrigin)
            }));

            // The accumulated reference section is added only when both Payroll and its Isr are
            // present.
            if (r.Payroll?.Isr is { } payrollIsr)
            {
                sections.Add(new ReportSection("Referencia acumulada del motor", new[]
                {
                    M("Base gravable del periodo", payrollIsr.Base),
                    M("ISR antes de subsidio", payrollIsr.Gross),
                    M("Subsidio acumulado aplicado", payrollIsr.AppliedSubsidy)
                }));
            }
        }

        // Notes are ordered as follows: the judicial warning (inserted at the front when flagged),
        // the joined engine notes, each missing-data message, and finally the fixed
        // legal-references note.
        var notes = new List<string>();
        if (r.Notes.Count > 0) notes.Add(string.Join(" ", r.Notes));
        notes.AddRange(r.Missing.Values);
        if (r.JudicialEstimate)
        {
            notes.Insert(0,
                "Estimación judicial revisable: intereses bajo supuesto accesorio indemnizatorio; no se encontró criterio fiscal directo. La base especial agrupa separación/judicial sin otra exención de 90 UMA ni subsidio; ajuste manual disponible. Criterios de Pleno de Circuito no son obligación nacional.");
        }
        notes.Add("LFT arts.48-53,61,66-68,73,75,76,79-80,84,87,89,162,485-486; LISR arts.27XI,93-96; LSS27-32,36; SCJN2013286,2023036,2022609,ejecutoria29510; decretos subsidio2025/2026. Revisión oficial 12-10-2026.");

        // Unlike the other builders, the example flag is always false and the timestamp is taken
        // when the report is built. The summary's pending list repeats the missing-data messages
        // and adds a payment-date sentence. An unset payment date shows as "Pendiente".
        return new CalculatorReportSnapshot(
            settlement ? "Finiquito e indemnización" : "Percepciones del trabajador",
            period,
            identity.Copy(),
            false,
            DateTimeOffset.Now,
            new[]
            {
                new ReportPage("Resumen", new[]
                {
                    new ReportSection("Datos capturados", data),
                    new ReportSection("Resultado", result)
                }, r.Missing.Values.Concat([$"Fecha de pago: {Date(r.PaymentDate)}. Retención provisional revisable; no es impuesto anual."]).ToArray()),
                new ReportPage("Procedimientos", sections, notes)
            });
    }

    /// <summary>
    /// Any key not listed, including an unknown or misspelled one, falls back to the label supplied
    /// by the input.
    /// </summary>
    private static string Short(string key, string fallback) => key switch
    {
        "Income" => "Ingresos del periodo · sin IVA",
        "Coefficient" => "Coeficiente de utilidad",
        "PriorIncome" => "Ingresos de enero al mes anterior",
        "Deductions" => "Deducciones del periodo · sin IVA",
        "PriorDeductions" => "Deducciones de enero al mes anterior",
        "PreviousPayments" => "Pagos provisionales anteriores",
        "Withholding" => "ISR retenido",
        "VatOutput" => "IVA efectivamente cobrado",
        "VatInput" => "IVA acreditable del mes",
        "VatWithheld" => "IVA retenido",
        "PriorVat" => "Saldo de IVA anterior",
        "Predial" => "Predial pagado aplicable",
        _ => fallback
    };
}
