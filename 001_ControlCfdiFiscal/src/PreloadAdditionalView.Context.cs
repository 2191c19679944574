/*
 * Drives the context side of the preload view: it builds the inputs for each profile, turns the
 * RFC, year and month boxes into a validated PreloadContext, reads a source folder on a background
 * task, and copies the captured period back into the controls before recalculating. Load and
 * SetDataForVerification both assign context, data and capture together and then call Sync and
 * Calculate(true), while ContextChanged reuses the loaded dossier when only the month moves. The
 * setting flag silences change handlers while Sync or MakeManual write to controls, and dirty
 * marks capture changes that are not yet saved. Calculate rebuilds paper only when asked to or
 * when it is absent, then replaces result and the status text.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;


public sealed partial class PreloadAdditionalView:UserControl
{
    /// <summary>
    /// The string keys passed here are the same keys Sync looks up in the period's field and choice
    /// dictionaries, so renaming a key leaves its stored value unread.
    /// </summary>
    void ConfigureInputs()
    {
        Field(manual,"Evidence","Notas / referencias (opcional)","Fecha, antecedente y referencia documental. No introducir credenciales. Se conserva separado del XML.");
        Choice(essential,"PayrollApplies","Nómina emitida en este mes",["Sí","No"]);
            Field(manual,"PayrollSalaryIsr","ISR salarios (fila de nómina)","");Field(manual,"PayrollAssimilatedIsr","ISR asimilados (fila de nómina)","");
        // Rental options are global for the fiscal year; when a period has no stored value, Sync
        // defaults RentalFrequency and VatFrequency to Mensual and RentalLastAnnual to No.
        if(profile==PreloadProfile.Rental606)
        {
            essential.Children.Add(Text("Opciones globales para todas las rentas del ejercicio. El uso IVA se declara aquí; no hay catálogo por inmueble. Reales requiere total manual revisado, sin sumar automáticamente todos los gastos XML.",12));
            Choice(essential,"RentalMethod","Deducción ISR global del ejercicio",["35%","Reales"]);Choice(essential,"RentalVatType","Uso global para IVA de las rentas",["Gravada","Habitación exenta","Mixta"]);
            Choice(manual,"RentalFrequency","Frecuencia ISR",["Mensual","Trimestral"]);Choice(manual,"VatFrequency","Frecuencia IVA (independiente ISR)",["Mensual","Trimestral"]);Field(manual,"Predial","Predial pagado deducible del periodo","");Field(manual,"RentalRealDeduction","Total real MANUAL revisado: reemplaza XML","");
            Field(manual,"VatDirectTaxed","IVA directo a actividad gravada (neto elegible)","");Field(manual,"VatCommon","IVA común procedente antes de proporción","");
            Choice(manual,"RentalLastAnnual","Último periodo: cálculo anualizado",["No","Sí"]);
            // Each tuple gives the capture key in Item1 and the visible label in Item2, so the
            // four annual fields share one Field call.
            foreach(var f in new[]{("AnnualIncome","Ingreso anual sin IVA"),("AnnualDeductions","Deducción anual autorizada"),("AnnualWithheld","Retención ISR anual efectiva"),("AnnualPrevious","Pagos provisionales anuales reales")})Field(manual,f.Item1,f.Item2,"");
        }
        // The platform choices appear only for this profile, and the Mixto AE option stays
        // selectable even though the notice above says this cut does not calculate it.
        if(profile==PreloadProfile.Platform625)
        {
            essential.Children.Add(Text("Mixto AE queda PENDIENTE: requiere clasificación e integración externa confiable. Este corte no calcula esa modalidad.",12));
            Choice(essential,"PlatformMode","Modalidad ISR plataformas",["Provisional exclusivo","Definitivo","Mixto AE"]);Choice(essential,"PlatformVatMode","Modalidad IVA plataformas",["Ordinario","Definitivo"]);Choice(essential,"PlatformDeposit","Depósito 2026: país de cuenta",["México","Extranjero"]);
            Choice(manual,"PlatformActivity","Actividad sin detalles / adicionales",["01","04","05"]);
            manual.Children.Add(Text("01 transporte/entregas · 04 hospedaje · 05 bienes/otros. El lector distingue los seis tipos XML.",13));
            Choice(manual,"PlatformDirectVat","IVA cobros directos ADICIONALES",["16%","0%","Exento"]);
        }
        // The key stays IncomeOverride for every profile; only the label changes, to cumulative
        // for Pf612 and ResicoPm and to period income otherwise.
        Field(manual,"IncomeOverride",profile is PreloadProfile.Pf612 or PreloadProfile.ResicoPm?"Ingreso cobrado acumulado (reemplazo total)":"Ingreso cobrado del periodo ISR (reemplazo)","");
        Field(manual,"ExtraIncome",profile==PreloadProfile.Platform625?"Cobros directos ADICIONALES a XML":"Ingreso adicional / ajuste firmado","");
        // Deduction, PTU, loss and previous-payment inputs exist only for Pf612 and ResicoPm, so
        // other profiles never store these keys through this view.
        if(profile is PreloadProfile.Pf612 or PreloadProfile.ResicoPm)
        {
            Field(manual,"DeductionOverride","Deducción acumulada total (incluye nómina/activos)","");Field(manual,"DeductionAdjustment","Ajuste adicional deducción firmado","");Field(manual,"InvestmentDeduction","Deducción fiscal inversiones adicional","");Field(manual,"PayrollDeduction","Nómina adicional no incluida en XML","");
            Choice(manual,"PayrollExemptFactor","Factor deducible exento nómina externo",["47%","53%"]);
            Field(manual,"Ptu","PTU pagada acumulada, una vez","");Field(manual,"Losses","Pérdida anterior actualizada disponible","");Field(manual,"Previous","Pagos provisionales anteriores ENTERADOS","");
        }
        // RESICO P.M. has no total withholding replacement. Its own-withholding field below
        // is relabelled instead.
        if(profile!=PreloadProfile.ResicoPm)Field(manual,"WithholdingOverride","ISR retenido propio total (reemplazo)","");
        // For ResicoPm this same key carries the own art.54 ISR, because that profile gets no
        // WithholdingOverride field.
        Field(manual,"OwnWithholding",profile==PreloadProfile.ResicoPm?"ISR propio art.54 efectivo capturado":"ISR retenido adicional sustentado","");
        Field(manual,"VatOutputOverride","IVA trasladado periodo IVA (reemplazo)","");Field(manual,"VatInputOverride","IVA acreditable periodo IVA (reemplazo)","");Field(manual,"VatWithheldOverride","IVA retenido clientes (reemplazo)","");Field(manual,"VatAdjustment","Ajuste IVA acreditable firmado","");Field(manual,"VatCharges","Otros cargos IVA sustentados","");
        Choice(manual,"VatConsolidated","IVA consolidado completo de este RFC",["Sí","No"]);
        manual.Children.Add(Text("Responsable IVA: control compartido por los cinco perfiles nuevos, por RFC/ejercicio. 601 conserva su expediente independiente. Rectificación solo sin aplicaciones de saldos; se conserva historial.",12));
        // This local panel is new, and only this method sees it; the action buttons go into it,
        // and it is appended at the end of the manual panel.
        var actions=new WrapPanel();manual.Children.Add(actions);
            Button(actions,"Registrar ajuste",Adjustment);Button(actions,"Ver / anular ajustes",Adjustments);Button(actions,"Fecha real PUE / excluir fuente",SourceDecision);Button(actions,"Saldo IVA declarado",VatCredit);
        // The excess-deductions action is added only for Rental606.
        if(profile==PreloadProfile.Rental606)Button(actions,"Exceso deducciones 606",RentalExcess);
        Button(actions,"Elegir / rectificar responsable IVA",ClaimOwner);
    }
    /// <summary>
    /// A non-integer year or month throws ArgumentException, and Validate runs before the context
    /// is returned; ContextChanged and Load both catch ArgumentException and keep the loaded
    /// dossier.
    /// </summary>
    PreloadContext ReadContext()
    {
        if(!int.TryParse(year.Text,out var ejercicio)||!int.TryParse(month.Text,out var mes))throw new ArgumentException("Ejercicio y mes deben ser enteros.");
        var next=new PreloadContext(new TaxpayerProfile(rfc.Text.Trim(),PreloadContext.Kind(profile),ejercicio,mes),profile);next.Validate();return next;
    }
    /// <summary>
    /// Returns true only when a context is loaded and the boxes still show its trimmed RFC, year
    /// and month; for example, typing month 4 while month 3 is loaded gives false, and callers then
    /// disable the tabs.
    /// </summary>
    bool Matches()=>context is not null&&rfc.Text.Trim()==context.Taxpayer.Rfc&&int.TryParse(year.Text,out var y)&&y==context.Taxpayer.Year&&int.TryParse(month.Text,out var m)&&m==context.Taxpayer.Month;
    /// <summary>
    /// Rental606 refreshes its own auto and approved detail views and returns, so
    /// RefreshProfileAuto runs only for the other profiles.
    /// </summary>
    void RefreshDetailAvailability()
    {
        if(profile==PreloadProfile.Rental606){RefreshRentalAuto();RefreshRentalApproved();return;}
        RefreshProfileAuto();
    }
    /// <summary>
    /// RefreshRequiredInputs runs even during Sync or a load; the rest returns early so that
    /// programmatic edits and unloaded states do not rebuild anything.
    /// </summary>
    void ContextChanged()
    {
        RefreshRequiredInputs();
        if(setting||IsBusy||context is null||data is null||capture is null)return;
        try
        {
            var next=ReadContext();
            // When only the month changes, the dossier is rebuilt for the new month with copies of
            // the same documents, outcomes and audit lists, and the year-wide capture and
            // retentions are kept.
            if(next.Taxpayer.Rfc==context.Taxpayer.Rfc&&next.Taxpayer.Year==context.Taxpayer.Year&&next.Taxpayer.Month!=context.Taxpayer.Month)
            {
                var dossier=new Dossier{Profile=next.Taxpayer};dossier.Documents.AddRange(data.Dossier.Documents);dossier.Outcomes.AddRange(data.Dossier.Outcomes);dossier.Audit.AddRange(data.Dossier.Audit);
                // Sync must come before Calculate so that the controls show the new month's stored
                // captures rather than the previous month's.
                context=next;data=new PreloadFolderData(dossier,data.Retentions);Sync();stateTaxes.Sync();Calculate(true);   // same monthly evidence, isolated month capture
            }
            tabs.IsEnabled=Matches();RefreshDetailAvailability();
            // contextHadMismatch lets a return to the loaded context restore the last calculation
            // status once, instead of leaving the mismatch message on screen.
            if(Matches()&&contextHadMismatch){status.Text=lastCalculationStatus.Length>0?lastCalculationStatus:"Cálculo pendiente; revisa datos y fuentes en Ver detalles.";contextHadMismatch=false;}
            if(!Matches()){contextHadMismatch=true;status.Text="Contexto modificado: carga carpeta del nuevo RFC/ejercicio; expediente anterior conservado.";}
        }
        catch(ArgumentException){contextHadMismatch=true;tabs.IsEnabled=false;RefreshDetailAvailability();status.Text="RFC/ejercicio/mes pendiente o inválido; expediente cargado conservado.";}
    }
    /// <summary>
    /// Nothing is assigned to context, data or capture until the read succeeds, so cancelling or a
    /// caught failure leaves the previous dossier in place.
    /// </summary>
    async Task Load()
    {
        if(IsBusy)return;
        try
        {
            var next=ReadContext();
            // When a local session supplies a folder, the dialog is skipped.
            string? selectedFolder=LocalQaSession.Current?.Folder();
            if(selectedFolder is null)
            {
                var d=new OpenFolderDialog{Title="XML y retenciones del RFC: incluye facturas previas pagadas en periodo"};
                if(d.ShowDialog(Owner)!=true)return;
                selectedFolder=d.FolderName;
            }
            // Moving to another RFC or year first asks CanClose, and a false answer aborts before
            // any state changes; a change of month alone does not ask.
            if(context is not null&&(context.Taxpayer.Rfc!=next.Taxpayer.Rfc||context.Taxpayer.Year!=next.Taxpayer.Year)&&!CanClose())return;
            if(!LicensingAccess.EnsureWork(Owner,next.Taxpayer.Rfc))return;
            // Falls back to "De un mes"; Sync maps that exact text to index 0 and any other text
            // to index 1.
            var selectedLoadMode=xmlLoadMode.SelectedItem?.ToString()??"De un mes";
            // Inputs, tabs and actions are disabled while reading, and the finally block
            // re-enables them on every exit path.
            cancellation=new();RefreshDetailAvailability();cancelPanel.Visibility=Visibility.Visible;actions.IsEnabled=false;contextRow.IsEnabled=false;tabs.IsEnabled=false;status.Text="Leyendo y deduplicando XML/retenciones; no accede al SAT.";
            var token=cancellation.Token;
            // The folder is read off the UI thread with the cancellation token; a cancel raises
            // OperationCanceledException, which is caught below.
            var folderData=await Task.Run(()=>PreloadFolderReader.Read(selectedFolder,next,token),token);
            // Catches a cancel that arrives after the read finished but before the results are
            // applied.
            token.ThrowIfCancellationRequested();
            // The capture holds the whole year with one period per month, so it is reused for the
            // same RFC and year and is otherwise loaded from the store.
            var nextCapture=context!=null&&context.Taxpayer.Rfc==next.Taxpayer.Rfc&&context.Taxpayer.Year==next.Taxpayer.Year&&capture!=null?capture:store.Load(next);
            ObserveSources(folderData);
            context=next;
            data=folderData;
            capture=nextCapture;
            stateTaxes.Sync();
            // The chosen load mode is stored on the month's period, so Sync shows it again later.
            capture.Period(next.Taxpayer.Month).XmlLoadMode=selectedLoadMode;
            verification=false;   // this is the real loaded period, never a verification snapshot
            // Recalculates with rebuild so paper reflects the new folder, then marks the
            // expediente as unsaved.
            Sync();Calculate(true);dirty=true;
        }
        catch(OperationCanceledException){status.Text="Lectura cancelada; expediente anterior conservado.";}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException or JsonException){status.Text=ex.Message;}
        finally{cancellation?.Dispose();cancellation=null;cancelPanel.Visibility=Visibility.Collapsed;actions.IsEnabled=true;contextRow.IsEnabled=true;tabs.IsEnabled=Matches();RefreshDetailAvailability();}
    }
    void Sync()
    {
        if(capture is null||context is null)return;
        // While setting is true, ContextChanged and ModeChanged return early, and finally resets
        // it even when a control write throws.
        setting=true;
        try
        {
            var period=capture.Period(context.Taxpayer.Month);
            rfc.Text=context.Taxpayer.Rfc;year.Text=context.Taxpayer.Year.ToString();month.Text=context.Taxpayer.Month.ToString();
            xmlLoadMode.SelectedIndex=period.XmlLoadMode=="De un mes"?0:1;
            foreach(var(key,box)in fields)box.Text=period.Fields.GetValueOrDefault(key,"");
            foreach(var(key,box)in choices)
            {
                // A missing key gets its default: for example, an absent VatFrequency becomes
                // Mensual, and an absent unknown key becomes "" and maps to index 0.
                var value=period.Choices.GetValueOrDefault(key,key is "RentalFrequency" or "VatFrequency"?"Mensual":key=="RentalLastAnnual"?"No":"");
                // A stored value that is not among the options gives IndexOf -1, so the selection
                // falls back to the first option.
                box.SelectedIndex=value.Length==0?0:box.Items.IndexOf(value);if(box.SelectedIndex<0)box.SelectedIndex=0;
            }
            xmlMode.IsChecked=period.IsXml("ISR");ivaXmlMode.IsChecked=period.IsXml("IVA");payrollXmlMode.IsChecked=period.XmlMode;
        }
        finally{setting=false;}
    }
    string ActiveConcept=>profile==PreloadProfile.Rental606?rentalConcept:profileConcept;
    /// <summary>
    /// With nothing loaded this is true, so fields are treated as XML-driven until a capture
    /// exists.
    /// </summary>
    bool ActiveXml=>context is null||capture is null||capture.Period(context.Taxpayer.Month).IsXml(ActiveConcept);
    /// <summary>
    /// Evidence follows the active concept, and every other key maps to its concept through
    /// PreloadCaptureWorkflow.FieldConcept.
    /// </summary>
    bool FieldIsXml(string key)=>key=="Evidence"?ActiveXml:context is null||capture is null||capture.Period(context.Taxpayer.Month).IsXml(PreloadCaptureWorkflow.FieldConcept(key));
    void MakeManual(string? concept=null)
    {
        if(capture is null||context is null)return;
        var target=concept??ActiveConcept;
        // NOMINA is never switched to manual here.
        if(target=="NOMINA")return;
        PreloadCaptureWorkflow.Mode(capture,context.Taxpayer.Month,false,target);
        // The IVA concept unchecks the IVA box, and any other concept unchecks the ISR box;
        // setting stops ModeChanged from reacting to this write.
        setting=true;(target=="IVA"?ivaXmlMode:xmlMode).IsChecked=false;setting=false;
    }
    void ModeChanged(string concept)
    {
        // Mode changes are ignored unless the boxes match the loaded context, so a half-edited RFC
        // or month cannot change another period's mode.
        if(setting||IsBusy||capture is null||context is null||!Matches())return;
        var box=concept=="IVA"?ivaXmlMode:concept=="NOMINA"?payrollXmlMode:xmlMode;
        var xml=box.IsChecked==true;
        // The notice appears only when switching to XML and only when NeedsModeNotice asks for it;
        // existing captures stay stored.
        if(xml&&PreloadCaptureWorkflow.NeedsModeNotice(capture,context.Taxpayer.Month))LocalQaSession.Notice(Owner,"El modo XML omite capturas y ajustes de "+concept+" sin borrarlos. El otro impuesto conserva su modo.","Cambio de modo "+concept);
        Mutation(()=>PreloadCaptureWorkflow.Mode(capture,context.Taxpayer.Month,xml,concept));
    }
    void Calculate(bool rebuild)
    {
        if(capture is null||context is null||data is null)return;
        // When the control is loaded and licensing would need a prompt, this returns with the
        // trial message, leaving result unchanged.
        if(IsLoaded&&!LicensingAccess.CanContinueWithoutPrompt(context.Taxpayer.Rfc)){status.Text="La prueba terminó. Tus archivos exportados siguen disponibles.";return;}
        try
        {
            // InitializeNew may change TextContractsVersion, so the version before and after is
            // compared to decide whether the capture became dirty.
            var priorContracts=capture.TextContractsVersion;PreloadTextContracts.InitializeNew(capture,context.Taxpayer.Month);
            if(priorContracts!=capture.TextContractsVersion)dirty=true;
            // The VAT owner is refreshed only for real loads, never for verification data; when it
            // changes, Sync shows the new values.
            if(!verification&&store.RefreshVatOwner(context,capture)){dirty=true;Sync();}
            // Without rebuild, the existing paper is reused and only the rules are recalculated.
            if(rebuild||paper is null)paper=PreloadPaperBuilder.Build(context,data.Dossier,capture,data.Retentions);
            SyncPayrollPresence();
            var period=capture.Period(context.Taxpayer.Month);
            if(period.SourceFingerprint!=paper.Fingerprint)
            {
                // An empty stored fingerprint means the period was never reviewed; any other
                // mismatch means the sources changed, and the reviews are cleared below.
                sourceReviewNotice=period.SourceFingerprint.Length==0?"Periodo sin revisión anterior de estas fuentes.":"Se retiró la revisión porque cambió la huella de XML o decisiones de fuente. Las capturas se conservan.";
                period.Reviews.Clear();
                // The 5,000-event cap must not erase durable source-change
                // evidence between CFDI and other-retention domains on every
                // rebuild. Saving the exact fingerprint in the period is the
                // idempotent marker; while history has room a domain-scoped
                // event is also appended.
                if(capture.History.Count<5000)PreloadCaptureWorkflow.Log(capture,context.Taxpayer.Month,"Fuentes",paper.Fingerprint,"XML y decisiones; revisión invalidada si cambió","");else sourceReviewNotice+=" Historial de5,000eventos conservado íntegro; la nueva huella se guarda en el periodo. Guarda el expediente.";
                // Storing the current fingerprint means later calculations over the same sources
                // skip this block and keep their reviews.
                period.SourceFingerprint=paper.Fingerprint;dirty=true;
            }
            // Single needs exactly one ISR, one NOMINA and one IVA concept. For example, an ISR
            // payable, a NOMINA payable with confirmed absence, a null IVA payable and no
            // text-contract changes give "ISR: estimado · sueldos: ausencia confirmada · IVA:
            // pendiente · Ver detalles."
            result=PreloadProfileRules.Calculate(paper,capture);ReviewTextContracts(false);status.Text=lastCalculationStatus="ISR: "+(result.Concepts.Single(c=>c.Code=="ISR").Payable.HasValue?"estimado":"pendiente")+" · sueldos: "+(result.Concepts.Single(c=>c.Code=="NOMINA").Payable.HasValue?payrollPresence.ConfirmedAbsent?"ausencia confirmada":!PayrollHasEvidence()?"0 documental por confirmar":"XML":"pendiente")+" · IVA: "+(result.Concepts.Single(c=>c.Code=="IVA").Payable.HasValue?"estimado":"pendiente")+(result.TextContractChanges.Count>0?" · confirma recálculo en Ver detalles.":" · Ver detalles.");Refresh();
        }catch(Exception ex) when(ex is ArgumentException or IOException or System.Security.Cryptography.CryptographicException){result=null;status.Text=lastCalculationStatus=ex.Message;Refresh();}
    }
    void Metric(Panel body,PreloadMetric metric)
    {
        var row=new WrapPanel();
        var value=PreloadBookPresentation.MetricValue(result,context is null?null:capture?.Period(context.Taxpayer.Month),metric.Code);
        // Rate and VatCommonRatio are formatted as es-MX percentages with two decimals;
        // TariffPercent is already in percent units, so 10.5 becomes "10.5%" and 30 becomes "30%";
        // other codes go through Money.
        var text=value is null?"Sin datos":metric.Code is "Rate" or "VatCommonRatio"?value.Value.ToString("P2",CultureInfo.GetCultureInfo("es-MX")):metric.Code=="TariffPercent"?value.Value.ToString("0.##",CultureInfo.InvariantCulture)+"%":Money(value);
        row.Children.Add(Text(metric.Name+": "+text,13));
        // Uuids is one space-separated string, and empty entries are dropped before the documents
        // view opens.
        if(metric.Uuids.Length>0)Button(row,"Documentos",()=>Documents(metric.Uuids.Split(' ',StringSplitOptions.RemoveEmptyEntries),metric.Code,metric.Name,null));
        else Button(row,"Ver origen",()=>Details(metric.Name,metric.Origin+"\nDato manual/fiscal separado de XML; ver capturas y reglas."));
        body.Children.Add(row);
        body.Children.Add(Text(metric.Origin,12));
    }
    string AllDetails()
    {
        // Without a result, the current status text stands in for the concept formulas.
        var baseText=result is null?status.Text:string.Join("\n\n",result.Concepts.Select(c=>c.Name+"\n"+c.Formula+"\nPendientes: "+string.Join("; ",c.Pending)+"\nSupuestos: "+string.Join("; ",c.Assumptions)))+"\n\n"+string.Join("\n",result.Warnings)+"\nReglas: "+result.Rules;
        var issues=paper?.Issues.Select(i=>i.Uuid+" | "+i.Detail)??[];
        // Import outcomes marked Importado or Duplicado are left out, so only files that need
        // attention are listed.
        var import=data?.Dossier.Outcomes.Where(o=>o.Status is not("Importado"or"Duplicado")).Select(o=>"Importación | "+o.FileName+" | "+o.Status+" | "+o.Detail)??[];
        // When there are no paper issues and no import outcomes left, a fixed "Sin avisos
        // registrados." line is shown instead.
        return baseText+SourceChangesDetails()+"\n\nAvisos completos (UUID | archivo | motivo):\n"+(issues.Concat(import).Any()?string.Join("\n",issues.Concat(import)):"Sin avisos registrados.");
    }
    internal void SetDataForVerification(PreloadFolderData value,PreloadContext c,PreloadYearCapture y)
    {
        // Verification mode makes Calculate skip the VAT owner refresh; a later Load sets it back
        // to false, and dirty stays false because nothing was captured.
        verification=true;
        ObserveSources(value);context=c;data=value;capture=y;dirty=false;promptedContracts="";Sync();stateTaxes.Sync();Calculate(true);
    }
}
