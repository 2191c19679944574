/*
 * Builds a twelve-month workbook snapshot for one of five preload profiles, and saves it. Layout
 * assigns each profile a fixed map of worksheet rows to value keys, labels and tax concepts. Build
 * recomputes a paper and a result for every month of the year. It resolves each layout row for
 * that month through Value, appends every engine metric, and then combines these detail rows with
 * report tables. Some of those tables are regenerated from a December paper. Save writes the
 * finished snapshot to a temporary file beside the target and then moves it into place.
 */
using System.Globalization;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadBookReport
{
    /// <summary>
    /// Returns a row-keyed map for the profile, where each row carries the key that Value resolves,
    /// a label, the concept ("ISR", "IVA" or "NOMINA") whose pending items and assumptions are
    /// shown with it, and a sum flag.
    /// </summary>
    public static IReadOnlyDictionary<int, PreloadBookBinding> Layout(PreloadProfile profile)
    {
        // SortedDictionary makes enumeration follow row order. Add throws on a repeated row, so
        // two helpers writing to the same row fail at once instead of one row silently replacing
        // the other.
        var d = new SortedDictionary<int, PreloadBookBinding>();
        // Registers one row. By default the concept is "ISR" and the row is summed, so only IVA,
        // payroll and non-summed rows pass the extra arguments.
        void C(int row, string key, string label, string concept = "ISR", bool sum = true) => d.Add(row, new(key, label, concept, sum));

        // Fills three consecutive rows for observed collected income: PUE, REP by payment date,
        // and the monthly documentary total.
        void Shared(int first)
        {
            C(first, "IncomePue", "Ingresos PUE cobrados observados (sin IVA)");
            C(first + 1, "IncomeRep", "Ingresos PPD cobrados por FechaPago (sin IVA)");
            C(first + 2, "IncomeMonth", "Ingresos cobrados documentales del mes");
        }
        // Fills two consecutive rows for candidate paid expenses: PUE and then REP.
        void Expense(int first)
        {
            C(first, "ExpensePue", "Gastos PUE pagados candidatos (sin IVA)");
            C(first + 1, "ExpenseRep", "Gastos PPD pagados candidatos por FechaPago");
        }
        // Fills ten consecutive IVA rows, first through first+9, ending with the payable concept
        // and the separate favor balance. For example, Vat(17) uses rows 17 to 26.
        void Vat(int first)
        {
            C(first, "OutputCount", "CFDI emitidos con flujo observado", "IVA");
            C(first + 1, "OutputBasis16", "Base cobrada gravada al 16%", "IVA");
            C(first + 2, "VatOutput", "IVA trasladado considerado", "IVA");
            C(first + 3, "InputCount", "CFDI recibidos con flujo observado", "IVA");
            C(first + 4, "InputBasis16", "Base pagada candidata al 16%", "IVA");
            C(first + 5, "VatInput", "IVA potencialmente acreditable considerado", "IVA");
            C(first + 6, "VatClientRetention", "IVA retenido por clientes (incluye REP)", "IVA");
            C(first + 7, "VatCreditApplied", "Saldo IVA anterior declarado aplicado", "IVA");
            C(first + 8, "Concept:IVA", "Cantidad a pagar · IVA propio", "IVA");
            C(first + 9, "Favor:IVA", "IVA a favor separado", "IVA");
        }
        // Fills five consecutive payroll rows. The worker count and the assimilated ISR row pass
        // sum=false, so they stay out of any totalling.
        void Payroll(int first)
        {
            C(first, "PayrollWorkers", "Trabajadores observados (RFC distintos)", "NOMINA", false);
            C(first + 1, "PayrollGross", "Nómina gravada + exenta observada", "NOMINA");
            C(first + 2, "PayrollExemptConsidered", "Nómina exenta observada", "NOMINA");
            C(first + 3, "Concept:NOMINA", "Cantidad a pagar · ISR retenido por salarios", "NOMINA");
            C(first + 4, "PayrollAssimilatedIsr", "ISR retenido por asimilados · separado del total", "NOMINA", false);
        }
        // The first four or five rows are relative to start. All later rows are absolute numbers
        // that continue contiguously only when start is 10. With pm=true the block covers rows
        // 10–25, and with pm=false it covers rows 10–27.
        void PreloadIsr(int start, bool pm)
        {
            Expense(start);
            C(start + 2, "PayrollDeduction", "Gasto de nómina considerado (gravado + 47/53%)");
            C(start + 3, "Field:InvestmentDeduction", "Deducción fiscal de inversiones capturada", "ISR", false);
            if (!pm)
            {
                C(start + 4, "Field:DeductionAdjustment", "Ajuste de deducciones capturado", "ISR", false);
            }
            // The non-pm layout gains one row from DeductionAdjustment at start+4, so each
            // following absolute row is one higher. It gains two more from the tariff rows 21 and
            // 22.
            C(pm ? 14 : 15, "Expenses", "Gastos XML pagados candidatos en periodo ISR", "ISR", false);
            C(pm ? 15 : 16, "IsrIncome", "Ingresos acumulados considerados (enero al mes)", "ISR", false);
            C(pm ? 16 : 17, "IsrDeductions", "Deducciones acumuladas consideradas", "ISR", false);
            C(pm ? 17 : 18, "Ptu", "PTU pagada acumulada capturada", "ISR", false);
            C(pm ? 18 : 19, "Losses", "Pérdida actualizada capturada", "ISR", false);
            C(pm ? 19 : 20, "IsrBasis", "Base gravable acumulada", "ISR", false);
            if (!pm)
            {
                C(21, "TariffLower", "Límite inferior de tarifa publicada", "ISR", false);
                C(22, "TariffPercent", "Porcentaje sobre excedente de tarifa publicada", "ISR", false);
            }
            C(pm ? 20 : 23, "Caused:ISR", pm ? "ISR causado acumulado · 30%" : "ISR causado · tarifa acumulada art.106", "ISR", false);
            C(pm ? 21 : 24, "Previous", "Pagos anteriores efectivamente enterados (captura)", "ISR", false);
            C(pm ? 22 : 25, "OwnHeldMonth", "ISR propio retenido observado en el mes");
            C(pm ? 23 : 26, "IsrHeld", pm ? "ISR propio art.54 capturado (sin ISR de empleados)" : "ISR propio retenido acumulado (incluye REP)", "ISR", false);
            // For pm, the external-credits placeholder at row 24 fills the slot just before the
            // payable ISR concept at 25.
            if (pm)
            {
                C(24, "Unknown", "Otros créditos fiscales externos sin datos", "ISR", false);
            }
            C(pm ? 25 : 27, "Concept:ISR", "Cantidad a pagar · ISR propio");
        }

        // Rows between the blocks are left unused on purpose. For example, ResicoPf skips 15–16,
        // 27–28 and 34, so the ranges written by each helper never collide.
        switch (profile)
        {
            // ResicoPf uses rows 7–9 for income, 10–14 for the flat-rate ISR, 17–26 for IVA, 29–33
            // for payroll, and 35–45 for controls and the total.
            case PreloadProfile.ResicoPf:
                Shared(7);
                C(10, "Rate", "Tasa RESICO PF sobre toda la base", "ISR", false);
                C(11, "Caused:ISR", "ISR causado del mes");
                C(12, "IsrHeld", "ISR retenido propio considerado (incluye REP)");
                C(13, "Concept:ISR", "Cantidad a pagar · ISR propio");
                C(14, "NextResico", "Distancia al siguiente umbral mensual", "ISR", false);
                Vat(17);
                Payroll(29);
                C(35, "IncomeYtd", "Ingreso cobrado XML acumulado (control)", "ISR", false);
                C(36, "IncomeLimit", "Ingreso observado / límite anual", "ISR", false);
                C(37, "Unknown", "Elegibilidad y exclusiones externas", "ISR", false);
                C(38, "PpdPending", "PPD sin REP relacionado cargado");
                C(39, "Notes", "Notas de crédito por conciliar");
                C(40, "Unknown", "Vigencia / cancelaciones sin consulta", "ISR", false);
                C(41, "Unknown", "Procedencia IVA por revisar", "ISR", false);
                C(42, "Unknown", "Declaración presentada: sin datos", "ISR", false);
                C(43, "Unknown", "Antecedentes de cumplimiento: sin datos", "ISR", false);
                C(44, "Unknown", "Vencimiento aplicable: sin datos", "ISR", false);
                C(45, "Total", "Cantidad a pagar · tres conceptos");
                break;
            // ResicoPm uses the pm form of the ISR block (rows 10–25), IVA at 28–37, payroll at
            // 40–44, and controls ending with the total at 51.
            case PreloadProfile.ResicoPm:
                Shared(7);
                PreloadIsr(10, true);
                Vat(28);
                Payroll(40);
                C(46, "IncomeLimit", "Ingreso observado / límite RESICO PM", "ISR", false);
                C(47, "PpdPending", "PPD sin REP relacionado cargado");
                C(48, "Unknown", "Vigencia / cancelaciones sin consulta", "ISR", false);
                C(49, "Unknown", "Procedencia IVA por revisar", "ISR", false);
                C(50, "Unknown", "Vencimiento aplicable: sin datos", "ISR", false);
                C(51, "Total", "Cantidad a pagar · tres conceptos");
                break;
            // Pf612 uses the non-pm ISR block (rows 10–27), IVA at 30–39, payroll at 42–46, and
            // controls ending with the total at 55.
            case PreloadProfile.Pf612:
                Shared(7);
                PreloadIsr(10, false);
                Vat(30);
                Payroll(42);
                C(48, "PpdPending", "PPD sin REP relacionado cargado");
                C(49, "Notes", "Notas de crédito por conciliar");
                C(50, "Unknown", "Vigencia / cancelaciones sin consulta", "ISR", false);
                C(51, "Unknown", "Procedencia IVA por revisar", "ISR", false);
                C(52, "Unknown", "Deducciones autorizadas por revisar", "ISR", false);
                C(53, "Unknown", "Declaración presentada: sin datos", "ISR", false);
                C(54, "Unknown", "Vencimiento aplicable: sin datos", "ISR", false);
                C(55, "Total", "Cantidad a pagar · tres conceptos");
                break;
            // The rental layout spells out its ISR and IVA rows instead of using the block
            // helpers. Keys such as IsrBasis, VatInput, RentalMethod and QuarterUmaLimit each
            // appear on two rows with different labels. Payroll is placed after the total, at rows
            // 61–65.
            case PreloadProfile.Rental606:
                Shared(7);
                Expense(10);
                C(12, "RentalPredial", "Predial aplicado (captura)", "ISR", false);
                C(13, "Field:RentalRealDeduction", "Deducción real revisada capturada", "ISR", false);
                C(14, "Expenses", "Gasto XML pagado candidato (control)", "ISR", false);
                C(15, "RentalMethod", "Opción global del ejercicio elegida", "ISR", false);
                C(16, "IsrDeductions", "Deducción aplicada del periodo", "ISR", false);
                C(17, "IncomeYtd", "Rentas cobradas XML acumuladas (informativo)", "ISR", false);
                C(18, "RentalCarryUsed", "Exceso mismo ejercicio aplicado", "ISR", false);
                C(19, "IsrBasis", "Base del periodo mensual / trimestral", "ISR", false);
                C(20, "Unknown", "Sin acumulación ordinaria para ISR", "ISR", false);
                C(21, "IsrBasis", "Base considerada para la tarifa del periodo", "ISR", false);
                C(22, "RentalMonths", "Meses del periodo elegido", "ISR", false);
                C(23, "QuarterUmaLimit", "Límite mensual 10 UMA (control)", "ISR", false);
                C(24, "RentalRetentionExcess", "Retención excedente informativa", "ISR", false);
                C(25, "Caused:ISR", "ISR causado según tarifa del periodo");
                C(26, "Unknown", "Pagos anteriores: no se restan en ruta ordinaria", "ISR", false);
                C(27, "OwnHeldMonth", "ISR retenido observado en mes");
                C(28, "IsrHeld", "ISR retenido considerado en periodo");
                C(29, "Concept:ISR", "Cantidad a pagar · ISR propio");
                C(32, "OutputCount", "CFDI emitidos con flujo observado", "IVA");
                C(33, "OutputBasis16", "Rentas gravadas al 16% (base)", "IVA");
                C(34, "OutputExempt", "Rentas exentas observadas (base)", "IVA");
                C(35, "VatOutput", "IVA trasladado considerado", "IVA");
                C(36, "InputCount", "CFDI recibidos con flujo observado", "IVA");
                C(37, "InputBasis16", "Base pagada candidata al 16%", "IVA");
                C(38, "VatInput", "IVA potencialmente acreditable considerado", "IVA");
                C(39, "VatCommonRatio", "Proporción aplicada a IVA común", "IVA", false);
                C(40, "VatInput", "IVA candidato aplicado (según uso de rentas)", "IVA");
                C(41, "VatClientRetention", "IVA retenido por clientes (incluye REP)", "IVA");
                C(42, "VatCreditApplied", "Saldo IVA anterior declarado aplicado", "IVA");
                C(43, "Concept:IVA", "Cantidad a pagar · IVA propio", "IVA");
                C(44, "Favor:IVA", "IVA a favor separado", "IVA");
                C(47, "RentalMethod", "Opción global del ejercicio elegida", "ISR", false);
                C(48, "PpdPending", "PPD sin REP relacionado cargado");
                C(49, "Notes", "Notas de crédito por conciliar");
                C(50, "Unknown", "Vigencia / cancelaciones sin consulta", "ISR", false);
                C(51, "Unknown", "Procedencia IVA por revisar", "ISR", false);
                C(52, "Unknown", "Gastos reales por revisar", "ISR", false);
                C(53, "QuarterUmaLimit", "Límite mensual 10 UMA; elegibilidad externa", "ISR", false);
                C(54, "Unknown", "Declaración presentada: sin datos", "ISR", false);
                C(55, "Unknown", "Vencimiento aplicable: sin datos", "ISR", false);
                C(56, "Total", "Cantidad a pagar · tres conceptos");
                Payroll(61);
                break;
            // The platform layout places the Concept:ISR and Concept:IVA keys on two rows each.
            // Both rows resolve to the same concept value, but they carry different labels.
            case PreloadProfile.Platform625:
                C(7, "OutputCount", "Comprobantes con flujo observado");
                C(8, "PlatformIncome", "Ingresos considerados sin IVA, por actividad");
                C(9, "PlatformOutputVat", "IVA trasladado documental", "IVA");
                C(10, "PlatformHeldVat", "IVA retenido efectivo por plataforma", "IVA");
                C(11, "PlatformActualHeld", "ISR retenido efectivo por plataforma");
                C(12, "Caused:ISR", "ISR causado por actividad y ejercicio");
                C(13, "PlatformMode", "Modalidad ISR elegida", "ISR", false);
                C(14, "PlatformDirectTaxed", "Cobros directos gravados considerados", "IVA");
                C(15, "Unknown", "Retención IVA esperada: revisión externa", "IVA", false);
                C(16, "Field:ExtraIncome", "Cobros directos adicionales capturados", "ISR", false);
                C(17, "IncomeYtd", "Ingreso XML acumulado (control)", "ISR", false);
                C(18, "Unknown", "Elegibilidad definitiva externa", "ISR", false);
                C(20, "ExpensePue", "Gastos pagados candidatos (control; no resta ISR exclusivo)");
                C(21, "PlatformIncome", "Ingreso considerado del mes", "ISR", false);
                C(22, "Unknown", "Deducciones: no se restan en ISR exclusivo", "ISR", false);
                C(23, "PlatformIncome", "Base mensual considerada por actividad", "ISR", false);
                C(24, "PlatformMode", "Modalidad elegida; mixta requiere clasificación", "ISR", false);
                C(25, "Unknown", "Tasas por actividad en detalle (sin tarifa 612)", "ISR", false);
                C(26, "Caused:ISR", "ISR causado del mes por actividad");
                C(27, "PlatformActualHeld", "ISR retenido efectivo aplicado");
                C(28, "Unknown", "Pagos anteriores: sin resta en exclusivo", "ISR", false);
                C(29, "Concept:ISR", "Cantidad a pagar · ISR según modalidad");
                C(30, "Concept:ISR", "Cantidad a pagar · ISR propio");
                C(32, "InputCount", "CFDI recibidos con flujo observado", "IVA");
                C(33, "InputBasis16", "Base pagada candidata al 16%", "IVA");
                C(34, "VatInput", "IVA potencialmente acreditable (ordinario)", "IVA");
                C(35, "VatCreditApplied", "Saldo IVA anterior declarado aplicado", "IVA");
                C(36, "Concept:IVA", "Cantidad a pagar · IVA según modalidad", "IVA");
                C(37, "Favor:IVA", "IVA a favor separado", "IVA");
                C(38, "Concept:IVA", "Cantidad a pagar · IVA propio", "IVA");
                // Nine placeholder rows, 40 through 48. The discard arm of the label switch
                // supplies the label for row 48.
                for (int row = 40; row <= 48; row++)
                {
                    string label = row switch
                    {
                        40 => "Conciliación ISR por actividad en detalle",
                        41 => "Retenciones IVA reales en detalle",
                        42 => "Registro de RFC / elegibilidad externos",
                        43 => "Vigencia / cancelaciones sin consulta",
                        44 => "Procedencia IVA por revisar",
                        45 => "Deducciones en modalidad mixta pendientes",
                        46 => "Elegibilidad definitiva externa",
                        47 => "Declaración presentada: sin datos",
                        _ => "Vencimiento aplicable: sin datos"
                    };
                    C(row, "Unknown", label, "ISR", false);
                }
                C(49, "Total", "Cantidad a pagar · tres conceptos");
                Payroll(55);
                break;
            // Any profile without a case here has no layout, so building a book for it stops with
            // an exception.
            default:
                throw new ArgumentException("Perfil sin libro de referencia.");
        }
        return d;
    }

    /// <summary>
    /// Maps each supported profile to the file name of its workbook template. Any other profile
    /// throws, which matches the profiles accepted by Layout.
    /// </summary>
    public static string Template(PreloadProfile p) => p switch
    {
        PreloadProfile.ResicoPf => "Papel_de_Trabajo_RESICO_PF.xlsx",
        PreloadProfile.ResicoPm => "Papel_de_Trabajo_RESICO_PM.xlsx",
        PreloadProfile.Pf612 => "Papel_de_Trabajo_PF_Actividad_Empresarial_612.xlsx",
        PreloadProfile.Rental606 => "Papel_de_Trabajo_Arrendamiento_PF.xlsx",
        PreloadProfile.Platform625 => "Papel_de_Trabajo_Plataformas_Tecnologicas.xlsx",
        _ => throw new ArgumentException("601 conserva su reporte.")
    };

    /// <summary>
    /// One resolved cell. Value is what the sheet shows, Origin explains the criterion, Uuids lists
    /// the linked documents, and EngineValue keeps the raw engine figure for the detail table when
    /// one exists.
    /// </summary>
    private sealed record Datum(object? Value, string Origin, string Uuids = "", object? EngineValue = null);

    /// <summary>
    /// Drops empty identifiers and removes case-insensitive duplicates, keeping the first spelling.
    /// For example, ["AB", "ab", "", "CD"] becomes "AB CD".
    /// </summary>
    private static string Ids(IEnumerable<string> ids) => string.Join(" ", ids.Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves one layout key for one month. Prefixed keys read a concept or a captured field,
    /// fixed keys are computed from that month's cash events and documents, and any other key falls
    /// through to the engine metric with the same code.
    /// </summary>
    private static Datum Value(string key, PreloadPaper p, PreloadPeriodCapture period, PreloadResult r, int month)
    {
        // Both arrays cover only the requested month. Their identifier lists join the source and
        // the invoice UUID of each event, so a payment complement and the invoice it pays are both
        // listed.
        PreloadCash[] issuedCash = p.Span("Emitido", month, month).ToArray();
        PreloadCash[] receivedCash = p.Span("Recibido", month, month).ToArray();
        string issuedIds = Ids(issuedCash.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));
        string receivedIds = Ids(receivedCash.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));

        // Returns null when the direction has no cash events at all, which keeps "no data" apart
        // from a real zero. For received events, only expense candidates are counted.
        decimal? Flow(bool received, bool rep)
        {
            PreloadCash[] b = received ? receivedCash : issuedCash;
            if (b.Length == 0)
            {
                return null;
            }
            // The REP prefix on Source chooses between complement-based and direct flows. An event
            // with an invalid link contributes null instead of its net basis, and PreloadPaper.Sum
            // then decides how that affects the total.
            return PreloadPaper.Sum(b.Where(c => c.Source.StartsWith("REP", StringComparison.Ordinal) == rep && (!received || c.ExpenseCandidate == true))
                .Select(c => c.LinkValid ? c.NetBasis : (decimal?)null), true);
        }
        // Sums the transferred bases of tax code 002 at rate 0.16, or those marked "Exento" when
        // factor is "Exento". Any other factor argument selects the 16% bases.
        decimal? Vat(bool received, string factor = "Tasa")
        {
            PreloadCash[] b = received ? receivedCash : issuedCash;
            PreloadCash[] a = received ? b.Where(c => c.VatCandidate == true).ToArray() : b;
            // Any received event with an undecided VAT candidacy blocks the result. So does any
            // counted event with an invalid link or incomplete tax data. In both cases the row
            // reads "Sin datos" instead of showing a partial base.
            if (b.Length == 0 || received && b.Any(c => c.VatCandidate is null) || a.Any(c => !c.LinkValid || !c.VatComplete))
            {
                return null;
            }
            return PreloadPaper.Sum(a.SelectMany(c => c.Taxes)
                .Where(t => t.Kind == "Traslado" && t.Code == "002" && (factor == "Exento" ? t.Factor == "Exento" : t.Factor == "Tasa" && t.Rate == 0.16m))
                .Select(t => (decimal?)t.Basis), true);
        }
        // With no payroll entries in the month, the count is null unless the "PayrollApplies"
        // choice is exactly "No", in which case it is 0. Otherwise it counts distinct workers.
        Datum Workers()
        {
            var x = p.Payroll.Where(c => c.Date?.Month == month).ToArray();
            return new(x.Length == 0 && period.Choices.GetValueOrDefault("PayrollApplies") != "No" ? null : x.Select(y => y.Worker).Distinct().Count(), "Trabajadores observados / no aplica explícito", Ids(x.Select(y => y.Uuid)));
        }
        // Counts the taxpayer's own PPD income invoices issued in this month and year that have no
        // REP cash event pointing to them. REP events from any month count. The UUID match is
        // exact and case-sensitive, and the result is null when no such invoices exist.
        Datum Pending()
        {
            var x = p.Dossier.Documents.Where(e => e.Document.IssuerRfc == p.Context.Taxpayer.Rfc && e.Document.Type == "I" && e.Document.PaymentMethod == "PPD" && e.Document.IssuedAt.Year == p.Context.Taxpayer.Year && e.Document.IssuedAt.Month == month).ToArray();
            return new(x.Length == 0 ? null : x.Count(e => !p.Cash.Any(c => c.InvoiceUuid == e.Document.Uuid && c.Source.StartsWith("REP", StringComparison.Ordinal))), "Control documental; no confirma impago", Ids(x.Select(e => e.Document.Uuid)));
        }
        // Counts type "E" documents issued in this month and year, without checking the issuer.
        // The result is null when there are none.
        Datum Notes()
        {
            var x = p.Dossier.Documents.Where(e => e.Document.Type == "E" && e.Document.IssuedAt.Year == p.Context.Taxpayer.Year && e.Document.IssuedAt.Month == month).ToArray();
            return new(x.Length == 0 ? null : x.Length, "Notas conservadas; conciliación y ajuste una sola vez", Ids(x.Select(e => e.Document.Uuid)));
        }
        // Returns the distance from the IsrIncome metric up to the nearest monthly threshold at or
        // above it. The result is null when the metric has no value, and "No aplica" when the
        // metric is above every threshold.
        object? NextResico()
        {
            var x = PreloadBookPresentation.MetricValue(r, period, "IsrIncome");
            if (x is null)
            {
                return null;
            }
            // For example, with x = 30000 the first threshold at or above it is 50000, so the
            // result is 20000. A value equal to a threshold gives 0, and x = 210000 finds no
            // threshold, so FirstOrDefault yields null.
            decimal? next = new[] { 25000m, 50000m, 83333.33m, 208333.33m }.Where(t => t >= x).Select(t => t - x).FirstOrDefault();
            return (object?)next ?? "No aplica";
        }
        // Uses the last metric with this code for origin and identifiers, and
        // PreloadBookPresentation for the displayed value. The raw metric value is kept as
        // EngineValue even when the display is blanked.
        Datum Metric()
        {
            var m = r.Metrics.LastOrDefault(m => m.Code == key);
            var value = PreloadBookPresentation.MetricValue(r, period, key);
            // In XML mode, an "XmlKnown" companion metric that exists with a null value means the
            // XML could not establish the figure. The displayed value is then forced to null,
            // while EngineValue still carries the engine's estimate.
            if (key == "IsrIncome" && period.IsXml("ISR"))
            {
                var x = r.Metrics.LastOrDefault(m => m.Code == "IsrIncomeXmlKnown"); if (x is not null && x.Value is null) value = null;
            }
            if (key == "IsrHeld" && period.IsXml("ISR"))
            {
                var x = r.Metrics.LastOrDefault(m => m.Code == "IsrHeldXmlKnown"); if (x is not null && x.Value is null) value = null;
            }
            if (key.StartsWith("Vat", StringComparison.Ordinal) && period.IsXml("IVA"))
            {
                var x = r.Metrics.LastOrDefault(m => m.Code == key + "XmlKnown"); if (x is not null && x.Value is null) value = null;
            }
            // A key with no matching metric still gets a row. Its origin text marks it as pending
            // data or a fiscal option.
            return new(value, m?.Origin ?? "Indicador pendiente de datos/opción fiscal", m?.Uuids ?? "", m?.Value);
        }

        // The slice after each prefix is the concept code; for example, "Concept:" is 8
        // characters, so "Concept:ISR" gives "ISR". Single throws if the result lacks that concept
        // or holds it twice.
        if (key.StartsWith("Concept:", StringComparison.Ordinal))
        {
            var c = r.Concepts.Single(x => x.Code == key[8..]);
            return new(PreloadBookPresentation.ConceptValue(r, c), c.Formula, Ids(c.Uuids), c.Payable);
        }
        if (key.StartsWith("Caused:", StringComparison.Ordinal))
        {
            var c = r.Concepts.Single(x => x.Code == key[7..]);
            // The caused and favor amounts are shown only when the concept's presentation value
            // exists. EngineValue still exposes them otherwise.
            return new(PreloadBookPresentation.ConceptValue(r, c) is null ? null : c.Caused, c.Formula, Ids(c.Uuids), c.Caused);
        }
        if (key.StartsWith("Favor:", StringComparison.Ordinal))
        {
            var c = r.Concepts.Single(x => x.Code == key[6..]);
            return new(PreloadBookPresentation.ConceptValue(r, c) is null ? null : c.Favor, "Exceso/saldo separado; no arrastre automático", Ids(c.Uuids), c.Favor);
        }
        // A captured field counts only in manual mode for its concept, and only if it is not a
        // default and parses as a number.
        if (key.StartsWith("Field:", StringComparison.Ordinal))
        {
            string f = key[6..];
            bool manual = !period.IsXml(PreloadCaptureWorkflow.FieldConcept(f));
            decimal v = 0m;
            // Parsing uses the invariant culture with only a leading sign and a decimal point
            // allowed. So "-1500.50" is accepted, while "1,500", surrounding spaces or an exponent
            // leave the field uncaptured.
            bool captured = manual && !period.DefaultFields.Contains(f) && decimal.TryParse(period.Fields.GetValueOrDefault(f), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v);
            return new(captured ? v : null, period.NoApply.Contains(f) ? "No aplica explícito" : manual ? "Captura del usuario; blanco/default = Sin datos" : "Captura conservada sin aplicar por modo XML");
        }
        // Fixed keys are computed locally, and unknown keys go to Metric. IncomeLimit divides
        // income from January through this month by 35,000,000 for ResicoPm or by 3,500,000
        // otherwise; for example, 1,750,000 / 3,500,000 = 0.5. RentalMonths is 3 only for
        // "Trimestral".
        return key switch
        {
            "IncomePue" => new(Flow(false, false), "PUE: fecha real capturada o supuesto de emisión; MXN", issuedIds),
            "IncomeRep" => new(Flow(false, true), "REP: FechaPago / DR; la factura no se suma otra vez", issuedIds),
            "ExpensePue" => new(Flow(true, false), "Gasto pagado candidato PUE; no autorización fiscal", receivedIds),
            "ExpenseRep" => new(Flow(true, true), "Gasto pagado candidato REP; conserva retenciones DR", receivedIds),
            "OutputBasis16" => new(Vat(false), "Bases trasladadas IVA 16% por flujo; no incluye 0%/exento", issuedIds),
            "OutputExempt" => new(Vat(false, "Exento"), "Bases exentas observadas; exento distinto de tasa 0", issuedIds),
            "InputBasis16" => new(Vat(true), "Bases candidatas pagadas IVA 16%; procedencia pendiente", receivedIds),
            "OutputCount" => new(issuedCash.Length == 0 ? null : issuedCash.Select(c => c.InvoiceUuid).Distinct().Count(), "UUID con flujo emitido en el mes", issuedIds),
            "InputCount" => new(receivedCash.Length == 0 ? null : receivedCash.Select(c => c.InvoiceUuid).Distinct().Count(), "UUID con flujo recibido en el mes", receivedIds),
            "OwnHeldMonth" => new(p.Tax("Emitido", "Retención", "001", month, month, false, false), "ISR propio retenido en flujo XML; incluye DR", issuedIds),
            "PayrollWorkers" => Workers(),
            "PpdPending" => Pending(),
            "Notes" => Notes(),
            "IncomeLimit" => new(p.Income(1, month) / (p.Context.Profile == PreloadProfile.ResicoPm ? 35000000m : 3500000m), "Control de ingreso observado; no prueba pertenencia"),
            "NextResico" => new(NextResico(), "Siguiente umbral mensual art.113E; 2.5% por encima de 208333.33"),
            "RentalMethod" => new(period.Choices.GetValueOrDefault("RentalMethod", "Sin datos"), "Opción global del ejercicio capturada; no recomendar otra automáticamente"),
            "RentalMonths" => new(period.Choices.GetValueOrDefault("RentalFrequency", "Mensual") == "Trimestral" ? 3 : 1, "Mensual o trimestre elegible; no acumulación ordinaria"),
            "PlatformMode" => new(period.Choices.GetValueOrDefault("PlatformMode", "Sin datos"), "Modalidad elegida; mixta pendiente de clasificación externa"),
            "Unknown" => new(null, "Antecedente externo no disponible; XML local no confirma este dato"),
            "Total" => new(PreloadBookPresentation.Total(r), "ISR propio + IVA propio + ISR retenido por salarios; asimilados separados"),
            _ => Metric()
        };
    }

    /// <summary>
    /// Writes to a temporary file first, so a failure during writing leaves any existing workbook
    /// at the path untouched.
    /// </summary>
    public static void Save(string path, PreloadBookSnapshot snapshot)
    {
        string target = Path.GetFullPath(path);
        // The temporary file sits in the target's own directory, so the final move stays on the
        // same volume. The GUID makes its name unique.
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, $".precarga-libro-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails instead of overwriting if the name already exists. The using block
            // closes the stream before the move, because an open handle would keep the file
            // locked.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                PreloadBookWorkbook.Write(file, snapshot);
            }
            // Replaces the target in one move. After a successful move the temporary file no
            // longer exists, so the finally block only removes it when writing or moving failed.
            File.Move(temporary, target, overwrite: true);
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }

    /// <summary>
    /// Requires that the selected paper and the result share the same context. Every recomputation
    /// works on its own copy of the capture, so the caller's capture object is never handed to the
    /// per-month code.
    /// </summary>
    public static PreloadBookSnapshot Build(PreloadPaper selected, PreloadYearCapture capture, PreloadResult result)
    {
        // This check blocks pairing a paper with a result computed for another taxpayer, year or
        // month.
        if (selected.Context != result.Context) { throw new ArgumentException("Resultado/contexto distinto."); }
        PreloadCaptureWorkflow.Validate(capture, selected.Context);
        var layout = Layout(selected.Context.Profile);
        var cells = new List<PreloadBookCell>();
        var details = new List<object?[]> { new object?[] { "Periodo", "Concepto / indicador", "Valor revisable", "Origen / criterio", "UUID vinculados", "Faltantes", "Supuestos conservados", "Estimación del motor antes de señalar faltantes" } };
        // The capture is serialized once. Each later deserialization then produces an independent
        // copy for one computation, so changes made while computing one month cannot reach another
        // month or the report tables.
        string captureJson = JsonSerializer.Serialize(capture);
        for (int month = 1; month <= 12; month++)
        {
            // A fresh copy for this month.
            var monthCapture = JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!;
            var monthContext = new PreloadContext(new TaxpayerProfile(selected.Context.Taxpayer.Rfc, PreloadContext.Kind(selected.Context.Profile), selected.Context.Taxpayer.Year, month), selected.Context.Profile);
            var docs = new Dossier { Profile = monthContext.Taxpayer };
            docs.Documents.AddRange(selected.Dossier.Documents);
            docs.Outcomes.AddRange(selected.Dossier.Outcomes);
            // The selected month reuses the paper and result already given. Every other month
            // rebuilds them from the same documents, outcomes and retentions, under a context set
            // to that month.
            var monthPaper = month == selected.Context.Taxpayer.Month ? selected : PreloadPaperBuilder.Build(monthContext, docs, monthCapture, selected.Retentions);
            var monthResult = month == selected.Context.Taxpayer.Month ? result : PreloadProfileRules.Calculate(monthPaper, monthCapture);
            var period = monthCapture.Period(month);
            // Layout rows are visited in ascending row order, so each month's cells follow the
            // sheet order.
            foreach (var entry in layout)
            {
                var value = Value(entry.Value.Key, monthPaper, period, monthResult, month);
                // Records where this row will sit in the detail table: its index plus 4. The
                // header has index 0, so the first data row gets 5. Because metric rows are
                // appended between months, the count has to be read at this moment.
                int targetRow = details.Count + 4;
                // The row's concept supplies the pending items and assumptions shown beside it. If
                // the result has no such concept, both columns stay empty.
                var line = monthResult.Concepts.FirstOrDefault(x => x.Code == entry.Value.Concept);
                details.Add(new object?[] { $"{monthContext.Taxpayer.Year}-{month:00}", entry.Value.Label, value.Value ?? "Sin datos", value.Origin, value.Uuids, string.Join("; ", line?.Pending ?? Array.Empty<string>()), string.Join("; ", line?.Assumptions ?? Array.Empty<string>()), value.EngineValue });
                cells.Add(new(entry.Key, month, value.Value ?? "Sin datos", value.Origin, value.Uuids, targetRow));
            }
            // After the layout rows, every metric of the month's result is appended. These rows
            // have no pending items or assumptions.
            foreach (var m in monthResult.Metrics)
            {
                details.Add(new object?[] { $"{monthContext.Taxpayer.Year}-{month:00}", m.Name, (object?)PreloadBookPresentation.MetricValue(m) ?? "Sin datos", m.Origin, m.Uuids, "", "", m.Value });
            }
        }
        var detail = new Pm601ReportTable("Detalle calculo", details);
        // Uses the report tables for the selected month, minus the summary, the detail and the
        // coverage tables, which this book supplies in its own form.
        var tables = PreloadProfileReport.Build(selected, JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!, result).Tables
            .Where(t => t.Name != "Resumen" && t.Name != "Detalle calculo" && t.Name != "Cobertura meses").ToList();
        // The per-month detail table goes first in the table list.
        tables.Insert(0, detail);
        // A December context lets the paper span the whole year, for coverage and for the
        // regenerated editable tables.
        var coverageContext = new PreloadContext(new TaxpayerProfile(selected.Context.Taxpayer.Rfc, PreloadContext.Kind(selected.Context.Profile), selected.Context.Taxpayer.Year, 12), selected.Context.Profile);
        var coverageDocs = new Dossier { Profile = coverageContext.Taxpayer };
        coverageDocs.Documents.AddRange(selected.Dossier.Documents); coverageDocs.Outcomes.AddRange(selected.Dossier.Outcomes);
        var coveragePaper = PreloadPaperBuilder.Build(coverageContext, coverageDocs, JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!, selected.Retentions);
        var editable = new[] { "Ingresos cobrados", "Gastos recibidos", "IVA bases y retenciones", "Pagos FechaPago DR", "Nomina trabajadores" };
        var regenerated = PreloadProfileReport.Build(coveragePaper, JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!, PreloadProfileRules.Calculate(coveragePaper, JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!)).Tables;
        // Each editable table that the selected report contains is replaced by its year-wide
        // version. Single throws if the regenerated report lacks one of them.
        foreach (var name in editable) { var i = tables.FindIndex(t => t.Name == name); if (i >= 0) { tables[i] = regenerated.Single(t => t.Name == name); } }
        // Adds one coverage row per month, 1 through 12, after a header.
        tables.Add(new Pm601ReportTable("Cobertura meses", new[] { new object?[] { "Periodo", "Eventos XML", "Ingreso observado", "Cobertura" } }
            .Concat(coveragePaper.Coverage(1, 12).Select(c => new object?[] { c.Period, c.IncomeEvents, c.Income, c.State })).ToArray()));
        // The snapshot gets yet another fresh capture copy, independent of every copy used above.
        return new PreloadBookSnapshot(selected.Context, Template(selected.Context.Profile), layout, cells, tables, coveragePaper, JsonSerializer.Deserialize<PreloadYearCapture>(captureJson)!);
    }
}
