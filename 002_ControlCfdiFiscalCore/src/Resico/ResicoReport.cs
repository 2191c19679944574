/*
 * Builds a report snapshot for a RESICO working session. It runs the determination and the rebased
 * cash view once, derives the entity name and a draft or reviewed status, then appends named
 * tables in a fixed order. Each table is a heading row followed by data rows. Cell values are
 * passed through as raw objects, so a null stays an empty cell rather than becoming zero. Only the
 * persona física flavor gets a final per-month summary table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core.Resico
{
    public static class ResicoReport
    {
        /// <summary>
        /// Each call stamps its own UTC generation time, so two snapshots of the same session
        /// differ at least in that cell.
        /// </summary>
        public static ResicoReportSnapshot Create(ResicoWorkingSession s)
        {
            // The determination result drives the obligation rows and the status. The rebased view
            // supplies the cash rows, notices and payroll. Both are computed once here and reused
            // by every table below.
            var result = ResicoDetermination.Calculate(s);
            var paper = ResicoDetermination.Rebase(s);
            var profile = s.Dossier.Profile;
            // Any flavor other than PersonaFisica is labeled as P.M.
            var regime = s.Flavor == ResicoFlavor.PersonaFisica ? "RESICO P.F." : "RESICO P.M.";
            // The name comes from the first non-empty issuer name on a document whose issuer RFC
            // matches the profile. Failing that, it takes the first non-empty receiver name on a
            // document the profile received. If neither exists, a fixed placeholder is used;
            // FirstOrDefault yields null when nothing matches, which lets the ?? chain fall
            // through.
            var entity = s.Dossier.Documents.Select(e => e.Document).Where(d => d.IssuerRfc == profile.Rfc).Select(d => d.IssuerName).FirstOrDefault(n => n.Length > 0) ?? s.Dossier.Documents.Select(e => e.Document).Where(d => d.ReceiverRfc == profile.Rfc).Select(d => d.ReceiverName).FirstOrDefault(n => n.Length > 0) ?? "Nombre no disponible en XML";
            var generated = DateTimeOffset.UtcNow;
            // Status depends only on whether the total reviewed payable is null. Null means review
            // is still pending, so the report is marked as a draft.
            var status = result.TotalReviewedPayable == null ? "BORRADOR - revisión pendiente" : "REVISADO POR USUARIO - revisable; sin aprobación SAT";
            var tables = new List<Pm601ReportTable>();
            // The local Add helper is the only path into the tables list, so table order in the
            // snapshot follows the order of the Add calls. It wraps the headings as a one-element
            // sequence ahead of the rows, so the heading is always the first row. A table with no
            // data rows still appears with its heading alone.
            void Add(string name, object[] headings, IEnumerable<object[]> rows) => tables.Add(new Pm601ReportTable(name, new[] { headings }.Concat(rows)));
            // The CFF20 pesos total is null whenever the reviewed total is null, whatever the
            // individual obligations hold.
            Add("Portada y alcance", new object[] { "Campo", "Información" }, new[]
            {
                new object[]{"Reporte", $"{regime} / régimen626"}, new object[]{"Empresa", entity}, new object[]{"RFC", profile.Rfc}, new object[]{"Periodo", profile.Period},
                new object[]{"Estado", status}, new object[]{"Reglas", s.RuleVersion}, new object[]{"Generado UTC", generated.ToString("O")}, new object[]{"Responsable", s.Responsible},
                new object[]{"Fuentes XML únicas", s.Dossier.Documents.Count}, new object[]{"Total revisable MXN", result.TotalReviewedPayable}, new object[]{"Pago a pesos CFF20", result.TotalReviewedPayable == null ? null : result.Obligations.Sum(o=>o.PaymentPesos)},
                new object[]{"Alcance", "Mensual ordinario2025/2026. PF: definitivo/relevo anual soloRESICO; salarios/intereses aparte. PM: provisional/acumulado; anual art212 fuera alcance. ISN/ISH, plataformas y regímenes especiales excluidos."},
                new object[]{"Criterio", "Vacío=pendiente, no cero. XML no prueba vigencia/pago/deducibilidad. Propuesta, captura, ajuste y pago revisable separados."},
                new object[]{"Flujo", "PPD no cobrada no es ingreso de caja. REP FechaPago/IdDocumento, monedas/retenciones; ImpPagado bruto no es base ISR. Notas no se restan dos veces."},
                new object[]{"Persistencia", "Expediente .cfresico cifrado por cuentaWindows; reabrir conserva capturas y renueva revisión. Reportes sin cifrar, sin CURP/NSS ni sellos."},
                new object[]{"Fuente LISR", "https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf"}, new object[]{"Fuente LIVA", "https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf"}, new object[]{"Fuente RMF", profile.Year == 2026 ? "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf" : "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf"}, new object[]{"Cambio01oct2026", "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/2aRM_RMF2026_01102026.pdf"}, new object[]{"No declaración", "Sin consulta SAT, firma, envío, pago ni aprobación fiscal/SAT automática"}
            });
            // One row per obligation. Pending reasons are joined with "; " and source UUIDs with a
            // single space.
            Add("Resumen obligaciones", new object[] { "Código", "Obligación", "Causado MXN", "Propuesta no aprobada MXN", "Pago revisable MXN", "Exceso / favor sin arrastre", "Estado", "Fórmula", "Pendientes / motivo", "Pago pesos CFF20", "UUIDs" }, result.Obligations.Select(o => new object[] { o.Code, o.Name, o.Calculated, o.PreliminaryPayable, o.ReviewedPayable, o.CreditBalance, o.State, o.Formula, string.Join("; ", o.Pending), o.PaymentPesos, string.Join(" ", o.SourceUuids) }));
            // Identical reason texts are grouped across obligations, so a reason shared by ISR and
            // IVA appears once with "ISR IVA" as its codes, each code listed once. Warnings and
            // flow notices are appended afterwards one row each, without grouping.
            Add("Pendientes", new object[] { "Obligaciones", "Dato / revisión pendiente" }, result.Obligations.SelectMany(o => o.Pending.Select(reason => new{o.Code, reason})).GroupBy(x=>x.reason).Select(g=>new object[]{string.Join(" ", g.Select(x=>x.Code).Distinct()), g.Key})
    .Concat(result.Warnings.Select(w=>new object[]{"Control / alerta", w}))
    .Concat(paper.Notices.Select(w=>new object[]{"Flujo", w})));
            // The session questions are followed by five fixed review rows. The validity row has a
            // null confirmed cell because the session holds no flag for it.
            Add("Perfil y elegibilidad", new object[] { "Código", "Pregunta", "Confirmado", "Soporte" }, s.Questions.Select(q => new object[] { q.Code, q.Question, q.Confirmed, q.Evidence }).Concat(new object[][]{new object[]{"Perfil626","RFC/tipo/vigencia revisados",s.ProfileConfirmed,s.ReviewEvidence}, new object[]{"Vigencia626",s.RegimeFromPeriod+" / "+s.RegimeToPeriod,null,s.ReviewEvidence}, new object[]{"Cobertura","Revisada",s.CoverageReviewed,s.ReviewEvidence}, new object[]{"Acreditamiento IVA","Art5/RMF3.13.18",s.CreditabilityReviewed,s.ReviewEvidence}, new object[]{"Estímulo8%","Requisitos revisados",s.BorderStimulusReviewed,s.ReviewEvidence}}));
            // Captures are split across three tables by their Obligation value. A capture whose
            // Obligation matches none of the three filters appears in no capture table, though it
            // still shows in the traceability table.
            Add("Ingresos y ajustes", new object[] { "Código", "Concepto", "Precargado", "Captura manual", "Ajuste", "Considerado", "Confirmado", "Motivo/soporte", "Fuente", "UUIDs" }, s.Captures.Where(f=>f.Obligation is "ISR" or "Perfil").Select(f => new object[] { f.Code, f.Concept, f.XmlValue, f.ManualValue, f.Adjustment, f.Considered, f.Reviewed, f.Reason, f.Source, string.Join(" ", f.SourceUuids) }));
            Add("Determinación IVA", new object[] { "Código", "Concepto", "Precargado", "Captura manual", "Ajuste", "Considerado", "Confirmado", "Motivo/soporte", "Fuente", "UUIDs" }, s.Captures.Where(f=>f.Obligation=="IVA").Select(f => new object[] { f.Code, f.Concept, f.XmlValue, f.ManualValue, f.Adjustment, f.Considered, f.Reviewed, f.Reason, f.Source, string.Join(" ", f.SourceUuids) }));
            Add("Retenciones y ajustes", new object[] { "Código", "Concepto", "Precargado", "Captura manual", "Ajuste", "Considerado", "Confirmado", "Motivo/soporte", "Fuente", "UUIDs" }, s.Captures.Where(f=>f.Obligation=="SAL"||f.Obligation=="ASIM"||f.Obligation=="IVA_RET"||f.Obligation=="ISR_RET").Select(f => new object[] { f.Code, f.Concept, f.XmlValue, f.ManualValue, f.Adjustment, f.Considered, f.Reviewed, f.Reason, f.Source, string.Join(" ", f.SourceUuids) }));
            // This 13-column header is shared by the income, received and full document tables.
            var headers = new object[]{"UUID","Fecha emisión","Sentido","Tipo","RFC emisor","RFC receptor","Moneda","Subtotal XML","Descuento XML","Total XML","Método pago","Uso CFDI","SHA256"};
            // Only type "I" documents issued by the profile RFC are included. A document whose
            // issuer and receiver are both the profile RFC appears both here and in the received
            // table. Other types appear only in the full document list.
            Add("Ingresos", headers, s.Dossier.Documents.Where(e => e.Document.Type == "I" && e.Document.IssuerRfc == profile.Rfc).Select(e => new object[]{e.Document.Uuid,e.Document.IssuedAt,e.Document.Direction(profile),e.Document.Type,e.Document.IssuerRfc,e.Document.ReceiverRfc,e.Document.Currency,e.Document.Subtotal,e.Document.Discount,e.Document.Total,e.Document.PaymentMethod,e.Document.Usage,e.Sha256}));
            Add("Egresos recibidos", headers, s.Dossier.Documents.Where(e => e.Document.Type == "I" && e.Document.ReceiverRfc == profile.Rfc).Select(e => new object[]{e.Document.Uuid,e.Document.IssuedAt,e.Document.Direction(profile),e.Document.Type,e.Document.IssuerRfc,e.Document.ReceiverRfc,e.Document.Currency,e.Document.Subtotal,e.Document.Discount,e.Document.Total,e.Document.PaymentMethod,e.Document.Usage,e.Sha256}));
            // Only cash rows whose Source starts with "REP" are listed here; the flow table
            // further down shows every cash row.
            Add("Pagos FechaPago", new object[] { "UUID REP", "Pago / clave", "FechaPago", "Periodo", "IdDocumento", "Sentido", "MonedaP", "MonedaDR", "TipoCambioP", "EquivalenciaDR", "Parcialidad", "Saldo anterior DR", "ImpPagado DR", "Saldo insoluto DR", "Pagado MXN documental", "Contraprestación propuesta MXN", "Estado" }, paper.Cash.Where(r=>r.Source.StartsWith("REP")).Select(r => new object[] { r.SourceUuid, r.Key, r.Date, r.Period, r.InvoiceUuid, r.Direction, r.CurrencyP, r.CurrencyDr, r.ExchangeRate, r.Equivalence, r.Installment, r.Previous, r.PaidDr, r.Remaining, r.PaidMxn, r.NetBasisMxn, r.Status }));
            Add("Cruces pagos resumen", new object[] { "Mes FechaPago","Sentido","MonedaDR","MonedaP","Vinculadas","Pendientes","ImpPagado DR vinculado","ImpPagado MXN vinculado","UUIDs" }, ResicoCross.Payments(paper).Select(r => new object[]{r.Period,r.Direction,r.CurrencyDr,r.CurrencyP,r.Linked,r.Pending,r.PaidDr,r.PaidMxn,r.Uuids}));
            Add("Cruces IVA resumen", new object[] { "Mes FechaPago","Sentido","Impuesto","Tipo","Factor","Tasa","Base MXN vinculada","Impuesto MXN vinculado","Pendientes","UUIDs" }, ResicoCross.Taxes(paper).Select(r => new object[]{r.Period,r.Direction,r.Tax,r.Kind,r.Factor,r.Rate,r.BaseMxn,r.AmountMxn,r.Pending,r.Uuids}));
            // Single throws unless exactly one movement shares each cash row's key, so the session
            // must hold one movement per cash key. The considered column shows the manual override
            // when present, otherwise the XML basis.
            Add("Flujo ISR IVA", new object[] { "Clave","UUID fuente","IdDocumento","Periodo","Fecha disponible","Sentido","Fuente","Contraprestación XML propuesta MXN","Corrección manual MXN","Considerado MXN","Naturaleza","Caja revisada","ISR revisado","IVA revisado","Motivo" }, paper.Cash.Select(r=>
{
    var m = s.Movements.Single(m => m.Key == r.Key);
    return new object[]{r.Key,r.SourceUuid,r.InvoiceUuid,r.Period,r.Date,r.Direction,r.Source,r.NetBasisMxn,m.NetBasisOverride,m.NetBasisOverride ?? r.NetBasisMxn,m.Nature,m.CashReviewed,m.IsrReviewed,m.VatReviewed,m.Reason};
}));
            // One row per tax line of each cash row. The last column shows the period only when
            // the row has no exact date, and is empty otherwise.
            Add("IVA detalle", new object[]{"Fuente","UUID","IdDocumento","Sentido","Fecha","Tipo","Impuesto","Factor","Tasa","Base MXN","Importe MXN","Revisión","Periodo sin fecha exacta"}, paper.Cash.SelectMany(r=>r.Taxes.Select(t=>new object[]{r.Source,r.SourceUuid,r.InvoiceUuid,r.Direction,r.Date,t.Kind,t.Tax,t.Factor,t.Rate,t.BaseMxn,t.AmountMxn,r.Status,r.Date is null?r.Period:""})));
            Add("Nómina emitida", new object[]{"UUID","RFC trabajador","Nombre","Número empleado","FechaPago","Gravado","Exento","ISR retenido trabajadores"}, paper.Current.Payroll.Select(n=>new object[]{n.Uuid,n.WorkerRfc,n.WorkerName,n.Number,n.Date,n.Taxable,n.Exempt,n.WithheldIsr}));
            Add("Revisión fuentes", new object[]{"UUID","Incluir","Vigencia","Revisado","Motivo","Fecha pago PUE","Periodo pago PUE","Pago completo PUE","Cambio pago PUE"}, s.SourceDecisions.Select(d=>new object[]{d.Uuid,d.Include,d.Vigence,d.Reviewed,d.Reason,d.PuePaymentDate,d.PuePaymentPeriod,d.FullPuePayment,d.PueExchangeRate}));
            Add("Notas y relaciones", new object[]{"UUID nota","UUID factura","Tratamiento","Periodo","Ingreso previo reconocido","Saldo nunca cobrado","No neteada previamente","Revisado","Motivo"}, s.Notes.Select(n=>new object[]{n.Uuid,n.InvoiceUuid,n.Treatment,n.Period,n.PriorIncomeRecognized,n.NeverCollectedBalance,n.NotAlreadyNetted,n.Reviewed,n.Reason}));
            Add("Inversiones fiscales", new object[]{"UUID activo","Periodo","Deducción fiscal MXN","Revisado","Criterio"}, s.Investments.Select(i=>new object[]{i.AssetUuid,i.Period,i.FiscalDeduction,i.Reviewed,i.Criterion}));
            // One row per capture and source UUID pair, so a capture with no UUIDs contributes no
            // rows.
            Add("Trazabilidad importes", new object[]{"Código de campo","Concepto","UUID fuente"}, s.Captures.SelectMany(f=>f.SourceUuids.Select(id=>new object[]{f.Code,f.Concept,id})));
            Add("Documentos", headers, s.Dossier.Documents.Select(e => new object[]{e.Document.Uuid,e.Document.IssuedAt,e.Document.Direction(profile),e.Document.Type,e.Document.IssuerRfc,e.Document.ReceiverRfc,e.Document.Currency,e.Document.Subtotal,e.Document.Discount,e.Document.Total,e.Document.PaymentMethod,e.Document.Usage,e.Sha256}));
            Add("Importaciones", new object[]{"Archivo","Estado","Detalle","SHA256"}, s.Dossier.Outcomes.Select(o => new object[]{o.FileName,o.Status,o.Detail,o.Hash}));
            // Each history entry becomes a single-cell row.
            Add("Historial local", new object[]{"Evento"}, s.History.Select(h=>new object[]{h}));
            if (s.Flavor == ResicoFlavor.PersonaFisica)
            {
                // The total starts at zero rather than null so that the first month's amount can
                // be added to it.
                var rows = new List<object[]>(); decimal? causedTotal = 0m;
                // The loop runs for months 1 through the profile month. If that month is 0 the
                // loop is skipped and only the sum row, holding 0, is written.
                for (var month = 1; month <= profile.Month; month++)
                {
                    var period = $"{profile.Year}-{month:00}";
                    // Only emitted rows for this period count, and only when their matching
                    // movement's nature is "Actividad RESICO"; Single again requires exactly one
                    // movement per key.
                    var monthRows = paper.Cash.Where(r => r.Period == period && r.Direction == "Emitido" && s.Movements.Single(m => m.Key == r.Key).Nature == "Actividad RESICO").ToArray();
                    // The basis is null if the month has no rows, or if any row has an invalid
                    // link or a null basis. Otherwise rows are summed using each override when one
                    // is set. For example, rows of 10000 and 5000, with an override of 4000 on the
                    // second, give 14000.
                    decimal? basis = monthRows.Length == 0 || monthRows.Any(r => !r.LinkValid || r.NetBasisMxn == null) ? null : monthRows.Sum(r => s.Movements.Single(m => m.Key == r.Key).NetBasisOverride ?? r.NetBasisMxn!.Value);
                    // A negative or missing basis leaves the tax null. Otherwise the PF rule is
                    // applied with 0 as its second argument, and only its Caused amount is kept.
                    var caused = basis is null || basis < 0 ? null : (decimal?)ResicoRules.Pf(basis.Value, 0).Caused;
                    // Once any month is null the running total stays null for every later month.
                    // For example, monthly amounts of 100, null and 50 produce a null total.
                    causedTotal = causedTotal == null || caused == null ? null : causedTotal + caused;
                    rows.Add(new object[]{period, basis, caused, "Informativo por fuente; sin capturas adicionales/ajustes ni aprobación mensual. No declaración anual/tabla113F."});
                }
                // The sum row leaves its basis cell null, and its tax cell is the sum of the
                // monthly amounts rather than a rate applied to an annual basis.
                rows.Add(new object[]{"Suma meses", null, causedTotal, "Suma de tasas mensuales; no volver a aplicar tasa sobre base anual. Si falta un mes, total pendiente."});
                Add("Resumen anual informativo", new object[] { "Periodo", "Base por fuentes MXN", "ISR causado por fuentes MXN", "Alcance" }, rows);
            }
            // AsReadOnly wraps the list rather than copying it, so the snapshot exposes the tables
            // in the order they were added.
            return new ResicoReportSnapshot(profile.Rfc, entity, profile.Period, regime, s.RuleVersion, generated, status, tables.AsReadOnly());
        }
    }
}
