/*
 * Edits one month's state payroll tax (ISN) and lodging tax (ISH) capture for a taxpayer's fiscal
 * year, and shows the calculated result beside the inputs. The constructor loads candidate sources
 * from the dossier and adds back any manual sources named by saved allocations. The sites section
 * writes into year.Sites and the month's period. The allocation section adds StateTaxAllocation
 * entries, keyed by source key and site, to that same period. Edits change the in-memory year and
 * period objects directly, and only Save persists them through the store. RefreshResults runs
 * StateTaxCalculator on the current in-memory state and turns each pending issue into a button
 * that NavigatePending uses to open the related input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.StateTaxes;
using ControlCfdiFiscal.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ControlCfdiFiscal;

/// <summary>
/// Every control is created once in field initializers and added to panels by BuildSites,
/// RefreshSites and BuildAllocations. The window's state lives in year, period, sources and
/// current.
/// </summary>
internal sealed class StateTaxEditorWindow : Window
{
    /// <summary>
    /// Formats decimals into the text boxes and parses allocation dates with the same culture, so
    /// the text does not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// period is taken from year once, for profile.Month. Every period edit below changes that
    /// object, and Save stores the whole year that contains it.
    /// </summary>
    private readonly StateTaxYearCapture year; private readonly TaxpayerProfile profile; private readonly Dossier dossier; private readonly StateTaxCaptureStore store; private readonly StateTaxPeriodCapture period;
    /// <summary>
    /// sitesBody is filled once by BuildSites. allocationBody is filled once by BuildAllocations.
    /// resultsBody is rebuilt on each RefreshResults or MarkUnreviewed.
    /// </summary>
    private readonly StackPanel sitesBody=new(),allocationBody=new(),resultsBody=new();
    private readonly StackPanel siteRows=new();
    private readonly StackPanel panel=new();
    private readonly Expander siteDetails=new() { Header="Establecimientos y pagos - borrar establecimiento", IsExpanded=false, Margin=new(0,8,0,5) };
    /// <summary>
    /// When set, this replaces the delete confirmation dialog. It receives the site and the months
    /// that hold data for it, and returns true to go ahead with the deletion. When it is null, a
    /// Yes/No message box decides instead.
    /// </summary>
    internal Func<StateTaxSite,int[],bool>? DeleteSiteChoiceForVerification;
    private readonly Expander allocationDetails=new() { Header="Conceptos y documentos - detalle opcional", IsExpanded=false, Margin=new(0,8,0,5) };
    private readonly WrapPanel addSiteRow=new(),lodgingRow=new(),platformRow=new();
    /// <summary>
    /// Per-site input controls keyed by site Id. RefreshSites rebuilds them, so any typed text they
    /// hold must be copied into period by CaptureSiteInputs before a rebuild.
    /// </summary>
    private readonly Dictionary<Guid,SiteFields> siteFields=new();
    private readonly WpfComboBox state=new() { Width=215, MinHeight=26 };
    private readonly WpfComboBox site=new() { Width=220,MinHeight=26 },sourceSite=new(){Width=250,MinHeight=26},treatment=new(){Width=140,MinHeight=26},lodgingType=new(){Width=230,MinHeight=26};
    private readonly WpfTextBox siteName=new() { Width=195, MinHeight=26 },municipality=new() { Width=175, MinHeight=26 },ishFinalManual=new() { Width=135,MinHeight=26 },amount=new(){Width=135},paid=new(){Width=125},exigible=new(){Width=125},serviceDate=new(){Width=125},eventId=new(){Width=175},platformAmount=new(){Width=125},platformEvidence=new(){Width=180};
    private readonly WrapPanel ishManualRow=new();
    private readonly TextBlock municipalityLabel=Label("Municipio"),siteSummary=Label("");
    private readonly CheckBox isn=new(){Content="Impuesto sobre nóminas (ISN)"},ish=new(){Content="Impuesto sobre hospedaje (ISH)"},lodging=new(){Content="Realizo actividad propia de hospedaje"},isnCoverage=new(){Content="Clasificación y cobertura ISN revisadas"},ishCoverage=new(){Content="Clasificación y cobertura ISH revisadas"},territory=new(){Content="Territorio confirmado"},moment=new(){Content="Pago, cobro o causación confirmados"},platformConfirmed=new(){Content="Entero de plataforma acreditado"};
    private readonly ListBox sourceList=new(){MinHeight=140,MaxHeight=210};
    private readonly WpfComboBox allocationChoice=new(){Width=330,MinHeight=26};
    private readonly WpfComboBox responsible=new(){Width=140},channel=new(){Width=140};
    private readonly WrapPanel reviewRow=new(),eventRow=new();
    private readonly TextBlock message=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkRed},conceptHelp=new(){TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new(0,4,0,6)};
    /// <summary>
    /// Candidate sources shown in sourceList and passed to StateTaxCalculator. Manual entries are
    /// added to this same list.
    /// </summary>
    private readonly List<StateTaxSource> sources;
    /// <summary>
    /// The allocation being edited. Null means the next Apply creates a new allocation instead of
    /// replacing one.
    /// </summary>
    private StateTaxAllocation? current;

    private static TextBlock Label(string value)=>new(){Text=value,FontSize=12,Margin=new(0,4,0,2),TextWrapping=TextWrapping.Wrap};
    private static WpfButton Button(Panel target,string label,Action act){var b=new WpfButton{Content=label,MinHeight=28,Padding=new(7,3,7,3),Margin=new(0,3,6,3)};b.Click+=(_,_)=>act();target.Children.Add(b);return b;}
    private static WrapPanel Row(params UIElement[] children){var p=new WrapPanel{Margin=new(0,3,0,3)};foreach(var c in children)p.Children.Add(c);return p;}
    /// <summary>
    /// A blank string means no date. Any other text must match yyyy-MM-dd exactly, or ParseExact
    /// throws FormatException, which ApplyAllocation catches and shows.
    /// </summary>
    private static DateTime? Date(string text)=>text.Trim().Length==0?null:DateTime.ParseExact(text.Trim(),"yyyy-MM-dd",Inv);

    public StateTaxEditorWindow(Window owner,StateTaxYearCapture year,TaxpayerProfile profile,Dossier dossier,StateTaxCaptureStore store)
    {
        Owner=owner;Title="Impuestos estatales · Configuración opcional";Width=1020;Height=710;WindowStartupLocation=WindowStartupLocation.CenterOwner;this.year=year;this.profile=profile;this.dossier=dossier;this.store=store;period=year.Period(profile.Month);
        // Sources are read for the profile's month only, so allocations from other months of the
        // year are not listed here.
        sources=StateTaxSources.Read(dossier,profile.Month).ToList();
        // Manual sources exist only as allocation keys, so any "manual:" key without a matching
        // source is re-created here and stays editable. Keys are compared case-insensitively with
        // Distinct, so each key gives one source. The kind comes from the prefix: "manual:isn:..."
        // becomes ISN, and every other manual key becomes ISH.
        foreach(string key in period.Allocations.Select(a=>a.SourceKey).Distinct(StringComparer.OrdinalIgnoreCase).Where(k=>k.StartsWith("manual:",StringComparison.OrdinalIgnoreCase)&&!sources.Any(s=>s.Key.Equals(k,StringComparison.OrdinalIgnoreCase))))sources.Add(new(key,"",key.StartsWith("manual:isn:",StringComparison.OrdinalIgnoreCase)?StateTaxKind.Isn:StateTaxKind.Ish,"Importe manual","Captura manual del periodo",null,"Emitido","MXN",null,null,null,null,null,"","Importe capturado por el usuario",true));
        var root=new DockPanel{Margin=new(8)};Content=root;
        var top=new Border{Background=new SolidColorBrush(Color.FromRgb(27,66,91)),Padding=new(9),Child=new TextBlock{Text="Impuestos estatales · "+profile.Period+" · "+profile.Rfc,Foreground=Brushes.White,FontSize=16}};DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
        // Save persists and closes the window. Cerrar closes it without saving, so edits made in
        // memory are not written.
        var footerButtons=new WrapPanel();Button(footerButtons,"Guardar y calcular",Save);Button(footerButtons,"Cerrar",Close);
        var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);footer.Children.Add(message);footer.Children.Add(footerButtons);
        // Horizontal scrolling is disabled so that wrapping labels and WrapPanels reflow to the
        // window width.
        root.Children.Add(new ScrollViewer(){Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Margin=new(5,8,5,3)});
        panel.Children.Add(sitesBody);

        // The order of children sets the layout: the site inputs come first, then the results box,
        // then the two collapsible detail sections.
        panel.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(232,243,251)),BorderBrush=new SolidColorBrush(Color.FromRgb(172,207,244)),BorderThickness=new(1),Padding=new(8),Margin=new(0,8,0,4),Child=resultsBody});
        siteDetails.Content=siteRows;
        allocationDetails.Content=allocationBody;
        panel.Children.Add(siteDetails);panel.Children.Add(allocationDetails);
        // BuildSites also builds the allocation section through RefreshSites, so both sections
        // exist before the first results render.
        BuildSites();RefreshResults();LocalQaSession.Position(this);
    }

    private void BuildSites()
    {
        sitesBody.Children.Clear();
        sitesBody.Children.Add(Label("Estado de actividad: selecciona donde se presta el hospedaje; puede ser distinto del domicilio fiscal. Ejemplo: domicilio en Puebla y alojamiento en Quintana Roo: elige Quintana Roo."));
        sitesBody.Children.Add(Label("Periodo heredado: "+profile.Period+". Elige el estado donde ocurre la actividad; domicilio fiscal y ClaveEntFed sólo son indicios."));
        // The list of state names is added here only, because BuildSites runs once from the
        // constructor.
        foreach(string s in StateTaxStates.Names)state.Items.Add(s);
        addSiteRow.Children.Add(Label("Estado de actividad"));
        addSiteRow.Children.Add(state);
        addSiteRow.Children.Add(Label("Nombre opcional"));
        addSiteRow.Children.Add(siteName);
        addSiteRow.Children.Add(municipalityLabel);addSiteRow.Children.Add(municipality);
        // Per-site values are captured before RefreshSites rebuilds their controls; otherwise
        // typed payments would be lost. An invalid payment stops the add and opens the details
        // section. A blank name becomes "Establecimiento N" with N equal to the site count plus
        // one, so with two sites the new name is "Establecimiento 3". A municipality is kept only
        // for Chihuahua. The new site becomes the period's selected site, and the add inputs are
        // cleared.
        Button(addSiteRow,"Agregar establecimiento",()=>{var selected=state.SelectedItem as string;if(selected is null){message.Text="Selecciona el estado donde ocurre la actividad.";FocusField(state);return;}StateTaxSite site;try{CaptureSiteInputs();}catch(ArgumentException ex){message.Text=ex.Message;siteDetails.IsExpanded=true;return;}site=new(){Name=siteName.Text.Trim().Length==0?"Establecimiento "+(year.Sites.Count+1):siteName.Text.Trim(),State=selected,Municipality=selected=="Chihuahua"?municipality.Text.Trim():""};year.Sites.Add(site);period.SelectedSiteId=site.Id;siteName.Clear();state.SelectedIndex=-1;municipality.Clear();RefreshSites();MarkUnreviewed();});
        // Only Chihuahua asks for a municipality. The pair is hidden again when the selection
        // changes to any other state or to none.
        state.SelectionChanged+=(_,_)=>{bool show=state.SelectedItem?.ToString()=="Chihuahua";municipality.Visibility=municipalityLabel.Visibility=show?Visibility.Visible:Visibility.Collapsed;};
        municipality.Visibility=municipalityLabel.Visibility=Visibility.Collapsed;
        sitesBody.Children.Add(addSiteRow);sitesBody.Children.Add(siteSummary);
        sitesBody.Children.Add(Label("Impuestos del periodo"));
        // The checkbox states come from the saved period. Save later copies them back.
        isn.IsChecked=period.IsnSelected;ish.IsChecked=period.IshSelected;lodging.IsChecked=period.OwnLodgingActivity;isnCoverage.IsChecked=period.IsnCoverageConfirmed;ishCoverage.IsChecked=period.IshCoverageConfirmed;foreach(var c in new[] { isn,ish })sitesBody.Children.Add(c);
        // A null manual amount shows as empty, meaning the automatic ISH total from the XML
        // applies. An explicit 0 is shown and kept.
        ishFinalManual.Text=period.IshFinalManual?.ToString(Inv)??"";
        ishManualRow.Children.Add(Label("Impuesto a pagar manual (ISH, opcional)"));ishManualRow.Children.Add(ishFinalManual);
        // Clearing the box returns to the automatic total on the next Save.
        Button(ishManualRow,"Restablecer automático",()=>{ishFinalManual.Clear();MarkUnreviewed();FocusField(ishFinalManual);});
        sitesBody.Children.Add(ishManualRow);
        sitesBody.Children.Add(Label("El importe manual sustituye el total ISH de XML para este periodo; cero expreso es válido. Vacío vuelve a la precarga automática."));
        // Toggling either tax changes which site and allocation inputs are visible, and marks the
        // shown results as stale.
        isn.Checked+=(_,_)=>{UpdateConditionalFields();MarkUnreviewed();};isn.Unchecked+=(_,_)=>{UpdateConditionalFields();MarkUnreviewed();};
        ish.Checked+=(_,_)=>{UpdateConditionalFields();MarkUnreviewed();};ish.Unchecked+=(_,_)=>{UpdateConditionalFields();MarkUnreviewed();};
        sitesBody.Children.Add(Label("Los XML se muestran como candidatos. Puedes incluir, excluir o capturar una base manual; el calculo usa lo que elijas."));
        RefreshSites();
        // The state combo is restored from the period's selected site, or from the only site if
        // there is exactly one. Setting it fires the Chihuahua visibility handler.
        var selectedSite=year.Sites.FirstOrDefault(s=>period.SelectedSiteId==s.Id);if(selectedSite is null&&year.Sites.Count==1)selectedSite=year.Sites[0];
        if(selectedSite is not null)state.SelectedItem=selectedSite.State;
    }

    private void RefreshSites()
    {
        // The site and source-site combos hold the site objects themselves; DisplayMemberPath
        // shows their Name.
        site.Items.Clear();sourceSite.Items.Clear();
        foreach(var s in year.Sites){site.Items.Add(s);sourceSite.Items.Add(s);}
        site.DisplayMemberPath=sourceSite.DisplayMemberPath="Name";
        // The old per-site controls are discarded here, so callers that keep user edits run
        // CaptureSiteInputs first.
        siteRows.Children.Clear();siteFields.Clear();
        siteRows.Children.Add(Label("Marca Sin nómina o Sin hospedaje cuando corresponda. Pago vacío queda pendiente; cero expreso es válido."));
        siteSummary.Text=year.Sites.Count==0?"Sin establecimiento. Elige un estado para empezar.":"Establecimientos: "+string.Join(" · ",year.Sites.Select(s=>s.Name+" ("+s.State+")"));
        foreach(var s in year.Sites){
            var f=new SiteFields();siteFields[s.Id]=f;
            // No-payroll and no-lodging confirmations are stored per site Id, but the deduction
            // confirmation is stored per state name. Two sites in the same state therefore share
            // one deduction flag.
            f.NoPayroll.IsChecked=period.NoPayrollConfirmed.Contains(s.Id);f.NoLodging.IsChecked=period.NoLodgingConfirmed.Contains(s.Id);f.Deduction.IsChecked=period.DeductionsConfirmed.Contains(s.State);
            // The 8 UMA deduction checkbox is offered only for Querétaro sites.
            f.Deduction.Visibility=s.State=="Querétaro"?Visibility.Visible:Visibility.Collapsed;
            // A missing payment shows as empty, meaning pending. A stored 0 shows as "0".
            f.Municipality.Text=s.Municipality;f.IsnPayment.Text=period.IsnPayments.GetValueOrDefault(s.Id)?.ToString(Inv)??"";f.IshPayment.Text=period.IshPayments.GetValueOrDefault(s.Id)?.ToString(Inv)??"";
            f.MunicipalityGroup.Children.Add(Label("Municipio"));f.MunicipalityGroup.Children.Add(f.Municipality);
            f.IsnGroup.Children.Add(f.NoPayroll);f.IsnGroup.Children.Add(f.Deduction);f.IsnGroup.Children.Add(Label("ISN pagado"));f.IsnGroup.Children.Add(f.IsnPayment);
            f.IshGroup.Children.Add(f.NoLodging);f.IshGroup.Children.Add(Label("ISH pagado"));f.IshGroup.Children.Add(f.IshPayment);
            var row=Row(Label(s.Name+" · "+s.State),f.MunicipalityGroup,f.IsnGroup,f.IshGroup);
            // The lambda captures this iteration's site, so each row's button deletes its own
            // site.
            Button(row,"Borrar establecimiento",()=>DeleteSite(s));
            siteRows.Children.Add(row);
        }
        UpdateConditionalFields();
        // The allocation section is built only while it is still empty. This keeps later
        // RefreshSites calls from adding its controls and event handlers a second time.
        if(allocationBody.Children.Count==0)BuildAllocations();
    }

    private void DeleteSite(StateTaxSite target)
    {
        // Typed per-site values are saved before the rebuild that follows a deletion. An invalid
        // payment cancels the deletion.
        try{CaptureSiteInputs();}catch(ArgumentException ex){message.Text=ex.Message;siteDetails.IsExpanded=true;return;}
        var months=year.MonthsWithSiteData(target.Id);
        // Confirmation is asked only when some month of the year holds data for the site. The test
        // delegate takes precedence over the dialog, which defaults to No.
        if(months.Length>0 && !(DeleteSiteChoiceForVerification?.Invoke(target,months)??MessageBox.Show(this,"Este establecimiento tiene importes u opciones en los meses "+string.Join(", ",months.Select(m=>m.ToString("00")))+" del ejercicio "+profile.Year+
            ". Borrarlo quitará sus asignaciones, pagos y ajustes de esos meses. Los XML y otros establecimientos permanecen. ¿Borrar definitivamente?","Borrar establecimiento",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes))return;
        // Whether the site was selected is read before deletion, because the site is gone
        // afterwards.
        bool selected=period.SelectedSiteId==target.Id || ReferenceEquals(site.SelectedItem,target);
        year.DeleteSite(target.Id);
        // The state combo is cleared only when it still shows the deleted site's state. Otherwise
        // a Save could bring back a site for that state.
        if(selected && Equals(state.SelectedItem,target.State))state.SelectedIndex=-1;
        // The deletion exists only in memory until Save writes the year.
        RefreshSites();MarkUnreviewed();message.Text="Establecimiento borrado del expediente en edición. Pulsa Guardar y calcular para conservar el cambio.";
    }

    /// <summary>
    /// The ISH-only controls, and each site's ISN or ISH group, follow the two tax checkboxes. The
    /// municipality group appears only for Chihuahua sites.
    /// </summary>
    private void UpdateConditionalFields(){
        lodging.Visibility=ishCoverage.Visibility=ish.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        ishManualRow.Visibility=ish.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        // siteFields is rebuilt from year.Sites in RefreshSites, so Single finds exactly one site
        // for each key.
        foreach(var pair in siteFields){var id=pair.Key;var f=pair.Value;var s=year.Sites.Single(x=>x.Id==id);
            f.MunicipalityGroup.Visibility=s.State=="Chihuahua"?Visibility.Visible:Visibility.Collapsed;
            f.IsnGroup.Visibility=isn.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
            f.IshGroup.Visibility=ish.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        }
        UpdateAllocationFields();
    }

    /// <summary>
    /// The confirmation sets are rebuilt from the checkboxes, not merged, so unchecking a box
    /// removes its entry. A municipality is copied back only for Chihuahua sites. Payments go
    /// through SetPayment, whose ArgumentException reaches the caller.
    /// </summary>
    private void CaptureSiteInputs()
    {
        period.NoPayrollConfirmed.Clear();period.NoLodgingConfirmed.Clear();period.DeductionsConfirmed.Clear();
        foreach(var (id,f) in siteFields){var s=year.Sites.Single(x=>x.Id==id);if(s.State=="Chihuahua")s.Municipality=f.Municipality.Text.Trim();if(f.NoPayroll.IsChecked==true)period.NoPayrollConfirmed.Add(id);if(f.NoLodging.IsChecked==true)period.NoLodgingConfirmed.Add(id);if(f.Deduction.IsChecked==true)period.DeductionsConfirmed.Add(s.State);SetPayment(period.IsnPayments,id,f.IsnPayment.Text);SetPayment(period.IshPayments,id,f.IshPayment.Text);}    }

    private void BuildAllocations()
    {
        // Runs once. The concept list, the allocation selector and the allocation inputs are built
        // here, and their handlers are attached a single time.
        allocationBody.Children.Clear();allocationBody.Children.Add(Label("ISN: las partidas requieren asignación. ISH explícito en XML emitidos del periodo se suma una vez, salvo fuentes excluidas; el importe final manual lo sustituye. Base vacía permanece pendiente."));
        // Selecting a source loads its first existing allocation, or a new blank one, through
        // SelectSource.
        sourceList.Items.Clear();foreach(var s in sources)sourceList.Items.Add(s);sourceList.DisplayMemberPath="Description";sourceList.SelectionChanged+=(_,_)=>SelectSource();allocationBody.Children.Add(sourceList);
        allocationBody.Children.Add(conceptHelp);
        // The "+ Nueva asignación" item has no Tag, so choosing it sets current to null and
        // LoadCurrent leaves the inputs cleared.
        allocationChoice.SelectionChanged+=(_,_)=>{current=(allocationChoice.SelectedItem as ComboBoxItem)?.Tag as StateTaxAllocation;LoadCurrent();};
        allocationBody.Children.Add(Row(Label("Asignación existente o nueva"),allocationChoice));
        var sourceActions=new WrapPanel();
        // The CFDI is found by matching UUIDs case-insensitively. When no document matches,
        // nothing opens.
        Button(sourceActions,"Ver CFDI",()=>{if(sourceList.SelectedItem is not StateTaxSource source)return;var document=dossier.Documents.FirstOrDefault(d=>d.Document.Uuid.Equals(source.Uuid,StringComparison.OrdinalIgnoreCase));if(document!=null)CfdiSourcePreviewWindow.Show(this,document);});
        Button(sourceActions,"Agregar importe sin XML",()=>{
            // The key is "manual:isn:" or "manual:ish:" followed by a 32-digit hex Guid. The
            // constructor relies on this prefix to rebuild the source after reopening. The kind is
            // ISN when the ISN box is checked and ISH otherwise.
            var source=new StateTaxSource("manual:"+(isn.IsChecked==true?"isn":"ish")+":"+Guid.NewGuid().ToString("N"),"",isn.IsChecked==true?StateTaxKind.Isn:StateTaxKind.Ish,"Importe manual","Captura manual del periodo",null,"Emitido","MXN",null,null,null,null,null,"","Importe capturado por el usuario",true);
            // Selecting the new entry runs SelectSource, so the user can start assigning it right
            // away.
            sources.Add(source);sourceList.Items.Add(source);sourceList.SelectedItem=source;
        });
        allocationBody.Children.Add(sourceActions);
        // The treatment combo lists every StateTaxTreatment value. ClearInputs defaults it to
        // Include.
        allocationBody.Children.Add(Label("Asignación del concepto seleccionado"));treatment.ItemsSource=Enum.GetValues<StateTaxTreatment>();
        lodgingType.ItemsSource=new[] { "Hotel/hostal/motel","Hotel/hostal","Motel","Casa/departamento","Villa","Campamento/paradero","Tiempo compartido","Intermediación digital" };
        channel.ItemsSource=new[] { "Directo","Plataforma","Agencia","Otro" };responsible.ItemsSource=new[] { "Prestador","Plataforma","Intermediario","Por revisar" };
        allocationBody.Children.Add(Row(Label("Establecimiento"),sourceSite,Label("Tratamiento"),treatment,Label("Base local MXN"),amount));
        lodgingRow.Children.Add(Label("Tipo hospedaje"));lodgingRow.Children.Add(lodgingType);lodgingRow.Children.Add(Label("Canal"));lodgingRow.Children.Add(channel);lodgingRow.Children.Add(Label("Responsable"));lodgingRow.Children.Add(responsible);
        platformRow.Children.Add(Label("Retenido plataforma"));platformRow.Children.Add(platformAmount);
        // Changing the channel re-evaluates whether the platform withholding row is shown.
        allocationBody.Children.Add(lodgingRow);allocationBody.Children.Add(platformRow);channel.SelectionChanged+=(_,_)=>UpdateAllocationFields();
        var allocationActions=new WrapPanel();
        // Removing the allocation returns the source to pending. The change is in memory only
        // until Save.
        Button(allocationActions,"Aplicar asignación",ApplyAllocation);Button(allocationActions,"Restablecer asignación",()=>{if(current is not null){period.Allocations.Remove(current);current=null;RefreshAllocationChoices(null);message.Text="Asignación restablecida a pendiente; guarda el expediente.";RefreshResults();}});
        // Selects "+ Nueva asignación", which clears the inputs so a second site can take part of
        // the same CFDI.
        Button(allocationActions,"Otra asignación del mismo CFDI",()=>RefreshAllocationChoices(null));
        allocationBody.Children.Add(allocationActions);
        allocationBody.Children.Add(Label("Se pueden repartir importes entre establecimientos sin exceder el original. Para una exclusión, elige Exclude; no se convierte en cero."));
    }

    /// <summary>
    /// The lodging row is shown only for ISH sources. The platform row also needs the Plataforma
    /// channel or an amount already typed, so a typed withholding value stays visible.
    /// </summary>
    private void UpdateAllocationFields(){var source=sourceList.SelectedItem as StateTaxSource;bool ishSource=source?.Kind==StateTaxKind.Ish;lodgingRow.Visibility=ishSource?Visibility.Visible:Visibility.Collapsed;platformRow.Visibility=ishSource && (channel.SelectedItem?.ToString()=="Plataforma" || platformAmount.Text.Length>0)?Visibility.Visible:Visibility.Collapsed;}

    /// <summary>
    /// Checks run in order and the first match wins. Manual prefixes are tested before the kind, so
    /// a manual ISN entry gets the manual help, not the payroll help.
    /// </summary>
    private static string SourceHelp(StateTaxSource source)
    {
        if(source.Key.StartsWith("manual:ish:",StringComparison.OrdinalIgnoreCase))
            return "Ayuda: esta base de hospedaje la capturas directamente para el periodo abierto, sin CFDI. Ejemplo: base local 1,000 MXN; el programa aplica la tasa de la modalidad y el estado elegidos.";
        if(source.Key.StartsWith("manual:isn:",StringComparison.OrdinalIgnoreCase))
            return "Ayuda: esta partida de nomina se captura sin CFDI y se asigna al establecimiento. Ejemplo: pago gravado de 1,000 MXN; captura la base que deseas considerar.";
        // ISN text depends on whether the description mentions SUBSIDIO, compared
        // case-insensitively.
        if(source.Kind==StateTaxKind.Isn)
            return source.Description.Contains("SUBSIDIO",StringComparison.OrdinalIgnoreCase)
                ?"Ayuda: el subsidio aparece como otro pago de nomina; no se suma por solo verlo. Ejemplo: si no forma parte de la base que decides usar, elige Exclude."
                :"Ayuda: esta percepcion de nomina es candidata a ISN. Ejemplo: si el sueldo de 1,000 MXN corresponde al establecimiento, elige Include y captura la base local; puedes corregirla o excluirla.";
        // Only an issued income XML in MXN that carries an explicit local tax gets the "added
        // once" help text.
        if(source.Direction=="Emitido"&&source.Concept=="Ingreso emitido"&&source.LocalTax is not null&&source.Currency=="MXN")
            return "Ayuda: el ISH explícito de este XML emitido del periodo entra en la suma automática una sola vez; no se vuelve a multiplicar por la tasa. Ejemplo: ISH de 35 MXN aporta 35 MXN. Puedes excluir la fuente o sustituir el total con Impuesto a pagar manual.";
        if(source.Direction=="Recibido")
            return "Ayuda: este gasto recibido se muestra como referencia; no es un ingreso propio de hospedaje. Ejemplo: un hotel que pagaste no aumenta tu ISH.";
        if(source.Concept=="Nota de crédito emitida")
            return "Ayuda: la nota no reduce automaticamente el impuesto; puedes ajustar la base que capturas. Ejemplo: si un servicio se devolvio, modifica la base del periodo correspondiente.";
        // The fallback covers any other ISH candidate, such as issued income without an explicit
        // local tax.
        return "Ayuda: este ingreso XML es candidato, no una base de hospedaje confirmada. Ejemplo: si 1,000 MXN corresponden a alojamiento, elige Include, establecimiento, modalidad y base local; si no corresponden, elige Exclude.";
    }

    /// <summary>
    /// Shows a summary of the source, then selects its first existing allocation; if it has none,
    /// "+ Nueva" is selected. The help text and row visibility follow the source.
    /// </summary>
    private void SelectSource(){if(sourceList.SelectedItem is not StateTaxSource source)return;message.Text=source.Kind+" · "+source.Description+" · "+source.Uuid+" · XML "+StateTaxAmount.Display(source.Amount)+". "+source.Evidence;RefreshAllocationChoices(period.Allocations.FirstOrDefault(a=>a.SourceKey==source.Key));conceptHelp.Text=SourceHelp(source);UpdateAllocationFields();}

    private void RefreshAllocationChoices(StateTaxAllocation? selected)
    {
        // Without a selected source the combo stays empty, so current is not reset by this call.
        allocationChoice.Items.Clear();var source=sourceList.SelectedItem as StateTaxSource;if(source is null)return;
        // One item per allocation of this source. The label uses the site name, or the generic
        // word when the site no longer exists.
        foreach(var a in period.Allocations.Where(a=>a.SourceKey==source.Key)){string name=year.Sites.FirstOrDefault(s=>s.Id==a.SiteId)?.Name??"Establecimiento";allocationChoice.Items.Add(new ComboBoxItem{Content=name+" · "+a.Treatment+" · "+StateTaxAmount.Display(a.Amount),Tag=a});}
        // "+ Nueva" is always last. When selected matches no item, the selection falls back to it.
        // Setting SelectedItem fires the combo handler, which sets current and reloads the inputs.
        var next=new ComboBoxItem{Content="+ Nueva asignación"};allocationChoice.Items.Add(next);allocationChoice.SelectedItem=allocationChoice.Items.Cast<ComboBoxItem>().FirstOrDefault(x=>ReferenceEquals(x.Tag,selected))??next;
    }

    private void LoadCurrent()
    {
        // Inputs are cleared first, so a new allocation starts from the defaults.
        ClearInputs();if(current is null)return;
        // The site is looked up by Id, so a deleted site leaves the combo empty.
        sourceSite.SelectedItem=year.Sites.FirstOrDefault(s=>s.Id==current.SiteId);treatment.SelectedItem=current.Treatment;amount.Text=current.Amount?.ToString(Inv)??"";
        territory.IsChecked=current.TerritoryConfirmed;moment.IsChecked=current.PaymentOrCollectionConfirmed;paid.Text=current.PaidDate?.ToString("yyyy-MM-dd")??"";exigible.Text=current.ExigibleDate?.ToString("yyyy-MM-dd")??"";serviceDate.Text=current.TaxMomentDate?.ToString("yyyy-MM-dd")??"";eventId.Text=current.EconomicEventId;
        lodgingType.SelectedItem=current.LodgingType;channel.SelectedItem=current.Channel;responsible.SelectedItem=current.Responsible;
        platformAmount.Text=current.PlatformWithheld?.ToString(Inv)??"";platformEvidence.Text=current.PlatformEvidenceUuid;
        platformConfirmed.IsChecked=current.PlatformRemittanceConfirmed;
        UpdateAllocationFields();
    }

    /// <summary>
    /// Restores the defaults for a new allocation: no site, Include, blank amounts and dates, and
    /// all confirmations unchecked.
    /// </summary>
    private void ClearInputs(){sourceSite.SelectedIndex=-1;treatment.SelectedItem=StateTaxTreatment.Include;amount.Clear();territory.IsChecked=false;moment.IsChecked=false;paid.Clear();exigible.Clear();serviceDate.Clear();eventId.Clear();lodgingType.SelectedIndex=-1;channel.SelectedIndex=-1;responsible.SelectedIndex=-1;platformAmount.Clear();platformEvidence.Clear();platformConfirmed.IsChecked=false;UpdateAllocationFields();}
    private void ApplyAllocation()
    {
        try{
            // A source and a site are both required before anything is parsed.
            if(sourceList.SelectedItem is not StateTaxSource source|| sourceSite.SelectedItem is not StateTaxSite site)throw new ArgumentException("Selecciona fuente y establecimiento.");
            // Blank text becomes null, meaning pending. Non-blank text is parsed by
            // StateTaxAmount.Parse.
            decimal? filledAmount=amount.Text.Trim().Length==0?null:StateTaxAmount.Parse(amount.Text);var platform=platformAmount.Text.Trim().Length==0?null:StateTaxAmount.Parse(platformAmount.Text);
            // Non-blank text that Parse turns into null is an input error, unlike blank text,
            // which deliberately stays pending.
            if((amount.Text.Trim().Length>0&&filledAmount is null)||(platformAmount.Text.Trim().Length>0&&platform is null))throw new ArgumentException("Importe inválido: usa número no negativo; blanco conserva pendiente.");
            var previous=current;
            // With no treatment selected, Include is used.
            var next=new StateTaxAllocation{SourceKey=source.Key,SiteId=site.Id,Amount=filledAmount,Treatment=(StateTaxTreatment)(treatment.SelectedItem??StateTaxTreatment.Include),TerritoryConfirmed=territory.IsChecked==true,PaymentOrCollectionConfirmed=moment.IsChecked==true,PaidDate=Date(paid.Text),ExigibleDate=Date(exigible.Text),TaxMomentDate=Date(serviceDate.Text),EconomicEventId=eventId.Text.Trim(),LodgingType=lodgingType.SelectedItem?.ToString()??"",Channel=channel.SelectedItem?.ToString()??"",Responsible=responsible.SelectedItem?.ToString()??"",PlatformWithheld=platform,PlatformEvidenceUuid=platformEvidence.Text.Trim(),PlatformRemittanceConfirmed=platformConfirmed.IsChecked==true};
            // The edited allocation is replaced rather than duplicated. Any other allocation for
            // the same source and site is also removed, so each source and site pair keeps at most
            // one entry. For example, editing site A's entry and picking site B drops A's entry
            // and replaces B's.
            if(previous is not null)period.Allocations.Remove(previous);
            period.Allocations.RemoveAll(x=>x.SourceKey==next.SourceKey&&x.SiteId==next.SiteId);period.Allocations.Add(next);current=next;
            // Results are recalculated from memory. Nothing is written until Save.
            RefreshAllocationChoices(next);message.Text="Asignación capturada. Guarda para cifrar el expediente.";RefreshResults();
        }catch(Exception ex) when(ex is ArgumentException or FormatException){message.Text=ex.Message;allocationDetails.IsExpanded=true;FocusField(amount);}
    }

    private void Save()
    {
        try{
            // The manual ISH amount is validated before anything is changed, so an invalid value
            // leaves the period untouched.
            var manual=ishFinalManual.Text.Trim();var parsedManual=manual.Length==0?null:StateTaxAmount.Parse(manual);if(manual.Length>0&&parsedManual is null)throw new ArgumentException("Impuesto a pagar manual inválido: usa un importe no negativo o deja vacío para volver al XML.");
            // The site values go into period first, so an invalid payment stops the save before
            // store.Save runs.
            CaptureSiteInputs();string? selectedState=state.SelectedItem as string;if(selectedState is not null){
                var name=siteName.Text.Trim();
                // The site is resolved in three steps. First the period's selected site is used if
                // its state matches and, when a name was typed, its name too. Next any site of
                // that state and name is used. Otherwise a new site is created. With no sites and
                // a blank name, the new site is "Establecimiento 1".
                StateTaxSite? selected=year.Sites.FirstOrDefault(s=>period.SelectedSiteId==s.Id&&s.State==selectedState&&(name.Length==0||s.Name.Equals(name,StringComparison.OrdinalIgnoreCase)));
                selected??=year.Sites.FirstOrDefault(s=>s.State==selectedState&&(name.Length==0||s.Name.Equals(name,StringComparison.OrdinalIgnoreCase)));
                if(selected is null){selected=new StateTaxSite{Name=name.Length>0?name:"Establecimiento "+(year.Sites.Count+1),State=selectedState,Municipality=selectedState=="Chihuahua"?municipality.Text.Trim():""};year.Sites.Add(selected);}period.SelectedSiteId=selected.Id;}
            // The checkbox and manual values are copied into period only here, so the ISN/ISH
            // choices and coverage are saved only through Save.
            period.IsnSelected=isn.IsChecked==true;period.IshSelected=ish.IsChecked==true;period.IshFinalManual=parsedManual;period.OwnLodgingActivity=lodging.IsChecked==true;period.IsnCoverageConfirmed=isnCoverage.IsChecked==true;period.IshCoverageConfirmed=ishCoverage.IsChecked==true;
            // The window closes only after store.Save returns. On an I/O, argument or
            // cryptographic error, the message is shown and the window stays open with the edits
            // still in memory.
            store.Save(profile,year);message.Text="Expediente estatal cifrado y conservado para RFC, ejercicio y periodo.";RefreshSites();RefreshResults();Close();
        }catch(Exception ex) when(ex is IOException or ArgumentException or CryptographicException){message.Text=ex.Message;}
    }
    /// <summary>
    /// Blank text removes the entry, leaving the payment pending. A parsed value, including 0, is
    /// stored. Text that Parse rejects throws.
    /// </summary>
    private static void SetPayment(Dictionary<Guid,decimal?> target,Guid id,string text){if(text.Trim().Length==0){target.Remove(id);return;}var value=StateTaxAmount.Parse(text);if(value is null)throw new ArgumentException("Pago inválido: captura importe no negativo o deja vacío.");target[id]=value;}

    private void FocusField(FrameworkElement target)
    {
        // Focusing is deferred to Loaded priority so that expanders opened just before have
        // finished layout. It does nothing if the window is no longer visible.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>
        {
            if(!IsVisible)return;
            // Layout is forced before BringIntoView, so the target's position inside the scroll
            // viewer is current.
            UpdateLayout();
            target.BringIntoView();
            FocusManager.SetFocusedElement(this,target);
            target.Focus();
            Keyboard.Focus(target);
        }));
    }

    private void MarkUnreviewed()
    {
        // The calculated figures are replaced with a stale-results notice until the next
        // RefreshResults, which runs on Apply, Reset or Save.
        resultsBody.Children.Clear();
        resultsBody.Children.Add(new TextBlock{Text="Resultado y pendientes",FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(27,66,91))});
        resultsBody.Children.Add(Label("Cambios sin guardar. Pulsa Guardar y calcular para actualizar resultados. Una base vacia permanece pendiente; cero expreso se conserva."));
    }

    private void NavigatePending(StateTaxLineResult line,string issue)
    {
        // detail is null when the line's site has no row, for example when there are no sites.
        // SiteControl then targets the sites expander instead.
        var detail=siteFields.GetValueOrDefault(line.SiteId);
        FrameworkElement target;
        FrameworkElement SiteControl(Func<SiteFields,FrameworkElement> select)=>detail is null?siteDetails:select(detail);
        // The target is chosen by case-insensitive substrings of the issue text, tested in order,
        // and the first match wins. For example, an issue mentioning both "cobertura" and "base"
        // goes to the source list, not to the amount box.
        if(issue.Contains("impuesto a pagar manual",StringComparison.OrdinalIgnoreCase))target=ishFinalManual;
        else if(issue.Contains("cobertura",StringComparison.OrdinalIgnoreCase)||issue.Contains("clasificación",StringComparison.OrdinalIgnoreCase)){allocationDetails.IsExpanded=true;target=sourceList;}
        else if(issue.Contains("Cuota municipal",StringComparison.OrdinalIgnoreCase)){siteDetails.IsExpanded=true;message.Text="La cuota municipal sigue pendiente de determinar; este subtotal no la incluye. Revisa Avisos y cobertura.";target=SiteControl(f=>f.Municipality);}
        else if(issue.Contains("municipio",StringComparison.OrdinalIgnoreCase)){siteDetails.IsExpanded=true;target=SiteControl(f=>f.Municipality);}
        else if(issue.Contains("8 UMA",StringComparison.OrdinalIgnoreCase)||issue.Contains("deducción",StringComparison.OrdinalIgnoreCase)){siteDetails.IsExpanded=true;target=SiteControl(f=>f.Deduction);}
        else if(issue.Contains("pago estatal",StringComparison.OrdinalIgnoreCase)){siteDetails.IsExpanded=true;target=line.Kind==StateTaxKind.Isn?SiteControl(f=>f.IsnPayment):SiteControl(f=>f.IshPayment);}
        else if(issue.Contains("ausencia",StringComparison.OrdinalIgnoreCase)||issue.Contains("sin operaciones",StringComparison.OrdinalIgnoreCase)){siteDetails.IsExpanded=true;target=line.Kind==StateTaxKind.Isn?SiteControl(f=>f.NoPayroll):SiteControl(f=>f.NoLodging);}
        else if(issue.Contains("establecimiento",StringComparison.OrdinalIgnoreCase)&&year.Sites.Count==0)target=state;
        else
        {
            // Issues with no site-level match are about allocations, so the source list is opened
            // and a related source is selected.
            allocationDetails.IsExpanded=true;
            // The first source of the line's kind whose UUID belongs to the line is chosen.
            // Failing that, the first source of that kind is used.
            var source=sources.FirstOrDefault(s=>s.Kind==line.Kind&&line.Uuids.Contains(s.Uuid))??sources.FirstOrDefault(s=>s.Kind==line.Kind);
            if(source!=null)sourceList.SelectedItem=source;
            // A second substring chain picks the allocation input. Any issue that matches none of
            // its words falls back to the site combo.
            target=issue.Contains("base",StringComparison.OrdinalIgnoreCase)?amount:
                (issue.Contains("territorio",StringComparison.OrdinalIgnoreCase)||issue.Contains("lugar",StringComparison.OrdinalIgnoreCase))?sourceSite:
                issue.Contains("fecha",StringComparison.OrdinalIgnoreCase)?ishFinalManual:
                issue.Contains("evento",StringComparison.OrdinalIgnoreCase)?sourceList:
                (issue.Contains("canal",StringComparison.OrdinalIgnoreCase)||issue.Contains("plataforma",StringComparison.OrdinalIgnoreCase))?channel:
                issue.Contains("modalidad",StringComparison.OrdinalIgnoreCase)?lodgingType:issue.Contains("fuente",StringComparison.OrdinalIgnoreCase)?sourceList:
                sourceSite;
        }
        // Focus is applied after the expanders and selection changes above take effect.
        FocusField(target);
    }

    private void RefreshResults()
    {
        resultsBody.Children.Clear();
        resultsBody.Children.Add(new TextBlock{Text="Resultado y pendientes",FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(27,66,91))});
        resultsBody.Children.Add(Label("Separados del total federal. Las cifras mensuales bimestrales o trimestrales son auxiliares."));
        // The calculation uses the in-memory year, so results can show applied but unsaved
        // allocations.
        var lines=StateTaxCalculator.Calculate(year,profile.Month,sources);
        // No lines means nothing is selected or configured yet, so the guidance text replaces the
        // per-line boxes.
        if(lines.Count==0){resultsBody.Children.Add(Label("Selecciona ISN o ISH, agrega el estado de actividad y guarda para revisar resultados."));return;}
        foreach(var line in lines){
            var p=new StackPanel{Margin=new(0,5,0,5)};
            if(line.Origin.Length>0)p.Children.Add(Label("Origen del importe final: "+line.Origin));
            // When the final amount came from the manual ISH entry, the label says so; otherwise
            // it reads Calculated.
            string titleFinal=line.Origin=="Manual final"?"Impuesto a pagar manual":"Calculado";
            p.Children.Add(Label(line.Kind+" · "+line.SiteName+" · "+line.State+" · "+FrequencyLabel(line.Frequency)));
            // Platform withholding applies only to ISH, so ISN lines show "No aplica" instead of
            // an amount.
            p.Children.Add(Label("Documentado: "+StateTaxAmount.Display(line.Documented)+" | Base revisada: "+StateTaxAmount.Display(line.Base)+" | Principal: "+StateTaxAmount.Display(line.Principal)+" | Adicional: "+StateTaxAmount.Display(line.Additional)+" | "+titleFinal+": "+StateTaxAmount.Display(line.Calculated)+" | Plataforma: "+(line.Kind==StateTaxKind.Isn?"No aplica":StateTaxAmount.Display(line.PlatformWithheld))+" | Pago realizado: "+StateTaxAmount.Display(line.Payments)+" | Por conciliar: "+StateTaxAmount.Display(line.Payable)));
            foreach(var c in line.Components)p.Children.Add(Label("  "+c.Key+": "+StateTaxAmount.Display(c.Value)));
            // The rule source is shown only for verified rules. Any other status shows a
            // pending-verification note.
            p.Children.Add(Label("Regla: "+(line.RuleStatus==StateTaxRuleStatus.Verified?line.RuleSource:"Regla pendiente de verificación")));
            if(line.Pending.Count==0)p.Children.Add(Label("Sin pendientes para este calculo."));
            foreach(var issue in line.Pending){
                // Each pending issue becomes a button. Its click handler captures this line and
                // issue so NavigatePending knows which site and kind to open.
                var b=new Button{Content=new TextBlock{Text=issue+"  → Abrir",TextWrapping=TextWrapping.Wrap},Tag=issue,HorizontalAlignment=HorizontalAlignment.Left,MaxWidth=920,MinHeight=28,Padding=new(7,3,7,3),Margin=new(0,3,6,3)};
                b.Click+=(_,_)=>NavigatePending(line,issue);
                p.Children.Add(b);
            }
            resultsBody.Children.Add(new Border{BorderBrush=Brushes.LightGray,BorderThickness=new(1),Padding=new(7),Child=p});
        }
    }

    /// <summary>
    /// Any frequency other than the three named ones is labeled Variable.
    /// </summary>
    private static string FrequencyLabel(StateTaxFrequency frequency)=>frequency switch
    {
        StateTaxFrequency.Monthly=>"Mensual",
        StateTaxFrequency.Bimonthly=>"Bimestral",
        StateTaxFrequency.Quarterly=>"Trimestral",
        _=>"Variable",
    };

    /// <summary>
    /// The input controls for one site's row. RefreshSites creates one per site, and
    /// CaptureSiteInputs reads them back into period.
    /// </summary>
    private sealed class SiteFields
    {
        public readonly CheckBox NoPayroll=new(){Content="Sin nómina",Margin=new(3)},NoLodging=new(){Content="Sin hospedaje propio",Margin=new(3)},Deduction=new(){Content="Aplicar deducción 8 UMA",Margin=new(3)};
        public readonly WpfTextBox Municipality=new(){Width=150,MinHeight=25},IsnPayment=new(){Width=100,MinHeight=25},IshPayment=new(){Width=100,MinHeight=25};
        public readonly WrapPanel MunicipalityGroup=new(),IsnGroup=new(),IshGroup=new();
    }
}
