/*
 * Hosts an HTML calculator for inflation update and late-payment surcharges inside a WPF control,
 * with the arithmetic done by LatePaymentEngine on the .NET side. On first load the page is read
 * from an assembly resource, its script is patched and given DOF publication dates, and it is
 * written to a private temporary folder before WebView2 navigates to it. An injected bridge script
 * posts JSON messages for calculations, calculator switching, catalog refresh and reports, and
 * Message routes each one. Results and status text go back into the page through
 * ExecuteScriptAsync. The catalog field must be set before any message is handled, and catalog
 * data is pushed after each successful navigation.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using Microsoft.Win32;
using UserControl=System.Windows.Controls.UserControl;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>
/// Shows the calculator at position 9 of the page's selector; a choice of any other position is
/// passed to the owner through CalculatorSelected.
/// </summary>
public sealed class LatePaymentCalculatorView:UserControl
{
    /// <summary>
    /// Manifest resource name of the page; InitializeAsync reports an error on this pane if the
    /// resource is not found.
    /// </summary>
    private const string HtmlResource="ControlCfdiFiscal.ManualCalculators.ReportAssets.ApprovedLatePayment.html";
    /// <summary>
    /// Set as the control's Content in the constructor; any failure path swaps Content for a
    /// TextBlock with the error text.
    /// </summary>
    private readonly WebView2 browser=new();
    // Loaded by InitializeAsync, so a refused evidence file shows on this pane alone.
    private LatePaymentCatalog catalog=null!;
    /// <summary>
    /// A new GUID per instance gives each view its own folder for the patched page and the WebView2
    /// profile, and NavigationStarting only allows files inside it.
    /// </summary>
    private readonly string directory=Path.Combine(Path.GetTempPath(),"ImportadorCfdi-V65-Recargos",Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set before the first await, so a second Loaded event during initialization does not start a
    /// second setup.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Stops overlapping catalog refreshes when the refresh button is clicked again before the
    /// query ends.
    /// </summary>
    private bool refreshBusy;
    /// <summary>
    /// Runs on every document creation. Each input bumps a sequence number, and
    /// __v65ApplyCalculation drops any reply whose sequence is not the latest, so a slow reply
    /// never overwrites a newer result. Cent amounts arrive as strings and become BigInt to keep
    /// every digit. Example and clear clicks recalculate through setTimeout 0, after the page's own
    /// click handlers have changed the fields. The selector and button listeners run in the capture
    /// phase and stop propagation, so the host handles them instead of the page.
    /// </summary>
    private const string BridgeScript=@"window.addEventListener('DOMContentLoaded',()=>{
  let sequence=0;
  const calculate=()=>{
    const fields={};
    for(const key of ['amount','due','payment'])fields[key]=document.getElementById(key)?.value??'';
    window.chrome.webview.postMessage({type:'calculate',sequence:++sequence,fields});
  };
  window.__v65ApplyCalculation=(payload)=>{
    if(payload.sequence!==sequence)return;
    for(const key of ['amount','due','payment'])errorFor(key,'');
    if(payload.error){
      if(['amount','due','payment'].includes(payload.field))errorFor(payload.field,payload.error);
      setPending([{id:payload.field||'amount',message:payload.error}],parseAmount(document.getElementById('amount').value));
      return;
    }
    const v=payload.result;
    const r={amount:Number(v.originalCents)/100,due:parseDate(v.due),payment:parseDate(v.payment),
      originalCents:BigInt(v.originalCents),factorUnits:v.factorUnits,
      updateCents:BigInt(v.updateCents),updatedCents:BigInt(v.updatedCents),
      surchargeCents:BigInt(v.surchargeCents),totalCents:BigInt(v.totalCents),
      paymentPesos:BigInt(v.paymentPesos),dueKey:v.dueKey,paymentKey:v.paymentKey,
      sameMonth:v.sameMonth,onTime:v.onTime,rateSum:v.rateSum,
      periods:v.periods.map(p=>({start:parseDate(p.start),end:parseDate(p.end),rate:p.rate,partial:p.partial}))};
    state.result=r;state.errors=[];renderResult(r);
  };
  for(const key of ['amount','due','payment'])document.getElementById(key).addEventListener('input',calculate);
  for(const key of ['example','clear'])document.getElementById(key).addEventListener('click',()=>setTimeout(calculate,0));
  calculate();
  const names=['PM régimen general 601','RESICO personas físicas','RESICO personas morales',
    'PF actividad empresarial y profesional 612','Plataformas tecnológicas 625','Arrendamiento 606',
    'Sueldos y salarios','Percepciones laborales','Finiquito e indemnización','Actualización y recargos'];
  const select=document.getElementById('calculator');
  select.replaceChildren(...names.map((name,i)=>{const option=document.createElement('option');option.textContent=name;option.value=String(i);return option}));
  select.value='9';
  select.addEventListener('change',event=>{event.stopImmediatePropagation();window.chrome.webview.postMessage({type:'switch',index:Number(select.value)});},true);
  document.addEventListener('click',event=>{
    const id=event.target?.closest('button')?.id;
    const action={'refresh-catalog':'refresh','print-report-button':'print','excel-button':'excel','share-button':'share'}[id];
    if(!action)return;
    event.preventDefault();event.stopImmediatePropagation();
    const fields={};
    for(const key of ['amount','due','payment','report-name','report-period','report-rfc','report-date'])
      fields[key]=document.getElementById(key)?.value??'';
    window.chrome.webview.postMessage({type:action,fields});
  },true);
});";

    /// <summary>
    /// Raised with indexes 0 to 8 only; Message ignores index 9, this calculator's own entry.
    /// </summary>
    public event Action<int>? CalculatorSelected;
    public LatePaymentCatalog Catalog=>catalog;

    /// <summary>
    /// Setup waits for Loaded because the page and the browser environment are created
    /// asynchronously.
    /// </summary>
    public LatePaymentCalculatorView()
    {
        Content=browser;
        Loaded+=async(_,_)=>await InitializeAsync();
        Unloaded+=(_,_)=>{};
    }

    /// <summary>
    /// Order matters: the catalog is created first, then the patched page is written, the
    /// environment is created, settings and handlers are attached, the bridge script is registered,
    /// and Source is set last so the first navigation already sees every handler. Any exception
    /// along the way replaces the view with its message.
    /// </summary>
    private async Task InitializeAsync()
    {
        if(initialized)return;
        initialized=true;
        try
        {
            catalog=new(null);
            Directory.CreateDirectory(directory);
            string path;
            // A missing resource throws and is shown by the catch below rather than leaving an
            // empty browser.
            await using(var source=typeof(LatePaymentCalculatorView).Assembly.GetManifestResourceStream(HtmlResource)
                ?? throw new InvalidOperationException("Falta la muestra aprobada de actualización y recargos."))
            using(var reader=new StreamReader(source))
            {
                var html=await reader.ReadToEndAsync();
                // Publication dates are written as yyyy-MM-dd strings so the page can compare them
                // with its own ISO payment date as plain strings.
                var publications=catalog.Current.DofPublications.ToDictionary(
                    x=>x.Key,x=>x.Value.Date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),StringComparer.Ordinal);
                // Each Replace matches the exact text with ordinal comparison, and text that does
                // not match stays as it was. The first turns SNAPSHOT from const into let and
                // declares DOF_PUBLICATION, because PushCatalogAsync later assigns both. The
                // second picks the latest month key, no later than the payment key, whose DOF date
                // is on or before the payment date and which has an INPC value; with none, it
                // flags the payment field. The third makes paymentKey a let so the second can
                // change it.
                html=html.Replace(
                    "const SNAPSHOT=",
                    "let DOF_PUBLICATION="+JsonSerializer.Serialize(publications)+";let SNAPSHOT=",
                    StringComparison.Ordinal)
                    .Replace(
@"if(!sameMonth&&payment.getUTCDate()<=9)errors.push({id:'payment',message:'Verifica el INPC publicado en la fecha de pago: esta muestra no incluye las fechas históricas de publicación.'});",
@"if(!sameMonth){const published=Object.keys(DOF_PUBLICATION).filter(k=>k<=paymentKey&&DOF_PUBLICATION[k]<=isoDate(payment)&&k in INPC).sort().reverse();if(published.length)paymentKey=published[0];else errors.push({id:'payment',message:'Falta comprobar en DOF qué INPC mensual estaba publicado para esta fecha de pago.'});}",
                        StringComparison.Ordinal)
                    .Replace(
@"const dueKey=previousMonthKey(due),paymentKey=previousMonthKey(payment);",
@"const dueKey=previousMonthKey(due);let paymentKey=previousMonthKey(payment);",
                        StringComparison.Ordinal)
                    .Replace(
@"if(due.getUTCDate()>28)return {errors:[{id:'due',message:'Vencimiento del día 29 al 31: falta validar el calendario de este caso en la muestra.'}]};",
@"if(due.getUTCDate()>28){const next=new Date(Date.UTC(due.getUTCFullYear(),due.getUTCMonth()+1,1));const last=new Date(Date.UTC(next.getUTCFullYear(),next.getUTCMonth()+1,0)).getUTCDate();if(due.getUTCDate()>last&&payment>=new Date(Date.UTC(next.getUTCFullYear(),next.getUTCMonth()+1,1)))return {errors:[{id:'due',message:'Un aniversario inexistente afecta el conteo de mora; revisa este calendario.'}]};}",
                        StringComparison.Ordinal);
                // The fourth replacement above, for due days 29 to 31, only fails when that day is
                // missing from the next month and payment is on or after the month after that. A
                // due date of January 31 in a non-leap year gives a 28-day February, so payment
                // from March 1 onward is refused, while April 30 never fails because May has 31
                // days.
                path=Path.Combine(directory,"calculadora.html");
                await File.WriteAllTextAsync(path,html);
            }
            // The user-data folder sits inside the per-instance directory, so the profile is kept
            // apart from other instances.
            var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(directory,"BrowserProfile"));
            await browser.EnsureCoreWebView2Async(environment);
            // Only browser-process or render-process exits replace the view; other failure kinds
            // are left alone.
            browser.CoreWebView2.ProcessFailed+=(_,e)=>{
                if(e.ProcessFailedKind==CoreWebView2ProcessFailedKind.BrowserProcessExited||
                   e.ProcessFailedKind==CoreWebView2ProcessFailedKind.RenderProcessExited)
                {
                    Content=new TextBlock{Text="La calculadora no pudo continuar porque falló WebView2 ("
                        +e.ProcessFailedKind.ToString()+"). Reinicia la aplicación en un entorno donde WebView2 funcione.",
                        Margin=new Thickness(24),TextWrapping=TextWrapping.Wrap};
                }
            };
            browser.CoreWebView2.Settings.AreDevToolsEnabled=false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
            // Browser accelerator keys depend on LicensingAccess.HasPaidLicense, read once when
            // the view is set up.
            browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=
                ControlCfdiFiscal.Services.LicensingAccess.HasPaidLicense;
            browser.CoreWebView2.WebMessageReceived+=Message;
            // Cancels any navigation that is not a local file under the per-instance directory.
            browser.CoreWebView2.NavigationStarting+=(_,e)=>
            {
                // Appending the separator keeps a sibling folder whose name merely starts with the
                // same GUID path from matching; the comparison ignores case.
                if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out var uri)||!uri.IsFile||
                   !Path.GetFullPath(uri.LocalPath).StartsWith(directory+Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase))
                   e.Cancel=true;
            };
            // Handled is always set, so no popup window opens inside WebView2. Only https links on
            // the listed government and central-bank host suffixes go to the system's default
            // handler, and a failure to start it is ignored.
            browser.CoreWebView2.NewWindowRequested+=(_,e)=>
            {
                e.Handled=true;
                if(Uri.TryCreate(e.Uri,UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps&&
                   (uri.Host.EndsWith(".gob.mx",StringComparison.OrdinalIgnoreCase)||
                    uri.Host.EndsWith(".banxico.org.mx",StringComparison.OrdinalIgnoreCase)||
                    uri.Host.Equals("www.banxico.org.mx",StringComparison.OrdinalIgnoreCase)||
                    uri.Host.EndsWith(".scjn.gob.mx",StringComparison.OrdinalIgnoreCase)))
                try{System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
                catch{}
            };
            // Registered before Source is set so the bridge exists on the very first document.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);
            // Runs after every successful navigation, so the page always gets the current catalog
            // and then a fresh calculation.
            browser.CoreWebView2.NavigationCompleted+=async(_,e)=>
            {
                if(e.IsSuccess)await PushCatalogAsync();
                else Content=new TextBlock{
                    Text="No se pudo abrir la calculadora: "+e.WebErrorStatus,Margin=new Thickness(24),
                    TextWrapping=TextWrapping.Wrap};
            };
            browser.Source=new Uri(path);
        }
        catch(Exception error)
        {
            Content=new TextBlock{
                Text="No se pudo abrir la calculadora: "+error.Message,
                Margin=new Thickness(24),TextWrapping=TextWrapping.Wrap};
        }
    }

    /// <summary>
    /// An async void event handler, so every exception is caught here and shown as a status line; a
    /// missing property makes GetProperty throw and ends up there too. Message types it does not
    /// know are ignored.
    /// </summary>
    private async void Message(object? sender,CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc=JsonDocument.Parse(e.WebMessageAsJson);
            var root=doc.RootElement;
            var type=root.GetProperty("type").GetString();
            if(type=="switch")
            {
                var index=root.GetProperty("index").GetInt32();
                if(index>=0&&index<=8)CalculatorSelected?.Invoke(index);
                return;
            }
            if(type=="calculate")
            {
                // When this check returns false no calculation is done and only the trial notice
                // is shown.
                if(!ControlCfdiFiscal.Services.LicensingAccess.CanContinueGenericWithoutPrompt())
                {
                    await StatusAsync("La prueba terminó. Tus archivos exportados siguen disponibles.",false);
                    return;
                }
                await CalculateForScreenAsync(root);
                return;
            }
            if(type=="refresh")
            {
                await RefreshCatalogAsync();
                return;
            }
            if(type=="print"||type=="excel"||type=="share")
                await ReportAsync(type,root.GetProperty("fields"));
        }
        catch(Exception error)
        {
            await StatusAsync(error.Message);
        }
    }

    /// <summary>
    /// The busy flag is set before the first await and cleared in finally, so a failed query still
    /// allows another refresh.
    /// </summary>
    private async Task RefreshCatalogAsync()
    {
        if(refreshBusy)return;
        refreshBusy=true;
        await StatusAsync("Consultando SP1 de Banxico y publicaciones oficiales SIDOF…",true);
        try
        {
            // LastMonth before and after the refresh picks the message: the same month means
            // nothing newer was found.
            var before=catalog.Current.LastMonth;
            var after=await catalog.RefreshAsync();
            await PushCatalogAsync();
            await StatusAsync(after.LastMonth==before
                ? "Consulta oficial completada. Último INPC: "+after.LastMonth+"; publicaciones DOF verificadas: "+after.DofPublications.Count+"."
                : "INPC actualizado hasta "+after.LastMonth+"; publicaciones DOF verificadas: "+after.DofPublications.Count+".",true);
        }
        catch(Exception error)
        {
            // On failure catalog.Current keeps its previous data, and that is what the page goes
            // on using.
            await StatusAsync("No se pudo consultar Banxico o el DOF (revisa tu conexión a internet; el sitio también pudo cambiar). Se siguen usando los INPC guardados hasta "+catalog.Current.LastMonth+". Si el pago es posterior, la calculadora te avisará; vuelve a intentar más tarde o confirma el INPC en el DOF. Detalle: "+error.Message,true);
        }
        finally{refreshBusy=false;}
    }

    /// <summary>
    /// Sends the whole catalog in one script: INPC values with twelve decimals, DOF dates, today's
    /// date as SNAPSHOT, status text, source link and year options. Skipped when the browser core
    /// is not ready yet.
    /// </summary>
    private async Task PushCatalogAsync()
    {
        if(browser.CoreWebView2==null)return;
        var snapshot=catalog.Current;
        var values=snapshot.Data.ToDictionary(x=>x.Key,x=>x.Value.ToString("0.000000000000",
            CultureInfo.InvariantCulture),StringComparer.Ordinal);
        var publications=snapshot.DofPublications.ToDictionary(
            x=>x.Key,x=>x.Value.Date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),StringComparer.Ordinal);
        var status="INPC: enero 1969 a "+snapshot.LastMonth+". "+snapshot.Data.Count+" índices · consultado "+
            snapshot.RetrievedAt.ToString("dd/MM/yyyy")+
            ". Fechas DOF verificadas: "+snapshot.DofPublications.Count+" meses; otros casos requieren revisión.";
        // Object.assign merges into the page's INPC table, so keys present only in the page stay.
        // Every value goes through JsonSerializer, so quotes in text cannot break the script. If
        // the current year is Y, the year list holds Y − 1968 options, from Y down to 1969.
        var script="Object.assign(INPC,"+JsonSerializer.Serialize(values)+
            ");DOF_PUBLICATION="+JsonSerializer.Serialize(publications)+
            ";SNAPSHOT="+JsonSerializer.Serialize(DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture))+
            ";document.querySelector('.data-status').textContent="+JsonSerializer.Serialize(status)+
            ";document.getElementById('catalog-source').href="+JsonSerializer.Serialize(snapshot.Source)+
            ";document.getElementById('catalog-year').replaceChildren(...Array.from({length:"+
            (DateTime.Today.Year-1968).ToString(CultureInfo.InvariantCulture)+"},(_,i)=>"+
            DateTime.Today.Year.ToString(CultureInfo.InvariantCulture)+
            "-i).map(year=>{let o=document.createElement('option');o.value=String(year);o.textContent=String(year);return o}));"+
            "renderCatalog();update();";
        try{await browser.CoreWebView2.ExecuteScriptAsync(script);}
        catch{}
        // Calculates again with the new catalog; errors from the script above are ignored so this
        // still runs.
        await RequestScreenCalculationAsync();
    }

    /// <summary>
    /// Firing input on the three fields posts three calculate messages, and the bridge's sequence
    /// check keeps only the last reply.
    /// </summary>
    private async Task RequestScreenCalculationAsync()
    {
        if(browser.CoreWebView2==null)return;
        try
        {
            await browser.CoreWebView2.ExecuteScriptAsync(
                "for(const key of ['amount','due','payment'])document.getElementById(key).dispatchEvent(new Event('input'));");
        }
        catch{}
    }

    /// <summary>
    /// Replies to the sequence number it was given, so the bridge can tell whether the answer is
    /// still current.
    /// </summary>
    private async Task CalculateForScreenAsync(JsonElement message)
    {
        int sequence=message.GetProperty("sequence").GetInt32();
        // The first failed check decides: amount, then due date, then payment date, each in
        // yyyy-MM-dd for dates. Only when all three parse does LatePaymentEngine run against
        // catalog.Current.
        var evaluation=!ManualFiscalEngine.Parse(ScreenField(message,"amount"),false,out var amount)
            ? LatePaymentEvaluation.Pending("amount","Captura un importe original válido, mayor que cero y con hasta dos decimales.")
            : !DateOnly.TryParseExact(ScreenField(message,"due"),"yyyy-MM-dd",
                CultureInfo.InvariantCulture,DateTimeStyles.None,out var dueCalculatorDate) ? LatePaymentEvaluation.Pending("due","Captura el vencimiento legal verificado.")
            : !DateOnly.TryParseExact(ScreenField(message,"payment"),"yyyy-MM-dd",
                CultureInfo.InvariantCulture,DateTimeStyles.None,out var paymentCalculatorDate) ? LatePaymentEvaluation.Pending("payment","Captura la fecha de pago.")
            : LatePaymentEngine.Calculate(amount,dueCalculatorDate,paymentCalculatorDate,catalog.Current);
        var result=evaluation.Result; object payload;
        if(result==null)payload=new{sequence,field=evaluation.Field,error=evaluation.Error};
        else
        {
            // Money is sent as whole cents in a string; the "0" format rounds, so 1234.565 becomes
            // "123457". Factor, rate sum and period rates are scaled by 10000 and cast to int,
            // which truncates: 1.04567 becomes 10456. Dates are ISO strings for the page's
            // parseDate.
            payload=new{sequence,result=new
            {
                originalCents=(result.Original*100m).ToString("0",CultureInfo.InvariantCulture),
                due=result.Due.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
                payment=result.Payment.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
                factorUnits=(int)(result.Factor*10000m),
                updateCents=(result.Update*100m).ToString("0",CultureInfo.InvariantCulture),
                updatedCents=(result.Updated*100m).ToString("0",CultureInfo.InvariantCulture),
                surchargeCents=(result.Surcharge*100m).ToString("0",CultureInfo.InvariantCulture),
                totalCents=(result.Total*100m).ToString("0",CultureInfo.InvariantCulture),
                paymentPesos=result.PaymentPesos.ToString("0",CultureInfo.InvariantCulture),
                dueKey=result.DueIndexMonth,paymentKey=result.PaymentIndexMonth,
                sameMonth=result.Due.Year==result.Payment.Year&&result.Due.Month==result.Payment.Month,
                onTime=result.Payment<=result.Due,rateSum=(int)(result.RateSum*10000m),
                periods=result.Periods.Select(p=>new
                {
                    start=p.Start.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
                    end=p.End.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
                    rate=(int)(p.Rate*10000m),partial=p.Fraction
                })
            }};
        }
        // The browser core can be null if it was never created, so the result is then dropped.
        if(browser.CoreWebView2==null)return;
        try
        {
            await browser.CoreWebView2.ExecuteScriptAsync(
                "window.__v65ApplyCalculation("+JsonSerializer.Serialize(payload)+");");
        }
        catch{}
    }

    /// <summary>
    /// Works from the submitted fields rather than the last on-screen result, so the report matches
    /// the field values at the moment of the click.
    /// </summary>
    private async Task ReportAsync(string action,JsonElement fields)
    {
        if(!ManualFiscalEngine.Parse(Field(fields,"amount"),false,out var amount))
        {await ShowFieldErrorAsync("amount","Captura el importe original antes de generar el reporte.");return;}
        if(!DateOnly.TryParseExact(Field(fields,"due"),"yyyy-MM-dd",
            CultureInfo.InvariantCulture,DateTimeStyles.None,out var due))
        {await ShowFieldErrorAsync("due","Captura el vencimiento legal antes de generar el reporte.");return;}
        if(!DateOnly.TryParseExact(Field(fields,"payment"),"yyyy-MM-dd",
            CultureInfo.InvariantCulture,DateTimeStyles.None,out var payment))
        {await ShowFieldErrorAsync("payment","Captura la fecha de pago antes de generar el reporte.");return;}
        // An engine refusal focuses the field it names, or amount when it names none.
        var evaluation=LatePaymentEngine.Calculate(amount,due,payment,catalog.Current);
        if(evaluation.Result==null)
        {
            await ShowFieldErrorAsync(evaluation.Field??"amount",
                evaluation.Error??"El cálculo está pendiente de revisión.");
            return;
        }
        // IncludeRfc tests the raw field, while Rfc is trimmed and upper-cased. IncludeGenerated
        // is true only when report-date parses.
        var identity=new ReportIdentity
        {
            Name=Field(fields,"report-name").Trim(),
            Rfc=Field(fields,"report-rfc").Trim().ToUpperInvariant(),
            IncludeRfc=!string.IsNullOrWhiteSpace(Field(fields,"report-rfc")),
            IncludeGenerated=DateOnly.TryParseExact(Field(fields,"report-date"),"yyyy-MM-dd",
                CultureInfo.InvariantCulture,DateTimeStyles.None,out _)
        };
        // A false result stops the report before anything is created.
        if(!ControlCfdiFiscal.Services.LicensingAccess.EnsureWork(System.Windows.Window.GetWindow(this),
               identity.IncludeRfc?identity.Rfc:null))
            return;
        // The chosen date becomes local midnight, with the local UTC offset in force on that date.
        DateTimeOffset? generated=DateOnly.TryParseExact(Field(fields,"report-date"),"yyyy-MM-dd",
            CultureInfo.InvariantCulture,DateTimeStyles.None,out var generatedDate)
            ? new DateTimeOffset(generatedDate.ToDateTime(TimeOnly.MinValue),
                TimeZoneInfo.Local.GetUtcOffset(generatedDate.ToDateTime(TimeOnly.MinValue))) : null;
        var snapshot=LatePaymentReportFactory.Create(evaluation.Result,identity,Field(fields,"report-period"),generated);
        var window=Window.GetWindow(this);
        if(action=="print")
            CalculatorReportWindow.Open(window,snapshot,true,false);
        else if(action=="share")
            CalculatorReportWindow.Open(window,snapshot,true,true);
        else
        {
            // print and share both open CalculatorReportWindow and differ only in the last flag;
            // anything else exports to Excel.
            var dialog=new SaveFileDialog{Title="Guardar reporte en Excel",
                Filter="Libro de Excel (*.xlsx)|*.xlsx",FileName=CalculatorReportWindow.SafeName(snapshot)+".xlsx"};
            if(dialog.ShowDialog(window)==true)
                try
                {
                    // File.Create overwrites an existing file of the same name; write errors are
                    // shown as a status line.
                    await using var output=File.Create(dialog.FileName);
                    CalculatorReportExcel.Export(output,snapshot,true,true);
                    await StatusAsync("Reporte en Excel guardado.");
                }
                catch(Exception error){await StatusAsync("No se pudo guardar el Excel: "+error.Message);}
            else await StatusAsync("Guardado de Excel cancelado.");
        }
    }

    /// <summary>
    /// Writes to catalog-message, which is also unhidden, or to action-message. The id and text are
    /// JSON-encoded into the script, so any characters in the message are safe to embed.
    /// </summary>
    private async Task StatusAsync(string message,bool catalogStatus=false)
    {
        if(browser.CoreWebView2==null)return;
        var id=JsonSerializer.Serialize(catalogStatus?"catalog-message":"action-message");
        try
        {
            await browser.CoreWebView2.ExecuteScriptAsync(
                "document.getElementById("+id+").textContent="+JsonSerializer.Serialize(message)+";"+
                (catalogStatus?"document.getElementById('catalog-message').hidden=false;":""));
        }
        catch{}
    }

    /// <summary>
    /// Shows the message first, then asks the page to focus the field.
    /// </summary>
    private async Task ShowFieldErrorAsync(string field,string message)
    {
        await StatusAsync(message);
        if(browser.CoreWebView2==null)return;
        try
        {
            await browser.CoreWebView2.ExecuteScriptAsync(
                "focusField("+JsonSerializer.Serialize(field)+");");
        }
        catch{}
    }

    /// <summary>
    /// Strict reader for bridge messages: a missing fields object or key throws, and JSON null
    /// becomes an empty string.
    /// </summary>
    private static string ScreenField(JsonElement message,string key)
        =>message.GetProperty("fields").GetProperty(key).GetString()??"";
    /// <summary>
    /// Tolerant reader for report fields: a missing key or JSON null gives an empty string.
    /// </summary>
    private static string Field(JsonElement fields,string name)
        =>fields.TryGetProperty(name,out var value)?value.GetString()??"":"";
}
