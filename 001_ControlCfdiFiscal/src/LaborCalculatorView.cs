/*
 * Runs a WPF calculator for Mexican labor payments, in either settlement mode or
 * periodic-perceptions mode, fixed when the control is constructed. All captured input lives as
 * text in a per-month Draft, so the controls can be torn down and rebuilt from it at any time.
 * SetContext picks or creates the draft for a (year, month) and calls Build, which creates every
 * editor and registers it by key. Each editor's change handler writes back to the draft and calls
 * Recalculate, which builds an engine input, obtains a LaborResult, adds local validation and
 * redraws the results column. The syncing flag keeps those handlers quiet while code itself writes
 * into controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Controls;
using ControlCfdiFiscal.ManualCalculators;
using ControlCfdiFiscal.Services;
using System.Windows.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace ControlCfdiFiscal;

public sealed class LaborCalculatorView : UserControl
{
 /// <summary>
 /// Chooses between BuildSettlement and BuildPerceptions, between the Settlement and Perceptions
 /// engine calls, and which labels, visibility rules and report captures apply.
 /// </summary>
 readonly bool settlement; // finiquito o percepciones
 /// <summary>
 /// Helpers that write into controls save the previous value and restore it rather than forcing
 /// false, so a write nested inside Build leaves the flag set until Build's finally block.
 /// </summary>
 bool syncing; // impedir recalcular mientras se llena UI desde defaults
 /// <summary>
 /// Assigned only by Recalculate; Results, SumGroup and ReportSnapshot read it, so they reflect the
 /// most recent recalculation.
 /// </summary>
 public LaborResult Result {get;private set;}
 /// <summary>
 /// Holds everything the user captured, keyed by the same strings the editor registries use, so
 /// Build can recreate every control with its previous value.
 /// </summary>
 sealed class Draft
 {
  /// <summary>
  /// Set by Example and cleared by any user edit; it selects the status text and is copied into the
  /// report snapshot.
  /// </summary>
  public bool Example;
  public ReportIdentity Report {get;} = new();
  public Dictionary<string,string> Values {get;}=[];
  public Dictionary<string,string> Choices {get;}=[];
  public Dictionary<string,DateTime?> Dates {get;}=[];
  public ObservableCollection<ExtraEdit> Extra {get;}=[];
  public ObservableCollection<CotisationEdit> Cotisation {get;}=[];
 }
 /// <summary>
 /// Keeps one draft per (year, month), so switching context and returning restores earlier input;
 /// Clear drops only the current key.
 /// </summary>
 readonly Dictionary<(int Year,int Month),Draft> sessions=[];
 Draft draft=new();
 /// <summary>
 /// The constructor immediately calls SetContext(2026,2), so these initial values are overwritten
 /// before any use.
 /// </summary>
 int year=2026,month=2;
 /// <summary>
 /// One row of the extra-hours grid, kept as text; Recalculate parses Fecha as yyyy-MM-dd and Horas
 /// with the invariant culture, and any row that fails marks the whole detail invalid.
 /// </summary>
 public sealed class ExtraEdit
 {
  public string Fecha{get;set;}=""; public string Horas{get;set;}="0"; public bool Descanso{get;set;} public bool Sustituto{get;set;}
 }
 /// <summary>
 /// One calendar month of the IMSS contribution grid. AutoDays and AutoMinimum remember the last
 /// values filled in automatically, so RefreshCotisation can tell whether the user has since
 /// changed Days or Minimum.
 /// </summary>
 public sealed class CotisationEdit
 {
  public int Year{get;set;} public int Month{get;set;}
  /// <summary>
  /// For example, Year 2026 and Month 2 give "2026-02"; the grid shows this column read-only.
  /// </summary>
  public string Period => $"{Year}-{Month:00}";
  public string Days{get;set;}="";
  public string AutoDays{get;set;}="";
  public string AutoMinimum{get;set;}="";
  public string Incapacity{get;set;}="0"; public string Absence{get;set;}="0"; public string Already{get;set;}="0";
  public string Uma{get;set;}=""; public string Minimum{get;set;}="";
 }
 /// <summary>
 /// These registries are cleared and refilled by every Build; Recalculate walks them to show
 /// per-field messages and highlight backgrounds.
 /// </summary>
 readonly Dictionary<string,TextBox> editors=new();
 readonly Dictionary<string,TextBlock> messages=new();
 readonly Dictionary<string,ComboBox> choices=new();
 readonly Dictionary<string,DatePicker> dates=new();
 /// <summary>
 /// Keyed by visibility group names such as "extras" or "previos", not by value keys; only
 /// UpdateVisibility reads it.
 /// </summary>
 readonly Dictionary<string,FrameworkElement> conditional=new();
 readonly StackPanel body=new(),capture=new(),results=new();
 readonly Grid columns=new();readonly Border left=new(),right=new();
 readonly TextBlock state=new();
 readonly DataGrid extraGrid=new(),cotisationGrid=new();
 /// <summary>
 /// Hooks SizeChanged to Responsive and calls SetContext, so the control has a draft, controls and
 /// a result before it is first shown.
 /// </summary>
 public LaborCalculatorView(bool isSettlement){settlement=isSettlement;FontFamily=new("Segoe UI");FontSize=15;Foreground=CalculatorTheme.Ink;CalculatorTheme.Apply(this);Content=new Border{Background=Brushes.White,BorderBrush=CalculatorTheme.Line,BorderThickness=new(0),CornerRadius=new(18),Padding=new(0,0,0,0),Child=body};SizeChanged+=(_,_)=>Responsive();SetContext(2026,2);}
 /// <summary>
 /// Reuses an existing month draft untouched; only a first visit seeds defaults. Either way the UI
 /// is rebuilt and recalculated for the chosen month.
 /// </summary>
 public void SetContext(int y,int m){year=y;month=m;
  // TryGetValue assigns draft even on a miss, so the new Draft is assigned to both the dictionary
  // and the field in the same statement.
  if(!sessions.TryGetValue((y,m), out draft!)){sessions[(y,m)]=draft=new();
   // Defaults for a month, e.g. 2026-02: payment and period end are 2026-02-28 and period start is
   // 2026-02-01. The settlement dates start empty, and D treats empty as "no date".
   var last=new DateTime(y,m,DateTime.DaysInMonth(y,m));draft.Dates["pago"]=last;draft.Dates["inicio"]=new(y,m,1);draft.Dates["fin"]=last;draft.Dates["ingreso"]=null;draft.Dates["baja"]=null;draft.Dates["despido"]=null;
   // Days default to the month length, and UMA and minimum come from the engine at the month's
   // last day. The zone choice is read here before it is filled for a new draft, which gives the
   // non-border minimum, the same as the General default set below.
   foreach(var (k,v) in new[]{
  ("sd",""),("dias",DateTime.DaysInMonth(y,m).ToString()),("jor","8"),("uma",LaborFiscalEngine.Uma(DateOnly.FromDateTime(last)).ToString(CultureInfo.InvariantCulture)),("smg",LaborFiscalEngine.Minimum(DateOnly.FromDateTime(last),S("zona")=="Frontera norte").ToString(CultureInfo.InvariantCulture)),("fi","1.0493"),("agu","15"),("pv","25"),("pv_p","25"),("pv_d","0"),("ag_d","0"),("subdias","30.4")
  })draft.Values[k]=v;
   // Keys listed in the condition start blank, so N returns null for them; every other key starts
   // at "0".
   foreach(var k in new[]{"he_h","de_d","dom_d","ptu","pun_m","asi_m","bon_m","des_m","fah_m","hab_v","hab_w","ali_v","ali_w","oes_v","oes_w","usedPV","usedAG","usedPTU","sbc","annualSalary","annualSocial","socialUsed","sdi","ultimo","dp","vp","vt","ap","otp","odd","baseVencidos","acuerdo50","priorBase","priorIsr","priorSub"})
  draft.Values[k]=k is "sbc"or"sdi"or"annualSalary"or"annualSocial"or"baseVencidos"or"acuerdo50"or"ultimo"? "" : "0";
   // Manual overrides and risk premium start blank so they reach the engine as null rather than as
   // zero.
   foreach(var k in new[]{"riesgo","isrManual","imssManualWorker","imssManualEmployer","vencidosPago","interesesPago","isrEspecialManual"})draft.Values[k]="";
   draft.Values["subOtroMes"]="0";
   // These defaults must match the option strings in Build's combo boxes, because handlers and
   // Recalculate compare choices by exact text.
   foreach(var (k,v) in new[]{("per","Mensual"),("zona","General"),("mot","Renuncia"),("con","Indeterminado"),("v20","No confirmado"),("planta","Sí"),("general","Sí"),("factorIncluye","Sí"),("mínimo","No"),("ahorroISR","Pendiente"),("ahorroIMSS","Pendiente"),("socialReq","No"),("desISR","Gravado"),("hab_s","Gravado"),("ali_s","Gravado"),("oes_s","Gravado"),("hab_especie","Especie"),("ali_especie","Especie"),("oes_especie","Especie"),("hab_req","No"),("ali_req","No"),("oes_req","No"),("comidas","3"),("otrosMes","No"),("vencidos","No")}) draft.Choices[k]=v;
   // RefreshCotisation runs last because it needs the period dates and zone already set on this
   // draft.
   foreach(var (k,v) in new[]{("modoPago","Sueldo y percepciones"),("cuotas","Calcular sobre SBC vigente"),("isrModo","Calcular"),("soloMinimo","No"),("ahorroEfectivo","Depósito al fondo"),("isrEspecialModo","Estimación art96")}) draft.Choices[k]=v;RefreshCotisation();
  } Build();Recalculate();Responsive();
 }
 static TextBlock Label(string text,double size=15,bool bold=false)=>CalculatorTheme.Label(text,size,bold);
 /// <summary>
 /// Builds a labelled text editor bound to draft.Values[key] and registers its box and message
 /// line. A primary field puts the title row above a large box; any other field places title, box
 /// and the "No aplica" button in one three-column row.
 /// </summary>
 FrameworkElement Field(string key,string label,bool primary=false)
 {
  var s=new StackPanel{Margin=new(0,0,0,10)};
  var row=new Grid();row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
  var title=Label(label,primary?14:12,primary);title.Margin=new(0,0,8,4);row.Children.Add(title);
  var box=new TextBox{Text=draft.Values.GetValueOrDefault(key,"0"),Height=primary?46:33,FontSize=primary?21:14,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Right};editors[key]=box;AutomationProperties.SetName(box,label);AutomationProperties.SetAutomationId(box,"Labor."+key);
  // Writing into box.Text raises TextChanged with syncing off, so the draft is updated and a
  // recalculation follows.
  var optional=CalculatorTheme.TextButton("No aplica",()=>{box.Text=IsMoney(key)?"0.00":"0";});optional.Height=18;optional.MinHeight=18;optional.FontSize=10;optional.Margin=new(0);
  Grid.SetColumn(optional,1);row.Children.Add(optional);
  // Title and button are removed from the first grid before being added to the new one, because a
  // WPF element can have only one parent.
  if(primary){s.Children.Add(row);s.Children.Add(box);}else{row.Children.Remove(title);row.Children.Remove(optional);var target=new Grid();target.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});target.ColumnDefinitions.Add(new(){Width=new(148)});target.ColumnDefinitions.Add(new(){Width=GridLength.Auto});target.Children.Add(title);Grid.SetColumn(box,1);target.Children.Add(box);Grid.SetColumn(optional,2);optional.Margin=new(6,0,0,0);target.Children.Add(optional);s.Children.Add(target);}
  var message=Label("",11);message.Foreground=Brushes.DarkRed;messages[key]=message;s.Children.Add(message);
  // If the stored text does not parse, it is left as typed so the invalid-amount check in
  // Recalculate can flag it.
  if(IsMoney(key)){CalculatorTheme.Money(box,primary);if(N(key) is decimal mon)box.Text=CalculatorTheme.FormatMoney(mon);} // formato persistente conserva captura al recalcular
  // On leaving the field, a valid money value is rewritten in display format and stored back into
  // the draft under syncing, so TextChanged does not fire a second save and recalculation.
  box.LostKeyboardFocus+=(_,_)=>{if(IsMoney(key)&&N(key) is decimal v){var was=syncing;syncing=true;box.Text=CalculatorTheme.FormatMoney(v);draft.Values[key]=box.Text;syncing=was;}Recalculate();};
  // Visibility is refreshed after each keystroke because several sections depend on amounts such
  // as he_h, de_d, fah_m and the benefit values.
  box.TextChanged+=(_,_)=>{if(!syncing){draft.Values[key]=box.Text;draft.Example=false;Recalculate();UpdateVisibility();}};return s;
 }
 /// <summary>
 /// Builds a labelled combo box bound to draft.Choices[key]; if the draft has no value, the first
 /// option is preselected.
 /// </summary>
 FrameworkElement Choice(string key,string label,string[] options)
 {
  var s=new StackPanel{Margin=new(0,0,0,9)};s.Children.Add(Label(label,14,true));
  var combo=new ComboBox{ItemsSource=options,SelectedItem=draft.Choices.GetValueOrDefault(key,options[0]),MinHeight=34,FontSize=14};
  choices[key]=combo;AutomationProperties.SetName(combo,label);AutomationProperties.SetAutomationId(combo,"Labor."+key);
  s.Children.Add(combo);var msg=Label("",11);msg.Foreground=Brushes.DarkRed;messages[key]=msg;s.Children.Add(msg);
  // Some choices have side effects before recalculating: zone re-derives UMA, minimum and month
  // rows; period moves the end date; payment mode can switch the IMSS mode.
  combo.SelectionChanged+=(_,_)=>{if(!syncing){draft.Choices[key]=combo.SelectedItem?.ToString()??"";draft.Example=false;
   if(key=="zona"){AutoParameters();RefreshCotisation();}
   if(key=="per")ChangePeriod();
   // Unless IMSS amounts are manual, "Solo pago adicional" forces "Estos días ya cotizados" and
   // any other mode forces "Calcular sobre SBC vigente". The combo is updated under syncing so its
   // own handler does not run.
   if(key=="modoPago"&&S("cuotas")!="Importes manuales revisados"){draft.Choices["cuotas"]=S(key)=="Solo pago adicional"?"Estos días ya cotizados":"Calcular sobre SBC vigente";if(choices.TryGetValue("cuotas",out var q)){var was=syncing;syncing=true;q.SelectedItem=S("cuotas");syncing=was;}}
   Recalculate();UpdateVisibility();}};return s;
 }
 /// <summary>
 /// Builds a labelled date picker bound to draft.Dates[key]; it gets an accessible name but no
 /// automation id.
 /// </summary>
 FrameworkElement Date(string key,string label)
 {
  var s=new StackPanel{Margin=new(0,0,0,9)};s.Children.Add(Label(label,14,true));
  var picker=new DatePicker{SelectedDate=draft.Dates.GetValueOrDefault(key),FontSize=14,MinHeight=34};
  dates[key]=picker;
  AutomationProperties.SetName(picker,label);
  s.Children.Add(picker);
  var msg=Label("",11);msg.Foreground=Brushes.DarkRed;messages[key]=msg;s.Children.Add(msg);
  // Changing the payment date replaces UMA and minimum with the engine values for that date,
  // discarding manual edits to them. Changing the start or end date rebuilds the month rows.
  picker.SelectedDateChanged+=(_,_)=>{if(!syncing){draft.Dates[key]=picker.SelectedDate;draft.Example=false;if(key=="pago")AutoParameters();if(key is "inicio"or"fin")RefreshCotisation();Recalculate();UpdateVisibility();}};return s;}
 /// <summary>
 /// Wraps the given controls in an Expander appended to the capture column.
 /// </summary>
 void Group(string title,params UIElement[] children)
 {var inner=new StackPanel{Margin=new(0,5,0,8)};foreach(var c in children)inner.Children.Add(c);capture.Children.Add(new Expander{Header=title,Content=inner,FontSize=14,Margin=new(0,3,0,8)});}
 /// <summary>
 /// Registers the element for UpdateVisibility and appends it to the capture column; the cast
 /// requires a FrameworkElement.
 /// </summary>
 void Conditional(string key,UIElement child){var f=(FrameworkElement)child;conditional[key]=f; capture.Children.Add(f);}
 /// <summary>
 /// Recreates all controls from the current draft. syncing stays true throughout so assigning
 /// initial texts and selections does not fire save or recalculate handlers, and the registries are
 /// cleared so later updates never reach controls from an earlier build.
 /// </summary>
 void Build()
 {syncing=true;try{body.Children.Clear();capture.Children.Clear();results.Children.Clear();columns.Children.Clear();editors.Clear();messages.Clear();choices.Clear();dates.Clear();conditional.Clear();
 // The heading is shown only when the control has no parent.
 if(Parent is null)body.Children.Add(Label(settlement?"Calculadora finiquito e indemnización":"Calculadora percepciones laborales",28,true));
 var top=new WrapPanel{Margin=new(0,12,0,12)};var payment=Date("pago","Fecha de pago · impuestos");payment.Width=190;payment.Margin=new(0,0,12,0);top.Children.Add(payment);
 var zone=Choice("zona","Zona de salario mínimo",["General","Frontera norte"]);zone.Width=190;top.Children.Add(zone);body.Children.Add(top);
 var tools=new WrapPanel();tools.Children.Add(CalculatorTheme.Button("Ver ejemplo",Example,false));tools.Children.Add(CalculatorTheme.Button("Limpiar",Clear,false));capture.Children.Add(tools);
 capture.Children.Add(Label(settlement?"Datos de la baja":"Percepciones del periodo",17,true));
 if(!settlement)capture.Children.Add(Choice("modoPago","Contenido de este pago",["Sueldo y percepciones","Solo pago adicional"]));
 capture.Children.Add(Field("sd","Salario diario ordinario",true));
 // Every key used by the mode-specific builders must have a draft default or a fallback in Field,
 // Choice or Date.
 if(settlement)BuildSettlement();else BuildPerceptions();
 // layout capturar/resultados
 columns.ColumnDefinitions.Clear();
 // The columns grid is reused across builds, so its definitions are cleared first to avoid piling
 // up extra columns.
 columns.ColumnDefinitions.Add(new(){Width=new(1.1,GridUnitType.Star)});columns.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
 // left and right are long-lived borders, so reassigning Child moves the freshly built panels into
 // the same layout slots.
 left.Child=capture;right.Child=results;right.VerticalAlignment=VerticalAlignment.Top;columns.Children.Add(left);columns.Children.Add(right);body.Children.Add(columns);
 state.FontSize=12;state.Foreground=CalculatorTheme.Quiet;state.Margin=new(0,8,0,0);body.Children.Add(state);
 }finally{syncing=false;}
 // Runs after syncing is released so the conditional sections match the draft just loaded.
 UpdateVisibility();
 }
 /// <summary>
 /// Adds the periodic-payroll inputs: period, days, dates and parameters, salary assumptions, IMSS
 /// mode and details, ISR options, overtime detail, perceptions, benefits in kind, and prior
 /// exemptions.
 /// </summary>
 void BuildPerceptions()
 {
  capture.Children.Add(Choice("per","Periodo de pago",["Semanal","Decenal","Quincenal","Mensual"]));
  capture.Children.Add(Field("dias","Días de sueldo pagados"));
  Group("Fechas y parámetros · revisables",Date("inicio","Inicio del periodo"),Date("fin","Fin del periodo"),Field("jor","Horas ordinarias de jornada"),Field("uma","UMA diaria"),Field("smg","Salario mínimo diario"));
  Group("Supuestos del salario",Field("fi","Factor · solo sugerencia de SBC fijo"),Choice("mínimo","Cuota diaria igual al mínimo de la zona",new[]{"No","Sí"}),
   Choice("factorIncluye","Factor ya considera aguinaldo y prima vacacional",new[]{"Sí","No"}),
   Choice("general","Gratificaciones/primas con generalidad",new[]{"Sí","No"}));
  capture.Children.Add(Choice("cuotas","IMSS de este pago",new[]{"Calcular sobre SBC vigente","Estos días ya cotizados","Importes manuales revisados"}));
  // The SBC is captured separately from the perception classification; the engine gets it as
  // ActualSbc.
  Conditional("sbcVisible",Field("sbc","SBC diario vigente · independiente",true));
  Conditional("riesgoVisible",Field("riesgo","Prima de riesgo patronal (%)"));
  var mq=new StackPanel();mq.Children.Add(Field("imssManualWorker","Cuota obrera de este pago · manual"));mq.Children.Add(Field("imssManualEmployer","Aportación patronal · manual"));Conditional("manualQuotas",mq);
  BuildCotisation();
  var prior=new StackPanel();prior.Children.Add(Field("priorBase","Gravado previo del mismo periodo"));prior.Children.Add(Field("priorIsr","ISR ya retenido del mismo periodo"));prior.Children.Add(Field("priorSub","Subsidio aplicado en ese periodo"));prior.Children.Add(Label("Se aplica una sola tarifa y subsidio acumulados. Previos en 0 son supuestos editables.",12));Conditional("priorPayroll",prior);
  // Rare calculation parameters stay still together under one disclosure.
  var advanced=new StackPanel();
  advanced.Children.Add(Choice("soloMinimo","En el mes únicamente salario mínimo",new[]{"No","Sí"}));advanced.Children.Add(Field("subOtroMes","Subsidio aplicado en otros periodos del mes"));advanced.Children.Add(Field("odd","Otras deducciones de este pago"));
  advanced.Children.Add(Choice("isrModo","Origen del ISR retenido",new[]{"Calcular","Importe manual revisado"}));
  // Registered directly rather than through Conditional because it belongs inside the advanced
  // panel, not at the top level of the capture column.
  var manIsr=Field("isrManual","ISR de este pago · manual");conditional["manualIsr"]=manIsr;advanced.Children.Add(manIsr);
  capture.Children.Add(new Expander{Header="Opciones ISR y otras deducciones",Content=advanced,FontSize=14,Margin=new(0,3,0,8)});
  capture.Children.Add(Field("he_h","Horas extra del periodo"));capture.Children.Add(Field("de_d","Descansos trabajados"));
  // extraGrid is a single instance reused across builds; it must leave its old panel before being
  // added to a new one.
  if(extraGrid.Parent is Panel oldParent)oldParent.Children.Remove(extraGrid);
  // Rebinding ItemsSource points the grid at the current month's Extra collection after a context
  // switch.
  extraGrid.ItemsSource=draft.Extra;extraGrid.AutoGenerateColumns=false;extraGrid.Columns.Clear();
extraGrid.Columns.Add(new DataGridTextColumn{Header="Fecha yyyy-MM-dd",Binding=new Binding("Fecha"),Width=130});extraGrid.Columns.Add(new DataGridTextColumn{Header="Horas extra",Binding=new Binding("Horas"),Width=85});extraGrid.Columns.Add(new DataGridCheckBoxColumn{Header="Descanso",Binding=new Binding("Descanso"),Width=75});extraGrid.Columns.Add(new DataGridCheckBoxColumn{Header="Sustituto",Binding=new Binding("Sustituto"),Width=75});
extraGrid.MaxHeight=240;extraGrid.MinHeight=100;
  extraGrid.CanUserAddRows=false;extraGrid.FontSize=13;
  // Removing before adding keeps exactly one subscription however many times Build runs.
  extraGrid.CellEditEnding-=ExtraEnding;extraGrid.CellEditEnding+=ExtraEnding;
  var extraSection=new StackPanel();
  extraSection.Children.Add(Label("Detalle por día y semana; suma las horas/descansos capturados.",12));
  extraSection.Children.Add(extraGrid);
  // A new row is dated at the period start; if the start is empty, D yields the default date and
  // the row shows 0001-01-01.
  extraSection.Children.Add(CalculatorTheme.Button("Agregar día",()=>{draft.Extra.Add(new(){Fecha=D("inicio").ToString("yyyy-MM-dd")});Recalculate();},false));
  Conditional("extras",extraSection);
  // Each of these simple amounts gets a plain Field bound to the key of the same name.
  foreach(var (k,l) in new[]{("dom_d","Domingos trabajados"),("pv_d","Prima vacacional · días de vacaciones"),("pv_p","Prima vacacional (%)"),("ag_d","Aguinaldo · días pagados"),("ptu","PTU"),("pun_m","Premio de puntualidad"),("asi_m","Premio de asistencia"),("bon_m","Bonos, comisiones y gratificaciones"),("des_m","Despensa"),("fah_m","Fondo de ahorro · patrón")})capture.Children.Add(Field(k,l));
  var saving=new StackPanel();saving.Children.Add(Choice("ahorroISR","Ahorro · requisitos ISR anuales",new[]{"Pendiente","Cumple requisitos","No cumple"}));
  saving.Children.Add(Choice("ahorroIMSS","Ahorro · depósitos iguales/hasta2 retiros",new[]{"Pendiente","Cumple requisitos","No cumple"}));
  saving.Children.Add(Choice("ahorroEfectivo","Aportación patronal de este pago",new[]{"Depósito al fondo","Entregado en efectivo"}));
  Conditional("ahorro",saving);capture.Children.Add(Choice("desISR","Despensa · naturaleza ISR",["Gravado","Previsión social"]));
  // For habitation, food and other benefits, the value field is always shown; its worker payment,
  // delivery, treatment and requirement choices sit in a group keyed "hab", "ali" or "oes" that
  // appears only when the value is positive.
  foreach(var (k,l) in new[]{("hab","Habitación"),("ali","Alimentación"),("oes","Otras prestaciones")}){capture.Children.Add(Field(k+"_v",l+" · valor"));var other=new StackPanel();other.Children.Add(Field(k+"_w","Pago del trabajador"));other.Children.Add(Choice(k+"_especie","Entrega",new[]{"Especie","Efectivo"}));other.Children.Add(Choice(k+"_s","Tratamiento ISR",new[]{"Gravado","Comedor art94","Herramienta laboral art94","Habitación art93X","Previsión social","Pendiente"}));other.Children.Add(Choice(k+"_req","Cumple requisitos del tratamiento",new[]{"No","Sí"}));if(k=="ali")other.Children.Add(Choice("comidas","Comidas proporcionadas",new[]{"1","2","3"}));Conditional(k,other);}
  Group("Exenciones usadas antes · supuesto0 editable",Field("usedPV","Prima vacacional exenta previa"),Field("usedAG","Aguinaldo exento previo"),Field("usedPTU","PTU exenta previa"));
  var social=new StackPanel();social.Children.Add(Choice("socialReq","Previsión social · cumple requisitos",new[]{"No","Sí"}));social.Children.Add(Field("annualSalary","Ingresos anuales relevantes"));social.Children.Add(Field("annualSocial","Previsión social anual sujeta al límite"));social.Children.Add(Field("socialUsed","Exención de previsión social ya usada"));Conditional("social",social);
 }
 /// <summary>
 /// Adds the termination inputs: cause, contract, dates, entitlements, pending items, article 50
 /// and integrated salary, other payments in the month, back pay, and special ISR mode.
 /// </summary>
 void BuildSettlement()
 {
  capture.Children.Add(Choice("mot","Supuesto de baja",["Renuncia","Despido justificado","Despido injustificado","Rescisión por causa del patrón"]));
  capture.Children.Add(Choice("con","Contrato",["Indeterminado","Determinado"]));
  capture.Children.Add(Date("ingreso","Fecha de ingreso"));capture.Children.Add(Date("baja","Fecha de baja"));capture.Children.Add(Field("agu","Días anuales de aguinaldo"));capture.Children.Add(Field("pv","Prima vacacional (%)"));capture.Children.Add(Field("uma","UMA diaria"));capture.Children.Add(Field("smg","Salario mínimo diario"));
  foreach(var (k,l) in new[]{("dp","Días de salario pendientes"),("vp","Vacaciones ganadas pendientes · días"),
   ("vt","Vacaciones tomadas del ciclo actual · días"),
   ("ap","Aguinaldo ya pagado este año"),("ptu","PTU pendiente"),("otp","Otros pagos pendientes"),("odd","Otras deducciones")})capture.Children.Add(Field(k,l));
  Group("Exenciones usadas antes · supuesto0 editable",Field("usedPV","Prima vacacional exenta previa"),Field("usedAG","Aguinaldo exento previo"),Field("usedPTU","PTU exenta previa"));
  capture.Children.Add(Choice("planta","Trabajador de planta · prima antigüedad",["Sí","No"]));
  capture.Children.Add(Choice("v20","Indemnización artículo 50",["No confirmado","No incluido","Incluido confirmado"]));
  // The suggestion button calls SuggestIntegrated, which fills "sdi" from daily salary, aguinaldo
  // days and vacation premium.
  var indem=new StackPanel();indem.Children.Add(Field("sdi","Salario integrado laboral art89",true));indem.Children.Add(CalculatorTheme.Button("Sugerir integrado · prestaciones fijas",SuggestIntegrated,false));indem.Children.Add(Field("ultimo","Último sueldo mensual ordinario real"));Conditional("indemnizacion",indem);
  Conditional("exacto",Field("acuerdo50","Importe artículo50 convenido/estimado · un año"));
  capture.Children.Add(Choice("otrosMes","Otros pagos en este mes",["No","Sí"]));
  var prev=new StackPanel();prev.Children.Add(Field("priorBase","Gravado previo del mes"));prev.Children.Add(Field("priorIsr","ISR ya retenido del mes"));prev.Children.Add(Field("priorSub","Subsidio ya aplicado del mes"));Conditional("previos",prev);
  capture.Children.Add(Field("subdias","Días cubiertos para subsidio · 30.4 mes completo"));
  capture.Children.Add(Choice("vencidos","Incluir salarios vencidos/intereses de este pago",["No","Sí"]));
  var v=new StackPanel();v.Children.Add(Date("despido","Fecha de despido · para sugerir importes"));v.Children.Add(Field("baseVencidos","Base diaria · sugerencia laboral"));v.Children.Add(Field("vencidosPago","Vencidos pagados · vacío: sugerencia"));v.Children.Add(Field("interesesPago","Intereses pagados · vacío: sugerencia"));v.Children.Add(Label("Importes de este pago; excluye cantidades ya pagadas. Interés sugerido simple, editable. Retención especial estimada, no impuesto anual.",12));Conditional("vencidos",v);
  capture.Children.Add(Choice("isrEspecialModo","ISR especial · separación y judicial",["Estimación art96","Importe manual revisado"]));
  Conditional("manualEspecial",Field("isrEspecialManual","ISR especial de este pago · manual"));
 }
 /// <summary>
 /// Money keys get currency formatting and "0.00" from "No aplica"; percentage and day keys such as
 /// pv, pv_p and dias are not included.
 /// </summary>
 static bool IsMoney(string key)=>key is"sd"or"ap"or"smg"or"uma"or"sbc"or"sdi"or"ptu"or"otp"or"odd"or"ultimo"or"usedPV"or"usedAG"or"pun_m"or"asi_m"or"ali_v"or"ali_w"or"bon_m"or"des_m"or"fah_m"or"hab_v"or"hab_w"or"oes_v"or"oes_w"or"usedPTU"or"annualSalary"or"annualSocial"or"baseVencidos"or"vencidosPago"or"socialUsed"or"subOtroMes"or"acuerdo50"or"priorBase"or"isrManual"or"priorIsr"or"priorSub"or"interesesPago"or"imssManualWorker"or"imssManualEmployer"or"isrEspecialManual";
 /// <summary>
 /// The recalculation is deferred through the dispatcher because CellEditEnding fires before the
 /// edited value is committed to the bound ExtraEdit.
 /// </summary>
 void ExtraEnding(object? sender,DataGridCellEditEndingEventArgs _){Dispatcher.BeginInvoke(Recalculate);}
 /// <summary>
 /// Rebuilds one contribution row per calendar segment between period start and end, carrying over
 /// rows for months that remain so user-entered incidents survive a date change.
 /// </summary>
 void RefreshCotisation()
 {
  if(settlement)return;
  // Old rows are indexed by (Year, Month) so a month that is still in range keeps its edited
  // incapacity, absence and prior-absence cells.
  var old=draft.Cotisation.ToDictionary(r=>(r.Year,r.Month));draft.Cotisation.Clear();
  foreach(var segment in LaborPayrollCalculator.CalendarSegments(D("inicio"),D("fin")))
  {
   var auto=segment.Days!.Value.ToString(CultureInfo.InvariantCulture);
   if(!old.TryGetValue((segment.Year,segment.Month),out var row))row=new(){
    Year=segment.Year,Month=segment.Month,Days=auto,Uma=segment.Uma!.Value.ToString(CultureInfo.InvariantCulture),
    Minimum=LaborFiscalEngine.Minimum(new DateOnly(segment.Year,segment.Month,1),S("zona")=="Frontera norte").ToString(CultureInfo.InvariantCulture)};
   // Days follows the new automatic count only if it still equals the previous automatic value or
   // none existed. For example, AutoDays "28", Days "28" and a new segment of 15 give Days "15",
   // but a typed "20" is kept.
   if(row.Days==row.AutoDays||row.AutoDays.Length==0)row.Days=auto;row.AutoDays=auto;
   var autoMinimum=LaborFiscalEngine.Minimum(new DateOnly(segment.Year,segment.Month,1),S("zona")=="Frontera norte").ToString(CultureInfo.InvariantCulture);
   // Minimum follows the same keep-if-edited rule, recomputed for the current zone; Uma is filled
   // only when the row is first created.
   if(row.Minimum==row.AutoMinimum||row.AutoMinimum.Length==0)row.Minimum=autoMinimum;row.AutoMinimum=autoMinimum;
   draft.Cotisation.Add(row);
  }
 }
 /// <summary>
 /// Configures the reused contribution grid and wraps it, an explanatory note and the SBC
 /// suggestion button in an Expander registered as "cotisationVisible".
 /// </summary>
 void BuildCotisation()
 {
  if(cotisationGrid.Parent is Panel oldParent)oldParent.Children.Remove(cotisationGrid);
  cotisationGrid.ItemsSource=draft.Cotisation;cotisationGrid.AutoGenerateColumns=false;cotisationGrid.Columns.Clear();
  cotisationGrid.CanUserAddRows=false;cotisationGrid.FontSize=13;
  cotisationGrid.MinHeight=65;cotisationGrid.MaxHeight=130;
  // Columns are bound by property name, so renaming a CotisationEdit property breaks its column
  // silently.
  foreach(var (header,binding,width) in new[]{
   ("Mes","Period",65.0),("Días","Days",48.0),("Inc.","Incapacity",45.0),("Aus.","Absence",45.0),
   ("Aus. prev.","Already",60.0),("UMA","Uma",70.0),("Mínimo","Minimum",75.0)})
   cotisationGrid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(binding),Width=width,IsReadOnly=binding=="Period"});
  cotisationGrid.CellEditEnding-=CotisationEnding;cotisationGrid.CellEditEnding+=CotisationEnding;
  var section=new StackPanel();
  section.Children.Add(Label("Días afiliados inferidos por inicio/fin, editables. Incapacidades, ausencias y ausencias ya aplicadas en 0 son supuestos editables. UMA por mes de cotización, no por fecha de pago.",12));
  section.Children.Add(cotisationGrid);
  section.Children.Add(CalculatorTheme.Button("Sugerir SBC fijo · salario × factor",()=>{
   // Needs both salary and factor to parse and rejects a salary at or below zero or a factor below
   // 1. For example, 450 × 1.0493 = 472.185 is passed through C and stored as the SBC.
   if(N("sd")is not decimal a||N("fi")is not decimal f)return;
   if(a<=0||f<1){state.Text="Revisa salario y factor para sugerir SBC fijo.";return;}
   Set("sbc",LaborFiscalEngine.C(a*f).ToString(CultureInfo.InvariantCulture));Recalculate();
   state.Text="SBC fijo sugerido; revisar prestaciones y registro vigente. No añade variables de este pago.";
  },false));
  var expander=new Expander{Header="Días e incidencias IMSS · detalles",Content=section,FontSize=14,Margin=new(0,3,0,8)};
  conditional["cotisationVisible"]=expander;capture.Children.Add(expander);
 }
 /// <summary>
 /// Deferred like ExtraEnding so the edited cell is committed first; it also clears the example
 /// flag.
 /// </summary>
 void CotisationEnding(object? sender,DataGridCellEditEndingEventArgs _)
 {Dispatcher.BeginInvoke(()=>{draft.Example=false;Recalculate();});}
 /// <summary>
 /// Converts grid rows to engine segments; any cell that does not parse becomes null through
 /// ParseCell.
 /// </summary>
 IReadOnlyList<SalarySegment> ActiveCotisation()=>draft.Cotisation.Select(r=>new SalarySegment(r.Year,r.Month,ParseCell(r.Days),ParseCell(r.Incapacity),ParseCell(r.Absence),ParseCell(r.Already),ParseCell(r.Uma),ParseCell(r.Minimum))).ToArray();
 /// <summary>
 /// Yes matches only the exact text "Sí"; S returns an empty string for an absent choice.
 /// </summary>
 bool Yes(string key)=>draft.Choices.GetValueOrDefault(key)=="Sí";string S(string key)=>draft.Choices.GetValueOrDefault(key,"");
 /// <summary>
 /// A missing or empty date becomes default(DateOnly), which the rest of the class treats as "no
 /// date".
 /// </summary>
 DateOnly D(string key){var d=draft.Dates.GetValueOrDefault(key);return d is null?default:DateOnly.FromDateTime(d.Value);} 
 /// <summary>
 /// Strips $, % and spaces, then accepts plain digits or comma groups of three, with up to six
 /// decimals and at most 1,000,000,000. "$1,500.50" gives 1500.50; "1,50", "-5" and an empty string
 /// give null.
 /// </summary>
 decimal? N(string key){var t=draft.Values.GetValueOrDefault(key,"").Trim().Replace("$","").Replace("%","").Replace(" ","");if(t=="")return null;if(!System.Text.RegularExpressions.Regex.IsMatch(t,@"^(?:\d+|\d{1,3}(?:,\d{3})+)(?:\.\d{1,6})?$")||!decimal.TryParse(t,NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands,CultureInfo.InvariantCulture,out var v)||v>1000000000m)return null;return v;}
 /// <summary>
 /// Z turns blank or invalid text into 0; the invalid-text check in Recalculate still flags
 /// non-empty values that fail to parse.
 /// </summary>
 decimal Z(string key)=>N(key)??0;
 /// <summary>
 /// Moves the period end to match the chosen period: monthly ends on the start's month end, weekly
 /// adds 6 days, ten-day adds 9 and fortnightly adds 14. For example, start 2026-02-01 with
 /// Quincenal gives end 2026-02-15 and 15 paid days.
 /// </summary>
 void ChangePeriod()
 {
  var start=D("inicio");
  // With no start date there is nothing to derive, so end date and days stay as they are.
  if(start==default)return;
  var period=S("per");
  var finish=period=="Mensual"?new DateOnly(start.Year,start.Month,DateTime.DaysInMonth(start.Year,start.Month)):start.AddDays(period=="Semanal"?6:period=="Decenal"?9:14);
  Set("dias",(finish.DayNumber-start.DayNumber+1).ToString(CultureInfo.InvariantCulture));
  draft.Dates["fin"]=finish.ToDateTime(TimeOnly.MinValue);
  // The picker is updated under syncing so its handler does not run; the month rows are refreshed
  // explicitly on the next line.
  var sync=syncing;syncing=true;if(dates.TryGetValue("fin",out var picker))picker.SelectedDate=draft.Dates["fin"];syncing=sync;
  RefreshCotisation();
 }// sugerencia reemplaza UMA/mínimo al cambiar fecha
 /// <summary>
 /// Does nothing without a payment date.
 /// </summary>
 void AutoParameters(){var d=D("pago");if(d==default)return;Set("uma",LaborFiscalEngine.Uma(d).ToString(CultureInfo.InvariantCulture));Set("smg",LaborFiscalEngine.Minimum(d,S("zona")=="Frontera norte").ToString(CultureInfo.InvariantCulture));}
 /// <summary>
 /// The draft is written first, so the value is kept even when no editor exists for the key in the
 /// current mode.
 /// </summary>
 void Set(string key,string value){draft.Values[key]=value;if(editors.TryGetValue(key,out var box)){var sync=syncing;syncing=true;box.Text=value;syncing=sync;}}
 /// <summary>
 /// Shows or collapses the registered sections from the current choices and amounts; in settlement
 /// mode it returns after the settlement rules.
 /// </summary>
 void UpdateVisibility()
 {void Show(string key,bool visible){if(conditional.TryGetValue(key,out var f))f.Visibility=visible?Visibility.Visible:Visibility.Collapsed;}
  // Seniority applies to permanent workers, and for resignation only with at least 15 years. For
  // example, entry 2010-03-01 and exit 2025-03-01 qualifies; && binds tighter than ||.
  if(settlement){bool anniv=Yes("planta")&&(S("mot")!="Renuncia"||D("ingreso")!=default&&D("baja")>=D("ingreso").AddYears(15));
   // The integrated-salary group appears for unjustified dismissal, rescission, confirmed article
   // 50, seniority or back pay, since each of those uses it.
   var mot=S("mot");Show("indemnizacion",mot is"Despido injustificado"or"Rescisión por causa del patrón"||S("v20")=="Incluido confirmado"||anniv||Yes("vencidos"));
   // The agreed article 50 amount is offered only for a fixed-term contract with article 50
   // confirmed, ending exactly one year after entry.
   Show("exacto",S("con")=="Determinado"&&S("v20")=="Incluido confirmado"&&D("ingreso")!=default&&D("baja")==D("ingreso").AddYears(1));
   Show("previos",Yes("otrosMes"));Show("vencidos",Yes("vencidos"));
   Show("manualEspecial",S("isrEspecialModo")=="Importe manual revisado");return;}
  var quotas=S("cuotas")=="Calcular sobre SBC vigente";
  // The SBC field also appears when punctuality or attendance premiums exist, even if IMSS is not
  // being calculated.
  Show("extras",Z("he_h")>0||Z("de_d")>0);Show("sbcVisible",quotas||Z("pun_m")>0||Z("asi_m")>0);Show("riesgoVisible",quotas);Show("cotisationVisible",quotas);
  Show("manualQuotas",S("cuotas")=="Importes manuales revisados");Show("manualIsr",S("isrModo")=="Importe manual revisado");
  Show("priorPayroll",S("modoPago")=="Solo pago adicional");
  Show("ahorro",Z("fah_m")>0);foreach(var key in new[]{"hab","ali","oes"})Show(key,Z(key+"_v")>0);
  Show("social",S("desISR")=="Previsión social"||new[]{"hab","ali","oes"}.Any(p=>Z(p+"_v")>0&&S(p+"_s")=="Previsión social"));
 }
 /// <summary>
 /// Skipped entirely while syncing or, once loaded, when the licensing check refuses; Result then
 /// keeps its previous value.
 /// </summary>
 void Recalculate(){if(IsLoaded&&!LicensingAccess.CanContinueGenericWithoutPrompt())return;if(syncing)return;
  if(settlement)
   Result=LaborFiscalEngine.Settlement(new(){PaymentDate=D("pago"),Entry=D("ingreso"),Exit=D("baja"),Daily=N("sd"),Integrated=N("sdi"),LastMonthly=N("ultimo"),Uma=N("uma"),Minimum=N("smg"),Cause=S("mot"),Contract=S("con"),Permanent=Yes("planta"),Article50=S("v20"),AguinaldoDays=Z("agu"),VacationPercent=Z("pv"),SalaryDaysDue=Z("dp"),VacationBalance=Z("vp"),VacationTakenCurrentCycle=Z("vt"),AguinaldoPaid=Z("ap"),Ptu=Z("ptu"),OtherPayment=Z("otp"),OtherDeduction=Z("odd"),UsedVacationExempt=Z("usedPV"),UsedAguinaldoExempt=Z("usedAG"),UsedPtuExempt=Z("usedPTU"),AgreedArticle50=N("acuerdo50"),IncludeBackpay=Yes("vencidos"),BackpayBase=N("baseVencidos"),Dismissal=D("despido"),OtherPayments=Yes("otrosMes"),PriorTaxable=Z("priorBase"),PriorIsr=Z("priorIsr"),PriorSubsidy=Z("priorSub"),SubsidyDays=Z("subdias"),BackpayPaid=N("vencidosPago"),InterestPaid=N("interesesPago"),SpecialIsrMode=S("isrEspecialModo")=="Importe manual revisado"?"Manual":"Estimar",ManualSpecialIsr=N("isrEspecialManual")});
  else{
   // Parses each detail row; a row with a bad date or hours is left out and marks the detail
   // invalid.
   var rows=new List<ExtraDay>();bool invalidExtra=false;foreach(var x in draft.Extra){if(!DateOnly.TryParseExact(x.Fecha,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)||!decimal.TryParse(x.Horas,NumberStyles.Number,CultureInfo.InvariantCulture,out var h))invalidExtra=true;else rows.Add(new(d,h,x.Descanso,x.Sustituto));}
   // Meal count falls back to 3 if the choice does not parse as an integer.
   var benefits=new[]{("hab","Habitación"),("ali","Alimentación"),("oes","Otras prestaciones")}.Select(p=>new Benefit(p.Item2,N(p.Item1+"_v"),N(p.Item1+"_w"),S(p.Item1+"_especie")=="Especie",S(p.Item1+"_s"),int.TryParse(S("comidas"),out var c)?c:3,Yes(p.Item1+"_req"))).ToArray();
   var input=new PerceptionsInput{PaymentDate=D("pago"),Start=D("inicio"),End=D("fin"),Daily=N("sd"),Days=N("dias"),HoursPerDay=N("jor"),Uma=N("uma"),Minimum=N("smg"),Factor=N("fi"),MinimumWorker=Yes("mínimo"),ActualSbc=N("sbc"),ExtraDays=rows,Sundays=(int)Z("dom_d"),VacationDays=Z("pv_d"),VacationPercent=Z("pv_p"),AguinaldoDays=Z("ag_d"),Ptu=Z("ptu"),Punctuality=Z("pun_m"),Attendance=Z("asi_m"),Bonus=Z("bon_m"),Pantry=Z("des_m"),Saving=Z("fah_m"),UsedVacationExempt=Z("usedPV"),UsedAguinaldoExempt=Z("usedAG"),UsedPtuExempt=Z("usedPTU"),GeneralBenefits=Yes("general"),FactorIncludesBenefits=Yes("factorIncluye"),PantrySocial=S("desISR")=="Previsión social",SocialRequirements=Yes("socialReq"),AnnualSalary=N("annualSalary"),AnnualSocial=N("annualSocial"),SocialExemptUsed=Z("socialUsed"),SavingIsr=S("ahorroISR"),SavingImss=S("ahorroIMSS"),Benefits=benefits,
    Period=S("per")switch{"Semanal"=>SalaryPeriod.Weekly,"Decenal"=>SalaryPeriod.TenDay,"Quincenal"=>SalaryPeriod.Fortnight,_=>SalaryPeriod.Monthly},
    AdditionalPayment=S("modoPago")=="Solo pago adicional",OnlyMinimumInMonth=Yes("soloMinimo"),SavingInCash=S("ahorroEfectivo")=="Entregado en efectivo",PriorTaxable=Z("priorBase"),PriorIsr=Z("priorIsr"),PriorSubsidy=Z("priorSub"),OtherMonthSubsidy=Z("subOtroMes"),OtherDeduction=Z("odd"),RiskPercent=N("riesgo"),CotisationSegments=ActiveCotisation(),
    QuotaMode=S("cuotas")=="Estos días ya cotizados"?"Cubiertas":S("cuotas")=="Importes manuales revisados"?"Manual":"Calcular",ManualWorkerQuota=N("imssManualWorker"),ManualEmployerQuota=N("imssManualEmployer"),
    IsrMode=S("isrModo")=="Importe manual revisado"?"Manual":"Calcular",ManualIsr=N("isrManual")};
   // Totals are blanked when the detail does not match the captured totals. In the example, three
   // rows of 4 hours sum to 12, matching he_h = 12 with 0 rest days.
   Result=LaborFiscalEngine.Perceptions(input);if(invalidExtra||rows.Sum(x=>x.Hours)!=Z("he_h")||rows.Count(x=>x.RestWorked)!=Z("de_d"))Result=Result with{Gross=null,Exempt=null,Taxable=null,Integrable=null,CashGross=null,InKindGross=null,Isr=null,Net=null,Missing=new Dictionary<string,string>(Result.Missing){["extras"]="Detalle diario/semanal debe sumar horas y descansos."}};
  }
  // Catches editors holding text that N rejects, which Z would otherwise have passed to the engine
  // as 0.
  var invalid=editors.Where(e=>draft.Values.GetValueOrDefault(e.Key,"").Length>0&&N(e.Key) is null).Select(e=>e.Key).ToArray();
  if(invalid.Length>0){var missing=new Dictionary<string,string>(Result.Missing);foreach(var k in invalid)missing[k]="Revisa importe.";
   // Any rejected amount blanks all totals, and each such key gets the message "Revisa importe.".
   Result=Result with{Gross=null,Exempt=null,Taxable=null,Integrable=null,CashGross=null,InKindGross=null,Isr=null,Net=null,Missing=missing};}
  // The month grid is highlighted when IMSS is reported missing for a reason other than the SBC.
  cotisationGrid.Background=Result.Missing.ContainsKey("IMSS")&&!Result.Missing.ContainsKey("sbc")?CalculatorTheme.Missing:Brushes.White;
  foreach(var (k,box) in editors){var m=Result.Missing.GetValueOrDefault(k,"");messages[k].Text=m;box.Background=m.Length>0?CalculatorTheme.Missing:Brushes.White;}
  foreach(var (k,combo) in choices){var m=Result.Missing.GetValueOrDefault(k,"");messages[k].Text=m;combo.Background=m.Length>0?CalculatorTheme.Missing:Brushes.White;}
  // Date messages are computed here: a required empty date shows "Falta fecha", and a "fechas"
  // entry from the engine marks entry and exit dates for review.
  foreach(var (k,picker) in dates){string m=(k=="pago"||settlement&&k is "ingreso"or"baja"||!settlement&&k is "inicio"or"fin")&&D(k)==default?"Falta fecha":Result.Missing.ContainsKey("fechas")&&k is "ingreso"or"baja"?"Revisa fecha":"";messages[k].Text=m;picker.Background=m.Length>0?CalculatorTheme.Missing:Brushes.White;}
  // Results must run last because it reads the final, validated Result.
  Results();
 }
 /// <summary>
 /// Adds a label and amount row; the amount text comes from LaborFiscalEngine.Money, including for
 /// null values.
 /// </summary>
 void Amount(StackPanel p,string label,decimal? value,bool prominent=false)
 {var row=new Grid{Margin=new(0,7,0,7)};row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
  var l=Label(label,prominent?16:15,prominent);l.Margin=new(0,0,10,0);row.Children.Add(l);
  var amount=Label(LaborFiscalEngine.Money(value),prominent?31:27,true);amount.TextWrapping=TextWrapping.Wrap;amount.Foreground=prominent?CalculatorTheme.Dark:CalculatorTheme.Ink;Grid.SetColumn(amount,1);row.Children.Add(amount);p.Children.Add(row);}
 /// <summary>
 /// Rebuilds the whole results column from Result on each call.
 /// </summary>
 void Results()
 {results.Children.Clear();results.Children.Add(Label(settlement?"Lo que corresponde según conceptos":"Tus percepciones",17,true));
  var summary=new StackPanel();
  // The settlement subtotals come from SumGroup over the result rows tagged with each group name.
  if(settlement){Amount(summary,"Finiquito bruto",SumGroup("Finiquito"));Amount(summary,"Separación y prima bruto",SumGroup("Separación"));Amount(summary,"Vencidos/intereses · este pago",SumGroup("Vencidos"));Amount(summary,"Total bruto",Result.Gross,true);Amount(summary,"ISR ordinario",Result.OrdinaryIsr);Amount(summary,Result.JudicialEstimate?"ISR especial · estimado":"ISR especial · separación",Result.SpecialIsr);Amount(summary,"ISR retenido total",Result.Isr);Amount(summary,"Neto estimado de este pago",Result.Net,true);}
  else{Amount(summary,"Efectivo de este pago",Result.CashGross);Amount(summary,"Especie/depósito al fondo",Result.InKindGross);Amount(summary,"ISR retenido de este pago",Result.Isr);Amount(summary,"IMSS obrero retenido",Result.WorkerQuota);Amount(summary,"Neto efectivo estimado",Result.Net,true);Amount(summary,"Aportaciones patronales",Result.EmployerQuota);summary.Children.Add(Label(Result.IsrOrigin+". "+Result.QuotaOrigin+".",12));}
  results.Children.Add(new Border{Background=CalculatorTheme.Panel,CornerRadius=new(12),BorderBrush=CalculatorTheme.Line,BorderThickness=new(1),Padding=new(22,12,22,18),Child=summary,Margin=new(0,10,0,12)});
  if(Result.JudicialEstimate)results.Children.Add(Label("Estimación especial revisable; intereses bajo supuesto indemnizatorio. Ajuste manual disponible. No es impuesto anual.",12));
  // Only the first missing-data message is shown here, with a pointer to the details when there
  // are more.
  if(Result.Missing.Count>0){var first=Label(Result.Missing.Values.First()+(Result.Missing.Count>1?" Más en detalles.":""),12);first.Foreground=Brushes.DarkRed;results.Children.Add(first);}
  // Passes a period callback so the identification block can get the period from a fresh snapshot.
  results.Children.Add(CalculatorReportControls.Identification(draft.Report,ReportSnapshot().Period,false,"",true,()=>ReportSnapshot().Period));
  // ReportSnapshot is passed as a delegate, so the report is built from the state current when an
  // action runs.
  results.Children.Add(CalculatorReportControls.Actions(ReportSnapshot,()=>Window.GetWindow(this),null));
  var details=new StackPanel{Margin=new(0,8,0,0)};
  if(!settlement){
   Amount(details,"Percepciones valoradas totales",Result.Gross);
   Amount(details,"No ingreso ISR · art94",Result.NoIncome);
   Amount(details,"Exento ISR",Result.Exempt);Amount(details,"Gravado ISR de este pago",Result.Taxable);
   Amount(details,"Integrable clasificado · no SBC diario",Result.Integrable);
   if(Result.Payroll?.Isr is {} isr)
   {
    Amount(details,"Base gravada acumulada del periodo",isr.Base);
    Amount(details,"ISR según tarifa antes del subsidio",isr.Gross);
    Amount(details,"Subsidio acumulado aplicado",isr.AppliedSubsidy);
   }
   // The IMSS breakdown is listed only when the quota origin text starts with "Motor". The
   // employer risk row shows no amount when no risk premium was captured.
   if(Result.QuotaOrigin.StartsWith("Motor")&&Result.Payroll?.Imss is {} imss)
    foreach(var q in imss.Rows){Amount(details,q.Label+" · obrero",q.Worker);Amount(details,q.Label+" · patrón",q.Label=="Riesgo de trabajo"&&Result.Payroll.Input.RiskPercent is null?null:q.Employer);}
  }
  foreach(var r in Result.Rows){Amount(details,r.Label,r.Amount);details.Children.Add(Label("Exento "+LaborFiscalEngine.Money(r.Exempt)+" · gravado "+LaborFiscalEngine.Money(r.Taxable)+(r.NoIncome>0?" · no ingreso "+LaborFiscalEngine.Money(r.NoIncome):""),12));if(r.Note.Length>0)details.Children.Add(Label(r.Note,12));}
  foreach(var m in Result.Missing)details.Children.Add(Label(m.Key+": "+m.Value,12));
  foreach(var n in Result.Notes)details.Children.Add(Label(n,12));
  results.Children.Add(new Expander{Header="Ver detalles del cálculo",Content=details,FontSize=14});
  results.Children.Add(Label(settlement?"Estimación laboral y retención provisional; partidas no calculadas dejan neto pendiente.":"Retención y cuotas revisables. Efectivo separado de especie; SBC vigente independiente de la clasificación.",12));
  state.Text=draft.Example?"Ejemplo ficticio · sustituye datos.":"Previos en0: supuesto editable.";
 }
 /// <summary>
 /// Collects a fixed subset of captured values, choices and dates into the report payload, labelled
 /// with each editor's accessible name and a display kind.
 /// </summary>
 CalculatorReportSnapshot ReportSnapshot()
 {
  var captures=new List<ReportCapture>();
  foreach(var k in settlement?new[]{"sd","sdi","ultimo","agu","pv","uma","smg","dp","vp","vt","ap","odd"}:new[]{"sd","dias","jor","uma","smg","fi","he_h","de_d","dom_d","pv_d","pv_p","pun_m","asi_m","bon_m","des_m","fah_m","hab_v","ali_v","oes_v"})
   if(editors.TryGetValue(k,out var box))captures.Add(new ReportCapture(k,AutomationProperties.GetName(box),N(k),IsMoney(k)?"money":k is "pv"or"pv_p"?"percent":"number"));
  foreach(var k in settlement?new[]{"mot","con","v20"}:new[]{"per","modoPago"})
   if(choices.TryGetValue(k,out var combo))captures.Add(new(k,AutomationProperties.GetName(combo),S(k),"text"));
  foreach(var k in settlement?new[]{"ingreso","baja","pago"}:new[]{"pago"})
   captures.Add(new(k,k switch{"ingreso"=>"Fecha de ingreso","baja"=>"Fecha de baja",_=>"Fecha de pago"},draft.Dates.GetValueOrDefault(k)?.ToString("dd/MM/yyyy")??"Pendiente","text"));
  // A settlement is labelled with today's date; perceptions use the period dates or "Pendiente".
  var period=settlement?$"Cálculo del {DateTime.Now:dd/MM/yyyy}":$"{draft.Dates["inicio"]?.ToString("dd/MM/yyyy")??"Pendiente"} al {draft.Dates["fin"]?.ToString("dd/MM/yyyy")??"Pendiente"}";
  if(settlement)captures.Insert(0,new("calculo","Fecha del cálculo",DateTime.Now.ToString("dd/MM/yyyy"),"text"));
  return CalculatorReportFactory.Labor(Result,draft.Report,captures,settlement,period)with{Example=draft.Example};
 }
 /// <summary>
 /// Returns null if any row in the group lacks an amount; an empty group sums to 0.
 /// </summary>
 decimal? SumGroup(string group){var rows=Result.Rows.Where(r=>r.Group==group).ToArray();return rows.Any(r=>r.Amount is null)?null:rows.Sum(r=>r.Amount!.Value);}
 /// <summary>
 /// Uses completed years plus one for the current service year, then daily × (1 + (aguinaldo days +
 /// vacation days × percent / 100) / 365). With 450, 15 aguinaldo days, 25% and 12 vacation days,
 /// this gives 450 × (1 + 18/365) ≈ 472.19 before C.
 /// </summary>
 void SuggestIntegrated(){if(N("sd")is not decimal daily)return;var years=(D("ingreso")!=default&&D("baja")>=D("ingreso")?LaborFiscalEngine.CompletedYears(D("ingreso"),D("baja")):0)+1;var v=LaborFiscalEngine.VacationEntitlement(years);Set("sdi",LaborFiscalEngine.C(daily*(1+(Z("agu")+v*Z("pv")/100m)/365)).ToString(CultureInfo.InvariantCulture));Recalculate();state.Text="Integrado sugerido para prestaciones fijas; revisable, no SBC.";}
 void Example()
 {
  // Writes sample values straight into the draft, then rebuilds so the controls pick them up.
  // AutoParameters runs after Build so UMA and minimum follow the sample payment date.
  if(settlement){draft.Dates["ingreso"]=new(2021,2,1);draft.Dates["baja"]=new(year,month,Math.Min(20,DateTime.DaysInMonth(year,month)));draft.Dates["pago"]=new(year,month,DateTime.DaysInMonth(year,month));draft.Choices["mot"]="Despido injustificado";draft.Choices["v20"]="No incluido";draft.Values["sd"]="450";draft.Values["sdi"]="475.27";draft.Values["ultimo"]="13500";draft.Values["dp"]="9";}
  else{draft.Values["sd"]="450";draft.Values["sbc"]="475.27";draft.Values["riesgo"]="1.13065";draft.Values["he_h"]="12";draft.Values["de_d"]="0";draft.Values["bon_m"]="1500";draft.Values["ali_v"]="1200";draft.Choices["ali_s"]="Comedor art94";draft.Extra.Clear();var d=draft.Dates.GetValueOrDefault("inicio") is DateTime s?DateOnly.FromDateTime(s):new DateOnly(year,month,1);while(d.DayOfWeek!=DayOfWeek.Monday)d=d.AddDays(1);for(int i=0;i<3;i++)draft.Extra.Add(new(){Fecha=d.AddDays(i).ToString("yyyy-MM-dd"),Horas="4"});}draft.Example=true;Build();AutoParameters();Recalculate();Responsive();
 }
 /// <summary>
 /// After the removal, SetContext finds no session for the month and seeds fresh defaults.
 /// </summary>
 void Clear(){sessions.Remove((year,month));SetContext(year,month);} // descartar sesión actual; conserva las de otros meses
 /// <summary>
 /// At 720 pixels or less, results move to a second row under the capture column and the second
 /// column shrinks to zero width; otherwise the side gap is 14 pixels up to 900 wide and 23 beyond.
 /// </summary>
 void Responsive(){if(columns.ColumnDefinitions.Count==0)return;bool narrow=ActualWidth<=720;columns.RowDefinitions.Clear();columns.RowDefinitions.Add(new(){Height=GridLength.Auto});if(narrow)columns.RowDefinitions.Add(new(){Height=GridLength.Auto});columns.ColumnDefinitions[1].Width=narrow?new(0):new(1,GridUnitType.Star);Grid.SetColumn(right,narrow?0:1);Grid.SetRow(right,narrow?1:0);left.Margin=narrow?new(0,0,0,16):new(0,0,ActualWidth<=900?14:23,0);right.Margin=narrow?new(0):new(ActualWidth<=900?14:23,0,0,0);}
 /// <summary>
 /// Parses grid cells with NumberStyles.Number in the invariant culture, without N's pattern check
 /// or upper limit; failure gives null.
 /// </summary>
 internal static decimal? ParseCell(string value)=>decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var d)?d:null;
}
