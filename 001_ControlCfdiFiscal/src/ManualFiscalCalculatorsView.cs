/*
 * Hosts several manual Mexican tax calculators in one WPF control. A regime, year and month header
 * chooses between a per-regime ISR/IVA capture form and the embedded salary, labor and
 * late-payment views. For the regime calculators, answers and amounts live in sessions keyed by
 * ManualContext, and each combination of routing answers gets its own ManualDraft variant, so
 * returning to an earlier period or option brings back what was typed. Control runs from the
 * pickers through SwitchContext to LoadDraft, RefreshPeriodPicker, BuildCapture and Recalculate,
 * and every edit writes into the draft and then calls Recalculate. A shared syncing flag mutes the
 * change handlers while the code itself updates controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ControlCfdiFiscal.ManualCalculators;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;
public sealed class ManualFiscalCalculatorsView : UserControl
{
  static readonly Brush Green=CalculatorTheme.Brand,Ink=CalculatorTheme.Ink,Quiet=CalculatorTheme.Quiet,Line=CalculatorTheme.Line,Invalid=CalculatorTheme.Missing;
  /// <summary>
  /// touched collects field keys the user has typed in, zeroed or left. Recalculate flags an empty
  /// field as missing only after it is touched, so a fresh form does not open full of errors. body
  /// is the vertical layout placed inside the scroll card.
  /// </summary>
  readonly HashSet<string> touched=new();readonly StackPanel body=new();
  /// <summary>
  /// These are assigned while fields are built. coefficientPanel is the principal Coefficient
  /// field's panel, so the Pm601 helper can be placed under it, and coefficientHelp is the expander
  /// that the "Ayuda" button toggles. vatReference is created with the VatOutput field and later
  /// moved into the IVA adjustments panel.
  /// </summary>
  StackPanel coefficientPanel=null!;Grid coefficientHeading=null!;Expander coefficientHelp=null!;FrameworkElement vatReference=null!;
  /// <summary>
  /// One session is kept per regime/year/month context and none is ever removed, so switching away
  /// and back restores the earlier answers and amounts.
  /// </summary>
  readonly Dictionary<ManualContext,Session> sessions=new();
  /// <summary>
  /// Choices holds the option answers for one context. Variants maps a key built from the routing
  /// answers to its own draft. Report holds the identification data that goes into the printed
  /// report.
  /// </summary>
  sealed class Session
  {
    public Dictionary<string,string> Choices {get;}=new();
    public Dictionary<string,ManualDraft> Variants {get;}=new();
    public ReportIdentity Report {get;}=new();
  }
  /// <summary>
  /// Keyed by field key and rebuilt on every BuildCapture. Recalculate indexes editors and origins
  /// by each engine input key, so every input the engine returns must have had a field built for
  /// it.
  /// </summary>
  readonly Dictionary<string,TextBox> editors=new();
  readonly Dictionary<string,TextBlock> origins=new();
  readonly Dictionary<string,ComboBox> choiceEditors=new();
  readonly ComboBox regime=new(),year=new(),month=new();
  readonly TextBlock title=new(),status=new(); readonly Grid columns=new();readonly StackPanel captures=new(),results=new();
  readonly Border inputCard=new(),resultCard=new();readonly ScrollViewer scroll=new();
  readonly Grid root=new();readonly LatePaymentCalculatorView latePayment=new(){Visibility=Visibility.Collapsed};
  readonly CheckBox printDetails=new(){IsChecked=true,Content="Incluir detalle del cálculo en el reporte",FontSize=12,Margin=new Thickness(0,8,0,4)};
  /// <summary>
  /// syncing is true while code changes controls, and the handlers that check it return at once.
  /// periodQuarterPicker is true while the month combo lists quarters; the month is then
  /// (SelectedIndex+1)*3, the closing month of the quarter.
  /// </summary>
  bool syncing,periodQuarterPicker;
  /// <summary>
  /// laborActive holds the selected regime index (7 or 8) while a labor view is shown, and 0
  /// otherwise.
  /// </summary>
  readonly SalaryFiscalView salary=new(){Visibility=Visibility.Collapsed};bool salaryActive,latePaymentActive;int laborActive;
  readonly LaborCalculatorView perceptions=new(false){Visibility=Visibility.Collapsed},settlement=new(true){Visibility=Visibility.Collapsed};
  /// <summary>
  /// The starting year is this year only when it is 2025 or 2026, the two options in the year
  /// picker; otherwise it falls back to 2026 so the picker can show it.
  /// </summary>
  ManualContext context=new(ManualRegime.Pm601,(DateTime.Today.Year is 2025 or 2026)?DateTime.Today.Year:2026,DateTime.Today.Month);ManualDraft draft=new();
  public ManualResult Result {get;private set;}
  /// <summary>
  /// Checked in order: late payment, labor, salary, quarterly regime, monthly regime. For example,
  /// Pf612 in March 2026 on a monthly basis gives "Calculadoras manuales · &lt;regime name&gt; ·
  /// 2026-03".
  /// </summary>
  public string ContextLabel => latePaymentActive?"Calculadoras manuales · Actualización y recargos":laborActive>0?$"Calculadoras manuales · {(laborActive==7?"Percepciones laborales":"Finiquito e indemnización")} · {year.SelectedItem}-{month.SelectedIndex+1:00}":salaryActive?$"Calculadoras manuales · Sueldos y salarios · {year.SelectedItem}-{month.SelectedIndex+1:00}":ManualFiscalEngine.IsQuarter(context,draft)?"Calculadoras manuales · "+ManualFiscalEngine.Name(context.Regime)+" · "+ManualFiscalEngine.QuarterPeriod(context):$"Calculadoras manuales · {ManualFiscalEngine.Name(context.Regime)} · {context.Year}-{context.Month:00}";
  /// <summary>
  /// Raised after every context or choice change so the host can refresh whatever shows
  /// ContextLabel.
  /// </summary>
  public event Action? ContextChanged;
  public ManualFiscalCalculatorsView()
  {
    FontFamily=new("Segoe UI");FontSize=16;Foreground=Ink;Background=new SolidColorBrush(Color.FromRgb(245,248,245));
    // Default Button and TextBlock styles are stored in this control's resources, so every button
    // and text block built later picks them up without setting them one by one.
    var buttonStyle=new Style(typeof(Button));buttonStyle.Setters.Add(new Setter(Control.FontSizeProperty,12.0));buttonStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(9,5,9,5)));buttonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,28.0));buttonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0)));Resources[typeof(Button)]=buttonStyle;var textStyle=new Style(typeof(TextBlock));textStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));Resources[typeof(TextBlock)]=textStyle;CalculatorTheme.Apply(this);body.Margin=new(34,28,34,0);
    var header=new Grid();header.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});title.FontSize=28;title.FontWeight=FontWeights.Bold;title.VerticalAlignment=VerticalAlignment.Center;header.Children.Add(title);
    // The list is the enum names followed by four extra calculators. SwitchContext maps the
    // indexes after the enum entries to the salary, labor and late-payment views, and
    // SelectedIndex for a regime is its enum value, so this order must match the enum order.
    regime.ItemsSource=Enum.GetValues<ManualRegime>().Select(ManualFiscalEngine.Name).Append("Sueldos y salarios").Append("Percepciones laborales").Append("Finiquito e indemnización").Append("Actualización y recargos").ToArray();regime.SelectedIndex=(int)context.Regime;regime.Height=31;regime.MinHeight=31;regime.FontSize=12;regime.MaxWidth=245;regime.Margin=new(15,0,0,0);Grid.SetColumn(regime,1);AutomationProperties.SetName(regime,"Régimen de la calculadora");header.Children.Add(regime);body.Children.Add(header);
    year.ItemsSource=new[]{2025,2026};year.SelectedItem=context.Year;
    // DateTimeFormat.MonthNames has 13 entries with an empty last one, hence Take(12). Each item
    // reads like "03 · marzo", and SelectedIndex is the month minus one.
    month.ItemsSource=System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12).Select((n,i)=>$"{i+1:00} · {n}").ToArray();month.SelectedIndex=context.Month-1;
    var controls=new Grid();controls.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});controls.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
    var periodPanel=new WrapPanel();
    periodPanel.Children.Add(new TextBlock {Text="Periodo", FontSize=13, Foreground=Quiet, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(0,0,12,0)});
    foreach(var (picker,width,name) in new[]{(year,78,"Ejercicio"),(month,136,"Mes / cierre")})
    {
      picker.Height=35;picker.FontSize=13;picker.FontWeight=FontWeights.SemiBold;picker.Width=width;picker.Margin=new Thickness(0,0,8,0);AutomationProperties.SetName(picker,name);periodPanel.Children.Add(picker);
    }
    controls.Children.Add(periodPanel);
    var actions=new TextBlock {Text="Captura manual · Importes en MXN", FontSize=12, Foreground=Quiet, VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(actions,1);controls.Children.Add(actions);
    body.Children.Add(new Border{BorderBrush=Line,BorderThickness=new(0,0,0,1),Margin=new(0,19,0,0),Padding=new(0,0,0,21),Child=controls});

    columns.ColumnDefinitions.Add(new(){Width=new(1.1,GridUnitType.Star)});columns.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
    inputCard.Background=Brushes.White;inputCard.BorderThickness=new(0);inputCard.Padding=new(0);inputCard.Child=captures;
    resultCard.Background=Brushes.White;resultCard.BorderThickness=new(0);resultCard.Padding=new(0);resultCard.Child=results;resultCard.VerticalAlignment=VerticalAlignment.Top;
    columns.Margin=new(0,25,0,28);columns.Children.Add(inputCard);columns.Children.Add(resultCard);body.Children.Add(columns);
    body.Children.Add(salary);body.Children.Add(perceptions);body.Children.Add(settlement);
    status.FontSize=11;status.Foreground=Quiet;status.Margin=new(0,7,0,0);body.Children.Add(status);
    scroll.Content=new Border{Background=Brushes.White,BorderBrush=CalculatorTheme.Line,BorderThickness=new(1),CornerRadius=new(14),Margin=new(12,18,12,12),MaxWidth=1120,HorizontalAlignment=HorizontalAlignment.Stretch,Child=body};
    scroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
    scroll.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
    scroll.Focusable=false;
    scroll.HorizontalContentAlignment=HorizontalAlignment.Stretch;
    root.Children.Add(scroll);
    root.Children.Add(latePayment);
    Content=root;
    // The late-payment view can ask for another calculator by index; setting regime.SelectedIndex
    // then goes through SwitchContext like a user selection.
    latePayment.CalculatorSelected+=index=>regime.SelectedIndex=index;
    // The handlers are attached only after the initial selections above, so building the header
    // does not trigger SwitchContext.
    regime.SelectionChanged+=(_,_)=>SwitchContext();year.SelectionChanged+=(_,_)=>SwitchContext();month.SelectionChanged+=(_,_)=>SwitchContext();SizeChanged+=(_,_)=>Responsive();
    // The order matters: fields read the draft, so LoadDraft comes first, and Recalculate needs
    // the editors that BuildCapture registers.
    LoadDraft();
    BuildCapture();
    Responsive();
    Recalculate();
  }
  void AddHeaderPicker(Grid grid,ComboBox picker,string label,int column)
  {var panel=new StackPanel{Margin=new(7,0,0,0)};panel.Children.Add(new TextBlock{Text=label,FontSize=11,Foreground=Quiet});picker.MinHeight=28;picker.FontSize=12;AutomationProperties.SetName(picker,label);panel.Children.Add(picker);Grid.SetColumn(panel,column);grid.Children.Add(panel);}
  /// <summary>
  /// At 720 px or less the result card moves under the input card: a second row is added and column
  /// 1 shrinks to zero. At 900 px or less the margins are tightened.
  /// </summary>
  void Responsive()
  {var stacked=ActualWidth<=720;body.Margin=ActualWidth<=900?new(24,24,24,0):new(34,28,34,0);columns.RowDefinitions.Clear();columns.RowDefinitions.Add(new() {Height=GridLength.Auto});if(stacked)columns.RowDefinitions.Add(new() {Height=GridLength.Auto});columns.ColumnDefinitions[1].Width=stacked?new(0):new(1,GridUnitType.Star);Grid.SetColumn(resultCard,stacked?0:1);Grid.SetRow(resultCard,stacked?1:0);inputCard.Margin=stacked?new(0,0,0,18):new(0,0,ActualWidth<=900?14:23,0);resultCard.Margin=stacked?new(0):new(ActualWidth<=900?14:23,0,0,0);}
  /// <summary>
  /// Creates an empty session the first time a context is seen. The lookup relies on ManualContext
  /// comparing by value, as its use with "with" expressions shows it is a record.
  /// </summary>
  Session CurrentSession(){if(!sessions.TryGetValue(context,out var session))sessions[context]=session=new();return session;}
  void LoadDraft(){var session=CurrentSession();
    // Platform625 defaults OtherBusiness to "No", so the variant key and the checkbox start out
    // agreeing.
    if(context.Regime==ManualRegime.Platform625&&!session.Choices.ContainsKey("OtherBusiness"))session.Choices["OtherBusiness"]="No";
    // The variant key joins the routing answers, for example "OtherBusiness=No|PlatformRoute=|…".
    // Answers not in this list, such as ResicoEligible, do not split drafts, so they share one
    // draft.
    var key=string.Join("|",new[]{"OtherBusiness","PlatformRoute","PlatformActivity","PlatformVat","PlatformRfc","RentalScope","RentalMethod","RentalUse","QuarterEligible","RentalVatMonth"}.Select(k=>k+"="+session.Choices.GetValueOrDefault(k,"")));
    // The out argument assigns the draft field directly; a new empty draft is stored when this
    // combination has not been used yet.
    if(!session.Variants.TryGetValue(key,out draft))session.Variants[key]=draft=new();
    // The session answers are copied into the draft so the engine sees the current choices even
    // when this variant was created under different ones.
    draft.Choices.Clear();foreach(var pair in session.Choices)draft.Choices[pair.Key]=pair.Value;
  }
  void SwitchContext()
  {
    // Returns while syncing, so reassigning the month ItemsSource in code does not re-enter this
    // method. Also returns on the transient -1 indexes that a combo has while its items are
    // replaced.
    if(syncing||regime.SelectedIndex<0||year.SelectedItem is not int selectedYear||month.SelectedIndex<0)return;
    // Index 9 is the fourth appended entry, the late-payment calculator. It overlays the root grid
    // and the scroll content is hidden.
    if(regime.SelectedIndex==9)
    {
      latePaymentActive=true;latePayment.Visibility=Visibility.Visible;scroll.Visibility=Visibility.Collapsed;ContextChanged?.Invoke();return;
    }
    latePaymentActive=false;latePayment.Visibility=Visibility.Collapsed;scroll.Visibility=Visibility.Visible;
    // Indexes 7 and 8 are the two labor calculators. The regime context and draft stay untouched,
    // so going back to a regime restores its form.
    if(regime.SelectedIndex>=7)
    {
      // In quarter mode the month picker index is converted to the closing month; for example
      // index 1 ("Abril–junio") gives 6.
      var laborPeriod=periodQuarterPicker?(month.SelectedIndex+1)*3:month.SelectedIndex+1;
      // The labor views work by month, so the monthly list is restored under syncing to keep the
      // reassignment from re-entering SwitchContext.
      if(periodQuarterPicker){syncing=true;try{periodQuarterPicker=false;month.ItemsSource=System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12).Select((n,i)=>$"{i+1:00} · {n}").ToArray();month.SelectedIndex=laborPeriod-1;}finally{syncing=false;}}
      laborActive=regime.SelectedIndex;salaryActive=false;salary.Visibility=Visibility.Collapsed;columns.Visibility=Visibility.Collapsed;status.Visibility=Visibility.Collapsed;
      perceptions.Visibility=laborActive==7?Visibility.Visible:Visibility.Collapsed;settlement.Visibility=laborActive==8?Visibility.Visible:Visibility.Collapsed;
      var work=laborActive==7?perceptions:settlement;work.SetContext(selectedYear,laborPeriod);title.Text=laborActive==7?"Percepciones laborales":"Finiquito e indemnización";scroll.ScrollToTop();ContextChanged?.Invoke();return;
    }
    laborActive=0;perceptions.Visibility=settlement.Visibility=Visibility.Collapsed;
    // Index 6 is the first appended entry, the salary calculator. It is handled like the labor
    // views, with its own month conversion.
    if(regime.SelectedIndex==6)
    {
      var payrollPeriod=periodQuarterPicker?(month.SelectedIndex+1)*3:month.SelectedIndex+1;
      if(periodQuarterPicker){syncing=true;try{periodQuarterPicker=false;month.ItemsSource=System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12).Select((n,i)=>$"{i+1:00} · {n}").ToArray();month.SelectedIndex=payrollPeriod-1;}finally{syncing=false;}}
      salaryActive=true;salary.SetContext(selectedYear,payrollPeriod);salary.Visibility=Visibility.Visible;columns.Visibility=Visibility.Collapsed;status.Visibility=Visibility.Collapsed;title.Text="Sueldos y salarios";scroll.ScrollToTop();ContextChanged?.Invoke();return;
    }
    salaryActive=false;salary.Visibility=Visibility.Collapsed;columns.Visibility=Visibility.Visible;status.Visibility=Visibility.Visible;
    // In quarter mode the context month is the closing month. LoadDraft must run before
    // RefreshPeriodPicker because IsQuarter reads the draft's choices.
    context=new((ManualRegime)regime.SelectedIndex,selectedYear,periodQuarterPicker?(month.SelectedIndex+1)*3:month.SelectedIndex+1);LoadDraft();RefreshPeriodPicker();BuildCapture();Recalculate();
    scroll.ScrollToTop();ContextChanged?.Invoke();
  }
  void ChangeChoice(string key,string value)
  {
    // previous keeps the draft that was active before the change, so ISR amounts can be carried
    // into a new RentalVatMonth variant below.
    var previous=draft;var session=CurrentSession();session.Choices[key]=value;
    if(key=="OtherBusiness")
    {
      // A change to OtherBusiness clears the eligibility answers that depend on it, so they must
      // be answered again.
      session.Choices["IsrDefEligible"]="";session.Choices["VatDefEligible"]="";session.Choices["MixedReviewed"]="";
      // The platform route follows the checkbox: "Sí" switches to the mixed route unless
      // "Definitivo" is chosen, and "No" drops the mixed route back to "Provisional exclusivo".
      if(value=="Sí"&&session.Choices.GetValueOrDefault("PlatformRoute")!="Definitivo")session.Choices["PlatformRoute"]="Mixto con actividad 612";
      if(value=="No"&&session.Choices.GetValueOrDefault("PlatformRoute")=="Mixto con actividad 612")session.Choices["PlatformRoute"]="Provisional exclusivo";
    }
    // Quarterly rental must sit on a quarter-closing month, so the context moves forward; for
    // example, month 4 gives ((4-1)/3+1)*3 = 6. The new context has its own session, and if that
    // session is empty it inherits the previous answers.
    if(key=="RentalScope"&&value=="Trimestral"&&context.Month%3!=0)
    {var previousSession=session.Choices.ToArray();context=context with{Month=((context.Month-1)/3+1)*3};session=CurrentSession();if(session.Choices.Count==0)foreach(var pair in previousSession)session.Choices[pair.Key]=pair.Value;session.Choices["RentalScope"]=value;}
    LoadDraft();
    // RentalVatMonth is part of the variant key, so it can open an empty draft. In that case the
    // ISR values, no-apply marks and example flags are copied from the previous draft so the ISR
    // capture is kept.
    if(key=="RentalVatMonth"&&draft.Values.Count==0&&draft.NoApply.Count==0)
      foreach(var field in ManualFiscalEngine.Fields(context,draft).Where(f=>f.Tax=="ISR"))
      {
        if(previous.Values.TryGetValue(field.Key,out var copied)) draft.Values[field.Key]=copied;
        if(previous.NoApply.Contains(field.Key)) draft.NoApply.Add(field.Key);
        if(previous.ExampleFields.Contains(field.Key)) draft.ExampleFields.Add(field.Key);
      }
    // Runs after LoadDraft because the new answer may switch the month picker between months and
    // quarters.
    RefreshPeriodPicker();
    BuildCapture();Recalculate();ContextChanged?.Invoke();
  }
  void RefreshPeriodPicker()
  {
    syncing=true;
    // In quarter mode the index is (month-1)/3; for example month 6 gives 1, "Abril–junio". This
    // is the inverse of the (index+1)*3 used by SwitchContext.
    try{periodQuarterPicker=ManualFiscalEngine.IsQuarter(context,draft);month.ItemsSource=periodQuarterPicker?new[]{"Enero–marzo","Abril–junio","Julio–septiembre","Octubre–diciembre"}:System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.MonthNames.Take(12).Select((n,i)=>$"{i+1:00} · {n}").ToArray();month.SelectedIndex=periodQuarterPicker?(context.Month-1)/3:context.Month-1;AutomationProperties.SetName(month,periodQuarterPicker?"Trimestre ISR":"Mes");}finally{syncing=false;}
  }
  static TextBlock Heading(string text)=>new(){Text=text,FontSize=17,FontWeight=FontWeights.SemiBold,Foreground=CalculatorTheme.Ink,Margin=new(0,0,0,8)};
  void BuildCapture()
  {
    // The whole form is rebuilt from the engine's field list. syncing stays on throughout, so
    // setting IsChecked and SelectedIndex on new controls does not call ChangeChoice.
    syncing=true;
    try{
    // The editor maps are cleared with the panel, so only the fields of this build are registered.
    title.Text="Calculadora "+(context.Regime switch{ManualRegime.Pm601=>"P.M. 601",ManualRegime.ResicoPf=>"RESICO PF",ManualRegime.ResicoPm=>"RESICO PM",ManualRegime.Pf612=>"actividad empresarial",ManualRegime.Platform625=>"plataformas",_=>"arrendamiento"});captures.Children.Clear();editors.Clear();origins.Clear();choiceEditors.Clear();
    var captureHeader=new Grid{Margin=new(0,0,0,19),MinHeight=31};captureHeader.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});captureHeader.ColumnDefinitions.Add(new(){Width=GridLength.Auto});captureHeader.Children.Add(Heading("Escribe tus cifras"));
    var actions=new WrapPanel();var example=Button("Ejemplo",ApplyExample);example.Margin=new(0,0,6,0);actions.Children.Add(example);actions.Children.Add(Button("Limpiar",Clear));Grid.SetColumn(actions,1);captureHeader.Children.Add(actions);captures.Children.Add(captureHeader);
    foreach(var choice in ManualFiscalEngine.ChoiceFields(context,draft))
    {
      if(choice.Key=="OtherBusiness")
      {
        // OtherBusiness is shown as a checkbox; its checked and unchecked states map to the
        // answers "Sí" and "No".
        var otherBusiness=new CheckBox{Content="Ingresos de otro negocio",IsChecked=ManualFiscalEngine.OtherBusiness(draft),FontSize=13,Margin=new(0,0,0,8)};AutomationProperties.SetName(otherBusiness,"Ingresos de otro negocio");otherBusiness.Checked+=(_,_)=>{if(!syncing)ChangeChoice(choice.Key,"Sí");};otherBusiness.Unchecked+=(_,_)=>{if(!syncing)ChangeChoice(choice.Key,"No");};captures.Children.Add(otherBusiness);continue;
      }
      var prompt=new TextBlock {Text=choice.Label,FontSize=15,Margin=new(0,0,0,2)};captures.Children.Add(prompt);
      // Item 0 is a placeholder. When there is no answer, IndexOf returns -1, which gives index 0;
      // choosing the placeholder stores an empty answer.
      var combo=new ComboBox{ItemsSource=new[]{"Seleccionar…"}.Concat(choice.Options).ToArray(),MinHeight=34,FontSize=14,Margin=new(0,0,0,9)};combo.SelectedIndex=Array.IndexOf(choice.Options,draft.Choice(choice.Key))+1;AutomationProperties.SetName(combo,choice.Label);choiceEditors[choice.Key]=combo;combo.SelectionChanged+=(_,_)=>{if(!syncing)ChangeChoice(choice.Key,combo.SelectedIndex>0?choice.Options[combo.SelectedIndex-1]:"") ;};captures.Children.Add(combo);
    }
    // other is true for Platform625 with income from another business. The "General…" fields then
    // leave the main list and appear in their own expander.
    var fieldsForContext=ManualFiscalEngine.Fields(context,draft);var other=context.Regime==ManualRegime.Platform625&&ManualFiscalEngine.OtherBusiness(draft);
    // The prior-period totals are pulled out of the main list and shown together in a framed box.
    var accumulated=fieldsForContext.Where(f=>!f.Adjustment&&f.Key is "PriorIncome"or "PreviousPayments"or "PriorDeductions").ToArray();
    foreach(var field in fieldsForContext.Where(f=>!f.Adjustment&&!accumulated.Contains(f)&&(!other||!f.Key.StartsWith("General"))))captures.Children.Add(Field(field));
    if(accumulated.Length>0)
    {
      var box=new StackPanel();
      var boxHeader=new Grid();boxHeader.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});boxHeader.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
      boxHeader.Children.Add(new TextBlock{Text=context.Regime==ManualRegime.ResicoPf?"Acumulado del ejercicio":"Acumulados para ISR",FontSize=12,FontWeight=FontWeights.SemiBold});
      // The range runs from January to the previous month; Math.Max keeps January as "enero"
      // instead of month 0. For example, context month 5 gives "Enero – abril".
      var currentPeriod=new TextBlock{Text="Enero – "+System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Math.Max(1,context.Month-1)),FontSize=11,Foreground=Quiet};Grid.SetColumn(currentPeriod,1);boxHeader.Children.Add(currentPeriod);box.Children.Add(boxHeader);
      box.Children.Add(new TextBlock{Text="Captura los acumulados anteriores, incluso si son 0.",FontSize=11,Foreground=Quiet,Margin=new(0,5,0,8)});
      foreach(var field in accumulated)box.Children.Add(Field(field));
      captures.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(250,252,251)),BorderBrush=Line,BorderThickness=new(1),CornerRadius=new(9),Padding=new(14),Margin=new(0,22,0,13),Child=box});
    }
    if(other)
    {
      var businessPanel=new StackPanel{Margin=new(0,6,0,0)};businessPanel.Children.Add(new TextBlock{Text="Actividad empresarial/profesional 612 ordinaria. Cifras separadas; no se agregan a una tasa definitiva.",FontSize=11,Foreground=Quiet,Margin=new(0,0,0,7)});
      foreach(var field in fieldsForContext.Where(f=>f.Key.StartsWith("General")))businessPanel.Children.Add(Field(field));
      captures.Children.Add(new Expander{Header="Datos del otro negocio",Content=businessPanel,IsExpanded=true,FontSize=13,Margin=new(0,0,0,8)});
    }
    if(context.Regime==ManualRegime.Platform625)captures.Children.Add(new TextBlock{Text="RFC proporcionado: entregado a la plataforma. Captura retenciones reales documentadas; las referencias20% ISR y100% del IVA por omisión no rellenan cifras ni eligen definitivo.",FontSize=11,Foreground=Quiet,Margin=new(0,0,0,8)});
    if(context.Regime==ManualRegime.Rental606)captures.Children.Add(new TextBlock{Text="Mensual/trimestral, propietario único. Sin copropiedad, subarrendamiento ni anual. Límite mes por mes; IVA tiene periodo propio.",FontSize=11,Foreground=Quiet,Margin=new(0,0,0,8)});
    // The Pm601 helper proposes a profit coefficient as prior profit divided by prior nominal
    // income, rounded to 4 places away from zero. For example, 150000 / 1000000 gives 0.1500. It
    // is rejected when either amount is not positive or when the ratio is above 10.
    if(context.Regime==ManualRegime.Pm601)
    {
      var utilityBox = new StackPanel { Margin = new(0, 8, 0, 0) };
      utilityBox.Children.Add(new TextBlock { Text = "Utilidad fiscal e ingresos nominales del ejercicio anterior. Coeficiente aplicable sujeto a antecedentes revisados.", FontSize = 12, Foreground = Quiet });
      var profit = new TextBox { Text = draft.Values.GetValueOrDefault("HelperProfit", ""), Height = 34, FontSize = 17, TextAlignment = TextAlignment.Center };
      var nominalIncome = new TextBox { Text = draft.Values.GetValueOrDefault("HelperNominal", ""), Height = 34, FontSize = 17, TextAlignment = TextAlignment.Center };
      var helperResult = new TextBlock { FontSize = 13, Foreground = Quiet, Margin = new(0, 5, 0, 5) };
      // The button starts with an empty action; its real click handler is attached below, once
      // proposed exists.
      var useCoefficient = Button("Usar este coeficiente", () => { });
      useCoefficient.IsEnabled = false;
      decimal proposed = default;
      void UpdateHelper()
      {
        // The helper text is stored in draft values under Helper keys, so it survives rebuilds and
        // context switches like any other field.
        draft.Values["HelperProfit"] = profit.Text;
        draft.Values["HelperNominal"] = nominalIncome.Text;
        decimal profitValue = 0, incomeValue = 0;
        var valid = ManualFiscalEngine.Parse(profit.Text, false, out profitValue) && ManualFiscalEngine.Parse(nominalIncome.Text, false, out incomeValue) && profitValue > 0 && incomeValue > 0 && profitValue / incomeValue <= 10m;
        proposed = valid ? decimal.Round(profitValue / incomeValue, 4, MidpointRounding.AwayFromZero) : 0;
        helperResult.Text = valid ? "Coeficiente sugerido: " + proposed.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) : "Captura ambos importes positivos.";
        useCoefficient.IsEnabled = valid;
      }
      profit.TextChanged += (_, _) => UpdateHelper();
      nominalIncome.TextChanged += (_, _) => UpdateHelper();
      // The click writes into the Coefficient editor, whose TextChanged handler stores the value
      // and recalculates.
      useCoefficient.Click += (_, _) => { if (useCoefficient.IsEnabled) editors["Coefficient"].Text = proposed.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture); };
      utilityBox.Children.Add(new TextBlock { Text = "Utilidad fiscal anterior", FontSize = 14 });
      utilityBox.Children.Add(profit);
      utilityBox.Children.Add(new TextBlock { Text = "Ingresos nominales anteriores", FontSize = 14 });
      utilityBox.Children.Add(nominalIncome);
      // Called once here to set the initial message and the button state from the saved helper
      // text.
      utilityBox.Children.Add(helperResult);utilityBox.Children.Add(useCoefficient);UpdateHelper();
      // The template has no header: its content stays collapsed until IsExpanded is true. It is
      // toggled only by the "Ayuda con el CU ?" button in the coefficient heading.
      var helper = new Expander{Header="",Content=utilityBox,FontSize=11,Margin=new(0),Template=((Func<ControlTemplate>)(()=>{var t=new ControlTemplate(typeof(Expander));var content=new FrameworkElementFactory(typeof(ContentPresenter),"HelpBody");content.SetBinding(ContentPresenter.ContentProperty,new System.Windows.Data.Binding("Content"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});content.SetValue(VisibilityProperty,Visibility.Collapsed);t.VisualTree=content;var trigger=new Trigger{Property=Expander.IsExpandedProperty,Value=true};trigger.Setters.Add(new Setter(VisibilityProperty,Visibility.Visible,"HelpBody"));t.Triggers.Add(trigger);return t;}))()};coefficientHelp=helper;
      // Placed right under the coefficient field when that panel exists; otherwise it goes at the
      // end of the form.
      if(coefficientPanel!=null)coefficientPanel.Children.Add(helper);else captures.Children.Add(helper);
    }
    foreach(var tax in new[]{"ISR","IVA"})
    {
      var adjustments=fieldsForContext.Where(f=>f.Adjustment&&f.Tax==tax&&(!other||!f.Key.StartsWith("General"))).ToArray();
      if(adjustments.Length==0)continue;
      var panel=new StackPanel{Margin=new(0,7,0,0)};
      // The optional IVA reference built with VatOutput is moved here, inside the IVA adjustments.
      if(tax=="IVA"&&vatReference!=null)panel.Children.Add(vatReference);
      // Marks every adjustment of this tax as not applicable, clears their values and example
      // flags, and rebuilds so the header changes to "No aplica".
      var noApply=Button("Sin ajustes "+tax+": No aplica",()=>{foreach(var field in adjustments){draft.NoApply.Add(field.Key);draft.Values.Remove(field.Key);draft.ExampleFields.Remove(field.Key);}draft.Example=false;BuildCapture();Recalculate();});noApply.Margin=new(0,0,0,7);panel.Children.Add(noApply);
      foreach(var adjustment in adjustments)panel.Children.Add(Field(adjustment));
      // An adjustment is pending when it is neither marked not applicable nor parseable. The
      // header shows "sin definir" while any are pending.
      var pending=adjustments.Count(f=>!draft.NoApply.Contains(f.Key)&&!ManualFiscalEngine.Parse(draft.Values.GetValueOrDefault(f.Key,""),f.Coefficient,out _));
      // The expander opens by itself only when some adjustment holds a nonzero value.
      var expander=new Expander{Header="Ajustes de "+tax+(pending>0?" · sin definir":" · No aplica"),Content=panel,FontSize=12,MinHeight=43,BorderBrush=Line,BorderThickness=new(0,0,0,1),Margin=new(0),IsExpanded=adjustments.Any(f=>ManualFiscalEngine.Parse(draft.Values.GetValueOrDefault(f.Key,""),f.Coefficient,out var v)&&v!=0)};captures.Children.Add(expander);
    }
    }finally{syncing=false;}
  }
  /// <summary>
  /// Shorter labels for the common keys; the full engine label stays as the tooltip. Income and
  /// PriorIncome choose their wording from the engine label.
  /// </summary>
  static string ShortLabel(ManualField f)=>f.Key switch
  {"Income"=>f.Label.StartsWith("Ingreso nominal")?"Ingresos nominales del mes · sin IVA":f.Label.StartsWith("Renta")?"Renta cobrada · sin IVA":"Ingresos cobrados del mes · sin IVA","Coefficient"=>"Coeficiente de utilidad","VatOutput"=>"IVA efectivamente cobrado","VatInput"=>"IVA acreditable del mes","PriorIncome"=>f.Label.Contains("cobrado",StringComparison.OrdinalIgnoreCase)?"Ingresos cobrados anteriores":"Ingresos nominales anteriores","PreviousPayments"=>"ISR pagado en meses anteriores","PriorDeductions"=>"Deducciones anteriores","Deductions"=>"Deducciones del mes · sin IVA","PlatformIncome"=>"Ingreso por plataforma · sin IVA",_=>f.Label};
  /// <summary>
  /// Builds one captured field, wires its edit, no-apply and formatting handlers, and registers its
  /// editor and message line for Recalculate.
  /// </summary>
  FrameworkElement Field(ManualField f)
  {
    var isPrincipal=f.Key is "Income"or "Coefficient"or "VatOutput"or "VatInput"or "Deductions"or "PlatformIncome";
    var panel=new StackPanel{Margin=new(0,0,0,isPrincipal?17:0)};var prompt=new TextBlock{Text=ShortLabel(f),FontSize=isPrincipal?14:12,FontWeight=isPrincipal?FontWeights.SemiBold:FontWeights.Normal,Margin=new(0,0,0,isPrincipal?7:0),ToolTip=f.Label};
    // A field marked not applicable shows zero in the format of its kind and ignores any stored
    // value.
    var raw=draft.NoApply.Contains(f.Key)?(f.Coefficient?"0.0000":"0.00"):draft.Values.GetValueOrDefault(f.Key,"");
    // Example values are shown formatted the es-MX way; for example "10000" becomes "10,000.00".
    if(!f.Coefficient&&draft.ExampleFields.Contains(f.Key)&&ManualFiscalEngine.Parse(raw,false,out var numericValue))raw=numericValue.ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    var input=new TextBox{Text=raw,FontSize=isPrincipal?21:14,FontWeight=FontWeights.SemiBold,Height=isPrincipal?46:33,TextAlignment=TextAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
    if(f.Coefficient){input.Padding=new(13,0,13,0);CalculatorTheme.Placeholder(input,"0.0000");}else CalculatorTheme.Money(input,isPrincipal,isPrincipal?"0.00":f.Adjustment?"Sin definir":"Importe requerido");
    AutomationProperties.SetName(input,f.Label);AutomationProperties.SetAutomationId(input,"Manual."+f.Key);input.SetValue(AutomationProperties.LabeledByProperty,prompt);input.ToolTip=f.Label+" · Ctrl+0: No aplica.";
    var origin=new TextBlock{FontSize=11,Foreground=Quiet,Margin=new(0,4,0,0),Visibility=Visibility.Collapsed};
    // Ctrl+0 marks the field not applicable. The text is set under syncing so TextChanged does not
    // immediately remove the mark again.
    input.PreviewKeyDown+=(_,e)=>{if((e.Key==Key.D0||e.Key==Key.NumPad0)&&Keyboard.Modifiers==ModifierKeys.Control){draft.NoApply.Add(f.Key);draft.Values.Remove(f.Key);draft.ExampleFields.Remove(f.Key);draft.Example=false;syncing=true;input.Text=f.Coefficient?"0.0000":"0.00";syncing=false;touched.Add(f.Key);Recalculate();e.Handled=true;}};
    var menu=new ContextMenu();var noApplyItem=new MenuItem{Header="No aplica · declarar cero"};noApplyItem.Click+=(_,_)=>{draft.NoApply.Add(f.Key);draft.Values.Remove(f.Key);draft.ExampleFields.Remove(f.Key);draft.Example=false;syncing=true;input.Text=f.Coefficient?"0.0000":"0.00";syncing=false;touched.Add(f.Key);Recalculate();};menu.Items.Add(noApplyItem);
    input.ContextMenu=menu;
    // Typing removes the not-applicable mark and the example flags and stores the raw text.
    // Parsing is left to the engine in Recalculate.
    input.TextChanged+=(_,_)=>{if(!syncing){draft.NoApply.Remove(f.Key);draft.ExampleFields.Remove(f.Key);draft.Values[f.Key]=input.Text;draft.Example=false;touched.Add(f.Key);Recalculate();}};
    if(isPrincipal)
    {
      if(f.Coefficient)
      {
        var heading=new Grid();heading.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});heading.ColumnDefinitions.Add(new(){Width=GridLength.Auto});heading.Children.Add(prompt);
        var help=CalculatorTheme.TextButton("Ayuda con el CU ?",()=>{if(coefficientHelp!=null)coefficientHelp.IsExpanded=!coefficientHelp.IsExpanded;});help.FontSize=11;help.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetColumn(help,1);heading.Children.Add(help);
        coefficientHeading=heading;panel.Children.Add(heading);
      }else panel.Children.Add(prompt);
      panel.Children.Add(input);
    }
    else
    {
      // Secondary fields use a two-column row: the label and a "No aplica" link on the left, and a
      // 148 px input with its message line on the right.
      var row=new Grid{Margin=new(0,8,0,8)};row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=new GridLength(148)});
      var box=new StackPanel{Margin=new(0,0,12,0)};box.Children.Add(prompt);box.Children.Add(CalculatorTheme.TextButton("No aplica",()=>{draft.NoApply.Add(f.Key);draft.Values.Remove(f.Key);draft.ExampleFields.Remove(f.Key);draft.Example=false;syncing=true;input.Text=f.Coefficient?"0.0000":"0.00";syncing=false;touched.Add(f.Key);Recalculate();}));row.Children.Add(box);
      var stack=new StackPanel();stack.Children.Add(input);stack.Children.Add(origin);Grid.SetColumn(stack,1);row.Children.Add(stack);panel.Children.Add(row);
    }
    if(isPrincipal)
    {
      if(f.Key!="Coefficient")
      {
        var hint=f.Key switch{"Income"=>"Para ISR, correspondientes al mes.","VatOutput"=>"Solo el IVA cobrado en este mes.","VatInput"=>"De gastos pagados que cumplan requisitos.",_=>"Importe capturado, revisable."};
        panel.Children.Add(new TextBlock{Text=hint,FontSize=11,Foreground=Quiet,Margin=new(0,5,0,0)});
      }
      panel.Children.Add(origin);
    }
    // On focus loss a parseable value is normalized: coefficients to "0.0000" in the invariant
    // culture, and money to es-MX N2. The field is touched either way, so an empty field now shows
    // as missing.
    input.LostKeyboardFocus+=(_,_)=>{touched.Add(f.Key);if(ManualFiscalEngine.Parse(input.Text,f.Coefficient,out var value)){syncing=true;try{input.Text=value.ToString(f.Coefficient?"0.0000":"N2",f.Coefficient?System.Globalization.CultureInfo.InvariantCulture:System.Globalization.CultureInfo.GetCultureInfo("es-MX"));if(!draft.NoApply.Contains(f.Key))draft.Values[f.Key]=input.Text;}finally{syncing=false;}}Recalculate();};
    if(f.Key=="Coefficient")coefficientPanel=panel;
    if(f.Key=="VatOutput")
    {
      // Sums the income editors (platform plus direct income for Platform625) and proposes 16%
      // rounded by Cent. For example, 10000 + 2000 gives 1,920.00. Nothing is written when the sum
      // is zero.
      var copyIva=CalculatorTheme.TextButton("Usar referencia de IVA16%",()=>{var nominal=decimal.Zero;foreach(var key in context.Regime==ManualRegime.Platform625?new[]{"PlatformIncome","DirectIncome"}:new[]{ "Income"}){if(editors.TryGetValue(key,out var editor)&&ManualFiscalEngine.Parse(editor.Text,false,out var v))nominal+=v;}if(nominal>0)input.Text=ManualFiscalEngine.Cent(nominal*.16m).ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("es-MX"));});
      vatReference=new Expander{Header="Referencia opcional de IVA",Content=copyIva,FontSize=10,Foreground=Quiet,Margin=new(0,3,0,0)};
    }
    // Registered last, so Recalculate can find this field's editor and message line by key.
    editors[f.Key]=input;origins[f.Key]=origin;
    return panel;
  }
  /// <summary>
  /// Wraps an Action in a left-aligned button. This local name hides the Button type only in calls
  /// that take two arguments.
  /// </summary>
  static Button Button(string text,Action action){var b=new Button{Content=text,HorizontalAlignment=HorizontalAlignment.Left};b.Click+=(_,_)=>action();return b;}
  /// <summary>
  /// A null amount means the engine lacks data, shown as a dash instead of zero.
  /// </summary>
  static string Money(decimal? v)=>v is null?"—":"$"+v.Value.ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
  Grid MainAmount(string label,decimal? value,bool total=false)
  {
    var grid=new Grid{Margin=new(0,total?20:19,0,total?9:19)};grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
    grid.Children.Add(new TextBlock{Text=label,FontSize=total?16:15,FontWeight=total?FontWeights.SemiBold:FontWeights.Normal,Margin=new(0,0,12,0),VerticalAlignment=VerticalAlignment.Center});
    // The font size is fixed from ActualWidth when built; it changes only when Recalculate
    // rebuilds the results.
    var amount=new TextBlock{Text=Money(value),FontSize=total?(ActualWidth<=900?27:31):ActualWidth<=900?23:27,FontWeight=FontWeights.Bold,Foreground=total?CalculatorTheme.Dark:Ink,TextAlignment=TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center};Typography.SetNumeralAlignment(amount,FontNumeralAlignment.Tabular);Grid.SetColumn(amount,1);grid.Children.Add(amount);return grid;
  }
  static Grid Amount(string label,decimal? value,bool prominent=false)
  {
    var grid=new Grid{Margin=new(0,3,0,5)};grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
    grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
    grid.Children.Add(new TextBlock{Text=label,FontSize=prominent?17:14,FontWeight=prominent?FontWeights.SemiBold:FontWeights.Normal,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,8,0)});
    var amount=new TextBlock{Text=Money(value),FontSize=prominent?26:15,FontWeight=prominent?FontWeights.SemiBold:FontWeights.Normal,Foreground=prominent?Green:Ink,TextAlignment=TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(amount,1);grid.Children.Add(amount);
    return grid;
  }
  void Recalculate()
  {
    // Checked only once the control is loaded, so the constructor's first calculation always runs.
    // When access is refused, only the status text changes and the previous results stay on
    // screen.
    if(IsLoaded&&!LicensingAccess.CanContinueGenericWithoutPrompt())
    {
      status.Text="La prueba terminó. Tus archivos exportados siguen disponibles.";
      return;
    }
    // Result is recomputed from the current context and draft on every call; the results column is
    // then rebuilt from scratch.
    Result=ManualFiscalEngine.Calculate(context,draft);
    foreach(var input in Result.Inputs)
    {
      // A field is flagged when the engine could not read a value and the user has either touched
      // it or typed text. An empty field shows "Falta dato" and unreadable text shows "Revisa el
      // importe".
      var invalid=input.Value==null&&(touched.Contains(input.Key)||input.Text.Length>0);
      editors[input.Key].Background=invalid?Invalid:Brushes.White;editors[input.Key].BorderBrush=invalid?new SolidColorBrush(Color.FromRgb(217,150,144)):CalculatorTheme.InputLine;origins[input.Key].Text=invalid?input.Text.Length==0?"Falta dato":"Revisa el importe":"";origins[input.Key].Visibility=invalid?Visibility.Visible:Visibility.Collapsed;origins[input.Key].Foreground=CalculatorTheme.Error;
    }
    results.Children.Clear();results.Children.Add(Heading("Tus impuestos"));
    var stack=new StackPanel();
    var resultBox=new Border{Background=CalculatorTheme.Panel,BorderBrush=new SolidColorBrush(Color.FromRgb(228,238,232)),BorderThickness=new(1),CornerRadius=new(12),Padding=new(22,12,22,18),Child=stack,Margin=new(0,11,0,0)};results.Children.Add(resultBox);
    // Platform and rental can have different ISR and IVA periods, so both are spelled out.
    if(context.Regime is ManualRegime.Platform625 or ManualRegime.Rental606)results.Children.Add(new TextBlock{Text="ISR: "+Result.IsrPeriod+" · IVA: "+Result.VatPeriod,FontSize=11,Foreground=Quiet,Margin=new(0,0,0,7)});
    results.Children.Add(new TextBlock{Text=Result.Example?"Ejemplo ficticio · sustituye las cantidades":"Cálculo manual revisable",Foreground=Quiet,FontSize=11,Margin=new(0,0,0,7)});
    stack.Children.Add(new Border{BorderBrush=Line,BorderThickness=new(0,0,0,1),Child=MainAmount("ISR a pagar",Result.Isr.Payable)});
    stack.Children.Add(new Border{BorderBrush=Line,BorderThickness=new(0,0,0,1),Child=MainAmount("IVA a pagar",Result.Vat.Payable)});
    stack.Children.Add(MainAmount("Total a pagar",Result.Total,true));
    stack.Children.Add(new TextBlock{Text=Result.Total==null?"Completa los datos para ver el cálculo.":"Cálculo manual revisable.",FontSize=11,Foreground=Quiet,Margin=new(0,12,0,0)});
    // Credits and remainders get a line only when positive.
    if(Result.Isr.MonthCredit is > 0)results.Children.Add(Amount("Retenciones / pagos ISR no aplicados",Result.Isr.MonthCredit));
    if(Result.Vat.MonthCredit is > 0)results.Children.Add(Amount("IVA a favor generado en este periodo",Result.Vat.MonthCredit));
    if(Result.Vat.PriorRemaining is > 0)results.Children.Add(Amount("Remanente IVA anterior",Result.Vat.PriorRemaining));
    // The report controls get callbacks, so the snapshot and period are taken when the user acts,
    // not when the results are drawn.
    results.Children.Add(CalculatorReportControls.Identification(CurrentSession().Report,ReportSnapshot().Period,false,"",false,()=>ReportSnapshot().Period));
    results.Children.Add(CalculatorReportControls.Actions(ReportSnapshot,()=>Window.GetWindow(this),()=>printDetails.IsChecked==true));
    // The same checkbox is reused across rebuilds; clearing results detaches it before it is added
    // again, and its label is shortened here.
    printDetails.Content="Incluir detalle";printDetails.FontSize=12;printDetails.Margin=new(0,0,0,18);results.Children.Add(printDetails);
    foreach(var (label,tax) in new[]{("ISR",Result.Isr),("IVA",Result.Vat)})
    {
      // Only the first pending step is shown inline, plus a count of the rest; for example, 3
      // pending steps give the first one followed by "; y 2 más en el detalle.".
      if(tax.Pending.Count>0)results.Children.Add(new TextBlock{Text=label+" pendiente: "+string.Join("; ",tax.Pending.Take(1))+(tax.Pending.Count>1?$"; y {tax.Pending.Count-1} más en el detalle.":"."),Foreground=Quiet,FontSize=11,Margin=new(0,0,0,8)});
      var detail=new StackPanel{Margin=new(0,6,0,4)};
      foreach(var row in tax.Rows)
      {
        detail.Children.Add(Amount(row.Label,row.Value));
        if(row.Note.Length>0)detail.Children.Add(new TextBlock{Text=row.Note,FontSize=10,Foreground=Quiet,Margin=new(0,0,0,4)});
      }
      foreach(var step in tax.Pending)detail.Children.Add(new TextBlock{Text="• "+step, FontSize=11,Foreground=Quiet,Margin=new(0,0,0,4)});
      results.Children.Add(new Expander{Header="Ver detalle de "+label,Content=detail,FontSize=13,Foreground=Green,MinHeight=47,BorderBrush=Line,BorderThickness=new(0,0,0,1),Margin=new(0)});
    }
    results.Children.Add(new TextBlock{Text="No es declaración ni impuesto definitivo. La impresión abre tu propio reporte, sin controles de la aplicación.",FontSize=11,Foreground=Quiet,Margin=new(0,7,0,0)});
    // Only notes beginning with "Rebase" or "Límite" are shown outside the detail expanders.
    if(Result.Notes.Any(n=>n.StartsWith("Rebase")||n.StartsWith("Límite")))foreach(var note in Result.Notes.Where(n=>n.StartsWith("Rebase")||n.StartsWith("Límite")))results.Children.Add(new TextBlock{Text=note,FontSize=11,Foreground=Quiet,Margin=new(0,7,0,0)});
    status.Text="Reportes · Datos temporales por régimen, ejercicio, mes y modalidad. Imprime para conservarlos.";
  }
  /// <summary>
  /// Each report snapshot pairs the current Result with this context's report identification.
  /// </summary>
  CalculatorReportSnapshot ReportSnapshot()=>CalculatorReportFactory.Manual(Result,CurrentSession().Report);
  /// <summary>
  /// A clipboard failure is shown to the user in a message box instead of being thrown.
  /// </summary>
  void Copy(){try{Clipboard.SetText(ManualFiscalReport.Text(Result,true));}catch(Exception ex){MessageBox.Show(Window.GetWindow(this),ex.Message,"Copiar reporte");}}
  /// <summary>
  /// Clears only the current draft variant; the session answers are kept, so the same form comes
  /// back empty.
  /// </summary>
  void Clear(){draft.Values.Clear();draft.NoApply.Clear();draft.ExampleFields.Clear();draft.Example=false;touched.Clear();BuildCapture();Recalculate();}
  void ApplyExample()
  {
    // V only overwrites keys already seeded below, so sample values are applied only to fields the
    // engine shows for this context.
    void V(string k,string v){if(draft.Values.ContainsKey(k))draft.Values[k]=v;}
    var session=CurrentSession();
    if(context.Regime is ManualRegime.ResicoPf or ManualRegime.ResicoPm)session.Choices["ResicoEligible"]="Revisada: caso ordinario elegible";
    if(context.Regime==ManualRegime.Platform625){session.Choices["PlatformRoute"]="Provisional exclusivo";session.Choices["PlatformActivity"]="Bienes / servicios";session.Choices["PlatformVat"]="Ordinario";session.Choices["PlatformAccount"]="México";session.Choices["PlatformRfc"]="Sí";session.Choices["OtherBusiness"]="No";}
    if(context.Regime==ManualRegime.Rental606){session.Choices["RentalScope"]="Mensual";session.Choices["RentalMethod"]="35% más predial";session.Choices["RentalUse"]="Gravado";session.Choices["RentalReviewed"]="Consistentes; caso ordinario revisado";}
    // The example answers can change the variant key, so the draft is reloaded before it is
    // filled.
    LoadDraft();
    draft.Values.Clear();draft.NoApply.Clear();draft.ExampleFields.Clear();
    // Every field is seeded with "0" and flagged as example, then the known keys get their sample
    // amounts, so no field is left missing.
    foreach(var field in ManualFiscalEngine.Fields(context,draft)){draft.Values[field.Key]="0";draft.ExampleFields.Add(field.Key);}V("Income","10000");V("Coefficient","0.1000");V("Deductions","2000");V("Predial","500");V("PlatformIncome","10000");V("DirectIncome","2000");V("VatOutput","1600");V("VatInput","320");V("PriorIncome","85000");V("PriorDeductions","17000");V("PreviousPayments","1000");
    if(context.Regime==ManualRegime.Platform625)V("Withholding",context.Year==2026?"250":"100");
    if(context.Regime==ManualRegime.Platform625)V("VatWithholding","800");
    // Marks the result as fictitious; any later edit through Field resets this flag.
    draft.Example=true;
    BuildCapture();Recalculate();
  }
}
