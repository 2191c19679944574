/*
 * Computes preliminary ISR, payroll ISR and VAT figures for one period from the loaded document
 * data and captured inputs, leaving a figure null wherever it cannot be computed. ISR runs first:
 * its inputs are checked for absence, sign, coefficient precision, supported year and the January
 * rule, and only a fully valid set yields utility, base, ISR at 30% and the remainder after
 * credits. Payroll ISR comes from payroll rows grouped by regime, and VAT from issued and received
 * tax rows, each possibly replaced through concept edits or "no such item" declarations. Warnings
 * on coverage, incidents and coefficient provenance are joined into the result's message without
 * blocking the arithmetic.
 */
namespace ControlCfdiFiscal.Core;

public static class Precarga601Rules
{
    public static PreResult Calculate(Precarga601Data d, Precarga601Inputs i)
    {
        TaxpayerProfile profile = d.Dossier.Profile;

        var errors = new List<string>();
        // Each result stays null unless its step completes, so null means "not computed", never
        // zero.
        decimal? utility = null, ptuApplied = null, available = null, generated = null;
        decimal? remaining = null, vatPayable = null, remainingIva = null, payment = null;

        // A section-specific review flag wins; when it is null the general Revisado flag applies.
        bool isrReviewed = i.RevisadoIsr ?? i.Revisado;
        bool ivaReviewed = i.RevisadoIva ?? i.Revisado;
        bool payrollReviewed = i.RevisadoNomina ?? i.Revisado;
        bool isrPending = !isrReviewed, ivaPending = !ivaReviewed, payrollPending = !payrollReviewed;
        bool reviewed = true;

        // In ISR XML mode every ISR adjustment is forced to 0; otherwise the captured value is
        // kept, null included, and a null later blocks the calculation.
        var ptuPaid = i.UsarIsrXmlSinAjustes ? 0m : i.PtuPagada;
        var memberAdvances = i.UsarIsrXmlSinAjustes ? 0m : i.AnticiposSocios;
        var losses = i.UsarIsrXmlSinAjustes ? 0m : i.Perdidas;
        var previousPayments = i.UsarIsrXmlSinAjustes ? 0m : i.PagosAnteriores;
        var isrArt54 = i.UsarIsrXmlSinAjustes ? 0m : i.IsrArt54;
        var otherIsrCredits = i.UsarIsrXmlSinAjustes ? 0m : i.OtrosCreditos;

        var incomeCoverage = Precarga601IsrMode.Coverage(d);
        // Periods whose issued income CFDI amount is exactly zero; only reported as a coverage
        // warning.
        var uncovered = incomeCoverage.Where(x => x.CfdiIngresos == 0).Select(x => x.Periodo).ToArray();

        var vatCreditAdjustment = i.UsarIvaXmlSinAjustes ? 0m : i.AjusteIvaAcreditable;
        var extraPayable = i.UsarIvaXmlSinAjustes ? 0m : i.OtrosCargosIva;
        var extraCredit = i.UsarIvaXmlSinAjustes ? 0m : i.OtrosCreditosIva;

        var pendingIsr = new List<string>();
        // Collects the labels of null ISR inputs for the "faltan" message; the income label
        // depends on the mode.
        foreach ((string name, decimal? value) in new[]
        {
            (i.UsarIsrXmlSinAjustes ? "Ingresos XML acumulados" : "Ingresos confirmados", i.NominalAcumulado), ("Coeficiente", i.Coeficiente), ("PTU", ptuPaid),
            ("Anticipos", memberAdvances), ("Pérdidas", losses), ("Pagos anteriores", previousPayments),
            ("ISR art.54", isrArt54), ("Otros créditos ISR", otherIsrCredits)
        })
        {
            if (value is null) pendingIsr.Add(name);
        }

        var pendingIva = new List<string>();
        var errorsIsr = new List<string>();
        var errorsIva = new List<string>();
        var coefficientNotices = new List<string>();

        int isrYear = profile.Year;
        var mandatoryValues = new[] { i.NominalAcumulado, i.Coeficiente, ptuPaid, memberAdvances, losses, previousPayments, isrArt54, otherIsrCredits };
        // Only 2025 and 2026 are accepted; any other year puts a message in errorsIsr and fails
        // the condition at the calculation gate.
        if (!(isrYear is 2025 or 2026)) errorsIsr.Add(FiscalYearTables.PendingMessage(profile.Year));

        // The coefficient's origin year must fall between five years before and one year before
        // the period; for 2025 that is 2020 to 2024. These notices never block the calculation.
        if (i.EjercicioCoeficiente is null) coefficientNotices.Add("Año de origen no documentado: procedencia del coeficiente no documentada. No bloquea el cálculo preliminar.");
        else if (i.EjercicioCoeficiente >= profile.Year || i.EjercicioCoeficiente < profile.Year - 5) coefficientNotices.Add($"Año de origen capturado: {i.EjercicioCoeficiente.Value}, inválido para este ejercicio. Se conserva como dato sin validar y no bloquea la aritmética preliminar.");

        // A blank reference, or one that trims to "0", counts as undocumented.
        if (string.IsNullOrWhiteSpace(i.FuenteCoeficiente) || i.FuenteCoeficiente.Trim() == "0") coefficientNotices.Add("Referencia de origen no documentada. El cálculo preliminar no confirma vigencia ni aplicabilidad fiscal del coeficiente.");

        foreach ((string name, decimal? value) in new[]
        {
            (i.UsarIsrXmlSinAjustes ? "Ingresos XML acumulados" : "Ingresos confirmados", i.NominalAcumulado), ("Coeficiente", i.Coeficiente), ("PTU", ptuPaid),
            ("Anticipos", memberAdvances), ("Pérdidas", losses), ("Pagos anteriores", previousPayments),
            ("ISR art.54", isrArt54), ("Otros créditos ISR", otherIsrCredits)
        })
        {
            // Negative captures are errors; null values are skipped here because they are already
            // listed as pending.
            if (value.HasValue && value < 0) errorsIsr.Add($"{name}: no admite importe negativo.");
        }
        // Example: 0.12345 rounds to 0.1235, which differs, so it is rejected; 0.1234 passes.
        if (i.Coeficiente is { } rawCoefficient && decimal.Round(rawCoefficient, 4) != rawCoefficient) errorsIsr.Add("Coeficiente: admite hasta cuatro decimales como proporción.");
        // In January the prior-payments field (previousPayments) must be exactly 0.
        if (profile.Month == 1 && previousPayments is { } opening && opening != 0m) errorsIsr.Add("Pagos anteriores de enero: deben ser 0; revisa la captura y su soporte.");

        // A single null input stops all ISR arithmetic and the message lists every pending label.
        if (!mandatoryValues.Any(x => x is null))
        {
            // Repeats the checks that filled errorsIsr rather than counting errors, so coefficient
            // notices cannot block this gate.
            if (
                isrYear is 2025 or 2026 &&
                !mandatoryValues.Any(x => x < 0m) &&
                decimal.Round(i.Coeficiente!.Value, 4) == i.Coeficiente &&
                (profile.Month != 1 || previousPayments == 0m)
            )
            {
                // Example: accumulated income 1,000,000 at coefficient 0.2 gives a utility of
                // 200,000.
                utility = i.NominalAcumulado!.Value * i.Coeficiente.Value;
                // Deducts one eighth of the PTU paid for each month after April, and nothing through
                // April. Example: month 6 with PTU paid 80,000 gives 80,000 / 8 * 2 = 20,000,
                // capped at the adjusted amount.
                ptuApplied = Math.Min(utility.Value, ptuPaid!.Value / 8m * Math.Max(0, profile.Month - 4));
                // Clamped at 0 so that advances larger than the utility cannot produce a negative
                // base.
                decimal profitBase = Math.Max(0m, utility.Value - ptuApplied.Value - memberAdvances!.Value);
                // Losses above the base leave available, generated and remaining null instead of
                // clamping them.
                if (losses!.Value > profitBase)
                {
                    errorsIsr.Add("Pérdidas aplicadas superiores a utilidad disponible.");
                    errors.Add("Pérdidas aplicadas superiores a utilidad disponible.");
                }
                else
                {
                    available = profitBase - losses.Value;
                    // Example: available 100,000.05 gives 30,000.015, which rounds to 30,000.02
                    // because midpoints round away from zero.
                    generated = decimal.Round(
                        available.Value * 0.30m, 2, MidpointRounding.AwayFromZero);
                    // Credits larger than the generated ISR give a remainder of 0, not a negative
                    // amount.
                    if (reviewed) remaining = Math.Max(0m, generated.Value - previousPayments!.Value - isrArt54!.Value - otherIsrCredits!.Value);
                }
            }
            else
            {
                // Carries the specific ISR validation messages into the combined message.
                errors.Add($"ISR PM: {string.Join(" ", errorsIsr)}");
            }
        }
        else errors.Add(
            $"ISR PM: faltan {string.Join(", ", pendingIsr)}. Vacío no equivale a cero.");

        var payrollRows = d.Nomina.Where(x => x.Grupo == "Salarios").ToArray();
        var assimilatedRows = d.Nomina.Where(x => x.Grupo == "Asimilados").ToArray();
        // With no payroll rows at all, salary ISR is 0; assimilated ISR stays null when that group
        // has no rows.
        decimal? salaryIsr = d.Nomina.Count == 0 ? 0m : Precarga601Data.Suma(payrollRows.Select(x => x.Isr));
        decimal? assimilatedIsr = assimilatedRows.Length == 0 ? null : Precarga601Data.Suma(assimilatedRows.Select(x => x.Isr));
        // Any row still awaiting regime classification voids both payroll totals, because the
        // split between groups is unknown.
        if (d.Nomina.Any(x => x.Grupo == "Pendiente"))
        {
            salaryIsr = null; assimilatedIsr = null;
            errors.Add("ISR nómina: clasificación de régimen pendiente.");
        }
        // Runs after the pending check, so assimilated rows alone give salary ISR 0 even when
        // other rows are pending.
        if (payrollRows.Length == 0 && assimilatedRows.Length != 0) salaryIsr = 0m;
        // Concept edits under these keys can supply the figure; the last argument is false in
        // payroll XML mode.
        salaryIsr = Pre601ConceptAmounts.Effective(i.ConceptEdits, "NOMINA.Salary", salaryIsr, !i.PayrollXmlMode);
        assimilatedIsr = Pre601ConceptAmounts.Effective(i.ConceptEdits, "NOMINA.Assimilated", assimilatedIsr, !i.PayrollXmlMode);
        // Flags a documentary zero unless the user declared no payroll or entered a salary figure
        // manually.
        if (d.Nomina.Count == 0 && !i.SinNomina && !i.ConceptEdits.ContainsKey("NOMINA.Salary")) errors.Add("ISR nómina: 0 documental provisional sin CFDI emitidos; confirmar ausencia de pagos del periodo. No acredita cobertura SAT ni declaración.");

        var output = d.Iva("Emitido", "Traslado");
        // The creditable VAT candidate comes from the bank-based potential, not from received
        // transfer rows.
        var creditableCandidate = d.PotencialBancario();
        var clientWithholding = d.Iva("Emitido", "Retención");
        var supplierWithholding = d.Iva("Recibido", "Retención");
        output = Pre601ConceptAmounts.Effective(i.ConceptEdits, "IVA.Output", output, !i.UsarIvaXmlSinAjustes);
        creditableCandidate = Pre601ConceptAmounts.Effective(i.ConceptEdits, "IVA.Candidate", creditableCandidate, !i.UsarIvaXmlSinAjustes);
        clientWithholding = Pre601ConceptAmounts.Effective(i.ConceptEdits, "IVA.Client", clientWithholding, !i.UsarIvaXmlSinAjustes);
        supplierWithholding = Pre601ConceptAmounts.Effective(i.ConceptEdits, "IVA.Supplier", supplierWithholding, !i.UsarIvaXmlSinAjustes);
        // A "no VAT" declaration forces 0 only when no matching non-reconciliation tax row exists;
        // otherwise the document or edited figure stands. For transfers, exempt rows are ignored.
        if (i.SinIvaTrasladado && !d.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" && x.Sentido == "Emitido" && x.Tipo == "Traslado" && x.Factor != "Exento")) output = 0m;
        if (i.SinIvaAcreditable && !d.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" && x.Sentido == "Recibido" && x.Tipo == "Traslado" && x.Factor != "Exento")) creditableCandidate = 0m;
        if (i.SinRetencionIvaClientes && !d.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" && x.Sentido == "Emitido" && x.Tipo == "Retención")) clientWithholding = 0m;
        if (i.SinRetencionIvaProveedores && !d.Impuestos.Any(x => x.Fuente != "REP P (conciliación)" && x.Sentido == "Recibido" && x.Tipo == "Retención")) supplierWithholding = 0m;

        // Supplier withholding is not listed because it does not enter the VAT movement below.
        foreach ((string name, decimal? value) in new[]
        {
            ("IVA trasladado", output), ("IVA acreditable candidato", creditableCandidate), ("Retenciones IVA clientes", clientWithholding),
            ("Ajuste acreditable (No aplica si 0)", vatCreditAdjustment), ("Otros cargos IVA", extraPayable), ("Otros créditos IVA", extraCredit)
        })
        {
            if (value is null) pendingIva.Add(name);
        }

        if (extraPayable < 0m) errorsIva.Add("Otros cargos IVA: no admite importe negativo.");
        if (extraCredit < 0m) errorsIva.Add("Otros créditos IVA: no admite importe negativo.");
        // When either operand is null the comparison is false, so a missing value is reported only
        // as pending, not as a negative.
        if (creditableCandidate + vatCreditAdjustment < 0m) errorsIva.Add("IVA acreditable: el candidato más su ajuste resulta negativo.");

        // The adjustment is required but may be negative, as long as the candidate plus the
        // adjustment stays at or above 0.
        bool requiredComplete =
            output.HasValue && creditableCandidate.HasValue && clientWithholding.HasValue && vatCreditAdjustment.HasValue &&
            extraPayable is not null && extraPayable.Value >= 0m && extraCredit is not null && extraCredit.Value >= 0m;
        if (requiredComplete && creditableCandidate + vatCreditAdjustment >= 0m)
        {
            // Example: 16,000 output − 10,000 creditable − 0 adjustment − 1,000 client withholding
            // + 0 − 0 = 5,000. That gives vatPayable 5,000 and remainingIva 0. A negative movement
            // goes to remainingIva instead.
            decimal movement = output!.Value - creditableCandidate!.Value - vatCreditAdjustment!.Value -
                clientWithholding!.Value + extraPayable!.Value - extraCredit!.Value;
            vatPayable = Math.Max(0m, movement);
            remainingIva = Math.Max(0m, -movement);
        }
        else errors.Add(
            $"IVA: {(pendingIva.Count > 0 ? $"faltan {string.Join(", ", pendingIva)}. " : "")}{(errorsIva.Count > 0 ? $"{string.Join(" ", errorsIva)} " : "")}Cálculo pendiente por datos numéricos faltantes o inválidos.");

        if (i.UsarIvaXmlSinAjustes) errors.Add("IVA: estimación documental desde XML, ajustes adicionales 0 por configuración; no implica revisión fiscal, pago efectivo ni acreditamiento autorizado.");
        if (i.UsarIsrXmlSinAjustes) errors.Add("ISR PM: estimación preliminar con supuestos desde XML de enero al mes y coeficiente capturado; no confirmación fiscal automática. PTU, anticipos a socios, pérdidas, pagos provisionales anteriores, ISR art. 54 y otros créditos: 0 solo como supuestos de esta estimación. Ajustes manuales de ingresos conservados, no aplicados en modo XML. No confirma cobertura, procedencia del coeficiente ni impuesto definitivo.");
        if (uncovered.Length > 0) errors.Add($"Cobertura documental de ingresos: meses sin CFDI I emitidos cargados: {string.Join(", ", uncovered)}" + (i.PriorIncome is null ? "; no acredita ausencia de operaciones. Falta antecedente confirmado si afecta el acumulado." : $"; antecedente confirmado por {i.PriorIncomeSource}. No equivale a CFDI ni acredita cobertura SAT."));

        // Incident counts from the scope checks only add warnings and are reported as block
        // counts; they never stop the arithmetic.
        int vatIssues = Precarga601Scope.VatBlocks(d).Count, payrollIssues = Precarga601Scope.PayrollBlocks(d).Count, incomeIssues = Precarga601Scope.OwnIsrBlocks(d).Count;
        bool vatIssue = vatIssues > 0, payrollIssue = payrollIssues > 0, incomeIssue = incomeIssues > 0;
        if (vatIssue) errors.Add("Incidencias IVA visibles en el detalle; el importe disponible o capturado sigue siendo una estimación.");
        if (payrollIssue) errors.Add("Incidencias de nómina visibles en el detalle; la captura manual no clasifica el XML.");
        if (incomeIssue) errors.Add("Incidencias de ingresos visibles en el detalle; no sustituyen datos numéricos faltantes.");
        // Example: ISR remainder 5,000, VAT payable 5,000 and salary ISR 2,000 give a payment of
        // 12,000; assimilated ISR and supplier withholding are never added.
        if (remaining.HasValue && vatPayable.HasValue && salaryIsr.HasValue) payment = remaining.Value + vatPayable.Value + salaryIsr.Value;
        if (assimilatedRows.Length != 0 || d.Flujo.Any(x => x.Sentido == "Recibido" && x.Tipo == "Retención")) errors.Add("El total de las tres tarjetas no incluye ISR de asimilados ni IVA retenido a proveedores; revisar esas obligaciones por separado si aplican.");
        // When there are no errors a default review notice becomes the message; coefficient
        // notices are always appended after it.
        var result = new PreResult(utility, ptuApplied, available, generated, remaining, vatPayable, remainingIva, salaryIsr, assimilatedIsr, supplierWithholding, payment, string.Join(" ", errors.Count == 0 ? new[] { "Estimación revisable: verificar declaración y excepciones; no impuesto definitivo ni coincidencia SAT garantizada." } : errors.ToArray()) + (coefficientNotices.Count > 0 ? $" Avisos de procedencia: {string.Join(" ", coefficientNotices)}" : ""))
        {
            PendientesIsr = pendingIsr,
            PendientesIva = pendingIva,
            ErroresIsr = errorsIsr,
            ErroresIva = errorsIva,
            AvisosCoeficiente = coefficientNotices,
            RevisionIsrPendiente = isrPending,
            RevisionIvaPendiente = ivaPending,
            RevisionNominaPendiente = payrollPending,
            BloqueosIsr = incomeIssues,
            BloqueosIva = vatIssues,
            BloqueosNomina = payrollIssues,
            IsrEsEstimacionXml = i.UsarIsrXmlSinAjustes
        };
        // Adds the mode descriptions and coverage through a copy, since the record was already
        // built.
        result = result with
        {
            ModoIsr = i.UsarIsrXmlSinAjustes
                ? "Estimación XML con supuestos; sin ajustes adicionales ni revisión fiscal automática"
                : "Capturas y confirmación manuales",
            SupuestosIsr = i.UsarIsrXmlSinAjustes ? "PTU, anticipos a socios, pérdidas, pagos provisionales anteriores, ISR art. 54 y otros créditos: 0 solo como supuestos de esta estimación. Ajustes manuales de ingresos conservados, no aplicados en modo XML. No confirma cobertura, procedencia del coeficiente ni impuesto definitivo." : "",
            CoberturaIngresos = incomeCoverage,
            DiferenciaIvaDocumental = d.Iva("Emitido", "Traslado") - d.PotencialBancario() - d.Iva("Emitido", "Retención"),
            IvaEsEstimacionXml = i.UsarIvaXmlSinAjustes,
            ModoIva = i.UsarIvaXmlSinAjustes
                ? "Estimación documental XML, sin ajustes adicionales; no revisión fiscal"
                : "Ajustes/capturas manuales"
        };
        return result;
    }
}
