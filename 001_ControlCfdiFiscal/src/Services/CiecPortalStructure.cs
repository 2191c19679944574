/*
 * Captures a structural snapshot of a fiscal portal page and then checks it and saves it to disk.
 * The embedded script runs in the page and returns JSON holding only tags, allowed identifiers,
 * fixed captions, option labels and table shapes. Parse rechecks that JSON against the same
 * allow-lists and limits, and rejects anything outside them. Save first checks the origin and
 * stage, then runs the snapshot through Parse again and writes it with capture metadata to a new
 * uniquely named file. The arrays here must stay in step with the literal sets repeated inside
 * Script.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Services;

/// <summary>Solo IDs fijos/visibles y textos públicos; nunca valores o rutas.</summary>
internal static class CiecPortalStructure
{
    /// <summary>
    /// Save accepts only these screen names as the stage; any other value throws before anything is
    /// written.
    /// </summary>
    internal static readonly string[] Stages =
        ["Consulta", "Resultados", "Solicitudes pendientes"];
    /// <summary>
    /// These are normalized visible texts: lowercase, no accents and single spaces. Only button,
    /// link and header captions found in this list are kept. Table headers must match an entry
    /// exactly or Parse rejects the table.
    /// </summary>
    private static readonly string[] Captions = [
        "consultar facturas emitidas","consultar facturas recibidas","recuperar descargas de cfdi","consulta cfdi","inicio",
        "buscar","consultar","descargar","recuperar","siguiente","anterior","primera","ultima","seleccionar","seleccionar todos",
        "solicitar descarga","descargar xml","emitidos","recibidos","cancelar","xml","metadata","uuid","folio fiscal","folio solicitud",
        "fecha de solicitud","estado","estatus","tipo","fecha de emision","fecha","resultado","accion","acciones",
        "total","paquetes","descargar paquete","folio de descarga","rfc contribuyente","tipo descarga","cantidad de documentos","fecha de la solicitud de descarga"];
    /// <summary>
    /// These are identifiers allowed even when they do not match the ctl00 MainContent pattern.
    /// Safe and the script's technical() both use this set, so an id added here must also be added
    /// to observedIds in Script.
    /// </summary>
    private static readonly string[] ObservedIds = [
        "BtnDescarga","DdlAnio","ListaFolios","btnAlertDCCerrar","ctl00_MainContent_BtnBusqueda","ctl00_MainContent_BtnCancelar",
        "ctl00_MainContent_BtnDescargar","ctl00_MainContent_BtnDescargarRi","ctl00_MainContent_BtnImprimir","ctl00_MainContent_BtnMetadata",
        "ctl00_MainContent_CldFechaFinal2_BtnFecha2","ctl00_MainContent_CldFechaFinal2_Calendario_text","ctl00_MainContent_CldFechaFinal2_DdlHora",
        "ctl00_MainContent_CldFechaFinal2_DdlMinuto","ctl00_MainContent_CldFechaFinal2_DdlSegundo","ctl00_MainContent_CldFechaInicial2_BtnFecha2",
        "ctl00_MainContent_CldFechaInicial2_Calendario_text","ctl00_MainContent_CldFechaInicial2_DdlHora","ctl00_MainContent_CldFechaInicial2_DdlMinuto",
        "ctl00_MainContent_CldFechaInicial2_DdlSegundo","ctl00_MainContent_CldFecha_DdlDia","ctl00_MainContent_CldFecha_DdlHora",
        "ctl00_MainContent_CldFecha_DdlHoraFin","ctl00_MainContent_CldFecha_DdlMes","ctl00_MainContent_CldFecha_DdlMinuto",
        "ctl00_MainContent_CldFecha_DdlMinutoFin","ctl00_MainContent_CldFecha_DdlSegundo","ctl00_MainContent_CldFecha_DdlSegundoFin",
        "ctl00_MainContent_DdlEstadoComprobante","ctl00_MainContent_GridViewReporte","ctl00_MainContent_RdoFechas","ctl00_MainContent_RdoFolioFiscal",
        "ctl00_MainContent_TxtRfcReceptor","ctl00_MainContent_TxtRfcTercero","ctl00_MainContent_TxtUUID","ctl00_MainContent_btnCancelarModal",
        "ctl00_MainContent_tblResult","ddlCancelado","ddlComplementos","ddlVigente","integrar","menuDesplegable","seleccionador","snd-modal-close","textAddenda","toggle1","toggle2"];
    /// <summary>
    /// These are option labels allowed besides small numbers, such as month names, "all" variants
    /// and validity states. Labels are compared after the script's normalization, so "Día" would
    /// have to be listed as "dia".
    /// </summary>
    private static readonly string[] Choices = ["enero","febrero","marzo","abril","mayo","junio","julio","agosto","septiembre","octubre","noviembre","diciembre","todos","todas","todo","todos los dias","seleccionar","seleccione","--","vigente","vigentes","cancelado","cancelados","no aplica"];
    /// <summary>
    /// These are the only placeholder hints reported as FormatHint, and only for date-scoped
    /// controls; any other placeholder becomes null.
    /// </summary>
    private static readonly string[] Formats = ["dd/mm/aaaa", "dd/mm/yyyy", "aaaa-mm-dd", "yyyy-mm-dd"];
    /// <summary>
    /// The script selects these ids directly whatever their tag, so KnownTag lets them carry any
    /// short lowercase tag name.
    /// </summary>
    private static readonly string[] ExtraIds = ["BtnDescarga", "ctl00_MainContent_CldFechaInicial2_BtnFecha2", "ctl00_MainContent_CldFechaFinal2_BtnFecha2"];
    /// <summary>
    /// These are the page file names that may be reported. Parse rejects a PageFileName outside
    /// this list and a PagePath other than "/" plus one of them.
    /// </summary>
    private static readonly string[] PublicPageNames =
        ["ConsultaEmisor.aspx", "ConsultaReceptor.aspx", "RecuperarDescargas.aspx", "RecuperaCfdi.aspx", "Default.aspx", "Inicio.aspx"];
    /// <summary>
    /// Runs in the page and returns a plain object. Ids and names go through safe(), which returns
    /// null for anything not matching an allowed id or containing sensitive words, hex runs or the
    /// 3–4 letters, six digits, three alphanumerics pattern. Password, hidden and file inputs are
    /// skipped. Select options are read only for date and status selects, at most 64, and filtered
    /// by option(). Results-table rows past the header have their names and captions dropped.
    /// Counts are capped at 160 controls, 10 tables, 501 rows and 30 columns.
    /// </summary>
    internal const string Script = "(() => {\r\n  const captions = new Set(['consultar facturas emitidas','consultar facturas recibidas','recuperar descargas de cfdi','consulta cfdi','inicio','buscar','consultar','descargar','recuperar','siguiente','anterior','primera','ultima','seleccionar','seleccionar todos','solicitar descarga','descargar xml','emitidos','recibidos','cancelar','xml','metadata','uuid','folio fiscal','folio solicitud','fecha de solicitud','estado','estatus','tipo','fecha de emision','fecha','resultado','accion','acciones','total','paquetes','descargar paquete','folio de descarga','rfc contribuyente','tipo descarga','cantidad de documentos','fecha de la solicitud de descarga']);\r\n  const choices = new Set(['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre','todos','todas','todo','todos los dias','seleccionar','seleccione','--','vigente','vigentes','cancelado','cancelados','no aplica']);\r\n  const observedIds = new Set([\"BtnDescarga\", \"DdlAnio\", \"ListaFolios\", \"btnAlertDCCerrar\", \"ctl00_MainContent_BtnBusqueda\", \"ctl00_MainContent_BtnCancelar\", \"ctl00_MainContent_BtnDescargar\", \"ctl00_MainContent_BtnDescargarRi\", \"ctl00_MainContent_BtnImprimir\", \"ctl00_MainContent_BtnMetadata\", \"ctl00_MainContent_CldFechaFinal2_BtnFecha2\", \"ctl00_MainContent_CldFechaFinal2_Calendario_text\", \"ctl00_MainContent_CldFechaFinal2_DdlHora\", \"ctl00_MainContent_CldFechaFinal2_DdlMinuto\", \"ctl00_MainContent_CldFechaFinal2_DdlSegundo\", \"ctl00_MainContent_CldFechaInicial2_BtnFecha2\", \"ctl00_MainContent_CldFechaInicial2_Calendario_text\", \"ctl00_MainContent_CldFechaInicial2_DdlHora\", \"ctl00_MainContent_CldFechaInicial2_DdlMinuto\", \"ctl00_MainContent_CldFechaInicial2_DdlSegundo\", \"ctl00_MainContent_CldFecha_DdlDia\", \"ctl00_MainContent_CldFecha_DdlHora\", \"ctl00_MainContent_CldFecha_DdlHoraFin\", \"ctl00_MainContent_CldFecha_DdlMes\", \"ctl00_MainContent_CldFecha_DdlMinuto\", \"ctl00_MainContent_CldFecha_DdlMinutoFin\", \"ctl00_MainContent_CldFecha_DdlSegundo\", \"ctl00_MainContent_CldFecha_DdlSegundoFin\", \"ctl00_MainContent_DdlEstadoComprobante\", \"ctl00_MainContent_GridViewReporte\", \"ctl00_MainContent_RdoFechas\", \"ctl00_MainContent_RdoFolioFiscal\", \"ctl00_MainContent_TxtRfcReceptor\", \"ctl00_MainContent_TxtRfcTercero\", \"ctl00_MainContent_TxtUUID\", \"ctl00_MainContent_btnCancelarModal\", \"ctl00_MainContent_tblResult\", \"ddlCancelado\", \"ddlComplementos\", \"ddlVigente\", \"integrar\", \"menuDesplegable\", \"seleccionador\", \"snd-modal-close\", \"textAddenda\", \"toggle1\", \"toggle2\"]);\r\n  const normal = s => s.normalize('NFD').replace(/[\\u0300-\\u036f]/g,'').trim().replace(/\\s+/g,' ').toLowerCase();\r\n  const technical = s => !!s&&(observedIds.has(s)||/^ctl00[_$]MainContent[_$][A-Za-z][A-Za-z0-9_$]{0,95}$/.test(s));\r\n  const safe = s => !s || !technical(s) || !/^[A-Za-z_][A-Za-z0-9_.:$-]{0,119}$/.test(s) || /password|passwd|token|viewstate|csrf|session|captcha|contrasena|credential|[a-f0-9]{32}|[a-f0-9]{8}-[a-f0-9]{4}-/i.test(s) || /[A-Z&]{3,4}[0-9]{6}[A-Z0-9]{3}/i.test(s) ? null : s;\r\n  const option = s => { const n=normal(s); if(choices.has(n))return n; if(/^[0-9]{1,4}$/.test(n)){const v=Number(n);if(v<=59||(v>=2000&&v<=2100))return n;}return null; };\r\n  const dateOwner = e => e.closest('[id^=\"ctl00_MainContent_CldFecha\"]');\r\n  const dateScope = e => !!dateOwner(e)||e.id==='DdlAnio'||/^(ctl00_MainContent_CldFecha)/.test(e.id||'')||/^(ctl00\\$MainContent\\$CldFecha)/.test(e.getAttribute('name')||'');\r\n  const publicChoice = e => dateScope(e)||['ctl00_MainContent_DdlEstadoComprobante','ddlComplementos','ddlVigente','ddlCancelado'].includes(e.id);\r\n  const tableOf = e => e.closest('table');\r\n  const fiscalRow = e => {const t=tableOf(e),r=e.closest('tr');return t&&['ctl00_MainContent_tblResult','ctl00_MainContent_GridViewReporte'].includes(t.id)&&r&&r.rowIndex>0;};\r\n  const caption = e => {if(fiscalRow(e))return null;const v=normal(e.textContent||'');if(e.tagName==='A'&&['consultar facturas emitidas','consultar facturas recibidas','recuperar descargas de cfdi','consulta cfdi','inicio'].includes(v))return v;if(!dateOwner(e)&&!technical(e.id))return null;return captions.has(v)?v:(dateOwner(e)&&/^(?:[1-9]|[12][0-9]|3[01])$/.test(v)?v:null);};\r\n  const visible = e => e.getClientRects().length>0;\r\n  const controls=[...document.querySelectorAll('input,select,button,textarea,a,#BtnDescarga,#ctl00_MainContent_CldFechaInicial2_BtnFecha2,#ctl00_MainContent_CldFechaFinal2_BtnFecha2')];\r\n  const challenge=controls.some(e=>e.type==='password'||/captcha/i.test((e.id||'')+' '+(e.name||'')))||!!document.querySelector('[id*=\"Captcha\"],[id*=\"captcha\"]');\r\n  const elements=controls.filter(e=>!['password','hidden','file'].includes((e.type||'').toLowerCase())).slice(0,160).map(e=>{\r\n    const tag=e.tagName.toLowerCase(),t=tableOf(e),r=e.closest('tr'),c=e.closest('td,th'),isSelect=tag==='select'&&publicChoice(e);\r\n    const total=isSelect?e.options.length:null,labels=isSelect?[...e.options].slice(0,64).map(o=>option(o.textContent||'')).filter(x=>x!==null):null;\r\n    const hint=dateScope(e)?normal(e.getAttribute('placeholder')||''):'';\r\n    return {Tag:tag,Id:safe(e.id),Name:fiscalRow(e)||e.id==='BtnDescarga'?null:safe(e.getAttribute('name')),Type:((e.getAttribute('type')||'').toLowerCase().match(/^(text|date|month|number|checkbox|radio|button|submit|reset|email|search|image)$/)||[''])[0],Visible:visible(e),Disabled:!!e.disabled,Caption:['button','a'].includes(tag)?caption(e):null,\r\n      OptionLabels:labels,OptionCount:total,OptionsFiltered:isSelect?(total>64||labels.length!==total):null,FormatHint:['dd/mm/aaaa','dd/mm/yyyy','aaaa-mm-dd','yyyy-mm-dd'].includes(hint)?hint:null,\r\n      ReadOnly:tag==='input'||tag==='textarea'?!!e.readOnly:null,Checked:['checkbox','radio'].includes((e.type||'').toLowerCase())?!!e.checked:null,TableId:t?safe(t.id):null,RowIndex:r&&r.rowIndex>=0?Math.min(r.rowIndex,501):null,ColumnIndex:c&&c.cellIndex>=0?Math.min(c.cellIndex,30):null,DateOwnerId:dateOwner(e)?safe(dateOwner(e).id):null};\r\n  });\r\n  const tables=[...document.querySelectorAll('table')];\r\n  const file=location.pathname.split('/').pop()||'';\r\n  const pages=new Set(['ConsultaEmisor.aspx','ConsultaReceptor.aspx','RecuperarDescargas.aspx','RecuperaCfdi.aspx','Default.aspx','Inicio.aspx']);\r\n  const page=pages.has(file)?file:null;\r\n  const path=page&&location.pathname==='/'+page?'/'+page:null;\r\n  return {Schema:2,HasAccessChallenge:challenge,Frames:Math.min(document.querySelectorAll('iframe,frame').length,20),Truncated:controls.length>160||tables.length>10,PageFileName:page,PagePath:path,Elements:elements,Tables:tables.slice(0,10).map(t=>({Id:safe(t.id),Visible:visible(t),Rows:Math.min(t.rows.length,501),RowsCapped:t.rows.length>501,Headers:[...t.querySelectorAll('th')].slice(0,24).map(caption).filter(Boolean)}))};\r\n})()";

    /// <summary>
    /// Property names must match the keys the script returns exactly, because Parse disallows
    /// unmapped JSON members. PageFileName and PagePath are optional, so older payloads without
    /// them still deserialize.
    /// </summary>
    internal sealed record Snapshot(int Schema, bool HasAccessChallenge, int Frames, bool Truncated, Element[] Elements, Table[] Tables, string? PageFileName = null, string? PagePath = null);
    /// <summary>
    /// The nullable fields stay null when they do not apply. OptionLabels, OptionCount and
    /// OptionsFiltered are set only for public selects, ReadOnly only for input and textarea, and
    /// Checked only for checkbox and radio.
    /// </summary>
    internal sealed record Element(string? Tag, string? Id, string? Name, string Type, bool Visible, bool Disabled, string? Caption, string[]? OptionLabels = null, int? OptionCount = null, bool? OptionsFiltered = null, string? FormatHint = null, bool? ReadOnly = null, bool? Checked = null, string? TableId = null, int? RowIndex = null, int? ColumnIndex = null, string? DateOwnerId = null);
    /// <summary>
    /// Rows is capped at 501 by the script, and RowsCapped tells whether the real count was higher.
    /// </summary>
    internal sealed record Table(string? Id, bool Visible, int Rows, bool RowsCapped, string[]? Headers);

    /// <summary>
    /// Returns the deserialized snapshot only if every field passes the allow-lists. Otherwise it
    /// throws InvalidDataException, or a JsonException for malformed JSON or unknown properties.
    /// </summary>
    internal static Snapshot Parse(string json)
    {
        // The size is checked on the raw string before deserializing, so oversized input is never
        // parsed.
        if (json.Length > 65536) throw new InvalidDataException("Estructura fuera de límites.");
        // The JSON literal null deserializes to null, which the ?? turns into an error.
        var value = JsonSerializer.Deserialize<Snapshot>(json, new JsonSerializerOptions
        {
            MaxDepth = 8,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        }) ?? throw new InvalidDataException("Estructura ausente.");
        // These limits mirror the script: schema 1 or 2, at most 20 frames, 160 elements and 10
        // tables. Missing arrays are rejected.
        if (value.Schema is not (1 or 2) || value.Frames is < 0 or > 20 || value.Elements is null || value.Tables is null ||
            value.Elements.Length > 160 || value.Tables.Length > 10 || !PageSafe(value.PageFileName) || !PathSafe(value.PagePath))
            throw new InvalidDataException("Estructura incompatible.");
        // A single bad element fails the whole snapshot; nothing is silently dropped here.
        foreach (var e in value.Elements)
        {
            // CaptionSafe accepts a listed caption, or a day number from 1 to 31 only when
            // DateOwnerId starts with the calendar prefix. A caption of "15" passes under
            // ctl00_MainContent_CldFecha_DdlDia but fails with no date owner.
            if (e is null || !KnownTag(e) ||
                e.Type is not ("text" or "number" or "button" or "submit" or "search" or "checkbox" or "radio" or "date" or "month" or "email" or "image" or "reset" or "") ||
                !Safe(e.Id) || !Safe(e.Name) || !Safe(e.TableId) || !Safe(e.DateOwnerId) || !CaptionSafe(e) ||
                e.OptionLabels is { Length: > 64 } || e.OptionLabels?.Any(o => !ChoiceSafe(o)) == true ||
                e.OptionCount is < 0 or > 1000 || e.FormatHint is not null and not ("dd/mm/aaaa" or "dd/mm/yyyy" or "aaaa-mm-dd" or "yyyy-mm-dd") ||
                e.RowIndex is < 0 or > 501 || e.ColumnIndex is < 0 or > 30)
                throw new InvalidDataException("Control incompatible.");
        }
        // Each table needs a non-null Headers array of at most 24 entries, all exact members of
        // Captions.
        foreach (var t in value.Tables)
        {
            if (t is null || !Safe(t.Id) || t.Rows is < 0 or > 501 || t.Headers is null || t.Headers.Length > 24 || t.Headers.Any(h => !Captions.Contains(h)))
                throw new InvalidDataException("Tabla incompatible.");
        }
        // The caller gets the same deserialized object once all checks pass.
        return value;
    }
    // Solo opciones de periodo/estatus públicos: nunca fechas, RFC, UUID ni contribuyentes.
    private static bool CaptionSafe(Element e) => e.Caption is null || Captions.Contains(e.Caption) ||
        (e.DateOwnerId?.StartsWith("ctl00_MainContent_CldFecha", StringComparison.Ordinal) == true && Regex.IsMatch(e.Caption, "^(?:[1-9]|[12][0-9]|3[01])$", RegexOptions.CultureInvariant));
    /// <summary>
    /// Numeric labels of one to four digits pass when they are at most 59 (hours, minutes, seconds,
    /// days) or between 2000 and 2100. "59" and "2024" pass, while "60", "1999" and "12345" fail.
    /// Null is always rejected.
    /// </summary>
    private static bool ChoiceSafe(string? s) =>
        s is not null && (Choices.Contains(s) || (Regex.IsMatch(s, "^[0-9]{1,4}$", RegexOptions.CultureInvariant) && int.TryParse(s, out var r) && (r <= 59 || r is >= 2000 and <= 2100)));
    /// <summary>
    /// Null is allowed; otherwise the name must match a listed page with ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private static bool PageSafe(string? s) => s is null || PublicPageNames.Contains(s, StringComparer.Ordinal);
    /// <summary>
    /// Only the exact root-level form, such as "/Inicio.aspx", is accepted; nested paths fail.
    /// </summary>
    private static bool PathSafe(string? s) => s is null || PublicPageNames.Any(n => s == "/" + n);
    /// <summary>
    /// A null Id is not in ExtraIds, so a non-standard tag is accepted only for the three directly
    /// queried ids.
    /// </summary>
    private static bool KnownTag(Element e) => e.Tag is "input" or "select" or "button" or "textarea" or "a" ||
        (ExtraIds.Contains(e.Id) && Regex.IsMatch(e.Tag ?? "", "^[a-z][a-z0-9-]{0,23}$", RegexOptions.CultureInvariant));
    /// <summary>
    /// Null passes. Otherwise all three tests must hold: the value is a listed id or matches the
    /// ctl00 MainContent pattern; it is an identifier of at most 120 characters; and it contains no
    /// sensitive word, 32-hex run, GUID-like prefix or the letters-digits pattern.
    /// "ctl00$MainContent$ViewState" fails on "viewstate", ignoring case.
    /// </summary>
    private static bool Safe(string? s) => s is null ||
        ((ObservedIds.Contains(s, StringComparer.Ordinal) || Regex.IsMatch(s, "^ctl00[_$]MainContent[_$][A-Za-z][A-Za-z0-9_$]{0,95}$", RegexOptions.CultureInvariant)) &&
        Regex.IsMatch(s, "^[A-Za-z_][A-Za-z0-9_.:$-]{0,119}$", RegexOptions.CultureInvariant) &&
        !Regex.IsMatch(s, "password|passwd|token|viewstate|csrf|session|captcha|contrasena|credential|[a-f0-9]{32}|[a-f0-9]{8}-[a-f0-9]{4}-|[A-Z&]{3,4}[0-9]{6}[A-Z0-9]{3}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

    /// <summary>
    /// Writes the snapshot as a new file in the output folder and returns its full path.
    /// </summary>
    internal static string Save(string output, string origin, string stage, Snapshot snapshot)
    {
        // Origin and stage are checked before any file work, so a rejected call leaves nothing on
        // disk.
        if (!CiecOrigins.Allows(origin) || !Stages.Contains(stage)) throw new InvalidDataException("Pantalla u origen no permitidos.");
        // A round trip through JSON applies every Parse limit to a snapshot built in process, not
        // only to script output.
        snapshot = Parse(JsonSerializer.Serialize(snapshot));
        // A GUID in "N" format gives 32 hex digits, so each capture gets a distinct file name. The
        // checked path from SubmissionStoragePath is the one used.
        var path = SubmissionStoragePath.Check(Path.Combine(output, "Estructura-Portal-" + Guid.NewGuid().ToString("N") + ".json"));
        // CreateNew throws if the file already exists instead of overwriting it. FileShare.None
        // blocks other readers while writing.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Only the host part of the origin is stored, together with the stage, a UTC timestamp and
        // a fixed notice.
        JsonSerializer.Serialize(stream, new
        {
            AppVersion = CiecBuildIdentity.Version, CapturedAt = DateTimeOffset.UtcNow,
            HostOnly = CiecOrigins.HostOnly(origin), Stage = stage,
            Notice = "Metadatos técnicos sin valores de formularios, celdas fiscales, URLs, querystrings, credenciales, cookies ni storage. No prueba identidad, vigencia ni cobertura. Opciones solo de fechas/estados públicos; sin opción seleccionada.",
            Snapshot = snapshot
        }, new JsonSerializerOptions { WriteIndented = true });
        // The returned path is the checked one, which is where the file was written.
        return path;
    }
}
