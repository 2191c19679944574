/*
 * Two WPF dialogs handle a FIEL, which is a certificate, an encrypted key and the key's password.
 * The first dialog collects a name, an RFC, the .cer and .key paths, the password and an explicit
 * consent. It then passes the work to SavedFielCatalog on a background task, either to change only
 * the password of an existing entry or to save the full set. It cancels that work and closes when
 * the Windows session locks or logs off. The second dialog opens a LocalRsaCredential from a
 * chosen .key for a fixed certificate and RFC, and keeps it only when the dialog ends with
 * DialogResult true.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Edits one saved entry: a null current means adding a new RFC, and a non-null one means updating
/// that stored item.
/// </summary>
internal sealed class SavedFielEditorWindow:Window{
    private readonly SavedFielCatalog.Item? current;
    private readonly SavedFielCatalog catalog;
    /// <summary>
    /// The cert and key boxes are read-only, so their paths come only from the file pickers or from
    /// the constructor arguments.
    /// </summary>
    private readonly TextBox name=new(),rfc=new(),cert=new(){IsReadOnly=true},key=new(){IsReadOnly=true};
    private readonly PasswordBox password=new(){MaxLength=1024};
    private readonly CheckBox permission=new(){IsChecked=false};
    private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};
    private readonly TextBlock certificatePreview=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,FontSize=12};
    private readonly Button save=new(){Content="Comprobar y guardar"};
    /// <summary>
    /// Cancelled on close or on session lock or logoff; its token goes to both Task.Run and the
    /// catalog call so a running save can stop.
    /// </summary>
    private readonly CancellationTokenSource cancellation=new();
    /// <summary>
    /// busy blocks a second SaveAsync while one is running; closed stops UI updates, because the
    /// awaited task can finish after the window is gone.
    /// </summary>
    private Panel? editInputs;private bool busy,closed;
    internal SavedFielEditorWindow(SavedFielCatalog.Item? current,string? certificatePath=null,string? keyPath=null,string? expectedRfc=null,
        SavedFielCatalog catalogForVerification=null!){
        // Without a supplied catalog, a new one is built with two null arguments; the null!
        // default only silences nullability warnings.
        this.current=current;catalog=catalogForVerification??new(null,null);
        Title=current==null?"Agregar RFC guardado":"Actualizar FIEL guardada";
        AdaptiveWindowLayout.Configure(this,640,550,430,380);
        Grid root=new(){Background=Brushes.White};Content=root;
        Loaded+=(_,_)=>ImporterWindowAccessibility.NameInputs(root);
        root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var form=new StackPanel{Margin=new(20,14,20,8)};
        root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        form.Children.Add(new TextBlock{Text=Title,FontSize=21,Margin=new(0,0,0,10)});
        // The name falls back from the stored name, to the expected RFC, to an empty string.
        Label(form,"Nombre para reconocerlo");name.Text=current?.Name??expectedRfc??"";form.Children.Add(name);
        // The RFC is locked when editing an item or when the caller fixed an expected RFC, so the
        // saved value cannot drift from it.
        Label(form,"RFC del titular");rfc.Text=current?.Rfc??expectedRfc??"";rfc.IsReadOnly=current!=null||expectedRfc!=null;form.Children.Add(rfc);
        FileField(form,"Certificado .cer",cert,"*.cer");form.Children.Add(certificatePreview);FileField(form,"Llave cifrada .key",key,"*.key");
        cert.Text=certificatePath??"";key.Text=keyPath??"";
        if(current!=null)form.Children.Add(new TextBlock{Text="Para actualizar solo la contraseña, deja certificado y llave sin seleccionar. Se comprobará con la copia protegida y la anterior se conservará si falla.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray});
        Label(form,"Contraseña de la llave privada");form.Children.Add(password);
        permission.Content=new TextBlock{Text="Autorizo guardar una copia protegida del certificado, llave y contraseña de este RFC en esta cuenta Windows. Entiendo que los archivos originales permanecen donde están, que debo tener autorización del titular o representación y que guardar no inicia descargas.",TextWrapping=TextWrapping.Wrap,FontSize=12};
        form.Children.Add(permission);
        form.Children.Add(new TextBlock{Text="Se comprobarán localmente RFC, correspondencia del par y vigencia. Esto no valida la aceptación, revocación ni facultades ante el SAT.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,FontSize=12,Margin=new(0,8,0,0)});
        var footer=new StackPanel{Margin=new(20,3,20,15)};Grid.SetRow(footer,1);root.Children.Add(footer);
        footer.Children.Add(save);footer.Children.Add(status);
        editInputs=form;
        save.Click+=async(_,_)=>await SaveAsync();
        // SessionSwitch is a static event, so Closed removes the handler; otherwise the static
        // event would keep this closed window reachable.
        Microsoft.Win32.SystemEvents.SessionSwitch+=SessionChanged;
        // Cancel runs before Dispose so a save still in progress sees the cancellation; the
        // password is cleared whichever way the window closes.
        Closed+=(_,_)=>{closed=true;cancellation.Cancel();password.Clear();Microsoft.Win32.SystemEvents.SessionSwitch-=SessionChanged;cancellation.Dispose();};
    }
    private static void Label(Panel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,Margin=new(0,8,0,3)});
    private void FileField(Panel panel,string label,TextBox box,string pattern){
        Label(panel,label);panel.Children.Add(box);
        var choose=new Button{Content="Elegir "+label,Margin=new(0,3,0,3)};
        choose.Click+=(_,_)=>{var dialog=new OpenFileDialog{Filter=label+"|"+pattern};
            // Picking a new file clears the password and unticks consent, so every change of files
            // needs the password and the authorization again.
            if(dialog.ShowDialog(this)==true){ box.Text=dialog.FileName;password.Clear();permission.IsChecked=false;if(box==cert)Preview(dialog.FileName); }};
        panel.Children.Add(choose);
    }
    /// <summary>
    /// Local reading of the chosen public certificate against the RFC typed above; no key is read
    /// and nothing is sent.
    /// </summary>
    private void Preview(string path){
        // An ArgumentException shows a prompt to enter the RFC and pick the certificate again;
        // file and format errors show their own message.
        try{certificatePreview.Text=PublicCertificatePreview.Describe(File.ReadAllBytes(path),rfc.Text.Trim().ToUpperInvariant(),DateTimeOffset.UtcNow);}
        catch(ArgumentException){certificatePreview.Text="Captura el RFC del titular y vuelve a elegir el certificado para revisarlo.";}
        catch(Exception ex) when(ex is InvalidDataException or IOException or UnauthorizedAccessException){certificatePreview.Text=ex.Message;}
    }
    /// <summary>
    /// Runs only when idle and open, and only with consent ticked; the inputs stay disabled until
    /// the background work ends.
    /// </summary>
    private async Task SaveAsync(){
        if(busy||closed)return;
        if(permission.IsChecked!=true){status.Text="Autoriza expresamente el guardado de esta FIEL.";return;}
        // The password box and consent are cleared before the work starts, so a failed or
        // cancelled attempt needs both to be entered again.
        using var secret=password.SecurePassword;password.Clear();permission.IsChecked=false;
        var selectedRfc=rfc.Text.Trim().ToUpperInvariant();
        // Control values are read here on the UI thread, because the Task.Run body cannot touch
        // WPF controls.
        var selectedName=name.Text;var cer=cert.Text;
        var keyPath=key.Text;var token=cancellation.Token;
        busy=true;save.IsEnabled=false;if(editInputs!=null)editInputs.IsEnabled=false;
        status.Text="Comprobando y protegiendo la FIEL en segundo plano…";
        try{await Task.Run(()=>{
                // The password-only path needs an existing item with both path boxes empty;
                // otherwise Save runs, flagged as an update when current is non-null.
                if(current!=null&&cer.Length==0&&keyPath.Length==0)
                    catalog.UpdatePassword(current.Rfc,selectedName,secret,DateTimeOffset.UtcNow,token);
                else catalog.Save(selectedRfc,selectedName,cer,keyPath,secret,
                    current!=null,DateTimeOffset.UtcNow,token);},token);
            // The result is set only if the user has not already closed the window during the
            // wait.
            if(!closed)DialogResult=true;
        }catch(OperationCanceledException){if(!closed)status.Text="Comprobación detenida; no se publicará una copia incompleta.";}
        catch(Exception ex) when(ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or CryptographicException or ArgumentException){
            // InvalidDataException and InvalidOperationException show their own message; the other
            // listed types get a generic hint, and any unlisted exception propagates.
            if(!closed)status.Text=(ex is InvalidDataException or InvalidOperationException)?ex.Message
                :"No se pudo guardar la FIEL protegida. Revisa archivos, contraseña, permisos y esta cuenta Windows.";
        }finally{
            // busy is always reset, but controls are re-enabled only while the window still
            // exists.
            busy=false;
            if(!closed){save.IsEnabled=true;if(editInputs!=null)editInputs.IsEnabled=true;}
        }
    }
    private void SessionChanged(object? sender,Microsoft.Win32.SessionSwitchEventArgs e){
        // The SystemEvents callback can arrive off the UI thread, so the cancel and close are
        // queued to the Dispatcher and checked against closed there.
        if(e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.SessionLogoff)
            Dispatcher.BeginInvoke(()=>{if(!closed){ cancellation.Cancel();password.Clear();Close(); }});
    }
}

/// <summary>
/// Opens a credential for one session from a .key file matched to the given certificate path and
/// RFC; nothing is saved by this window.
/// </summary>
internal sealed class ScheduledAuthorizationWindow:Window{
    private readonly TextBox key=new(){IsReadOnly=true};
    private readonly PasswordBox password=new()
    {
        MaxLength=1024
    };
    private readonly CheckBox consent=new(){Content="Autorizo esta sesión para consultar este RFC en el SAT y guardar sus ZIP locales."};
    private readonly Button authorize=new(){Content="Autorizar esta sesión",IsEnabled=false};
    private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
    private readonly string certificatePath;
    private readonly string rfc;
    /// <summary>
    /// Set only after OpenCredential succeeds; the caller owns it only when DialogResult is true.
    /// </summary>
    internal LocalRsaCredential? Credential{get;private set;}
    internal ScheduledAuthorizationWindow(string certificatePath,string rfc){
        this.certificatePath=certificatePath;this.rfc=rfc;
        Title="Autorizar programación FIEL · esta sesión";
        AdaptiveWindowLayout.Configure(this,500,350,480,360);
        var panel=new StackPanel{Margin=new(20)};Content=new ScrollViewer{Content=panel};
        panel.Children.Add(new TextBlock{Text="RFC: "+rfc,FontSize=17,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock{Text="Selecciona la llave .key e introduce su contraseña. Se abrirán localmente y no se guardarán en el plan. Esta autorización termina al cerrar o bloquear la aplicación.",TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,8)});
        panel.Children.Add(new TextBlock{Text="Llave cifrada .key"});panel.Children.Add(key);
        var pick=new Button{Content="Elegir llave .key",Margin=new(0,5,0,12)};
        // Choosing a key clears the password, and Update runs even when the picker is cancelled.
        pick.Click+=(_,_)=>{var dialog=new OpenFileDialog{Filter="Llave cifrada|*.key"};if(dialog.ShowDialog(this)==true){key.Text=dialog.FileName;password.Clear();}Update();};
        panel.Children.Add(pick);panel.Children.Add(new TextBlock{Text="Contraseña de la llave privada"});panel.Children.Add(password);
        panel.Children.Add(consent);panel.Children.Add(status);
        var actions=new WrapPanel();actions.Children.Add(authorize);
        var cancel=new Button{Content="Cancelar",Margin=new(8,0,0,0)};cancel.Click+=(_,_)=>DialogResult=false;actions.Children.Add(cancel);panel.Children.Add(actions);
        password.PasswordChanged+=(_,_)=>Update();consent.Checked+=(_,_)=>Update();consent.Unchecked+=(_,_)=>Update();
        authorize.Click+=(_,_)=>{
            // The password is cleared and the button disabled before opening, so a second click
            // cannot reuse the same input.
            using var secret=password.SecurePassword;password.Clear();authorize.IsEnabled=false;
            try{Credential=SatDesktopDownload.OpenCredential(certificatePath,key.Text,rfc,secret,DateTimeOffset.UtcNow);DialogResult=true;}
            catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException){
                // On failure, consent is unticked and Update disables the button until the
                // password and consent are given again.
                status.Text="No se pudo abrir la e.firma. Revisa la llave, contraseña, vigencia y correspondencia con el RFC.";consent.IsChecked=false;Update();
            }};
        // Closing for any reason other than success disposes a credential that was opened, so no
        // unused key material is kept.
        Closed+=(_,_)=>{password.Clear();key.Clear();if(DialogResult!=true){Credential?.Dispose();Credential=null;}};
        Update();
    }
    /// <summary>
    /// The button is enabled only with a key path, a non-empty password and ticked consent; the
    /// password is read just for its length and then disposed.
    /// </summary>
    private void Update(){using var secret=password.SecurePassword;authorize.IsEnabled=key.Text.Length>0&&secret.Length>0&&consent.IsChecked==true;}
}
