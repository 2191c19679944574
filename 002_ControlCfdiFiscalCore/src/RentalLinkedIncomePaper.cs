// Snapshot temporal e inmutable de fuentes revisadas cuyo CFDI/REP y captura manual vigente
// existen todavía en este expediente. Es ingreso documental mensual asistido de un inmueble:
// no cubre todos los inmuebles, declaraciones, deducciones comprobadas ni año completo.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ControlCfdiFiscal.Core;
/// <summary>Selecciona las fuentes y produce el estimador mensual de ingreso neto asistido.</summary>
public static class RentalLinkedIncomePaper
{
    /// <summary>
    /// Version is printed in the report. SourceContextVersion is the first property of the JSON
    /// that SourceContextHash hashes, so changing it changes every source hash, and stored
    /// selections then fail Match.
    /// </summary>
    public const string Version="PF_RENTAL_LINKED_SELECTED_INCOME_1";
    public const string SourceContextVersion="PF_RENTAL_LINKED_SOURCE_CONTEXT_1";
    /// <summary>
    /// MaxRows limits both the rows passed to Calculate and the eligible candidates that Build will
    /// return. Going over it throws; nothing is truncated.
    /// </summary>
    public const int MaxRows=100;
    /// <summary>
    /// MaxDocuments caps the dossier's document count in Capacity. Calculate also reuses it as the
    /// maximum length of a row's PropertyReference.
    /// </summary>
    public const int MaxDocuments=200;
    /// <summary>
    /// The limit applies to the sum of OriginalXml byte lengths across all documents, not to each
    /// XML on its own.
    /// </summary>
    public const long MaxXmlBytes=32L*1024*1024;
    /// <summary>
    /// This is the upper bound (10^12) that Money and Amount enforce on every documentary and
    /// reviewed figure.
    /// </summary>
    private static readonly decimal MaxAmount=1000000000000m;
    /// <summary>
    /// Hash covers the full serialized dossier. SourceHash covers the same JSON with exact
    /// open/save audit entries for the period removed. Dossier is the clone deserialized from those
    /// same bytes, so both hashes describe exactly what Build reads.
    /// </summary>
    private sealed record Frozen(Dossier Dossier,string Hash,string SourceHash);
    /// <summary>
    /// Tax is a normalized tax row. Header retentions carry only Amount. Exempt transfers carry
    /// Basis but no Rate or Amount. Rate-based rows carry all three values.
    /// </summary>
    private sealed record Tax(string Kind,string Code,string Factor,decimal? Basis,decimal? Rate,decimal? Amount);
    public static RentalLinkedIncomeSelection Capture(Dossier dossier)
    {
        // Build works on the frozen clone. The live dossier is then rehashed, so a change made
        // during Build throws instead of returning a selection tied to a stale hash.
        var first=Freeze(dossier); var result=Build(first); CheckCurrentHash(dossier,first.Hash); return result;
    }
    internal static T InspectSources<T>(Dossier dossier,Func<Dossier,string,T> inspect)
    {
        // Build runs only so that it throws on invalid sources; its result is discarded. The
        // callback receives the clone and the full hash, and the hash check afterwards ties the
        // callback's result to the same dossier state.
        var first=Freeze(dossier); Build(first); var result=inspect(first.Dossier,first.Hash);
        CheckCurrentHash(dossier,first.Hash); return result;
    }
    public static void ValidateCurrent(Dossier dossier,RentalLinkedIncomeSelection selection)
    { ArgumentNullException.ThrowIfNull(selection); var frozen=Freeze(dossier); Match(selection,frozen); CheckCurrentHash(dossier,frozen.Hash); }
    public static RentalLinkedIncomeResult Calculate(Dossier dossier,RentalLinkedIncomeSelection selection,IReadOnlyList<RentalLinkedIncomeRowInput> rows,decimal reviewedPredial,bool scopeReviewed,bool amountsReviewed,bool predialReviewed,string actor,string reason)
    {
        // The order is: argument checks, then normalization, then freeze and Match, then per-row
        // reconciliation, sums and the ISR engine, then the report, and last the final hash check.
        // Any failure throws, so no partial result is produced.
        ArgumentNullException.ThrowIfNull(selection); ArgumentNullException.ThrowIfNull(rows);
        if(rows.Count<1||rows.Count>MaxRows)throw new ArgumentException("Selecciona de 1 a 100 fuentes; ausencia no es ingreso ni impuesto cero.");
        var selected=rows.ToArray();
        // The null check sits before the Distinct projection, and || short-circuits, so a null row
        // is rejected before DecisionId is read. Repeated DecisionIds are refused so that one link
        // is never counted twice.
        if(selected.Length<1||selected.Length>MaxRows||selected.Any(x=>x==null)||selected.Select(x=>x.DecisionId).Distinct().Count()!=selected.Length)throw new ArgumentException("No se admiten filas vacías ni un vínculo repetido en la selección.");
        if(!scopeReviewed||!amountsReviewed||!predialReviewed)throw new ArgumentException("Revisa expresamente alcance de arrendamiento, cifras y predial antes de estimar las fuentes seleccionadas.");
        // Actor is limited to 128 characters and reason to 500, and both are trimmed. The predial
        // amount must be non-negative, have at most two decimals, and stay within MaxAmount.
        actor=Text(actor,128); reason=Text(reason,500); Money(reviewedPredial);
        var frozen=Freeze(dossier); Match(selection,frozen);
        // Rows are accepted only if their DecisionId belongs to the selection that Match has just
        // confirmed against the rebuilt sources.
        var candidatesById=selection.Candidates.ToDictionary(x=>x.DecisionId);
        var valid=new List<RentalLinkedIncomeRowInput>();
        foreach(var row in selected)
        {
            if(!candidatesById.TryGetValue(row.DecisionId,out var trusted))throw new ArgumentException("La fila no pertenece a los candidatos vigentes del expediente seleccionado.");
            foreach(var amount in new[]{row.IncomeWithoutVat,row.VatTransferred,row.WithheldIsr,row.VatWithheld})Money(amount);
            // Each reviewed figure must equal the candidate's documentary figure, and together
            // they must settle to the collected amount. Example: 10000.00 + 1600.00 − 1000.00 −
            // 1066.67 = 9533.33, which must equal DocumentedAmount. The row confirms the figures
            // and cannot alter them.
            if(row.IncomeWithoutVat!=trusted.InvoiceSubtotal||row.VatTransferred!=trusted.InvoiceVat||row.WithheldIsr!=trusted.InvoiceWithheldIsr||row.VatWithheld!=trusted.InvoiceWithheldVat||row.IncomeWithoutVat+row.VatTransferred-row.WithheldIsr-row.VatWithheld!=trusted.DocumentedAmount)throw new ArgumentException("Las cifras revisadas deben coincidir exactamente con subtotal, impuestos y liquidación documentados; no se ajusta el XML ni se deriva una base del bruto.");
            // The with expression copies the row with a trimmed property reference (at most
            // MaxDocuments characters) and a trimmed single-line reason.
            valid.Add(row with{PropertyReference=Text(row.PropertyReference,MaxDocuments),Reason=Text(row.Reason,500)});
        }
        var income=valid.Sum(x=>x.IncomeWithoutVat);
        var retained=valid.Sum(x=>x.WithheldIsr);
        // The sums are rechecked because up to 100 rows, each valid on its own, can together
        // exceed MaxAmount.
        Money(income); Money(retained);
        // Only the summed subtotal income and the withheld ISR feed the engine. The deduction
        // method is fixed to the optional 35 percent with the reviewed predial, and the
        // transferred and withheld VAT are not passed in.
        var input=new RentalIsrWorkingPaperInput(new AssistedRentalIsrInput(selection.Profile.Year,selection.Profile.Month,"MXN",income,0,retained,true,false),RentalDeductionMethod.Optional35Percent,reviewedPredial,true,true);
        var calculation=RentalIsrWorkingPaper.Calculate(input);
        var statement=Describe(frozen.Dossier,selection,valid,input,calculation,actor,reason);
        // The report is built before this check. If the dossier changed in the meantime, the whole
        // result is discarded by the throw.
        CheckCurrentHash(dossier,frozen.Hash);
        return new RentalLinkedIncomeResult(selection,valid,input,statement);
    }
    public static void Revalidate(Dossier dossier,RentalLinkedIncomeResult result)
    { ArgumentNullException.ThrowIfNull(result); ValidateCurrent(dossier,result.Selection); RentalIsrWorkingPaper.Calculate(result.Input); }
    private static void Capacity(Dossier dossier)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        // A null Documents list and an oversized dossier are both rejected outright.
        if(dossier.Documents==null||dossier.Documents.Count>MaxDocuments)throw new ArgumentException("Este flujo admite como máximo 200 XML por expediente; no procesa parcialmente expedientes mayores.");
        // The checked addition throws OverflowException instead of wrapping. The limit is tested
        // after each document, so the loop stops at the first document that pushes the total past
        // 32 MiB.
        var total=0L; foreach(var entry in dossier.Documents){ if(entry==null||entry.OriginalXml==null||entry.Document==null)throw new ArgumentException("Hay una fuente documental incompleta.");checked{total+=entry.OriginalXml.Length;} if(total>MaxXmlBytes)throw new ArgumentException("El expediente excede 32 MiB de XML; no se genera una selección parcial.");}
        // The identity object is discarded; the call only has to succeed, so an invalid profile
        // fails every freeze, build and hash check.
        RentalTaxpayerIdentity.FromProfile(dossier.Profile);
    }
    private static Frozen Freeze(Dossier dossier)
    {
        // Locking the dossier instance serializes this with other code that locks the same object.
        // Clone and hashes come from one byte array, which is zeroed in finally even when
        // deserialization fails. A JSON null result becomes an ArgumentException.
        ArgumentNullException.ThrowIfNull(dossier); lock(dossier){Capacity(dossier); var bytes=JsonSerializer.SerializeToUtf8Bytes(dossier); try{ var clone=JsonSerializer.Deserialize<Dossier>(bytes)??throw new ArgumentException("Expediente no recuperable para la instantánea."); return new Frozen(clone,Convert.ToHexString(SHA256.HashData(bytes)),SourceContextHash(bytes,clone.Profile.Period)); } finally{CryptographicOperations.ZeroMemory(bytes);}}
    }
    private static string SourceContextHash(byte[] serialized,string period)
    {
        // The serialized dossier is rewritten inside a wrapper object that names
        // SourceContextVersion. Every top-level property is copied verbatim except Audit, whose
        // storage events for the period are dropped. Opening or saving therefore changes Hash but
        // not SourceHash.
        using var document=JsonDocument.Parse(serialized);
        using var output=new MemoryStream();
        try
        {
            using(var writer=new Utf8JsonWriter(output))
            {
                writer.WriteStartObject(); writer.WriteString("SourceContextVersion",SourceContextVersion); writer.WritePropertyName("Dossier"); writer.WriteStartObject();
                foreach(var property in document.RootElement.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    if(property.Name!="Audit"){property.Value.WriteTo(writer);continue;}
                    writer.WriteStartArray();
                    foreach(var entry in property.Value.EnumerateArray())
                        if(!StorageEvent(entry,period))entry.WriteTo(writer);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject(); writer.WriteEndObject();
            }
            // GetBuffer exposes the whole backing array, which may be longer than the written
            // data, so only the first Length bytes are hashed. The writer was disposed, and
            // thereby flushed, when its using block ended.
            return Convert.ToHexString(SHA256.HashData(output.GetBuffer().AsSpan(0,checked((int)output.Length))));
        }
        finally{CryptographicOperations.ZeroMemory(output.GetBuffer().AsSpan(0,checked((int)output.Length)));}
    }
    // No contienen montos, filas, responsable, inmueble, motivo ni secretos; sólo registran abrir/guardar un mismo expediente.
    private static bool StorageEvent(JsonElement entry,string period)
    {
        // Any entry that is not an object, or whose Reference differs from the period, or whose
        // Action or Detail is missing or not a string, is kept in the hash.
        if(entry.ValueKind!=JsonValueKind.Object||!entry.TryGetProperty("Reference",out var reference)||reference.ValueKind!=JsonValueKind.String||reference.GetString()!=period||!entry.TryGetProperty("Action",out var action)||action.ValueKind!=JsonValueKind.String||!entry.TryGetProperty("Detail",out var detail)||detail.ValueKind!=JsonValueKind.String)return false;
        var control=action.GetString();var text=detail.GetString();
        // Only these three exact Action/Detail pairs count as storage events. Any other audit
        // action in the same period still changes the source hash.
        return (control=="Guardar expediente"&&text=="Cifrado con la cuenta actual de Windows.")
            || (control=="Abrir expediente"&&text=="Expediente descifrado localmente.")
            || (control=="Abrir respaldo portable"&&text=="Contenido validado y descifrado localmente; origen conservado.");
    }
    private static void CheckCurrentHash(Dossier dossier,string expected)
    { lock(dossier){Capacity(dossier);var bytes=JsonSerializer.SerializeToUtf8Bytes(dossier);try{if(Convert.ToHexString(SHA256.HashData(bytes))!=expected)throw new ArgumentException("Cambió el expediente, revisión, estatus SAT, evidencia o historial. Retira el resultado y selecciona/revisa nuevamente.");}finally{CryptographicOperations.ZeroMemory(bytes);}}}
    private static void Match(RentalLinkedIncomeSelection selection,Frozen frozen)
    {
        // The profile must compare equal to the frozen clone's profile, in addition to both hashes
        // matching.
        if(selection.ContextSha256!=frozen.Hash||selection.SourceContextSha256!=frozen.SourceHash||selection.Profile!=frozen.Dossier.Profile)throw new ArgumentException("La instantánea ya no corresponde al expediente actual. Selecciona y revisa nuevamente.");
        var rebuilt=Build(frozen);
        // The candidates and notices must match in the same order, and coverage must match through
        // its own SameAs comparison.
        if(!rebuilt.Candidates.SequenceEqual(selection.Candidates)||!rebuilt.Notices.SequenceEqual(selection.Notices)||!rebuilt.Coverage.SameAs(selection.Coverage))throw new ArgumentException("La selección documental no coincide con las fuentes verificadas.");
    }
    private static RentalLinkedIncomeSelection Build(Frozen frozen)
    {
        // UUIDs are compared case-insensitively, so two documents whose UUIDs differ only in
        // letter case count as duplicates.
        var dossier=frozen.Dossier; Capacity(dossier); var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in dossier.Documents)
        {
            // The XML bytes are rehashed and compared with the stored Sha256. Same ignores case
            // because ToHexString produces uppercase hex.
            if(!ids.Add(entry.Document.Uuid)||!Same(Convert.ToHexString(SHA256.HashData(entry.OriginalXml)),entry.Sha256))throw new ArgumentException("UUID duplicado o XML distinto de su huella; no se genera una selección parcial.");
            // The XML is reparsed and compared to the stored Document through their JSON
            // serializations. The three listed parse exceptions become ArgumentException; any
            // other exception type propagates unchanged.
            try{ if(JsonSerializer.Serialize(new CfdiReader().Read(entry.OriginalXml))!=JsonSerializer.Serialize(entry.Document))throw new ArgumentException("La lectura almacenada difiere del XML original. Reabre y revisa el expediente."); }
            catch(Exception error)when(error is System.Xml.XmlException or FormatException or OverflowException){throw new ArgumentException("No se pudo verificar uno de los XML originales; no se omite silenciosamente.",error);}
        }
        // The ledger is validated before the cash-flow summary is built. The summary's item count,
        // pending captures and unsummarized REP relations go into the second notice.
        ManualRepDecisionLedger.Validate(dossier); var snapshot=DocumentaryCashFlowSummary.Build(dossier);
        var notices=new List<string>{"Sólo fuentes seleccionadas: esta instantánea NO acredita cobertura del mes, todos los inmuebles, ausencia de operaciones ni impuesto cero.",$"Cobros/pagos documentales resumidos: {snapshot.Items.Count}; capturas pendientes en el mes: {snapshot.ManualPendingInPeriod}; relaciones REP no resumidas: {snapshot.UnsummarizedRepRelationsInPeriod}. PUE sin REP, faltantes y operaciones sin CFDI no se incorporan.","Alcance: liquidación única completa, un Pago y un documento DR por REP, MXN, IVA explícito tasa 0/16% o exento y retenciones ISR/IVA. Pagos agrupados, parcialidades y ajustes requieren otro alcance."};
        var candidates=new List<RentalLinkedIncomeCandidate>();
        var omitted=new List<RentalIncomeOmittedLink>();
        foreach(var item in snapshot.Items)
        {
            // Candidate throws on the first failed gate. Exceptions of the three listed types turn
            // the item into an omitted link plus a notice instead of aborting the whole build.
            try{candidates.Add(Candidate(dossier,item));}
            catch(Exception error)when(error is ArgumentException or InvalidOperationException or OverflowException)
            {
                omitted.Add(new RentalIncomeOmittedLink(item.DecisionId,item.InvoiceUuid,item.RepUuid,item.Direction,error.Message));
                notices.Add($"No disponible: factura {item.InvoiceUuid}, vínculo {item.DecisionId:D}: {error.Message}");
            }
        }
        // The cap applies after omissions, so more than 100 summary items is acceptable as long as
        // no more than 100 survive as candidates.
        if(candidates.Count>MaxRows)throw new ArgumentException("Hay más de 100 fuentes elegibles; este flujo no devuelve una lista truncada.");
        if(candidates.Count==0)notices.Add("Sin candidatos utilizables. Ausencia NO es ingreso ni impuesto cero.");
        // These are income invoices issued by the profile's RFC. Any of them without a candidate
        // is listed in coverage, sorted. For example, 5 issued invoices and 3 candidates leave 2
        // UUIDs listed.
        var issued=dossier.Documents.Where(x=>x.Document.Type=="I"&&Same(x.Document.IssuerRfc,dossier.Profile.Rfc)).ToArray();
        var represented=candidates.Select(x=>x.InvoiceUuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var coverage=new RentalIncomeSelectionCoverage(dossier.Documents.Count,issued.Length,snapshot.Items.Count,snapshot.ManualPendingInPeriod,snapshot.UnsummarizedRepRelationsInPeriod,issued.Select(x=>x.Document.Uuid).Where(x=>!represented.Contains(x)).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase),omitted);
        return new RentalLinkedIncomeSelection(dossier.Profile,frozen.Hash,frozen.SourceHash,candidates,notices,coverage);
    }
    private static RentalLinkedIncomeCandidate Candidate(Dossier dossier,DocumentaryCashFlowItem item)
    {
        // The item must be a collection in MXN whose payment date falls within the profile's
        // period.
        Require(item.Direction=="Cobro"&&item.Currency=="MXN"&&dossier.Profile.Contains(item.PaymentDate),"Sólo cobros MXN del periodo seleccionado.");
        Require(!item.PendingSatReview,"La factura o REP tiene revisión SAT pendiente.");
        // Single throws InvalidOperationException when the invoice or REP is missing or ambiguous,
        // and Build records that as an omission.
        var invoiceEntry=dossier.Documents.Single(x=>Same(x.Document.Uuid,item.InvoiceUuid)); var paymentEntry=dossier.Documents.Single(x=>Same(x.Document.Uuid,item.RepUuid)); Review(invoiceEntry); Review(paymentEntry); var invoice=invoiceEntry.Document; var payment=paymentEntry.Document;
        // The invoice must be issued by the taxpayer to someone else and settled by REP (PPD). The
        // REP must be type P with currency XXX and must have the same issuer and receiver as the
        // invoice.
        Require(invoice.Type=="I"&&invoice.Currency=="MXN"&&invoice.PaymentMethod=="PPD"&&invoice.IssuerRfc==dossier.Profile.Rfc&&invoice.ReceiverRfc!=dossier.Profile.Rfc&&payment.Type=="P"&&payment.Currency=="XXX"&&payment.IssuerRfc==invoice.IssuerRfc&&payment.ReceiverRfc==invoice.ReceiverRfc,"Tipo, dirección, moneda o método de factura/REP fuera del alcance.");
        Require(invoice.Discount==0&&invoice.Concepts.All(x=>x.Discount==0),"Descuentos requieren otro tratamiento documentado.");
        // Neither document may carry relations, and no document in the dossier may reference
        // either UUID.
        Require(invoice.Relations.Count==0&&payment.Relations.Count==0&&!dossier.Documents.Any(x=>x.Document.Relations.Any(r=>Same(r.Uuid,invoice.Uuid)||Same(r.Uuid,payment.Uuid))),"Hay relaciones CFDI, sustituciones o egresos relacionados por revisar.");
        // The invoice may carry only the stamp complement. The payment may carry the stamp plus
        // exactly one Pagos complement.
        Require(invoice.Complements.All(x=>x=="TimbreFiscalDigital")&&payment.Complements.All(x=>x=="TimbreFiscalDigital"||x=="Pagos")&&payment.Complements.Count(x=>x=="Pagos")==1,"Complementos locales o adicionales fuera del alcance.");
        Require(invoice.ExchangeRate is null or 1m,"Tipo de cambio incompatible con el alcance MXN.");
        // An active evidence is a manual payment for this invoice that has no void. Exactly one
        // may exist, and it must be the item's own evidence.
        var evidences=dossier.ManualPayments.Where(x=>Same(x.InvoiceUuid,invoice.Uuid)&&!dossier.ManualPaymentVoids.Any(v=>v.EvidenceId==x.Id)).ToArray();
        Require(evidences.Length==1&&evidences[0].Id==item.EvidenceId,"Más de una evidencia activa o movimiento ambiguo para la factura.");
        // This counts payment lines for the invoice across every type-P document, so a second REP
        // referencing the same invoice blocks the candidate. The REP itself must contain exactly
        // one payment line.
        var links=dossier.Documents.Where(x=>x.Document.Type=="P").SelectMany(x=>x.Document.Payments).Where(x=>Same(x.InvoiceUuid,invoice.Uuid)).ToArray();
        Require(links.Length==1&&payment.Payments.Count==1,"La factura o REP tiene otras parcialidades, relaciones o pagos agrupados.");
        var link=links[0];
        // Example: with an invoice total of 9533.33, PreviousBalance, Paid, PaymentAmount and
        // item.Amount must all be 9533.33, Remaining must be 0, and the installment must be "1" on
        // both sides.
        Require(link.PaymentNumber==item.PaymentNumber&&link.Installment=="1"&&item.Installment=="1"&&link.InvoiceCurrency=="MXN"&&link.PaymentCurrency=="MXN"&&link.Date.Date==item.PaymentDate&&link.Paid==invoice.Total&&link.PreviousBalance==invoice.Total&&link.Remaining==0&&link.PaymentAmount==invoice.Total&&item.Amount==invoice.Total,"Requiere la primera y única liquidación completa: saldo anterior y pago iguales al total, sin remanente.");
        foreach(var amount in new[]{invoice.Subtotal,invoice.Total,item.Amount})Money(amount);
        // The subtotal must equal the exact sum of the concept amounts, with no rounding
        // tolerance.
        Require(invoice.Subtotal>0&&invoice.Total>0&&invoice.Subtotal==invoice.Concepts.Sum(x=>x.Amount),"Subtotal/total no conciliado o no positivo.");
        // The operator && binds tighter than ?:, so transfers must be tax 002 and retentions must
        // be 001 or 002.
        Require(invoice.Taxes.Concat(payment.Taxes).All(x=>x.Kind=="Traslado"?x.Tax=="002":x.Kind=="Retención"&&x.Tax is "001" or "002"),"Impuesto distinto de IVA trasladado o retención ISR/IVA.");
        var invoiceBreakdown=DocumentaryTaxBreakdown.Build(dossier,invoice.Uuid); var paymentBreakdown=DocumentaryTaxBreakdown.Build(dossier,payment.Uuid);
        var invoiceTaxes=new List<Tax>();
        // Only concept-level blocks are read here. Each must declare ObjetoImp "02", and the bases
        // of its VAT transfers must sum to the concept's Importe; for example, Importe 10000.00
        // needs transfer bases totalling 10000.00.
        foreach(var block in invoiceBreakdown.Blocks.Where(x=>x.ConceptNumber.HasValue))
        {
            Require(Field(block.Fields,"ObjetoImp")=="02","ObjetoImp requiere desglose explícito; ausencia de impuestos no se convierte en cero.");
            var taxes=ReadTaxes(block.Taxes,"",false); var iva=taxes.Where(x=>x.Kind=="Traslado"&&x.Code=="002").ToArray();
            Require(iva.Length!=0&&iva.Sum(x=>x.Basis).GetValueOrDefault()==Amount(Field(block.Fields,"Importe")),"Falta IVA explícito o la base del concepto no coincide con su importe.");
            invoiceTaxes.AddRange(taxes);
        }
        // The header block must exist exactly once, since Single throws otherwise. Its retentions
        // are read with only their amount.
        var header=invoiceBreakdown.Blocks.Single(x=>x.Kind=="Comprobante"); var globalTaxes=ReadTaxes(header.Taxes,"",true);
        // Exempt concept rows are compared only if the header also declares an exempt row;
        // otherwise they are left out of the comparison.
        SameTaxGroups(invoiceTaxes.Where(x=>x.Factor!="Exento"||globalTaxes.Any(t=>t.Factor=="Exento")),globalTaxes,true);
        var federal=invoiceBreakdown.Blocks.SingleOrDefault(x=>x.Kind=="Totales federales declarados");
        // Exempt rows have a null Amount, so GetValueOrDefault makes them add nothing to these
        // sums.
        decimal GlobalTax(string kind,string code)=>globalTaxes.Where(x=>x.Kind==kind&&x.Code==code).Sum(x=>x.Amount.GetValueOrDefault());
        var iva16=GlobalTax("Traslado","002");
        var isr=GlobalTax("Retención","001");
        var retainedIva=GlobalTax("Retención","002");
        foreach(var amount in new[]{iva16,isr,retainedIva})Money(amount);
        // The declared transferred total is required only when a non-exempt transfer exists, and
        // the retained total only when any retention exists. A missing total is accepted only when
        // it is not required and the computed sum is zero.
        Total(federal,"TotalImpuestosTrasladados",iva16,globalTaxes.Any(x=>x.Kind=="Traslado"&&x.Factor!="Exento"));
        // Example: 10000.00 + 1600.00 − 1000.00 − 1066.67 = 9533.33 must equal the invoice Total
        // exactly.
        Total(federal,"TotalImpuestosRetenidos",isr+retainedIva,globalTaxes.Any(x=>x.Kind=="Retención")); Require(invoice.Total==invoice.Subtotal+iva16-isr-retainedIva,"Subtotal más IVA menos retenciones no concilia exactamente con el total cobrado.");
        var doctoRelates=paymentBreakdown.Blocks.Where(x=>x.InvoiceUuid!=null).ToArray(); var paymentNodes=paymentBreakdown.Blocks.Where(x=>x.Kind=="Pago REP (P)").ToArray();
        // The REP breakdown must hold exactly one related-document block and one payment node.
        Require(doctoRelates.Length==1&&paymentNodes.Length==1,"REP ambiguo o agrupado: sólo un Pago y un DR.");
        var doctoRelated=doctoRelates[0];
        // The DR must point to this invoice UUID and to the invoice's stored XML hash. Both its
        // equivalence and the payment node's exchange rate must parse to exactly 1.
        Require(Same(doctoRelated.InvoiceUuid,invoice.Uuid)&&Same(doctoRelated.OriginSha256,invoiceEntry.Sha256)&&doctoRelated.PaymentNumber==item.PaymentNumber&&doctoRelated.Installment=="1"&&doctoRelated.Currency=="MXN"&&Field(doctoRelated.Fields,"ObjetoImpDR")=="02"&&Amount(Field(doctoRelated.Fields,"EquivalenciaDR"))==1&&Amount(Field(paymentNodes[0].Fields,"TipoCambioP"))==1,"Identidad, objeto o equivalencia DR/P no comprobable en MXN.");
        // The DR taxes are read with the "DR" field suffix and compared in non-header mode, so
        // factor, rate, base and amount per group must all match the concepts, exempt rows
        // included.
        SameTaxGroups(invoiceTaxes,ReadTaxes(doctoRelated.Taxes,"DR",false),false);
        // Each of the four reconciliation finding codes must already be present on the REP
        // document.
        foreach(var code in new[]{"PAGO_TOTAL_COINCIDE","PAGO_APLICADO_COINCIDE","PAGO_IMPUESTOS_COINCIDEN","PAGO_TOTALES_IMP_COINCIDEN"})Require(payment.Findings.Any(x=>x.Code==code),"Falta conciliación expresa de Monto, DR/P o Totales REP.");
        return new RentalLinkedIncomeCandidate(item.DecisionId,item.EvidenceId,item.InvoiceUuid,item.RepUuid,item.PaymentNumber,item.Installment,item.PaymentDate,item.Amount,invoice.Subtotal,iva16,isr,retainedIva);
    }
    private static void Review(ImportedDocument entry)
    {
        // A document must be marked reviewed and carry no blocking flag, neither on the entry nor
        // in any of its findings.
        Require(entry.Review==ReviewState.Revisado&&!entry.BlocksReview&&!entry.Document.Findings.Any(x=>x.BlocksReview),"Factura y REP deben estar revisados, sin incidencias bloqueantes.");
        var history=entry.SatHistory;
        // The SAT history must exist and belong to this exact UUID and XML hash, not just to the
        // UUID.
        Require(history!=null&&Same(history.Uuid,entry.Document.Uuid)&&Same(history.XmlSha256,entry.Sha256),"Falta historial SAT de esta identidad XML.");
        // Both the stored assessment and a fresh interpretation of the last stored response must
        // allow automatic use. A missing last response fails the check.
        Require(!SatCalculationPolicy.Evaluate(history!.CurrentAssessment,false).BlockAutomaticUse&&history.LastResponse is {} response&&!SatCalculationPolicy.Evaluate(SatResponseInterpreter.Interpret(response),false).BlockAutomaticUse,"Evidencia SAT pendiente, adversa o inconsistente; no se consulta la red en este flujo.");
    }
    private static Tax[] ReadTaxes(IEnumerable<ObservedTaxDetail> rows,string suffix,bool header)
        =>rows.Select(row=>{var code=Field(row.Fields,"Impuesto"+suffix);var factor=Field(row.Fields,"TipoFactor"+suffix)??"";Require(row.Kind=="Traslado"?code=="002":row.Kind=="Retención"&&code is "001" or "002","Impuesto fuera de alcance.");
            // Header retentions carry only Importe, so no base, factor or rate is required for
            // them.
            if(header&&row.Kind=="Retención")return new Tax(row.Kind,code,"",null,null,Amount(Field(row.Fields,"Importe"+suffix)));
            // All other rows need a parsable, positive base; a missing Base throws inside Amount.
            var basis=Amount(Field(row.Fields,"Base"+suffix));Require(basis>0,"Base documental no positiva.");
            // An exempt row is allowed only for the VAT transfer, and it must omit both rate and
            // Importe.
            if(factor=="Exento"){Require(row.Kind=="Traslado"&&code=="002"&&Field(row.Fields,"TasaOCuota"+suffix)==null&&Field(row.Fields,"Importe"+suffix)==null,"Exento requiere declaración explícita, sin tasa ni importe.");return new Tax(row.Kind,code,factor,basis,null,null);}
            // Other rows must be rate-based, with a rate of at most 1. Transfers may use only 0 or
            // 0.16, and Importe must be present and parsable.
            var rate=Amount(Field(row.Fields,"TasaOCuota"+suffix));Require(factor=="Tasa"&&rate<=1&&(row.Kind!="Traslado"||rate==0||rate==.16m),"Factor o tasa documental fuera del alcance inicial.");return new Tax(row.Kind,code,factor,basis,rate,Amount(Field(row.Fields,"Importe"+suffix)));
        }).ToArray();
    private static void SameTaxGroups(IEnumerable<Tax> expected,IEnumerable<Tax> actual,bool header)
    {
        // The group key is kind, code, factor and invariant-formatted rate, for example
        // "Traslado|002|Tasa|0.16". Header retentions omit factor and rate, giving
        // "Retención|001|".
        Func<Tax,string> key=row=>row.Kind+"|"+row.Code+"|"+(!header||row.Kind!="Retención"?row.Factor+"|"+row.Rate?.ToString("G29",CultureInfo.InvariantCulture):"");
        // Both sides must have the same number of groups. For instance, two concepts with 16
        // percent VAT bases of 5000.00 each form one group matched against a single 10000.00
        // header row.
        var left=expected.GroupBy(key).ToDictionary(x=>x.Key,x=>x.ToArray());var right=actual.GroupBy(key).ToDictionary(x=>x.Key,x=>x.ToArray());Require(left.Count==right.Count,"Los grupos de impuestos concepto/comprobante/DR no coinciden.");
        // Each expected group must match exactly one actual row with equal summed amounts. Bases
        // are compared too, except for header retention groups. Sum ignores null amounts and
        // bases.
        foreach(var pair in left){Require(right.TryGetValue(pair.Key,out var other)&&other.Length==1,"Grupo de impuestos ausente o duplicado en comprobante/DR.");Require(pair.Value.Sum(x=>x.Amount)==other.Sum(x=>x.Amount),"Importes de impuestos concepto/comprobante/DR distintos.");if(!header||pair.Value[0].Kind!="Retención")Require(pair.Value.Sum(x=>x.Basis)==other.Sum(x=>x.Basis),"Bases de impuestos concepto/comprobante/DR distintas.");}
    }
    private static void Total(DocumentaryBreakdownBlock? block,string name,decimal expected,bool required)
    { var field=block==null?null:Field(block.Fields,name);Require(field!=null?Amount(field)==expected:(!required&&expected==0),"Totales federales ausentes o incompatibles con el detalle."); }
    /// <summary>
    /// SingleOrDefault returns null when the field is absent and throws InvalidOperationException
    /// on a duplicate name; inside Candidate, that becomes an omission.
    /// </summary>
    private static string? Field(IReadOnlyList<ObservedXmlField> fields,string name) => fields.SingleOrDefault(x=>x.Name==name)?.Literal;
    private static decimal Amount(string? literal)
    { if(!decimal.TryParse(literal,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var amount)||amount<0||amount>MaxAmount)throw new ArgumentException("Importe documental requerido, legible y dentro del límite técnico; ausente no es cero."); return amount; }
    private static void Money(decimal value)
    { Require(value>=0&&value<=MaxAmount&&decimal.Round(value,2)==value,"Importes MXN no negativos, máximo dos decimales y un billón como límite técnico."); }
    private static string Text(string value,int max)
    {
        // Null, blank, overlong or control-character text is rejected, and newlines count as
        // control characters. The length is checked before trimming.
        Require(!string.IsNullOrWhiteSpace(value)&&value.Length<=max&&!value.Any(char.IsControl),"Responsable, inmueble y motivos son obligatorios, de una línea y dentro del límite.");return value.Trim();
    }
    private static void Require(bool condition,string message) { if(!condition)throw new ArgumentException(message); }
    /// <summary>
    /// Same is used for UUIDs, hashes and RFCs where case should not matter.
    /// </summary>
    private static bool Same(string? left,string? right)=>string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
    private static string Describe(Dossier dossier,RentalLinkedIncomeSelection selection,IReadOnlyList<RentalLinkedIncomeRowInput> rows,RentalIsrWorkingPaperInput input,RentalIsrWorkingPaperResult calculation,string actor,string reason)
    {
        // Every amount is printed with two decimals and invariant culture, so the report is the
        // same on any machine.
        string MoneyText(decimal value)=>value.ToString("0.00",CultureInfo.InvariantCulture);
        var lines=new StringBuilder("ESTIMACIÓN DE FUENTES SELECCIONADAS · ISR ARRENDAMIENTO · BORRADOR PARA REVISIÓN\n");
        lines.AppendLine($"RFC {selection.Profile.Rfc} · {selection.Profile.Period} · MXN · PF arrendamiento mensual fuera de RESICO.");
        lines.AppendLine("NO es total mensual completo ni declaración SAT. No acredita cobertura de todos los ingresos/inmuebles, deducibilidad ni aprobación fiscal independiente. No requiere declaración presentada para elaborar este papel.");
        lines.AppendLine($"Contexto SHA-256 del expediente completo: {selection.ContextSha256}. Observado UTC {selection.ObservedUtc:O}.");
        // The report shows both hashes, so a reader can tell the full-context hash from the source
        // hash that ignores open/save entries.
        lines.AppendLine($"Fuentes SHA-256 para recuperación: {selection.SourceContextSha256} · {SourceContextVersion}. Excluye sólo registros operativos exactos de abrir/guardar; conserva las fuentes y revisiones. No restaura aprobación ni sustituye la revalidación completa antes de exportar.");
        lines.AppendLine($"Revisión DECLARADA por {actor}. Motivo/fundamento: {reason}. Responsable no autenticado por este módulo.");
        lines.AppendLine(RentalIncomeSelectionCoverage.Describe(selection,rows));
        foreach(var row in rows)
        {
            var candidate=selection.Candidates.Single(x=>x.DecisionId==row.DecisionId);
            var invoice=dossier.Documents.Single(x=>Same(x.Document.Uuid,candidate.InvoiceUuid));
            var paymentEntry=dossier.Documents.Single(x=>Same(x.Document.Uuid,candidate.RepUuid));
            // The manual REP decision shares its Id with the row's DecisionId, which supplies the
            // link's own context hash, actor, time and reason.
            var link=dossier.ManualRepDecisions.Single(x=>x.Id==row.DecisionId);
            lines.AppendLine("\nInmueble declarado: "+row.PropertyReference+". Motivo: "+row.Reason+".");
            lines.AppendLine("Factura "+candidate.InvoiceUuid+" · SHA-256 "+invoice.Sha256+"; REP "+candidate.RepUuid+" · SHA-256 "+paymentEntry.Sha256+".");
            lines.AppendLine("Captura "+candidate.EvidenceId.ToString("D")+" · vínculo "+candidate.DecisionId.ToString("D")+" · contexto del vínculo "+link.ContextSha256+" · Pago "+candidate.PaymentNumber+" · parcialidad "+candidate.Installment+" · fecha de cobro "+candidate.PaymentDate.ToString("yyyy-MM-dd")+".");
            lines.AppendLine("Vínculo registrado por "+link.Actor+", UTC "+link.RecordedUtc.ToString("O")+": "+link.Reason+".");
            // Each row's settlement equation is printed with the documentary collected amount as
            // its result.
            lines.AppendLine("Ingreso sin IVA "+MoneyText(row.IncomeWithoutVat)+" + IVA trasladado "+MoneyText(row.VatTransferred)+" − ISR retenido "+MoneyText(row.WithheldIsr)+" − IVA retenido "+MoneyText(row.VatWithheld)+" = cobro documentado "+MoneyText(candidate.DocumentedAmount)+" MXN.");
        }
        var tax=calculation.Tax;
        // The count of eligible candidates is shown next to the count actually selected, so
        // unselected sources stay visible.
        lines.AppendLine("\nFuentes elegibles mostradas: "+selection.Candidates.Count+"; seleccionadas una sola vez: "+rows.Count+". No se suma por separado el REP y su captura manual.");
        lines.AppendLine("Ingreso sin IVA de la selección: "+MoneyText(input.TaxInput.CollectedIncomeWithoutVat)+". Retenciones ISR revisadas de la selección: "+MoneyText(input.TaxInput.ReviewedWithheldIsr)+".");
        // The optional deduction is printed both unrounded to four decimals and rounded to cents.
        lines.AppendLine("Opción 35% expresamente revisada: importe exacto "+calculation.OptionalDeductionExact.ToString("0.0000",CultureInfo.InvariantCulture)+"; a centavos "+MoneyText(calculation.OptionalDeduction)+".");
        lines.AppendLine("Predial MANUAL revisado para esta estimación: "+MoneyText(calculation.Predial)+". Sin vínculo .cfpredial, comprobación de recibos ni reserva entre papeles/copias. No se combina con deducciones comprobadas.");
        lines.AppendLine("Deducciones de la estimación: "+MoneyText(calculation.CalculationInput.ReviewedDeductions)+"; base: "+MoneyText(tax.Basis)+".");
        var bracket=tax.Bracket;
        // The excess is the base minus the bracket's lower limit. When there is no bracket, the
        // report says the selection's base is zero.
        if(bracket!=null)lines.AppendLine("Tramo mensual: límite inferior "+MoneyText(bracket.Lower)+"; cuota fija "+MoneyText(bracket.Fixed)+"; tasa "+bracket.Percent.ToString("0.##",CultureInfo.InvariantCulture)+"%; excedente "+MoneyText(tax.Basis-bracket.Lower)+".");
        else lines.AppendLine("Base de esta selección cero; no demuestra impuesto mensual cero.");
        lines.AppendLine("ISR antes de retenciones: "+MoneyText(tax.GrossIsr)+"; retención aplicada: "+MoneyText(tax.WithholdingApplied)+"; ISR ESTIMADO DE LA SELECCIÓN: "+MoneyText(tax.EstimatedPayable)+".");
        lines.AppendLine("Retenciones no aplicadas "+MoneyText(tax.UnappliedWithholding)+"; deducciones no absorbidas "+MoneyText(tax.UnabsorbedDeductions)+". No administra saldos a favor, devoluciones ni arrastres.");
        // Every notice from Build is repeated here, including each omitted link with its rejection
        // message.
        foreach(var notice in selection.Notices)lines.AppendLine(notice);
        lines.AppendLine("La naturaleza de arrendamiento y el método anual son revisiones declaradas, no inferencias del RFC, PUE, clave de producto o Vigente. La elección debe revisarse para todos los inmuebles/provisionales; este papel no controla otros periodos.");
        lines.AppendLine("IVA trasladado/retenido sólo concilia la liquidación: no determina IVA a pagar/acreditable. No divide bruto por 1.16 ni presupone ISR retenido del 10%. No contempla deducciones comprobadas, anual, trimestre, RESICO, copropiedad, subarrendamiento, fideicomisos, uso propio/gratuito, ajustes ni reglas especiales pendientes.");
        lines.AppendLine("Motor aritmético mensual reutilizado con entradas revisadas de las fuentes seleccionadas; el expediente y sus registros no se modifican. No crea ni aprueba propuestas PF_GENERAL. Este informe no se suma a otras capturas como una operación nueva.");
        lines.AppendLine("Importes a centavos, mitad hacia fuera de cero; no ajuste a pesos del pago SAT. Cambios de fuentes/contexto obligan a retirar y recalcular el resultado; no hay vigilancia continua. Revisión fiscal independiente pendiente antes de usar cifras para presentar.");
        lines.AppendLine("Versiones: "+Version+" / PF-ARRENDAMIENTO-PAPEL-2026-v1 / PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1.");
        lines.AppendLine("LISR 114-116: https://wwwmat.sat.gob.mx/articulo/88425/articulo-114 ; https://wwwmat.sat.gob.mx/articulo/07893/articulo-115 ; https://wwwmat.sat.gob.mx/articulo/53508/articulo-116");
        lines.AppendLine("RLISR 196-197: https://wwwmat.sat.gob.mx/articulo/73439/articulo-196 ; https://wwwmatnp.sat.gob.mx/articulo/61413/articulo-197");
        lines.AppendLine("Tarifa mensual art. 116, Anexo 8 RMF 2026: https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/anexos/Anexo-8-RMF-2026_DOF-28122025.pdf · SHA-256 69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4");
        return lines.ToString();
    }
}
