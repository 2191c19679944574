/*
 * Turns one fiscal 601 snapshot into an ordered list of worksheet models for a workbook export.
 * Matrix sheets (summary, ISR PM, IVA, payroll, annual) have a label column, twelve month columns
 * and a total column, and MatrixRow fills each row from a per-month selector. Table sheets
 * (payroll per worker, VAT detail, REP reconciliation, source CFDI, captures, warnings, concept
 * edits) write one row per source record. Many cells carry links of the form 'Sheet'!A<row> that
 * are computed from row positions, so the order in which sheets and rows are added is part of
 * their meaning. Once every sheet exists, ResolveSummary rewrites the summary's quantity rows as
 * formulas that read the detail sheets.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace ControlCfdiFiscal.Core;

internal static class Fiscal601ReportTables
{
    internal const string Missing = "";
    internal const string Pending = "";
    internal const string Unpaid = "";

    /// <summary>
    /// Returns the sheets in a fixed order: Resumen fiscal, ISR PM, IVA, Nomina, Nomina
    /// trabajadores, IVA detalle, Conciliacion REP, Concentrado anual, Fuentes CFDI, Ajustes y
    /// capturas, Avisos y cobertura, Ediciones conceptos. The local functions at the end share s
    /// and the sheet variables, so they work only after the sheet they write into has been
    /// assigned.
    /// </summary>
    internal static List<Fiscal601Sheet> Build(Fiscal601ReportSnapshot s)
    {
        var result = new List<Fiscal601Sheet>();
        // Indexes only the selected month's documents, keyed case-insensitively. ToDictionary
        // throws if two UUIDs differ only by letter case.
        var documentsById = s.Selected.Data.Documentos.ToDictionary(x => x.Uuid, StringComparer.OrdinalIgnoreCase);
        // Maps each UUID to its row on Fuentes CFDI. Table writes five rows before its data, so
        // the first document lands on row 6 and the third on row 8. The Keys and Values of one
        // dictionary enumerate in the same order, so these numbers match the rows that the
        // documentsById.Values loop writes later.
        var sourceRows = documentsById.Keys
            .Select((id, index) => (Id: id, Row: index + 6))
            .ToDictionary(x => x.Id, x => x.Row, StringComparer.OrdinalIgnoreCase);
        // ObligationSection writes into main, so main must be assigned before the first ObligationSection call.
        Fiscal601Sheet main, isr, iva, payroll, annual;
        // Matrix writes a title, a note and two header rows, so the first row added after this
        // call is row 5.
        main = Matrix(s, "Resumen fiscal", "PRECARGA FISCAL 601 · CANTIDAD A PAGAR");
        // Each section adds four rows to main: a section title, a quantity row, an empty "paid"
        // row and a note. ResolveSummary later finds the quantity row through the section title
        // text, so changing a title here can break that link.
        ObligationSection("ISR PERSONAS MORALES · RÉGIMEN GENERAL 601", "ISR PM", r => r.IsrPm,
            "Ingresos nominales acumulados; coeficiente y antecedentes del snapshot. Calculado no equivale a pagado.");
        ObligationSection("ISR RETENCIONES POR SALARIOS", "Nomina", r => r.IsrSalarios,
            "ISR retenido en CFDI N por FechaPago; separado del ISR propio y de su entero.");
        ObligationSection("IVA PROPIO", "IVA", r => r.Iva,
            "Estimación del motor actual; IVA documental/candidato sujeto a procedencia. Saldo a favor separado.");
        // The two optional sections exist only when their option is set. ResolveSummary recognises
        // them by the words PROVEEDORES and ASIMILADOS in their titles.
        if (s.Options.IncludeSupplierVat)
            ObligationSection("OPCIONAL · IVA RETENIDO A PROVEEDORES POR ENTERAR", "IVA", r => r.IvaRetProveedores,
                "Importe documental retenido, por revisar. Fecha/confirmación de entero pendiente; no compensar con saldo a favor IVA.");
        if (s.Options.IncludeAssimilated)
            ObligationSection("OPCIONAL · ISR RETENCIONES POR ASIMILADOS", "Nomina", r => r.IsrAsimilados,
                "Clasificación de nómina revisable. Sin CFDI de asimilados no se inventa una obligación ni su pago.");
        // The quantity row under this section has no mapping in ResolveSummary, so it keeps its
        // computed monthly values instead of becoming cross-sheet formulas.
        main.Text(Fiscal601RowKind.Section, "TOTAL DEL SNAPSHOT FISCAL");
        MatrixRow(main, s, "Suma de tres conceptos visibles - estimacion", m => m.Result is null ? "" : Value(m.Result.Total),
            Fiscal601Total.Sum, Fiscal601RowKind.Quantity);
        MatrixRow(main, s, "Saldo a favor IVA · separado", m => m.Result is null ? "" : Value(m.Result.SaldoFavorIva), Fiscal601Total.None, link: "IVA");
        // Stays empty both when a month has no result and when it has a result without an ISR PM
        // amount. Only a present ISR amount produces a label.
        MatrixRow(main, s, "Estado ISR", delegate(Fiscal601Month m)
        {
            if (m.Result is null) return "";
            if (m.Result.IsrPm is null) return "";
            return m.Result.IsrEsEstimacionXml ? "Estimación XML" : "Captura manual";
        }, Fiscal601Total.None, Fiscal601RowKind.Note, "ISR PM");
        MatrixRow(main, s, "Estado IVA", delegate(Fiscal601Month m)
        {
            if (m.Result is null) return "";
            return m.Result.Iva is null ? "" : "Documental/candidato";
        }, Fiscal601Total.None, Fiscal601RowKind.Note, "IVA");
        main.Text(Fiscal601RowKind.Note, "La suma de tres tarjetas comprende ISR PM, ISR salarios e IVA propio. Asimilados e IVA retenido a proveedores se muestran aparte; el saldo a favor IVA no reduce otros impuestos. No confirma declaraciones ni pagos.");
        var selResult = s.Selected.Result;
        // Builds the list of missing inputs. With no selected result the list is a single generic
        // item. Otherwise it holds the ISR and IVA pending items, plus a payroll item when
        // IsrSalarios has no value, plus a reconciliation item only when Total is missing and both
        // pending lists are empty. Duplicates are removed ignoring case. For example,
        // PendientesIsr ["coeficiente"] with IsrSalarios null gives "coeficiente, nómina /
        // retenciones".
        string[] missing = selResult is null
            ? ["fuentes del periodo"]
            : [.. selResult.PendientesIsr.Concat(selResult.PendientesIva)
                .Concat(selResult.IsrSalarios.HasValue ? Array.Empty<string>() : ["nómina / retenciones"])
                .Concat(selResult.Total.HasValue || selResult.PendientesIsr.Count > 0 || selResult.PendientesIva.Count > 0 ? Array.Empty<string>() : ["revisión o conciliación de fuentes"])
                .Distinct(StringComparer.OrdinalIgnoreCase)];
        // The note is written only when something is missing, so a complete month leaves no
        // incomplete-calculation line.
        if (missing.Length > 0) main.Text(Fiscal601RowKind.Note, "Cálculo incompleto: falta " + string.Join(", ", missing) + ".");
        result.Add(main);
        isr = Matrix(s, "ISR PM", "ISR PM 601 - DESGLOSE DEL MOTOR");
        // Fiscal601Total.Selected puts the selected month's value in the total column instead of a
        // sum, because prior income and the accumulated figures are already cumulative.
        MatrixRow(isr, s, "Ingresos anteriores - fuente elegida", m => m.Inputs is null ? "" : Value(m.Inputs.PriorIncome), Fiscal601Total.Selected, link: "Ajustes y capturas");
        // When a month has no inputs, the row falls back to documentary income dated in that
        // month. The fallback shows a value only if the month has documentary data.
        MatrixRow(isr, s, "Ingresos XML del mes", m => m.Inputs is null ? Documentary(m, IncomeMonth(m)) : Value(m.Inputs.MonthIncomeXml), Fiscal601Total.Sum, link: "Fuentes CFDI");
        MatrixRow(isr, s, "Ajuste manual del mes", m => m.Inputs is null ? "" : Value(m.Inputs.MonthIncomeAdjustment), Fiscal601Total.Sum, link: "Ajustes y capturas");
        MatrixRow(isr, s, "Ingresos del mes aplicados", m => m.Inputs is null ? "" : Value(m.Inputs.MonthIncomeEffective), Fiscal601Total.Sum, link: "Ajustes y capturas");
        MatrixRow(isr, s, "Ingresos acumulados aplicados", m => m.Inputs is null ? "" : Value(m.Inputs.NominalAcumulado), Fiscal601Total.Selected);
        // The coefficient flag travels to every cell of this row, including the total cell.
        IsrInputRow("Coeficiente de utilidad capturado", i => i.Coeficiente, true);
        IsrResultRow("Utilidad acumulada", r => r.Utilidad);
        IsrInputRow("PTU pagada capturada", i => i.PtuPagada);
        IsrResultRow("PTU aplicada por el motor", r => r.PtuAplicada);
        IsrInputRow("Anticipos a socios acumulados", i => i.AnticiposSocios);
        IsrInputRow("Pérdidas actualizadas aplicadas", i => i.Perdidas);
        IsrResultRow("Base gravable acumulada", r => r.BaseIsr);
        IsrResultRow("ISR causado acumulado", r => r.IsrAcumulado);
        IsrInputRow("Pagos provisionales anteriores considerados", i => i.PagosAnteriores);
        IsrInputRow("ISR propio art.54 considerado", i => i.IsrArt54);
        IsrInputRow("Otros créditos ISR", i => i.OtrosCreditos);
        IsrResultRow("Cantidad a pagar ISR PM", r => r.IsrPm, Fiscal601RowKind.Quantity);
        isr.Text(Fiscal601RowKind.Note, "ISR por ingresos nominales según el motor 601; no por mes de cobro REP. Ajustes conservados no se aplican en modo XML. Los pagos anteriores en modo XML son 0 supuestos; no acreditan pagos realizados.");
        result.Add(isr);
        iva = Matrix(s, "IVA", "IVA · BASES, CANDIDATOS Y RETENCIONES");
        // TaxBase separates "no emitted transfers at all" (empty cell) from "transfers exist but
        // none match this factor and rate" (0).
        MatrixRow(iva, s, "Base gravada 16% · flujo", m => Documentary(m, TaxBase(m, "Tasa", 0.16m)), Fiscal601Total.Sum, link: "Fuentes CFDI");
        MatrixRow(iva, s, "Base a tasa 0% · flujo", m => Documentary(m, TaxBase(m, "Tasa", 0m)), Fiscal601Total.Sum);
        MatrixRow(iva, s, "Base exenta · flujo", m => Documentary(m, TaxBase(m, "Exento", null)), Fiscal601Total.Sum);
        MatrixRow(iva, s, "IVA trasladado documental", m => Documentary(m, m.Data.Iva("Emitido", "Traslado")), Fiscal601Total.Sum);
        MatrixRow(iva, s, "IVA recibido completo · potencial", m => Documentary(m, m.Data.Iva("Recibido", "Traslado")), Fiscal601Total.Sum);
        MatrixRow(iva, s, "IVA candidato de pagos del motor", m => Documentary(m, m.Data.PotencialBancario()), Fiscal601Total.Sum);
        MatrixRow(iva, s, "IVA retenido por clientes", m => Documentary(m, m.Data.Iva("Emitido", "Retención")), Fiscal601Total.Sum);
        // Uses the engine's result when one exists, and otherwise the documentary retention
        // received. It is a Quantity row and a target of ResolveSummary.
        MatrixRow(iva, s, "IVA retenido a proveedores · documental", m => m.Result is null ? Documentary(m, m.Data.Iva("Recibido", "Retención")) : Value(m.Result.IvaRetProveedores), Fiscal601Total.Sum, Fiscal601RowKind.Quantity);
        // An intentionally empty row so the confirmation can be entered by hand in the exported
        // file.
        MatrixRow(iva, s, "Fecha / confirmación de entero a proveedores", _ => "", Fiscal601Total.None);
        MatrixRow(iva, s, "Ajuste acreditable aplicado", m => m.Inputs is null ? "" : Value(m.Inputs.AjusteIvaAcreditable), Fiscal601Total.Sum, link: "Ajustes y capturas");
        MatrixRow(iva, s, "Otros cargos IVA", m => m.Inputs is null ? "" : Value(m.Inputs.OtrosCargosIva), Fiscal601Total.Sum);
        MatrixRow(iva, s, "Otros créditos IVA", m => m.Inputs is null ? "" : Value(m.Inputs.OtrosCreditosIva), Fiscal601Total.Sum);
        MatrixRow(iva, s, "Cantidad a pagar IVA propio", m => m.Result is null ? "" : Value(m.Result.Iva), Fiscal601Total.Sum, Fiscal601RowKind.Quantity);
        MatrixRow(iva, s, "Saldo a favor IVA · no es pago negativo", m => m.Result is null ? "" : Value(m.Result.SaldoFavorIva), Fiscal601Total.None);
        iva.Text(Fiscal601RowKind.Note, "Candidato de pagos neto de IVA retenido a proveedores. PUE conserva el filtro actual; REP integra impuestos DR completos por FechaPago aunque no esté cargada la factura anterior. XML no acredita entero; cantidad elegible anterior puede capturarse en el ajuste, con notas opcionales. Retenciones a terceros y saldo a favor permanecen separados.");
        result.Add(iva);
        payroll = Matrix(s, "Nomina", "NÓMINA EMITIDA · RETENCIONES POR FECHAPAGO");
        // Counts distinct Trabajador values with default string equality. It gives 0 only when the
        // month has no payroll CFDI and is marked SinNomina, and an empty cell otherwise.
        MatrixRow(payroll, s, "Trabajadores únicos del mes", m => m.Data.Nomina.Count > 0 ? m.Data.Nomina.Select(x => x.Trabajador).Distinct().Count() : m.Inputs?.SinNomina == true ? 0 : "", Fiscal601Total.None, link: "Fuentes CFDI");
        MatrixRow(payroll, s, "Percepciones de nómina", m => PayrollSum(m, x => x.Sueldos), Fiscal601Total.Sum);
        MatrixRow(payroll, s, "Gravado", m => PayrollSum(m, x => x.Gravado), Fiscal601Total.Sum);
        MatrixRow(payroll, s, "Exento", m => PayrollSum(m, x => x.Exento), Fiscal601Total.Sum);
        // The group must equal "Salarios" exactly. Entries in any other group are left out of this
        // row.
        MatrixRow(payroll, s, "ISR retenido XML · salarios", m => Documentary(m, Precarga601Data.Suma(m.Data.Nomina.Where(x => x.Grupo == "Salarios").Select(x => x.Isr))), Fiscal601Total.Sum);
        MatrixRow(payroll, s, "Cantidad a pagar ISR salarios", m => m.Result is null ? "" : Value(m.Result.IsrSalarios), Fiscal601Total.Sum, Fiscal601RowKind.Quantity);
        MatrixRow(payroll, s, "ISR retenido XML · asimilados", m => Documentary(m, Precarga601Data.Suma(m.Data.Nomina.Where(x => x.Grupo == "Asimilados").Select(x => x.Isr))), Fiscal601Total.Sum);
        MatrixRow(payroll, s, "Cantidad a pagar ISR asimilados", m => m.Result is null ? "" : Value(m.Result.IsrAsimilados), Fiscal601Total.Sum, Fiscal601RowKind.Quantity);
        MatrixRow(payroll, s, "Pago / entero efectivamente realizado", _ => "", Fiscal601Total.None);
        payroll.Text(Fiscal601RowKind.Note, "No se recalculan tarifa ni subsidio de nómina. Gravado, exento e ISR provienen del XML. ISR de salarios/asimilados no se usa como crédito del ISR propio.");
        result.Add(payroll);
        Fiscal601Sheet payrollWorkers = Table(s, "Nomina trabajadores", "NÓMINA POR TRABAJADOR Y CFDI", ["Periodo FechaPago", "UUID CFDI", "RFC trabajador", "Nombre", "Número empleado", "FechaPago", "Tipo régimen", "Grupo", "Sueldos XML", "Gravado XML", "Exento XML", "ISR retenido XML"]);
        // Writes one row per payroll CFDI for every month. The UUID cell links to Fuentes CFDI
        // only when that UUID is among the selected month's documents.
        foreach (Fiscal601Month m in s.Months)
            foreach (PrePayroll r in m.Data.Nomina)
                payrollWorkers.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + m.Month.ToString("00"), Source(r.Uuid, sourceRows), r.Trabajador, r.Nombre, r.Numero, r.FechaPago, r.TipoRegimen, r.Grupo, r.Sueldos, r.Gravado, r.Exento, r.Isr });
        payrollWorkers.Text(Fiscal601RowKind.Note, "Una fila por CFDI de nómina del periodo de FechaPago. No significa entero pagado ni crédito de ISR propio.");
        result.Add(payrollWorkers);
        Fiscal601Sheet ivaDetail = Table(s, "IVA detalle", "IVA DOCUMENTAL / CANDIDATO POR FUENTE", ["Mes flujo", "UUID CFDI / REP", "UUID factura DR", "Fuente", "Sentido", "Tipo", "Factor", "Tasa", "Base MXN", "IVA MXN", "Candidato bancario", "Pago / renglón", "Moneda XML", "Estado / procedencia"]);
        // Writes one row per flow tax entry for every month. An empty candidate value becomes an
        // empty string rather than null.
        foreach (Fiscal601Month m in s.Months)
            foreach (PreTax t in m.Data.Flujo)
                ivaDetail.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + m.Month.ToString("00"), Source(t.Uuid, sourceRows), Source(t.IdDocumento, sourceRows), t.Fuente, t.Sentido, t.Tipo, t.Factor, t.Tasa, t.BaseMxn, t.ImporteMxn, t.CandidatoBancario?.ToString() ?? "", t.Pago + " / " + t.Renglon, t.Moneda, t.Estado });
        ivaDetail.Text(Fiscal601RowKind.Note, "Candidatos del motor por periodo: conceptos PUE e impuestos DR proporcionales. No suma impuestos P ni facturas PPD de nuevo; entero de IVA retenido por revisar.");
        result.Add(ivaDetail);
        Fiscal601Sheet rep = Table(s, "Conciliacion REP", "PAGOS CFDI · NO SON PAGOS DE IMPUESTOS", ["Mes FechaPago", "UUID REP", "Pago / renglón", "UUID factura", "Factura fecha / método", "FechaPago", "ImpPagado DR", "Moneda DR", "Pagado MXN", "Saldo anterior DR", "Saldo insoluto DR", "Moneda P / TC / equivalencia", "Parcialidad", "IVA DR del periodo", "Estado / vínculo"]);
        foreach (Fiscal601Month m in s.Months)
            foreach (PrePayment p in m.Data.Pagos)
            {
                // The invoice lookup covers only the selected month's documents. When it misses,
                // the row shows "Factura faltante" instead of the invoice date and method.
                documentsById.TryGetValue(p.IdDocumento, out PreDocument? doc);
                // Matches transfer taxes to this payment line by REP UUID, payment number, line
                // number and related document. These comparisons are ordinal, unlike the
                // case-insensitive document index.
                PreTax[] vat = m.Data.Flujo.Where(t => t.Uuid == p.Uuid && t.Pago == p.Pago && t.Renglon == p.Renglon && t.IdDocumento == p.IdDocumento && t.Tipo == "Traslado").ToArray();
                // An empty cell means no matching taxes were found, which keeps it distinct from a
                // sum that equals zero.
                object? vatCell = vat.Length == 0 ? "" : Value(Precarga601Data.Suma(vat.Select(t => t.ImporteMxn)));
                // The period comes from FechaPago, not from the month being iterated.
                rep.Add(Fiscal601RowKind.Normal, new object[] { p.FechaPago.ToString("yyyy-MM"), Source(p.Uuid, sourceRows), p.Pago + " / " + p.Renglon, Source(p.IdDocumento, sourceRows), doc is null ? "Factura faltante" : doc.Fecha.ToString("yyyy-MM-dd") + " / " + doc.Metodo, p.FechaPago, p.ImpPagado, p.MonedaDR, p.PagadoMxn, p.SaldoAnterior, p.SaldoInsoluto, p.MonedaP + " / " + p.TipoCambioP + " / " + p.EquivalenciaDR, p.Parcialidad, vatCell, p.Estado });
            }
        rep.Text(Fiscal601RowKind.Note, "Una fila por UUID REP/Pago/renglón. Importes DR conservan moneda original; impuestos DR por FechaPago, sin volver a sumar impuestos P ni la factura. REP puede pagar facturas de ejercicios anteriores.");
        result.Add(rep);
        annual = Matrix(s, "Concentrado anual", "CONCENTRADO ANUAL · INFORMATIVO");
        // Only income whose date falls in the iterated month is summed, and the cell stays empty
        // when there is none.
        MatrixRow(annual, s, "Ingresos XML facturados · mes", m => m.Data.Ingresos.Any(x => x.Fecha.Month == m.Month) ? Value(IncomeMonth(m)) : "", Fiscal601Total.Sum, link: "ISR PM");
        MatrixRow(annual, s, "Gastos recibidos XML · mes", m => m.Data.Gastos.Any() ? Value(Precarga601Data.Suma(m.Data.Gastos.Select(x => x.NetoMxn))) : "", Fiscal601Total.Sum, link: "Fuentes CFDI");
        MatrixRow(annual, s, "Nómina gravada XML", m => PayrollSum(m, x => x.Gravado), Fiscal601Total.Sum, link: "Nomina");
        MatrixRow(annual, s, "Nómina exenta XML", m => PayrollSum(m, x => x.Exento), Fiscal601Total.Sum);
        MatrixRow(annual, s, "Cantidad a pagar ISR PM · estimada", m => m.Result is null ? "" : Value(m.Result.IsrPm), Fiscal601Total.Sum, link: "ISR PM");
        MatrixRow(annual, s, "Cantidad a pagar IVA · estimada", m => m.Result is null ? "" : Value(m.Result.Iva), Fiscal601Total.Sum, link: "IVA");
        MatrixRow(annual, s, "ISR salarios · retenido", m => m.Result is null ? "" : Value(m.Result.IsrSalarios), Fiscal601Total.Sum, link: "Nomina");
        MatrixRow(annual, s, "Pago efectivamente realizado", _ => "", Fiscal601Total.None);
        annual.Text(Fiscal601RowKind.Note, "No es declaración anual ni determina impuestos anuales, coeficiente siguiente, ajuste por inflación, CUFIN o inversiones. Los cálculos estatales opcionales ISN/ISH se muestran por separado, sujetos a sus pendientes. Las estimaciones mensuales no acreditan pagos efectivos; no se usan como pagos provisionales anteriores.");
        annual.Text(Fiscal601RowKind.Section, "RESUMEN DEL EJERCICIO - DATOS DISPONIBLES");
        // Each linked row finds its detail row by a case-sensitive substring of the label, and the
        // first match wins. Shortened labels such as "Percepciones de n", "salarios" and
        // "asimilados" rely on the matching row coming before any later row that contains the same
        // text.
        DetailLinkedRow("Ingresos del mes aplicados - revisables", m => m.Inputs is null ? "" : Value(m.Inputs.MonthIncomeEffective), isr, "Ingresos del mes aplicados");
        DetailLinkedRow("Diferencia manual de ingresos aplicada", m => m.Inputs is null ? "" : Value(m.Inputs.MonthIncomeAdjustment), isr, "Ajuste manual del mes");
        DetailLinkedRow("Percepciones de nomina XML", m => PayrollSum(m, x => x.Sueldos), payroll, "Percepciones de n");
        DetailLinkedRow("ISR salarios retenido XML", m => m.Data.Nomina.Count > 0 ? Value(Precarga601Data.Suma(m.Data.Nomina.Where(x => x.Grupo == "Salarios").Select(x => x.Isr))) : m.Inputs?.SinNomina == true ? 0 : "", payroll, "salarios");
        DetailLinkedRow("ISR asimilados retenido XML", m => m.Data.Nomina.Count > 0 ? Value(Precarga601Data.Suma(m.Data.Nomina.Where(x => x.Grupo == "Asimilados").Select(x => x.Isr))) : m.Inputs?.SinNomina == true ? 0 : "", payroll, "asimilados");
        DetailLinkedRow("IVA retenido por clientes - documental", m => Retained(m, "Emitido", m.Inputs?.SinRetencionIvaClientes ?? false), iva, "IVA retenido por clientes");
        DetailLinkedRow("IVA retenido a proveedores - documental", m => Retained(m, "Recibido", m.Inputs?.SinRetencionIvaProveedores ?? false), iva, "IVA retenido a proveedores");
        // Row numbers are 1-based, so this is the number of the row about to be added. The formula
        // sums its own B to M cells, which are left empty for entry by hand.
        int cumulativeRow = annual.Rows.Count + 1;
        var manual = new List<Fiscal601Cell> { new("ISR provisional pagado - captura en esta copia") };
        manual.AddRange(Enumerable.Range(1, 12).Select(_ => new Fiscal601Cell("")));
        // The formula returns an empty string until at least one month holds a number, so an
        // explicit 0 still shows a total of 0.
        manual.Add(new Fiscal601Cell(new Fiscal601Formula($"IF(COUNT(B{cumulativeRow}:M{cumulativeRow})=0,\"\",SUM(B{cumulativeRow}:M{cumulativeRow}))", "")));
        annual.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Quantity, manual));
        int withDocuments = s.Months.Count(x => x.HasDocumentaryData);
        int withResult = s.Months.Count(x => x.Result is not null);
        var coverage = new List<Fiscal601Cell> { new("Cobertura local del mes") };
        foreach (Fiscal601Month m in s.Months)
        {
            // Precedence: a calculation beats local XML, which beats a partial capture. A month
            // with none of these stays blank and gets no link.
            string cell = m.Result is not null ? "Cálculo" : m.HasDocumentaryData ? "XML local" : HasCapturedMonthData(m) ? "Captura parcial" : "";
            // Rebuilds the row number on Avisos y cobertura. Its data starts at row 6, and each
            // earlier month took one row there, or two when it had a result. For example, month 3
            // after two months with results gives 6 + 2 + 2 = 10. It takes earlier months by
            // position in s.Months, the same order the warnings loop uses.
            coverage.Add(new Fiscal601Cell(cell, cell.Length == 0 ? null : "'Avisos y cobertura'!A" + (6 + s.Months.Take(m.Month - 1).Sum(x => x.Result is null ? 1 : 2)).ToString()));
        }
        coverage.Add(new Fiscal601Cell(withDocuments + "/12 XML; " + withResult + "/12 cálculo"));
        annual.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Normal, coverage));
        // A month counts as unavailable only when it has neither documentary data nor a captured
        // no-apply declaration.
        var missingMonths = s.Months.Where(IsMonthUnavailable).Select(x => x.Month.ToString("00")).ToArray();
        annual.Text(Fiscal601RowKind.Note, "Cobertura parcial: total disponible suma solo importes numéricos; no acredita doce meses completos. Meses sin XML ni ausencia expresa: " + (missingMonths.Length == 0 ? "ninguno registrado" : string.Join(", ", missingMonths)) + ". XML local tampoco confirma cobertura fiscal completa.");
        annual.Text(Fiscal601RowKind.Note, "La fila de pagos provisionales admite importes numéricos de pagos realmente efectuados, incluido 0 expreso; se llena solo en esta copia de Excel. Al volver a exportar se crea un archivo nuevo: esas capturas no regresan al programa. Gastos XML no son deducciones autorizadas automáticas; retenciones y estimaciones no prueban entero.");
        result.Add(annual);
        Fiscal601Sheet documents = Table(s, "Fuentes CFDI", "CFDI FUENTE · RESPALDO COMPACTO", ["UUID", "Archivo", "Tipo", "Sentido", "Fecha emisión", "Moneda", "Neto MXN documental", "Método", "Forma", "Uso", "SHA256", "Estado"]);
        // Writes rows in the same order as the Keys used to build sourceRows, so every UUID link
        // on the other sheets lands on its own row.
        foreach (PreDocument doc in documentsById.Values)
            documents.Add(Fiscal601RowKind.Normal, new object[] { doc.Uuid, doc.Archivo, doc.Tipo, doc.Sentido, doc.Fecha, doc.Moneda, doc.NetoMxn, doc.Metodo, doc.Forma, doc.Uso, doc.Sha256, doc.Estado });
        documents.Text(Fiscal601RowKind.Note, "Un UUID por fila; no reemplaza el listado completo del importador. XML local no confirma vigencia/cancelación. Nómina/REP se reconocen en sus hojas por FechaPago.");
        result.Add(documents);
        var reviewCaptures = Table(s, "Ajustes y capturas", "AJUSTES Y CAPTURAS · ORIGEN SEPARADO DEL XML",
            ["Periodo", "Campo / concepto", "Valor registrado", "Origen / aplicación", "Referencia opcional", "Id / huella"]);
        foreach (KeyValuePair<string, string> f in s.Captures.AnnualFields)
            reviewCaptures.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year, f.Key, f.Value, "Captura anual conservada", "", "" });
        foreach (Pre601PeriodCapture p in s.Captures.Periods.Values.OrderBy(x => x.Month))
        {
            foreach (KeyValuePair<string, string> f in p.Fields)
                reviewCaptures.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + p.Month.ToString("00"), f.Key, f.Value,
                    p.NoApply.Contains(f.Key) ? "No aplica declarado" : p.IsrDefaultFields.Contains(f.Key) || p.VatDefaultFields.Contains(f.Key) ? "0 supuesto del modo XML" : "Captura manual conservada", "", "" });
            // Each period also gets one row recording its ISR and IVA XML modes after its field
            // rows.
            reviewCaptures.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + p.Month.ToString("00"), "Modos ISR / IVA",
                p.IsrXmlMode + " / " + p.VatXmlMode, "Configuración; capturas reversibles", "", "" });
        }
        // An amount of exactly 0 is labelled as an increase. An adjustment is shown as voided when
        // any void record carries its Id.
        foreach (Pre601IncomeAdjustment a in s.Captures.IncomeAdjustments)
            reviewCaptures.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + a.Month.ToString("00"), a.Amount >= 0 ? "Aumento ingresos" : "Disminución ingresos", a.Amount, s.Captures.AdjustmentVoids.Any(v => v.Id == a.Id) ? "Anulado; historial conservado" : "Registrado; depende del modo ISR", a.Reason + " " + a.Support, a.Id });
        reviewCaptures.Text(Fiscal601RowKind.Note, "Los valores XML, ajustes registrados/aplicados y capturas conservadas son categorías distintas. Referencias opcionales no sustituyen hechos ni documentos.");
        result.Add(reviewCaptures);
        Fiscal601Sheet warnings = Table(s, "Avisos y cobertura", "AVISOS · COBERTURA Y SUPUESTOS", ["Periodo", "Concepto", "Detalle", "Origen"]);
        foreach (Fiscal601Month m in s.Months)
        {
            // Each month writes a coverage row, plus an "Estado fiscal" row when it has a result.
            // The coverage links in the annual sheet count rows on exactly this pattern.
            warnings.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + m.Month.ToString("00"), "Cobertura", m.HasDocumentaryData ? "XML locales disponibles; no confirma cobertura completa" : "Sin datos documentales del mes", m.Result is null ? "Sin snapshot fiscal compatible" : "Snapshot / motor actual" });
            if (m.Result is not null) warnings.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + m.Month.ToString("00"), "Estado fiscal", m.Result.Estado, "Cálculo del motor con importes disponibles y capturas aplicadas" });
        }
        // Issues come only from the selected month and are all labelled with the profile's period.
        foreach (PreIssue issue in s.Selected.Data.Avisos)
            warnings.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Period, issue.Archivo, issue.Motivo, issue.Uuid });
        warnings.Text(Fiscal601RowKind.Note, "Retenciones IVA y saldo a favor se muestran por separado. Las incidencias XML permanecen visibles; los importes disponibles o editados se calculan sin confirmación documental adicional.");
        result.Add(warnings);
        Fiscal601Sheet edits = Table(s, "Ediciones conceptos", "IMPORTES EFECTIVOS 601 - XML Y AJUSTE SEPARADOS", ["Periodo", "Impuesto", "Concepto", "Original XML", "Captura guardada", "Efectivo aplicado", "Diferencia manual", "Estado", "RFC", "UUID"]);
        foreach (Fiscal601Month m in s.Months)
        {
            // Months without a saved period capture write no edit rows.
            if (!s.Captures.Periods.TryGetValue(m.Month, out Pre601PeriodCapture? capture)) continue;
            // Orders edit keys ordinally, so the row order does not depend on the culture.
            foreach ((string key, Pre601ConceptEdit change) in capture.ConceptEdits.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                decimal? original = ConceptOriginal(m, key);
                // ISR and IVA keys count as manual only when their XML mode is false. Every other
                // key, such as the payroll ones, follows PayrollXmlMode instead.
                bool manualMode = key.StartsWith("ISR.", StringComparison.Ordinal) ? capture.IsrXmlMode == false : key.StartsWith("IVA.", StringComparison.Ordinal) ? capture.VatXmlMode == false : !capture.PayrollXmlMode;
                decimal? effective = Pre601ConceptAmounts.Effective(capture.ConceptEdits, key, original, manualMode);
                // The difference exists only in manual mode. With no original it equals the
                // effective value; for example, original 1000 and effective 1200 give 200.
                decimal? delta = manualMode && effective is not null ? original is null ? effective : effective.Value - original.Value : null;
                // The tax column is the part of the key before the first dot, for example "IVA"
                // from "IVA.Output".
                edits.Add(Fiscal601RowKind.Normal, new object[] { s.Profile.Year + "-" + m.Month.ToString("00"), key.Split('.')[0], key, Value(original), change.NoApply ? "No aplica (0)" : change.Value, Value(effective), Value(delta), manualMode ? key.Contains("Basis-", StringComparison.Ordinal) || key is "NOMINA.Taxable" or "NOMINA.Exempt" ? "Clasificacion documental; sin conversion a cobro/pago" : "Ajuste manual aplicado" : "Conservado; modo XML sin ajustes", s.Profile.Rfc, "" });
            }
        }
        edits.Text(Fiscal601RowKind.Note, "Original y diferencia son renglones distintos. Las filas manuales carecen de UUID y no modifican XML. Vacio permanece pendiente.");
        result.Add(edits);
        // Runs last because it looks up each target sheet by name among all sheets already added.
        ResolveSummary(main, result);
        return result;

        // All the summary obligation sections share this four-row layout. The quantity row links
        // to the named detail sheet.
        void ObligationSection(string title, string detail, Func<PreResult, decimal?> amount, string note)
        {
            main.Text(Fiscal601RowKind.Section, title);
            MatrixRow(main, s, "Cantidad a pagar · estimación revisable", m => m.Result is null ? "" : Value(amount(m.Result)), Fiscal601Total.Sum, Fiscal601RowKind.Quantity, detail);
            MatrixRow(main, s, "Pago efectivamente realizado", _ => "", Fiscal601Total.None);
            main.Text(Fiscal601RowKind.Note, note);
        }

        // ISR inputs show the selected month's value as their total and link to the captures
        // sheet.
        void IsrInputRow(string name, Func<Precarga601Inputs, decimal?> value, bool coef = false)
            => MatrixRow(isr, s, name, m => m.Inputs is null ? "" : Value(value(m.Inputs)), Fiscal601Total.Selected, link: "Ajustes y capturas", coefficient: coef);

        // Engine results on the ISR sheet also total to the selected month. Passing Quantity marks
        // the payable row that ResolveSummary targets.
        void IsrResultRow(string name, Func<PreResult, decimal?> value, Fiscal601RowKind kind = Fiscal601RowKind.Normal)
            => MatrixRow(isr, s, name, m => m.Result is null ? "" : Value(value(m.Result)), Fiscal601Total.Selected, kind);

        // Adds a row to the annual sheet whose label links to a matching row on the detail sheet.
        // Each month cell links to the same row in that month's column.
        void DetailLinkedRow(string label, Func<Fiscal601Month, object> get, Fiscal601Sheet detail, string detailLabel)
        {
            // FindIndex returns -1 when no row matches, so detailRow becomes 0 and the month cells
            // then get no links.
            int detailRow = detail.Rows.FindIndex(x => x.Cells[0].Value?.ToString()?.Contains(detailLabel, StringComparison.Ordinal) ?? false) + 1;
            object[] values = s.Months.Select(get).ToArray();
            int row = annual.Rows.Count + 1;
            var cells = new List<Fiscal601Cell> { new(label, "'" + detail.Name + "'!A" + detailRow) };
            for (int month = 1; month <= 12; month++)
            {
                // A month cell is linked only when a detail row was found and the month's value is
                // not empty.
                string? cellLink = detailRow <= 0 || string.IsNullOrEmpty(values[month - 1]?.ToString()) ? null : "'" + detail.Name + "'!" + Fiscal601ReportWorkbook.Column(month + 1) + detailRow;
                cells.Add(new Fiscal601Cell(values[month - 1], cellLink));
            }
            // A SUM formula is written only when at least one month is numeric. Its cached value
            // is the decimal sum of those numeric months.
            object sum = values.Any(IsNumber) ? new Fiscal601Formula("SUM(B" + row + ":M" + row + ")", values.Where(IsNumber).Sum(Decimal)) : "";
            cells.Add(new Fiscal601Cell(sum, null));
            annual.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Normal, cells));
        }

        // Requires inputs and a saved capture that declares at least one field or concept as not
        // applying. Concept edits that only change values do not count.
        bool HasCapturedMonthData(Fiscal601Month m) => m.Inputs is not null && s.Captures.Periods.TryGetValue(m.Month, out Pre601PeriodCapture? c) && ((c.NoApply.Count > 0) || c.ConceptEdits.Values.Any(x => x.NoApply));

        bool IsMonthUnavailable(Fiscal601Month m) => !m.HasDocumentaryData && !HasCapturedMonthData(m);
    }

    /// <summary>
    /// Maps a concept edit key to the documentary amount it overrides. Unknown keys return null,
    /// which the edits sheet shows as an empty original.
    /// </summary>
    private static decimal? ConceptOriginal(Fiscal601Month m, string key)
    {
        Precarga601Data x = m.Data;
        if (key == "ISR.Income") return Precarga601Workflow.XmlIncome(x);
        if (key == "IVA.Output") return x.Iva("Emitido", "Traslado");
        if (key == "IVA.Candidate") return x.PotencialBancario();
        if (key == "IVA.Client") return x.Iva("Emitido", "Retención");
        if (key == "IVA.Supplier") return x.Iva("Recibido", "Retención");
        if (key == "NOMINA.Salary") return Precarga601Data.Suma(x.Nomina.Where(y => y.Grupo == "Salarios").Select(y => y.Isr)!);
        if (key == "NOMINA.Assimilated") return Precarga601Data.Suma(x.Nomina.Where(y => y.Grupo == "Asimilados").Select(y => y.Isr)!);
        if (key == "NOMINA.Taxable") return Precarga601Data.Suma(x.Nomina.Select(y => y.Gravado));
        if (key == "NOMINA.Exempt") return Precarga601Data.Suma(x.Nomina.Select(y => y.Exento));
        // Basis keys sum the base only of concept-level transfers with tax code "002" on type "I"
        // documents whose VatBasis key equals the requested key. With no matching rows it returns
        // null rather than 0.
        if (key.StartsWith("IVA.Basis-", StringComparison.Ordinal))
        {
            HashSet<string> invoices = x.Documentos.Where(y => y.Tipo == "I").Select(y => y.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            PreTax[] found = x.Impuestos.Where(y => y.Impuesto == "002" && y.Tipo == "Traslado" && y.Fuente.StartsWith("CFDI concepto", StringComparison.Ordinal) && invoices.Contains(y.Uuid) && key == VatBasis(y)).ToArray();
            return found.Length == 0 ? null : Precarga601Data.Suma(found.Select(y => y.BaseMxn));
        }
        return null;
    }

    /// <summary>
    /// Keeps only income dated within the iterated month before summing.
    /// </summary>
    private static decimal? IncomeMonth(Fiscal601Month m) => Precarga601Data.Suma(m.Data.Ingresos.Where(x => x.Fecha.Month == m.Month).Select(x => x.NetoMxn));
    /// <summary>
    /// Hides a documentary amount for months that have neither documentary data nor inputs, so an
    /// absent month is not shown as zero.
    /// </summary>
    private static object Documentary(Fiscal601Month m, decimal? n) => m.HasDocumentaryData || m.Inputs is not null ? Value(n) : "";
    /// <summary>
    /// Turns a missing number into an empty cell so it is left out of totals.
    /// </summary>
    private static object Value(decimal? number) => number is decimal d ? d : "";
    /// <summary>
    /// The UUID text is always shown, but it links to its Fuentes CFDI row only when the UUID is in
    /// sourceRows.
    /// </summary>
    private static Fiscal601Cell Source(string uuid, Dictionary<string, int> sourceRows)
    {
        int n;
        return new(uuid, sourceRows.TryGetValue(uuid, out n) ? "'Fuentes CFDI'!A" + n : null);
    }
    /// <summary>
    /// Builds a matrix sheet with fourteen columns and four lead rows: a title, a profile note, the
    /// month-name header and the month-number header.
    /// </summary>
    private static Fiscal601Sheet Matrix(Fiscal601ReportSnapshot s, string name, string title)
    {
        var sh = new Fiscal601Sheet(name, 14, 4);
        sh.Text(Fiscal601RowKind.Title, title);
        sh.Text(Fiscal601RowKind.Note, s.Profile.Rfc + " · Régimen 601 · Ejercicio " + s.Profile.Year + " · Mes seleccionado " + s.Profile.Month.ToString("00") + " · MXN · precarga revisable");
        // The culture's abbreviated month-name array has thirteen entries, the last one empty, so
        // Take(12) keeps only the real months.
        sh.Add(Fiscal601RowKind.Header, ["Concepto", .. CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.AbbreviatedMonthNames.Take(12).Select(x => x.ToUpperInvariant()), "Total disponible"]);
        sh.Add(Fiscal601RowKind.Header, ["Mes; total disponible = suma de datos conocidos", .. Enumerable.Range(1, 12).Select(x => (object)x), "Ver criterio"]);
        return sh;
    }
    /// <summary>
    /// Always writes five rows before the data, which is why the source and warnings links start at
    /// row 6.
    /// </summary>
    private static Fiscal601Sheet Table(Fiscal601ReportSnapshot s, string name, string title, string[] headings)
    {
        var sh = new Fiscal601Sheet(name, headings.Length, 5);
        sh.Text(Fiscal601RowKind.Title, title);
        sh.Text(Fiscal601RowKind.Note, s.Profile.Rfc + " · " + s.Profile.Year + " · corte " + s.Profile.Period + " · datos locales");
        sh.Text(Fiscal601RowKind.Note, "Respaldo fiscal; importes y UUID enlazados sin duplicar el listado del importador.");
        sh.Text(Fiscal601RowKind.Note, "Meses no disponibles y pagos no capturados permanecen sin dato.");
        sh.Add(Fiscal601RowKind.Header, headings.Cast<object>().ToArray());
        return sh;
    }
    /// <summary>
    /// Appends a label cell, twelve month cells and a total cell. The label and month cells link to
    /// the given sheet, or to a default chosen from the sheet name when none is given.
    /// </summary>
    private static void MatrixRow(Fiscal601Sheet sh, Fiscal601ReportSnapshot s, string label, Func<Fiscal601Month, object> value, Fiscal601Total total, Fiscal601RowKind kind = Fiscal601RowKind.Normal, string? link = null, bool coefficient = false)
    {
        link ??= sh.Name switch {
            "ISR PM" => "Fuentes CFDI",
            "IVA" => "IVA detalle",
            "Nomina" => "Nomina trabajadores",
            "Resumen fiscal" => "Concentrado anual",
            _ => null
        };
        // Takes one value per month from s.Months; the Selected total indexes this array by the
        // profile month.
        object?[] monthly = s.Months.Select(value).ToArray();
        int row = sh.Rows.Count + 1;
        var cells = new List<Fiscal601Cell> { new(label, link is null ? null : "'" + link + "'!A1") };
        cells.AddRange(monthly.Select(x => new Fiscal601Cell(x, link, coefficient)));
        // Selected copies the selected month's value. Sum writes a SUM formula over B to M of this
        // row with a cached total, only when some month is numeric. For example, months holding
        // 100 and 50 among blanks give a formula cached at 150. Any other case leaves the total
        // empty.
        object totalValue = total == Fiscal601Total.Selected ? monthly[s.Profile.Month - 1]! :
            total == Fiscal601Total.Sum && monthly.Any(IsNumber) ? new Fiscal601Formula("SUM(B" + row + ":M" + row + ")", monthly.Where(IsNumber).Sum(Decimal)) : "";
        cells.Add(new Fiscal601Cell(totalValue, null, coefficient));
        sh.Rows.Add(new Fiscal601Row(kind, cells));
    }
    /// <summary>
    /// Includes int because several rows write a literal 0 for months declared without data.
    /// </summary>
    private static bool IsNumber(object? v) => v is decimal or int or long or double;
    private static decimal Decimal(object? v) => Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Walks main while remembering the latest section title. Each Quantity row with at least
    /// thirteen cells in a mapped section gets month cells that are formulas reading the matching
    /// row on the detail sheet.
    /// </summary>
    private static void ResolveSummary(Fiscal601Sheet main, List<Fiscal601Sheet> sheets)
    {
        string section = "";
        for (int index = 0; index < main.Rows.Count; index++)
        {
            Fiscal601Row row = main.Rows[index];
            if (row.Kind == Fiscal601RowKind.Section) section = row.Cells[0].Value?.ToString() ?? "";
            // Rows outside a mapped section, such as the snapshot total, are left unchanged.
            if (row.Kind != Fiscal601RowKind.Quantity || row.Cells.Count < 13) continue;
            (string sheet, string label) target =
                section.StartsWith("ISR PERSONAS", StringComparison.Ordinal) ? ("ISR PM", "Cantidad a pagar ISR PM") :
                section.Contains("ASIMILADOS", StringComparison.Ordinal) ? ("Nomina", "Cantidad a pagar ISR asimilados") :
                section.Contains("SALARIOS", StringComparison.Ordinal) ? ("Nomina", "Cantidad a pagar ISR salarios") :
                section.Contains("PROVEEDORES", StringComparison.Ordinal) ? ("IVA", "IVA retenido a proveedores · documental") :
                section == "IVA PROPIO" ? ("IVA", "Cantidad a pagar IVA propio") : ("", "");
            if (target.sheet == "") continue;
            // Single requires exactly one sheet with the target name. The label must match the
            // detail row's first cell exactly.
            int targetRow = sheets.Single(x => x.Name == target.sheet).Rows.FindIndex(r => r.Cells[0].Value?.ToString() == target.label) + 1;
            Fiscal601Cell[] cells = row.Cells.ToArray();
            for (int month = 1; month <= 12; month++)
            {
                string formula = "'" + target.sheet + "'!" + Fiscal601ReportWorkbook.Column(month + 1) + targetRow;
                // Keeps the previously computed value as the formula's cached result, and uses the
                // formula text as the cell's link.
                cells[month] = new Fiscal601Cell(new Fiscal601Formula(formula, cells[month].Value), formula);
            }
            // The with-expression replaces the row with a copy holding the new cells; the label
            // and total cells stay as they were.
            main.Rows[index] = row with { Cells = cells };
        }
    }

    internal static decimal? TaxBase(Fiscal601Month m, string factor, decimal? rate)
    {
        // Only emitted transfer rows count. If there are none, the base is unknown and returns
        // null.
        PreTax[] traslado = m.Data.Flujo.Where(x => x.Sentido == "Emitido" && x.Tipo == "Traslado").ToArray();
        if (traslado.Length == 0) return null;
        // A null rate matches any rate, which is how the exempt base is requested.
        PreTax[] rows = traslado.Where(x => x.Factor == factor && (rate is null ? true : x.Tasa == rate)).ToArray();
        return rows.Length == 0 ? 0m : Precarga601Data.Suma(rows.Select(x => x.BaseMxn));
    }

    /// <summary>
    /// With no payroll CFDI the result is 0 when the month is marked SinNomina, and empty
    /// otherwise. With payroll data it is the sum of the selected field.
    /// </summary>
    internal static object PayrollSum(Fiscal601Month m, Func<PrePayroll, decimal?> value)
        => m.Data.Nomina.Count == 0 ? m.Inputs?.SinNomina == true ? 0 : "" : Value(Precarga601Data.Suma(m.Data.Nomina.Select(value)));

    /// <summary>
    /// When no retention rows exist for the side, an explicit no-apply declaration gives 0;
    /// otherwise the cell is empty.
    /// </summary>
    internal static object Retained(Fiscal601Month m, string side, bool noApply)
        => m.Data.Flujo.Where(x => x.Sentido == side && x.Tipo == "Retención").ToArray() is { Length: 0 } ? noApply ? 0 : "" : Value(m.Data.Iva(side, "Retención"));

    /// <summary>
    /// Builds the edit key compared in ConceptOriginal. An emitted 16% rate gives
    /// "IVA.Basis-Emitido-Tasa0.16", using the invariant culture for the decimal separator.
    /// </summary>
    internal static string VatBasis(PreTax x)
        => "IVA.Basis-" + x.Sentido + "-" + (x.Factor == "Tasa" ? "Tasa" + (x.Tasa?.ToString(CultureInfo.InvariantCulture)) : x.Factor == "Exento" ? "Exento" : "NoObjeto");
}
