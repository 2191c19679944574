/*
 * Builds the ISR and IVA input controls of the 601 preload view and keeps them in step with the
 * loaded year and period captures. CreateInputs lays out the fields through NewField and AddField.
 * Those register each TextBox in the fields dictionary, send text changes to FieldChanged and send
 * focus loss to LogField. The shared setting flag marks writes made by code, so handlers skip them
 * instead of treating them as user edits. User actions first pass CanMutateCapture601, then update
 * the capture, set manualChanged, resync the checkboxes and call Recalculate.
 */
namespace ControlCfdiFiscal;
using ControlCfdiFiscal.Core;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

public sealed partial class PrecargaFiscalView:UserControl
{
void CreateInputs()
{
    // The first child of context must be a WrapPanel; any other element type makes this cast
    // throw.
    var contextPanel=(WrapPanel)context.Children[0];
    // NewField already registers "Coef" in fields with the default width and tooltip; the next two
    // lines override both for the compact context bar.
    var contextCoefficient=NewField("Coef","Coeficiente de utilidad, proporción hasta 4 decimales");
    contextCoefficient.Width=85;
    contextCoefficient.ToolTip=WrappedTip("Proporción con punto decimal, hasta 4 decimales: 0.1000 equivale a 10%. 0000 se interpreta como cero. Usa el coeficiente real; año y referencia son informativos y opcionales.");
    AddContext(contextPanel,"Coef. ISR",contextCoefficient);
    Button(contextPanel,"Origen (opcional)",Open601Origin);
    Text(isr,"ISR PM · régimen general 601 · 2025/2026",17);
    Text(isr,"Elige carpeta XML y captura el coeficiente. El modo XML muestra una estimación con supuestos, acumulada de enero al mes. En detalles puedes desmarcarlo y usar antecedentes manuales.",12);
    isr.Children.Add(isrMissing);isr.Children.Add(isrXmlMode);
    isrDetails.Children.Add(new Expander{Header="Supuestos, procedencia y cobertura",
        Content=new StackPanel(),Tag="ISR explicación"});
    var details=new WrapPanel();
    // Toggles the extra ISR details panel between visible and collapsed.
    Button(details,"Ver más detalles",()=>isrDetails.Visibility=isrDetails.Visibility==Visibility.Visible
        ?Visibility.Collapsed:Visibility.Visible);
    Button(details,"Ver incidencias ISR",()=>
    {
        // Before any data is loaded the button does nothing.
        if (data is not null) ShowTable("Bloqueos ISR acumulado",Precarga601Scope.OwnIsrBlocks(data));
    });
    isr.Children.Add(details);
    AddField(isrDetails,"CoefYear","Ejercicio de origen (opcional, informativo)",false);
    AddField(isrDetails,"CoefSource","Referencia de origen (opcional, informativa)",false);
    var optional=new[]{("Ptu","PTU efectivamente pagada en el ejercicio"),
        ("Advances","Anticipos a socios art. 94 fracción II acumulados"),("Losses","Pérdidas actualizadas aplicadas"),
        ("Previous","Pagos provisionales anteriores del ejercicio"),("Art54","ISR propio retenido art. 54 acreditable"),
        ("OtherIsr","Otros créditos ISR propios sustentados")};
    // Every optional ISR amount gets a No aplica button, while the informative year, reference and
    // evidence fields do not.
    foreach(var o in optional) AddField(isrDetails,o.Item1,o.Item2,true);
    Text(isrDetails,"Pagos anteriores: captura propia; referencia opcional; una estimación anterior nunca se registra automáticamente como pago efectuado.",11);
    AddField(isrDetails,"Evidence","Notas / referencias ISR (opcional)",false);
    isr.Children.Add(isrDetails);
    Button(isr,"Actualizar estimación y resumen",Recalculate);
    isr.Children.Add(isrResult);
    AddField(vatDetails,"VatAdjustment","Ajuste al IVA acreditable candidato (puede disminuir)",true);
    AddField(vatDetails,"VatCharges","Otros cargos IVA revisados",true);
    AddField(vatDetails,"VatCredits","Otros créditos IVA / saldo anterior sustentado",true);
    AddField(vatDetails,"EvidenceIva","Notas / referencias IVA (opcional)",false);
    Text(vatDetails,"Si faltan conjuntos XML completos, No aplica es una declaración expresa, no una inferencia de cero. No sustituye documentos incompletos ni resuelve bloqueos.",11);
    foreach(var declaration in new[]{("NoVatOut","Sin IVA trasladado"),("NoVatCredit","Sin IVA acreditable"),
            ("NoVatClient","Sin retenciones IVA de clientes"),("NoVatSupplier","Sin retenciones IVA a proveedores")})
    {
        var key=declaration.Item1;
        var row=new WrapPanel();Text(row,declaration.Item2,13);
        Button(row,"No aplica",()=>DeclareNoVat(key));vatDetails.Children.Add(row);
    }
}
TextBox NewField(string key,string label)
{
    // Free-text keys (Evidence, EvidenceIva, CoefSource) get a wide box and 4000 characters;
    // numeric keys get 140 pixels and 40 characters.
    var box=new TextBox{Width=key is "Evidence" or "EvidenceIva" or "CoefSource"?370:140,
        Margin=new Thickness(5,4,0,4),MinHeight=25,MaxLength=key is "Evidence" or "EvidenceIva" or "CoefSource"?4000:40
        ,Tag=label,ToolTip=WrappedTip("Punto decimal, sin separadores de miles. Vacío es dato faltante.")};
    // Assigning by key means a second field with the same key replaces the first in fields.
    PreloadViewport.Name(box,label,key);fields[key]=box;
    box.TextChanged+=(_,_)=>FieldChanged(key);
    box.LostKeyboardFocus+=(_,_)=>LogField(key);
    return box;
}
void AddField(Panel panel,string key,string label,bool allowNoApply)
{
    var row=new WrapPanel();
    row.Children.Add(new TextBlock{Text=label,Width=330,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center});
    row.Children.Add(NewField(key,label));
    if(allowNoApply)PreloadViewport.Name(Button(row,"No aplica",()=>SetNoApply(key)),"No aplica: "+label,null);
    panel.Children.Add(row);
}
void FieldChanged(string key)
{
    // When a year capture is loaded and CanMutateCapture601(0) refuses, the edit is not stored or
    // recalculated.
    if(!setting&&yearCapture is not null&&!CanMutateCapture601(0)) return;
    // In ISR XML mode the capture keys are rewritten from the stored values, so a typed value is
    // discarded rather than saved.
    if(!setting&&PeriodCapture?.IsrXmlMode==true&&Precarga601IsrMode.CaptureKeys.Contains(key))
    {SyncIsrInputs();return;}
    // A manual edit stops the key from counting as an XML-mode default, which changes the origin
    // that LogField records.
    if(!setting&&Precarga601IsrMode.CaptureKeys.Contains(key))PeriodCapture?.IsrDefaultFields.Remove(key);
    if(!setting&&PeriodCapture?.VatXmlMode==true&&Precarga601VatMode.CaptureKeys.Contains(key)){SyncVatInputs();return;}
    if(!setting&&Precarga601VatMode.CaptureKeys.Contains(key))PeriodCapture?.VatDefaultFields.Remove(key);
    // Writes made by the Sync methods and SetNoApply stop here so they are not stored again or
    // marked as manual changes.
    if(setting)return;
    manualChanged=true;
    if(yearCapture is not null&&PeriodCapture is not null)
    {
        if(Precarga601Workflow.AnnualKeys.Contains(key))
        {
            // Annual keys live on the year capture. A new Coef clears the ISR review of every
            // month, because each month depends on it.
            yearCapture.AnnualFields[key]=fields[key].Text;
            if(key=="Coef")foreach(var month in yearCapture.Periods.Values)month.IsrReviewed=false;
        }
        else PeriodCapture.Fields[key]=fields[key].Text;
        // Typing a value withdraws any earlier No aplica confirmation for that field.
        PeriodCapture.NoApply.Remove(key);
        // Vat* keys and EvidenceIva invalidate the IVA review. CoefYear and CoefSource are
        // informative and invalidate nothing. Any other key, including Evidence, invalidates the
        // ISR review.
        if(key.StartsWith("Vat")||key=="EvidenceIva")PeriodCapture.VatReviewed=false;
        else if(key is not("CoefYear"or"CoefSource"))PeriodCapture.IsrReviewed=false;
        SyncReviews();
    }
    // Recalculate runs even when no capture is loaded.
    Recalculate();
}
void LogField(string key)
{
    if(setting||yearCapture is null||PeriodCapture is null)return;
    // Fields controlled by an XML mode are never logged as user history.
    if(PeriodCapture.IsrXmlMode==true&&Precarga601IsrMode.CaptureKeys.Contains(key))return;
    if(PeriodCapture.VatXmlMode==true&&Precarga601VatMode.CaptureKeys.Contains(key))return;
    // data is assumed loaded whenever both captures exist.
    var currentPeriod=data!.Dossier.Profile.Period;
    var last=yearCapture.History.LastOrDefault(x=>x.Field==key&&x.Period==currentPeriod);
    // Origin precedence is No aplica first, then XML-mode default, then manual capture.
    var origin=PeriodCapture.NoApply.Contains(key)?"No aplica confirmado":
        PeriodCapture.VatDefaultFields.Contains(key)||PeriodCapture.IsrDefaultFields.Contains(key)?
            "Predeterminado del modo XML":"Captura manual";
    // Skips logging when the last entry for this field and period has the same value and origin,
    // or when nothing was logged before and the box is blank.
    if((last?.Value==fields[key].Text&&last.Origin==origin)||(last is null&&string.IsNullOrWhiteSpace(fields[key].Text)))return;
    if(!CanMutateCapture601(0))return;
    // The reason comes from the matching notes field. For example, a change to VatCharges is
    // logged with the EvidenceIva text, and the Coef keys use CoefSource instead.
    var reason=key.StartsWith("Vat")||key=="EvidenceIva"?fields["EvidenceIva"].Text:fields["Evidence"].Text;
    Precarga601Workflow.Log(yearCapture,PeriodCapture.Month,key,fields[key].Text,origin,
        key is "Coef" or "CoefYear" or "CoefSource"?fields["CoefSource"].Text:reason);
}
void SetNoApply(string key)
{
    if(PeriodCapture is null||yearCapture is null){status.Text="Carga las fuentes antes de confirmar No aplica.";return;}
    if((PeriodCapture.IsrXmlMode==true&&Precarga601IsrMode.CaptureKeys.Contains(key))
        ||(PeriodCapture.VatXmlMode==true&&Precarga601VatMode.CaptureKeys.Contains(key)))return;
    if(!CanMutateCapture601(1))return;
    // The "0" is written while setting is true so FieldChanged ignores it; otherwise it would
    // remove the key from NoApply again.
    setting=true;fields[key].Text="0";setting=false;PeriodCapture.Fields[key]="0";
    PeriodCapture.VatDefaultFields.Remove(key);PeriodCapture.IsrDefaultFields.Remove(key);PeriodCapture.NoApply.Add(key);
    // Keys starting with "Vat" reset the IVA review; all others reset the ISR review.
    if(key.StartsWith("Vat"))PeriodCapture.VatReviewed=false;else PeriodCapture.IsrReviewed=false;
    Precarga601Workflow.Log(yearCapture,PeriodCapture.Month,key,"0","No aplica confirmado","Declaración expresa del usuario; no equivalente a campo vacío.");
    manualChanged=true;SyncReviews();Recalculate();
}
void DeclareNoVat(string key)
{
    if(data is null||yearCapture is null||PeriodCapture is null)return;
    // Maps each declaration to a flow side and type; the default arm covers NoVatSupplier and any
    // other key.
    var (side,type)=key switch{"NoVatOut"=>("Emitido","Traslado"),"NoVatCredit"=>("Recibido","Traslado"),
        "NoVatClient"=>("Emitido","Retención"),_=>("Recibido","Retención")};
    // The declaration is refused if any non-exempt row of that side and type exists. Rows whose
    // factor is Exento alone do not block it.
    if(data.Flujo.Any(x=>x.Sentido==side&&x.Tipo==type&&x.Factor!="Exento"))
    {
        status.Text="Hay renglones XML de este concepto: no se sustituyen importes ni conversiones desconocidas por cero.";return;
    }
    if(!CanMutateCapture601(1))return;
    // The declaration key goes into NoApply without touching any text field.
    PeriodCapture.NoApply.Add(key);PeriodCapture.VatReviewed=false;
    Precarga601Workflow.Log(yearCapture,PeriodCapture.Month,key,"0","Ausencia declarada por usuario",
        "Sin renglones del concepto en las fuentes cargadas; cobertura fiscal pendiente de revisión.");
    manualChanged=true;SyncReviews();Recalculate();
}
void SyncReviews()
{
    if(PeriodCapture is null)return;
    // The previous flag is restored rather than cleared, so a call made while setting is already
    // true keeps it true. The mode and review checkbox handlers return early while it is set.
    var wasSetting=setting;setting=true;
    reviewed.IsChecked=PeriodCapture.IsrReviewed;
    vatReviewed.IsChecked=PeriodCapture.VatReviewed;
    payrollReviewed.IsChecked=PeriodCapture.PayrollReviewed;noPayroll.IsChecked=PeriodCapture.NoPayroll;
    // A null mode compares unequal to true, so an undecided mode shows as unchecked.
    vatXmlMode.IsChecked=PeriodCapture.VatXmlMode==true;
    isrXmlMode.IsChecked=PeriodCapture.IsrXmlMode==true;
    payrollXmlMode.IsChecked=PeriodCapture.PayrollXmlMode;setting=wasSetting;
    SyncVatInputs();SyncIsrInputs();SyncGuided601();
}
void SyncVatInputs()
{
    if(PeriodCapture is null)return;
    var wasSetting=setting;setting=true;
    try
    {
        var xml=PeriodCapture.VatXmlMode==true;
        // In XML mode, adjustment keys show "0". Every other key shows its stored value, or an
        // empty box when none is stored.
        foreach(var key in Precarga601VatMode.CaptureKeys)
            fields[key].Text=xml&&Precarga601VatMode.AdjustmentKeys.Contains(key)?"0"
                :PeriodCapture.Fields.GetValueOrDefault(key,"");
        vatDetails.IsEnabled=!xml;
        vatReviewed.Visibility=xml?Visibility.Collapsed:Visibility.Visible;
    }finally{setting=wasSetting;}
}
void SyncIsrInputs()
{
    if(PeriodCapture is null)return;
    var wasSetting=setting;setting=true;
    try
    {
        var xml=PeriodCapture.IsrXmlMode==true;
        foreach(var key in Precarga601IsrMode.CaptureKeys)
        {
            fields[key].Text=xml&&Precarga601IsrMode.AdjustmentKeys.Contains(key)?"0"
                :PeriodCapture.Fields.GetValueOrDefault(key,"");
            // Disables the field's direct parent. For fields built by AddField that is the whole
            // row, including its No aplica button.
            if(fields[key].Parent is Panel panel)panel.IsEnabled=!xml;
        }
        reviewed.Visibility=xml?Visibility.Collapsed:Visibility.Visible;
    }finally{setting=wasSetting;}
}
void IsrModeChanged()
{
    if(setting||data is null||yearCapture is null||PeriodCapture is null)return;
    var enabled=isrXmlMode.IsChecked==true;
    // A stored null mode differs from an unchecked box, so the first unchecking still calls Select
    // with false.
    if(PeriodCapture.IsrXmlMode==enabled)return;
    if(!CanMutateCapture601(1))return;
    Precarga601IsrMode.Select(yearCapture,PeriodCapture.Month,enabled);
    manualChanged=true;SyncReviews();Recalculate();
}
void VatModeChanged()
{
    if(setting||data is null||yearCapture is null||PeriodCapture is null)return;
    var enabled=vatXmlMode.IsChecked==true;
    if(PeriodCapture.VatXmlMode==enabled)return;
    if(!CanMutateCapture601(1))return;
    Precarga601VatMode.Select(yearCapture,PeriodCapture.Month,enabled);
    // Leaving VAT XML mode reveals vatDetails so the manual IVA amounts can be entered.
    manualChanged=true;SyncReviews();if(!enabled)vatDetails.Visibility=Visibility.Visible;Recalculate();
}
void ReviewChanged(string concept)
{
    if(setting||data is null||yearCapture is null||PeriodCapture is null)return;
    if(!CanMutateCapture601(1))return;
    // Any concept other than ISR, IVA or Nómina is treated as the no-payroll toggle, which also
    // clears the payroll review.
    if(concept=="ISR")PeriodCapture.IsrReviewed=reviewed.IsChecked==true;
    else if(concept=="IVA")PeriodCapture.VatReviewed=vatReviewed.IsChecked==true;
    else if(concept=="Nómina")PeriodCapture.PayrollReviewed=payrollReviewed.IsChecked==true;
    else{PeriodCapture.NoPayroll=noPayroll.IsChecked==true;PeriodCapture.PayrollReviewed=false;}
    // The new checkbox state is logged as its bool text, True or False.
    Precarga601Workflow.Log(yearCapture,PeriodCapture.Month,"Revisión "+concept,
        concept=="ISR"?PeriodCapture.IsrReviewed.ToString():concept=="IVA"?PeriodCapture.VatReviewed.ToString()
            :concept=="Nómina"?PeriodCapture.PayrollReviewed.ToString():PeriodCapture.NoPayroll.ToString(),
        "Confirmación por concepto","No elimina ni omite incidencias bloqueantes.");
    manualChanged=true;SyncReviews();Recalculate();
}
void ConfirmIncome()
{
    ConfirmGuidedIncome601();
}
static string? AskText(Window owner,string title,string label)
{
    var panel=new StackPanel{Margin=new Thickness(15)};Text(panel,label,13);
    var text=new TextBox{MinHeight=70,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,MaxLength=4000};
    panel.Children.Add(text);
    var window=new Window{Owner=owner,Title=title,Width=540,Height=220,Content=panel,
        WindowStartupLocation=WindowStartupLocation.CenterOwner};
    var buttons=new WrapPanel();
    // Setting DialogResult closes the modal window, so Aceptar only closes once some non-blank
    // text was typed.
    Button(buttons,"Aceptar",()=>{if(!string.IsNullOrWhiteSpace(text.Text))window.DialogResult=true;});
    Button(buttons,"Cancelar",()=>window.Close());
    panel.Children.Add(buttons);
    // Returns the trimmed text after Aceptar, and null after Cancelar or closing the window.
    return window.ShowDialog()==true?text.Text.Trim():null;
}
void ConfirmNoIncome()
{
    if(data is null||yearCapture is null||PeriodCapture is null)return;
    // Refused whenever XmlMonth finds XML income for the month.
    if(Precarga601GuidedIncome.XmlMonth(data) is not null)
    {status.Text="Hay ingresos XML del mes; no pueden sustituirse por cero.";return;}
    if(!CanMutateCapture601(1))return;
    // Switches ISR to manual mode and records an ISR.MonthIncome edit with an empty string and the
    // flag true.
    PeriodCapture.IsrXmlMode=false;
    PeriodCapture.ConceptEdits["ISR.MonthIncome"]=new Pre601ConceptEdit("",true);
    // Both the ISR review and the income confirmation are cleared, so each must be confirmed
    // again.
    PeriodCapture.IsrReviewed=false;PeriodCapture.IncomeConfirmed=false;
    manualChanged=true;SyncReviews();Recalculate();
}
}
