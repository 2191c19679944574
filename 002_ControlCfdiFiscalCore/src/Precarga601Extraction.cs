/*
 * Builds a monthly preload for a 601 regime from an imported dossier by re-reading each stored
 * CFDI XML. Build makes two passes over the documents. The first lists every document, decides
 * which ones stay out of the sums and collects warnings. The second pass skips those excluded
 * UUIDs and extracts concept taxes, payment-complement rows and issued payroll. A final step marks
 * repeated partial payments so their taxes stop being flow candidates.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Small helpers read attributes leniently and turn missing or unparseable values into "" or null,
/// so the extraction never throws on absent data.
/// </summary>
public static class Precarga601Extraction
{
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
    static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
    static readonly XNamespace N = "http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// Returns "" when the element or the attribute is missing, so callers can compare against
    /// literals without null checks.
    /// </summary>
    internal static string A(XElement? x, string n) => (string?)x?.Attribute(n) ?? "";
    /// <summary>
    /// Parses with invariant culture, so "1,234.50" gives 1234.50; an empty or malformed attribute
    /// gives null rather than zero.
    /// </summary>
    internal static decimal? D(XElement? x, string n) => decimal.TryParse(A(x, n), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    internal static DateTime? Date(XElement? x, string n) => DateTime.TryParse(A(x, n), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
    internal static XDocument Xml(ImportedDocument e)
    {
        using var ms = new MemoryStream(e.OriginalXml);
        // A DTD makes the load throw, and a document longer than CfdiReader.MaxFileBytes
        // characters also fails instead of being read partially.
        using var r = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes });
        return XDocument.Load(r);
    }
    /// <summary>
    /// Yields the factor that converts an amount to pesos. MXN gives 1, and a blank or XXX currency
    /// gives null. Any other currency uses the rate only if it is positive, so USD with 17.2 gives
    /// 17.2 and USD with 0 gives null.
    /// </summary>
    static decimal? Fx(string currency, decimal? fx) => currency == "MXN" ? 1 : currency is "" or "XXX" ? null : fx is > 0 ? fx : null;

    internal static bool AutoVatForm(string form) => form is "02" or "03" or "04" or "05" or "06" or "28" or "29";

    /// <summary>
    /// Returns false for forms outside the list, null when the usage is blank, and defers to
    /// Pm601VatPreload.Banked only for usage G01 or G03.
    /// </summary>
    static bool? Bank(string form, string usage, DateTime date) => !AutoVatForm(form) ? false : usage.Length == 0 ? null : usage is "G01" or "G03" ? Pm601VatPreload.Banked(form, date) : false;

    /// <summary>
    /// The first loop must finish before the second, because payment rows check the excluded set
    /// for related invoices that may appear later in the list.
    /// </summary>
    public static Precarga601Data Build(Dossier dossier)
    {
        var docs = new List<PreDocument>(); var taxes = new List<PreTax>(); var pays = new List<PrePayment>(); var payroll = new List<PrePayroll>(); var issues = new List<PreIssue>();
        // ToDictionary throws if two documents share a UUID ignoring case; lookups through byUuid
        // are case-insensitive.
        var profile = dossier.Profile; var byUuid = dossier.Documents.ToDictionary(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        // Los mismos criterios operativos del dossier aplican aquí por UUID, sin ocultar
        // documentos ni cambiar variables manuales para producir un resultado diferente.
        var scopedFindings = Precarga601Scope.HistoryUntilPeriodEnd(dossier); var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in dossier.Documents)
        {
            // The own regime comes from Emisor/RegimenFiscal for issued documents and
            // Receptor/RegimenFiscalReceptor otherwise.
            var d = item.Document; var direction = d.Direction(profile); var x = Xml(item).Root!; var ownRegime = A(direction == "Emitido" ? x.Element(C + "Emisor") : x.Element(C + "Receptor"), direction == "Emitido" ? "RegimenFiscal" : "RegimenFiscalReceptor");
            // No se oculta ningún CFDI: lo ajeno, el UUID en conflicto y la
            // 601 emitida por el contribuyente quedan visibles para revisión
            // y luego se excluyen —con aviso— de los totales operativos. En
            // CFDI recibido, aun régimen ausente/distinto permanece al
            // margen y se aclara cuál constancia prevalece.
            bool excludedFromSums = !(direction is "Emitido" or "Recibido") || item.Findings.Any(x => x.Code == "UUID_CONFLICTO") || (direction == "Emitido" && ownRegime != "601");
            if (excludedFromSums) { excluded.Add(d.Uuid); issues.Add(new PreIssue(d.Uuid, item.FileName, "Fuera de sumas: RFC ajeno/ambos lados, UUID en conflicto o régimen emisor distinto de 601. Se conserva el documento.")); }
            // A received document with another or missing regime only gets this warning and still
            // counts in the sums.
            if (direction == "Recibido" && ownRegime != "601") issues.Add(new PreIssue(d.Uuid, item.FileName, "Régimen receptor distinto de 601 o faltante: confirmar constancia y alcance."));
            // The peso amount is (Subtotal − Discount) × Fx, so USD 100 − 10 at 17 gives 1530. It
            // is null when excluded or when Fx is null. For type P, the form shown is the distinct
            // FormaDePagoP values of payments dated inside the period.
            docs.Add(new PreDocument(d.Uuid, item.FileName, direction, d.Type, d.IssuedAt, d.Currency, d.ExchangeRate, d.Subtotal, d.Discount, excludedFromSums ? null : (d.Subtotal - d.Discount) * Fx(d.Currency, d.ExchangeRate), d.PaymentMethod, d.Type == "P" ? string.Join(", ", x.Descendants(P + "Pago").Where(p => Date(p, "FechaPago") is { } dt && profile.Contains(dt)).Select(p => A(p, "FormaDePagoP")).Where(f => f.Length > 0).Distinct()) : d.PaymentForm, d.Usage, excludedFromSums ? "Excluido con aviso" : "Integración documental", item.Sha256));
            var docScopedFindings = Precarga601Scope.FindingsForPeriod(item, scopedFindings).ToArray();
            // FUERA_PERIODO findings are not repeated as issues.
            foreach (var f in docScopedFindings.Where(f => f.Code != "FUERA_PERIODO")) issues.Add(new PreIssue(d.Uuid, item.FileName, f.Code + ": " + f.Message));
            // REP_HIST_ findings outside the period scope are still shown, but labelled as having
            // no effect on this cut.
            foreach (var f in item.Findings.Where(f => f.Code.StartsWith("REP_HIST_", StringComparison.Ordinal) && !docScopedFindings.Contains(f)))
                issues.Add(new PreIssue(d.Uuid, item.FileName, "Historial global importado, sin efecto automático en el corte " + profile.Period + ": " + f.Code + ": " + f.Message));
            if (d.Type == "E") issues.Add(new PreIssue(d.Uuid, item.FileName, "Nota de crédito: relación disponible en Documentos; no se resta automáticamente de ISR/IVA. Capturar ajuste sustentado."));
        }
        foreach (var item in dossier.Documents)
        {
            var d = item.Document; var direction = d.Direction(profile);
            if (excluded.Contains(d.Uuid)) continue; // quedó fuera del cálculo: sin candidatos ni impuestos
            var x = Xml(item).Root!;
            // Only income and credit notes issued within the period contribute concept taxes.
            if (d.Type is "I" or "E" && profile.Contains(d.IssuedAt))
            {
                var fx = Fx(d.Currency, d.ExchangeRate);
                foreach (var t in d.Taxes.Where(x => x.Level == "Concepto"))
                {
                    bool priceCandidate = d.Type == "I" && d.PaymentMethod == "PUE";
                    taxes.Add(new PreTax(d.Uuid, "", "CFDI concepto " + t.ConceptNumber, direction, d.IssuedAt, 0, t.ConceptNumber ?? 0, t.Tax, t.Kind, t.Factor, t.Rate, d.Currency, t.Base, t.Amount, t.Base * fx, t.Factor == "Exento" ? 0 : t.Amount * fx, priceCandidate, direction == "Recibido" && priceCandidate ? Bank(d.PaymentForm, d.Usage, d.IssuedAt) : false, priceCandidate ? "PUE por emisión; confirmar pago efectivo" : "Fuera del candidato de flujo: PPD o nota de crédito"));
                }
                if (d.PaymentMethod == "PUE") issues.Add(new PreIssue(d.Uuid, item.FileName, "PUE: emisión usada como candidato documental; confirmar cobro/pago efectivo en este mes."));
            }
            if (d.Type == "P")
            {
                var p = x.Descendants(P + "Pago").ToArray();
                for (int i = 0; i < p.Length; i++)
                {
                    // Payments without a valid date or outside the month are reported and skipped,
                    // even if the complement itself was issued in the month.
                    var pf = Date(p[i], "FechaPago"); if (pf is null) { issues.Add(new PreIssue(d.Uuid, item.FileName, "Pago sin FechaPago válida: no se atribuye a ningún mes.")); continue; }
                    if (!profile.Contains(pf.Value)) { issues.Add(new PreIssue(d.Uuid, item.FileName, $"Pago {i + 1}: FechaPago {pf:yyyy-MM} fuera del mes; no se integra aunque el REP se emita en el mes.")); continue; }
                    var pc = A(p[i], "MonedaP"); var fxp = Fx(pc, D(p[i], "TipoCambioP")); var form = A(p[i], "FormaDePagoP"); var drs = p[i].Elements(P + "DoctoRelacionado").ToArray();
                    for (int j = 0; j < drs.Length; j++)
                    {
                        // The id is upper-cased, and byUuid ignores case when it is looked up.
                        var dr = drs[j]; var id = A(dr, "IdDocumento").ToUpperInvariant(); var mda = A(dr, "MonedaDR"); var eq = D(dr, "EquivalenciaDR"); byUuid.TryGetValue(id, out var rel); var fact = rel?.Document; var prev = D(dr, "ImpSaldoAnt"); var paid = D(dr, "ImpPagado"); var after = D(dr, "ImpSaldoInsoluto"); var blockers = new List<string>();
                        if (fact is null || excluded.Contains(id) || fact.Type != "I" || fact.PaymentMethod != "PPD" || fact.IssuerRfc != d.IssuerRfc || fact.ReceiverRfc != d.ReceiverRfc || fact.Currency != mda) blockers.Add(fact is null ? "Factura original faltante" : "Relación pendiente: tipo, RFC, método o moneda no coinciden");
                        // The balances must satisfy previous − paid − remaining within 0.02. For
                        // example, 1000 − 400 − 600 passes, but with 599.97 remaining the gap of
                        // 0.03 marks the row pending.
                        bool balancePending = prev is null || paid is null || after is null || prev < 0 || paid < 0 || after < 0 || Math.Abs(prev.Value - paid.Value - after.Value) > .02m;
                        if (balancePending) blockers.Add("Saldos/parcialidad pendientes");
                        if (eq is null or <= 0 || fxp is null || (mda == pc && eq != 1m)) blockers.Add("Conversión incompleta o inválida");
                        // This is non-null exactly when the conversion blocker above was not
                        // added. For example, payment USD at 17.5 with an MXN document and
                        // EquivalenciaDR 17.5 gives 1, and payment MXN with a USD document and
                        // EquivalenciaDR 0.05 gives 20.
                        var pesoFactor = eq is > 0 && fxp is not null && (mda != pc || eq == 1m) ? fxp / eq : null;
                        var status = blockers.Count == 0 ? "Vinculado; revisar soporte de pago" : string.Join("; ", blockers);
                        // Row is a local function declared below; it captures j and gives the
                        // 1-based row number.
                        pays.Add(new PrePayment(d.Uuid, i + 1, Row(), pf.Value, direction, id, form, pc, D(p[i], "Monto"), D(p[i], "TipoCambioP"), mda, eq, A(dr, "NumParcialidad"), prev, paid, after, paid * pesoFactor, status));
                        foreach (var t in dr.Descendants().Where(x => x.Name == P + "TrasladoDR" || x.Name == P + "RetencionDR"))
                        {
                            var kind = t.Name.LocalName == "TrasladoDR" ? "Traslado" : "Retención"; var imp = A(t, "ImpuestoDR"); var factor = A(t, "TipoFactorDR");
                            // A DR tax is a flow candidate only with settled balances, a peso
                            // factor, an amount unless exempt, and a base for transfers. Relation
                            // blockers do not affect this flag.
                            bool flowCandidate = !balancePending && pesoFactor is not null && (factor == "Exento" || D(t, "ImporteDR") is not null) && (kind != "Traslado" || D(t, "BaseDR") is not null);
                            // For listed payment forms the bank flag is true for candidates and
                            // null otherwise; other forms give false.
                            taxes.Add(new PreTax(d.Uuid, id, "REP DR", direction, pf.Value, i + 1, Row(), imp, kind, factor, D(t, "TasaOCuotaDR"), mda, D(t, "BaseDR"), D(t, "ImporteDR"), D(t, "BaseDR") * pesoFactor, factor == "Exento" ? 0 : D(t, "ImporteDR") * pesoFactor, flowCandidate, AutoVatForm(form) ? (flowCandidate ? true : default(bool?)) : false, status + "; FormaDePagoP " + (form.Length == 0 ? "faltante" : form) + "; impuestos DR ya proporcionales al pago"));
                        }
                        if (blockers.Count > 0) issues.Add(new PreIssue(d.Uuid, item.FileName, $"Pago {i + 1}, renglón {Row()}: {status}. Se conservan importes extraíbles; acreditamiento pendiente."));
                        int Row() => j + 1;
                    }
                    // Payment-level taxes are converted with the payment rate and kept only for
                    // reconciliation, never as candidates.
                    foreach (var t in p[i].Descendants().Where(x => x.Name == P + "TrasladoP" || x.Name == P + "RetencionP"))
                        taxes.Add(new PreTax(d.Uuid, "", "REP P (conciliación)", direction, pf.Value, i + 1, 0, A(t, "ImpuestoP"), t.Name.LocalName == "RetencionP" ? "Retención" : "Traslado", A(t, "TipoFactorP"), D(t, "TasaOCuotaP"), pc, D(t, "BaseP"), D(t, "ImporteP"), D(t, "BaseP") * fxp, D(t, "ImporteP") * fxp, false, false, "Control por Pago; no se suma con DR ni se usa Totales del REP para el mes"));
                    // The warning appears when no related document of this payment carries any DR
                    // tax.
                    if (!drs.Any(x => x.Descendants().Any(t => t.Name == P + "TrasladoDR" || t.Name == P + "RetencionDR"))) issues.Add(new PreIssue(d.Uuid, item.FileName, "Pago sin impuestos DR: los impuestos P solo se muestran como conciliación; integración IVA pendiente."));
                }
            }
            // Only issued payroll receipts are extracted; received ones produce no payroll rows.
            if (d.Type == "N" && direction == "Emitido")
            {
                // A receipt with more than one payroll complement is reported and skipped. The
                // continue skips only this document.
                var ns = x.Descendants(N + "Nomina").ToArray(); if (ns.Length > 1) { issues.Add(new PreIssue(d.Uuid, item.FileName, "Nómina con más de un complemento: revisar e integrar manualmente.")); continue; }
                // An empty array yields a null complement, so pf is null and the missing-date
                // issue is raised.
                var n = ns.SingleOrDefault(); var pf = Date(n, "FechaPago"); if (pf is null) { issues.Add(new PreIssue(d.Uuid, item.FileName, "Nómina sin FechaPago: periodo e ISR pendientes.")); continue; }
                if (!profile.Contains(pf.Value)) { issues.Add(new PreIssue(d.Uuid, item.FileName, $"Nómina: FechaPago {pf:yyyy-MM} fuera del mes; se conserva sin sumarla.")); continue; }
                var rec = n?.Element(N + "Receptor"); var per = n?.Element(N + "Percepciones"); var ded = n?.Element(N + "Deducciones"); var regime = A(rec, "TipoRegimen");
                // TipoRegimen "02" gives Salarios. A numeric value from 5 to 11, such as "09",
                // gives Asimilados, and anything else stays Pendiente.
                var type = regime == "02" ? "Salarios" : int.TryParse(regime, out var r) && r is >= 5 and <= 11 ? "Asimilados" : "Pendiente";
                // The ISR figure adds the Importe values of deductions with code 002; without a
                // Deducciones node it stays null.
                var isr = ded is null ? null : Precarga601Data.Suma(ded.Elements(N + "Deduccion").Where(x => A(x, "TipoDeduccion") == "002").Select(x => D(x, "Importe")));
                // A Deducciones node with no 002 entry means an ISR of 0 rather than unknown.
                if (ded is not null && !ded.Elements(N + "Deduccion").Any(x => A(x, "TipoDeduccion") == "002")) isr = 0;
                // For non-MXN payroll the ISR and the three perception totals are all left null.
                if (d.Currency != "MXN") { issues.Add(new PreIssue(d.Uuid, item.FileName, "Nómina con moneda distinta de MXN: revisar antes de integrar importes.")); isr = null; }
                payroll.Add(new PrePayroll(d.Uuid, d.ReceiverRfc, d.ReceiverName, A(rec, "NumEmpleado"), pf, regime, type, d.Currency == "MXN" ? D(per, "TotalSueldos") : null, d.Currency == "MXN" ? D(per, "TotalGravado") : null, d.Currency == "MXN" ? D(per, "TotalExento") : null, isr, type == "Pendiente" || isr is null ? "Clasificación o ISR faltante" : "ISR XML; no ISR propio"));
            }
        }
        // Rows with the same direction, related document and partiality number count as repeats.
        foreach (var g in pays.GroupBy(x => (x.Sentido, x.IdDocumento, x.Parcialidad)).Where(x => x.Count() > 1))
        {
            foreach (var p in g)
            {
                issues.Add(new PreIssue(p.Uuid, "", "Parcialidad repetida para IdDocumento: resolver antes de considerar IVA."));
                // The matching DR tax rows for each repeated row are found by UUID, payment and
                // row. They lose flow candidacy, their bank flag becomes null, and their status
                // records why.
                for (int i = 0; i < taxes.Count; i++) if (taxes[i].Uuid == p.Uuid && taxes[i].Pago == p.Pago && taxes[i].Renglon == p.Renglon && taxes[i].Fuente == "REP DR") taxes[i] = taxes[i] with { CandidatoFlujo = false, CandidatoBancario = null, Estado = taxes[i].Estado + "; parcialidad repetida excluida de candidato" };
            }
        }
        return new Precarga601Data(dossier, docs, taxes, pays, payroll, issues);
    }
}
