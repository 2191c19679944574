/*
 * Lets the user preload batch RFCs from a local Excel workbook. Rows are read in the background on
 * Loaded. The user ticks rows and may replace a row's .cer or .key, then checks the ticked rows
 * and accepts them as credentials in Accepted. Each long step runs through Task.Run with one
 * shared cancellation source, and the busy, closing and closed flags tie that work to the window's
 * life: a close during work cancels the token and is repeated from the step's finally block.
 * Update derives the enabled state of the controls from these flags and the rows.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

sealed class SatBatchExcelImportWindow : Window
{
    /// <summary>
    /// existing holds the RFCs already in the batch and drives the ten-RFC limit. savedBatch is
    /// passed to each row's check and lifts that limit in Update.
    /// </summary>
    readonly string path; readonly string[] existing; readonly bool savedBatch;
    /// <summary>
    /// rows stays empty until loading finishes, so Update and WindowClosed work on an empty array
    /// before then.
    /// </summary>
    SatBatchExcelRow[] rows=[]; readonly DataGrid table=new();
    readonly Button check=new(){Content="Comprobar selección",Padding=new Thickness(12,7,12,7)},accept=new(){Content="Aceptar selección",Padding=new Thickness(12,7,12,7),IsEnabled=false},certificate=new(){Content="Cambiar .cer",Padding=new Thickness(10,6,10,6)},key=new(){Content="Cambiar .key",Padding=new Thickness(10,6,10,6)};
    readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
    readonly System.Threading.CancellationTokenSource cancellation=new();
    /// <summary>
    /// closed stops Update from touching controls after WindowClosed, including calls queued from
    /// RowChanged.
    /// </summary>
    bool busy,closing,closed;
    internal GeneralSatBatchCredential[] Accepted{get;private set;}=[];
    internal SatBatchExcelImportWindow(string path,string[] existing,bool savedBatch)
    {
        this.path=path;this.existing=existing;this.savedBatch=savedBatch;
        Title="Precargar RFC desde Excel";AdaptiveWindowLayout.Configure(this,900,560,560,380);
        Grid root=new(){Margin=new Thickness(18)};Content=root;root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var top=new StackPanel();root.Children.Add(top);top.Children.Add(Text("RFC desde un Excel local",21));
        top.Children.Add(Text(savedBatch?"El lote ya está preparado: solo se aceptan filas de sus RFC, para volver a habilitar su e.firma.":"Encabezados: RFC, Certificado, Llave y Contraseña (opcional). Nada se consulta al SAT; la comprobación es local y solo de las filas marcadas."));
        // Only the tick column is editable; the paths change through the two buttons so each one
        // is checked again before it is accepted.
        table.AutoGenerateColumns=false;table.CanUserAddRows=false;table.CanUserDeleteRows=false;table.SelectionMode=DataGridSelectionMode.Single;table.HeadersVisibility=DataGridHeadersVisibility.Column;
        table.Columns.Add(new DataGridCheckBoxColumn{Header="Usar",Binding=new Binding(nameof(SatBatchExcelRow.Selected)){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},Width=50});
        Column("Fila",nameof(SatBatchExcelRow.ExcelRow),50);Column("RFC",nameof(SatBatchExcelRow.Rfc),120);Column("Certificado",nameof(SatBatchExcelRow.CertificatePath),200);Column("Llave",nameof(SatBatchExcelRow.KeyPath),200);Column("Contraseña",nameof(SatBatchExcelRow.PasswordStatus),160);Column("Estado",nameof(SatBatchExcelRow.State),220);
        Grid.SetRow(table,1);root.Children.Add(table);
        var footer=new StackPanel();Grid.SetRow(footer,2);root.Children.Add(footer);
        var actions=new WrapPanel{Margin=new Thickness(0,8,0,4)};footer.Children.Add(actions);
        var cancel=new Button{Content="Cancelar",Padding=new Thickness(12,7,12,7)};
        foreach(var button in new[]{certificate,key,check,accept,cancel}){button.Margin=new Thickness(0,3,8,3);actions.Children.Add(button);}
        footer.Children.Add(status);
        certificate.Click+=CertificateClicked;key.Click+=KeyClicked;check.Click+=CheckClicked;accept.Click+=AcceptClicked;cancel.Click+=CancelClicked;
        table.SelectionChanged+=TableSelectionChanged;Loaded+=WindowLoaded;Closing+=WindowClosing;Closed+=WindowClosed;
        // Removed in WindowClosed, or the static event would keep this window alive.
        Microsoft.Win32.SystemEvents.SessionSwitch+=SessionChanged;
        Update();
    }
    static TextBlock Text(string value,double size=13)=>new(){Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,6)};
    void Column(string label,string binding,double width)=>table.Columns.Add(new DataGridTextColumn{Header=label,Binding=new Binding(binding),Width=width,IsReadOnly=true});
    /// <summary>
    /// Rows can report changes from the worker thread while Validate runs. Calls made off the UI
    /// thread are posted to the dispatcher and check closed again when they run.
    /// </summary>
    void RowChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e)
    {if(closed)return;if(Dispatcher.CheckAccess())Update();else Dispatcher.BeginInvoke((Action)(()=>{if(!closed)Update();}));}
    /// <summary>
    /// Accept needs an idle window, at least one ticked row, every ticked row acceptable and, for a
    /// new batch, room under ten RFCs. With 7 existing, 3 ticked rows pass and 4 do not.
    /// </summary>
    void Update()
    {if(closed)return;bool idle=!busy&&!closing; var selection=rows.Where(r=>r.Selected).ToArray(); table.IsEnabled=idle;check.IsEnabled=idle&&selection.Length>0;certificate.IsEnabled=key.IsEnabled=idle&&table.SelectedItem is SatBatchExcelRow;accept.IsEnabled=idle&&selection.Length>0&&selection.All(r=>r.CanAccept)&&(savedBatch||existing.Length+selection.Length<=10);}
    async Task LoadAsync()
    {
        busy=true;Update();status.Text="Leyendo el libro local; no se abrirán archivos de e.firma todavía…";
        try
        {
            // The token stops the reader, and it also prevents the task from starting if a close
            // has already cancelled it.
            var loaded=await Task.Run(()=>SatBatchExcelReader.Read(path,cancellation.Token),cancellation.Token);
            // rows is stored before the closing check, so rows read during a deferred close are
            // still disposed by WindowClosed.
            rows=loaded;
            if(closing)return;
            foreach(var row in rows)row.PropertyChanged+=RowChanged; table.ItemsSource=rows;status.Text=$"{rows.Length} filas leídas. Selecciona y comprueba las que quieras aceptar; revisa sus rutas.";
        }
        catch(OperationCanceledException){status.Text="Importación cancelada; la lista del lote conserva su contenido.";}
        catch(InvalidDataException ex){status.Text=ex.Message;}
        catch(Exception){status.Text="No se pudo leer el archivo local; no se agregó ninguna fila.";}
        finally {busy=false;Update();if(closing)Close();}
    }
    void Choose(bool cer)
    {
        // Only the selected row in an idle window can have a path replaced.
        if(busy||closing||table.SelectedItem is not SatBatchExcelRow row)return;
        var dialog=new OpenFileDialog{Title=cer?"Elegir certificado concreto de la fila":"Elegir llave concreta de la fila",Filter=cer?"Certificado|*.cer":"Llave cifrada|*.key"};
        // A cancelled dialog leaves the row untouched.
        if(dialog.ShowDialog(this)==true)row.SetPath(cer,dialog.FileName);
    }
    async Task CheckAsync()
    {
        // Pending grid edits are committed first, so a tick still in edit mode counts in the
        // selection.
        if(!check.IsEnabled)return;table.CommitEdit(DataGridEditingUnit.Cell,true);table.CommitEdit(DataGridEditingUnit.Row,true);
        // The selection is copied before the worker starts, and Update disables the table while
        // busy, so the checked set cannot change midway.
        var selected=rows.Where(r=>r.Selected).ToArray();busy=true;Update();status.Text="Comprobando únicamente las filas seleccionadas, sin conectar al SAT…";
        // The total shown is existing plus selected. For example, 8 + 3 = 11 exceeds the maximum
        // of 10, so Update keeps Accept disabled.
        try{await Task.Run(()=>{foreach(var row in selected)row.Validate(existing,savedBatch,DateTimeOffset.UtcNow,cancellation.Token);},cancellation.Token);status.Text=savedBatch?"Revisa el resultado y acepta las filas comprobadas. Los RFC ajenos al lote no se pueden agregar.":$"Revisa los resultados y desmarca filas pendientes. Con las seleccionadas serían {existing.Length+selected.Length} RFC; el máximo es 10.";}
        catch(OperationCanceledException){status.Text="Comprobación cancelada; no se modificó el lote.";}
        catch(Exception){status.Text="No se completó la comprobación; revisa las filas antes de aceptar.";}
        finally {busy=false;Update();if(closing)Close();}
    }
    void Accept()
    {
        // The commit and Update run first, so accept.IsEnabled reflects the final ticks before it
        // serves as the gate.
        table.CommitEdit(DataGridEditingUnit.Cell,true);table.CommitEdit(DataGridEditingUnit.Row,true);Update();
        if(!accept.IsEnabled)return;
        var owned=new List<GeneralSatBatchCredential>();
        // Credentials are gathered in a list first. If any TakeCredential throws, the ones already
        // taken are disposed and Accepted is left unchanged. Setting DialogResult closes the
        // window.
        try{foreach(var row in rows.Where(r=>r.Selected))owned.Add(row.TakeCredential());Accepted=owned.ToArray();DialogResult=true;}
        catch(Exception){foreach(var item in owned)item.Dispose();status.Text="No se pudo aceptar la selección. Vuelve a comprobar las filas.";Update();}
    }
    void SessionChanged(object? sender,Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // A lock or logoff cancels any running step. An idle window closes at once, and a busy one
        // closes from that step's finally block.
        if(e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.SessionLogoff)
            Dispatcher.BeginInvoke((Action)(()=>{if(closed)return;closing=true;cancellation.Cancel();if(!busy)Close();else Update();}));
    }
    void CertificateClicked(object? sender,RoutedEventArgs e)=>Choose(true);
    void KeyClicked(object? sender,RoutedEventArgs e)=>Choose(false);
    /// <summary>
    /// These wrappers let the async methods serve as event handlers.
    /// </summary>
    async void CheckClicked(object? sender,RoutedEventArgs e)=>await CheckAsync();
    void AcceptClicked(object? sender,RoutedEventArgs e)=>Accept();
    void CancelClicked(object? sender,RoutedEventArgs e)=>Close();
    void TableSelectionChanged(object? sender,SelectionChangedEventArgs e)=>Update();
    async void WindowLoaded(object? sender,RoutedEventArgs e)=>await LoadAsync();
    /// <summary>
    /// LoadAsync or CheckAsync repeats the cancelled close once its worker stops.
    /// </summary>
    void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e)
    {if(busy){e.Cancel=true;closing=true;cancellation.Cancel();status.Text="Cancelando y limpiando las filas…";}}
    void WindowClosed(object? sender,EventArgs e)
    {
        // closed is set first, so any queued RowChanged or SessionChanged work returns without
        // acting.
        closed=true;Microsoft.Win32.SystemEvents.SessionSwitch-=SessionChanged;
        // Every row is unsubscribed and disposed on close, whether or not the dialog was accepted.
        foreach(var row in rows){row.PropertyChanged-=RowChanged;row.Dispose();}
        // Accepted credentials survive only when the dialog was confirmed; otherwise they are
        // disposed here.
        if(DialogResult!=true){foreach(var item in Accepted)item.Dispose();Accepted=[];}
        // The source is disposed last, once the closed flag keeps queued work from reaching it.
        cancellation.Dispose();
    }
}
