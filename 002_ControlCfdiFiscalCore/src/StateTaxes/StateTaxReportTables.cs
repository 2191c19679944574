/*
 * Appends optional state tax blocks (ISN and ISH) to an existing set of fiscal report sheets for
 * one owner profile and year, kept apart from the federal figures. Append first recalculates every
 * included month of the year for that owner. It then writes twelve-month matrices through
 * AddMatrix into the summary, payroll, IVA and annual sheets, and rows tied to the reported month
 * into the sources and adjustments sheets. Warning rows cover every calculated month. ResultLabel
 * renames calculated rows when municipal data is pending, and ComponentNames decides which
 * component rows appear. Rows go into the sheet objects already in the given list, which is
 * returned as is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ControlCfdiFiscal.Core.StateTaxes;

internal static class StateTaxReportTables
{
    /// <summary>
    /// The list must contain sheets named "Resumen fiscal", "Nomina", "IVA", "Concentrado anual",
    /// "Fuentes CFDI", "Ajustes y capturas" and "Avisos y cobertura"; indexing a missing one throws
    /// KeyNotFoundException.
    /// </summary>
    internal static IReadOnlyList<Fiscal601Sheet> Append(IReadOnlyList<Fiscal601Sheet> original, StateTaxYearCapture year, Dossier dossier, int month, string owner)
    {
        // When the reported month is absent, excluded or belongs to another owner profile, nothing
        // is written and the input list comes back untouched.
        if (!year.Periods.TryGetValue(month, out var period) || !period.Included || period.OwnerProfile != owner) return original;
        // Sheet names must be unique under ordinal comparison, otherwise ToDictionary throws.
        var sheets = original.ToDictionary(s => s.Name, StringComparer.Ordinal);

        // One deterministic calculation per captured month; omitted months stay blank.
        var months = new Dictionary<int, IReadOnlyList<StateTaxLineResult>>();
        // The filter matches the guard above, so the reported month is always a key of months,
        // while other months appear only if they pass the same checks.
        for (int m = 1; m <= 12; m++) if (year.Periods.TryGetValue(m, out var p) && p.Included && p.OwnerProfile == owner) months[m] = StateTaxCalculator.Calculate(year, m, StateTaxSources.Read(dossier, m));

        // Official-table matrix. Blank cells remain missing.
        var q = sheets["Resumen fiscal"];
        q.Text(Fiscal601RowKind.Section, "IMPUESTOS ESTATALES OPCIONALES - FUERA DEL TOTAL FEDERAL");
        q.Text(Fiscal601RowKind.Note, "RFC " + year.Rfc + "; ejercicio " + year.Year + ". Calculado, documentado, plataforma y pago real no son la misma cifra. Blanco = pendiente.");
        foreach (var kind in new[] { StateTaxKind.Isn, StateTaxKind.Ish })
        {
            // ResultLabel may replace this label with a "Subtotal ... pendiente" text when a month
            // has a calculated value but lacks a municipal quota.
            AddMatrix(q, ResultLabel(kind + " calculado local", months, kind), months, r => r.Kind == kind, r => r.Calculated);
            foreach (var component in ComponentNames(months, kind))
                AddMatrix(q, kind + " · " + component, months, r => r.Kind == kind, r => r.Calculated == null ? null : r.Components.GetValueOrDefault(component));
            AddMatrix(q, kind + " pago estatal capturado", months, r => r.Kind == kind, r => r.Payments);
            // The ISN row carries a "no aplica" label but is still filled from PlatformWithheld,
            // keeping the row layout the same for both kinds.
            AddMatrix(q, kind == StateTaxKind.Isn ? "ISN plataforma: no aplica" : kind + " plataforma documentada", months, r => r.Kind == kind, r => r.PlatformWithheld);
        }
        // ISN goes to the payroll sheet and ISH to the IVA sheet, each as a separate informative
        // block.
        foreach (var (s, kind) in new[] { ("Nomina", StateTaxKind.Isn), ("IVA", StateTaxKind.Ish) })
        {
            var t = sheets[s];
            t.Text(Fiscal601RowKind.Section, kind + " ESTATAL - BLOQUE INFORMATIVO SEPARADO");
            AddMatrix(t, "Base local revisada", months, r => r.Kind == kind, r => r.Base);
            AddMatrix(t, "Impuesto principal", months, r => r.Kind == kind, r => r.Principal);
            AddMatrix(t, "Adicional estatal", months, r => r.Kind == kind, r => r.Additional);
            foreach (var component in ComponentNames(months, kind)) AddMatrix(t, component, months, r => r.Kind == kind, r => r.Calculated == null ? null : r.Components.GetValueOrDefault(component));
            AddMatrix(t, ResultLabel("Impuesto estatal calculado", months, kind), months, r => r.Kind == kind, r => r.Calculated);
            AddMatrix(t, "Pago estatal realizado", months, r => r.Kind == kind, r => r.Payments);
            t.Text(Fiscal601RowKind.Note, "No modifica ISR retenido por salarios, IVA ni las tres tarjetas federales. Reglas y pendientes en Avisos y cobertura.");
        }

        // Monthly concentrates show source, result and payment vs payable.
        var yearSheet = sheets["Concentrado anual"];
        yearSheet.Text(Fiscal601RowKind.Section, "RESUMEN ESTATAL POR MES - DESGLOSE AUXILIAR");
        foreach (var kind in new[] { StateTaxKind.Isn, StateTaxKind.Ish })
        {
            AddMatrix(yearSheet, kind + " documentado", months, r => r.Kind == kind, r => r.Documented);
            AddMatrix(yearSheet, kind + " base revisada", months, r => r.Kind == kind, r => r.Base);
            AddMatrix(yearSheet, ResultLabel(kind + " calculado", months, kind), months, r => r.Kind == kind, r => r.Calculated);
            foreach (var component in ComponentNames(months, kind)) AddMatrix(yearSheet, kind + " · " + component, months, r => r.Kind == kind, r => r.Calculated == null ? null : r.Components.GetValueOrDefault(component));
            AddMatrix(yearSheet, kind == StateTaxKind.Isn ? "ISN plataforma: no aplica" : kind + " plataforma", months, r => r.Kind == kind, r => r.PlatformWithheld);
            AddMatrix(yearSheet, kind + " pagos registrados", months, r => r.Kind == kind, r => r.Payments);
            AddMatrix(yearSheet, kind + " por conciliar", months, r => r.Kind == kind, r => r.Payable);
        }
        yearSheet.Text(Fiscal601RowKind.Note, "Los meses sin captura quedan vacíos. ISH/ISN bimestrales o trimestrales muestran meses auxiliares; no son declaraciones mensuales.");

        var fuentes = sheets["Fuentes CFDI"];
        fuentes.Text(Fiscal601RowKind.Section, "DOCUMENTOS Y ASIGNACIONES ESTATALES");
        // Sources are matched to allocations by key, ignoring case; two sources whose keys differ
        // only by case would make ToDictionary throw.
        var sources = StateTaxSources.Read(dossier, month).ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var a in period.Allocations.OrderBy(a => a.SourceKey, StringComparer.OrdinalIgnoreCase))
        {
            var source = sources.GetValueOrDefault(a.SourceKey); var site = year.Sites.FirstOrDefault(x => x.Id == a.SiteId);
            // The row layout depends on the sheet's column count: twelve columns gets the CFDI
            // layout with state details packed into the last cell, any other count gets the
            // eleven-value allocation layout. An allocation without a matching source is written
            // as "Evento externo" with empty UUID, and its difference against the source amount is
            // null.
            if (fuentes.Columns == 12) fuentes.Add(Fiscal601RowKind.Normal, source?.Uuid ?? "", source?.Description ?? "Evento externo", source?.Concept ?? "", source?.Direction ?? "Emitido", source?.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", source?.Currency ?? "MXN", source?.Amount, "", "", "", "", "Estatal: " + site?.State + " | " + a.Treatment + " | base " + StateTaxAmount.Display(a.Amount));
            else fuentes.Add(Fiscal601RowKind.Normal, "Estatal", source?.Description ?? "Evento externo", a.Amount, $"{year.Year}-{month:00}", site?.State ?? "", year.Rfc, source?.Uuid ?? "", a.Treatment.ToString(), source?.Amount, a.Amount - source?.Amount);
        }

        var ajustes = sheets["Ajustes y capturas"];
        ajustes.Text(Fiscal601RowKind.Section, "CAPTURAS ESTATALES CIFRADAS POR RFC Y EJERCICIO");
        foreach (var site in year.Sites)
            foreach (var kind in new[] { StateTaxKind.Isn, StateTaxKind.Ish })
            {
                // Only results of the reported month are listed here; a site without a result of
                // this kind is skipped.
                var result = months.GetValueOrDefault(month)?.FirstOrDefault(x => x.SiteId == site.Id && x.Kind == kind);
                if (result == null) continue;
                // Each matching site and kind yields two rows, the calculated amount and the
                // captured payment, so the two figures are never merged.
                if (ajustes.Columns == 6)
                {
                    ajustes.Add(Fiscal601RowKind.Normal, $"{year.Year}-{month:00}", "Estatal " + kind + " · " + site.Name, result.Calculated, site.State + " · " + result.RuleStatus, result.RuleSource, string.Join(" ", result.Uuids));
                    ajustes.Add(Fiscal601RowKind.Normal, $"{year.Year}-{month:00}", "Pago estatal · " + site.Name, result.Payments, "Capturado separado de calculado", "", "");
                }
                else
                {
                    ajustes.Add(Fiscal601RowKind.Normal, "Estatal " + kind, site.Name, result.Calculated, $"{year.Year}-{month:00}", site.State, year.Rfc, string.Join(" ", result.Uuids), result.RuleStatus.ToString(), result.Documented, result.Base);
                    ajustes.Add(Fiscal601RowKind.Normal, "Pago estatal", site.Name, result.Payments, $"{year.Year}-{month:00}", site.State, year.Rfc, "", "Capturado", null, null);
                }
            }

        var avisos = sheets["Avisos y cobertura"];
        avisos.Text(Fiscal601RowKind.Section, "COBERTURA Y PENDIENTES ESTATALES");
        // Warnings are written for every calculated month, not only the reported one.
        foreach (var (m, results) in months)
            foreach (var r in results)
            {
                // Origin strings are compared exactly; any other origin is labelled "Revisado".
                var status = r.Origin == "Manual final" ? "Importe final capturado manualmente" : (r.Origin == "XML explícito" ? "ISH explícito en XML emitidos" : "Revisado");
                if (avisos.Columns == 4)
                {
                    // A line with no pending issues gets one status row; otherwise it gets one row
                    // per issue and no status row.
                    if (r.Pending.Count == 0) avisos.Add(Fiscal601RowKind.Normal, $"{year.Year}-{m:00}", "Estatal " + r.Kind + " · " + r.SiteName, status, r.RuleSource);
                    foreach (var issue in r.Pending) avisos.Add(Fiscal601RowKind.Normal, $"{year.Year}-{m:00}", "Estatal " + r.Kind + " · " + r.SiteName, issue, r.RuleSource);
                }
                else
                {
                    if (r.Pending.Count == 0) avisos.Add(Fiscal601RowKind.Normal, "Estatal", r.SiteName, status, $"{year.Year}-{m:00}", r.RuleSource, year.Rfc, string.Join(" ", r.Uuids), r.State, null, null);
                    foreach (var issue in r.Pending) avisos.Add(Fiscal601RowKind.Normal, "Estatal " + r.Kind, r.SiteName, issue, $"{year.Year}-{m:00}", r.RuleSource, year.Rfc, string.Join(" ", r.Uuids), r.State, null, null);
                }
            }
        // The same list instance is returned; the additions live in its sheets.
        return original;
    }

    /// <summary>
    /// Collects the component keys of the given kind across all months, without duplicates and in
    /// ordinal order, so every matrix gets the same component rows in a stable order.
    /// </summary>
    private static string[] ComponentNames(Dictionary<int, IReadOnlyList<StateTaxLineResult>> months, StateTaxKind kind) =>
        months.Values.SelectMany(x => x).Where(x => x.Kind == kind).SelectMany(x => x.Components.Keys).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// A month counts as missing when a line of this kind has a calculated value and a pending
    /// issue mentioning "Cuota municipal" or "Elige municipio".
    /// </summary>
    private static string ResultLabel(string label, Dictionary<int, IReadOnlyList<StateTaxLineResult>> months, StateTaxKind kind)
    {
        // A calculated value cannot imply an authorized regime
        // or municipal ISH quota. Missing authorized components remain explicit.
        var missing = months
            .Where(pair => pair.Value.Any(line => line.Kind == kind && line.Calculated != null &&
                line.Pending.Any(issue => issue.Contains("Cuota municipal", StringComparison.Ordinal) || issue.Contains("Elige municipio", StringComparison.Ordinal))))
            .Select(pair => pair.Key.ToString("00", CultureInfo.InvariantCulture))
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // The label is replaced entirely, e.g. ISH pending in months 3 and 7 gives "Subtotal ISH
        // pendiente (03, 07)"; two-digit padding keeps the ordinal sort in month order.
        return missing.Length == 0 ? label : "Subtotal " + kind.ToString().ToUpperInvariant() + " pendiente (" + string.Join(", ", missing) + ")";
    }

    /// <summary>
    /// Row layout: label in cell 0, months 1 to 12 in cells 1 to 12, and a periodicity note in cell
    /// 13.
    /// </summary>
    private static void AddMatrix(Fiscal601Sheet sheet, string label, Dictionary<int, IReadOnlyList<StateTaxLineResult>> months, Func<StateTaxLineResult, bool> filter, Func<StateTaxLineResult, decimal?> amount)
    {
        var values = new object?[14];
        values[0] = label;
        for (int month = 1; month <= 12; month++)
        {
            // Months without a capture, or with no line passing the filter, stay null and show as
            // blank.
            if (!months.TryGetValue(month, out var results)) continue;
            var rows = results.Where(filter).ToArray(); if (rows.Length == 0) continue;
            var amounts = rows.Select(amount).ToArray();
            // The cell is the sum over all filtered lines, such as two sites at 100 and 50 giving
            // 150, but if any line's amount is null the whole month stays blank instead of showing
            // a partial sum.
            if (amounts.All(v => v != null)) values[month] = amounts.Sum(v => v!.Value);
        }
        values[13] = "Ver periodicidad";
        sheet.Add(Fiscal601RowKind.Normal, values);
    }
}
