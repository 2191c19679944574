/*
 * Drives a WPF screen that turns local XML or ZIP invoice files into a reviewable 601 regime
 * determination. The constructor builds the inputs and tabs, and InitializeFiscalNavigation adds
 * the editable ones. LoadSources fills loaded (the paper) and fiscalSession, AttachFiscalSession
 * binds the session to the grids, CalculateFiscal fills fiscalResult, and export and save write
 * files from that same session. Edits go through InvalidateFiscalResult, which drops the result
 * and sets dirty. SetBusy enables export only while the boxes still match loaded, and each
 * background task rereads the profile after awaiting, before it changes shared state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using System.IO.Compression;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;
using Application = System.Windows.Application;
using ControlCfdiFiscal.Services;
using DataGridComboBoxColumn = System.Windows.Controls.DataGridComboBoxColumn;
using DataGridEditAction = System.Windows.Controls.DataGridEditAction;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IValueConverter = System.Windows.Data.IValueConverter;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGridCellEditEndingEventArgs = System.Windows.Controls.DataGridCellEditEndingEventArgs;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace ControlCfdiFiscal;

public sealed partial class Pm601View : UserControl
{
    /// <summary>
    /// The work being edited; null until a load or reopen attaches one. Calculate, save and export
    /// return early while it is null.
    /// </summary>
    Pm601Session? fiscalSession;
    /// <summary>
    /// Last determination for fiscalSession. InvalidateFiscalResult and RFC or period changes clear
    /// it, and the IVA preload uses it as the confirmed side when it is present.
    /// </summary>
    Pm601FullResult? fiscalResult;
    /// <summary>
    /// Unsaved-changes flag read by ConfirmNewWork, CanClose and HasUnsavedChanges. Only a
    /// successful save or a context switch clears it, while attaching, calculating and exporting
    /// all set it.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Holds the rows of fiscalSession.Fields whose code starts with INCOME, as filtered by
    /// UpdateNecessaryFields; the next grid holds the remaining applicable fields.
    /// </summary>
    readonly DataGrid incomeFields = EditableFields();
    readonly DataGrid determinationFields = EditableFields();
    /// <summary>
    /// Per-document decisions bound to fiscalSession.Documents; its columns are added in
    /// InitializeFiscalNavigation.
    /// </summary>
    readonly DataGrid sourceDecisions = EditGrid();
    /// <summary>
    /// Obligation list bound to fiscalSession.Obligations; its Aplica column controls which fields
    /// the two field grids show.
    /// </summary>
    readonly DataGrid applicable = EditGrid();
    readonly DataGrid obligationResults = Grid();
    readonly DataGrid ivaPreloadSummary = Grid();
    readonly DataGrid ivaPreloadDetails = Grid();
    readonly TextBlock fiscalStatus = new() { Text = "Carga XML para preparar ingresos y datos necesarios.", TextWrapping=TextWrapping.Wrap };
    readonly TextBlock sessionPath = new() { Text = "Guardado local cifrado con tu cuenta Windows; elige una carpeta al guardar.", TextWrapping=TextWrapping.Wrap };
    readonly StackPanel fiscalSettings = new();
    bool recoveryShown;
    /// <summary>
    /// Save stays disabled until AttachFiscalSession runs, and SetBusy keeps it disabled while
    /// there is no session.
    /// </summary>
    readonly Button saveSession = new() { Content="Guardar trabajo local", IsEnabled=false }, openSession = new() { Content="Reabrir trabajo local" };
    /// <summary>
    /// Editable grid base. The en-US language makes bindings without their own culture parse and
    /// show decimals with a period, which matches the invariant culture used elsewhere.
    /// </summary>
    static DataGrid EditGrid()=>new(){ AutoGenerateColumns=false, CanUserAddRows=false, Height=230, EnableRowVirtualization=true, Language=XmlLanguage.GetLanguage("en-US") };
    /// <summary>
    /// Builds the field grid shared by income and determination. Read-only columns bind one way;
    /// editable ones write back on lost focus and report conversion errors as validation errors,
    /// which CommitFiscalEdits later blocks on.
    /// </summary>
    static DataGrid EditableFields()
    {
        var grid = EditGrid();
        // The long-text columns (Concepto, Fuente / criterio, Motivo / soporte) get 330 pixels and
        // all others get 170. The second argument is the bound property name, not the header.
        void Column(string header,string p,bool ro)=>grid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(p){Mode=ro?BindingMode.OneWay:BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,ValidatesOnExceptions=true,ConverterCulture=CultureInfo.InvariantCulture},IsReadOnly=ro,Width=header is "Concepto" or "Fuente / criterio" or "Motivo / soporte"?330:170});
        Column("Concepto","Concepto",true); Column("Precargado","Precargado",true); Column("Captura si falta/corrección","Captura",false); Column("Ajuste (+/−)","Ajuste",false); Column("Considerado","Considerado",true); Column("Motivo / soporte","Motivo",false); Column("Fuente / criterio","Fuente",true);
        // Confirmado writes back on every click rather than on lost focus; the CellEditEnding
        // handler below leaves it alone only for this column.
        grid.Columns.Add(new DataGridCheckBoxColumn{Header="Confirmado",Binding=new Binding("Confirmado"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},Width=105});
        return grid;
    }
    /// <summary>
    /// Adds the session-specific parts to the panel built by the constructor, which must already
    /// hold the title, the description and reviewTabs, and wires their events. The constructor
    /// calls it once.
    /// </summary>
    void InitializeFiscalNavigation(StackPanel panel)
    {
        // Indexes 2 and 3 fall right after the title and description blocks, so the save and open
        // buttons and the path text sit above the RFC input.
        panel.Children.Insert(2, new WrapPanel{Children={saveSession,openSession}});
        panel.Children.Insert(3, sessionPath);
        var income = new StackPanel(); income.Children.Add(new TextBlock{Text="Ingresos · Precarga SubTotal sin restar descuentos/E. Completa antecedentes y ajustes con motivo. Cero debe ser explícito; vigencia y datos están pendientes hasta revisar.",TextWrapping=TextWrapping.Wrap});
        income.Children.Add(incomeFields);
        var determination = new StackPanel(); determination.Children.Add(new TextBlock{Text="Determinación · Solo datos no deducibles de XML y revisión de obligaciones. Los ajustes no cambian el XML. Marca Confirmado después de revisar el importe considerado.",TextWrapping=TextWrapping.Wrap});
        var suitability = new Expander{Header="Obligaciones, antecedentes y criterios necesarios", Content=fiscalSettings, IsExpanded=true};
        determination.Children.Add(suitability);
        determination.Children.Add(determinationFields);
        var results = new StackPanel(); results.Children.Add(new TextBlock{Text="Total documental, referencia parcial03, candidato SAT y acreditable confirmado son distintos. Sin catálogo SAT completo/version verificados, el candidato SAT queda indeterminado. Lo que no integra la referencia parcial también puede acreditar con revisión fiscal. Doble clic en resumen/motivo abre sus documentos.",TextWrapping=TextWrapping.Wrap});
        ivaPreloadSummary.Height = 190;
        ivaPreloadDetails.Height = 210;
        results.Children.Add(ivaPreloadSummary);
        results.Children.Add(ivaPreloadDetails);
        determination.Children.Add(new Expander{Header="Precarga IVA: documental / referencia SAT / confirmado", Content=results, IsExpanded=true});
        // Double-click drills into documents. A summary row carries several UUIDs in one string,
        // and a detail row joins its UUID and IdDocumento with a space; DrillIvaDocuments splits
        // on spaces.
        ivaPreloadSummary.MouseDoubleClick += (_,_) => { if (ivaPreloadSummary.SelectedItem is Pm601VatPreloadRow row) DrillIvaDocuments(row.Uuids); };
        ivaPreloadDetails.MouseDoubleClick += (_,_) => { if (ivaPreloadDetails.SelectedItem is Pm601VatPreloadDetail row) DrillIvaDocuments(row.Uuid+" "+row.IdDocumento); };
        var resume = new StackPanel(); resume.Children.Add(fiscalStatus); resume.Children.Add(new TextBlock{Text="PropuestaPago muestra cálculo previo con entradas completas; no aprueba vigencia ni revisiones pendientes. Pago y total requieren cerrar los pendientes.",TextWrapping=TextWrapping.Wrap}); resume.Children.Add(obligationResults);
        // Inserted ahead of the tabs the constructor already added, so index 0 is Ingresos and
        // index 2 is Resumen, which CalculateFiscal selects by number.
        reviewTabs.Items.Insert(0,new TabItem{Header="Ingresos",Content=income});
        reviewTabs.Items.Insert(1,new TabItem{Header="Determinación",Content=determination});
        reviewTabs.Items.Insert(2,new TabItem{Header="Resumen",Content=resume});
        reviewTabs.Items.Insert(3,new TabItem{Header="Revisar fuentes",Content=sourceDecisions});
        reviewTabs.SelectedIndex = 0;
        // Vigencia and NominaCategoria become drop-downs with fixed choices, while UUID, file and
        // type are read-only; the other columns bind two way.
        foreach (var (header,path) in new[]{("UUID","Uuid"),("Archivo","Archivo"),("Tipo","Tipo"),("Vigencia declarada","Vigencia"),("Categoría nómina","NominaCategoria"),("Motivo y soporte","MotivoSoporte")})
        {
            if (path=="Vigencia") sourceDecisions.Columns.Add(new DataGridComboBoxColumn{Header=header,ItemsSource=(string[])["Desconocida","Vigente revisado","Cancelado","Sustituido"],SelectedItemBinding=new Binding(path){Mode=BindingMode.TwoWay},Width=180});
            else if (path=="NominaCategoria") sourceDecisions.Columns.Add(new DataGridComboBoxColumn{Header=header,ItemsSource=new[]{"","Salarios","Asimilados"},SelectedItemBinding=new Binding(path){Mode=BindingMode.TwoWay},Width=180});
            else sourceDecisions.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(path){Mode=path is "Uuid" or "Archivo" or "Tipo"?BindingMode.OneWay:BindingMode.TwoWay},IsReadOnly=path is "Uuid" or "Archivo" or "Tipo",Width=path=="MotivoSoporte"?350:200});
        }
        // The PUE date parses through the invariant culture and shows as yyyy-MM-dd; a bad date is
        // reported as a validation error rather than thrown.
        sourceDecisions.Columns.Add(new DataGridTextColumn{Header="Periodo cobro/pago PUE (yyyy-MM; soporte mensual)",Binding=new Binding("PeriodoCobroPagoPue"){Mode=BindingMode.TwoWay},Width=250});
        sourceDecisions.Columns.Add(new DataGridTextColumn{Header="Fecha cobro/pago PUE (yyyy-MM-dd)",Binding=new Binding("FechaCobroPagoPue"){Mode=BindingMode.TwoWay,ValidatesOnExceptions=true,StringFormat="yyyy-MM-dd",ConverterCulture=CultureInfo.InvariantCulture},Width=220});
        sourceDecisions.Columns.Add(new DataGridTextColumn{Header="Tipo cambio del pago PUE (solo extranjero)",Binding=new Binding("TipoCambioPagoPue"){Mode=BindingMode.TwoWay,ValidatesOnExceptions=true,ConverterCulture=CultureInfo.InvariantCulture},Width=200});
        // Three-state boxes: unchecked, checked and empty are distinct, and empty leaves the
        // decision open.
        sourceDecisions.Columns.Add(new DataGridCheckBoxColumn{Header="PUE pago completo",IsThreeState=true,Binding=new Binding("PagoPueCompleto"){Mode=BindingMode.TwoWay},Width=150});
        sourceDecisions.Columns.Add(new DataGridCheckBoxColumn{Header="Incluir",IsThreeState=true,Binding=new Binding("Incluir"){Mode=BindingMode.TwoWay},Width=85});
        sourceDecisions.Columns.Add(new DataGridCheckBoxColumn{Header="Revisado",Binding=new Binding("Revisado"){Mode=BindingMode.TwoWay},Width=95});
        applicable.Columns.Add(new DataGridTextColumn{Header="Obligación",Binding=new Binding("Obligacion"),IsReadOnly=true,Width=300});
        // An empty Aplica means pending. UpdateNecessaryFields still shows that obligation's
        // fields and hides them only when Aplica is false.
        applicable.Columns.Add(new DataGridCheckBoxColumn{Header="Aplica (vacío=pendiente)",IsThreeState=true,Binding=new Binding("Aplica"){Mode=BindingMode.TwoWay},Width=180});
        applicable.Columns.Add(new DataGridTextColumn{Header="Motivo / fundamento si no aplica",Binding=new Binding("Motivo"){Mode=BindingMode.TwoWay},Width=350});
        var editableGrids=new[]{incomeFields,determinationFields,sourceDecisions,applicable};
        for (var i = 0; i < editableGrids.Length; i++)
        {
            // Each iteration captures its own grid, so each handler commits and refreshes only the
            // grid that raised it.
            var grid = editableGrids[i];
            // BeginInvoke defers the handler until the edit has been committed and written to the
            // bound item. Run inline, it would see the old value and try to refresh in the middle
            // of the edit.
            grid.CellEditEnding += (_, e) => Dispatcher.BeginInvoke(() =>
            {
                if (e.EditAction != DataGridEditAction.Commit) return;
                // Changing any other column of a field row clears its confirmation, so an amount
                // must be confirmed again after it changes. Cancelled edits return above and keep
                // it.
                if (e.Row.Item is Pm601Field field && e.Column.Header?.ToString() != "Confirmado") field.Confirmado=false;
                InvalidateFiscalResult();
                // Only an Aplica change can alter which fields apply, so only the obligation grid
                // rebuilds the field lists.
                if (grid == applicable) UpdateNecessaryFields();
                // Redraws computed, read-only columns such as Considerado, which are not told
                // about the change by the edited cell. A row edit still open (after Tab to another
                // cell) is committed first, since Refresh is not allowed during an edit.
                if (grid.CommitEdit(DataGridEditingUnit.Row, true)) grid.Items.Refresh();
            });
        }
        incomeFields.MouseDoubleClick += (_,_) => DrillField(incomeFields);
        determinationFields.MouseDoubleClick += (_,_) => DrillField(determinationFields);
        saveSession.Click += async (_,_) => await SaveFiscalSession();
        openSession.Click += async (_,_) => await OpenFiscalSession();
    }
    /// <summary>
    /// Binds a session to the screen. fiscalSession is set before UpdateNecessaryFields, which
    /// returns early while it is null. fiscalSettings is cleared and rebuilt, so controls and
    /// handlers from an earlier session do not pile up. Its DataContext is the session, so the box
    /// bindings resolve against session properties.
    /// </summary>
    void AttachFiscalSession(Pm601Session value)
    {
        // Each box writes to the session on lost focus through the invariant culture. TextChanged
        // invalidates the result on every keystroke, before the value is written back.
        void Input(string label,string property){fiscalSettings.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,5,0,1)});var box=new TextBox{MinHeight=26};box.SetBinding(TextBox.TextProperty,new Binding(property){Mode=BindingMode.TwoWay,ValidatesOnExceptions=true,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,ConverterCulture=CultureInfo.InvariantCulture});box.TextChanged+=(_,_)=>InvalidateFiscalResult();fiscalSettings.Children.Add(box);} 
        void Check(string label,string property){var check=new CheckBox{Content=label,Margin=new Thickness(0,4,0,2)};check.SetBinding(ToggleButton.IsCheckedProperty,new Binding(property){Mode=BindingMode.TwoWay});check.Checked+=(_,_)=>InvalidateFiscalResult();check.Unchecked+=(_,_)=>InvalidateFiscalResult();fiscalSettings.Children.Add(check);} 
        fiscalResult = null;
        obligationResults.ItemsSource = null;
        reviewTabs.Visibility = Visibility.Visible;
        // A newly attached session counts as unsaved until SaveFiscalSession succeeds.
        fiscalSession=value; fiscalResult=null; dirty=true; UpdateNecessaryFields();
        sourceDecisions.ItemsSource=value.Documents; applicable.ItemsSource=value.Obligations;
        fiscalSettings.Children.Clear();
        fiscalSettings.DataContext=value;
        fiscalSettings.Children.Add(applicable); Input("Responsable de revisión","Responsable"); Input("Soporte global de cobertura, excepciones, notas y revisión (referencias/criterios)","RevisionSoporte");
        Input("Año de origen del coeficiente","CoefficientYear");Input("Origen del coeficiente: anual/papel de trabajo y referencia","CoefficientSource");
        Check("PM general ordinaria confirmada; sin fusión/escisión/liquidación/primer o segundo ejercicio especial","StandardGeneralConfirmed");Check("Cobertura enero a mes, antecedentes, XML ajenos/duplicados y fuentes revisados","CoverageReviewed");Check("Notas de crédito, sustituciones, cancelaciones, monedas y excepciones revisadas con soporte","ExceptionsReviewed");Check("Cobros/pagos PUE y REP, importaciones y retenciones efectivas revisados","CashReviewed");Check("Acreditamiento: uso/deducibilidad/proporción/inversiones y entero previo de retenciones revisados","CreditabilityReviewed");Check("Nómina: salarios/asimilados, subsidio, reversiones, sustituciones y ajuste anual revisados","PayrollReviewed");Check("Saldo IVA previo: origen, uso y no devolución revisados","PriorCreditReviewed");
        // The reduced-coefficient controls sit in a collapsed expander and carry the same
        // invalidate handlers as the other checks and boxes.
        var reduced=new Expander{Header="Solo si se usa coeficiente reducido autorizado"}; var reducedStack=new StackPanel(); reduced.Content=reducedStack; fiscalSettings.Children.Add(reduced);
        var check=new CheckBox{Content="Uso coeficiente reducido"}; check.SetBinding(ToggleButton.IsCheckedProperty,new Binding("ReducedCoefficient"){Mode=BindingMode.TwoWay}); check.Checked+=(_,_)=>InvalidateFiscalResult();check.Unchecked+=(_,_)=>InvalidateFiscalResult(); reducedStack.Children.Add(check);
        foreach(var (label,property) in new[]{("Desde mes autorizado (7–12)","ReducedFromMonth"),("Referencia de autorización y meses cubiertos","ReducedAuthorization")})
        { reducedStack.Children.Add(new TextBlock{Text=label}); var box=new TextBox(); box.SetBinding(TextBox.TextProperty,new Binding(property){Mode=BindingMode.TwoWay,ValidatesOnExceptions=true}); box.TextChanged+=(_,_)=>InvalidateFiscalResult(); reducedStack.Children.Add(box); }
        // Shows the documentary paper built from the session before any calculation, so the review
        // tabs follow the session rather than loaded.
        incomeFields.Items.Refresh(); determinationFields.Items.Refresh(); DisplayReview(Pm601Determination.DocumentaryPaper(fiscalSession));
        // InvalidateFiscalResult clears the IVA grids, so DisplayVatPreload must follow it to
        // refill them with no confirmed result.
        saveSession.IsEnabled=true; InvalidateFiscalResult();
        DisplayVatPreload();
    }
    /// <summary>
    /// Rebuilds both field grids from the session. A field applies unless its obligation's Aplica
    /// is false, and PTU_PAID is also hidden before month 5. Single requires exactly one obligation
    /// matching each field's Obligacion and throws otherwise. For example, month 4 hides PTU_PAID
    /// even when its obligation applies, and month 5 shows it.
    /// </summary>
    void UpdateNecessaryFields()
    {
        if (fiscalSession == null) return;
        bool Applies(Pm601Field field) => fiscalSession.Obligations.Single(obligation => obligation.Codigo == field.Obligacion).Aplica != false && !(field.Codigo == "PTU_PAID" && fiscalSession.Dossier.Profile.Month < 5);
        incomeFields.ItemsSource = fiscalSession.Fields.Where(field => field.Codigo.StartsWith("INCOME") && Applies(field)).ToArray();
        determinationFields.ItemsSource = fiscalSession.Fields.Where(field => !field.Codigo.StartsWith("INCOME") && Applies(field)).ToArray();
    }
    /// <summary>
    /// Opens the Documentos tab listing only the selected field's UUIDs and does nothing when there
    /// is no selection or no UUIDs. Single relies on exactly one tab with that header, which the
    /// constructor adds.
    /// </summary>
    void DrillField(DataGrid grid)
    {
        if (grid.SelectedItem is not Pm601Field field || field.Uuids.Length == 0) return;
        documents.ItemsSource = DocumentRows(field.Uuids);
        reviewTabs.SelectedItem = reviewTabs.Items.Cast<TabItem>().Single(tab=>tab.Header?.ToString()=="Documentos");
    }
    /// <summary>
    /// Called after any edit. The IVA grids are cleared even with no session; with one, the result
    /// and obligation rows are dropped, dirty is set, and the status asks for a new determination.
    /// </summary>
    void InvalidateFiscalResult()
    {
        ivaPreloadSummary.ItemsSource = null; ivaPreloadDetails.ItemsSource = null;
        if (fiscalSession == null) return;
        dirty = true; fiscalResult = null; obligationResults.ItemsSource = null;
        fiscalStatus.Text = "Pendiente de actualizar determinación. Completa cifras, confirma obligaciones y revisa fuentes. Vacío no es cero.";
    }
    /// <summary>
    /// Builds the IVA comparison from the session and the current result, which is null when
    /// nothing has been calculated since the last edit.
    /// </summary>
    void DisplayVatPreload()
    {
        if (fiscalSession == null)
            return;
        var comparison = Pm601VatPreload.Build(fiscalSession, fiscalResult);
        ivaPreloadSummary.ItemsSource = comparison.Summary;
        ivaPreloadDetails.ItemsSource = comparison.Details;
    }
    /// <summary>
    /// Pushes any open cell and row edit in all four editable grids into their items, then checks
    /// the settings panel. Returns false, with the reason in status, when an edit is rejected or a
    /// box holds a conversion error, so callers act only on fully written values.
    /// </summary>
    bool CommitFiscalEdits()
    {
        foreach (var grid in new[]{incomeFields,determinationFields,sourceDecisions,applicable})
            if (!grid.CommitEdit(DataGridEditingUnit.Cell,true) || !grid.CommitEdit(DataGridEditingUnit.Row,true))
            { status.Text = "Corrige el dato que estás editando antes de continuar."; return false; }
        if (HasValidationError(fiscalSettings)) { status.Text="Corrige año/mes o datos inválidos en los antecedentes."; return false; }
        return true;
    }
    /// <summary>
    /// Walks the logical tree depth first and returns true at the first element that WPF validation
    /// has flagged.
    /// </summary>
    static bool HasValidationError(DependencyObject element)
    {
        if (Validation.GetHasError(element)) return true;
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            if (HasValidationError(child)) return true;
        return false;
    }
    /// <summary>
    /// Recalculates the determination. The session reference is copied before Task.Run, and the
    /// profile read from the boxes is checked both before and after the await. A result is
    /// therefore shown only while the screen still holds the RFC and period it was computed for.
    /// </summary>
    async System.Threading.Tasks.Task CalculateFiscal()
    {
        if(IsBusy||fiscalSession==null||!CommitFiscalEdits()||!LicensingAccess.EnsureWork(Window.GetWindow(this),fiscalSession.Dossier.Profile.Rfc))return;
        try
        {
            if(ReadProfile()!=fiscalSession.Dossier.Profile) throw new ArgumentException("Recarga los XML si cambiaste RFC o periodo.");
            SetBusy(true); var session=fiscalSession; var result=await System.Threading.Tasks.Task.Run(()=>Pm601Determination.Calculate(session));
            if(ReadProfile()!=session.Dossier.Profile) throw new ArgumentException("Cambió el contexto; vuelve al trabajo correcto antes de calcular.");
            // The field grids are refreshed so their read-only columns redraw after the
            // calculation; index 2 selected below is the Resumen tab.
            fiscalResult=result; incomeFields.Items.Refresh();determinationFields.Items.Refresh();DisplayReview(Pm601Determination.DocumentaryPaper(session));
            obligationResults.ItemsSource=fiscalResult.Obligations;
            // A null TotalPayable means pending. A value is shown with two decimals in Mexican
            // Spanish format; for example, 1234567.5 becomes 1,234,567.50 MXN.
            fiscalStatus.Text=fiscalResult.TotalPayable is decimal v?$"TOTAL REVISABLE A PAGAR: {v.ToString("N2",CultureInfo.GetCultureInfo("es-MX"))} MXN. No es declaración enviada ni validación SAT.":"TOTAL PENDIENTE. Cada obligación explica sus datos/revisiones faltantes.";
            dirty=true; status.Text="Determinación actualizada; revisa Resumen y pendientes por obligación.";reviewTabs.SelectedIndex=2;
        }catch(Exception exception)when(Expected(exception)){status.Text="No se determinó. "+exception.Message;}finally{SetBusy(false);}
    }
    /// <summary>
    /// Asks before replacing work only when a session exists and is dirty. No is the default, and
    /// any answer other than Yes cancels.
    /// </summary>
    bool ConfirmNewWork()=>fiscalSession==null||!dirty||MessageBox.Show(Window.GetWindow(this),"Hay cambios del trabajo actual sin guardar. ¿Continuar y reemplazar la sesión en pantalla? Los archivos guardados se conservan.","Trabajo local",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;
    public bool HasUnsavedChanges=>dirty;
    /// <summary>
    /// Applies the same rule as ConfirmNewWork when the view is asked whether it may close.
    /// </summary>
    public bool CanClose()=>fiscalSession==null||!dirty||MessageBox.Show(Window.GetWindow(this),"Este trabajo tiene cambios sin guardar. Puedes volver y usar Guardar trabajo local. ¿Cerrar sin guardar estos cambios?","Trabajo local",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;
    /// <summary>
    /// Writes the Excel paper, a summary PDF, or a PDF with chosen annexes from the current
    /// session, and the PDF paths need an extra licence check. The report is built off the UI
    /// thread, stamped with identifiers and a table fingerprint, rechecked against the boxes, and
    /// written through a temporary file.
    /// </summary>
    async System.Threading.Tasks.Task ExportFiscalSession(bool pdf=false,bool annexes=false)
    {if(IsBusy||fiscalSession==null||!CommitFiscalEdits()||!LicensingAccess.EnsureWork(Window.GetWindow(this),fiscalSession.Dossier.Profile.Rfc)||pdf&&!LicensingAccess.EnsurePdfOrPrint(Window.GetWindow(this)))return;
        try{
            if(ReadProfile()!=fiscalSession.Dossier.Profile) throw new ArgumentException("Recarga al cambiar RFC/periodo.");
            // The suggested name joins RFC and period, such as PM601_<rfc>_<period>.xlsx, and the
            // dialog asks before overwriting an existing file.
            var session=fiscalSession; var extension=pdf?".pdf":".xlsx"; var save=new SaveFileDialog{Title=pdf?"Exportar reporte fiscal PDF":"Exportar papel fiscal Excel",Filter=pdf?"Reporte PDF|*.pdf":"Excel|*.xlsx",DefaultExt=extension,AddExtension=true,OverwritePrompt=true,FileName="PM601_"+session.Dossier.Profile.Rfc+"_"+session.Dossier.Profile.Period+extension}; if(save.ShowDialog(Window.GetWindow(this))!=true)return;
            // The extension check ignores case, so .XLSX passes while a name ending in .xls is
            // refused.
            if(Path.GetExtension(save.FileName).ToLowerInvariant()!=extension)throw new ArgumentException("El destino debe terminar en "+extension); SetBusy(true);
            var snapshot = await System.Threading.Tasks.Task.Run(()=>ExcelExporter.CreatePm601Report(session));
            // IdentifyTables receives the RFC, period, rules, generation time and a fingerprint of
            // the unstamped tables, and its result replaces the report's tables.
            var report=snapshot with{Tables=FiscalUi.IdentifyTables(snapshot.Tables,snapshot.Rfc,snapshot.Period,snapshot.Rules,snapshot.GeneratedUtc,FiscalUi.ReportFingerprint(snapshot.Tables))};
            if(ReadProfile()!=session.Dossier.Profile) throw new ArgumentException("Cambió el contexto; no se exportó.");
            // A null selection means the annex dialog was cancelled. The method then returns
            // without writing, and finally clears the busy state.
            if(pdf&&annexes){var tables=FiscalAnnexSelection.Select(Window.GetWindow(this),report.Tables);if(tables==null)return;report=report with{Tables=tables};}
            // Writes to a new, uniquely named file beside the target and then moves it over the
            // target, so the chosen path is replaced only after a complete write. The finally
            // block removes the temporary file when the write or the move fails.
            await System.Threading.Tasks.Task.Run(()=>{var temporary=save.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(pdf){if(annexes)Pm601PdfRenderer.Export(stream,report);else FiscalSummaryPdf.Export(stream,report.Tables,report.Rfc,report.Period,"PM general601",report.State,report.Rules,report.GeneratedUtc,FiscalUi.ReportFingerprint(report.Tables));}else ExcelExporter.ExportPm601Report(stream,report);}File.Move(temporary,save.FileName,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}});
            // After the export, the result is recalculated on the UI thread from the same session
            // and shown, without the es-MX number format used by CalculateFiscal.
            fiscalResult = Pm601Determination.Calculate(session); DisplayReview(Pm601Determination.DocumentaryPaper(session));obligationResults.ItemsSource=fiscalResult.Obligations;fiscalStatus.Text=fiscalResult.TotalPayable is decimal totalPayable?"Total revisable: "+totalPayable+" MXN":"Total pendiente; el reporte conserva los bloqueos.";
            // An export also marks the work as needing a save.
            status.Text=(pdf?"PDF":"Excel")+" del mismo modelo de determinación guardado en: "+save.FileName; dirty=true;
        }catch(Exception exception)when(Expected(exception)){status.Text="No se generó el reporte. "+exception.Message;}finally{SetBusy(false);}
    }
    /// <summary>
    /// Context and capture boxes. Year starts at 2026 and month at today's month; the six boxes
    /// after month feed ReadInputs.
    /// </summary>
    readonly TextBox rfc = new(), year=new(){Text="2026"}, month=new(){Text=DateTime.Today.Month.ToString()}, coefficient=new(), nominal=new(), reductions=new(), previous=new(), credits=new(), evidence=new();
    readonly TextBlock status = new() { Text = "Selecciona XML de enero al mes y facturas anteriores relacionadas con pagos del periodo.", TextWrapping = TextWrapping.Wrap };
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Lists all nine boxes, which SetBusy enables together and the constructor hooks for change
    /// tracking.
    /// </summary>
    IEnumerable<TextBox> Inputs => new[] { rfc, year, month, coefficient, nominal, reductions, previous, credits, evidence };
    readonly Button generate = new() { Content = "3. Generar Excel revisable", IsEnabled = false, Padding=new Thickness(12,8,12,8) },
        generatePdf = new() { Content = "3. PDF resumen", IsEnabled = false, Padding=new Thickness(12,8,12,8) }, folder = new() { Content = "1. Cargar carpeta", Padding=new Thickness(12,8,12,8) }, files = new() { Content = "1. Cargar XML/ZIP", Padding=new Thickness(12,8,12,8) },
        review = new() { Content = "2. Actualizar revisión", IsEnabled = false, Padding=new Thickness(12,8,12,8) };
    /// <summary>
    /// Read-only review grids filled by DisplayReview; documents is also refilled by every
    /// drill-down.
    /// </summary>
    readonly DataGrid totals = Grid(), documents = Grid(), paymentCross=Grid(), paymentTaxCross=Grid(), payments = Grid(), taxes = Grid(), payroll = Grid(), warnings = Grid();
    readonly TabControl reviewTabs=new(){Margin=new Thickness(0,10,0,10)};
    /// <summary>
    /// Holds the paper from the last load or reopen. DocumentRows, DisplayReview and the export
    /// gate in SetBusy read it, and SetContext clears it.
    /// </summary>
    Pm601Paper? loaded;
    /// <summary>
    /// Set only while LoadSources runs, so the cancel button and RequestCancel act on the current
    /// import alone.
    /// </summary>
    CancellationTokenSource? importCancellation;
    readonly Button cancelImport = new() { Content="Cancelar importación", IsEnabled=false };
    /// <summary>
    /// Read-only grid that generates columns from the anonymous row types; ConfigureDataGrid turns
    /// generation off where fixed columns are needed.
    /// </summary>
    static DataGrid Grid()=>new(){IsReadOnly=true,AutoGenerateColumns=true,Height=240,CanUserAddRows=false, EnableRowVirtualization=true, EnableColumnVirtualization=true};
    /// <summary>
    /// Builds the whole screen in code: the context boxes, the optional ISR captures, the buttons
    /// and the review tabs. InitializeFiscalNavigation then places the session tabs in front. The
    /// local helpers declared at the end add labelled boxes to the panel or to the captures
    /// expander.
    /// </summary>
    public Pm601View()
    {
        var panel=new StackPanel{Margin=new Thickness(20)};Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // Gives the context boxes and the main buttons stable ids for UI automation.
        foreach(var (element,id) in new (DependencyObject,string)[]{(rfc,"Pm601Rfc"),(year,"Pm601Year"),(month,"Pm601Month"),(files,"Pm601LoadFiles"),(folder,"Pm601LoadFolder"),(generate,"Pm601ExportExcel"),(generatePdf,"Pm601ExportPdf")})AutomationProperties.SetAutomationId(element,id);
        panel.Children.Add(new TextBlock{Text="P.M Regimen General 601",FontSize=24,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text="Organiza XML locales. Revisa cobertura, régimen, pagos efectivos y vigencia antes de utilizar cifras. No determina impuesto definitivo.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)});
        Input("RFC persona moral (12 caracteres) · Régimen 601",rfc);Input("Ejercicio (2025 o 2026)",year);Input("Mes (1–12)",month);
        var captures=new StackPanel();var advanced=new Expander{Header="ISR asistido: capturas fiscales opcionales",Content=captures,Margin=new Thickness(0,12,0,12)};
        CaptureInput("Coeficiente (proporción, ejemplo 0.10); usar punto decimal",coefficient);CaptureInput("Ingresos nominales acumulados revisados (MXN)",nominal);CaptureInput("Disminuciones acumuladas procedentes (MXN)",reductions);CaptureInput("Pagos provisionales anteriores del ejercicio (MXN)",previous);CaptureInput("Acreditamientos ISR propio (MXN); excluir ISR de trabajadores",credits);CaptureInput("Sustento y motivo de capturas; documentar cifras, incluso ceros",evidence);
        captures.Children.Add(new TextBlock{Text="Si falta un dato, el ISR queda pendiente. La facturación no sustituye ingresos nominales fiscales. Las capturas quedan separadas del XML en Excel; se conservan al cambiar de sección y se vuelven a capturar al abrir el programa.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)});
        var buttons=new WrapPanel();
        var pdf=new Button{Content="PDF con anexos"};pdf.Click+=async(_,_)=>await ExportFiscalSession(true,true);buttons.Children.Add(pdf);
        cancelImport.Click+=(_,_)=>RequestCancel();
        void Tab(string title,UIElement view)=>reviewTabs.Items.Add(new TabItem{Header=title,Content=view});
        buttons.Children.Add(cancelImport);buttons.Children.Add(files);buttons.Children.Add(folder);buttons.Children.Add(review);buttons.Children.Add(generate);
        buttons.Children.Add(generatePdf);
        panel.Children.Add(buttons);panel.Children.Add(status);panel.Children.Add(new TextBlock{Text="2. Revisa antes de generar. Vacío significa pendiente, no cero. Doble clic en un importe del resumen para ver sus documentos.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)});
        // The criterion column gets 350 pixels and the others get 180.
        totals.AutoGenerateColumns=false; foreach(var (header,property) in new[]{("Sección","Seccion"),("Concepto","Concepto"),("Importe MXN","ImporteMxn"),("Criterio / pendientes","Criterio")})totals.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(property), Width=header=="Criterio / pendientes"?350:180});
        Tab("Integración documental",totals);
        // The Documentos tab puts a show-all button above the documents grid; several drill-downs
        // find this tab by its header.
        var documentPanel=new DockPanel();var all=new Button{Content="Ver todos los documentos",Padding=new Thickness(8,4,8,4)};DockPanel.SetDock(all,Dock.Top);documentPanel.Children.Add(all);documentPanel.Children.Add(documents);Tab("Documentos",documentPanel);var paymentPanel=new StackPanel();paymentPanel.Children.Add(new TextBlock{Text="Cruces por mes FechaPago: cobros/pagos separados. ImpPagado por IdDocumento, monedas originales separadas; MXN solo con vínculo/conversión válidos. Pendientes no se agregan. Doble clic en resumen abre documentos.",TextWrapping=TextWrapping.Wrap});
        ConfigureDataGrid(paymentCross,("Mes","Mes"),("Sentido","Sentido"),("ImpPagado MXN válido","ImpPagadoMxnVinculado"),("ImpPagado monedaDR","ImpPagadoDocumentoVinculado"),("MonedaDR","MonedaDocumento"),("MonedaP","MonedaPago"),("Vinculadas","Vinculadas"),("Pendientes","Pendientes"));
        ConfigureDataGrid(paymentTaxCross,("Mes","Mes"),("Sentido","Sentido"),("Base MXN válida","BaseMxnVinculada"),("Impuesto MXN válido","ImpuestoMxnVinculado"),("Impuesto","Impuesto"),("Tipo","Tipo"),("Factor","Factor"),("Tasa","Tasa"),("Pendientes","Pendientes"));
        paymentCross.Height=150;paymentTaxCross.Height=150;payments.Height=230;paymentPanel.Children.Add(paymentCross);paymentPanel.Children.Add(paymentTaxCross);paymentPanel.Children.Add(payments);Tab("Pagos",paymentPanel);
        // The invoice and complement UUIDs are joined with a space and split again in
        // ShowLinkedDocuments.
        paymentCross.MouseDoubleClick+=(_,_)=>{if(paymentCross.SelectedItem is Pm601PaymentCross row)ShowLinkedDocuments(row.UuidFacturas+" "+row.UuidComplementos);};
        paymentTaxCross.MouseDoubleClick+=(_,_)=>{if(paymentTaxCross.SelectedItem is Pm601PaymentTaxCross row)ShowLinkedDocuments(row.UuidFacturas+" "+row.UuidComplementos);};
        Tab("Impuestos",taxes);Tab("Nómina",payroll);Tab("Advertencias",warnings);
        panel.Children.Add(reviewTabs);
        // Must run after reviewTabs is on the panel and the constructor's tabs exist, because it
        // inserts at fixed indexes.
        InitializeFiscalNavigation(panel);
        all.Click+=(_,_)=>documents.ItemsSource=DocumentRows();
        // Drills down only when the row has at least one UUID.
        totals.MouseDoubleClick+=(_,_)=>{if(totals.SelectedItem is Pm601ReviewRow row&&row.Uuids.Count>0){documents.ItemsSource=DocumentRows(row.Uuids);reviewTabs.SelectedItem=reviewTabs.Items.Cast<TabItem>().Single(tab=>tab.Header?.ToString()=="Documentos");}};
        files.Click+=async(_,_)=>{var dialog=new OpenFileDialog{Filter="XML o ZIP|*.xml;*.zip",Multiselect=true};if(dialog.ShowDialog(Window.GetWindow(this))==true)await LoadSources(dialog.FileNames);};
        // A folder is passed to LoadSources as a one-element path array, the same way a file
        // selection is passed.
        folder.Click+=async(_,_)=>{var dialog=new OpenFolderDialog{Title="XML del ejercicio y facturas anteriores"};if(dialog.ShowDialog(Window.GetWindow(this))==true)await LoadSources(new[]{dialog.FolderName});};
        review.Click+=async(_,_)=>await RefreshReview();
        generate.Click+=async(_,_)=>await ExportReviewed();generatePdf.Click+=async(_,_)=>await ExportFiscalSession(true);
        // While a paper is loaded and the view is idle, any box change disables export until
        // SetBusy finds the boxes match loaded again. RFC, year or month changes also hide the
        // tabs and drop the result. Text set during busy work, and text set in SetContext after
        // loaded is cleared, skips this handler.
        foreach(var field in Inputs)field.TextChanged+=(_,_)=>{if(loaded!=null&&!IsBusy){generate.IsEnabled=false;generatePdf.IsEnabled=false;if(field==rfc||field==year||field==month){reviewTabs.Visibility=Visibility.Collapsed;obligationResults.ItemsSource=null;fiscalResult=null;fiscalStatus.Text="Contexto cambiado; recarga el trabajo correcto.";}status.Text="Cambiaste RFC, periodo o capturas. Actualiza la revisión; si cambiaste RFC/periodo, vuelve a cargar los XML.";}};
        void Input(string label,TextBox input){panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,5,0,2)});input.MinHeight=28;panel.Children.Add(input);}
        void CaptureInput(string label,TextBox input){captures.Children.Add(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,2)});input.MinHeight=28;captures.Children.Add(input);}
    }
    /// <summary>
    /// Returns the attached session's profile when there is one. Otherwise it parses the boxes and
    /// returns null when they don't form a valid profile.
    /// </summary>
    public TaxpayerProfile? ActiveProfile
    {
        get
        {
            var profile=fiscalSession?.Dossier.Profile;
            if(profile!=null)return profile;
            try{return ReadProfile();}catch{return null;}
        }
    }
    /// <summary>
    /// Switches to the given profile. Returns false if busy, unlicensed, or the user keeps unsaved
    /// work, and throws for anything other than a valid persona moral. With the same profile
    /// already attached, it only resyncs the boxes and keeps the work.
    /// </summary>
    public bool SetContext(TaxpayerProfile p)
    {
        if(IsBusy||!LicensingAccess.EnsureWork(Window.GetWindow(this),p.Rfc))return false;
        // RulesFor runs before anything is cleared and its result is unused; if it throws, the
        // current work stays on screen.
        if(p.Kind!=TaxpayerKind.PersonaMoral||p.Validate()!=null)throw new ArgumentException("Elige persona moral y RFC válido para601.");Pm601Session.RulesFor(p.Year);
        if(fiscalSession?.Dossier.Profile==p){rfc.Text=p.Rfc;year.Text=p.Year.ToString();month.Text=p.Month.ToString();reviewTabs.Visibility=Visibility.Visible;return true;}
        if(!CanClose())return false;
        loaded=null;
        // loaded is cleared first so the box changes that follow don't trip the change handler;
        // every grid is emptied and dirty is reset.
        fiscalSession=null;fiscalResult=null;dirty=false;foreach(var g in new[]{totals,documents,payments,taxes,payroll,warnings,paymentCross,paymentTaxCross,incomeFields,determinationFields,obligationResults,sourceDecisions,applicable})g.ItemsSource=null;
        rfc.Text=p.Rfc;year.Text=p.Year.ToString();month.Text=p.Month.ToString();foreach(var t in new[]{coefficient,nominal,reductions,previous,credits,evidence})t.Text="";sessionPath.Text="";SetBusy(false);generate.IsEnabled=generatePdf.IsEnabled=review.IsEnabled=saveSession.IsEnabled=false;reviewTabs.Visibility=Visibility.Visible;status.Text="Nuevo contexto601. CargaXML para este RFC y periodo.";return true;
    }
    public Task OpenWork()=>OpenFiscalSession();
    /// <summary>
    /// Saves the session as a new encrypted .cfpm601 file for this Windows user; an existing file
    /// is never overwritten.
    /// </summary>
    async System.Threading.Tasks.Task SaveFiscalSession()
    {
        // Commits edits and checks that the boxes still match the session before asking for a
        // file.
        if(IsBusy||fiscalSession==null||!CommitFiscalEdits()||!LicensingAccess.EnsureWork(Window.GetWindow(this),fiscalSession.Dossier.Profile.Rfc))return;
        try{
            if(ReadProfile()!=fiscalSession.Dossier.Profile) throw new ArgumentException("Recarga al cambiar RFC/periodo.");
            // The default name adds a local yyyyMMdd-HHmmss stamp, so repeated saves get new
            // names.
            var session=fiscalSession;var p=session.Dossier.Profile;var save=new SaveFileDialog{Title="Guardar trabajo local PM601 cifrado",Filter="Trabajo PM601|*.cfpm601",DefaultExt=".cfpm601",AddExtension=true,OverwritePrompt=false,FileName=$"PM601_{p.Rfc}_{p.Period}_{DateTime.Now:yyyyMMdd-HHmmss}.cfpm601"};if(save.ShowDialog(Window.GetWindow(this))!=true)return;
            // The dialog does not ask before overwriting, so this check refuses an existing file
            // instead.
            if(File.Exists(save.FileName))throw new IOException("El archivo existe; elige un nombre nuevo. Se conserva la versión anterior.");
            SetBusy(true);await System.Threading.Tasks.Task.Run(()=>new Pm601SessionStore().SaveNew(save.FileName,session));
            // dirty is cleared only after SaveNew returns; a failure leaves it set.
            dirty=false;sessionPath.Text="Guardado: "+save.FileName;status.Text="Trabajo local cifrado para esta cuenta Windows. Al reabrir se renuevan revisión y resultados.";
        }catch(Exception exception)when(Expected(exception)||exception is System.Security.Cryptography.CryptographicException){status.Text="No se guardó. "+exception.Message;}finally{SetBusy(false);}
    }
    /// <summary>
    /// Reopens a saved .cfpm601 file. The session replaces the current one only after the store
    /// has revalidated it; its review and results must be renewed.
    /// </summary>
    async System.Threading.Tasks.Task OpenFiscalSession()
    {
        // Confirms before showing the file dialog; a cancelled dialog returns without changing
        // anything.
        if(IsBusy||!ConfirmNewWork())return;
        var open=new OpenFileDialog{Title="Reabrir trabajo local PM601",Filter="Trabajo PM601|*.cfpm601"};if(open.ShowDialog(Window.GetWindow(this))!=true)return;
        try{
            // The store loads off the UI thread and nothing on screen changes until it returns, so
            // a failed load keeps the previous work.
            SetBusy(true);var session=await System.Threading.Tasks.Task.Run(()=>new Pm601SessionStore().Load(open.FileName));var p=session.Dossier.Profile;
            // The boxes are set while busy, so the constructor's change handler ignores them, and
            // the capture boxes are emptied.
            rfc.Text=p.Rfc;year.Text=p.Year.ToString();month.Text=p.Month.ToString();foreach(var t in new[]{coefficient,nominal,reductions,previous,credits,evidence})t.Text="";
            // loaded is rebuilt with empty captures to match the emptied boxes, so SetBusy's
            // comparison with ReadInputs can leave export enabled.
            loaded=Pm601Extraction.Build(session.Dossier,new Pm601Inputs(null,null,null,null,null,""));AttachFiscalSession(session);
            sessionPath.Text="Reabierto: "+open.FileName;status.Text="Trabajo reabierto: XML y capturas recuperados; revisa y vuelve a determinar.";reviewTabs.SelectedIndex=0;
        }catch(Exception exception)when(Expected(exception)||exception is System.Security.Cryptography.CryptographicException){status.Text="No se abrió; el trabajo anterior se conserva. "+exception.Message;}finally{SetBusy(false);}
    }
    /// <summary>
    /// Parses the context boxes, trimming and uppercasing the RFC. A non-integer year or month, or
    /// a profile that Validate rejects, throws ArgumentException with the message shown to the
    /// user.
    /// </summary>
    TaxpayerProfile ReadProfile(){if(!Int32.TryParse(year.Text,out var ejercicio)||!Int32.TryParse(month.Text,out var mes))throw new ArgumentException("Ejercicio y mes deben ser números enteros.");var p=new TaxpayerProfile(rfc.Text.Trim().ToUpperInvariant(),TaxpayerKind.PersonaMoral,ejercicio,mes);var validation=p.Validate();if(validation!=null)throw new ArgumentException(validation);return p;}
    /// <summary>
    /// Empty capture boxes become null, which means pending. Only digits and one decimal point are
    /// accepted, in the invariant culture, so 0.10 parses but 1,000.5 and -5 are refused;
    /// surrounding whitespace is trimmed first.
    /// </summary>
    Pm601Inputs ReadInputs(){decimal? Parse(TextBox field){if(String.IsNullOrWhiteSpace(field.Text))return null;if(!Decimal.TryParse(field.Text.Trim(),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var n))throw new ArgumentException("Captura importes no negativos usando punto decimal, sin separadores de miles.");return n;}return new Pm601Inputs(Parse(coefficient),Parse(nominal),Parse(reductions),Parse(previous),Parse(credits),evidence.Text.Trim());}
    /// <summary>
    /// Signals the running import; LoadSources sees it at its next cancellation check and keeps the
    /// prior work.
    /// </summary>
    public void RequestCancel(){importCancellation?.Cancel();cancelImport.IsEnabled=false;status.Text="Cancelando; se conserva el trabajo anterior.";}
    /// <summary>
    /// Imports files. With a session for the same profile, the files are appended to its dossier
    /// and the session's decisions carried over. Otherwise, after confirmation, a new paper and
    /// session replace the old ones. The background step can be cancelled, and the profile is
    /// reread before anything is applied.
    /// </summary>
    async System.Threading.Tasks.Task LoadSources(string[] paths)
    {
        if(IsBusy)return;
        try{
            // Profile, licence, rules for the year and captures are all checked before the busy
            // state is set, so bad input fails with nothing changed.
            var profile = ReadProfile();if(!LicensingAccess.EnsureWork(Window.GetWindow(this),profile.Rfc))return;Pm601Session.RulesFor(profile.Year);Pm601Inputs input=ReadInputs();var prior=fiscalSession;
            using var cancellation=new CancellationTokenSource();importCancellation=cancellation;
            // Progress is created on the UI thread, so its handler runs there; the IsBusy check
            // drops late reports after the import finishes.
            var progress=new Progress<int>(n=>{if(IsBusy)status.Text="Revisando "+n+" entradas.";});
            // Profile equality decides between appending and new work. For example, the same RFC
            // in 2026 month 3 appends, while any change of RFC, year or month starts over.
            if(prior!=null&&prior.Dossier.Profile==profile)
            {
                SetBusy(true);status.Text="Incorporando XML al trabajo actual, conservando capturas y renovando revisión.";
                var merged=await System.Threading.Tasks.Task.Run(()=>Pm601Workflow.Append(prior.Dossier,paths,cancellation.Token,n=>((IProgress<int>)progress).Report(n)),cancellation.Token);
                var revised=Pm601Determination.ChangeSources(prior,merged);
                // Cancellation is checked again after the background step, because a cancel can
                // arrive after the append has finished.
                cancellation.Token.ThrowIfCancellationRequested();
                if(ReadProfile()!=profile)throw new InvalidOperationException("El contexto cambió; no se aplicó el lote.");
                // The paper rebuilt after appending keeps the captures read from the boxes, so the
                // equality check in SetBusy leaves export enabled.
                loaded=Pm601Extraction.Build(merged,input);
                AttachFiscalSession(revised);
            }
            else
            {
                // The confirmation comes before the busy state is set, so declining returns with
                // the current work intact.
                if(!ConfirmNewWork())return;
                SetBusy(true);status.Text="Cargando XML y preparando precarga; todavía no se genera Excel.";
                var paper=await System.Threading.Tasks.Task.Run(()=>Pm601Workflow.Load(profile,paths,input,cancellation.Token,n=>((IProgress<int>)progress).Report(n)));
                var session=Pm601Determination.Create(paper.Dossier);
                cancellation.Token.ThrowIfCancellationRequested();
                if(ReadProfile()!=profile)throw new InvalidOperationException("El contexto cambió; no se aplicó el lote.");
                loaded=paper;AttachFiscalSession(session);
            }
            status.Text="Carga lista. Revisa Ingresos y fuentes; completa solo datos de obligaciones aplicables. Capturas conservadas si incorporaste XML al mismo RFC/periodo.";reviewTabs.SelectedIndex=0;
        }catch(Exception exception)when(Expected(exception)){status.Text="No se pudo cargar; el trabajo anterior se conserva. "+exception.Message;}
        finally{importCancellation=null;SetBusy(false);}
    }
    /// <summary>
    /// The update-review button runs the same determination as CalculateFiscal.
    /// </summary>
    async System.Threading.Tasks.Task RefreshReview()=>await CalculateFiscal();
    /// <summary>
    /// Projects loaded documents into display rows: all of them when ids is null, or only those
    /// with a listed UUID, ignoring case. SubTotalMXN is subtotal minus discount, converted by a
    /// positive exchange rate for other currencies; for example, 100 USD less 10 at 17.5 gives
    /// 1575. A missing or non-positive rate leaves it empty.
    /// </summary>
    object[] DocumentRows(IEnumerable<string>? ids=null)
    {
        if(loaded==null)return Array.Empty<object>();
        var selected=ids==null?null:ids.ToHashSet(StringComparer.OrdinalIgnoreCase);var profile=loaded.Dossier.Profile;
        return loaded.Dossier.Documents.Where(e=>selected==null||selected.Contains(e.Document.Uuid)).Select(e=>new{UUID=e.Document.Uuid,Archivo=e.FileName,Operacion=e.Document.Direction(profile),Tipo=e.Document.TypeLabel,Fecha=e.Document.IssuedAt,Moneda=e.Document.Currency,SubTotal=e.Document.Subtotal,Descuento=e.Document.Discount,SubTotalMXN=e.Document.Currency=="MXN"?(decimal?)(e.Document.Subtotal-e.Document.Discount):(e.Document.ExchangeRate is decimal exchangeRate&&exchangeRate>0?(e.Document.Subtotal-e.Document.Discount)*exchangeRate:null),Estado=loaded.Excluded.Contains(e.Document.Uuid)?"Excluido de agregados; revisar":"Documental; pendiente revisión fiscal" }).Cast<object>().ToArray();
    }
    /// <summary>
    /// Refills every review grid from the given paper, or from loaded when none is given, and does
    /// nothing without either. The warnings tab joins paper issues, per-document findings and every
    /// import outcome other than Importado.
    /// </summary>
    void DisplayReview(Pm601Paper? paper=null)
    {
        var current=paper??loaded;if(current==null)return;
        DisplayVatPreload();
        totals.ItemsSource=Pm601Workflow.Preview(current);
        documents.ItemsSource=DocumentRows();
        paymentCross.ItemsSource=Pm601PaymentCrossSummary.Payments(current);paymentTaxCross.ItemsSource=Pm601PaymentCrossSummary.Taxes(current);
        payments.ItemsSource=current.Payments.Select(p=>new{p.Uuid,p.InvoiceUuid,p.Date,p.Paid,p.InvoiceCurrency,p.PaymentCurrency,p.ExchangeRate,p.Equivalence,p.Installment,p.Previous,p.Remaining,p.PaidMxn,p.Status}).ToArray();
        taxes.ItemsSource=current.Taxes.Select(t=>new{t.Source,t.Uuid,t.InvoiceUuid,t.Direction,Fecha=t.PeriodOnly.Length==0?(DateTime?)t.Date:null,Periodo=t.PeriodOnly,t.Tax,t.Kind,t.Factor,t.Rate,t.BaseMxn,t.AmountMxn,t.Status}).ToArray();
        payroll.ItemsSource=current.Payroll.Select(n=>new{n.Uuid,RfcTrabajador=n.WorkerRfc,Trabajador=n.WorkerName,n.Date,TotalGravable=n.Taxable,Exento=n.Exempt,ISR=n.WithheldIsr}).ToArray();
        // Each issue is read by position: UUID first, then file, then message.
        var rows=current.Issues.Select(i=>new{UUID=i[0]?.ToString(),Archivo=i[1]?.ToString(),Advertencia=i[2]?.ToString()}).Concat(current.Dossier.Documents.SelectMany(e=>e.Findings.Select(f=>new{UUID=(string?)e.Document.Uuid,Archivo=(string?)e.FileName,Advertencia=(string?)(f.Code+": "+f.Message)}))).Concat(current.Dossier.Outcomes.Where(o=>o.Status!="Importado").Select(o=>new{UUID=(string?)null,Archivo=(string?)o.FileName,Advertencia=(string?)(o.Status+": "+o.Detail)})).ToArray();
        // Export is enabled when at least one document is loaded, and the status line also shows
        // the ISR calculation status for the paper's captures.
        warnings.ItemsSource=rows;generate.IsEnabled=current.Dossier.Documents.Count>0;generatePdf.IsEnabled=generate.IsEnabled;status.Text=$"Cargados {current.Dossier.Documents.Count} CFDI únicos · {current.Payments.Count} relaciones de pago del periodo · {rows.Length} advertencias/entradas para revisar. No se ha generado un Excel. ISR: {Pm601Rules.Calculate(current.Dossier.Profile.Year,current.Inputs).Status}";
    }
    async System.Threading.Tasks.Task ExportReviewed()=>await ExportFiscalSession();
    /// <summary>
    /// Applies the busy state to all controls. Export is enabled only when idle, loaded has
    /// documents, the boxes parse to loaded's profile, and ReadInputs equals loaded.Inputs; a
    /// capture that fails to parse disables it. The PDF button follows the Excel one.
    /// </summary>
    void SetBusy(bool busy){IsBusy=busy;cancelImport.IsEnabled=busy&&importCancellation!=null;reviewTabs.IsEnabled=!busy;applicable.IsEnabled=!busy;saveSession.IsEnabled=!busy&&fiscalSession!=null;openSession.IsEnabled=!busy;sourceDecisions.IsEnabled=incomeFields.IsEnabled=determinationFields.IsEnabled=fiscalSettings.IsEnabled=!busy;files.IsEnabled=folder.IsEnabled=!busy;review.IsEnabled=!busy&&loaded!=null;foreach(var field in Inputs)field.IsEnabled=!busy;generate.IsEnabled=!busy&&loaded!=null&&loaded.Dossier.Documents.Count>0&&Int32.TryParse(year.Text,out var ej)&&Int32.TryParse(month.Text,out var me)&&loaded.Dossier.Profile==new TaxpayerProfile(rfc.Text.Trim().ToUpperInvariant(),TaxpayerKind.PersonaMoral,ej,me);if(!busy&&generate.IsEnabled){try{generate.IsEnabled=ReadInputs()==loaded.Inputs;}catch(ArgumentException){generate.IsEnabled=false;}}generatePdf.IsEnabled=generate.IsEnabled;}
    /// <summary>
    /// Exception types reported in the status line; any other type escapes the catch filters.
    /// </summary>
    static bool Expected(Exception e)=>e is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or System.Xml.XmlException or OverflowException or OperationCanceledException;
    /// <summary>
    /// Splits a space-separated UUID list, dropping empty pieces, and opens the Documentos tab with
    /// those rows.
    /// </summary>
    void DrillIvaDocuments(string uuids){documents.ItemsSource=DocumentRows(uuids.Split(' ',StringSplitOptions.RemoveEmptyEntries));reviewTabs.SelectedItem=reviewTabs.Items.Cast<TabItem>().Single(tab=>tab.Header?.ToString()=="Documentos");}
    /// <summary>
    /// Replaces generated columns with fixed ones. Properties containing Mxn or DocumentoVinculado
    /// show grouped amounts with two to eight decimals, so 1234.5 shows as 1,234.50 and 0.123456789
    /// as 0.12345679.
    /// </summary>
    static void ConfigureDataGrid(DataGrid grid, params (string Header, string Property)[] columns)
    {
        grid.AutoGenerateColumns = false;
        foreach (var (header, property) in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(property) { StringFormat = property.Contains("Mxn") || property.Contains("DocumentoVinculado") ? "{0:#,##0.00######}" : null },
                MinWidth = 80
            });
    }
    /// <summary>
    /// Performs the same drill-down as DrillIvaDocuments for the payment cross grids.
    /// </summary>
    void ShowLinkedDocuments(string uuids)
    {
        documents.ItemsSource = DocumentRows(uuids.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        reviewTabs.SelectedItem = reviewTabs.Items.Cast<TabItem>().Single(tab => tab.Header?.ToString() == "Documentos");
    }
}
