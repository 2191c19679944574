/*
 * Handles the dialogs that add or void manual income adjustments, and the recalculation of the
 * provisional ISR and VAT estimate. AdjustIncome and ShowAdjustments change the year capture
 * through Precarga601Workflow, set manualChanged, then call SyncReviews and Recalculate.
 * Recalculate calls RecordGuidedIncome601, builds a Precarga601Inputs with Capture, runs
 * Precarga601Rules.Calculate and refreshes the view. UpdateIsrResult draws the stored inputs and
 * result as metrics. Capture reads amounts through Number, which logs parse problems into
 * captureErrors.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    /// <summary>
    /// Opens a modal dialog that adds a signed manual adjustment to nominal income. It does nothing
    /// without data or year capture, when the context does not match, while busy, or in ISR XML
    /// mode. The amount is parsed invariantly with NumberStyles.Number, so "1,500.50" reads as
    /// 1500.50, and zero or less is rejected. A decrease turns that amount into -1500.50. The
    /// permission check gets 3 when a period exists with ISR XML mode off, and 2 when there is no
    /// period. Workflow argument errors show inside the dialog.
    /// </summary>
    void AdjustIncome(bool decrease){if(data is null||yearCapture is null||!ContextMatches()||IsBusy||(PeriodCapture?.IsrXmlMode??false))return;var p=new StackPanel(){Margin=new Thickness(14)};Text(p,decrease?"Disminuir ingresos nominales":"Aumentar ingresos nominales",17);Text(p,$"Periodo {data.Dossier.Profile.Period} · XML original y ajuste se conservan por separado.",12);var amount=new TextBox(){MinHeight=28,FontSize=14};Text(p,"Cantidad positiva, MXN");p.Children.Add(amount);var extra=new StackPanel();var reason=new TextBox{MinHeight=40,MaxLength=2000,TextWrapping=TextWrapping.Wrap};var support=new TextBox{MinHeight=40,MaxLength=4000,TextWrapping=TextWrapping.Wrap};Text(extra,"Motivo (opcional)");extra.Children.Add(reason);Text(extra,"Referencia (opcional)");extra.Children.Add(support);p.Children.Add(new Expander{Header="Notas / referencias (opcional)",Content=extra,Margin=new Thickness(0,6,0,3)});var error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap};p.Children.Add(error);var w=new Window{Owner=Owner,Title="Ajuste de ingresos · captura manual",Width=530,SizeToContent=SizeToContent.Height,MaxHeight=600,Content=p,WindowStartupLocation=WindowStartupLocation.CenterOwner};var feedback=new RequiredInputFeedback();var actions=new WrapPanel{Margin=new Thickness(0,8,0,0)};p.Children.Add(actions);Button(actions,"Aplicar",()=>{try{if(!decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out var a)||a<=0){feedback.Mark(amount,true,()=>RequiredInputFeedback.Focus(amount),!string.IsNullOrWhiteSpace(amount.Text));return;}if(!CanMutateCapture601(2+(PeriodCapture?.IsrXmlMode==false?1:0))){error.Text=status.Text;return;}Precarga601Workflow.ApplyAdjustment(data,yearCapture,decrease?-a:a,reason.Text,support.Text);manualChanged=true;SyncReviews();Recalculate();w.DialogResult=true;}catch(ArgumentException ex){error.Text=ex.Message;}});Button(actions,"Cancelar",()=>w.Close());feedback.Mark(amount,true,()=>RequiredInputFeedback.Focus(amount),false);amount.TextChanged+=(_,_)=>feedback.Mark(amount,!decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out var parsed)||parsed<=0,()=>RequiredInputFeedback.Focus(amount),!string.IsNullOrWhiteSpace(amount.Text));LocalQaSession.Position(w);w.ShowDialog();}
    /// <summary>
    /// Lists the adjustments up to the profile month and shows the voided ids in the header. The
    /// action bar is docked before the grid is added, so the grid is the DockPanel's last child and
    /// fills the remaining space. Voiding needs a selected row and a non-null reason. A denied
    /// check or a successful void closes the window, so the list is not refreshed in place.
    /// Argument errors go to the main status text.
    /// </summary>
    void ShowAdjustments(){if(yearCapture is null||data is null)return;var p=new DockPanel{Margin=new Thickness(12)};var head=new StackPanel();Text(head,"Ajustes manuales: originales y anulaciones se conservan. Periodo del ajuste afecta enero al mes; no se duplica en cada mes.",13);Text(head,"Anulados: "+string.Join(", ",yearCapture.AdjustmentVoids.Select(x=>x.Id)),11);DockPanel.SetDock(head,Dock.Top);p.Children.Add(head);var grid=Grid(yearCapture.IncomeAdjustments.Where(x=>x.Month<=data.Dossier.Profile.Month));grid.MaxHeight=double.PositiveInfinity;var actions=new WrapPanel();DockPanel.SetDock(actions,Dock.Bottom);p.Children.Add(actions);p.Children.Add(grid);var w=new Window{Owner=Owner,Title="Ajustes de ingresos e historial",Width=1050,Height=550,Content=p,WindowStartupLocation=WindowStartupLocation.CenterOwner};Button(actions,"Anular seleccionado",()=>{if(grid.SelectedItem is not Pre601IncomeAdjustment selected)return;var reason=AskText(w,"Anular ajuste","Motivo obligatorio; el original permanecerá en historial:");if(reason is null)return;try{if(!CanMutateCapture601(1)){w.Close();return;}Precarga601Workflow.VoidAdjustment(yearCapture,selected.Id,reason);manualChanged=true;w.Close();SyncReviews();Recalculate();}catch(ArgumentException ex){status.Text=ex.Message;}});LocalQaSession.Position(w);w.ShowDialog();}
    /// <summary>
    /// Rebuilds the ISR panel from the stored inputs and result, and leaves it empty without data.
    /// Every expander tagged "ISR explicación" must hold a StackPanel, because its content is cast
    /// and refilled with the diagnostic details, plus the coverage grid when a result exists.
    /// </summary>
    void UpdateIsrResult(){isrResult.Children.Clear();if(data is null)return;isrMissing.Text=DiagnosticText(true);Metric(isrResult,(inputs?.UsarIsrXmlSinAjustes??false)?"Ingresos XML acumulados usados":"Ingresos nominales capturados",inputs?.NominalAcumulado,inputs?.NominalOrigen??"Pendiente",data.Ingresos.Select(x=>x.Uuid));foreach(var e in isrDetails.Children.OfType<Expander>().Where(e=>Equals(e.Tag,"ISR explicación"))){var p=(StackPanel)e.Content;p.Children.Clear();Text(p,DiagnosticDetails(true),12);if(result is not null)p.Children.Add(Grid(result.CoberturaIngresos));}
        Text(isrResult,(inputs?.UsarIsrXmlSinAjustes??false)?"Coeficiente capturado; antecedentes 0 por supuesto, sin revisión fiscal automática. Desmarca el modo XML en detalles para aplicarlos.":"Coeficiente y antecedentes manuales; no se inventan desde XML.",11);
        // While result is null, each metric gets a null value. All of them cite the UUIDs of the
        // loaded income documents.
        Metric(isrResult,"Utilidad por coeficiente",result?.Utilidad,"Nominal acumulado × coeficiente",data.Ingresos.Select(x=>x.Uuid));Metric(isrResult,"PTU aplicada",result?.PtuAplicada,"Mayo a diciembre: octavas acumuladas, hasta utilidad; antes de mayo 0 por regla",data.Ingresos.Select(x=>x.Uuid));Metric(isrResult,"Base ISR",result?.BaseIsr,"Utilidad menos PTU, anticipos y pérdidas aplicables",data.Ingresos.Select(x=>x.Uuid));Metric(isrResult,"ISR acumulado",result?.IsrAcumulado,"30%; antes de pagos y créditos propios",data.Ingresos.Select(x=>x.Uuid));Metric(isrResult,"Pago provisional estimado",result?.IsrPm,"ISR acumulado menos pagos anteriores y créditos propios. ISR de trabajadores separado",data.Ingresos.Select(x=>x.Uuid));}
    /// <summary>
    /// Returns null for an empty field without logging an error, and null plus an entry in
    /// captureErrors for text that does not parse. Only a leading sign and a decimal point are
    /// allowed, so "-1200.5" is accepted while "1,200.50" is rejected. A key missing from fields
    /// throws.
    /// </summary>
    decimal? Number(string key){var v=fields[key].Text.Trim();if(v.Length==0)return null;if(!decimal.TryParse(v,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var n)){captureErrors.Add("Importe inválido: "+fields[key].Tag+". Punto decimal, sin separadores de miles.");return null;}return n;}
    /// <summary>
    /// Clears captureErrors first, so the list holds only this capture's problems, including those
    /// that Number adds. An unreadable coefficient year leaves coefYear null and adds a message
    /// without stopping the capture. Without a period, both XML modes read as false.
    /// </summary>
    Precarga601Inputs Capture(){captureErrors.Clear();var coefYearText=fields["CoefYear"].Text.Trim();int? coefYear=null;if(coefYearText.Length>0)if(int.TryParse(coefYearText,out var cy))coefYear=cy;else captureErrors.Add("Origen del coeficiente (opcional): año capturado no interpretable. Se conserva el texto; no bloquea el cálculo preliminar.");var period=PeriodCapture;var vatMode=period?.VatXmlMode==true;var isrMode=period?.IsrXmlMode==true;
        // The nominal income comes from the guided accumulated
        // amount. It is null when there is no loaded data or year capture, and in that case the
        // origin reads as pending.
        var guided=data is not null&&yearCapture is not null?Precarga601GuidedIncome.Build(data,yearCapture):null;decimal? guidedOrManual=guided?.Accumulated;
        // "El corte manda": siempre se envían los efectivos del periodo (editados o no).
        var ptu=Effective601("ISR.PtuCapture",isrMode?0:Number("Ptu"),!isrMode);var advances=Effective601("ISR.Advances",isrMode?0:Number("Advances"),!isrMode);var losses=Effective601("ISR.Losses",isrMode?0:Number("Losses"),!isrMode);var previous=Effective601("ISR.Previous",isrMode?0:Number("Previous"),!isrMode);var art54=Effective601("ISR.Art54",isrMode?0:Number("Art54"),!isrMode);var otherIsr=Effective601("ISR.OtherIsr",isrMode?0:Number("OtherIsr"),!isrMode);
        // VAT captures follow the ISR pattern: in VAT XML mode each one is given 0 and false
        // instead of its parsed text box.
        var vatAdjustment=Effective601("IVA.VatAdjustment",vatMode?0:Number("VatAdjustment"),!vatMode);var vatCharges=Effective601("IVA.VatCharges",vatMode?0:Number("VatCharges"),!vatMode);var vatCredits=Effective601("IVA.VatCredits",vatMode?0:Number("VatCredits"),!vatMode);
        // Evidence text is dropped for whichever tax runs in XML mode.
        var isrEvidence=isrMode?"":fields["Evidence"].Text.Trim();var vatEvidence=vatMode?"":fields["EvidenceIva"].Text.Trim();
        // Texto compacto y no acumulativo: se reconstruye con la huella ACTUAL cada vez que
        // se captura (revisar/recalcular/cambio de mes).
        var guidedNote=isrMode
            ?"Estimación documental XML con supuestos; ingresos sin confirmación fiscal automática; huella "+period?.IncomeFingerprint
            :(guidedOrManual!=null?"Ingresos confirmados, huella "+period?.IncomeFingerprint+"; coeficiente: "+fields["CoefSource"].Text+"; "+isrEvidence:"");
        // Review flags are forced off in the matching XML mode, and the ISR review also needs a
        // guided accumulated amount. VAT evidence is appended only when the ISR note is not empty,
        // so with manual ISR and no accumulated amount it is not carried over. The preserved
        // capture dictionaries copy only keys present in the period's fields. Without a period,
        // the adjustment cutoff month is 0 and PayrollXmlMode defaults to true. History keeps the
        // entries whose period sorts ordinally at or before the profile period.
        return new Precarga601Inputs(guidedOrManual,Number("Coef"),coefYear,fields["CoefSource"].Text,ptu,advances,losses,previous,art54,otherIsr,vatAdjustment,vatCharges,vatCredits,guidedNote+((guidedNote.Length>0&&vatEvidence.Length>0)?"; IVA: "+vatEvidence:""),false,period?.NoPayroll??false){RevisadoIsr=isrMode?false:period?.IsrReviewed==true&&(guided?.Accumulated!=null),RevisadoIva=vatMode?false:period?.VatReviewed==true,RevisadoNomina=period?.PayrollReviewed==true,UsarIsrXmlSinAjustes=isrMode,ModoIsrOrigen=period?.IsrModeOrigin??"",RevisionManualIsrConservada=period?.IsrReviewed==true,ConfirmacionIngresosConservada=period?.IncomeConfirmed==true,NominalManualConservado=guidedOrManual,CapturasIsrConservadas=Precarga601IsrMode.CaptureKeys.Where(k=>period?.Fields.ContainsKey(k)==true).ToDictionary(k=>k,k=>period!.Fields[k]),UsarIvaXmlSinAjustes=vatMode,ModoIvaOrigen=period?.VatModeOrigin??"",RevisionManualIvaConservada=period?.VatReviewed==true,CapturasIvaConservadas=Precarga601VatMode.CaptureKeys.Where(k=>period?.Fields.ContainsKey(k)==true).ToDictionary(k=>k,k=>period!.Fields[k]),SinIvaTrasladado=period?.NoApply.Contains("NoVatOut")==true,SinIvaAcreditable=period?.NoApply.Contains("NoVatCredit")==true,SinRetencionIvaClientes=period?.NoApply.Contains("NoVatClient")==true,SinRetencionIvaProveedores=period?.NoApply.Contains("NoVatSupplier")==true,NominalXml=data is null?null:Precarga601Workflow.XmlIncome(data),NominalOrigen=guided?.Accumulated is null?"Pendiente: "+guided?.Pending:"Anterior "+guided?.PriorSource+" + XML mes + ajuste mes; originales conservados",
            AjustesIngresos=yearCapture?.IncomeAdjustments.Where(x=>x.Month<=(period?.Month??0)).ToArray()??[],AnulacionesAjustes=yearCapture?.AdjustmentVoids.ToArray()??[],HistorialCapturas=yearCapture?.History.Where(x=>string.CompareOrdinal(x.Period,data?.Dossier.Profile.Period)<=0).ToArray()??[],ConceptEdits=period?.ConceptEdits??new Dictionary<string,Pre601ConceptEdit>(),PayrollXmlMode=period?.PayrollXmlMode??true,
            PriorIncomeSource=guided?.PriorSource??"",PriorIncome=guided?.PriorEffective,MonthIncomeXml=guided?.MonthXml,MonthIncomeEffective=guided?.MonthEffective,MonthIncomeAdjustment=guided?.MonthAdjustment};}
    /// <summary>
    /// Skipped while setting is true or when there is no data. If the view is loaded and licensing
    /// refuses, only the status changes, and the previous inputs and result stay.
    /// RecordGuidedIncome601 runs before Capture, so whatever it records is in place when the
    /// inputs are read.
    /// </summary>
    void Recalculate(){if(setting||data is null)return;if(IsLoaded&&!LicensingAccess.CanContinueWithoutPrompt(data.Dossier.Profile.Rfc)){status.Text="La prueba terminó. Tus archivos exportados siguen disponibles.";return;}RecordGuidedIncome601();inputs=Capture();result=Precarga601Rules.Calculate(data,inputs);status.Text=CompactStatus();Refresh();}
}
