/*
 * Holds a JavaScript program, kept as a raw string, that runs one command per evaluation against
 * the SAT CFDI consultation and download-recovery pages. Each evaluation reads a command object,
 * acts on or reads the page, and returns an object whose Code tells the caller what happened, such
 * as 'ok', 'changed', 'clicked', 'loading' or a specific failure code. Multi-step work, like
 * choosing a calendar date or confirming a download request, needs repeated evaluations, with
 * progress kept in window properties between them. A visible password or captcha field makes every
 * command return Code 'access' before anything else runs.
 */
using System.Text.Json.Nodes;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Template is the only member. The script's first statement binds c to the __COMMAND__ token, so
/// that token must be replaced with an object literal before evaluation. The literal carries Op
/// plus the fields each branch reads, such as Target, Force, Id, Mode, Number, Date, Action, Month,
/// Direction, Uuids, Folio, From and To. Elements are found by exact id and used only when exactly
/// one matches. Text is compared after removing accents, collapsing spaces and lowercasing, so
/// 'Fecha de Emisión' matches 'fecha de emision'.
/// </summary>
static class CiecAutomaticScript
{
    /// <summary>
    /// Probe answers even while loading, but every later command returns 'loading' until readyState
    /// is complete and no async postback runs. Query and Next set window.__ciecAutoPending, which
    /// the page request manager's endRequest clears, or else a mutation around the results table
    /// does, and Results waits while it is set. More than 501 table rows, a header plus 500, gives
    /// 'results-limit'. A date '15/03/2024' becomes '2024-03-15' and is compared as text with From
    /// and To. Calendar months count as year*12+monthIndex, so March 2024 is 24290, the value Move
    /// expects in Month.
    /// </summary>
    internal const string Template =
        """
        (()=>{
          const c=__COMMAND__, n=s=>(s||'').normalize('NFD').replace(/[\u0300-\u036f]/g,'').trim().replace(/\s+/g,' ').toLowerCase();
          const visible=e=>!!e&&e.getClientRects().length>0, enabled=e=>visible(e)&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'&&!e.classList.contains('disabled');
          const get=id=>{const es=[...document.querySelectorAll('[id]')].filter(e=>e.id===id);return es.length===1?es[0]:null;};
          const result=()=>get('ctl00_MainContent_tblResult'), recovery=()=>get('ctl00_MainContent_GridViewReporte');
          const challenge=()=>!!document.querySelector('input[type="password"]')||[...document.querySelectorAll('[id*="aptcha"],input')].some(e=>visible(e)&&/captcha/i.test((e.id||'')+' '+(e.name||'')));
          const busy=()=>{try{return !!window.Sys?.WebForms?.PageRequestManager?.getInstance().get_isInAsyncPostBack();}catch{return false;}};
          const kind=()=>visible(recovery())?'Recovery':get('DdlAnio')?'Received':get('ctl00_MainContent_CldFechaInicial2_Calendario_text')?'Issued':'Other';
          const ok=x=>Object.assign({Code:'ok'},x||{});
          const click=e=>{if(!enabled(e))return false;e.click();return true;};
          const label=e=>n(e.textContent||(['submit','button'].includes(e.type)?e.value:''));
          const guid=/^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$/i;
          const write=(e,value)=>{Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(e,value);e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));};
          const arm=t=>{window.__ciecAutoPending=true;try{const p=window.Sys?.WebForms?.PageRequestManager?.getInstance();if(p){const end=()=>{window.__ciecAutoPending=false;p.remove_endRequest(end);};p.add_endRequest(end);return;}}catch{}if(t){const o=new MutationObserver(ms=>{if(ms.some(m=>m.target===t||t.contains(m.target)||[...m.addedNodes,...m.removedNodes].some(x=>x===t||x.nodeType===1&&x.querySelector?.('#ctl00_MainContent_tblResult')))){window.__ciecAutoPending=false;o.disconnect();}});o.observe(t.parentElement||t,{childList:true,subtree:true,attributes:true,attributeFilter:['style','class']});}};
          const isoDate=s=>{let m=(s||'').trim().match(/^(\d{4})-(\d{2})-(\d{2})(?:[T ]|$)/);if(m)return m[1]+'-'+m[2]+'-'+m[3];m=(s||'').trim().match(/^(\d{2})\/(\d{2})\/(\d{4})(?:\s|$)/);return m?m[3]+'-'+m[2]+'-'+m[1]:null;};
          const resultRows=()=>{
            const t=result();if(!visible(t))return {Code:'results-missing'};
            if(t.rows.length>501)return {Code:'results-limit'};
            const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),ui=hs.indexOf('folio fiscal'),di=hs.indexOf('fecha de emision');
            if(ui<0||di<0)return {Code:'result-columns'};
            const rows=[];
            for(const r of [...t.rows].slice(1)){
              const checks=[...r.querySelectorAll('input[type="checkbox"]')].filter(e=>e.id==='ListaFolios'&&visible(e));
              if(!checks.length){if(r.querySelector('input[type="checkbox"]'))return {Code:'row-checkbox'};continue;}
              if(checks.length!==1||r.cells.length<=Math.max(ui,di))return {Code:'row-checkbox'};
              const uuid=r.cells[ui].textContent.trim(),date=isoDate(r.cells[di].textContent);
              if(!guid.test(uuid)||!date)return {Code:'result-row-format'};
              if(c.From&& (date<c.From||date>c.To))return {Code:'result-outside-period'};
              rows.push({Uuid:uuid.toUpperCase(),Checked:checks[0].checked,Enabled:enabled(checks[0])});
            }
            return {Code:'ok',rows,t};
          };
          const next=t=>{const es=[...t.querySelectorAll('a,button,input[type="submit"],input[type="button"]')].filter(e=>{const r=e.closest('tr');return !r||!r.querySelector('input[id="ListaFolios"]');});const ns=es.filter(e=>['siguiente','siguiente >','›','>'].includes(label(e)));return ns.length===1?ns[0]:null;};
          if(challenge())return {Code:'access'};
          if(c.Op==='Probe')return ok({Kind:kind(),Ready:document.readyState==='complete'&&!busy(),Pending:window.__ciecAutoPending===true,ResultsVisible:visible(result())});
          if(document.readyState!=='complete'||busy())return {Code:'loading'};
          if(c.Op==='Navigate'){
            if(!['Issued','Received','Recovery'].includes(c.Target))return {Code:'navigation-link'};
            if(!c.Force&&kind()===c.Target)return ok({Already:true});
            const wanted=c.Target==='Issued'?'consultar facturas emitidas':c.Target==='Received'?'consultar facturas recibidas':'recuperar descargas de cfdi';
            // Use existing public controls only. Never compose a SAT URL or read href/query/token values.
            const anchors=[...document.querySelectorAll('a')].filter(e=>!e.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte'));
            const matches=anchors.filter(e=>n(e.textContent)===wanted),links=matches.filter(enabled);
            const menu=get('menuDesplegable'),homes=anchors.filter(e=>n(e.textContent)==='inicio'&&enabled(e));
            const report=code=>({Code:code,Kind:kind(),MatchCount:Math.min(matches.length,160),VisibleCount:Math.min(links.length,160),MenuAvailable:enabled(menu),HomeCount:Math.min(homes.length,160)});
            if(links.length>1)return report('navigation-ambiguous');
            if(links.length===1){links[0].click();return report('clicked');}
            if(c.OpenMenu&&menu?.tagName==='A'&&enabled(menu)){menu.click();return report('menu-opened');}
            // Inicio is an observed public breadcrumb; the following iteration re-discovers the target.
            if(c.GoHome&&homes.length===1){homes[0].click();return report('home-clicked');}
            return report('navigation-link');
          }
          if(c.Op==='AllDays'){
            const e=get('ctl00_MainContent_CldFecha_DdlDia');if(!e||e.tagName!=='SELECT')return {Code:'received-day'};
            return ok({AllDays:[...e.options].some(o=>/^todos(?: los dias)?$/.test(n(o.textContent)))});
          }
          if(c.Op==='Mode'){
            const e=get('ctl00_MainContent_RdoFechas');if(!e||e.type!=='radio'||!enabled(e))return {Code:'date-radio'};
            if(!e.checked){e.click();return {Code:'changed'};}return ok();
          }
          if(c.Op==='Choice'){
            const e=get(c.Id);if(!e||e.tagName!=='SELECT')return {Code:'select-missing'};if(!enabled(e))return {Code:'loading'};
            const months=['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre'];
            const matches=[...e.options].filter(o=>{
              const s=n(o.textContent);
              if(c.Mode==='all')return /^todos(?: los dias| los complementos)?$|^todas$|^todo$/.test(s)|| (c.AllowEmpty&&o.value===''&&/^seleccion(?:e|ar|a)(?: un complemento| complemento)?$/.test(s));
              if(c.Mode==='month')return s===months[c.Number-1]||new RegExp('\\b'+months[c.Number-1]+'\\b').test(s)||(/^\d{1,2}$/.test(s)&&Number(s)===c.Number);
              return /^\d{1,4}$/.test(s)&&Number(s)===c.Number;
            });
            if(matches.length!==1)return {Code:'public-option'};
            if(e.selectedIndex!==matches[0].index){e.selectedIndex=matches[0].index;e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));return {Code:'changed'};}return ok();
          }
          if(c.Op==='Clear'){
            for(const id of ['ctl00_MainContent_TxtUUID','ctl00_MainContent_TxtRfcReceptor','ctl00_MainContent_TxtRfcTercero']){const e=get(id);if(e&&e.tagName==='INPUT'&&e.type==='text')write(e,'');}
            return ok();
          }
          if(c.Op==='Date'){
            // Observed SAT widget: disabled display input, image trigger, Spanish
            // month/year heading, < and > buttons, numeric day cells and cerrar.
            // Use its own events; never write or enable the disabled display input.
            try{
              const owners=['ctl00_MainContent_CldFechaInicial2','ctl00_MainContent_CldFechaFinal2'];
              const owner=owners.find(id=>c.Id===id+'_Calendario_text'),e=get(c.Id);
              const match=/^(\d{4})-(\d{2})-(\d{2})$/.exec(c.Date||'');
              if(!owner||!e||e.tagName!=='INPUT'||e.type!=='text'||e.name!==owner.replace(/_/g,'$')+'$Calendario_text'||!match)return {Code:'calendar-field'};
              const year=Number(match[1]),month=Number(match[2])-1,day=Number(match[3]),date=new Date(Date.UTC(year,month,day));
              if(year<2022||year>2100||date.getUTCFullYear()!==year||date.getUTCMonth()!==month||date.getUTCDate()!==day)return {Code:'calendar-date'};
              const months=['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre'];
              const fields=owners.map(id=>get(id+'_Calendario_text')).filter(Boolean);
              if(fields.length!==2||fields.some((f,i)=>f.tagName!=='INPUT'||f.type!=='text'||f.name!==owners[i].replace(/_/g,'$')+'$Calendario_text'))return {Code:'calendar-field'};
              const near=(t,field)=>{const a=t.getBoundingClientRect(),b=field.getBoundingClientRect();return Math.abs(a.left-b.left)<=16&&a.top>=b.bottom-6&&a.top<=b.bottom+40&&a.width<=b.width+80;};
              const info=t=>{
                if(!visible(t)||t.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte')||t.rows.length<5||t.rows.length>9||!fields.some(f=>near(t,f)))return null;
                const buttons=[...t.querySelectorAll('button,input[type="button"],a')];
                const previous=buttons.filter(b=>label(b)==='<'),next=buttons.filter(b=>label(b)==='>'),close=buttons.filter(b=>label(b)==='cerrar');
                if(previous.length!==1||next.length!==1||close.length!==1)return null;
                const headings=[...new Set([...t.querySelectorAll('td,th,span')].map(x=>n(x.textContent)).filter(x=>/^[a-z]+\s+20\d{2}$/.test(x)))];
                if(headings.length!==1)return null;
                const parts=headings[0].split(' '),mi=months.indexOf(parts[0]),yi=Number(parts[1]);if(mi<0||yi<2022||yi>2100)return null;
                const days=[...t.querySelectorAll('td')].filter(x=>!x.querySelector('table,input,select,button,a')&&/^(?:[1-9]|[12][0-9]|3[01])$/.test(n(x.textContent)));
                const numbers=days.map(x=>Number(n(x.textContent))),count=new Date(Date.UTC(yi,mi+1,0)).getUTCDate();
                if(numbers.length!==count||new Set(numbers).size!==count||numbers.some(x=>x>count))return null;
                return {t,previous:previous[0],next:next[0],close:close[0],days,month:yi*12+mi};
              };
              const calendars=[...document.querySelectorAll('table')].map(info).filter(Boolean);
              if(calendars.length>1)return {Code:'calendar-ambiguous'};
              const calendar=calendars[0],target=year*12+month;
              const selection=window.__ciecNativeDateSelection;
              const callbackReturned=selection?.FieldId===c.Id&&selection?.Date===c.Date&&selection?.CallbackReturned===true;
              if(c.Action==='Inspect')return ok({Ready:true,Closed:!calendar,Visible:!!calendar&&near(calendar.t,e),Month:calendar?.month??null,CallbackReturned:callbackReturned,
                Verified:callbackReturned&&!calendar&&e.value.length===10&&isoDate(e.value)===c.Date&&get(selection.OtherFieldId)?.value===selection.OtherValue});
              if(c.Action==='Prepare'){
                window.__ciecNativeDateSelection=null;
                // Keep the already validated calendar belonging to this field.
                // Closing it would require another trigger hit test for no reason.
                if(calendar&&!near(calendar.t,e)&&!click(calendar.close))return {Code:'calendar-close'};
                return {Code:'changed'};
              }
              if(c.Action==='Open'){
                if(calendar)return {Code:'calendar-changed'};
                const trigger=get(owner+'_BtnFecha2');if(!trigger||trigger.tagName!=='IMG'||!enabled(trigger))return {Code:'calendar-trigger'};
                trigger.scrollIntoView({block:'center',inline:'nearest'});
                const box=trigger.getBoundingClientRect(),hit=document.elementFromPoint(box.left+box.width/2,box.top+box.height/2);
                if(hit!==trigger&&!trigger.contains(hit))return {Code:'calendar-obscured'};
                trigger.click();return {Code:'changed'};
              }
              if(!calendar||!near(calendar.t,e))return {Code:'calendar-shape'};
              if(c.Action==='Move'){
                if(calendar.month!==c.Month||![-1,1].includes(c.Direction))return {Code:'calendar-changed'};
                if(!click(c.Direction<0?calendar.previous:calendar.next))return {Code:'calendar-arrow'};
                return {Code:'changed'};
              }
              if(c.Action==='Choose'){
                window.__ciecNativeDateSelection=null;
                if(calendar.month!==target)return {Code:'calendar-changed'};
                const cells=calendar.days.filter(x=>Number(n(x.textContent))===day);
                if(cells.length!==1||!enabled(cells[0]))return {Code:'calendar-day'};
                const cell=cells[0],native=cell.onclick,other=fields.find(f=>f.id!==c.Id),otherBefore=other.value;
                // A numeric td alone does not prove a clickable native day. An
                // unobserved delegated/child handler requires separate inspection.
                if(typeof native!=='function')return {Code:'calendar-handler'};
                let returned=false;
                const wrapped=function(event){const value=native.call(this,event);returned=true;return value;};
                cell.onclick=wrapped;
                try{cell.click();}finally{if(cell.onclick===wrapped)cell.onclick=native;}
                if(!returned)return {Code:'calendar-callback'};
                window.__ciecNativeDateSelection={FieldId:c.Id,Date:c.Date,CallbackReturned:true,OtherFieldId:other.id,OtherValue:otherBefore};
                return {Code:'changed'};
              }
              return {Code:'calendar-action'};
            }catch{return {Code:'calendar-script'};}
          }
          if(c.Op==='Query'){
            const e=get('ctl00_MainContent_BtnBusqueda');if(!e||e.type!=='submit'||!enabled(e))return {Code:'search-button'};
            arm(result());e.click();return {Code:'clicked'};
          }
          if(c.Op==='Results'){
            if(window.__ciecAutoPending===true)return {Code:'loading'};
            const rr=resultRows();if(rr.Code!=='ok')return rr;
            const more=next(rr.t),footers=[...rr.t.rows].filter(r=>r.cells.length===1&&r.cells[0].colSpan>1&&r.querySelector('a,button'));
            return ok({Uuids:rr.rows.map(r=>r.Uuid),HasNext:!!more&&enabled(more),PagingKnown:!!more,UnknownPaging:!more&&footers.length>0});
          }
          if(c.Op==='Next'){
            const t=result(),e=t&&next(t);if(!e||!enabled(e))return {Code:'next-page'};arm(t);e.click();return {Code:'clicked'};
          }
          if(c.Op==='Select'){
            const rr=resultRows();if(rr.Code!=='ok')return rr;
            const wanted=new Set(c.Uuids.map(x=>x.toUpperCase()));if(wanted.size!==c.Uuids.length||rr.rows.filter(r=>wanted.has(r.Uuid)).length!==wanted.size||rr.rows.some(r=>wanted.has(r.Uuid)&&!r.Enabled))return {Code:'selection-changed'};
            const general=get('seleccionador');if(general?.checked&&enabled(general))general.click();
            const hs=[...rr.t.rows[0].cells].map(e=>n(e.textContent)),ui=hs.indexOf('folio fiscal');
            for(const r of [...rr.t.rows].slice(1)){const e=r.querySelector('input[id="ListaFolios"][type="checkbox"]');if(!e||!visible(e))continue;const wantedHere=wanted.has(r.cells[ui]?.textContent.trim().toUpperCase());if(e.checked!==wantedHere)e.click();}
            const check=resultRows();return check.Code==='ok'&&check.rows.filter(r=>r.Checked).length===wanted.size&&check.rows.filter(r=>r.Checked).every(r=>wanted.has(r.Uuid))?ok():{Code:'selection-changed'};
          }
          if(c.Op==='Request'){
            const rr=resultRows();if(rr.Code!=='ok')return rr;const selected=rr.rows.filter(r=>r.Checked).map(r=>r.Uuid),wanted=new Set(c.Uuids.map(u=>u.toUpperCase()));
            if(selected.length!==wanted.size||selected.some(u=>!wanted.has(u)))return {Code:'selection-changed'};
            const e=get('ctl00_MainContent_BtnDescargar');if(!e||!enabled(e))return {Code:'download-request-button'};window.__ciecAutoConfirmed=false;e.click();return {Code:'clicked'};
          }
          if(c.Op==='Reply'){
            const nodes=[...document.querySelectorAll('[role="dialog"],.modal')].filter(visible),found=new Set();
            for(const e of nodes){const s=e.textContent||'';if(!/solicitud|folio de descarga/i.test(s))continue;for(const f of s.match(/[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}/ig)||[])if(!c.Uuids.some(u=>u.toLowerCase()===f.toLowerCase()))found.add(f.toUpperCase());}
            if(found.size===1){for(const id of ['btnAlertDCCerrar','snd-modal-close']){const e=get(id);if(enabled(e))e.click();}return ok({Folio:[...found][0]});}
            for(const e of nodes){const s=n(e.textContent);if(!/descargar/.test(s)||!/solicitud|comprobantes seleccionados|cfdi seleccionados/.test(s))continue;const bs=[...e.querySelectorAll('button,input[type="submit"],input[type="button"]')].filter(b=>enabled(b)&&['aceptar','confirmar','solicitar','descargar'].includes(label(b)));if(bs.length===1&&!window.__ciecAutoConfirmed){window.__ciecAutoConfirmed=true;bs[0].click();return {Code:'confirmed'};}}
            return ok({Folio:null});
          }
          if(c.Op==='Recovery'){
            const t=recovery();if(!visible(t))return {Code:'recovery-grid'};if(t.rows.length>501)return {Code:'recovery-limit'};
            const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),keys=['folio de descarga','rfc contribuyente','tipo descarga','cantidad de documentos','fecha de la solicitud de descarga'],ix=keys.map(k=>hs.indexOf(k));
            if(ix.some(i=>i<0))return {Code:'recovery-columns'};
            const rows=[];
            for(const r of [...t.rows].slice(1)){
              if(r.cells.length===1&&r.cells[0].colSpan>1){if(r.querySelector('a,button'))return {Code:'recovery-pagination'};if(['no hay registros','no existen solicitudes','no se encontraron registros'].includes(n(r.textContent)))continue;return {Code:'recovery-row'};}
              if(r.cells.length<=Math.max(...ix))return {Code:'recovery-row'};
              const folio=r.cells[ix[0]].textContent.trim(),rfc=r.cells[ix[1]].textContent.trim().toUpperCase(),type=n(r.cells[ix[2]].textContent),count=r.cells[ix[3]].textContent.trim(),date=r.cells[ix[4]].textContent.trim();
              if(!/^[a-z0-9-]{6,64}$/i.test(folio)||!/^([A-Z&Ñ]{3,4})[0-9]{6}[A-Z0-9]{3}$/.test(rfc)||date.length>64)return {Code:'recovery-row-format'};
              const ds=[...r.querySelectorAll('[id="BtnDescarga"]')];if(ds.length>1)return {Code:'recovery-action'};
              rows.push({Folio:folio,Rfc:rfc,Count:/^(?:[0-9]{1,4}|[0-9]{1,3}(?:,[0-9]{3})+)$/.test(count)?Number(count.replace(/,/g,'')):null,Xml:['xml','cfdi'].includes(type),Ready:ds.length===1&&enabled(ds[0]),DateText:date});
            }
            return ok({Rows:rows});
          }
          if(c.Op==='Download'){
            const t=recovery();if(!visible(t))return {Code:'recovery-grid'};
            const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),fi=hs.indexOf('folio de descarga');if(fi<0)return {Code:'recovery-columns'};
            const rs=[...t.rows].slice(1).filter(r=>r.cells[fi]?.textContent.trim().toLowerCase()===c.Folio.toLowerCase());if(rs.length!==1)return {Code:'recovery-association'};
            const ds=[...rs[0].querySelectorAll('[id="BtnDescarga"]')];if(ds.length!==1||!enabled(ds[0]))return {Code:'recovery-action'};ds[0].click();return {Code:'clicked'};
          }
          return {Code:'unsupported'};
        })()
        """;
}
