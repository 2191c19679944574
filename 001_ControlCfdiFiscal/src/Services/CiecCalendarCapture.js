// Passive reading of the issued-CFDI calendar (CiecCalendarDiagnostics.Parse reads the result):
// the public dates of the two known date fields and bounded metadata of the open calendar's day
// cells. No clicks, no handler source, no href, no credentials, no fiscal cells.
(() => {
  const ids = ['ctl00_MainContent_CldFechaInicial2_Calendario_text', 'ctl00_MainContent_CldFechaFinal2_Calendario_text'];
  const months = ['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre'];
  const n = s => (s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').trim().replace(/\s+/g, ' ').toLowerCase();
  const visible = e => !!e && e.getClientRects().length > 0;
  const get = id => { const es = [...document.querySelectorAll('[id]')].filter(e => e.id === id); return es.length === 1 ? es[0] : null; };
  const label = e => n(e.textContent || (['submit','button'].includes(e.type) ? e.value : ''));
  const tag = e => /^[A-Z][A-Z0-9]{0,19}$/.test(e.tagName) ? e.tagName : 'OTHER';
  const real = (y, m, d) => { const t = new Date(Date.UTC(+y, +m - 1, +d)); return t.getUTCFullYear() === +y && t.getUTCMonth() === +m - 1 && t.getUTCDate() === +d ? y + '-' + m + '-' + d : null; };
  const isoDate = s => { let m = (s || '').trim().match(/^(\d{4})-(\d{2})-(\d{2})$/); if (m) return real(m[1], m[2], m[3]); m = (s || '').trim().match(/^(\d{2})\/(\d{2})\/(\d{4})$/); return m ? real(m[3], m[2], m[1]) : null; };
  const challenge = !!document.querySelector('input[type="password"]') || [...document.querySelectorAll('[id*="aptcha"],input')].some(e => visible(e) && /captcha/i.test((e.id || '') + ' ' + (e.name || '')));
  if (challenge) return { Code: 'access', Fields: [], NearbyTables: 0, Calendar: null };
  let busy = false; try { busy = !!window.Sys?.WebForms?.PageRequestManager?.getInstance().get_isInAsyncPostBack(); } catch { }
  if (document.readyState !== 'complete' || busy) return { Code: 'loading', Fields: [], NearbyTables: 0, Calendar: null };
  const elements = ids.map(get);
  const fields = ids.map((id, i) => {
    const e = elements[i];
    if (!e) return { Id: id, Present: false, Tag: null, TypeMatches: false, NameMatches: false, Disabled: null, PublicDate: null };
    const typeMatches = e.tagName === 'INPUT' && e.type === 'text';
    const nameMatches = e.getAttribute('name') === id.replace(/_Calendario_text$/, '').replace(/_/g, '$') + '$Calendario_text';
    return { Id: id, Present: true, Tag: tag(e), TypeMatches: typeMatches, NameMatches: nameMatches, Disabled: !!e.disabled,
      PublicDate: typeMatches && nameMatches ? isoDate(e.value) : null };
  });
  if (fields.some(f => !f.Present || !f.TypeMatches || !f.NameMatches)) return { Code: 'calendar-field', Fields: fields, NearbyTables: 0, Calendar: null };
  const near = (t, field) => { const a = t.getBoundingClientRect(), b = field.getBoundingClientRect(); return Math.abs(a.left - b.left) <= 16 && a.top >= b.bottom - 6 && a.top <= b.bottom + 40 && a.width <= b.width + 80; };
  const tables = [...document.querySelectorAll('table')].filter(t => visible(t) && !t.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte')
    && t.rows.length >= 5 && t.rows.length <= 9 && elements.some(f => near(t, f)));
  const count = Math.min(tables.length, 100);
  if (tables.length === 0) return { Code: 'calendar-shape', Fields: fields, NearbyTables: 0, Calendar: null };
  if (tables.length > 1) return { Code: 'calendar-ambiguous', Fields: fields, NearbyTables: count, Calendar: null };
  const t = tables[0];
  const headings = [...new Set([...t.querySelectorAll('td,th,span')].map(x => n(x.textContent)).filter(x => /^[a-z]+\s+20\d{2}$/.test(x)))];
  if (headings.length !== 1 || !months.includes(headings[0].split(' ')[0])) return { Code: 'calendar-heading', Fields: fields, NearbyTables: count, Calendar: null };
  const leaves = [...t.querySelectorAll('td')].filter(x => !x.querySelector('table,input,select,button,a') && /^(?:[1-9]|[12][0-9]|3[01])$/.test(n(x.textContent)));
  const node = e => ({ Tag: tag(e), OwnOnclickFunction: typeof e.onclick === 'function', HasInlineOnclick: e.hasAttribute('onclick'),
    Disabled: !!e.disabled, AriaDisabled: e.getAttribute('aria-disabled') === 'true',
    InteractiveChildTags: [...e.querySelectorAll('a,button,input')].slice(0, 3).map(x => x.tagName) });
  const days = leaves.slice(0, 31).map(cell => {
    // The innermost element holding the number comes first, then its ancestors up to the row.
    let inner = cell;
    while (inner.children.length === 1 && n(inner.children[0].textContent) === n(inner.textContent)) inner = inner.children[0];
    const ancestry = [];
    for (let e = inner; e && ancestry.length < 4; e = e.parentElement) { ancestry.push(node(e)); if (e.tagName === 'TR') break; }
    return { DayNumber: Number(n(cell.textContent)), Ancestry: ancestry };
  });
  const calendar = { Rows: t.rows.length, PublicMonth: headings[0], NearFields: ids.filter((id, i) => near(t, elements[i])),
    NumericLeafCount: Math.min(leaves.length, 120), Days: days };
  const buttons = [...t.querySelectorAll('button,input[type="button"],a')];
  const controls = ['<', '>', 'cerrar'].every(x => buttons.filter(b => label(b) === x).length === 1);
  return { Code: controls ? 'ok' : 'calendar-controls', Fields: fields, NearbyTables: count, Calendar: calendar };
})()
