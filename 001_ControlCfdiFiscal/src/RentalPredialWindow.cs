/*
 * A WPF window for building a local plan of property-tax receipts and monthly allocations for one
 * taxpayer profile and year. The current book is replaced with the result of each ledger or file
 * call rather than edited in place; `Changed` then marks it unsaved and rebuilds the pickers and
 * the report. Every asynchronous action goes through `Run`, which allows one operation at a time
 * and wires it to the cancel button. Two flags track unsaved work separately: `dirty` for the book
 * itself and `draftDirty` for form text not yet registered. Opening another file and closing the
 * window both ask before either kind of work is discarded.
 */
namespace ControlCfdiFiscal;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Core;
using Services;
public sealed class RentalPredialWindow : Window
{
  /// <summary>
  /// `dirty` is set by `Changed` and cleared by a successful save or load. `draftDirty` follows
  /// typed or selected input that is not yet in the book. A non-null `operation` is what makes the
  /// window count as busy.
  /// </summary>
  private readonly TaxpayerProfile profile; private RentalPredialBook book; private LocalAccountingSource? source; private bool dirty,draftDirty; private CancellationTokenSource? operation; internal RentalPredialBook Current=>book; internal bool IsBusy=>operation is not null; internal bool HasUnsavedChanges=>dirty||draftDirty;
  /// <summary>
  /// All nine boxes share the TextChanged handler added near the end of the constructor.
  /// </summary>
  private readonly StackPanel form=new(); private readonly TextBox authority=Input(),property=Input(),folio=Input(),paid=Input(),amount=Input(),note=Input(),actor=Input(),allocationAmount=Input(),reason=Input();
  private readonly ComboBox receipts=new(),allocations=new(),month=new();private readonly CheckBox confirmed=new();private readonly TextBlock sourceLabel=Label("Sin PDF seleccionado.",14),status=Label("Registro nuevo en memoria; no guardado.",14);
  /// <summary>
  /// `cancel` is kept out of `actions`, so `Run` can disable every action button while leaving
  /// cancel usable. The choice records carry the Id so that `Refresh` can match selections by Id
  /// instead of by label text.
  /// </summary>
  private readonly TextBox report=new(){IsReadOnly=true,Height=320,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new(10)}; private readonly List<Button> actions=[]; private readonly Button cancel=new(){Content="Cancelar operación",IsEnabled=false,Padding=new(8,6,8,6)}; private sealed record ReceiptChoice(Guid Id,string Label);private sealed record AllocationChoice(Guid Id,string Label);
  /// <summary>
  /// A fresh name scope is needed because `NameControl` registers every control's name on this
  /// window.
  /// </summary>
  public RentalPredialWindow(TaxpayerProfile context){profile=context;book=RentalPredialLedger.Create(context);NameScope.SetNameScope(this,new NameScope());Title="Arrendamiento · plan local de predial";Width=900;Height=780;MinWidth=660;MinHeight=540;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(242,246,248));var main=new StackPanel{Margin=new Thickness(22)};Content=new ScrollViewer{Content=main,Background=Background,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    main.Children.Add(Label("Predial: recibos y asignaciones por mes",23));main.Children.Add(Label($"RFC {profile.Rfc} · ejercicio {profile.Year} completo · MXN. Es un plan local, NO una deducción aprobada, pagada o presentada. No cambia el cálculo mensual ni exige una declaración."));main.Children.Add(Label("Identifica un recibo individual por autoridad + inmueble/cuenta + folio, y su PDF. Se bloquea repetir esa identidad o el mismo PDF activo en ESTE registro, no entre copias/otros registros. Un importe igual en recibos distintos no prueba duplicidad. No hay reparto automático del predial anual."));var row=new WrapPanel();main.Children.Add(row);
    // Discard confirmation is asked before the dialog opens, so declining the prompt leaves both
    // the book and the form untouched.
    row.Children.Add(Action("Abrir .cfpredial…","PredialOpen",async(_,_)=>{if(IsBusy||!CanDiscard())return;var d=new OpenFileDialog{Filter="Plan local de predial|*.cfpredial"};if(d.ShowDialog(this)==true)await LoadAsync(d.FileName);}));
    // The proposed name is timestamped to the second, so repeated saves suggest distinct names and
    // overwrite prompts are switched off.
    row.Children.Add(Action("Guardar copia cifrada nueva…","PredialSave",async(_,_)=>{if(IsBusy)return;var d=new SaveFileDialog{Filter="Plan local de predial|*.cfpredial",DefaultExt=".cfpredial",OverwritePrompt=false,FileName=$"Predial_{profile.Year}_{DateTime.Now:yyyyMMdd_HHmmss}.cfpredial",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)};if(d.ShowDialog(this)==true)await SaveAsync(d.FileName);}));
    row.Children.Add(Action("Revalidar y exportar TXT SIN CIFRAR…","PredialExport",async(_,_)=>{if(IsBusy)return;var d=new SaveFileDialog{Filter="Texto|*.txt",DefaultExt=".txt",OverwritePrompt=false,Title="RFC, importes, responsables y rutas SIN CIFRAR: nombre nuevo",FileName=$"Plan_predial_{profile.Year}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"};if(d.ShowDialog(this)==true)await ExportAsync(d.FileName);}));
    // `Cancel` only signals the token of the running operation; when idle, `operation` is null and
    // the click does nothing.
    NameControl(cancel,"PredialCancel");cancel.Click+=(_,_)=>operation?.Cancel();main.Children.Add(cancel);NameControl(status,"PredialStatus");main.Children.Add(status);
    main.Children.Add(Label(".cfpredial requiere el mismo perfil Windows; NO es portable ni está en .cfrenta/.cff/.cfb. Guarda copias nuevas sin sobrescribir y conserva los PDF por separado. Abrir/guardar no revalida las fuentes. Elegir otra copia no combina historiales ni coordina saldos."));
    main.Children.Add(form);form.Children.Add(Label("1. Registrar recibo — los datos se capturan, no se extraen del PDF",18));var fields=new Grid();fields.ColumnDefinitions.Add(new(){Width=new(185)});fields.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});form.Children.Add(fields);
    // Each call appends one auto-height row, with the label in column 0 and the named control in
    // column 1.
    void AddField(string label,FrameworkElement control,string name){var r=fields.RowDefinitions.Count;fields.RowDefinitions.Add(new(){Height=GridLength.Auto});var lb=Label(label);Grid.SetRow(lb,r);fields.Children.Add(lb);NameControl(control,name);control.Margin=new(4);Grid.SetRow(control,r);Grid.SetColumn(control,1);fields.Children.Add(control);}
    AddField("Autoridad / municipio",authority,"PredialAuthority");AddField("Inmueble / cuenta",property,"PredialProperty");AddField("Folio de recibo",folio,"PredialFolio");AddField("Fecha pago YYYY-MM-DD",paid,"PredialPaid");AddField("Sólo predial (MXN)",amount,"PredialAmount");AddField("Nota (opcional)",note,"PredialNote");AddField("Responsable",actor,"PredialActor");
    form.Children.Add(Action("Seleccionar PDF individual (hasta 8 MiB)…","PredialSource",async(_,_)=>{var d=new OpenFileDialog{Filter="PDF individual|*.pdf"};if(d.ShowDialog(this)==true)await SelectSourceAsync(d.FileName);}));NameControl(sourceLabel,"PredialSourceLabel");form.Children.Add(sourceLabel);
    confirmed.Content=Label("Revisé el PDF, RFC/inmueble, fecha y componente de predial del ejercicio. No incluyo otros cargos. Registrar esta captura NO acredita pago ni procedencia fiscal; no es revisión independiente.");NameControl(confirmed,"PredialConfirmed");form.Children.Add(confirmed);form.Children.Add(Action("Registrar recibo en este plan","PredialAdd",async(_,_)=>await AddReceiptAsync()));
    // The month list holds "01" to "12", and the selected index plus one is the month number. For
    // example, a profile month of 3 preselects index 2, shown as "03".
    form.Children.Add(Label("2. Planear asignación o anular — conserva el historial",18));receipts.DisplayMemberPath="Label";NameControl(receipts,"PredialReceipts");form.Children.Add(receipts);form.Children.Add(Label("Mes de asignación planeada. Sólo mismo ejercicio y mes no anterior al pago declarado; los casos especiales quedan fuera de este alcance."));month.ItemsSource=Enumerable.Range(1,12).Select(x=>x.ToString("00")).ToArray();month.SelectedIndex=profile.Month-1;NameControl(month,"PredialMonth");form.Children.Add(month);form.Children.Add(Label("Importe a asignar, MXN (punto decimal, sin separadores)",14));NameControl(allocationAmount,"PredialAllocationAmount");form.Children.Add(allocationAmount);form.Children.Add(Label("Motivo de asignación / anulación (obligatorio; responsable arriba)",14));NameControl(reason,"PredialReason");form.Children.Add(reason);form.Children.Add(Action("Asignar y revalidar PDF","PredialAllocate",async(_,_)=>await AllocateAsync()));
    allocations.DisplayMemberPath="Label";NameControl(allocations,"PredialAllocations");form.Children.Add(allocations);form.Children.Add(Action("Anular asignación seleccionada","PredialVoidAllocation",(_,_)=>VoidAllocation()));form.Children.Add(Action("Anular recibo seleccionado (sin asignaciones activas)","PredialVoidReceipt",(_,_)=>VoidReceipt()));form.Children.Add(Label("Cambiar o perder un PDF no libera lo asignado. Conserva el archivo y revisa/anula expresamente; no registres un duplicado para sustituirlo. El límite por recibo evita exceder el importe declarado en este plan, NO determina cuánto puedes deducir."));NameControl(report,"PredialReport");main.Children.Add(report);
    // Any edit clears the confirmation checkbox, so the confirmation always refers to the text as
    // it currently stands.
    foreach(var control in new[]{authority,property,folio,paid,amount,note,actor,allocationAmount,reason})control.TextChanged+=(_,_)=>{confirmed.IsChecked=false;draftDirty=true;};
    // Both flags are reset so a freshly opened window does not ask to discard anything.
    Refresh();dirty=false;draftDirty=false;
    // While busy, closing is refused and cancellation is requested instead, so the user has to
    // close again once `Run` finishes. The `IsVisible` check skips the prompt when the window is
    // not shown.
    Closing+=(_,e)=>{if(IsBusy){operation!.Cancel();e.Cancel=true;status.Text="Cancelando; espera y cierra de nuevo.";return;}if(IsVisible&&!CanDiscard())e.Cancel=true;};}
  private static TextBox Input()=>new(){MaxLength=500,Margin=new(0,3,0,6),Padding=new(5)};private static TextBlock Label(string text,double size=14)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,9)};
  private void NameControl(FrameworkElement item,string name){item.Name=name;RegisterName(name,item);System.Windows.Automation.AutomationProperties.SetAutomationId(item,name);}
    /// <summary>
    /// The dialog's default answer is No, so pressing Enter keeps the unsaved data.
    /// </summary>
    private bool CanDiscard()=>!HasUnsavedChanges||MessageBox.Show(this,"Hay cambios o entradas sin guardar en .cfpredial. El TXT no es recuperable. ¿Descartarlos?",
    "Datos sin guardar",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes;
  /// <summary>
  /// Surrounding whitespace is trimmed, and the number style then accepts only digits and one
  /// decimal point. "1234.50" parses, but "1,234.50", "-5", "$10" and an empty string all throw.
  /// `Run` catches that exception and shows the message in the status line.
  /// </summary>
  private static decimal Parse(string value)=>decimal.TryParse(value.Trim(),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var x)?x:throw new ArgumentException("Captura importes con punto decimal, sin comas ni símbolos; vacío no es cero.");
  /// <summary>
  /// The selected receipt's Id is remembered before the lists are rebuilt, then restored if that
  /// receipt is still active; otherwise nothing is selected. The allocation selection is not
  /// restored. Receipts that the ledger reports as voided are hidden, as are allocations targeted
  /// by any void.
  /// </summary>
  private void Refresh(){var selectedReceipt=(receipts.SelectedItem as ReceiptChoice)?.Id;receipts.ItemsSource=book.Receipts.Where(x=>!RentalPredialLedger.IsVoided(book,x.Id)).Select(x=>new ReceiptChoice(x.Id,$"{x.PropertyReference} · {x.Folio} · declarado {x.DeclaredPredial:0.00} MXN")).ToArray();receipts.SelectedItem=receipts.Items.Cast<ReceiptChoice>().FirstOrDefault(x=>x.Id==selectedReceipt);allocations.ItemsSource=book.Allocations.Where(x=>!book.AllocationVoids.Any(v=>v.TargetId==x.Id)).Select(x=>new AllocationChoice(x.Id,$"Mes {x.Month:00} · {x.Amount:0.00} MXN · {x.Id:D}")).ToArray();report.Text=RentalPredialFiles.Describe(book);}
  /// <summary>
  /// Unchecking the confirmation forces a fresh review before the next receipt is registered.
  /// </summary>
  private void Changed(RentalPredialBook next){book=next;dirty=true;confirmed.IsChecked=false;Refresh();status.Text="Plan modificado en memoria: guarda una copia cifrada nueva. No cambia el cálculo mensual.";}
  /// <summary>
  /// `source` is replaced only after the observation completes without cancellation, so a cancelled
  /// pick keeps the previous PDF.
  /// </summary>
  internal Task SelectSourceAsync(string path)=>Run(async token=>{var observed=await RentalPredialFiles.ObserveAsync(path,token);token.ThrowIfCancellationRequested();source=observed;draftDirty=true;confirmed.IsChecked=false;sourceLabel.Text="PDF vinculado por huella, contenido NO extraído/verificado: "+source.Path;});
  /// <summary>
  /// Both the PDF and the confirmation are required before anything is parsed. The date must match
  /// the format exactly; for example, "2024-3-05" is rejected. Clearing the boxes fires TextChanged
  /// and sets `draftDirty`, so the flag is recomputed afterwards from the allocation fields only.
  /// The responsible-person field is left filled for later entries.
  /// </summary>
  internal Task AddReceiptAsync()=>Run(async token=>{if(source is null || confirmed.IsChecked!=true)throw new ArgumentException("Selecciona y revisa expresamente el PDF y la captura.");if(!DateTime.TryParseExact(paid.Text.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date))throw new ArgumentException("Usa fecha YYYY-MM-DD.");var next=await RentalPredialFiles.AddReceiptAsync(book,authority.Text.Trim(),property.Text.Trim(),folio.Text.Trim(),DateTime.SpecifyKind(date,DateTimeKind.Unspecified),Parse(amount.Text),source,note.Text.Trim(),actor.Text.Trim(),token);token.ThrowIfCancellationRequested();Changed(next);authority.Clear();property.Clear();folio.Clear();paid.Clear();amount.Clear();note.Clear();source=null;sourceLabel.Text="Sin PDF seleccionado.";draftDirty=allocationAmount.Text.Length>0||reason.Text.Length>0;});
  /// <summary>
  /// The chosen month is index plus one. Clearing the two allocation boxes marks the draft dirty,
  /// so the flag is recomputed from any remaining receipt input.
  /// </summary>
  internal Task AllocateAsync()=>Run(async token=>{var receipt=(receipts.SelectedItem as ReceiptChoice)?.Id??throw new ArgumentException("Selecciona un recibo activo.");var next=await RentalPredialFiles.AllocateAsync(book,receipt,month.SelectedIndex+1,Parse(allocationAmount.Text),reason.Text.Trim(),actor.Text.Trim(),token);token.ThrowIfCancellationRequested();Changed(next);allocationAmount.Clear();reason.Clear();draftDirty=HasReceiptDraft();});
    /// <summary>
    /// Only the receipt fields and the chosen PDF count here; text left in the responsible-person
    /// box does not.
    /// </summary>
    private bool HasReceiptDraft()=>source is not null||new[]{authority,property,folio,paid,amount,note}.Any(x=>x.Text.Length>0);
  /// <summary>
  /// Runs synchronously outside `Run`, so only the busy guard protects it. Only `ArgumentException`
  /// is turned into a status message. The reason and responsible-person texts are passed to the
  /// ledger and left in their boxes afterwards.
  /// </summary>
  internal void VoidAllocation(){if(IsBusy)return;try{var id=(allocations.SelectedItem as AllocationChoice)?.Id??throw new ArgumentException("Selecciona asignación activa.");Changed(RentalPredialLedger.VoidAllocation(book,id,reason.Text.Trim(),actor.Text.Trim()));}catch(ArgumentException x){status.Text="No se cambió el plan: "+x.Message;}}
  /// <summary>
  /// Same pattern as `VoidAllocation`: the reason and responsible-person boxes feed the void, and a
  /// rejected void leaves the book unchanged.
  /// </summary>
  internal void VoidReceipt(){if(IsBusy)return;try{var id=(receipts.SelectedItem as ReceiptChoice)?.Id??throw new ArgumentException("Selecciona recibo activo.");Changed(RentalPredialLedger.VoidReceipt(book,id,reason.Text.Trim(),actor.Text.Trim()));}catch(ArgumentException x){status.Text="No se cambió el plan: "+x.Message;}}
  /// <summary>
  /// The store is loaded on a worker thread, and the identity and year check runs before `book` is
  /// replaced, so a mismatching file leaves the current plan in place. Clearing the boxes fires
  /// TextChanged, which is why both flags are reset only after all the clears.
  /// </summary>
  internal Task LoadAsync(string path)=>Run(async token=>{var next=await Task.Run(()=>new EncryptedRentalPredialStore().Load(path,token),token);if(next.Identity!=RentalTaxpayerIdentity.FromProfile(profile)||next.Year!=profile.Year)throw new ArgumentException("El archivo pertenece a otro RFC o ejercicio; se conserva el plan actual.");token.ThrowIfCancellationRequested();book=next;foreach(var item in new[]{authority,property,folio,paid,amount,note,actor,allocationAmount,reason})item.Clear();source=null;sourceLabel.Text="Sin PDF seleccionado.";confirmed.IsChecked=false;dirty=false;draftDirty=false;Refresh();status.Text="Abierto: "+path+". Fuentes NO revalidadas; no se recuperan aprobaciones. No incluye PDF.";});
  /// <summary>
  /// The book is captured before the background save, so the written data is the book as it was
  /// when the save started. `dirty` is cleared only after the store returns, while `draftDirty` is
  /// left as it was and reported in the status line.
  /// </summary>
  internal Task SaveAsync(string path)=>Run(async token=>{var captured=book;await Task.Run(()=>new EncryptedRentalPredialStore().SaveNew(path,captured,token),token);dirty=false;status.Text="Copia cifrada guardada: "+path+(draftDirty?". Hay entradas del formulario SIN REGISTRAR: no se guardaron.":". Conserva PDF aparte; mismo perfil Windows, no portable.");});
  /// <summary>
  /// Exporting does not touch `dirty`, so the plan still counts as unsaved afterwards.
  /// </summary>
  internal Task ExportAsync(string path)=>Run(async token=>{await RentalPredialFiles.ExportNewAsync(book,path,token);status.Text="TXT SIN CIFRAR guardado: "+path+". No sustituye guardar .cfpredial ni acredita deducción.";});
  /// <summary>
  /// Returns at once while another operation runs. Cancellation and the listed I/O, data, argument,
  /// access and cryptography exceptions become status messages, and each of them unchecks the
  /// confirmation; any other exception type is not caught here. The inner `finally` re-enables the
  /// controls and clears `operation` before the token source is disposed.
  /// </summary>
  private async Task Run(Func<CancellationToken,Task> action){if(IsBusy)return;var pending=new CancellationTokenSource();try{operation=pending;form.IsEnabled=false;foreach(var button in actions)button.IsEnabled=false;cancel.IsEnabled=true;status.Text="Operación local en curso…";try{await action(pending.Token);}catch(OperationCanceledException){confirmed.IsChecked=false;status.Text="Cancelado; se conserva el registro y las entradas anteriores.";}catch(Exception x) when(x is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or CryptographicException){confirmed.IsChecked=false;status.Text=x is CryptographicException?"No se pudo descifrar: requiere el mismo perfil Windows y archivo íntegro. Se conserva el plan actual.":"No se completó; registro conservado. Revisa datos, identidad, fuentes y ruta/nombre nuevo. "+(x is ArgumentException?x.Message:"No se sobrescribieron archivos.");}finally{operation=null;form.IsEnabled=true;foreach(var button in actions){button.IsEnabled=true;}cancel.IsEnabled=false;}}finally{pending?.Dispose();}}
  /// <summary>
  /// Adding the button to `actions` is what lets `Run` disable it during an operation.
  /// </summary>
  private Button Action(string text,string name,RoutedEventHandler handler){var b=new Button{Content=text,Margin=new(0,5,8,5),Padding=new(8,6,8,6)};NameControl(b,name);b.Click+=handler;actions.Add(b);return b;}
}
