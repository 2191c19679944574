/*
 * Builds the detail rows behind a 601 concept: SourceRows601 takes a concept key and a set of
 * selected UUIDs, picks the collection that key draws from (income, payroll, invoiced tax lines,
 * cash-flow tax lines, cash payments or plain documents), filters it by those UUIDs and turns each
 * match into a ConceptRow601 with counterparty, date, amounts and a source note. ConceptRows601
 * calls it and may append one synthetic manual-adjustment row. Both read the view's shared data
 * and PeriodCapture state, and yield no source rows while data is null.
 */
using ControlCfdiFiscal.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    #region Consola de marcas y rastreo de conceptos 601

    /// <summary>
    /// Each key family is handled by its own branch that returns early; any key not matched by a
    /// branch falls through to one row per selected document, valued at its NetoMxn.
    /// </summary>
    private List<ConceptRow601> SourceRows601(string key, IReadOnlyCollection<string> ids)
    {
        var rows = new List<ConceptRow601>();
        if (data == null)
        {
            return rows;
        }

        // Selected UUIDs are matched case-insensitively; the dictionary throws if Documentos holds
        // two selected entries whose UUIDs differ only by case.
        var selected = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var byId = data.Documentos
            .Where(x => selected.Contains(x.Uuid))
            .ToDictionary(x => x.Uuid, StringComparer.OrdinalIgnoreCase);
        // Income keys read Ingresos rather than Documentos, valuing each row at its net amount.
        if (key == "Income" || key == "IncomeXml" || key == "MonthXml" || key == "Prior" || key == "AccumIncome")
        {
            foreach (var item in data.Ingresos.Where(x => selected.Contains(x.Uuid)))
            {
                rows.Add(ConceptRow(item, "Ingreso documental sin IVA", item.NetoMxn, "CFDI I; cobertura por revisar"));
            }

            // For Prior with a manual or saved source, one extra row carries guided.PriorEffective
            // in the effective column only, with no original amount, date or UUID.
            if (key == "Prior" && PeriodCapture?.PriorIncomeSource is "manual" or "saved")
            {
                var guided = Precarga601GuidedIncome.Build(data, yearCapture);
                rows.Add(new ConceptRow601(OwnName601(), data.Dossier.Profile.Rfc, "", "Manual", "", "Ingreso anterior confirmado", "MXN", null, null, guided.PriorEffective, "", "", "Antecedente " + guided.PriorSource + "; sin CFDI atribuido", "", ""));
            }

            return rows;
        }
        // Payroll keys read Nomina; Pre601PayrollSources decides which payroll records count for
        // the given key.
        if (key == "Salary" || key == "Payable" || key == "Assimilated" || key == "Taxable" || key == "Exempt" || key == "Wages")
        {
            foreach (var nomina in data.Nomina.Where(x => selected.Contains(x.Uuid)))
            {
                if (!Pre601PayrollSources.Relevant(nomina, key))
                {
                    continue;
                }

                // The indexer throws if a payroll UUID has no matching selected document, so every
                // selected payroll UUID must also be in Documentos.
                var document = byId[nomina.Uuid];
                // Taxable, Exempt and Wages pick their own field; Salary, Payable and Assimilated
                // fall to the default and use the withheld ISR.
                var amount = key switch
                {
                    "Taxable" => nomina.Gravado,
                    "Exempt" => nomina.Exento,
                    "Wages" => nomina.Sueldos,
                    _ => nomina.Isr
                };
                var (person, relation) = Counterparty601(document);
                // The date stays empty when the payment date is null.
                rows.Add(new ConceptRow601(person, relation, nomina.FechaPago?.ToString("yyyy-MM-dd") ?? "", document.Sentido, document.Tipo, key == "Salary" || key == "Payable" || key == "Assimilated" ? "ISR retenido nómina" : "Percepción nómina", "MXN", amount, null, amount, document.Metodo, document.Forma, "CFDI N por FechaPago", document.Archivo, nomina.Uuid));
            }

            return rows;
        }
        // Invoice keys work on billed tax lines rather than cash flow; the note marks them as
        // invoiced, not flow.
        if (key.StartsWith("Basis-", StringComparison.Ordinal) || key is "InvoiceOutput" or "InvoiceReceived")
        {
            // Only InvoiceReceived and Basis-Recibido-… read received invoices; any other Basis-
            // key reads emitted ones.
            var side = key == "InvoiceReceived" || key.StartsWith("Basis-Recibido-", StringComparison.Ordinal) ? "Recibido" : "Emitido";
            foreach (var tax in InvoiceTax601(side).Where(x => selected.Contains(x.Uuid)))
            {
                // A line is skipped when its document isn't selected, when a Basis key doesn't
                // equal the key built from this line's direction, factor and rate, or when an
                // invoice-total key meets an exempt line.
                if (!byId.TryGetValue(tax.Uuid, out var document)
                    || key.StartsWith("Basis-", StringComparison.Ordinal) && key != BasisKey601(tax.Sentido, tax.Factor, tax.Tasa)
                    || (key is "InvoiceOutput" or "InvoiceReceived") && tax.Factor == "Exento")
                {
                    continue;
                }
                // Basis keys report the taxable base, invoice-total keys the tax amount.
                var amount = key.StartsWith("Basis-", StringComparison.Ordinal) ? tax.BaseMxn : tax.ImporteMxn;
                var (person, relation) = Counterparty601(document);
                rows.Add(new ConceptRow601(person, relation, tax.Fecha.ToString("yyyy-MM-dd"), tax.Sentido, document.Tipo, "Factura " + tax.Tipo + " " + tax.Factor + " " + tax.Tasa, "MXN", amount, null, amount, document.Metodo, document.Forma, tax.Fuente + "; facturado, no flujo", document.Archivo, document.Uuid));
            }

            return rows;
        }
        if (key is "Output" or "Received" or "Candidate" or "Client" or "Supplier" or "CashReceived")
        {
            if (key == "Candidate")
            {
                // Grouping by UUID, document id, source, payment and line collapses several
                // transfer-tax entries of one payment line into a single row.
                foreach (var group in data.Flujo.Where(x => selected.Contains(x.Uuid) && x.Sentido == "Recibido" && x.Tipo == "Traslado" && x.Factor != "Exento" && x.CandidatoBancario == true).GroupBy(x => (x.Uuid, x.IdDocumento, x.Fuente, x.Pago, x.Renglon)))
                {
                    var tax = group.First();
                    // Flow lines may reference the related document through IdDocumento, so that
                    // id is tried when the UUID is not among the selected documents.
                    if (!byId.TryGetValue(tax.Uuid, out var document) && !byId.TryGetValue(tax.IdDocumento, out document))
                    {
                        continue;
                    }
                    var movement = Precarga601Data.Suma(group.Select(x => x.ImporteMxn));
                    // Withholdings are matched on the same five-part key as the group, so they net
                    // against exactly that payment line.
                    var withheld = data.Flujo.Where(x =>
                        x.Sentido == "Recibido" && x.Tipo == "Retención"
                        && x.Uuid == group.Key.Uuid && x.IdDocumento == group.Key.IdDocumento
                        && x.Fuente == group.Key.Fuente && x.Pago == group.Key.Pago && x.Renglon == group.Key.Renglon)
                        .Select(x => x.ImporteMxn)
                        .ToArray();
                    // With no matching withholding the deduction is zero, not null.
                    var withholding = withheld.Length != 0 ? Precarga601Data.Suma(withheld) : 0m;
                    // If either sum has no value the row amount is null; otherwise, e.g. 160
                    // transferred less 106.67 withheld gives 53.33.
                    var effective = movement.HasValue && withholding.HasValue ? movement.Value - withholding.Value : (decimal?)null;
                    var (person, relation) = Counterparty601(document);
                    rows.Add(new ConceptRow601(person, relation, tax.Fecha.ToString("yyyy-MM-dd"), tax.Sentido, document.Tipo, "IVA candidato neto de retención practicada", "MXN", effective, null, effective, document.Metodo, TaxForm601(tax, document), tax.Fuente + "; " + tax.Estado, document.Archivo, tax.Uuid));
                }

                return rows;
            }
            // CashReceived reads Impuestos; the other flow keys read Flujo.
            var taxes = key == "CashReceived" ? data.Impuestos : data.Flujo;
            foreach (var tax in taxes.Where(x => selected.Contains(x.Uuid)))
            {
                if (!byId.TryGetValue(tax.Uuid, out var document) && !byId.TryGetValue(tax.IdDocumento, out document))
                {
                    continue;
                }
                // Each key keeps only its direction and tax type: Output and Received take
                // transfers, Client and Supplier take withholdings, CashReceived uses
                // CashReceived601.
                if (key == "Output" && (tax.Sentido != "Emitido" || tax.Tipo != "Traslado")
                    || key == "Received" && (tax.Sentido != "Recibido" || tax.Tipo != "Traslado")
                    || key == "Candidate" && (tax.Sentido != "Recibido" || tax.Tipo != "Traslado" || tax.CandidatoBancario != true)
                    || key == "CashReceived" && !CashReceived601(tax)
                    || key == "Client" && (tax.Sentido != "Emitido" || tax.Tipo != "Retención")
                    || key == "Supplier" && (tax.Sentido != "Recibido" || tax.Tipo != "Retención"))
                {
                    continue;
                }
                var amount = tax.ImporteMxn;
                var (person, relation) = Counterparty601(document);
                rows.Add(new ConceptRow601(person, relation, tax.Fecha.ToString("yyyy-MM-dd"), tax.Sentido, document.Tipo, tax.Tipo + " " + tax.Factor + " " + tax.Tasa, "MXN", amount, null, amount, document.Metodo, TaxForm601(tax, document), tax.Fuente + "; " + tax.Estado, document.Archivo, tax.Uuid));
            }

            // CashReceived also lists cash documents and cash-form (01) MXN payments with null
            // amounts, since they carry no documented VAT.
            if (key == "CashReceived")
            {
                foreach (var document in data.Documentos.Where(x => selected.Contains(x.Uuid) && Cash601(x)))
                {
                    rows.Add(ConceptRow(document, "Gasto en efectivo; IVA 002 no documentado", null, "CFDI PUE forma 01"));
                }
                // The currency is upper-cased and stripped of whatever Regex601.NonWord matches
                // before comparing to MXN.
                foreach (var payment in data.Pagos.Where(x => selected.Contains(x.Uuid) && x.Forma == "01" && Regex601.NonWord().Replace(x.MonedaP.ToUpperInvariant(), "") == "MXN"))
                {
                    if (!byId.TryGetValue(payment.Uuid, out var document))
                    {
                        continue;
                    }
                    var (person, relation) = Counterparty601(document);
                    rows.Add(new ConceptRow601(person, relation, payment.FechaPago.ToString("yyyy-MM-dd"), "Recibido", document.Tipo, "Pago en efectivo; IVA 002 no documentado", "MXN", null, null, null, document.Metodo, "01", "REP Pago " + payment.Pago.ToString() + ", renglón " + payment.Renglon.ToString(), document.Archivo, document.Uuid));
                }
            }

            return rows;
        }

        foreach (var document in byId.Values)
        {
            rows.Add(ConceptRow(document, key, document.NetoMxn, "CFDI fuente"));
        }

        return rows;
    }

    /// <summary>
    /// Returns the source rows, plus one manual row when the concept has an edit key, is in manual
    /// mode and PeriodCapture stores an edit for it.
    /// </summary>
    private List<ConceptRow601> ConceptRows601(string key, IReadOnlyCollection<string> ids, decimal? original, decimal? effective)
    {
        var rows = SourceRows601(key, ids);
        var editKey = EditKey601(key);
        if (editKey != null && Manual601(editKey) && PeriodCapture?.ConceptEdits.ContainsKey(editKey) == true)
        {
            var noApply = PeriodCapture.ConceptEdits[editKey].NoApply;
            // The manual row carries only the difference: original 1000 and effective 0 give
            // -1000; with no original the whole effective value is the delta, and a null effective
            // gives null.
            var delta = effective.HasValue && original.HasValue ? effective.Value - original.Value : effective;
            // The label depends on the stored NoApply flag, and the note states that the original
            // amounts remain in the source rows.
            rows.Add(new ConceptRow601(OwnName601(), data?.Dossier.Profile.Rfc ?? "", "", "Manual", "", noApply ? "No aplica (0) · ajuste manual" : "Ajuste manual del concepto", "MXN", null, delta, delta, "", "", "Sin CFDI; original conservado", "", ""));
        }

        return rows;
    }

    #endregion
}
