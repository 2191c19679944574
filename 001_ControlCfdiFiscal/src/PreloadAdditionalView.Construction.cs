/*
 * Builds the WPF screen for preload profiles other than Pm601, which the constructor rejects. The
 * constructor initializes every control field, creates the state-tax widget, and lays out a
 * header, the RFC/year/month inputs, action buttons, report options, a status line and a
 * scrollable summary. It then wires change handlers and calls Refresh before wrapping the root in
 * PreloadViewport. Field and Choice build labeled input rows and register them by key in fields
 * and choices. Their handlers ignore events while setting is true or while capture or context is
 * null, and otherwise save edits for the current month through Mutation and
 * PreloadCaptureWorkflow.Field.
 */
namespace ControlCfdiFiscal;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// All fields are assigned before the Pm601 check, so that exception is raised only after these
    /// controls exist. A null store is replaced by a fresh PreloadProfileCaptureStore.
    /// </summary>
    public PreloadAdditionalView(PreloadProfile profile, PreloadProfileCaptureStore? store = null)
    {
        rfc = new TextBox{Width=130,CharacterCasing=CharacterCasing.Upper}; year = new TextBox{Width=58,Text="2026"};
        // Month starts as today's month number without padding, for example "3" in March.
        month = new TextBox{Width=38,Text=DateTime.Today.Month.ToString()};
        xmlLoadMode = new ComboBox{MinWidth=125,MinHeight=25,FontSize=13,Margin=new(5,0,0,0)};
        tabs=new();summary=new();essential=new();manual=new();income=new();vat=new();payments=new();payroll=new();actionRow=new();reportOptions=new();
        summaryIntegration=new();summaryRules=new(){FontSize=12,TextWrapping=TextWrapping.Wrap};
        reportSupplierVat=new(){Content="IVA retenido a proveedores por enterar",Margin=new(4)};
        status=new(){Text="Elige RFC, ejercicio, mes y carpeta XML. Incluye facturas anteriores vinculadas a pagos.",FontSize=12,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new(0,3,6,3)};
        fields=new();choices=new();xmlMode=new CheckBox{Content="Usar XML ISR, sin ajustes",FontSize=13,Margin=new(0,5,0,5)};ivaXmlMode=new CheckBox{Content="Usar XML IVA, sin ajustes",FontSize=13,IsChecked=true,Margin=new(0,5,0,5)};payrollXmlMode=new CheckBox{Content="Usar XML nómina (supuestos visibles)",FontSize=13,IsChecked=true,Margin=new(0,5,0,5)};
        actions=new();contextRow=new();cancelPanel=new(){Visibility=Visibility.Collapsed};lastCalculationStatus="";payrollPresenceStore=new();payrollPresence=new();
        profileConcept="ISR";profileSummarySlots=new();profileDetailSlots=new();profilePanels=new();profileRows=new();profileFeet=new();profileQuick=new();profileHint=new(){FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,3)};
        rentalRows=new();rentalConcept="ISR";rentalResidence=new(){Content="Aplicar uso de casa habitación exenta", FontSize=12,Margin=new(0,3,0,3)};rentalAutoHint=new(){FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,3)};rentalPanels=new();rentalSummarySlots=new();rentalDetailsSlots=new();
        sourceReviewNotice="";promptedContracts="";requiredFeedback=new();
        if (profile == PreloadProfile.Pm601) throw new ArgumentException("601 conserva su vista.");
        this.profile = profile; this.store = store ?? new PreloadProfileCaptureStore();
        // The widget gets lambdas rather than values, so it reads data and context each time it
        // asks and gets null while either is unset. Any profile not listed here maps to an empty
        // code.
        stateTaxes = new StateTaxWidget(
            this,
            () => data?.Dossier,
            () => context?.Taxpayer,
            profile switch
            {
                PreloadProfile.ResicoPf => "RESICO-PF",
                PreloadProfile.ResicoPm => "RESICO-PM",
                PreloadProfile.Pf612 => "PF612",
                PreloadProfile.Platform625 => "PF625",
                PreloadProfile.Rental606 => "PF606",
                _ => ""
            });
        // Content is set to root now and replaced with the PreloadViewport wrapper at the end of
        // the constructor.
        var root=new DockPanel{Margin=new(7),Background=Brushes.White};Content=root;tabs.MinHeight=280;
        var top=new StackPanel{};DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
        top.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(26,66,96)),Padding=new(8,4,8,4),Child=new TextBlock{Text="Precarga fiscal · "+PreloadContext.Label(profile),Foreground=Brushes.White,FontSize=14}});
        ContextField("RFC",rfc);ContextField("Ejercicio",year);ContextField("Mes",month);contextRow.Margin=new(0,4,0,1);top.Children.Add(contextRow);
        PreloadViewport.Name(xmlLoadMode,"Qué XML vas a cargar","XmlLoadMode");xmlLoadMode.Items.Add("De un mes");xmlLoadMode.Items.Add("Varios meses");xmlLoadMode.SelectedIndex=0;
        xmlLoadMode.Width=231; xmlLoadMode.MinHeight=27; xmlLoadMode.Margin=new(0);
        var actionLine=new WrapPanel{Margin=new(0,0,6,2)};
        actionLine.Children.Add(new TextBlock{Text="¿Qué XML vas a cargar?",FontSize=13,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,5,0)});actionLine.Children.Add(xmlLoadMode);
        actionRow.Children.Add(actionLine);actionRow.Children.Add(actions);top.Children.Add(actionRow);
        // The async lambda becomes an async void Action, so the click handler returns at Load's
        // first await.
        Button(actions,"Elegir carpeta XML",async()=>await Load(),true);Button(actions,"Exportar Excel",Export,true);Button(actions,"Guardar expediente",Save,true);
        Button(actions,"Recuperar",Recover);Button(actions,"Ver documentos",()=>Documents());Button(actions,"Exportar a PDF",ExportPdf);
        var reportOptionPanel=new StackPanel();reportOptionPanel.Children.Add(Text("IVA retenido a proveedores es opcional. ISR de asimilados se muestra siempre fuera del total.",12));
        reportOptionPanel.Children.Add(reportSupplierVat);reportOptions.Header="Opciones del reporte Excel";reportOptions.Content=reportOptionPanel;
        var reportTools=new DockPanel{LastChildFill=true,Margin=new(0,3,0,3)};
        // The dock side is set before the header is added, and LastChildFill lets reportOptions,
        // added last, take the remaining width.
        DockPanel.SetDock(stateTaxes.Header,Dock.Right);
        reportTools.Children.Add(stateTaxes.Header);
        reportTools.Children.Add(reportOptions);
        top.Children.Add(reportTools);
        // When cancellation is null the null-conditional makes the button do nothing.
        Button(cancelPanel,"Cancelar lectura",()=>cancellation?.Cancel());top.Children.Add(cancelPanel);
        // Button returns the control it added, so the docking can be set afterwards. The status
        // text, added last, fills the space left of the button.
        var statusLine=new DockPanel();DockPanel.SetDock(Button(statusLine,"Ver detalles",()=>Details("Estado y avisos de precarga",AllDetails())),Dock.Right);
        statusLine.Children.Add(status);
        top.Children.Add(statusLine);
        // Added after the docked top panel, the summary fills the rest of the DockPanel.
        root.Children.Add(new ScrollViewer{Content=summary,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        Tab("Fuentes y cobertura",new StackPanel{Children={Text("El resumen fiscal está arriba. Abre las otras pestañas para examinar fuentes, pagos e impuestos.",12)}});
        Tab("Ingresos y gastos",income);Tab("IVA",vat);Tab("Pagos FechaPago",payments);Tab("Nómina",payroll);
        var integration=new StackPanel();integration.Children.Add(new Expander{Header="Supuestos, cobertura y reglas",Content=summaryRules});integration.Children.Add(tabs);
        summaryIntegration.Header="Integración documental, gastos, pagos y obligaciones adicionales";summaryIntegration.Content=integration;summaryIntegration.Margin=new(0,6,0,6);
        ConfigureInputs();
        // Only the Platform625 profile opens this expander initially.
        essentialExpander=new(){Header="Datos esenciales del perfil y nómina",Content=essential,IsExpanded=profile==PreloadProfile.Platform625};
        manualExpander=new(){Header="Capturas y ajustes manuales (opcional)",Content=manual};
        // Rental606 gets the rental quick summary; every other accepted profile gets the generic
        // one.
        if(profile==PreloadProfile.Rental606)
            BuildRentalSummaryQuick(top);
        else
            BuildProfileSummaryQuick(top);
        // Both checking and unchecking call ModeChanged with the concept key, so each toggle is
        // handled in both directions.
        xmlMode.Checked+=(_,_)=>ModeChanged("ISR");xmlMode.Unchecked+=(_,_)=>ModeChanged("ISR");
        ivaXmlMode.Checked+=(_,_)=>ModeChanged("IVA");ivaXmlMode.Unchecked+=(_,_)=>ModeChanged("IVA");
        payrollXmlMode.Checked+=(_,_)=>ModeChanged("NOMINA");payrollXmlMode.Unchecked+=(_,_)=>ModeChanged("NOMINA");
        // A change is ignored while the view is writing values or before capture and context
        // exist. Otherwise the selected text is stored on the current month's period, the view is
        // marked dirty and it recalculates.
        xmlLoadMode.SelectionChanged+=(_,_)=>{if(setting||capture==null||context==null)return;capture.Period(context.Taxpayer.Month).XmlLoadMode=xmlLoadMode.SelectedItem?.ToString()??"De un mes";dirty=true;Calculate(false);};
        // Refresh runs after all handlers are attached, so any text it sets on the inputs goes
        // through their TextChanged handlers.
        foreach(var box in new[]{rfc,year,month})box.TextChanged+=(_,_)=>ContextChanged();Refresh();Content=PreloadViewport.Wrap(root);
    }
    static TextBlock Text(string text,double size=13)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,3)};
    /// <summary>
    /// A null value shows "Sin datos". A value uses es-MX currency with two decimals, for example
    /// 1234.5 becomes "$1,234.50".
    /// </summary>
    static string Money(decimal? v)=>v.HasValue?v.Value.ToString("C2",System.Globalization.CultureInfo.GetCultureInfo("es-MX")):"Sin datos";
    static ToolTip Tip(string text)=>new(){MaxWidth=320,Padding=new(8),Content=new TextBlock{Text=text,MaxWidth=292,FontSize=13,TextWrapping=TextWrapping.Wrap}};
    /// <summary>
    /// Primary buttons are taller and wider padded. The button is returned so callers can adjust
    /// its layout.
    /// </summary>
    static Button Button(Panel p,string label,Action run,bool primary=false)
    {
        var b=new Button{Content=label,MinHeight=primary?30:26,FontSize=13,Padding=primary?new(8,4,8,4):new(6,2,6,2),Margin=new(0,0,5,2),HorizontalAlignment=HorizontalAlignment.Left,Background=new SolidColorBrush(Color.FromRgb(221,221,221)),BorderBrush=new SolidColorBrush(Color.FromRgb(119,119,119)),BorderThickness=new(1)};
        b.Click+=(_,_)=>run();p.Children.Add(b);return b;
    }

    /// <summary>
    /// Each context input is placed beside its caption in contextRow, and the caption text is also
    /// passed to PreloadViewport.Name.
    /// </summary>
    void ContextField(string name,TextBox input)
    {
        var line=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,0,8,1)};
        line.Children.Add(new TextBlock{Text=name,FontSize=13,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,5,0)});
        PreloadViewport.Name(input,name);input.MinHeight=25;input.FontSize=13;input.Margin=new(0);line.Children.Add(input);contextRow.Children.Add(line);
    }
    void Tab(string title,Panel body){
        // The vertical scrollbar is always visible and horizontal scrolling is disabled, so wide
        // content wraps or clips.
        var tab=new TabItem{Header=title};var scroll=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Visible,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Focusable=true};tab.Content=scroll;tabs.Items.Add(tab);
    }
    void Field(Panel panel,string key,string label,string tip="")
    {
        var line=new WrapPanel{Margin=new(0,2,0,2)};var caption=Text(label);caption.MinWidth=270;line.Children.Add(caption);
        // The Evidence box is wider than the numeric boxes. An empty tip falls back to the generic
        // number-format guidance.
        var box=new TextBox{Width=key=="Evidence"?390:150,MinHeight=25,FontSize=13,ToolTip=Tip(tip.Length>0?tip:"Sin separadores de miles, con punto decimal. Blanco es faltante. Reemplazo total evita volver a sumar el XML.")};
        PreloadViewport.Name(box,label,key);
        fields.Add(key,box);line.Children.Add(box);panel.Children.Add(line);
        box.TextChanged+=(_,_)=>{
            if(setting||capture==null||context==null)return;
            // Edits are refused for XML-driven keys, while Matches is false or while busy. The
            // stored value is written back, with "" when the key is absent, and setting guards the
            // write so it does not re-enter this handler.
            if(FieldIsXml(key)||!Matches()||IsBusy){setting=true;box.Text=capture.Period(context.Taxpayer.Month).Fields.GetValueOrDefault(key,"");setting=false;return;}
            // Accepted text is saved for the current month, and any key other than Evidence also
            // switches the view to manual mode.
            Mutation(()=>{PreloadCaptureWorkflow.Field(capture,context.Taxpayer.Month,key,box.Text);
                if(key!="Evidence")MakeManual();});
        };
    }
    /// <summary>
    /// Index 0 is always "Pendiente", followed by the given options.
    /// </summary>
    void Choice(Panel panel,string key,string label,params string[] options){
        var line=new WrapPanel{Margin=new(0,2,0,2)};var caption=Text(label);caption.MinWidth=270;line.Children.Add(caption);
        var combo=new ComboBox{MinWidth=170,MaxWidth=390,FontSize=13,MinHeight=25,ToolTip=Tip(label+". Pendiente no significa cero ni no aplica.")};
        PreloadViewport.Name(combo,label,key);
        combo.Items.Add("Pendiente");foreach(var option in options)combo.Items.Add(option);combo.SelectedIndex=0;line.Children.Add(combo);panel.Children.Add(line);choices.Add(key,combo);
        // RentalPropertyType is skipped here, so its changes are not saved by this handler.
        combo.SelectionChanged+=(_,_)=>{if(key=="RentalPropertyType" || setting||capture==null||context==null)return;
            // Selecting "Pendiente" saves an empty string rather than the word, keeping pending
            // apart from a chosen option.
            Mutation(()=>PreloadCaptureWorkflow.Field(capture,context.Taxpayer.Month,key,combo.SelectedIndex>0?(combo.SelectedItem?.ToString()??""):"",true));};
    }
}
