/*
 * Builds a multi-sheet Excel report from a preload snapshot and saves it under a name that does
 * not overwrite existing files. SaveNewCopy writes the workbook to a temporary file in the
 * destination folder. It then moves that file to the first free name, and its finally block
 * deletes the temporary file if it is still there. Build creates one sheet per SheetNames entry
 * and fills the summary and concept sheets with monthly rows from layout bindings and cells. It
 * then routes every snapshot table to a sheet by its name, adds the manual-difference section, and
 * finally links UUID cells to their row in "Fuentes CFDI".
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>Reporte Excel generado desde el mismo snapshot que se pre-cargó.</summary>
public static class PreloadV58Report
{
    /// <summary>
    /// These names fix both which sheets Build creates and their output order; Build looks sheets
    /// up by these exact strings, so renaming an entry means changing every lookup below.
    /// </summary>
    public static readonly string[] SheetNames =
    [
        "Resumen fiscal", "ISR propio", "IVA", "Nomina", "Nomina trabajadores", "IVA detalle",
        "Conciliacion REP", "Concentrado anual", "Fuentes CFDI", "Ajustes y capturas",
        "Avisos y cobertura", "Ediciones conceptos"
    ];

    /// <summary>
    /// Returns the full path actually written, which differs from path when that file already
    /// exists.
    /// </summary>
    public static string SaveNewCopy(
        string path,
        PreloadBookSnapshot book,
        bool includeSupplierVat = false,
        bool includeAssimilated = false,
        StateTaxes.StateTaxYearCapture? stateYear = null)
    {
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the destination directory so the later move stays in the same
        // folder; the Guid name plus FileMode.CreateNew means an existing file is never reused.
        var temp = Path.Combine(directory, ".precarga-perfil-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // When stateYear is given, the state tax tables are appended after the sheets Build
            // returns; otherwise the built sheets are written as they are.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                Fiscal601ReportWorkbook.Write(stream, stateYear is null
                    ? Build(book, includeSupplierVat, includeAssimilated)
                    : StateTaxes.StateTaxReportTables.Append(
                        Build(book, includeSupplierVat, includeAssimilated),
                        stateYear,
                        book.Paper.Dossier,
                        book.Context.Taxpayer.Month,
                        book.Context.Key),
                    book.Context.Taxpayer.Month,
                    book.Context.Regime);

            var folder = Path.GetDirectoryName(destination)!;
            var stem = Path.GetFileNameWithoutExtension(destination);
            var extension = Path.GetExtension(destination);
            // Tries the requested name first, then stem-copia-1 through stem-copia-999; for
            // example, if "reporte.xlsx" exists the file becomes "reporte-copia-1.xlsx". File.Move
            // does not overwrite, and the filter swallows only the IOException raised because the
            // target exists, so other I/O errors propagate.
            for (var i = 0; i < 1000; i++)
            {
                var target = i == 0 ? destination : Path.Combine(folder, $"{stem}-copia-{i}{extension}");
                try
                {
                    File.Move(temp, target);
                    return target;
                }
                catch (IOException) when (File.Exists(target)) { /* no overwrite */ }
            }
            // Reached only when all 1000 names are taken; the finally block then removes the
            // temporary file.
            throw new IOException("No hay un nombre libre para guardar otra copia del Excel.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static IReadOnlyList<Fiscal601Sheet> Build(PreloadBookSnapshot book, bool includeSupplierVat = false, bool includeAssimilated = false)
    {
        // The snapshot month selects which value fills the last column of rows whose binding does
        // not sum.
        var month = book.Context.Taxpayer.Month;
        var sheets = new Dictionary<string, Fiscal601Sheet>(StringComparer.Ordinal);

        string Context(PreloadBookSnapshot book) => PreloadContext.Label(book.Context.Profile);

        foreach (var name in SheetNames)
        {
            // Yearly sheets get 14 columns: concept, twelve months, and a total. Detail sheets get
            // 10 columns, matching the header added below.
            var yearly = name is "Resumen fiscal" or "ISR propio" or "IVA" or "Nomina" or "Concentrado anual";
            var sheet = new Fiscal601Sheet(name, yearly ? 14 : 10, yearly ? 4 : 5);
            sheet.Text(Fiscal601RowKind.Title, name == "ISR propio" ? $"ISR PROPIO - {Context(book)}" : $"{name.ToUpperInvariant()} - {Context(book)}");
            sheet.Text(Fiscal601RowKind.Note, $"{book.Context.Taxpayer.Rfc} - {book.Context.Taxpayer.Year} - corte {book.Context.Taxpayer.Period} - precarga revisable; calculado no equivale a pagado");
            if (yearly)
            {
                // Take(12) is needed because .NET's AbbreviatedMonthNames has a thirteenth, empty
                // entry.
                sheet.Add(Fiscal601RowKind.Header,
                    new object[] { "Concepto" }.Concat(CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.AbbreviatedMonthNames.Take(12).Select(x => (object)x.ToUpperInvariant())).Append("Total disponible").ToArray());
                sheet.Add(Fiscal601RowKind.Header,
                    new object[] { "Mes; vacio es distinto de cero" }.Concat(Enumerable.Range(1, 12).Select(x => (object)x)).Append("Ver criterio").ToArray());
            }
            else
            {
                sheet.Text(Fiscal601RowKind.Note, "Detalle profesional completo de las fuentes, capturas y avisos del perfil.");
                sheet.Text(Fiscal601RowKind.Note, "XML local no confirma vigencia, cobertura ni pago de impuestos.");
                sheet.Add(Fiscal601RowKind.Header, "Seccion", "Detalle", "Valor", "Periodo", "Fuente", "RFC", "UUID", "Estado", "Original", "Diferencia manual");
            }
            sheets.Add(name, sheet);
        }

        var summary = sheets["Resumen fiscal"];
        // For each of the three concepts, the summary gets a section title, the relabelled
        // "Concept:" metric row if that binding exists, and always a blank payment row for manual
        // entry.
        foreach (var (code, title, detail) in new[] { ("ISR", "ISR PROPIO", "ISR propio"), ("NOMINA", "ISR RETENIDO POR SALARIOS", "Nomina"), ("IVA", "IVA PROPIO", "IVA") })
        {
            summary.Text(Fiscal601RowKind.Section, $"{title} - {Context(book)}");
            var binding = book.Layout.FirstOrDefault(x => x.Value.Key == "Concept:" + code);
            // The with-expression creates a relabelled copy, so the binding used later for the
            // concept sheet keeps its own label.
            if (binding.Value is not null) AddMetric(summary, book, binding.Key, binding.Value with { Label = "Cantidad a pagar - estimacion revisable" }, detail, month, Fiscal601RowKind.Quantity);
            AddBlankPayment(summary);
        }
        summary.Text(Fiscal601RowKind.Section, "TOTAL DEL SNAPSHOT FISCAL");
        var total = book.Layout.FirstOrDefault(x => x.Value.Key == "Total");
        if (total.Value is not null) AddMetric(summary, book, total.Key, total.Value, "Concentrado anual", month, Fiscal601RowKind.Quantity);
        summary.Text(Fiscal601RowKind.Section, "OTRAS OBLIGACIONES INFORMATIVAS - FUERA DEL TOTAL");
        // Each month m queries received withholdings with tax code "002" for the range m..m; the
        // trailing null leaves the total column empty.
        if (includeSupplierVat)
            summary.Add(Fiscal601RowKind.Normal, new object?[] { "IVA retenido a proveedores por enterar" }.Concat(Enumerable.Range(1, 12).Select(m => (object?)book.Paper.Tax("Recibido", "Retención", "002", m, m, false, false))).Append(null).ToArray());
        // The row is added only when requested and a binding has the key "PayrollAssimilatedIsr".
        var assimilated = book.Layout.FirstOrDefault(x => x.Value.Key == "PayrollAssimilatedIsr");
        // The binding's key is the row number matched against cell rows; months without a cell
        // produce null.
        var assimilatedRow = assimilated.Key;
        if (includeAssimilated && assimilated.Value is not null)
            summary.Add(Fiscal601RowKind.Normal, new object?[] { "ISR de asimilados considerado · separado del total" }
            .Concat(Enumerable.Range(1, 12).Select(m => book.Cells.FirstOrDefault(c => c.Row == assimilatedRow && c.Month == m)?.Value)).Append(null).ToArray());
        summary.Text(Fiscal601RowKind.Note, "La cantidad calculada no prueba declaracion ni entero; saldos a favor y retenciones a terceros permanecen separados.");

        // Bindings are placed in row order on their concept's sheet; unknown concepts fall back to
        // "ISR propio" and the "Total" key goes to "Concentrado anual". Keys in the list below are
        // also copied into "Concentrado anual", with the label linking back to the concept sheet.
        foreach (var (row, binding) in book.Layout.OrderBy(x => x.Key))
        {
            var sheetName = binding.Key == "Total" ? "Concentrado anual" : binding.Concept switch { "ISR" => "ISR propio", "IVA" => "IVA", "NOMINA" => "Nomina", _ => "ISR propio" };
            AddMetric(sheets[sheetName], book, row, binding, "Ediciones conceptos", month, binding.Key.StartsWith("Concept:", StringComparison.Ordinal) ? Fiscal601RowKind.Quantity : Fiscal601RowKind.Normal);
            if (binding.Key is "IncomeMonth" or "Expenses" or "VatOutput" or "VatInput" or "Concept:ISR" or "Concept:IVA" or "PayrollGross" or "Concept:NOMINA" or "Total")
                AddMetric(sheets["Concentrado anual"], book, row, binding, sheetName, month, binding.Key.StartsWith("Concept:", StringComparison.Ordinal) ? Fiscal601RowKind.Quantity : Fiscal601RowKind.Normal);
        }
        sheets["Concentrado anual"].Text(Fiscal601RowKind.Note, "Concentrado informativo de meses con datos. No es declaracion anual ni transforma estimaciones en pagos efectuados.");

        var appended = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in book.Tables)
        {
            // Tables are routed by exact name; any unrecognised name lands in "Avisos y
            // cobertura", so no table is dropped.
            var target = table.Name switch
            {
                "Resumen" => "Resumen fiscal",
                "IVA bases y retenciones" or "Retenciones plataformas" or "Impuestos retenciones" or "Servicios plataformas" => "IVA detalle",
                "Saldos IVA declarados" or "Excesos renta ejercicio" or "Ajustes manuales" or "Anulaciones ajustes" or "Capturas" => "Ajustes y capturas",
                "Nomina trabajadores" => "Nomina trabajadores",
                "Detalle calculo" => "Ediciones conceptos",
                "Documentos CFDI" => "Fuentes CFDI",
                "Gastos recibidos" => "Fuentes CFDI",
                "Ingresos cobrados" => "Fuentes CFDI",
                "Pagos FechaPago DR" => "Conciliacion REP",
                "Notas y relaciones" => "Conciliacion REP",
                "Decisiones fuentes" or "Historial capturas" => "Ajustes y capturas",
                _ => "Avisos y cobertura"
            };
            Append(sheets[target], table.Name, table.CopyRows());
            appended.Add(table.Name);
        }
        // Because appended is a set of names, two tables sharing a name count once, and the
        // mismatch makes this throw.
        if (appended.Count != book.Tables.Count)
            throw new InvalidOperationException("No se conservaron todas las tablas profesionales.");

        // UUID linking runs last so it sees every row, including the source tables appended into
        // "Fuentes CFDI" above.
        AppendManualDifference(sheets["Ediciones conceptos"], book);
        LinkSourceUuids(sheets);

        return SheetNames.Select(name => sheets[name]).ToArray();
    }

    /// <summary>
    /// Label plus 13 nulls fills the 14 columns of a yearly sheet, leaving all months and the total
    /// blank.
    /// </summary>
    private static void AddBlankPayment(Fiscal601Sheet sheet) => sheet.Add(Fiscal601RowKind.Normal,
        ["Pago efectivamente realizado - captura en esta copia", null, null, null, null, null, null, null, null, null, null, null, null, null]);

    /// <summary>
    /// Builds one row: a label cell linking to the target sheet, twelve month cells, and a last
    /// cell. Month cells take the book cell for this row and month, linking to "Ediciones
    /// conceptos" only when the cell exists. If binding.Sum is set, the last cell holds the sum of
    /// numeric month values, or null when there are none. Otherwise it holds the value for month
    /// selected, which must be 1 to 12. Example: values 100, missing, 50.5 sum to 150.5.
    /// </summary>
    private static void AddMetric(Fiscal601Sheet sheet, PreloadBookSnapshot book, int row, PreloadBookBinding binding, string target, int selected, Fiscal601RowKind kind)
    {
        var cells = new List<Fiscal601Cell> { new(binding.Label, $"'{target}'!A1", false) };
        var values = Enumerable.Range(1, 12).Select(m => book.Cells.FirstOrDefault(c => c.Row == row && c.Month == m)).ToArray();
        foreach (var value in values)
            cells.Add(new(value?.Value, value is null ? null : "'Ediciones conceptos'!A1", binding.Key is "Rate" or "IncomeLimit"));
        // Only decimal, int, long and double values are summed; text and other types are skipped
        // rather than parsed.
        var numbers = values.Where(v => v?.Value is decimal or int or long or double).Select(v => Convert.ToDecimal(v!.Value, CultureInfo.InvariantCulture)).ToArray();
        object? selectedValue = binding.Sum ? numbers.Length == 0 ? null : numbers.Sum() : values[selected - 1]?.Value;
        cells.Add(new(selectedValue, null, false));
        sheet.Rows.Add(new Fiscal601Row(kind, cells, false));
    }

    /// <summary>
    /// Adds a section title, then treats the first row as header and the rest as normal rows. The
    /// sheet only widens to the longest row and never narrows; an empty table leaves just the
    /// title.
    /// </summary>
    private static void Append(Fiscal601Sheet sheet, string name, object?[][] values)
    {
        sheet.Text(Fiscal601RowKind.Section, name);
        if (values.Length == 0) return;
        sheet.Columns = Math.Max(sheet.Columns, values.Max(row => row.Length));
        for (var i = 0; i < values.Length; i++) sheet.Add(i == 0 ? Fiscal601RowKind.Header : Fiscal601RowKind.Normal, values[i]);
    }

    /// <summary>
    /// Lists periods by month and fields in ordinal order. A field appears when it is not a default
    /// field or is marked NoApply.
    /// </summary>
    private static void AppendManualDifference(Fiscal601Sheet sheet, PreloadBookSnapshot book)
    {
        sheet.Text(Fiscal601RowKind.Section, "Original XML y diferencia de captura");
        sheet.Columns = Math.Max(sheet.Columns, 10);
        sheet.Add(Fiscal601RowKind.Header, "Periodo", "Impuesto", "Campo", "Original XML", "Captura", "Efectivo", "Diferencia manual", "Estado", "RFC", "UUID");
        foreach (var (month, capture) in book.Capture.Periods.OrderBy(x => x.Key))
            foreach (var (field, value) in capture.Fields.OrderBy(x => x.Key, StringComparer.Ordinal))
                if (!capture.DefaultFields.Contains(field) || capture.NoApply.Contains(field))
                {
                    var concept = PreloadCaptureWorkflow.FieldConcept(field);
                    var manual = !capture.IsXml(concept);
                    // Only a sign and a decimal point are accepted, so thousands separators or
                    // exponents leave edited null.
                    decimal? edited = decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ? number : null;
                    var original = Original(book, field, month);
                    // The difference exists only for manual captures with a parsed number.
                    // Example: original 1000 and capture "1200.50" give 200.50. With no original,
                    // the capture itself is used.
                    var difference = manual && edited.HasValue ? original.HasValue ? edited - original : edited : null;
                    // The UUID column is always null, so a manual capture is never linked to a
                    // source document.
                    sheet.Add(Fiscal601RowKind.Normal, $"{book.Context.Taxpayer.Year}-{month:00}", concept, field, original, edited, manual ? edited : null, difference, manual ? capture.NoApply.Contains(field) ? "No aplica expreso" : "Captura manual; original XML separado" : "Conservado sin aplicar; modo XML", book.Context.Taxpayer.Rfc, null);
                }
        sheet.Text(Fiscal601RowKind.Note, "Sin original documental comprobable, la diferencia queda vacia; nunca se atribuye UUID a una captura manual.");
    }

    private static decimal? Original(PreloadBookSnapshot book, string field, int month)
    {
        var paper = book.Paper;
        // Profiles Pf612 and ResicoPm pass 1 as the first month argument for income and ISR
        // withholding; other profiles pass the month itself. VAT fields always use month to month.
        var m = book.Context.Profile is PreloadProfile.Pf612 or PreloadProfile.ResicoPm ? 1 : month;
        // Rental606 with quarterly frequency has no comparable original, so the difference column
        // stays empty.
        if (book.Context.Profile == PreloadProfile.Rental606 && book.Capture.Period(month).Choices.GetValueOrDefault("RentalFrequency") == "Trimestral") return null;
        return field switch
        {
            "IncomeOverride" => paper.Income(m, month),
            "WithholdingOverride" => paper.Tax("Emitido", "Retención", "001", m, month, false, false),
            "VatOutputOverride" => paper.Tax("Emitido", "Traslado", "002", month, month, false, false),
            "VatInputOverride" => paper.Tax("Recibido", "Traslado", "002", month, month, true, true),
            "VatWithheldOverride" => paper.Tax("Emitido", "Retención", "002", month, month, false, false),
            _ => null,
        };
    }

    /// <summary>
    /// The first pass maps each Guid-shaped text in "Fuentes CFDI" to the 1-based position of its
    /// first row, matching case-insensitively; TryAdd keeps the first occurrence. The second pass
    /// gives every matching cell on every sheet, including "Fuentes CFDI", a link to column A of
    /// that row.
    /// </summary>
    private static void LinkSourceUuids(IReadOnlyDictionary<string, Fiscal601Sheet> sheets)
    {
        var fuentes = sheets["Fuentes CFDI"];
        var uuidRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < fuentes.Rows.Count; i++)
            foreach (var cell in fuentes.Rows[i].Cells)
                if (cell.Value is string text && Guid.TryParse(text, out _)) uuidRows.TryAdd(text, i + 1);
        foreach (var sheet in sheets.Values)
            for (var i = 0; i < sheet.Rows.Count; i++)
            {
                var row = sheet.Rows[i];
                var cells = row.Cells.ToArray();
                var changed = false;
                for (var c = 0; c < cells.Length; c++)
                    if (cells[c].Value is string text && uuidRows.TryGetValue(text, out var r))
                    { cells[c] = cells[c] with { Location = $"'Fuentes CFDI'!A{r}" }; changed = true; }
                // Rows are replaced in place only when a cell changed, keeping their order.
                if (changed) sheet.Rows[i] = row with { Cells = cells };
            }
    }
}
