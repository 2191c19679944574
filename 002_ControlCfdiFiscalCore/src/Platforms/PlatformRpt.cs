/*
 * Builds a report snapshot for a platform working session. It first computes the determination
 * result and records the session. It then assembles an ordered list of named tables, each made of
 * a heading row followed by data rows, from the session's captures, collections, certificates,
 * retention documents, expenses, operators, source decisions, rebased cash and payroll,
 * composition and history. The two classes at the end hold one retention XML document and its
 * per-line details, which feed the two retention tables. Tables appear in the snapshot in the
 * order they are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Platforms;

namespace ControlCfdiFiscal.Core.Platforms;

public static class PlatformReport
{
    /// <summary>
    /// The determination result r is computed once and reused for the obligation summary, the
    /// optional art106 table, the pending list and the snapshot status. The session is passed to
    /// Record before any table is built.
    /// </summary>
    public static PlatformSnapshot Create(PlatformWorkingSession s)
    {
        var r = PlatformDetermination.Calculate(s);
        PlatformState.Record(s);
        var p = s.Profile.Taxpayer;
        var t = new List<Pm601ReportTable>();
        // The local helper wraps the headings as a single row and places it before the data rows
        // with Concat, so the first row of every table is its headings. For example, two headings
        // and three rows give a four-row table.
        void A(string name, object[] headings, IEnumerable<object[]> rows) => t.Add(new(name, new[] { headings }.Concat(rows)));
        // The RMF row is chosen by year: 2026 selects one source document, and any other year
        // falls back to the compiled one.
        A("Portada y alcance", ["Campo", "Información"], [["Módulo", "Plataformas PF625 / ordinario 2025-2026"], ["RFC", p.Rfc], ["Periodo", p.Period], ["Reglas", s.RuleVersion], ["Responsable", s.Profile.Responsible], ["Alcance", "Precarga revisable. XML no confirma vigencia. Sin SAT, declaración, anual, DIOT, ISN/ISH ni tratamiento especial."], ["Datos", "Vacío significa pendiente. XML, captura y ajuste separados. Retención real no se reemplaza por tasa esperada."], ["ISR fuente", "https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf"], ["IVA fuente", "https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf"], ["LIF2026", "https://www.diputados.gob.mx/LeyesBiblio/pdf/LIF_2026.pdf"], ["RMF", p.Year == 2026 ? "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf" : "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf"]]);
        // Emits one row per obligation. Pending items are joined with "; " and source ids with a
        // space, so an empty list yields an empty cell.
        A("Resumen obligaciones", ["Código", "Obligación", "Ruta", "Causado", "Propuesta", "Pago revisable", "Retención satisface", "Exceso informativo", "Pesos CFF20", "Pendientes", "Fuentes"], r.Obligations.Select(o => new object[] { o.Code, o.Name, o.Route, o.Caused, o.PreliminaryPayable, o.ReviewedPayable, o.SatisfiedByRetention, o.ExcessInformative, o.PaymentPesos, string.Join("; ", o.Pending), string.Join(" ", o.SourceIds) }));
        // Dumps every public property of the profile's runtime type through reflection,
        // serialising each value to JSON with the shared options. A new profile property therefore
        // appears here without code changes, and row order follows reflection order.
        A("Perfil y opciones", ["Campo", "Valor"], s.Profile.GetType().GetProperties().Select(prop => new object[] { prop.Name, JsonSerializer.Serialize(prop.GetValue(s.Profile), PlatformState.Options) }));
        A("Capturas y ajustes", ["Código", "Concepto", "XML", "Captura", "Ajuste", "Considerado", "Revisado", "Soporte", "Fuentes"], s.Captures.Select(c => new object[] { c.Code, c.Concept, c.XmlValue, c.ManualValue, c.Adjustment, c.Considered, c.Reviewed, c.Reason, string.Join(" ", c.SourceUuids) }));
        // Considered and the theoretical deposit are computed per collection through PlatformRules
        // rather than read from stored fields. Activity and Channel are rendered as enum text.
        A("Cobros económicos", ["Evento", "Régimen", "Periodo", "Fecha cobro", "Actividad", "Canal", "Bruto XML", "Captura bruto", "Ajuste", "Considerado", "IVA", "ISR real", "IVA retenido real", "Comisión", "IVA comisión", "Depósito", "Depósito teórico", "Solo evidencia", "Evento principal", "UUID", "REP", "Constancia", "Soporte"], s.Collections.Select(c => new object[] { c.CashEventKey, c.Regime, c.ConfirmedPeriod, c.CollectionDate, c.Activity.ToString(), c.Channel.ToString(), c.GrossConsiderationWithoutVat, c.GrossManualOverride, c.GrossAdjustment, PlatformRules.Considered(c), c.OutputVat, c.ActualSufferedIsr, c.ActualSufferedVat, c.FeeWithoutVat, c.FeeVat, c.ReceivedDeposit, PlatformRules.TheoreticalDeposit(c), c.EvidenceOnly, c.PrimaryCashEventKey, c.InvoiceUuid, c.RepUuid, c.RetentionCertificateReference, c.Evidence }));
        // Uses the same collections as the previous table, one row per cash event, to show the VAT
        // base split next to the output VAT.
        A("Bases IVA", ["Evento", "Periodo", "Base16", "Base0", "Exento", "No objeto", "IVA trasladado", "Revisado"], s.Collections.Select(c => new object[] { c.CashEventKey, c.ConfirmedPeriod, c.VatBase16, c.VatBase0, c.VatExemptBasis, c.VatNonObjectBasis, c.OutputVat, c.VatClassificationReviewed }));
        A("Constancias créditos", ["Clave", "Periodo", "ISR real", "IVA real", "Eventos relacionados", "Reconciliado", "Soporte", "SHA256"], s.Certificates.Select(c => new object[] { c.Key, c.FiscalPeriod, c.ActualIsr, c.ActualVat, string.Join(" ", c.CashEventKeys), c.Reconciled, c.Evidence, c.SourceSha256 }));
        // The notices cell lists blocking issues first and then plain notices, all joined with ";
        // ".
        A("Retenciones XML", ["UUID", "RFC emisor", "RFC receptor", "Periodo", "Bruto raíz", "Bruto complemento", "ISR real", "IVA real", "Avisos", "SHA256"], s.RetentionDocuments.Select(d => new object[] { d.Uuid, d.IssuerRfc, d.ReceiverRfc, d.Period, d.GrossRoot, d.GrossComplement, d.WithheldIsr, d.WithheldVat, string.Join("; ", d.BlockingIssues.Concat(d.Notices)), d.Sha256 }));
        // Flattens details across all retention documents, one row per detail prefixed by its
        // parent UUID. OriginalValues is serialised with default JSON options, not the shared
        // ones.
        A("Detalle plataformas XML", ["UUID", "Índice", "Fecha servicio NO cobro", "Tipo", "Subtipo", "Forma pago", "Bruto", "IVA", "Comisión", "Valores originales"], s.RetentionDocuments.SelectMany(d => d.Details.Select(c => new object[] { d.Uuid, c.Index, c.ServiceDate, c.ServiceType, c.SubType, c.PaymentCode, c.Gross, c.OutputVat, c.Fee, JsonSerializer.Serialize(c.OriginalValues) })));
        A("Gastos y comisión", ["Clave", "Periodo", "Fecha pago", "UUID", "Pagado sinIVA", "IVA propuesto", "Comisión", "Revisado", "Soporte"], s.Expenses.Select(c => new object[] { c.Key, c.Period, c.PaymentDate, c.InvoiceUuid, c.PaidWithoutVat, c.ReviewedCreditableVat, c.IsPlatformFee, c.FiscalTreatmentReviewed, c.Evidence }));
        A("Operadores", ["Clave", "Nombre", "RFC", "RFC comunicado", "Cuenta extranjera", "Revisado", "Soporte"], s.Operators.Select(c => new object[] { c.Key, c.Name, c.Rfc, c.TaxpayerRfcCommunicated, c.ForeignDepositAccount, c.Reviewed, c.Evidence }));
        // Retention sources come first, followed by the cash ledger's source decisions, in one
        // combined table.
        A("Fuentes revisión", ["UUID", "Incluir", "Vigencia", "Revisado", "Motivo", "Fecha PUE", "Mes PUE", "PUE completo"], s.RetentionSources.Concat(s.CashLedger.SourceDecisions).Select(c => new object[] { c.Uuid, c.Include, c.Vigence, c.Reviewed, c.Reason, c.PuePaymentDate, c.PuePaymentPeriod, c.FullPuePayment }));
        // Rebase produces a separate result from Calculate. Only cash entries whose Source starts
        // with "REP" are listed as payment rows.
        var paper = PlatformDetermination.Rebase(s); A("Pagos FechaPago", ["UUID REP", "Evento", "FechaPago", "IdDocumento", "MonedaP", "MonedaDR", "TipoCambio", "Equivalencia", "Parcialidad", "Saldo previo", "ImpPagado", "Saldo final", "Base MXN", "Estado"], paper.Cash.Where(c => c.Source.StartsWith("REP")).Select(c => new object[] { c.SourceUuid, c.Key, c.Date, c.InvoiceUuid, c.CurrencyP, c.CurrencyDr, c.ExchangeRate, c.Equivalence, c.Installment, c.Previous, c.PaidDr, c.Remaining, c.NetBasisMxn, c.Status }));
        // Payroll rows come from the rebased current period. CFDI rows come from the ledger
        // dossier, with the hash taken from each dossier entry rather than from the document.
        A("Nómina emitida", ["UUID", "RFC trabajador", "Nombre", "FechaPago", "Gravado", "Exento", "ISR trabajador"], paper.Current.Payroll.Select(n => new object[] { n.Uuid, n.WorkerRfc, n.WorkerName, n.Date, n.Taxable, n.Exempt, n.WithheldIsr })); A("Documentos CFDI", ["UUID", "Fecha", "Emisor", "Receptor", "Tipo", "Moneda", "Subtotal", "Total", "SHA256"], s.CashLedger.Dossier.Documents.Select(e => new object[] { e.Document.Uuid, e.Document.IssuedAt, e.Document.IssuerRfc, e.Document.ReceiverRfc, e.Document.Type, e.Document.Currency, e.Document.Subtotal, e.Document.Total, e.Sha256 }));
        A("Composición única", ["Clave", "Impuesto", "Ruta", "Obligación", "Revisado", "Soporte"], s.Composition.Select(c => new object[] { c.ComponentKey, c.Tax.ToString(), c.Route.ToString(), c.OwnerObligationKey, c.Reviewed, c.Evidence }));
        // This table is added only when a mixed arithmetic result exists. Bracket fields use null
        // propagation, so a missing bracket leaves those three cells empty instead of throwing.
        // The tariff source and hash are looked up by the taxpayer's year.
        var arith = r.MixedArithmetic; if (arith is not null) A("ISR único art106", ["Campo", "Importe"], [["Ingresos612+625", arith.Income], ["Deducciones612+625", arith.Deductions], ["PTU", arith.Ptu], ["Pérdida inicial", arith.OpeningLoss], ["Pérdida aplicada", arith.LossApplied], ["Base decimal", arith.RawBasis], ["Base tarifa", arith.TariffBasis], ["Límite inferior", arith.Bracket?.Lower], ["Cuota fija", arith.Bracket?.Fixed], ["Porcentaje", arith.Bracket?.Percent], ["Causado", arith.Caused], ["Retenciones acumuladas", arith.Withholding], ["Pagos previos reales", arith.PreviousActual], ["Propuesta", arith.Payable], ["Fuente tarifa", Pf612Rules.Source(p.Year)], ["SHA256 PDF", Pf612Rules.SourceHash(p.Year)]]);
        // Each obligation's pending items are tagged with its code. Determination warnings and
        // then import notices follow, all tagged "Control".
        A("Pendientes", ["Obligación", "Pendiente"], r.Obligations.SelectMany(o => o.Pending.Select(e => new object[] { o.Code, e })).Concat(r.Warnings.Concat(s.ImportNotices).Select(e => new object[] { "Control", e })));
        A("Historial local", ["Evento"], s.History.Select(e => new object[] { e }));
        // The status text is the draft label while TotalReviewed is null and the user-reviewed
        // label otherwise. The timestamp is UTC at creation, and the table list is handed over as
        // a read-only wrapper.
        return new(p.Rfc, "Contribuyente " + p.Rfc, p.Period, "Plataformas PF625", s.RuleVersion, DateTimeOffset.UtcNow, r.TotalReviewed is null ? "BORRADOR / pendientes" : "REVISADO POR USUARIO / sin aprobación SAT", PlatformState.Fingerprint(s), r, PlatformState.Inputs(s), t.AsReadOnly());
    }
}
/// <summary>
/// Holds one retention XML file: the original bytes, its SHA256 text, identity fields, nullable
/// amounts and the issues found. Strings and lists start empty, so the report's joins and Concat
/// calls never meet null.
/// </summary>
public sealed class PlatformRetentionDocument
{
    public string FileName { get; set; } = ""; public byte[] OriginalXml { get; set; } = []; public string Sha256 { get; set; } = ""; public string Uuid { get; set; } = ""; public string IssuerRfc { get; set; } = ""; public string ReceiverRfc { get; set; } = ""; public string Folio { get; set; } = ""; public string Period { get; set; } = "";
    public string Version { get; set; } = ""; public string StandardReference { get; set; } = "";
    /// <summary>
    /// Details holds the per-line entries that the detail table flattens under this document's
    /// UUID.
    /// </summary>
    public decimal? GrossRoot { get; set; } public decimal? GrossComplement { get; set; } public decimal? OutputVat { get; set; } public decimal? WithheldIsr { get; set; } public decimal? WithheldVat { get; set; } public decimal? PlatformFee { get; set; } public List<PlatformRetentionDetail> Details { get; set; } = [];
    /// <summary>
    /// Blocking issues and notices are stored separately but shown merged in the report's notices
    /// column.
    /// </summary>
    public List<string> BlockingIssues { get; set; } = []; public List<string> Notices { get; set; } = [];
}

/// <summary>
/// Describes one line of a retention document. Its date is the service date, and the report heading
/// marks it as not a collection date.
/// </summary>
public sealed class PlatformRetentionDetail
{
    public int Index { get; set; }
    public DateTime? ServiceDate { get; set; }
    public string ServiceType { get; set; } = ""; public string SubType { get; set; } = ""; public string PaymentCode { get; set; } = "";
    public decimal? Gross { get; set; } public decimal? OutputVat { get; set; } public decimal? Fee { get; set; } public decimal? VatBase16 { get; set; } public decimal? VatBase0 { get; set; } public decimal? VatExempt { get; set; }
    /// <summary>
    /// Keeps the raw attribute values by name, and the report serialises the whole dictionary into
    /// a single cell.
    /// </summary>
    public Dictionary<string, string> OriginalValues { get; set; } = [];
}
