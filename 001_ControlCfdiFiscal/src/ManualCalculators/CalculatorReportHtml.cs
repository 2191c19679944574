/*
 * Renders a calculator report snapshot as a self-contained HTML preview dialog for a WebView, with
 * either print or share controls. Build emits each selected logical page as one sheet of section
 * tables and notes, wrapped in the letterhead, header and footer, then inlines the embedded
 * stylesheet, extra rules and a script. In the browser, the script reflows those sheets into
 * letter-size pages, numbers them, copies them into the print root and reports back through web
 * messages. Checkbox changes are not applied in the page; they are posted to the host as options
 * messages.
 */
using System.IO;
using System.Text;
namespace ControlCfdiFiscal.ManualCalculators;

public static class CalculatorReportHtml
{
    /// <summary>
    /// details and receipt choose which pages SelectedPages returns and also preset the matching
    /// checkboxes. sharing swaps the print button for Gmail and WhatsApp options, whose initial
    /// checks come from sendEmail and sendWhatsApp.
    /// </summary>
    public static string Build(CalculatorReportSnapshot r, bool details = true, bool receipt = true, bool sharing = false, bool sendEmail = true, bool sendWhatsApp = false)
    {
        var all = new StringBuilder();
        // The letterhead markup is built once and repeated in every sheet; when it is empty, the
        // brand CSS added further down is left out too.
        var brand = ControlCfdiFiscal.Services.OfficePdfLetterhead.Html(ControlCfdiFiscal.Core.OfficeReportBrand.Current());
        foreach (var p in r.SelectedPages(details, receipt))
        {
            // Each logical sheet gets the brand, the title and identity header, and later the
            // footer, because pagination clones exactly these parts from the source sheet for
            // every continuation page.
            all.Append("<article class='sheet'>").Append(brand).Append("<div class='page-content'>").Append(Header(r));
            foreach (var sec in p.Sections)
            {
                // Sections with column headers get the multi class. When the second header is
                // "Criterio del motor", settlement is added as well, which narrows the label
                // column to 24% and gives a left-aligned 35% second column.
                all.Append("<section class='report-section'><h2>").Append(E(sec.Title)).Append("</h2><table class='report-table ")
                    .Append(sec.Columns is null ? "" : sec.Columns.ElementAtOrDefault(1) == "Criterio del motor" ? "multi settlement" : "multi").Append("'><tbody>");
                // The header row is marked column-head so the script can repeat it at the top of
                // each continued table and skip it when moving data rows.
                var columns = sec.Columns; if (columns is not null) all.Append("<tr class='column-head'>").Append(string.Join("", columns.Select(x => "<th>" + E(x) + "</th>"))).Append("</tr>");
                foreach (var l in sec.Rows)
                {
                    all.Append("<tr class='").Append(E(l.Style)).Append("'><td>").Append(E(l.Label)).Append("</td>");
                    // Text-format values get the text-value class, so long text wraps inside the
                    // cell.
                    foreach (var v in l.Values) all.Append(v.Format == "text" ? "<td class='text-value'>" : "<td>").Append(E(v.Text)).Append("</td>");
                    all.Append("</tr>");
                    // A note becomes its own row spanning the label plus every value column; for
                    // example, three values give colspan 4. Pagination moves it like any other
                    // row, so it can land on the next page apart from its line.
                    if (l.Note.Length > 0) all.Append("<tr class='criterion'><td colspan='").Append(l.Values.Count + 1).Append("'>").Append(E(l.Note)).Append("</td></tr>");
                }
                all.Append("</tbody></table></section>");
            }
            // Page notes go in a section with no table; the script detects this and splits it
            // paragraph by paragraph.
            if (p.Notes.Count > 0)
                all.Append("<section class='report-section notes-section'><h2>Notas y alcance</h2><div class='report-notes'>")
                    .Append(string.Join("", p.Notes.Select(n => "<p>" + E(n) + "</p>"))).Append("</div></section>");
            // The footer holds the empty page-no span that the script fills with "Página n de m".
            all.Append("</div>").Append(Footer(r)).Append("</article>");
        }
        // A non-empty MissingIdentity message replaces the default status text in the dialog foot.
        var note = r.MissingIdentity;
        // The embedded CSS comes first, then ExtraCss, then the brand rules, so later rules win
        // over earlier ones of equal specificity.
        return "<!doctype html><html lang='es-MX'><meta charset='utf-8'><meta name='color-scheme' content='light'><title>" + E(r.Title) + "</title><style>" + Css.Value + ExtraCss +
            (brand.Length > 0 ? ".office-brand{position:absolute;top:8pt;left:36pt;right:36pt;height:30pt;display:flex;align-items:center;gap:8pt;overflow:hidden}.office-brand .office-logo{max-height:28pt;max-width:96pt;object-fit:contain}.office-text{display:flex;flex-direction:column;min-width:0;line-height:1.15}.office-text b{font-size:10pt;color:#103b52;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.office-text span{font-size:7.5pt;color:#60716b;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.office-text span.alone{font-size:9pt;color:#103b52}" : "") +
            "</style><body><div class='dialog-root'><section class='dialog'><header class='dialog-head'><div><h2 class='dialog-title'>" +
            (sharing ? "Vista previa para enviar" : "Vista previa del reporte") + "</h2><p class='hint'>" +
            (sharing ? "Gmail y WhatsApp se abren en el navegador. Adjunta el PDF preparado y confirma allí el envío." : "Revisa el reporte antes de imprimirlo o guardarlo como PDF.") +
            "</p></div><button class='close' id='close-preview' aria-label='Cerrar vista previa'>×</button></header><div class='dialog-controls'>" +
            "<div class='control-left'><label class='check'><input type='checkbox' id='include-detail' " + (details ? "checked" : "") + ">Incluir detalle</label>" +
            (r.Receipt is null ? "" : "<label class='check'><input type='checkbox' id='include-receipt' " + (receipt ? "checked" : "") + ">Incluir recibo</label>") +
            "<span class='page-count' id='page-count'>Preparando páginas…</span></div>" +
            (sharing ? "<div class='share-options'><label class='check'><input type='checkbox' id='send-email' " + (sendEmail ? "checked" : "") + ">Enviar por Gmail</label><label class='check'><input type='checkbox' id='send-whatsapp' " + (sendWhatsApp ? "checked" : "") + ">Enviar por WhatsApp</label><button class='button primary' id='do-send' disabled>Enviar</button></div>" :
            "<button class='button primary' id='do-print' disabled>Imprimir o guardar PDF</button>") +
            "</div><div class='preview-pages'><div class='preview-stack' id='preview-stack'>" +
            all + "</div></div><div class='dialog-foot' id='report-status'>" + E(note.Length > 0 ? note : "Reporte del cálculo capturado · Carta · Importes en MXN") +
            "</div></section></div><section id='print-root'></section><script>const originalLogicalPages=" + r.SelectedPages(details, receipt).Count + ";" +
            Script + "</script></body></html>";
    }
    /// <summary>
    /// Rules for the full-window dialog and the multi-column tables. The print media rule hides the
    /// dialog and prints only #print-root, which the script fills with the paginated sheets.
    /// </summary>
    private const string ExtraCss = ".dialog-root{padding:0;background:white}.dialog{max-width:none;height:100vh;border:0;border-radius:0;box-shadow:none}" +
        "\r\n.multi th{background:#0f6b5c;color:white;padding:3pt .8pt;font-weight:700;font-size:9pt;text-align:right}" +
        "\r\n.multi th:first-child{text-align:left;width:34%}.multi td{font-size:9.1pt;line-height:10.5pt}.multi td:first-child{width:34%}" +
        "\r\n.multi td:not(:first-child){text-align:right;white-space:normal;overflow-wrap:anywhere}" +
        "\r\n.multi td:last-child{white-space:normal}.criterion td{font-size:8pt!important;line-height:10pt!important;color:#60716b;font-style:italic}" +
        "\r\n.settlement td{font-size:8.71pt;line-height:10pt}.settlement th:first-child,.settlement td:first-child{width:24%}" +
        "\r\n.settlement th:nth-child(2),.settlement td:nth-child(2){width:35%;text-align:left}" +
        "\r\n.report-notes p{overflow-wrap:anywhere}.identity-line .period{white-space:normal;text-align:right;max-width:48%}" +
        "\r\n.report-table td.text-value{white-space:normal;overflow-wrap:anywhere}" +
        "\r\n.identity-line .name{max-width:65%}.report-id{overflow-wrap:anywhere}" +
        "\r\n.notes-section .report-notes{font-size:9.01pt}.dialog-foot.error{color:#9b2b21;background:#fff3f1}" +
        "\r\n@media print{.dialog-root{display:none!important}#print-root{display:block!important}}";

    /// <summary>
    /// Messages go through window.chrome.webview.postMessage and are skipped when that object is
    /// absent. Print and send start disabled and are enabled by paginate, which runs after fonts
    /// load so measurements use final glyphs. paginate copies rows one by one and opens a fresh
    /// sheet once content reaches 10px above the footer. A row moves only if its body already held
    /// another child, so an oversized lone row stays put. reportStatus lets the host show status
    /// and lock controls while busy. fit zooms sheets by (width-48)/816, clamped to 0.25–0.82; for
    /// example, 700px gives about 0.80.
    /// </summary>
    private const string Script = """
const $=id=>document.getElementById(id);const post=(type,extra={})=>window.chrome?.webview?.postMessage({type,...extra});
function options(){return {details:$('include-detail').checked,receipt:$('include-receipt')?.checked??false,email:$('send-email')?.checked??true,whatsapp:$('send-whatsapp')?.checked??false}}
$('close-preview').onclick=()=>post('close');$('include-detail').onchange=()=>post('options',options());if($('include-receipt'))$('include-receipt').onchange=()=>post('options',options());
if($('do-print'))$('do-print').onclick=()=>post('print');
if($('do-send')){const send=$('do-send');const update=()=>send.disabled=!$('send-email').checked&&!$('send-whatsapp').checked;for(const id of ['send-email','send-whatsapp'])$(id).onchange=update;send.onclick=()=>{window.reportStatus('Preparando el PDF…',false,true);post('share',{email:$('send-email').checked,whatsapp:$('send-whatsapp').checked,...options()})}}
window.reportStatus=(text,error=false,busy=false)=>{$('report-status').textContent=text;$('report-status').classList.toggle('error',error);if($('do-send'))$('do-send').disabled=busy||!$('send-email').checked&&!$('send-whatsapp').checked;for(const id of ['send-email','send-whatsapp','include-detail','include-receipt'])if($(id))$(id).disabled=busy};
document.addEventListener('keydown',e=>{if(e.key==='Escape')post('close')});
function fit(){const width=document.querySelector('.preview-pages').clientWidth;for(const sheet of document.querySelectorAll('#preview-stack .sheet'))sheet.style.zoom=Math.max(.25,Math.min(.82,(width-48)/816))}
function paginate(){const stack=$('preview-stack');const logical=[...stack.children];stack.replaceChildren();let current;
  const fresh=source=>{const page=source.cloneNode(false);const content=document.createElement('div');content.className='page-content';for(const node of source.querySelector('.page-content').children)if(node.matches('.report-title,.report-id'))content.append(node.cloneNode(true));const brand=source.querySelector('.office-brand');if(brand)page.append(brand.cloneNode(true));page.append(content,source.querySelector('.report-footer').cloneNode(true));stack.append(page);return page};
  const over=page=>page.querySelector('.page-content').getBoundingClientRect().bottom>page.querySelector('.report-footer').getBoundingClientRect().top-10;
  for(const source of logical){current=fresh(source);for(const section of [...source.querySelector('.page-content').children].filter(x=>x.classList.contains('report-section'))){
    const newSection=()=>{const node=section.cloneNode(false);node.append(section.querySelector('h2').cloneNode(true));const table=section.querySelector('table');if(table){const copy=table.cloneNode(false);const body=document.createElement('tbody');if(table.querySelector('.column-head'))body.append(table.querySelector('.column-head').cloneNode(true));copy.append(body);node.append(copy)}else{const notes=document.createElement('div');notes.className='report-notes';node.append(notes)}current.querySelector('.page-content').append(node);return node};
    let target=newSection();const rows=section.querySelector('table')?[...section.querySelectorAll('tbody>tr')].filter(x=>!x.classList.contains('column-head')):[...section.querySelectorAll('.report-notes>p')];
    for(const row of rows){let dest=target.querySelector('tbody,.report-notes');const copy=row.cloneNode(true);dest.append(copy);if(over(current)&&dest.children.length>1){copy.remove();if(dest.children.length===0||dest.children.length===1&&dest.firstElementChild?.classList.contains('column-head'))target.remove();current=fresh(source);target=newSection();target.querySelector('tbody,.report-notes').append(copy)}}
  }}const pages=[...stack.children];for(let i=0;i<pages.length;i++)pages[i].querySelector('.page-no').textContent=`Página ${i+1} de ${pages.length}`;$('print-root').innerHTML=stack.innerHTML;$('page-count').textContent=`${pages.length} ${pages.length===1?'página':'páginas'} · Carta`;fit();if($('do-print'))$('do-print').disabled=false;if($('do-send'))$('do-send').disabled=false;post('ready',{pages:pages.length,continuation:pages.length>originalLogicalPages});}
window.addEventListener('resize',fit);document.fonts.ready.then(()=>{paginate();window.reportReady=true;});
""";
    /// <summary>
    /// Every inserted string passes through here, and null becomes empty, so a missing title or
    /// note renders blank instead of failing.
    /// </summary>
    static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The RFC line appears only when IncludeRfc is set. A blank or whitespace RFC shows
    /// "Pendiente"; any other value is trimmed.
    /// </summary>
    static string Header(CalculatorReportSnapshot r) => $"<h1 class='report-title'>{E(r.Title)}</h1>" +
        $"<div class='report-id'><div class='identity-line'><span class='name'><b>Nombre:</b> {E(r.DisplayName)}</span><span class='period'><b>Periodo:</b> {E(r.Period)}</span></div>" +
        $"{(r.Identity.IncludeRfc ? $"<div class='rfc-line'><b>RFC:</b> {E(string.IsNullOrWhiteSpace(r.Identity.Rfc) ? "Pendiente" : r.Identity.Rfc.Trim())}</div>" : "")}</div>";
    /// <summary>
    /// Example snapshots show a fictitious-data label instead of the review disclaimer. The
    /// generated date is shown as dd/MM/yyyy only when IncludeGenerated is set.
    /// </summary>
    static string Footer(CalculatorReportSnapshot r) => $"<footer class='report-footer'><span>{(r.Example ? "Ejemplo ficticio · sustituye datos" : "Cálculo revisable · no declaración")}</span><span class='page-no'></span>{(r.Identity.IncludeGenerated ? $"<span class='generated-date'>Generado el {r.Generated:dd/MM/yyyy}</span>" : "")}</footer>";
    /// <summary>
    /// The approved stylesheet is read from the embedded resource on first use and then cached. A
    /// missing resource throws InvalidOperationException, which Lazy keeps and rethrows on later
    /// accesses.
    /// </summary>
    static readonly Lazy<string> Css = new(() => { using var stream = typeof(CalculatorReportHtml).Assembly.GetManifestResourceStream("ControlCfdiFiscal.ManualCalculators.ReportAssets.ApprovedReport.css") ?? throw new InvalidOperationException("No se encontró el formato aprobado."); using var reader = new StreamReader(stream); return reader.ReadToEnd(); });
}
