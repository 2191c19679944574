/*
 * Rebuilds the 601 pre-filling screen from the loaded XML data, the captured inputs and the
 * current result. The screen spans five panels: summary, income, vat, payments and payroll. Every
 * call clears those panels and adds three tax cards and a total line. With no data it then stops,
 * after placing the state-tax status panel and a notice that pending amounts are empty. Otherwise
 * it fills each panel with metrics, grids, expanders and action buttons. It closes with the ISR,
 * summary-compaction, pending-item and presentation refresh calls in a fixed order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    /// <summary>
    /// Builds all content from scratch, so it can be called again after any change to data, inputs
    /// or result without leaving stale controls behind.
    /// </summary>
    private void Refresh()
    {
        Begin601PresentationRefresh();
        // Clearing first is what keeps repeated refreshes from stacking duplicate cards, grids and
        // buttons in the panels.
        summary.Children.Clear(); income.Children.Clear(); vat.Children.Clear(); payments.Children.Clear(); payroll.Children.Clear();
        // Rows = 0 lets the grid derive its row count from the number of cards, and every later
        // width change is passed to FitCards.
        var cards = new UniformGrid { Columns = 3, Rows = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        cards.SizeChanged += (_, e) => FitCards(cards, e.NewSize.Width);
        summary.Children.Add(cards);
        Card(cards, "ISR personas morales", result?.IsrPm, 4, ConceptNote(4));
        Card(cards, "ISR retenciones por salarios", result?.IsrSalarios, 5, ConceptNote(5));
        Card(cards, "IVA personas morales", result?.Iva, 2, ConceptNote(2));
        // The label switches to "documentary estimate" when either XML-without-adjustments flag is
        // on; a null inputs counts as false for both, and a null result passes null to Money.
        Text(summary, "Total " + ((inputs?.UsarIvaXmlSinAjustes ?? false) || (inputs?.UsarIsrXmlSinAjustes ?? false) ? "· estimación documental revisable: " : "a pagar · estimación revisable: ") + Money(result?.Total), 19);
        if (data is null)
        {
            Refresh601Presentation();
            // At this point summary holds the card grid at index 0 and the total line at index 1,
            // so index 2 places the state-tax status directly under the total.
            summary.Children.Insert(2, stateTaxes.StatusPanel);
            stateTaxes.Refresh();
            Text(summary, "Sin XML cargados. Los importes pendientes se conservan vacíos; no representan cero.", 13);
            return;
        }
        Text(summary, $"Contexto cargado: {data.Dossier.Profile.Rfc} · {data.Dossier.Profile.Period} · 601 · {data.Documentos.Count} UUID únicos · {data.Avisos.Count} avisos", 13);
        var explanation = new TextBlock { Text = result?.Estado ?? "Captura y revisión fiscal pendientes.", TextWrapping = TextWrapping.Wrap };
        summary.Children.Add(new Expander { Header = "Ver supuestos, cobertura y explicación completa", Content = explanation, Margin = new Thickness(0, 3, 0, 4) });
        // Shows "Pendiente" when Coef is missing or empty; the year and source texts are appended
        // as they are, so a missing one adds nothing between the separators.
        Text(summary, "Coeficiente ISR: " + (fields.GetValueOrDefault("Coef")?.Text is { Length: > 0 } coef ? coef : "Pendiente") + " · Año origen: " + fields.GetValueOrDefault("CoefYear")?.Text + " · " + fields.GetValueOrDefault("CoefSource")?.Text, 12);
        Metric(summary, "Ingresos XML acumulados (base documental)", Precarga601Workflow.XmlIncome(data), "Enero al mes: solo XML disponibles; meses sin CFDI no acreditan cero operaciones", data.Ingresos.Select(x => x.Uuid));
        Metric(summary, "Diferencia IVA documental sin ajustes", result?.DiferenciaIvaDocumental, "Referencia documental; no sustituye IVA determinado. Faltantes no son cero.", data.Flujo.Select(x => x.Uuid));
        Text(summary, $"Incidencias XML para consulta: ISR {result?.BloqueosIsr ?? 0}, IVA {result?.BloqueosIva ?? 0}, nómina {result?.BloqueosNomina ?? 0}. Los importes disponibles y las capturas siguen siendo calculables.", 12);
        // The assimilated-wages metric appears only when at least one payroll row is in the
        // "Asimilados" group.
        if (data.Nomina.Any(x => x.Grupo == "Asimilados"))
            Metric(summary, "ISR asimilados", result?.IsrAsimilados, "Retención extraída; separada del ISR propio", data.Nomina.Where(x => x.Grupo == "Asimilados").Select(x => x.Uuid));
        // Received retention rows produce a separate obligation line, listing the UUIDs of only
        // those rows.
        if (data.Flujo.Any(x => x.Sentido == "Recibido" && x.Tipo == "Retención"))
            Metric(summary, "IVA retenido a proveedores (obligación)", result?.IvaRetProveedores, "Se añade por separado al total; revisar entero aplicable", data.Flujo.Where(x => x.Sentido == "Recibido" && x.Tipo == "Retención").Select(x => x.Uuid));
        var gastos = new StackPanel();
        // Materialized once because the same selection feeds the sum, the UUID list and the grid;
        // only rows with method PUE and form "03" are kept.
        var sel = data.Gastos.Where(x => x.Metodo == "PUE" && x.Forma == "03").ToArray();
        Text(gastos, "Filtro del caso: PUE + transferencia 03. No acredita deducibilidad ni representa toda la selección bancaria SAT.", 13);
        Metric(gastos, "Gasto neto seleccionado", Precarga601Data.Suma(sel.Select(x => x.NetoMxn)), "XML, subtotal menos descuento; notas de crédito separadas", sel.Select(x => x.Uuid));
        gastos.Children.Add(Grid(sel));
        summary.Children.Add(new Expander { Header = "Gastos seleccionados · PUE + transferencia", Content = gastos, Margin = new Thickness(0, 10, 0, 6) });
        var pagos = new StackPanel();
        Text(pagos, "FechaPago determina esta vista. MontoP se repite por cada relación: no sumarlo como ImpPagado. DR y P permanecen separados.", 13);
        pagos.Children.Add(Grid(data.Pagos));
        summary.Children.Add(new Expander { Header = "Conciliación de pagos del periodo", Content = pagos, Margin = new Thickness(0, 6, 0, 6) });
        Text(summary, "Los XML locales no confirman vigencia/cancelación ni cobertura SAT. Notas de crédito y excepciones requieren ajustes sustentados. Este módulo no descarga ni presenta declaraciones.", 11);
        var ingresos = data.Ingresos.ToArray();
        // The month figure keeps only income rows whose Fecha falls in the profile period, while
        // the next line sums every income row. Example: with January and March rows and a March
        // period, this shows March alone and the next line shows both.
        Metric(income, "Ingresos facturados del mes", Precarga601Data.Suma(ingresos.Where(x => data.Dossier.Profile.Contains(x.Fecha)).Select(x => x.NetoMxn)), "Emisión; subtotal menos descuento, PUE y PPD. Es integración documental, no ingreso nominal confirmado.", ingresos.Where(x => data.Dossier.Profile.Contains(x.Fecha)).Select(x => x.Uuid));
        Metric(income, "Ingresos facturados de enero al mes", Precarga601Data.Suma(ingresos.Select(x => x.NetoMxn)), "Cobertura acumulada pendiente de revisar; no incluye P/N/E ni conflictos", ingresos.Select(x => x.Uuid));
        var ingresoActions = new WrapPanel();
        // AdjustIncome gets false for increase and true for decrease.
        Button(ingresoActions, "Aumentar", () => AdjustIncome(false));
        Button(ingresoActions, "Disminuir", () => AdjustIncome(true));
        Button(ingresoActions, "Ver ajustes", ShowAdjustments);
        income.Children.Add(ingresoActions);
        Text(income, "Cobertura observada por mes; CFDI presentes no certifican integridad, CFDI ausentes no significan cero operaciones.", 12);
        income.Children.Add(Grid(Precarga601IsrMode.Coverage(data)));
        // With the XML ISR mode on, the label says the amount is XML income used in the estimate;
        // a missing origin shows "Pendiente".
        Metric(income, (inputs?.UsarIsrXmlSinAjustes ?? false) ? "Ingresos XML usados en estimación" : "Ingresos nominales capturados", inputs?.NominalAcumulado, inputs?.NominalOrigen ?? "Pendiente", ingresos.Select(x => x.Uuid));
        if (inputs?.UsarIsrXmlSinAjustes ?? false)
            Text(income, "Modo XML: ajustes manuales conservados; ajustes no aplicados hasta desmarcar el modo ISR. Registrar un ajuste cambia este periodo a modo manual.", 11);
        // The "does not apply" confirmation is offered only when there are no income rows at all.
        if (!ingresos.Any())
        {
            var accept = new WrapPanel();
            Button(accept, "No aplica ingresos del mes", ConfirmNoIncome);
            income.Children.Add(accept);
        }
        income.Children.Add(Grid(ingresos));
        Text(income, "Notas de crédito: no se restan automáticamente. El ajuste manual conserva su importe y periodo; notas y referencias son opcionales.", 13);
        // Credit notes are the documents of type "E", listed apart from income.
        income.Children.Add(Grid(data.Documentos.Where(x => x.Tipo == "E")));
        vat.Children.Add(vatXmlMode);
        vatMissing.Text = DiagnosticText(false);
        vat.Children.Add(vatMissing);
        var vatActions = new WrapPanel();
        // Toggles between Visible and Collapsed; any state other than Visible, including Hidden,
        // switches to Visible.
        Button(vatActions, "Ver más detalles", () => vatDetails.Visibility = vatDetails.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
        Button(vatActions, "Ver desglose IVA", () => ShowTable("Bases e IVA documental por tasa · determinación independiente", data.IvaPorTasa));
        Button(vatActions, "Ver incidencias IVA", () => ShowTable("Bloqueos IVA del periodo", Precarga601Scope.VatBlocks(data)));
        vat.Children.Add(vatActions);
        vat.Children.Add(new Expander { Header = "Ver explicación completa IVA", Content = new TextBlock { Text = DiagnosticDetails(false), FontSize = 12, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 3, 0, 4) });
        vat.Children.Add(vatDetails);
        var taxes = data.Flujo.ToArray();
        Metric(vat, "IVA trasladado documental", data.Iva("Emitido", "Traslado"), "PUE por emisión + impuestos DR por FechaPago.", taxes.Where(x => x.Sentido == "Emitido" && x.Tipo == "Traslado").Select(x => x.Uuid));
        Metric(vat, "IVA recibido completo potencial", data.Iva("Recibido", "Traslado"), "XML recibido por FechaPago o emisión PUE", taxes.Where(x => x.Sentido == "Recibido" && x.Tipo == "Traslado").Select(x => x.Uuid));
        // Comparing with true also excludes rows whose candidate flag is unset. Each row
        // contributes both its own UUID and its related document ID, so linked invoices open with
        // the payment.
        Metric(vat, "IVA candidato de pagos", data.PotencialBancario(), "PUE y cada Pago del REP: formas 02, 03, 04, 05, 06, 28 y 29; REP por FechaPago incluso sin factura anterior cargada.", taxes.Where(x => x.CandidatoBancario == true).SelectMany(x => new[] { x.Uuid, x.IdDocumento }));
        Metric(vat, "IVA retenido por clientes", data.Iva("Emitido", "Retención"), "Importe XML separado de retenciones a proveedores", taxes.Where(x => x.Sentido == "Emitido" && x.Tipo == "Retención").Select(x => x.Uuid));
        Metric(vat, "IVA retenido a proveedores", data.Iva("Recibido", "Retención"), "Obligación de entero separada", taxes.Where(x => x.Sentido == "Recibido" && x.Tipo == "Retención").Select(x => x.Uuid));
        var cashTaxes = data.Impuestos.Where(CashReceived601).ToArray();
        // With no cash rows the amount stays null rather than 0, so Money shows it as pending
        // instead of a zero.
        var cashAmount = cashTaxes.Length > 0 ? Precarga601Data.Suma(cashTaxes.Select(x => x.ImporteMxn)) : (decimal?)null;
        var cashRow = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
        Text(cashRow, "IVA recibido en efectivo (informativo): " + Money(cashAmount), 13);
        // Collects received PUE income invoices paid with form "01" dated in the period, plus
        // received payments with form "01". Distinct removes a UUID that shows up in both lists.
        var cashIds = data.Documentos.Where(d => d.Sentido == "Recibido" && d.Tipo == "I" && d.Metodo == "PUE" && d.Forma == "01" && data.Dossier.Profile.Contains(d.Fecha)).Select(d => d.Uuid).Concat(data.Pagos.Where(p => p.Sentido == "Recibido" && p.Forma == "01").Select(p => p.Uuid)).Distinct().ToArray();
        // The same cash amount is passed twice to the documents view.
        Button(cashRow, "Documentos", () => ShowConceptDocuments601("CashReceived", "IVA recibido en efectivo", cashIds, cashAmount, cashAmount));
        vat.Children.Add(cashRow);
        Text(vat, "Pagos en efectivo 01 separados del IVA acreditable automático; los XML permanecen visibles y el total puede editarse manualmente.", 11);
        Metric(vat, "IVA estimado a pagar", result?.Iva, "Candidato + ajuste manual acreditable; retenciones de clientes y otros cargos/créditos capturados", taxes.Select(x => x.Uuid));
        Metric(vat, "Saldo a favor estimado", result?.SaldoFavorIva, "Separado; no se compensa automáticamente contra ISR", taxes.Select(x => x.Uuid));
        Text(vat, "Bases e impuestos por tasa, fuente y UUID (solo IVA 002)", 16);
        vat.Children.Add(Grid(data.IvaPorTasa));
        // Only tax code "002" rows go in this grid; other taxes are described in the note below it
        // and are not shown here.
        vat.Children.Add(Grid(data.Impuestos.Where(x => x.Impuesto == "002")));
        Text(vat, "IEPS y otros impuestos conservados; no se suman a IVA. Exento no lleva importe de impuesto.", 13);
        Text(payments, "Pagos del mes por FechaPago · factura anterior o REP emitido después", 17);
        payments.Children.Add(Grid(data.Pagos));
        SourceButton(payments, "Abrir REP y facturas vinculadas", data.Pagos.SelectMany(x => new[] { x.Uuid, x.IdDocumento }));
        Text(payments, "Conversión DR a MXN: ImpPagado / EquivalenciaDR × TipoCambioP; MXN usa factor 1. Ausencia o conversión inválida permanece pendiente. No se prorratean otra vez los impuestos DR.", 13);
        // REP-derived tax rows are picked by a Fuente that starts with "REP".
        payments.Children.Add(Grid(data.Impuestos.Where(x => x.Fuente.StartsWith("REP"))));
        // Counts distinct workers, so a worker with several payroll receipts counts once.
        Text(payroll, $"ISR sueldos · {data.Nomina.Select(x => x.Trabajador).Distinct().Count()} trabajadores", 17);
        Metric(payroll, "Sueldos XML", Precarga601Data.Suma(data.Nomina.Select(x => x.Sueldos)), "Percepciones.TotalSueldos por FechaPago", data.Nomina.Select(x => x.Uuid));
        Metric(payroll, "Gravado", Precarga601Data.Suma(data.Nomina.Select(x => x.Gravado)), "Percepciones.TotalGravado", data.Nomina.Select(x => x.Uuid));
        Metric(payroll, "Exento", Precarga601Data.Suma(data.Nomina.Select(x => x.Exento)), "Percepciones.TotalExento; no se sustituye por cero", data.Nomina.Select(x => x.Uuid));
        // The salary ISR metric links only the "Salarios" group UUIDs, unlike the other payroll
        // metrics, which link every payroll row.
        Metric(payroll, "ISR retenido por salarios", result?.IsrSalarios, "Deducción 002; no se acredita al ISR propio", data.Nomina.Where(x => x.Grupo == "Salarios").Select(x => x.Uuid));
        payroll.Children.Add(Grid(data.Nomina));
        var payrollActions = new WrapPanel();
        Button(payrollActions, "Ver incidencias nómina", () => ShowTable("Incidencias nómina del periodo", Precarga601Scope.PayrollBlocks(data)));
        payroll.Children.Add(payrollActions);
        // These calls run only after every panel is built, so they see the final set of controls.
        UpdateIsrResult();
        Compact601Summary();
        RefreshGuidedPending601();
        // Inserted after compaction, at the same index as in the no-data path, so the status panel
        // follows the cards and total either way.
        summary.Children.Insert(2, stateTaxes.StatusPanel);
        stateTaxes.Refresh();
        // Here the presentation refresh comes last, after the state-tax panel is inserted. The
        // no-data path instead runs it before the insert.
        Refresh601Presentation();
    }
}
