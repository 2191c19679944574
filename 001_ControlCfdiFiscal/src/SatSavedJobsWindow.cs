/*
 * Shows the saved SAT job preparations found in a folder, lets the user filter them by text, and
 * returns the chosen file path through SelectedPath with DialogResult true. On load and on
 * refresh, LoadAsync reads the catalog on a worker thread with a 500-file limit. Display stores
 * that snapshot, and Filter rebinds the grid and status text. The busy flag blocks overlapping
 * loads and disables the controls through Update. The closed flag keeps late results from touching
 * the window once it has closed.
 */
using ControlCfdiFiscal.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ControlCfdiFiscal;

internal sealed class SatSavedJobsWindow:Window{
 readonly string folder;readonly TextBox search=new(){MaxLength=100,Margin=new Thickness(0,8,0,12)};
 readonly DataGrid table=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single};
 readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,8)};
 readonly Button open=new(){Content="Abrir trabajo seleccionado",IsEnabled=false,Padding=new Thickness(12,6,12,6)};
 readonly Button other=new(){Content="Abrir trabajo de otra carpeta",Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,0,10,0)};
 readonly Button refresh=new(){Content="Actualizar lista",Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,0,10,0)};
 /// <summary>
 /// result starts as an empty snapshot so Filter can run before the first load finishes;
 /// cancellation is non-null only while a read runs.
 /// </summary>
 GeneralSatJobCatalogResult result=new([],0,false);CancellationTokenSource?cancellation;bool busy,closed;
 /// <summary>
 /// Stays empty unless the user confirms a row or picks a .cgj file, so read it only after a true
 /// dialog result.
 /// </summary>
 internal string SelectedPath{get;private set;}=string.Empty;
 internal SatSavedJobsWindow(string folder){this.folder=folder;Title="Mis trabajos SAT guardados";AdaptiveWindowLayout.Configure(this,820,540,480,360);NameScope.SetNameScope(this,new NameScope());var root=new DockPanel{Margin=new Thickness(22),Background=Brushes.White};Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);top.Children.Add(new TextBlock{Text="Retomar una descarga",FontSize=24,Margin=new Thickness(0,0,0,10)});top.Children.Add(new TextBlock{Text="Busca por RFC o fecha del periodo. La lista lee preparaciones guardadas en esta cuenta Windows; no consulta al SAT ni confirma el estado de descarga.",TextWrapping=TextWrapping.Wrap});top.Children.Add(new TextBlock{Text="RFC o fecha (dd/MM/aaaa)",Margin=new Thickness(0,10,0,0)});top.Children.Add(search);
 var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(status);var actions=new WrapPanel();actions.Children.Add(refresh);actions.Children.Add(open);actions.Children.Add(other);bottom.Children.Add(actions);
 foreach(var(header,path,width)in new[]{("RFC","Rfc",145d),("Periodo de emisión","Period",245d),("Corte preparado (hora local)","Cutoff",200d),("Consultas","Queries",90d)})table.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(path),Width=width});table.Height=230;root.Children.Add(table);
 RegisterName("SavedJobsSearch",search);RegisterName("SavedJobsTable",table);RegisterName("SavedJobsStatus",status);RegisterName("SavedJobsOpen",open);
 // Each keystroke refilters the last loaded snapshot without rereading the folder; Open is ignored
 // while busy or with no row selected.
 search.TextChanged+=(_,_)=>Filter();table.SelectionChanged+=(_,_)=>Update();open.Click+=(_,_)=>{if(!busy&&table.SelectedItem is GeneralSatJobCatalogRow row){SelectedPath=row.Path;DialogResult=true;}};
 // Cancelling the file dialog leaves this window open and SelectedPath unchanged.
 other.Click+=(_,_)=>{if(busy)return;var dialog=new Microsoft.Win32.OpenFileDialog{Title="Abrir trabajo SAT de esta cuenta Windows",Filter="Trabajo SAT|*.cgj",InitialDirectory=folder};if(dialog.ShowDialog(this)==true){SelectedPath=dialog.FileName;DialogResult=true;}};
 // Closing sets closed and cancels any running read, so LoadAsync skips its UI updates afterward.
 refresh.Click+=async(_,_)=>await LoadAsync();Loaded+=async(_,_)=>await LoadAsync();Closed+=(_,_)=>{closed=true;cancellation?.Cancel();};}
 internal void Display(GeneralSatJobCatalogResult snapshot){result=snapshot;Filter();}
 /// <summary>
 /// With 3 rows shown of 10 readable, 2 unreadable and the limit reached, the text gives the
 /// counts, then the unreadable note, then the partial-list note; the empty-folder note needs both
 /// counts at zero.
 /// </summary>
 void Filter(){var rows=GeneralSatJobCatalog.Filter(result,search.Text);table.ItemsSource=rows;status.Text=$"{rows.Count} trabajo(s) mostrados de {result.Rows.Count} legibles."+(result.Rows.Count==0&&result.Unreadable==0?" No hay preparaciones guardadas en esta carpeta.":"")+(result.Unreadable>0?$" {result.Unreadable} archivo(s) no se pudieron leer; se conservaron sin cambios.":"")+(result.Truncated?" Se alcanzó el límite de 500 archivos examinados. La lista es parcial; usa Abrir trabajo de otra carpeta para seleccionar uno que no aparezca.":"");Update();}
 void Update(){open.IsEnabled=!busy&&table.SelectedItem is GeneralSatJobCatalogRow;refresh.IsEnabled=other.IsEnabled=!busy;search.IsEnabled=!busy;}
 /// <summary>
 /// On a failure other than cancellation, the snapshot is reset and the grid unbound so stale rows
 /// don't stay visible; finally disposes the token source and clears busy in every case.
 /// </summary>
 async Task LoadAsync(){if(busy||closed)return;busy=true;cancellation=new CancellationTokenSource();Update();status.Text="Leyendo trabajos locales…";try{var loaded=await Task.Run(()=>GeneralSatJobCatalog.Read(folder,cancellation.Token,500),cancellation.Token);if(!closed)Display(loaded);}catch(OperationCanceledException){if(!closed)status.Text="Lectura detenida.";}catch(Exception){if(!closed){result=new([],0,false);table.ItemsSource=null;status.Text="No se pudo leer la carpeta de trabajos. Revisa permisos o usa Abrir trabajo de otra carpeta.";}}finally{cancellation.Dispose();cancellation=null;busy=false;if(!closed)Update();}}
}
