/*
 * Turns a finished preload calculation into the header, row lists and notes of an approved PDF,
 * through one builder for PM 601 and another for all other profiles. Small row helpers tag each
 * amount with a value kind. They keep null amounts apart from explicit zero, and text rows fall
 * back to "Pendiente". Each builder checks its inputs, fills ISR, payroll and IVA sections in a
 * fixed order, and returns them with header data from Regime, Name and Period. It also passes the
 * result totals and two fixed footnotes.
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class ApprovedPreloadPdfProjection
{
    /// <summary>
    /// The numeric helpers differ only in the value kind stored on the row; the amount passes
    /// through unchanged, so a null stays null instead of becoming zero.
    /// </summary>
    private static PreloadPdfRow M(string name, decimal? amount) => new(name, amount, PreloadPdfValueKind.Money);
    private static PreloadPdfRow N(string name, decimal? amount) => new(name, amount, PreloadPdfValueKind.Number);
    private static PreloadPdfRow R(string name, decimal? amount) => new(name, amount, PreloadPdfValueKind.Ratio);
    private static PreloadPdfRow P(string name, decimal? amount) => new(name, amount, PreloadPdfValueKind.Percent);
    private static PreloadPdfRow PPoints(string name, decimal? amount) => new(name, amount, PreloadPdfValueKind.PercentPoints);
    /// <summary>
    /// Text rows carry no amount; null, empty or whitespace text becomes "Pendiente", so an unset
    /// choice read as "" still shows a visible placeholder.
    /// </summary>
    private static PreloadPdfRow T(string name, string? text) => new(
        name,
        null,
        PreloadPdfValueKind.Text,
        string.IsNullOrWhiteSpace(text) ? "Pendiente" : text);

    /// <summary>
    /// The input is materialized once so it is not enumerated twice. One unknown element makes the
    /// whole sum unknown: [100, 50] gives 150, [100, null] gives null, and an empty list gives null
    /// rather than 0.
    /// </summary>
    private static decimal? Sum(IEnumerable<decimal?> values)
    {
        var items = values.ToArray();
        return items.Length == 0 || items.Any(v => !v.HasValue) ? null : items.Sum(v => v!.Value);
    }

    /// <summary>
    /// The default arm covers Rental606 and any other profile value not listed.
    /// </summary>
    private static string Regime(PreloadProfile profile) => profile switch
    {
        PreloadProfile.Pm601 => "PM régimen general 601",
        PreloadProfile.ResicoPf => "RESICO persona física 626",
        PreloadProfile.ResicoPm => "RESICO persona moral 626",
        PreloadProfile.Pf612 => "PF actividad empresarial y profesional 612",
        PreloadProfile.Platform625 => "PF plataformas tecnológicas 625",
        _ => "PF arrendamiento 606"
    };

    /// <summary>
    /// Gathers every issuer or receiver name whose RFC matches the taxpayer's, trims them and
    /// removes case-insensitive duplicates. A name is returned only when exactly one distinct name
    /// remains; none or conflicting names yield "Pendiente".
    /// </summary>
    private static string Name(Dossier dossier)
    {
        var rfc = dossier.Profile.Rfc;
        var names = dossier.Documents.SelectMany(e => new[]
            {
                e.Document.IssuerRfc == rfc ? e.Document.IssuerName : null,
                e.Document.ReceiverRfc == rfc ? e.Document.ReceiverName : null
            })
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return names.Length == 1 ? names[0] : "Pendiente";
    }

    /// <summary>
    /// Builds the Spanish (es-MX) month name for the profile's month, then " de ", then the year in
    /// invariant digits; the month must be a valid calendar month number.
    /// </summary>
    private static string Period(TaxpayerProfile profile) => CultureInfo
        .GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(profile.Month) + " de " +
        profile.Year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces the PDF model for PM 601 from the precarga data, the user inputs and an already
    /// computed result; it does not recalculate, it only arranges values and picks notes.
    /// </summary>
    public static ApprovedPreloadPdf Build601(
        Precarga601Data data,
        Precarga601Inputs inputs,
        PreResult result)
    {
        var taxpayer = data.Dossier.Profile;
        // Only a persona moral with a 12-character RFC is accepted; anything else is rejected
        // before any row is built.
        if (taxpayer.Kind != TaxpayerKind.PersonaMoral || data.Dossier.Profile.Rfc.Length != 12)
        {
            throw new ArgumentException("La fuente no corresponde a PM 601.");
        }

        var payroll = data.Nomina.ToArray();
        // With payroll records, the selected field is summed, and it is null if any record lacks
        // it. With no records, an explicit "no payroll" input gives 0, otherwise null, so missing
        // data never looks like a zero.
        decimal? PayrollInfo(Func<PrePayroll, decimal?> selector)
        {
            if (payroll.Length != 0)
            {
                return Sum(payroll.Select(selector));
            }
            return inputs.SinNomina ? 0m : null;
        }
        // Only records in the "Salarios" group count here. If payroll records exist but none are
        // "Salarios", the value is null, not zero; the zero shortcut applies only when there is no
        // payroll at all and SinNomina is set.
        var salaryIsr = payroll.Any(x => x.Grupo == "Salarios")
            ? Sum(payroll.Where(x => x.Grupo == "Salarios").Select(x => x.Isr))
            : payroll.Length == 0 && inputs.SinNomina ? 0m : null;
        var isr = new List<PreloadPdfRow>
        {
            M("Ingresos del periodo · sin IVA", inputs.MonthIncomeEffective),
            M("Ingresos de enero al mes anterior", inputs.PriorIncome),
            R("Coeficiente de utilidad", inputs.Coeficiente),
            M("Ingreso nominal acumulado", inputs.NominalAcumulado),
            M("Utilidad por coeficiente", result.Utilidad),
            M("PTU aplicada", result.PtuAplicada),
            M("Anticipos a socios procedentes", inputs.AnticiposSocios),
            M("Pérdida aplicada", inputs.Perdidas),
            M("Base ISR", result.BaseIsr),
            M("ISR causado al 30%", result.IsrAcumulado),
            M("Pagos anteriores efectivos", inputs.PagosAnteriores),
            M("Retención art. 54 real", inputs.IsrArt54),
            M("Otros créditos ISR", inputs.OtrosCreditos),
            M("ISR estimado a cargo", result.IsrPm)
        };
        // The worker count is the number of distinct Trabajador values, converted to decimal for
        // the row; the informational rows differ from the result's ISR figure, which is what the
        // totals use.
        var payrollRows = new List<PreloadPdfRow>
        {
            M("Sueldos XML", PayrollInfo(x => x.Sueldos)),
            M("Percepciones gravadas", PayrollInfo(x => x.Gravado)),
            M("Percepciones exentas", PayrollInfo(x => x.Exento)),
            N("Número de trabajadores observados",
                payroll.Length != 0 ? payroll.Select(x => x.Trabajador).Distinct().Count() :
                inputs.SinNomina ? 0m : null),
            M("ISR retenido en nómina (captura)", salaryIsr),
            M("ISR retenido por salarios", result.IsrSalarios)
        };
        // The separate asimilados row appears only when at least one payroll record belongs to
        // that group.
        if (payroll.Any(x => x.Grupo == "Asimilados"))
        {
            payrollRows.Add(M("ISR retenido por asimilados · separado", result.IsrAsimilados));
        }
        // Each IVA figure combines the concept edit stored under its key with the XML-derived
        // amount; the final argument is true unless the user chose to use XML IVA without
        // adjustments.
        var ivaTraslado = Pre601ConceptAmounts.Effective(
            inputs.ConceptEdits, "IVA.Output", data.Iva("Emitido", "Traslado"),
            !inputs.UsarIvaXmlSinAjustes);
        var ivaBancario = Pre601ConceptAmounts.Effective(
            inputs.ConceptEdits, "IVA.Candidate", data.PotencialBancario(),
            !inputs.UsarIvaXmlSinAjustes);
        var ivaRetenidoClientes = Pre601ConceptAmounts.Effective(
            inputs.ConceptEdits, "IVA.Client", data.Iva("Emitido", "Retención"),
            !inputs.UsarIvaXmlSinAjustes);
        // The "no output IVA" flag forces zero only when no emitted, non-exempt transfer tax line
        // exists outside the REP P reconciliation source; if such a line exists, the flag is
        // ignored and the computed amount stands.
        if (inputs.SinIvaTrasladado &&
            !data.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" &&
                x.Sentido == "Emitido" && x.Tipo == "Traslado" &&
                x.Factor != "Exento"))
        {
            ivaTraslado = 0m;
        }
        // Same rule for received creditable IVA: the flag zeroes the payment-based candidate only
        // when no received, non-exempt transfer tax line exists outside REP P.
        if (inputs.SinIvaAcreditable &&
            !data.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" &&
                x.Sentido == "Recibido" && x.Tipo == "Traslado" &&
                x.Factor != "Exento"))
        {
            ivaBancario = 0m;
        }
        // Client withholding is zeroed by its flag only when no emitted withholding line exists
        // outside REP P; exempt factors are not checked here.
        if (inputs.SinRetencionIvaClientes &&
            !data.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" &&
                x.Sentido == "Emitido" && x.Tipo == "Retención"))
        {
            ivaRetenidoClientes = 0m;
        }
        // Adds the favorable balance back onto the result: Iva 500 with SaldoFavorIva 0 gives 500,
        // and Iva 0 with SaldoFavorIva -300 gives 300. If either value is null, the row is null.
        var ivaBeforeSaldo = result.Iva is not null && result.SaldoFavorIva is not null
            ? result.Iva.Value - result.SaldoFavorIva.Value
            : null as decimal?;
        // When XML IVA is used without adjustments, the manual charges, adjustment and credits are
        // shown as 0 instead of their captured values. Prior balance rows are fixed text because
        // this builder does not handle them.
        var ivaRows = new List<PreloadPdfRow>
        {
            M("IVA trasladado cobrado del periodo", ivaTraslado),
            M("Otros cargos del periodo", inputs.UsarIvaXmlSinAjustes ? 0m : inputs.OtrosCargosIva),
            M("IVA candidato de pagos", ivaBancario),
            M("Ajuste al acreditamiento", inputs.UsarIvaXmlSinAjustes ? 0m : inputs.AjusteIvaAcreditable),
            M("Otros créditos IVA", inputs.UsarIvaXmlSinAjustes ? 0m : inputs.OtrosCreditosIva),
            M("Retenciones IVA por clientes", ivaRetenidoClientes),
            M("Resultado del mes antes de saldo anterior", ivaBeforeSaldo),
            T("Saldo anterior aplicado", "No disponible"),
            T("Remanente anterior", "No disponible"),
            M("Saldo a favor generado este mes", result.SaldoFavorIva),
            M("IVA estimado a cargo", result.Iva)
        };
        // The supplier withholding row is added only when the result carries a value for it.
        if (result.IvaRetProveedores is not null)
        {
            ivaRows.Add(M("IVA retenido a proveedores · separado", result.IvaRetProveedores));
        }
        // A manual edit under "NOMINA.Salary" adds a second payroll note about the manually
        // adjusted salary ISR.
        var hasFormulaEdit = inputs.ConceptEdits.ContainsKey(
            "NOMINA.Salary");
        // Any edited concept whose key starts with "IVA." adds the note that effective amounts
        // were edited by hand.
        var ivaConceptEdited = inputs.ConceptEdits.Keys.Any(
            k => k.StartsWith("IVA.", StringComparison.Ordinal));
        var sections = new[]
        {
            new PreloadPdfSection("Desglose · ISR", isr,
                ["Ingreso facturado para ISR 601; no se convierte automáticamente en cobro."]),
            new PreloadPdfSection("Desglose · ISR sueldos y salarios", payrollRows,
                hasFormulaEdit
                    ? ["Sueldos y percepciones son informativos; solo integra el ISR retenido por salarios.",
                       "ISR de salarios ajustado manualmente; importe XML original conservado en la fila de captura."]
                    : ["Sueldos y percepciones son informativos; solo integra el ISR retenido por salarios."]),
            new PreloadPdfSection("Desglose · IVA", ivaRows,
                ivaConceptEdited
                    ? ["IVA por cobros y pagos del periodo; saldo a favor y retenciones a proveedores separados.",
                       "Saldo anterior no gestionado en precarga 601. Importes efectivos editados manualmente; XML original conservado."]
                    : ["IVA por cobros y pagos del periodo; saldo a favor y retenciones a proveedores separados.",
                       "Saldo anterior no gestionado en precarga 601."])
        };
        // Header totals come directly from the result, so the PDF shows the same ISR, payroll ISR,
        // IVA and total that were calculated.
        return new ApprovedPreloadPdf(
            Regime(PreloadProfile.Pm601),
            Name(data.Dossier),
            taxpayer.Rfc,
            Period(taxpayer),
            result.IsrPm,
            result.IsrSalarios,
            result.Iva,
            result.Total,
            sections,
            [
                "Importes en MXN; cero expreso y Pendiente son distintos.",
                "Cálculo revisable; no acredita pago ni declaración presentada."
            ]);
    }

    /// <summary>
    /// Builds the PDF model for every profile except PM 601, reading rows from the calculation
    /// result and the period entry of the year capture.
    /// </summary>
    public static ApprovedPreloadPdf BuildAdditional(
        PreloadPaper paper,
        PreloadYearCapture capture,
        PreloadResult result)
    {
        // The paper and the result must share the same context; otherwise taxpayer data and
        // amounts could come from different calculations.
        if (paper.Context != result.Context)
        {
            throw new ArgumentException("Contextos de PDF y cálculo distintos.");
        }
        var taxpayer = paper.Context.Taxpayer;
        var profile = paper.Context.Profile;
        // PM 601 is refused here so its inputs always go through Build601.
        if (profile == PreloadProfile.Pm601)
        {
            throw new ArgumentException("PM 601 usa su proyección independiente.");
        }
        var period = capture.Period(taxpayer.Month);
        // ToDictionary throws on duplicate concept codes, and later lookups such as
        // concepts["ISR"] throw if that concept is absent.
        var concepts = result.Concepts.ToDictionary(c => c.Code);
        // C reads the displayed value of a concept; F reads a named metric for the selected
        // period; Choice returns "" for an unset choice, which the text helper shows as
        // "Pendiente".
        decimal? C(string code) => PreloadBookPresentation.ConceptValue(result, concepts[code]);
        decimal? F(string code) => PreloadBookPresentation.MetricValue(result, period, code);
        string Choice(string code) => period.Choices.GetValueOrDefault(code, "");
        var isr = new List<PreloadPdfRow>();
        // Each profile adds its own ISR breakdown rows. A profile not matched here adds nothing
        // before the common "ISR a cargo" row.
        switch (profile)
        {
            case PreloadProfile.ResicoPf:
                isr.Add(M("Ingresos cobrados del mes · sin IVA", F("IsrIncome")));
                isr.Add(P("Tasa RESICO sobre toda la base", F("Rate")));
                isr.Add(M("ISR determinado", concepts["ISR"].Caused));
                isr.Add(M("ISR propio efectivamente retenido", F("IsrHeld")));
                isr.Add(M("Exceso ISR · separado", concepts["ISR"].Favor));
                break;
            case PreloadProfile.ResicoPm:
            case PreloadProfile.Pf612:
                isr.Add(M("Ingresos cobrados acumulados · sin IVA", F("IsrIncome")));
                isr.Add(M("Deducciones pagadas acumuladas consideradas", F("IsrDeductions")));
                isr.Add(M("PTU pagada acumulada", F("Ptu")));
                isr.Add(M("Pérdida actualizada aplicada", F("Losses")));
                isr.Add(M("Base gravable acumulada", F("IsrBasis")));
                // Only Pf612 shows the published tariff bracket: lower limit, fixed fee and
                // percentage over the excess.
                if (profile == PreloadProfile.Pf612)
                {
                    isr.Add(M("Límite inferior de tarifa publicada", F("TariffLower")));
                    isr.Add(M("Cuota fija publicada", F("TariffFixed")));
                    isr.Add(PPoints("Porcentaje sobre excedente", F("TariffPercent")));
                }
                // The same row takes a 30% label for ResicoPm and a tariff label for Pf612.
                isr.Add(M(profile == PreloadProfile.ResicoPm ? "ISR causado al 30%" : "ISR causado según tarifa", concepts["ISR"].Caused));
                isr.Add(M("Pagos anteriores efectivos", F("Previous")));
                isr.Add(M(profile == PreloadProfile.ResicoPm ? "Retención propia art. 54" : "ISR propio retenido", F("IsrHeld")));
                break;
            case PreloadProfile.Platform625:
                isr.Add(T("Modalidad ISR", Choice("PlatformMode")));
                isr.Add(M("Ingreso de plataformas considerado", F("PlatformIncome")));
                isr.Add(M("ISR por actividad y ejercicio", concepts["ISR"].Caused));
                isr.Add(M("ISR efectivamente retenido", F("PlatformActualHeld")));
                break;
            case PreloadProfile.Rental606:
                isr.Add(T("Frecuencia ISR", Choice("RentalFrequency")));
                isr.Add(T("Deducción elegida", Choice("RentalMethod")));
                isr.Add(M("Rentas cobradas del periodo · sin IVA", F("IsrIncome")));
                isr.Add(M("Predial pagado aplicado", F("RentalPredial")));
                isr.Add(M("Deducciones consideradas del periodo", F("IsrDeductions")));
                isr.Add(M("Exceso mismo ejercicio aplicado", F("RentalCarryUsed")));
                isr.Add(M("Base ISR del periodo", F("IsrBasis")));
                isr.Add(M("ISR causado según tarifa", concepts["ISR"].Caused));
                isr.Add(M("ISR propio retenido", F("IsrHeld")));
                isr.Add(M("Retención excedente · informativa", F("RentalRetentionExcess")));
                break;
        }
        // Appended for every profile so the ISR section always ends with the amount due.
        isr.Add(M("ISR a cargo", C("ISR")));
        // Payroll rows are identical for all profiles; each value comes from a period metric
        // except the withheld salary ISR, which is the NOMINA concept.
        var payroll = new List<PreloadPdfRow>
        {
            M("Percepciones de nómina XML", F("PayrollGrossXmlKnown")),
            M("Percepciones gravadas", F("PayrollTaxed")), M("Percepciones exentas", F("PayrollExempt")),
            N("Número de trabajadores observados", F("PayrollWorkers")),
            N("CFDI de nómina del periodo", F("PayrollCfdiCount")),
            M("ISR salarios original XML", F("PayrollSalaryXmlKnown")),
            M("ISR retenido por salarios", C("NOMINA")),
            M("Ajuste manual salarios frente al XML", F("PayrollSalaryManualDifference")),
            M("ISR asimilados original XML", F("PayrollAssimilatedXmlKnown")),
            M("ISR retenido por asimilados · separado", F("PayrollAssimilatedIsr")),
            M("Ajuste manual asimilados frente al XML", F("PayrollAssimilatedManualDifference"))
        };
        var vat = new List<PreloadPdfRow>();
        // Platform mode and platform IVA rows are placed before the common IVA rows.
        if (profile == PreloadProfile.Platform625)
        {
            vat.Add(T("Modalidad IVA", Choice("PlatformVatMode")));
            vat.Add(M("IVA trasladado por plataforma", F("PlatformOutputVat")));
            vat.Add(M("IVA retenido por plataforma", F("PlatformHeldVat")));
            vat.Add(M("Cobro directo gravado al 16%", F("PlatformDirectTaxed")));
        }
        if (profile == PreloadProfile.Rental606) vat.Add(T("Uso de renta para IVA", Choice("RentalVatType")));
        vat.Add(M("IVA trasladado considerado", F("VatOutput")));
        // Reads a captured field: 0 when the period's IVA comes from XML or the key is marked not
        // applicable. Otherwise it parses the text allowing only a sign and decimal point, so
        // "1000.50" gives 1000.50, while "1,000.00", a missing or an invalid field give null.
        decimal? Money(string key) => period.IsXml("IVA") || period.NoApply.Contains(key) ? 0m :
            decimal.TryParse(period.Fields.GetValueOrDefault(key), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;
        vat.Add(M("Otros cargos IVA del periodo", Money("VatCharges")));
        vat.Add(M("IVA acreditable total considerado", F("VatInput")));
        vat.Add(M("Ajuste incluido en IVA acreditable · informativo", Money("VatAdjustment")));
        vat.Add(M("IVA retenido por clientes", F("VatClientRetention")));
        vat.Add(M("Resultado antes de saldo anterior", F("VatNetBeforeCredit")));
        vat.Add(M("Saldo IVA anterior aplicado", F("VatCreditApplied")));
        // The carried remainder is declared minus previously applied minus every recorded
        // application, summed over credits. For example, 1000 declared, 200 before, and
        // applications of 300 and 100 leave 400. The row appears only when credits exist.
        if (capture.VatCredits.Count > 0)
        {
            vat.Add(M("Remanente de saldos anteriores · informativo", capture.VatCredits.Sum(v =>
                v.DeclaredAmount - v.PreviouslyApplied - v.Applications.Sum(a => a!.Amount))));
        }
        vat.Add(M("Saldo a favor generado · separado", concepts["IVA"].Favor));
        vat.Add(M("IVA a cargo", C("IVA")));
        // The supplier withholding row is added only when that metric has a value.
        if (F("VatSupplierRetention") is { } supplierRetention)
        {
            vat.Add(M("IVA retenido a proveedores · separado", supplierRetention));
        }
        // The default arm supplies the rental description for Rental606 and any other profile.
        var calculation = profile switch
        {
            PreloadProfile.ResicoPf => "Ingreso cobrado sin IVA por tasa RESICO; se resta la retención propia efectiva. Exceso separado.",
            PreloadProfile.ResicoPm => "Base acumulada de ingresos, deducciones, PTU y pérdidas; ISR al 30%, menos pagos y retención propia.",
            PreloadProfile.Pf612 => "Base acumulada y tarifa publicada del mes; se restan pagos y retenciones propias efectivos.",
            PreloadProfile.Platform625 => "Ingreso por actividad y tasa aplicable; se resta retención efectiva según la modalidad capturada.",
            _ => "Rentas y deducciones según método capturado; tarifa publicada y retención propia efectiva."
        };
        var vatCalculation = profile == PreloadProfile.Platform625
            ? "IVA según modalidad capturada: traslado, acreditamiento y retenciones reales; saldo anterior aplicado si existe."
            : "IVA trasladado menos acreditamiento y retenciones reales; saldo anterior aplicado si existe.";
        // Each section note is prefixed with the result's ISR or IVA period label, so the PDF
        // states which period the calculation covers.
        var sections = new[]
        {
            new PreloadPdfSection("Desglose · ISR", isr, [$"{result.IsrPeriod} - {calculation}"]),
            new PreloadPdfSection("Desglose · ISR sueldos y salarios", payroll,
                ["Percepciones informativas; solo integra ISR efectivo de nómina. Ausencia sin CFDI puede ser provisional."]),
            new PreloadPdfSection("Desglose · IVA", vat, [$"{result.VatPeriod} - {vatCalculation}"])
        };
        // Header totals reuse the same concept values shown in the sections, plus the result's
        // three-concept total.
        return new ApprovedPreloadPdf(
            Regime(profile),
            Name(paper.Dossier),
            taxpayer.Rfc,
            Period(taxpayer),
            C("ISR"),
            C("NOMINA"),
            C("IVA"),
            result.ThreeConceptTotal,
            sections,
            [
                "Importes en MXN; cero expreso y Pendiente son distintos.",
                "Cálculo revisable; no acredita pago ni declaración presentada."
            ]);
    }
}
