/*
 * Builds two layouts of the preload view for the current tax profile and switches between them: a
 * compact summary with quick controls, and a detail layout with ISR, IVA and payroll cards. The
 * summary hides the numeric month box behind a Spanish month picker, and the two stay in step in
 * both directions. OpenProfileDetails records where each shared control sits, builds the detail
 * layout on first use, and afterwards only moves the same controls back into it.
 * CloseProfileDetails puts them back into the recorded summary slots. Both layouts reuse the same
 * control instances, and a WPF element can have only one parent, so every move detaches a control
 * before attaching it elsewhere.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;
namespace ControlCfdiFiscal;
public sealed partial class PreloadAdditionalView : UserControl{
/// <summary>
/// Fills the summary's quick area and appends it to top. It must run before OpenProfileDetails,
/// because that method records summary positions from the tree built here.
/// </summary>
void BuildProfileSummaryQuick(Panel top){
essentialExpander.IsExpanded=false;
// The picker is added to the same panel as the hidden month box, so it takes that box's place
// visually while month.Text remains the value the rest of the view reads.
var monthHost=(Panel)month.Parent;
month.Visibility=Visibility.Collapsed;
profileMonth=new ComboBox{MinWidth=105,FontSize=13,MinHeight=25,Margin=new Thickness(5,0,0,0)};
// DateTimeFormat.MonthNames has thirteen entries, the last one empty, so Take(12) keeps only real
// months; picker index 0 is January.
foreach(var name in System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12))profileMonth.Items.Add(System.Globalization.CultureInfo.GetCultureInfo("es-MX").TextInfo.ToTitleCase(name));
PreloadViewport.Name(profileMonth,"Mes","Month");monthHost.Children.Add(profileMonth);
// profileSyncing is set while SyncProfileMonth changes the selection, so a change that came from
// the text is not written back into the text.
profileMonth.SelectionChanged+=(_,_)=>{if(!profileSyncing&&profileMonth.SelectedIndex>=0)month.Text=(profileMonth.SelectedIndex+1).ToString();};
month.TextChanged+=(_,_)=>{SyncProfileMonth();};
SyncProfileMonth();
switch(profile){case PreloadProfile.ResicoPf:case PreloadProfile.ResicoPm:
var line=new WrapPanel();profileQuick.Children.Add(line);Button(line,"RESICO P.F.",()=>SelectSibling?.Invoke(PreloadProfile.ResicoPf));Button(line,"RESICO P.M.",()=>SelectSibling?.Invoke(PreloadProfile.ResicoPm));break;}
if(profile==PreloadProfile.Platform625){Choice(essential,"PlatformRfcRegistered","RFC comunicado a la plataforma",["Sí","No"]);var row=new WrapPanel();profileQuick.Children.Add(row);foreach(var item in new[]{("PlatformActivity","Actividad"),("PlatformMode","Pago ISR"),("PlatformVatMode","Pago IVA"),("PlatformDeposit","Cuenta 2026"),("PlatformRfcRegistered","RFC comunicado")}){var key=item.Item1;var box=choices[key];var shell=(FrameworkElement)box.Parent;RentalDetach(box);RentalDetach(shell);var s=new StackPanel{Margin=new Thickness(0,1,8,1)};s.Children.Add(Text(item.Item2,12));box.MinWidth=140;box.Width=140;box.MaxWidth=140;if(key=="PlatformActivity")box.ItemTemplate=new DataTemplate{VisualTree=new FrameworkElementFactory(typeof(TextBlock))};if(key=="PlatformActivity")box.ItemTemplate.VisualTree.SetBinding(TextBlock.TextProperty,new Binding{Converter=new ProfileActivityLabel()});s.Children.Add(box);row.Children.Add(s);}platformRetentionsButton=Button(profileQuick,"Consultar retenciones por mes",PlatformRetentionsByMonth);}
profileQuick.Children.Add(profile switch{PreloadProfile.ResicoPf=>Text("ISR mensual sobre ingresos cobrados, sin deducir gastos. Retenciones documentadas; elegibilidad externa."),PreloadProfile.ResicoPm=>Text("ISR acumulado de flujo al 30%, sin coeficiente. Gastos pagados candidatos; procedencia por revisar."),PreloadProfile.Pf612=>Text("ISR acumulado con tarifa publicada del ejercicio. Deducciones candidatas; procedencia por revisar."),_=>Text("Plataformas: mensual por actividad. Mixto AE pendiente; definitivo referencia opcional externo.")});
profileQuick.Children.Add(profileHint);top.Children.Add(profileQuick);
var state=setting;setting=true;xmlMode.IsChecked=true;setting=state;}
/// <summary>
/// Maps the month text to a picker index. For example, "3" becomes index 2, while "13", "0" or
/// non-numeric text becomes -1, which clears the selection.
/// </summary>
void SyncProfileMonth(){if(profileMonth is null)return;profileSyncing=true;try{profileMonth.SelectedIndex=int.TryParse(month.Text,out var n)&&n>=1&&n<=12?n-1:-1;}finally{profileSyncing=false;}}
/// <summary>
/// Manual edits are blocked only while a capture and context exist and XML mode is active. In that
/// case the status line explains why and the caller gets false.
/// </summary>
bool ProfileManualAllowed(){if(capture is null||context is null||!ActiveXml)return true;status.Text="Desmarca Usar XML en detalles para editar importes o aplicar ajustes. Las capturas se conservan.";return false;}
/// <summary>
/// These controls appear in both layouts; their slots are recorded and restored when switching.
/// </summary>
IEnumerable<FrameworkElement> ProfileShared()=>[contextRow,actionRow,reportOptions,cancelPanel,status,tabs,xmlMode,ivaXmlMode,payrollXmlMode,essentialExpander,manualExpander,profileQuick];
void OpenProfileDetails(string code="ISR"){
// A second open would overwrite the saved summary state with detail-layout values, so it is
// ignored.
if(profileDetailsOpen)return;
profileConcept=code;
profileSummaryRoot=(FrameworkElement)Content;
profileSummarySlots.Clear();
// Positions are taken before BuildProfileDetails or RentalRestore moves anything, so they describe
// the summary layout.
foreach(var item in ProfileShared()){var s=RentalPosition(item);if(s is not null)profileSummarySlots.Add(s);}
profileSummaryTab=((TabItem)tabs.Items[0]).Content;
profileSummaryHeader=((TabItem)tabs.Items[0]).Header;
profileSummaryIndex=tabs.SelectedIndex;
profileSummaryHeight=tabs.MinHeight;
profileDetailsOpen=true;
// On first open the detail tree is built, which moves the shared controls, and their new positions
// are recorded as the detail slots. On later opens the summary items are detached first so
// RentalRestore can reattach them to their detail parents.
if(profileDetailRoot is null){BuildProfileDetails();profileDetailRoot=(FrameworkElement)Content;profileDetailsTab=((TabItem)tabs.Items[0]).Content;foreach(var item in ProfileShared()){var s=RentalPosition(item);if(s is not null)profileDetailSlots.Add(s);}}
else{foreach(var slot in profileSummarySlots)RentalDetach(slot.Item);RentalRestore(profileDetailSlots);((TabItem)tabs.Items[0]).Content=profileDetailsTab;((TabItem)tabs.Items[0]).Header="Capturas y opciones";tabs.MinHeight=280;Content=profileDetailRoot;}
// The first tab holds captures and options in the detail layout, so it is selected before the
// values are refreshed.
tabs.SelectedIndex=0;Sync();RefreshProfileAuto();RefreshProfileDetails();}
void CloseProfileDetails(){
if(!profileDetailsOpen)return;
// Controls go back to their summary parents before the summary root becomes Content again, so that
// root is complete when shown.
RentalRestore(profileSummarySlots);
((TabItem)tabs.Items[0]).Content=profileSummaryTab;
((TabItem)tabs.Items[0]).Header=profileSummaryHeader;
tabs.SelectedIndex=profileSummaryIndex;
tabs.MinHeight=profileSummaryHeight;
profileDetailsOpen=false;
Content=profileSummaryRoot;
Refresh();}
void BuildProfileDetails(){
// In a DockPanel the last child fills the leftover space. Here that is the scrolling card column,
// added after the top strip.
var detail=new DockPanel{Margin=new Thickness(7),Background=Brushes.White};
var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);detail.Children.Add(top);
top.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(26,66,96)),Padding=new Thickness(8,4,8,4),Child=new TextBlock{Text="Precarga fiscal · "+PreloadContext.Label(profile),Foreground=Brushes.White,FontSize=14}});
foreach(var item in new FrameworkElement[]{contextRow,actionRow,reportOptions,cancelPanel}){RentalDetach(item);top.Children.Add(item);}
// The button is docked right before status is added, so status, as the last child, takes the
// remaining width.
var statusLine=new DockPanel();RentalDetach(status);DockPanel.SetDock(Button(statusLine,"Ver detalles",()=>Details("Estado y avisos de precarga",AllDetails())),Dock.Right);statusLine.Children.Add(status);top.Children.Add(statusLine);
var left=new StackPanel();detail.Children.Add(new ScrollViewer{Content=left,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
profileReturnButton=Button(left,"Volver al resumen",CloseProfileDetails);
foreach(var item in new FrameworkElement[]{xmlMode,ivaXmlMode,payrollXmlMode,profileQuick}){RentalDetach(item);left.Children.Add(item);}
var rows=new StackPanel();profileDetailBody=rows;left.Children.Add(rows);
// Three cards are built, one per code, each stored in profilePanels under its code. The ISR rows
// depend on the profile: RESICO P.M. and 612 show accumulated income, deductions, PTU, losses,
// basis and previous payments, while RESICO P.F. shows a rate row instead.
foreach(var code in new[]{"ISR","IVA","NOMINA"}){var title=code=="ISR"?profile switch{PreloadProfile.ResicoPf=>"ISR pago mensual · RESICO P.F.",PreloadProfile.ResicoPm=>"ISR pago provisional · RESICO P.M.",PreloadProfile.Pf612=>"ISR pago provisional · Actividad empresarial y profesional",_=>"ISR mensual · Plataformas tecnológicas"}:code=="IVA"?"IVA del mes":"ISR retenido por salarios";var card=RentalCard(title,out _);profilePanels[code]=card.Board;rows.Children.Add(card.Board);if(code=="ISR"){ProfileAddRow(card.Panel,"IsrIncome",profile is PreloadProfile.ResicoPm or PreloadProfile.Pf612?"Ingresos cobrados acumulados, sin IVA":"Ingresos cobrados del mes, sin IVA",true,"IncomeOverride");
if(profile is PreloadProfile.ResicoPm or PreloadProfile.Pf612){ProfileAddRow(card.Panel,"IsrDeductions","(-) Deducciones acumuladas candidatas / total revisado",true,"DeductionOverride");ProfileAddRow(card.Panel,"PayrollDeduction","Nómina candidata incluida en deducciones",true);ProfileAddRow(card.Panel,"Ptu","(-) PTU pagada acumulada",false,"Ptu");ProfileAddRow(card.Panel,"Losses","(-) Pérdida actualizada aplicada",false,"Losses");
ProfileAddRow(card.Panel,"IsrBasis","Base gravable acumulada");}
if(profile==PreloadProfile.ResicoPf)ProfileAddRow(card.Panel,"Rate","Tasa RESICO sobre toda la base");
ProfileAddRow(card.Panel,"IsrCaused",profile==PreloadProfile.ResicoPm?"ISR al 30%":profile==PreloadProfile.ResicoPf?"ISR determinado":profile==PreloadProfile.Pf612?"ISR según tarifa acumulada publicada":"ISR por actividad del ejercicio");
ProfileAddRow(card.Panel,"IsrHeld","(-) ISR propio retenido efectivo",true,profile==PreloadProfile.ResicoPm?"OwnWithholding":"WithholdingOverride");
if(profile is PreloadProfile.ResicoPm or PreloadProfile.Pf612)ProfileAddRow(card.Panel,"Previous","(-) Pagos provisionales anteriores enterados",false,"Previous");
ProfileAddRow(card.Panel,"IsrPay","ISR a cargo",false,null,true);}
else if(code=="IVA"){ProfileAddRow(card.Panel,"VatBasis16","Valor de actos cobrados al 16%",true);ProfileAddRow(card.Panel,"VatOutput","IVA trasladado considerado",true,"VatOutputOverride");ProfileAddRow(card.Panel,"VatPaidBasis16","Actos pagados candidatos al 16%",true);ProfileAddRow(card.Panel,"VatInput","IVA potencialmente acreditable considerado",true,"VatInputOverride");ProfileAddRow(card.Panel,"CashVat","IVA recibido en efectivo (informativo)",true);ProfileAddRow(card.Panel,"VatClientRetention","(-) IVA retenido efectivo por clientes / plataforma",true,"VatWithheldOverride");ProfileAddRow(card.Panel,"VatCreditApplied","(-) Saldo IVA anterior declarado aplicado");ProfileAddRow(card.Panel,"VatPay","IVA a cargo",false,null,true);ProfileAddRow(card.Panel,"VatFavor","Saldo a favor separado");
// Only cash entries for the context period are listed, one row per tax line. The id set passed
// along is built from every cash entry's source and invoice UUIDs.
Button(card.Panel,"Ver bases, tasas y retenciones XML",()=>{if(paper is not null)Table("IVA documental por fuente",paper.Cash.Where(c=>c.Period==context!.Taxpayer.Period).SelectMany(c=>c.Taxes.Select(t=>new{c.SourceUuid,c.InvoiceUuid,c.Direction,c.Source,t.Kind,t.Code,t.Factor,t.Rate,t.Basis,t.Amount,cash=c.ExpenseCandidate,c.VatComplete})),paper.Cash.SelectMany(c=>new[]{c.SourceUuid,c.InvoiceUuid}));});
// The DIOT window opens only when document data is loaded and Matches() holds.
Button(card.Panel,"Preparar DIOT",()=>{if(paper is not null&&Matches())DiotWindow.Show(Window.GetWindow(this),paper.Dossier);});}
else{ProfileAddRow(card.Panel,"PayrollWorkers","Trabajadores distintos en CFDI cargados");ProfileAddRow(card.Panel,"PayrollCfdiCount","CFDI nómina del periodo",true);ProfileAddRow(card.Panel,"PayrollGross","Pagos de sueldos y asimilados (gravado + exento)",true);ProfileAddRow(card.Panel,"PayrollExemptConsidered","Pagos exentos",true);ProfileAddRow(card.Panel,"PayrollSalaryIsr","ISR retenido por salarios considerado",true,"PayrollSalaryIsr");ProfileAddRow(card.Panel,"PayrollAssimilatedIsr","ISR retenido por asimilados · separado",true,"PayrollAssimilatedIsr");ProfileAddRow(card.Panel,"PayrollPay","ISR retenido por salarios",false,null,true);Button(card.Panel,"Ver trabajadores y CFDI",()=>{if(paper is not null){var rows=paper.Payroll.Where(r=>r.Date is null||r.Date.Value.Month==context!.Taxpayer.Month);Table("Nómina emitida por FechaPago",rows,rows.Select(r=>r.Uuid));}});
// Identities are limited to the UUIDs of the same payroll rows selected by the date rule.
Button(card.Panel,"Ver identidad / CURP en XML",()=>{if(paper is not null){var ids=paper.Payroll.Where(r=>r.Date is null||r.Date.Value.Month==context!.Taxpayer.Month).Select(r=>r.Uuid).ToHashSet();Table("Identidad de trabajadores en XML",paper.PayrollIdentities().Where(r=>ids.Contains(r.Uuid)),ids);}});}
// Each card gets an empty footer text, stored in profileFeet under the card's code.
var foot=Text("");profileFeet[code]=foot;card.Panel.Children.Add(foot);}
// The tabs control is moved out of its summary place and nested inside an expander at the end of
// the card column, with both expanders as its first tab's content.
RentalDetach(essentialExpander);RentalDetach(manualExpander);var right=new StackPanel();right.Children.Add(essentialExpander);right.Children.Add(manualExpander);essentialExpander.IsExpanded=false;((TabItem)tabs.Items[0]).Header="Capturas y opciones";((TabItem)tabs.Items[0]).Content=new ScrollViewer{Content=right,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};RentalDetach(tabs);
tabs.MinHeight=280;rows.Children.Add(new Expander{Header="Capturas, ajustes y documentos del periodo",Content=tabs,IsExpanded=false,Margin=new Thickness(0,6,0,3)});Content=PreloadViewport.Wrap(detail);}}
