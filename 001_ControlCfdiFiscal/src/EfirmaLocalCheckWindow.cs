/*
 * Builds a WPF dialog that collects a certificate path, a private-key path, a password and an
 * explicit consent, then runs LocalCredentialCheck.Check on a background thread and shows the text
 * it returns. The check button is enabled only while consent is ticked and no check is running,
 * and the busy flag also blocks closing mid-check. Choosing a file resets consent, password and
 * status, so every check needs fresh consent. Closing clears the password and both path fields.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

public sealed class EfirmaLocalCheckWindow:Window
{
 private readonly TextBox certificate=new(){IsReadOnly=true};
 private readonly TextBox key=new(){IsReadOnly=true};
 private readonly PasswordBox password=new(){MaxLength=1024};
 private readonly CheckBox consent=new(){Content="Autorizo leer y descifrar estos archivos sólo para comprobar el par localmente."};
 private readonly Button check=new(){Content="Comprobar par local",IsEnabled=false};
 private readonly StackPanel inputs=new();
 private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,8)};
 private readonly string expectedRfc;
 /// <summary>
 /// Set only for the duration of CheckAsync; it gates the consent handler, re-entry into CheckAsync
 /// and window closing.
 /// </summary>
 private bool busy;

 public EfirmaLocalCheckWindow(string expectedRfc,string? initialCertificatePath=null)
 {
  this.expectedRfc=expectedRfc;
  certificate.Text=initialCertificatePath??"";
  Title="e.firma · Comprobación local, sin conexión SAT";
  AdaptiveWindowLayout.Configure(this,720,580,480,360);
  var page=new StackPanel{Margin=new Thickness(24)};
  Content=new ScrollViewer{Content=page,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  page.Children.Add(new TextBlock{Text="Opción local y voluntaria. Selecciona tu e.firma, no un sello digital. Se descifrará la llave sólo en memoria para comprobar que corresponde al certificado y al RFC capturado. No se guardan contraseña ni archivos, no se firman solicitudes y no hay conexión al SAT. No confirma tipo e.firma, confianza ni revocación.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,16)});
  page.Children.Add(inputs);
  AddFile("Certificado público .cer",certificate,".cer");
  AddFile("Llave privada cifrada .key",key,".key");
  inputs.Children.Add(new TextBlock{Text="Contraseña de la llave privada (no CIEC)"});
  password.Padding=new Thickness(8);password.Margin=new Thickness(0,6,0,16);
  AutomationProperties.SetName(password,"Contraseña de la llave privada para comprobación local");
  AutomationProperties.SetAutomationId(password,"EfirmaLocalPassword");
  inputs.Children.Add(password);
  AutomationProperties.SetName(consent,"Consentimiento de comprobación local sin conexión SAT");
  // Replaces the consent string with a wrapping TextBlock holding the same text so the long
  // sentence wraps.
  AutomationProperties.SetAutomationId(consent,"EfirmaLocalConsent");consent.Content=new TextBlock{Text=(string)consent.Content,TextWrapping=TextWrapping.Wrap};inputs.Children.Add(consent);
  check.Padding=new Thickness(8);check.Margin=new Thickness(0,12,0,0);AutomationProperties.SetAutomationId(check,"EfirmaLocalCheck");
  // Ticking consent enables the button only when no check is running, while unticking always
  // disables it.
  consent.Checked+=(_,_)=>check.IsEnabled=!busy;consent.Unchecked+=(_,_)=>check.IsEnabled=false;
  check.Click+=async(_,_)=>await CheckAsync();
  inputs.Children.Add(check);
  AutomationProperties.SetName(status,"Resultado de comprobación local");AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Assertive);
  page.Children.Add(status);
  var close=new Button{Content="Cerrar",IsCancel=true,Padding=new Thickness(8),HorizontalAlignment=HorizontalAlignment.Right};
  close.Click+=(_,_)=>Close();page.Children.Add(close);
  // Keeps the window open until CheckAsync's finally block clears busy.
  Closing+=(_,e)=>{if(busy){e.Cancel=true;status.Text="Espera a que termine la comprobación local; no se está enviando información.";}};
  Closed+=(_,_)=>{password.Clear();certificate.Clear();key.Clear();}; 
 }
 private void AddFile(string label,TextBox field,string extension)
 {
  inputs.Children.Add(new TextBlock{Text=label});field.Margin=new Thickness(0,6,0,6);AutomationProperties.SetName(field,label);inputs.Children.Add(field);
  var choose=new Button{Content="Elegir "+extension,Padding=new Thickness(7),Margin=new Thickness(0,0,0,12)};
  choose.Click+=(_,_)=>
  {
   // Runs before the dialog opens, so even a cancelled selection discards the earlier consent and
   // password.
   status.Text="Sin resultado: selección pendiente.";consent.IsChecked=false;password.Clear();
   var dialog=new OpenFileDialog{Title=label,Filter=label+"|*"+extension,Multiselect=false};
   if(dialog.ShowDialog(this)==true)field.Text=dialog.FileName;
  };
  inputs.Children.Add(choose);
 }
 private async Task CheckAsync()
 {
  if(busy||consent.IsChecked!=true)return;
  status.Text="Sin resultado; comprobando localmente. No se envían datos.";
  // Takes the SecurePassword copy before clearing the box; the using disposes it when the method
  // ends, after the awaited check.
  using var protectedPassword=password.SecurePassword;
  password.Clear();
  // Paths are read here on the UI thread because the Task.Run lambda cannot touch the TextBoxes.
  var certificatePath=certificate.Text;var keyPath=key.Text;
  busy=true;inputs.IsEnabled=false;
  // Only an InvalidDataException shows its own message; any other exception gets the generic text
  // below.
  try{status.Text=await Task.Run(()=>LocalCredentialCheck.Check(certificatePath,keyPath,expectedRfc,protectedPassword,DateTimeOffset.UtcNow));}
  catch(System.IO.InvalidDataException ex){status.Text="Comprobación no completada: "+ex.Message;}
  catch(Exception){status.Text="No se completó la comprobación local. No se confirmó el par ni se envió información al SAT.";}
  finally{busy=false;consent.IsChecked=false;inputs.IsEnabled=true;check.IsEnabled=false;password.Clear();}
 }
}
