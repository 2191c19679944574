/*
 * Builds and refreshes the WPF body for the concept currently opened in the fiscal preload view,
 * which is the summary (null), "ISR", "IVA", or any other code, shown as payroll withholding. The
 * method is rerun on data changes. When the visible concept differs from the one last displayed,
 * it detaches the shared panels and rebuilds the whole body. Otherwise it refills only the row
 * containers. The fields displayedConcept and openedConcept hold that state, and displayedConcept
 * is updated only after a full build. The rows come from data, inputs and result, and each row
 * carries the CFDI UUIDs that support its value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal
{
public sealed partial class PrecargaFiscalView : UserControl
{
    void Refresh601Presentation()
    {
        if(!presentationReady) return;
        // conceptChanged is true only when the visible concept changes. Then the whole body is rebuilt;
        // otherwise only the row containers are refilled, so expanders and scroll position survive
        // a data refresh.
        var conceptChanged=displayedConcept!=openedConcept;
        // Each of these panels is reused across rebuilds. They are detached first because a WPF
        // element that already has a logical parent cannot be added to another panel.
        if(conceptChanged)foreach(var element in new FrameworkElement[] {summary,income,vat,payments,isr,payroll,isrXmlMode,vatXmlMode,payrollXmlMode,vatExtraRows,isrExtraRows})Detach601(element);
        returnSummary.Visibility=openedConcept==null?Visibility.Collapsed:Visibility.Visible;
        // The coefficient controls appear only on the summary or on ISR. IVA and payroll hide
        // them.
        coefficientGroup.Visibility=coefficientOrigin.Visibility=openedConcept switch{null or "ISR"=>Visibility.Visible,_=>Visibility.Collapsed};
        // With no data loaded, the host stays enabled. Once data exists, it is enabled only while
        // ContextMatches() holds.
        conceptHost.IsEnabled=data==null||ContextMatches();
        if(openedConcept==null)
        {
            // The summary path swaps the host content only on a concept change. A plain refresh
            // leaves the existing ScrollViewer and its scroll offset untouched.
            if(conceptChanged)conceptHost.Content=new ScrollViewer{Content=summary,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            // This is reset here so that opening any concept afterwards counts as a change and
            // triggers a full build.
            displayedConcept=null;
            RefreshRequired601();
            return;
        }
        if(conceptChanged)
        {
            conceptBody.Children.Clear();
            conceptPanels.Clear();
            // A new compactRows is created per concept. The bordered panel built below wraps this
            // instance, so the old panel is not reused.
            compactRows=new StackPanel{Margin=new Thickness(7,4,7,5)};
            conceptHost.Content=new ScrollViewer{Content=conceptBody,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        }
        // The row containers are cleared on every call, so the PresentationRow calls below never
        // append duplicates on a refresh.
        compactRows.Children.Clear();vatExtraRows.Children.Clear();isrExtraRows.Children.Clear();
        // Any code other than "ISR" and "IVA" falls through to the payroll title, which is why the
        // final else branch handles payroll.
        conceptTitle.Text=openedConcept switch
        {
            "ISR"=>"ISR pago provisional · Persona moral · Régimen general 601",
            "IVA"=>"IVA del mes · Persona moral · Régimen general 601",
            _=>"ISR retenciones por salarios y asimilados"
        };
        // After a rebuild the body starts as returnSummary at index 0, then conceptTitle.
        if(conceptChanged)conceptBody.Children.Add(returnSummary);
        if(conceptChanged)conceptBody.Children.Add(conceptTitle);
        // Insert(1) places the mode selector between returnSummary and the title. The Parent check
        // skips reinsertion on plain refreshes, when the selector is already in place.
        if(openedConcept=="ISR"&&isrXmlMode.Parent!=conceptBody){Detach601(isrXmlMode);conceptBody.Children.Insert(1,isrXmlMode);}
        if(openedConcept=="IVA"&&vatXmlMode.Parent!=conceptBody){Detach601(vatXmlMode);conceptBody.Children.Insert(1,vatXmlMode);}
        if(openedConcept=="NOMINA"&&payrollXmlMode.Parent!=conceptBody){Detach601(payrollXmlMode);conceptBody.Children.Insert(1,payrollXmlMode);}
        // The diagnostic text is recomputed on every refresh, even though the block itself is
        // added only on a concept change.
        conceptDiagnostic.Text=openedConcept=="NOMINA"?PayrollDiagnostic():DiagnosticText(openedConcept=="ISR");
        var compact=compactRows;
        if(conceptChanged)
        {
            conceptBody.Children.Add(conceptDiagnostic);
            if(openedConcept=="ISR")
            {
                Text(conceptBody,"XML del mes y antecedente separados. Ajustes del mes conservan el original.",12);
                Detach601(incomeQuickActions);
                conceptBody.Children.Add(incomeQuickActions);
            }
            var panel=new Border{BorderBrush=Brushes.LightSteelBlue,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(4),Background=Brushes.White,Child=compact,Margin=new Thickness(0,3,0,5)};
            // The panel is stored under the concept code, overwriting any earlier panel for the
            // same code.
            conceptPanels[openedConcept]=panel;
            conceptBody.Children.Add(panel);
            if(openedConcept=="ISR"){Detach601(priorPanel);conceptBody.Children.Add(priorPanel);}
        }
        // Missing data yields empty arrays, so the LINQ filters below run without null checks and
        // produce empty source lists.
        var uuids=data?.Ingresos.Select(x=>x.Uuid).ToArray()??Array.Empty<string>();
        var taxes=data?.Flujo.ToArray()??Array.Empty<PreTax>();
        var payrollItems=data?.Nomina.ToArray()??Array.Empty<PrePayroll>();
        if(openedConcept=="ISR")
        {
            // IsrXmlMode is nullable. `!=true` enables quick actions when it is false or unknown.
            // The manual button below needs an explicit false.
            incomeQuickActions.IsEnabled=data!=null&&ContextMatches()&&PeriodCapture?.IsrXmlMode!=true;
            manualIsrQuick.Visibility=PeriodCapture?.IsrXmlMode==false?Visibility.Visible:Visibility.Collapsed;
            manualIsrQuick.IsEnabled=ContextMatches()&&!IsBusy&&PeriodCapture?.IsrXmlMode==false;
            // The button is inserted just before the current last child, which on a fresh build is
            // priorPanel. This places it between the rows panel and the prior-period panel.
            if(manualIsrQuick.Parent!=conceptBody){Detach601(manualIsrQuick);conceptBody.Children.Insert(conceptBody.Children.Count-1,manualIsrQuick);}
            // guided stays null without data or a year capture, and every row fed from it then
            // gets a null value rather than zero.
            var guided=data!=null&&yearCapture!=null?Precarga601GuidedIncome.Build(data,yearCapture):null;
            // The income is split by month against the profile month. With profile month 5, a
            // March invoice counts as prior and a May one as current. Invoices dated after month 5
            // fall in neither list but still appear in uuids.
            var monthXmlUuids=data?.Ingresos.Where(x=>x.Fecha.Month==data.Dossier.Profile.Month).Select(x=>x.Uuid).ToArray()??Array.Empty<string>();
            var priorXmlUuids=data?.Ingresos.Where(x=>x.Fecha.Month<data.Dossier.Profile.Month).Select(x=>x.Uuid).ToArray()??Array.Empty<string>();
            // Prior-income sources are listed only when the chosen source is "xml". Captured or
            // saved-period sources get no UUIDs.
            PresentationRow(isrExtraRows,"Prior","Ingresos anteriores · fuente elegida",guided?.PriorEffective,guided?.PriorSource=="xml"?priorXmlUuids:null,"Hasta el mes anterior; captura, XML o periodo guardado; una sola fuente.");
            PresentationRow(compact,"MonthXml","Ingresos facturados del mes · XML",guided?.MonthXml,monthXmlUuids,"Originales XML del mes; no equivalen por sí solos a cobro.");
            PresentationRow(isrExtraRows,"Adjustment","Ajuste neto de ingresos del mes",guided?.MonthAdjustment,null,"Diferencia manual; XML sin alterar.");
            PresentationRow(isrExtraRows,"Income","Ingresos nominales del mes, sin IVA",guided?.MonthEffective,monthXmlUuids,"XML del mes más ajuste del mes; vacío no es cero.");
            PresentationRow(compact,"AccumIncome","Ingresos nominales acumulados",guided?.Accumulated,uuids,"Anterior elegido más mes efectivo; resultado de solo lectura.");
            PresentationRow(compact,"CoefCompact","Coeficiente de utilidad",inputs?.Coeficiente,null,"Capturado en el encabezado; revisar origen.","Ver origen",Open601Origin);
            PresentationRow(compact,"BaseCompact","Base estimada del provisional",result?.BaseIsr,null,"Derivado del motor fiscal 601; solo lectura.","Ver detalle",()=>advancedConcept.IsExpanded=true);
            PresentationRow(compact,"CausedCompact","ISR causado al 30 %",result?.IsrAcumulado,null,"Derivado del motor fiscal 601; solo lectura.","Ver detalle",()=>advancedConcept.IsExpanded=true);
            PresentationRow(compact,"PayableCompact","ISR provisional estimado",result?.IsrPm,null,"Derivado del motor fiscal 601; solo lectura.","Ver detalle",()=>advancedConcept.IsExpanded=true);
            // This is called on every ISR refresh, after the guided income rows and before the PTU
            // and deduction rows.
            RefreshGuidedPrior601();
            PresentationRow(isrExtraRows,"PtuCapture","PTU pagada acumulada (captura)",inputs?.PtuPagada,null,"Dato fiscal propio; no se infiere del XML");
            PresentationRow(isrExtraRows,"Utility","Utilidad acumulada con coeficiente",result?.Utilidad,uuids,"Resultado del motor 601; coeficiente obligatorio capturado arriba");
            PresentationRow(isrExtraRows,"Ptu","(-) PTU aplicada por el motor",result?.PtuAplicada,null,"Antecedente manual / supuesto del modo XML; detalle de aplicación conservado");
            PresentationRow(isrExtraRows,"Advances","(-) Anticipos a socios acumulados",inputs?.AnticiposSocios,null,"Antecedente ISR; no se infiere del XML");
            PresentationRow(isrExtraRows,"Losses","(-) Pérdidas actualizadas aplicadas",inputs?.Perdidas,null,"Antecedente ISR; no se infiere del XML");
            PresentationRow(isrExtraRows,"Basis","Base gravable acumulada",result?.BaseIsr);
            PresentationRow(isrExtraRows,"Caused","ISR causado acumulado",result?.IsrAcumulado);
            PresentationRow(isrExtraRows,"Art54","(-) ISR propio retenido art. 54",inputs?.IsrArt54,null,"Captura propia; separado de ISR por salarios");
            PresentationRow(isrExtraRows,"OtherIsr","(-) Otros créditos ISR sustentados",inputs?.OtrosCreditos,null);
            PresentationRow(isrExtraRows,"Previous","(-) Pagos provisionales anteriores",inputs?.PagosAnteriores,null,"Pagos efectuados capturados; una estimación previa no es un pago");
            PresentationRow(isrExtraRows,"Payable","ISR propio estimado a pagar",result?.IsrPm,uuids,"Fuentes documentales y antecedentes propios en detalles avanzados");
        }
        else if(openedConcept=="IVA")
        {
            compact.Children.Add(new TextBlock{Text="Ingresos",FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,5,0,2)});
            InvoiceBasisRows601(compact,"Emitido",true);
            // Only transferred, non-exempt taxes on issued invoices count. If none exist the row
            // gets null instead of a zero sum, keeping empty distinct from zero.
            var output=InvoiceTax601("Emitido").Where(x=>x.Tipo=="Traslado"&&x.Factor!="Exento").ToArray();
            PresentationRow(compact,"InvoiceOutput","IVA facturado en ingresos",output.Length>0?Precarga601Data.Suma(output.Select(x=>x.ImporteMxn)):null,output.Select(x=>x.Uuid),"CFDI de factura; el importe no equivale a cobro del periodo");
            // Each flow contributes both its Uuid and its IdDocumento, so a payment complement and
            // the invoice it settles are both listed as sources.
            PresentationRow(compact,"Output","IVA asociado a cobros del periodo",data?.Iva("Emitido","Traslado"),taxes.Where(x=>x.Sentido=="Emitido"&&x.Tipo=="Traslado").SelectMany(x=>new[]{x.Uuid,x.IdDocumento}),"Candidato de flujo PUE/REP; revisar cobro efectivo. No se copia de factura");
            compact.Children.Add(new TextBlock{Text="Gastos",FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,5,0,2)});
            InvoiceBasisRows601(compact,"Recibido",true);
            var received=InvoiceTax601("Recibido").Where(x=>x.Tipo=="Traslado"&&x.Factor!="Exento").ToArray();
            PresentationRow(compact,"InvoiceReceived","IVA documentado en gastos",received.Length>0?Precarga601Data.Suma(received.Select(x=>x.ImporteMxn)):null,received.Select(x=>x.Uuid),"CFDI de factura; pago y procedencia de acreditamiento se revisan aparte");
            // CandidatoBancario is compared with true, so flows with a null flag are excluded from
            // the candidate sources.
            PresentationRow(compact,"Candidate","IVA propuesto para acreditar",data?.PotencialBancario(),taxes.Where(x=>x.Sentido=="Recibido"&&x.Tipo=="Traslado"&&x.CandidatoBancario==true).SelectMany(x=>new[]{x.Uuid,x.IdDocumento}),"Candidato neto de retencion a proveedores; no acredita entero ni pago efectivo");

            // vatExtraRows holds the rate bases and adjustments. It is shown inside the advanced
            // details expander, not in the compact panel.
            vatExtraRows.Children.Add(new TextBlock{Text="Bases por tasa y otros conceptos",FontSize=13,FontWeight=FontWeights.SemiBold});
            InvoiceBasisRows601(vatExtraRows,"Emitido",false);InvoiceBasisRows601(vatExtraRows,"Recibido",false);
            PresentationRow(vatExtraRows,"Received","IVA recibido candidato completo",data?.Iva("Recibido","Traslado"),taxes.Where(x=>x.Sentido=="Recibido"&&x.Tipo=="Traslado").SelectMany(x=>new[]{x.Uuid,x.IdDocumento}));
            var cash=data?.Impuestos.Where(CashReceived601).ToArray()??Array.Empty<PreTax>();
            var cashValue=cash.Length>0?Precarga601Data.Suma(cash.Select(x=>x.ImporteMxn)):null;
            // Cash sources are received type "I" PUE invoices with forma 01 dated inside the
            // profile period, plus received payments with forma 01. Distinct removes a UUID that
            // appears in both lists.
            var cashIds=data?.Documentos.Where(d=>d.Sentido=="Recibido"&&d.Tipo=="I"&&d.Metodo=="PUE"&&d.Forma=="01"&&data.Dossier.Profile.Contains(d.Fecha)).Select(d=>d.Uuid).Concat(data.Pagos.Where(p=>p.Sentido=="Recibido"&&p.Forma=="01").Select(p=>p.Uuid)).Distinct().ToArray()??Array.Empty<string>();
            PresentationRow(vatExtraRows,"CashReceived","IVA de gastos pagados en efectivo (informativo)",cashValue,cashIds,"Forma 01 separada del IVA acreditable automático; los XML permanecen visibles y la captura manual existente puede modificar el total.");
            PresentationRow(vatExtraRows,"Client","(-) IVA retenido por clientes",data?.Iva("Emitido","Retención"),taxes.Where(x=>x.Sentido=="Emitido"&&x.Tipo=="Retención").SelectMany(x=>new[]{x.Uuid,x.IdDocumento}));
            PresentationRow(vatExtraRows,"VatAdjustment","Ajuste al IVA acreditable",inputs?.AjusteIvaAcreditable,null,"Captura opcional sin CFDI atribuido");
            PresentationRow(vatExtraRows,"VatCharges","Otros cargos IVA",inputs?.OtrosCargosIva,null,"Captura opcional sin CFDI atribuido");
            PresentationRow(vatExtraRows,"VatCredits","Otros creditos IVA",inputs?.OtrosCreditosIva,null,"Captura opcional sin CFDI atribuido");
            PresentationRow(vatExtraRows,"Supplier","IVA retenido a proveedores; entero separado",result?.IvaRetProveedores,taxes.Where(x=>x.Sentido=="Recibido"&&x.Tipo=="Retención").SelectMany(x=>new[]{x.Uuid,x.IdDocumento}),"Obligacion separada de las tres tarjetas");
            PresentationRow(vatExtraRows,"Payable","IVA propio estimado a pagar",result?.Iva,taxes.SelectMany(x=>new[]{x.Uuid,x.IdDocumento}));
            PresentationRow(vatExtraRows,"Favor","Saldo a favor estimado",result?.SaldoFavorIva,taxes.SelectMany(x=>new[]{x.Uuid,x.IdDocumento}));
        }
        else
        {
            // The worker count is the number of distinct Trabajador values among the payroll
            // items.
            Text(compact,data==null?"Trabajadores: pendiente":$"Trabajadores observados: {payrollItems.Select(x=>x.Trabajador).Distinct().Count()}",13);
            PresentationRow(compact,"Wages","Sueldos XML",data==null?null:Precarga601Data.Suma(payrollItems.Select(x=>x.Sueldos)),Pre601PayrollSources.Ids(payrollItems,"Wages"),"Percepciones.TotalSueldos por FechaPago; faltante conserva Pendiente");
            // Only items in the "Salarios" group feed this sum, so assimilated withholding is kept
            // out of it.
            PresentationRow(compact,"Salary","ISR retenido en nomina (captura)",data==null?null:Precarga601Data.Suma(payrollItems.Where(x=>x.Grupo=="Salarios").Select(x=>x.Isr)),Pre601PayrollSources.Ids(payrollItems,"Salary"),"Deduccion 002; no se acredita contra ISR propio");
            PresentationRow(compact,"Taxable","Percepciones gravadas",data==null?null:Precarga601Data.Suma(payrollItems.Select(x=>x.Gravado)),Pre601PayrollSources.Ids(payrollItems,"Taxable"));
            PresentationRow(compact,"Exempt","Percepciones exentas",data==null?null:Precarga601Data.Suma(payrollItems.Select(x=>x.Exento)),Pre601PayrollSources.Ids(payrollItems,"Exempt"));
            PresentationRow(compact,"Payable","ISR retenido por salarios",result?.IsrSalarios,Pre601PayrollSources.Ids(payrollItems,"Payable"),"Deducción 002; no se acredita contra ISR propio");
            // The assimilated row is added only when at least one item belongs to "Asimilados".
            // Otherwise it is omitted instead of showing null.
            if(payrollItems.Any(x=>x.Grupo=="Asimilados"))PresentationRow(compact,"Assimilated","ISR retenido por asimilados · separado",result?.IsrAsimilados,Pre601PayrollSources.Ids(payrollItems,"Assimilated"));
        }
        // This runs on every path, including the summary path above, after the rows are refilled.
        RefreshRequired601();
        // On a plain refresh the tools, details and expander from the last rebuild stay in place.
        if(!conceptChanged)return;
        // The displayed concept is set only after the rows are built, so the next call for the
        // same concept takes the light refresh path.
        displayedConcept=openedConcept;
        var tools=new WrapPanel();Button(tools,"Ver más detalles",()=>advancedConcept.IsExpanded=!advancedConcept.IsExpanded);Button(tools,"Actualizar estimación",Recalculate);
        // The DIOT button exists only for IVA. Data and context are rechecked at click time,
        // because they can change after the button is created.
        if(openedConcept=="IVA")Button(tools,"Preparar DIOT",()=>{if(data!=null&&ContextMatches())DiotWindow.Show(Owner,data.Dossier);});
        conceptBody.Children.Add(tools);
        var details=new StackPanel();
        if(openedConcept=="ISR")
        {
            isrDetails.Visibility=Visibility.Visible;
            // isrExtraRows is placed in the details here, which is why the ISR rows above that
            // target it appear only in the advanced section.
            details.Children.Add(isrExtraRows);
            details.Children.Add(new Expander{Header="Antecedentes, coeficiente, revisión y cálculo completo",Content=isr,IsExpanded=true});
            details.Children.Add(new Expander{Header="Ingresos acumulados, confirmación, ajustes y notas de crédito",Content=income,IsExpanded=true});
        }
        else if(openedConcept=="IVA")
        {
            vatDetails.Visibility=Visibility.Visible;
            details.Children.Add(new Expander{Header="Bases por tasa y ajustes IVA",Content=vatExtraRows,IsExpanded=true});
            details.Children.Add(new Expander{Header="Ajustes, revisión, bases e incidencias IVA",Content=vat,IsExpanded=true});
            details.Children.Add(new Expander{Header="Pagos por FechaPago, parcialidades, monedas e impuestos",Content=payments,IsExpanded=true});
        }
        else details.Children.Add(payroll);
        // openedConcept is not null here, because the null case returned above. The code is
        // captured for the expander handlers.
        var code=openedConcept!;
        // expandedConcepts keeps the expansion state per code across rebuilds. If ISR is expanded,
        // then IVA is opened and ISR opened again, the new expander starts expanded.
        advancedConcept=new Expander{Header="Detalles avanzados · "+conceptTitle.Text,Content=details,IsExpanded=expandedConcepts.Contains(code),Margin=new Thickness(0,3,0,5)};
        advancedConcept.Expanded+=(_,_)=>expandedConcepts.Add(code);advancedConcept.Collapsed+=(_,_)=>expandedConcepts.Remove(code);
        conceptBody.Children.Add(advancedConcept);
        // This note is the final child of every rebuilt concept body.
        Text(conceptBody,"Precarga revisable. XML locales no confirman vigencia, cancelación ni cobertura SAT.",12);
    }
}
}
