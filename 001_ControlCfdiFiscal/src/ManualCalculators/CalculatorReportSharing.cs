/*
 * Prepares a finished report PDF for sharing and opens Gmail or WhatsApp Web in the browser,
 * leaving the user to attach the file by hand. Plan checks the chosen channels and the file, then
 * builds the full path, subject and body from a report snapshot. OpenRoute takes that plan, builds
 * the URL and launches it. SelectPdf shows the file in Explorer for attaching. Both return their
 * outcome as a message instead of throwing. Two static flags, shared by every caller in the
 * process, turn each channel's manual handoff on or off.
 */
using System.Diagnostics;
using System.IO;

namespace ControlCfdiFiscal.ManualCalculators;
public sealed record ReportCapture(string Key, string Label, object Value, string Format = "text");
public sealed record ReportSharePlan(string PdfPath, string Subject, string Text, bool Email, bool WhatsApp);
public sealed record ReportRouteResult(string Channel, bool Opened, string Message);
public static class CalculatorReportSharing
{
    public static bool WhatsAppManualHandoffApproved { get; set; } = true;
    public static bool GmailManualHandoffApproved { get; set; } = true;
    /// <summary>
    /// Throws when no channel is chosen, or when the PDF is absent or zero bytes long. The subject
    /// joins title and period, so Title "ISR" and Period "Enero" give "ISR · Enero".
    /// </summary>
    public static ReportSharePlan Plan(CalculatorReportSnapshot r, string pdf, bool email, bool whatsapp)
    {
        if (!email && !whatsapp) throw new InvalidOperationException("Selecciona al menos una vía para compartir.");
        if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0) throw new FileNotFoundException("El PDF todavía no está preparado.", pdf);
        return new ReportSharePlan(Path.GetFullPath(pdf), r.Title + " · " + r.Period, "Reporte de " + r.Title + ". Nombre: " + r.DisplayName + ". Periodo: " + r.Period + ". Revisa el PDF antes de enviarlo.", email, whatsapp);
    }
    /// <summary>
    /// Subject and body are percent-escaped so that spaces and "·" survive in the query string. The
    /// PDF path is not part of the URL, so attaching stays manual.
    /// </summary>
    public static string GmailUri(ReportSharePlan plan) => "https://mail.google.com/mail/?view=cm&fs=1&su=" + Uri.EscapeDataString(plan.Subject) + "&body=" + Uri.EscapeDataString(plan.Text);
    public static string WhatsAppUri(ReportSharePlan plan)
        => "https://web.whatsapp.com/";
    /// <summary>
    /// The disabled-channel checks run before the try block, so a disabled channel returns Opened
    /// false without launching anything. A non-null launch replaces the shell call that opens the
    /// URL.
    /// </summary>
    public static ReportRouteResult OpenRoute(ReportSharePlan plan, bool gmail, Action<string>? launch = null)
    {
        var channel = gmail ? "Gmail" : "WhatsApp";
        if (gmail && !GmailManualHandoffApproved)
            return new ReportRouteResult(channel, false, "Gmail: falta habilitar el paso manual de adjuntar el PDF; el archivo quedó preparado.");
        if (!gmail && !WhatsAppManualHandoffApproved)
            return new ReportRouteResult(channel, false, "WhatsApp: el traspaso manual no está habilitado; el PDF quedó preparado.");
        try
        {
            var url = gmail ? GmailUri(plan) : WhatsAppUri(plan);
            if (launch is not null) launch(url);
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return new ReportRouteResult(channel, true, channel + ": se solicitó la apertura en el navegador. Adjunta el PDF preparado y confirma el envío allí; si aparece acceso o configuración, complétalo tú.");
        }
        catch (Exception ex)
        {
            return new ReportRouteResult(channel, false, channel + ": no se pudo abrir el navegador: " + ex.Message + ". El PDF permanece preparado.");
        }
    }
    /// <summary>
    /// "/select," with the quoted full path opens the folder with the file highlighted. The select
    /// delegate replaces that call when supplied, and on failure the message includes the original
    /// path.
    /// </summary>
    public static string SelectPdf(string path, Action<string>? select = null)
    {
        try
        {
            if (select is not null) select(path);
            else Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(path) + "\"") { UseShellExecute = true });
            return "PDF seleccionado en su carpeta para adjuntarlo manualmente.";
        }
        catch (Exception ex) { return "No se pudo abrir la carpeta: " + ex.Message + ". PDF disponible en " + path; }
    }
}
