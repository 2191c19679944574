/*
 * Collects one RFC's e.firma for the batch (a .cer path, a .key path and an optional key
 * password), checks them locally and exposes the outcome as Result. Picking a certificate previews
 * its RFC and validity. Accepting reads the certificate again on a worker thread and, when a
 * password is given, opens the credential with it. A close request during a check is cancelled and
 * repeated once the check ends. Result is disposed unless the dialog ends with DialogResult true.
 */
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

sealed class SatBatchCredentialWindow : Window
{
    readonly TextBox certificate=new(){IsReadOnly=true}, key=new(){IsReadOnly=true};
    readonly PasswordBox password=new() {MaxLength=1024};
    readonly TextBlock identity=new() {Text="RFC: se leerá del certificado", TextWrapping=TextWrapping.Wrap}, status=new() {TextWrapping=TextWrapping.Wrap};
    readonly Button accept=new() {Content="Comprobar y agregar", Padding=new Thickness(12,8,12,8)};
    readonly StackPanel inputs=new();
    /// <summary>
    /// expectedRfc is set only when editing an existing RFC, and the accepted certificate must then
    /// carry that same RFC. busy marks a running check, and closing marks a close request that
    /// waits until the check ends.
    /// </summary>
    readonly string? expectedRfc; bool busy,closing;
    internal GeneralSatBatchCredential? Result{get;private set;}
    internal SatBatchCredentialWindow(GeneralSatBatchCredential? current=null)
    {
        expectedRfc=current?.Rfc;
        certificate.Text=current?.CertificatePath??""; key.Text=current?.KeyPath??""; Title=current is null?"Agregar RFC al lote":$"e.firma de {current.Rfc}";
        // The name scope lets Named call RegisterName, so the named controls can be looked up by
        // name through this window.
        AdaptiveWindowLayout.Configure(this,650,460,440,340); NameScope.SetNameScope(this,new NameScope());
        Grid root=new(){Margin=new Thickness(18)}; Content=root; root.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)}); root.RowDefinitions.Add(new(){Height=GridLength.Auto}); root.Children.Add(new ScrollViewer{Content=inputs,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        inputs.Children.Add(Text("e.firma de este RFC",21)); inputs.Children.Add(Text("Selecciona certificado y llave. Puedes dejar la contraseña vacía y capturarla/validarla directamente en la fila. La comprobación es local.",13)); inputs.Children.Add(identity); if(current!=null) identity.Text=$"RFC: {current.Rfc}"; FileField("Certificado .cer",certificate,"BatchCertificate","*.cer"); FileField("Llave .key",key,"BatchKey","*.key");
        inputs.Children.Add(Text("Contraseña de la llave privada (opcional)")); Named(password,"BatchPassword"); inputs.Children.Add(password); inputs.Children.Add(Text("La contraseña sólo se conserva durante esta sesión. Usa e.firma, no un certificado de sello digital."));
        StackPanel actions=new(); Grid.SetRow(actions,1); root.Children.Add(actions); Named(accept,"BatchCredentialAccept"); actions.Children.Add(accept); actions.Children.Add(status);
        // A close during a check is cancelled and remembered, and AcceptAsync calls Close from its
        // finally block once the worker returns.
        accept.Click+=async(_,_)=>await AcceptAsync(); Closing+=(_,e)=>{if(busy){e.Cancel=true;closing=true;status.Text="Terminando la comprobación local…";}}; Microsoft.Win32.SystemEvents.SessionSwitch+=SessionChanged;
        // The static SessionSwitch handler is removed so the event does not keep the window alive.
        // Result is disposed unless the dialog was confirmed, since only then does the caller take
        // it.
        Closed+=(_,_)=>{Microsoft.Win32.SystemEvents.SessionSwitch-=SessionChanged;password.Clear();if(DialogResult!=true){Result?.Dispose();Result=null;}};
    }
    static TextBlock Text(string text,double size=13)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,6)};
    void Named(FrameworkElement control,string name){control.Name=name;RegisterName(name,control);}
    void FileField(string label,TextBox field,string name,string pattern)
    {
        inputs.Children.Add(Text(label)); Named(field,name); inputs.Children.Add(field);
        var choose=new Button {Content="Elegir "+label,Padding=new Thickness(10,6,10,6),Margin=new Thickness(0,5,0,8)};
        // Each new file clears the password, so one typed for the earlier pair is not sent with
        // the new file.
        choose.Click+=(_,_)=>{var d=new OpenFileDialog{Filter=label+"|"+pattern}; if(d.ShowDialog(this)!=true)return;field.Text=d.FileName;password.Clear();status.Text="";
            // The preview only informs: a read failure changes the label, and the certificate is
            // read again on accept.
            if(field==certificate)try{var selection=GeneralSatWorkspace.ReadCertificate(field.Text,DateTimeOffset.UtcNow);identity.Text=$"RFC: {selection.Rfc}\nVigencia local: {selection.ValidFromUtc:yyyy-MM-dd} a {selection.ValidThroughUtc:yyyy-MM-dd} UTC. Tipo e.firma/CSD: no verificado; revocación no consultada.";}catch(Exception){identity.Text="Certificado pendiente de comprobar";}};
        inputs.Children.Add(choose);
    }
    async Task AcceptAsync()
    {
        if(busy)return; string cer,keyPath;
        // The secure copy is taken before the box is cleared. An empty box gives a zero-length
        // secret, which selects the passwordless check below.
        using var secret=password.SecurePassword; password.Clear();
        cer=certificate.Text; keyPath=key.Text; busy=true;inputs.IsEnabled=accept.IsEnabled=false;status.Text="Comprobando e.firma localmente…";
        try
        {
            // The lambda reassigns the outer cer and keyPath, so Result receives the resolved
            // paths rather than the typed text.
            var rfc=await Task.Run(()=>{cer=BatchLocalInputPath.Resolve(cer,".cer");keyPath=BatchLocalInputPath.Resolve(keyPath,".key");
                var selection=GeneralSatWorkspace.ReadCertificate(cer,DateTimeOffset.UtcNow);
                if(expectedRfc is not null&&selection.Rfc!=expectedRfc)throw new InvalidDataException("La e.firma debe corresponder al RFC que estás editando.");
                // With a password, the credential is opened and disposed at once, which confirms
                // the key, the password and the RFC together. Without one, only sizes and the
                // certificate candidate are checked: 0 bytes or more than 32768 is rejected, so a
                // 40000-byte .key fails. The certificate bytes are zeroed even when CheckCandidate
                // throws.
                if(secret.Length>0)using(SatDesktopDownload.OpenCredential(cer,keyPath,selection.Rfc,secret,DateTimeOffset.UtcNow)){}
                else{var certificateBytes=File.ReadAllBytes(cer);try{if(certificateBytes.Length is <=0 or>32768)throw new InvalidDataException("Certificado fuera del límite local."); SatDesktopDownload.CheckCandidate(certificateBytes);}finally{CryptographicOperations.ZeroMemory(certificateBytes);}long keyLength=new FileInfo(keyPath).Length;if(keyLength is <=0 or>32768)throw new InvalidDataException("Llave vacía o superior al límite local de 32 KiB.");}
                return selection.Rfc;
            });
            // busy is reset before DialogResult because setting it closes the window, and the
            // Closing handler would otherwise cancel that close. A close requested during the
            // check skips Result entirely.
            if(!closing){Result=new GeneralSatBatchCredential(rfc,cer,keyPath,secret.Length>0?secret:null);busy=false;DialogResult=true;}
        }
        catch(InvalidDataException ex){status.Text=ex.Message;}
        catch(Exception){status.Text="No se pudo abrir la e.firma. Revisa los archivos, la contraseña y su vigencia.";}
        finally{busy=false;inputs.IsEnabled=accept.IsEnabled=true;if(closing)Close();}
    }
    /// <summary>
    /// SessionSwitch can arrive off the UI thread, so the clear-and-close work is posted to the
    /// window's dispatcher. Only a lock or a logoff closes the window.
    /// </summary>
    void SessionChanged(object? sender,Microsoft.Win32.SessionSwitchEventArgs e)
    { if(e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.SessionLogoff) Dispatcher.BeginInvoke((Action)(() => { password.Clear(); Close(); }));}
}
