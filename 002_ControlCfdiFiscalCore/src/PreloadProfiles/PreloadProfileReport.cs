/*
 * Flattens a preload calculation into named tables of cell rows and writes them to a spreadsheet
 * file. Build takes a paper, a year capture and a result that share one context. It assembles a
 * summary, calculation details, cash flows, CFDI documents, platform withholdings, manual
 * captures, adjustments, balances, warnings and rule sources. Most tables come from Rows, which
 * reflects public properties into a header row plus value rows, with each value normalized by
 * Cell. Save then exports the snapshot through a temporary file that replaces the target only
 * after the export finishes.
 */
using System.Collections;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadProfileReport
{
    /// <summary>
    /// Turns a property value into a spreadsheet-friendly cell. Plain numbers, strings and booleans
    /// pass through unchanged. Dates, Guids and enums become text. String sequences are joined with
    /// "; ". Anything else is JSON-serialized, so nested objects still show up as one readable
    /// cell.
    /// </summary>
    static object? Cell(object? value)=>value switch
    {
        null => null,
        DateTime x => x.ToString("yyyy-MM-dd HH:mm:ss"),
        DateTimeOffset x => x.ToString("O"),
        Guid x => x.ToString(),
        string or decimal or int or long or double or bool => value,
        Enum x => x.ToString(),
        IEnumerable<string> x => string.Join("; ", x),
        _ => JsonSerializer.Serialize(value)
    };
    /// <summary>
    /// Row zero holds the property names and each later row holds one item's values in the same
    /// column order. An empty sequence therefore still gives a header-only table. Because T is
    /// inferred, anonymous projections passed in by Build also get their own columns.
    /// </summary>
    static object?[][] Rows<T>(IEnumerable<T> items)
    {
        // These four property names are dropped wherever they appear, so bulky or nested members
        // never become columns in any table.
        var props=typeof(T).GetProperties(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance).Where(p=>p.Name is not "OriginalXml" and not "Dossier" and not "Cash" and not "Retentions").ToArray();
        var rows=new List<object?[]>{props.Select(p=>(object?)p.Name).ToArray()};
        // Each cell is produced by reflection plus Cell.
        rows.AddRange(items.Select(i=>props.Select(p=>Cell(p.GetValue(i))).ToArray()));
        return rows.ToArray();
    }
    /// <summary>
    /// Also builds several tables by hand with explicit header rows, where the shape does not match
    /// one object per row.
    /// </summary>
    public static PreloadSnapshot Build(PreloadPaper p, PreloadYearCapture capture, PreloadResult result)
    {
        // The result must come from the same context as the paper. Otherwise an ArgumentException
        // stops the report before any table is built.
        if(result.Context!=p.Context)throw new ArgumentException("Resultado/contexto distinto.");
        // Only the taxpayer's current month's capture period drives the mode labels and the
        // adjustment states below.
        var context=p.Context; var period=capture.Period(context.Taxpayer.Month);
        // The first row is the column header. The ISR mode's origin uses IsrModeOrigin when it is
        // non-empty and falls back to the period's general ModeOrigin.
        var summary=new List<object?[]>{new object?[]{"Concepto","Importe / dato","Origen","UUID / soporte"},
 new object?[]{"RFC",context.Taxpayer.Rfc,"Contexto usuario",null},
 new object?[]{"Perfil / régimen",PreloadContext.Label(context.Profile)+" / "+context.Regime,"No acredita pertenencia",null},
 new object?[]{"Periodo ISR",result.IsrPeriod,"Reglas específicas del perfil",null},
 new object?[]{"Periodo IVA",result.VatPeriod,"IVA separado del ISR",null},
 new object?[]{"Modo ISR",period.IsXml("ISR")?"XML con supuestos visibles":"Manual",period.IsrModeOrigin.Length>0?period.IsrModeOrigin:period.ModeOrigin,null},
 new object?[]{"Total tres conceptos",result.ThreeConceptTotal,"Suma preliminar; puede incluir 0 supuestos sin fuentes. IVA proveedor y otras obligaciones separados",null},
 new object?[]{"Estado","Precarga revisable; no lista para declarar","Fuentes desconocidas preservadas; 0 supuestos solo en estimación XML etiquetada. No revisión fiscal ni coincidencia SAT garantizada",null}};
        // The VAT mode is checked on its own with "IVA", so ISR and VAT can show different modes
        // for the same period.
        summary.Add(new object?[]{"Modo IVA",period.IsXml("IVA")?"XML con supuestos":"Manual","Modo independiente; capturas conservadas",null});
        // Each concept expands into six summary rows. Pending items and assumptions are shown as
        // text, not as zero amounts, so missing data is not mistaken for a real zero.
        foreach(var c in result.Concepts){summary.Add(new object?[]{c.Name,c.Payable,c.State,string.Join(" ",c.Uuids)});
 summary.Add(new object?[]{c.Name+" causado",c.Caused,c.Formula,null});
 summary.Add(new object?[]{c.Name+" saldo/exceso separado",c.Favor,"No compensación/arrastre automático",null});
 // The rounding rule here is only a label; the amount itself is whatever PaymentPesos already
 // holds.
 summary.Add(new object?[]{c.Name+" pesos art.20 CFF",c.PaymentPesos,"1–50 centavos abajo; 51–99 arriba; estimación",null});
 summary.Add(new object?[]{c.Name+" pendientes",string.Join("; ",c.Pending),"Faltantes reales, no cero",null});
 summary.Add(new object?[]{c.Name+" supuestos",string.Join("; ",c.Assumptions),"Supuesto ≠ dato XML ni pago efectivo",null});}
        // Periods are ordered by month key and labeled year plus two-digit month, so key 3 gives
        // "Y-03". The origin column says default field, then not applicable, then manual capture,
        // in that order of precedence. A field is marked as kept but not applied when its period
        // is in XML mode for that field's concept, except the Evidence field. Each period's
        // choices follow its fields, and every row repeats that period's Evidence value as its
        // support.
        var capturedRows=capture.Periods.OrderBy(x=>x.Key).SelectMany(x=>x.Value.Fields.Select(f=>new object?[]{$"{capture.Year}-{x.Key:00}",f.Key,f.Value,x.Value.DefaultFields.Contains(f.Key)?"Cero adicional supuesto":x.Value.NoApply.Contains(f.Key)?"No aplica declarado":"Captura manual",x.Value.IsXml(PreloadCaptureWorkflow.FieldConcept(f.Key))&&f.Key is not "Evidence"?"Conservado; reemplazos/ajustes no aplicados por modo XML":"Valor del modo manual",x.Value.Fields.GetValueOrDefault("Evidence","")})
            .Concat(x.Value.Choices.Select(f=>new object?[]{$"{capture.Year}-{x.Key:00}",f.Key,f.Value,"Elección expresa","Configuración fiscal",x.Value.Fields.GetValueOrDefault("Evidence","")}))).ToArray();
        // Only findings that block review are listed under validations; other findings are left
        // out.
        var producedDocuments=p.Dossier.Documents.Select(e=>new{e.Document.Uuid,e.FileName,Direction=e.Document.Direction(context.Taxpayer),e.Document.Type,e.Document.IssuedAt,e.Document.IssuerRfc,e.Document.ReceiverRfc,e.Document.Currency,e.Document.ExchangeRate,e.Document.Subtotal,e.Document.Discount,e.Document.Total,e.Document.PaymentMethod,e.Document.PaymentForm,e.Document.Usage,e.Sha256,Retenciones="Documento conservado; vigencia/cancelación no consultadas",Validaciones=string.Join("; ",e.Findings.Where(f=>f.BlocksReview).Select(f=>f.Message))}).ToArray();
        // Table order here is the sheet order passed to the exporter.
        var tables=new List<Pm601ReportTable>{
            new("Resumen",summary), new("Detalle calculo",Rows(result.Metrics)),
            new("Ingresos cobrados",Rows(p.Cash.Where(c=>c.Direction=="Emitido"))),new("Gastos recibidos",Rows(p.Cash.Where(c=>c.Direction=="Recibido"))),
            new("IVA bases y retenciones",Rows(p.Cash.SelectMany(c=>c.Taxes.Select(t=>new{CFDI=c.SourceUuid,RepID=c.InvoiceUuid,Periodo=c.Period,c.Direction,Fuente=c.Source,Impuesto=t.Kind,t.Code,t.Factor,t.Rate,t.Basis,t.Amount,VinculoValido=c.LinkValid,IvaCompleto=c.VatComplete,GastoCandidato=c.ExpenseCandidate,Estado=c.Status})))),
            new("Pagos FechaPago DR",Rows(p.Cash.Where(c=>c.Source.StartsWith("REP",StringComparison.Ordinal)))),new("Nomina trabajadores",Rows(p.Payroll)),
            new("Documentos CFDI",Rows(producedDocuments)),
            new("Notas y relaciones",new List<object[]>{new object[]{"UUID nota","Tipo relación","UUID original","Criterio"}}.Concat(p.Dossier.Documents.Where(e=>e.Document.Type=="E").SelectMany(e=>e.Document.Relations.Count==0?new[]{new object[]{e.Document.Uuid,null!,null!,"Sin relación; conciliación requerida"}}:e.Document.Relations.Select(r=>new object[]{e.Document.Uuid,r.RelationType,r.Uuid,"No resta automática; ajustar una vez con soporte"}))).ToArray()),
            new("Retenciones plataformas",Rows(p.Retentions.Select(r=>new{CFDI=r.Document.Uuid,Archivo=r.Document.FileName,Version=r.Document.Version,Periodo=r.Document.Period,PlataformaRFC=r.Document.IssuerRfc,Emisor=r.Document.ReceiverRfc,PrincipalRaiz=r.Document.GrossRoot,Complemento=r.Document.GrossComplement,IvaFactura=r.Document.OutputVat,IsrRetenido=r.Document.WithheldIsr,IvaRetenido=r.Document.WithheldVat,Comision=r.Document.PlatformFee,SHA256=r.Document.Sha256,Bloqueos=string.Join("; ",r.Document.BlockingIssues),Avisos=string.Join("; ",r.Document.Notices)}))),
            new("Servicios plataformas",Rows(p.Retentions.SelectMany(r=>r.Document.Details.Select(d=>new
            {
                UuidRetencion=r.Document.Uuid,
                PeriodoRetencion=r.Document.Period,
                Servicio=d.Index,
                FechaServicio=d.ServiceDate,
                d.ServiceType,d.SubType,d.PaymentCode,d.Gross,d.OutputVat,d.Fee,d.VatBase16,d.VatBase0,d.VatExempt,
                OriginalValues=JsonSerializer.Serialize(d.OriginalValues)
            })))),
            new("Impuestos retenciones",Rows(p.Retentions.SelectMany(r=>r.Taxes.Select(t=>new{CFDI=r.Document.Uuid,Periodo=r.Document.Period,Impuesto=t.Code,Codigo=t.RawCode,Base=t.Basis,Monto=t.Amount,TipoPago=t.PaymentType})))),
            new("Capturas",new List<object?[]>{new object?[]{"Periodo","Campo","Valor conservado","Origen","Aplicación","Soporte"}}.Concat(capturedRows).ToArray()),
            new("Ajustes manuales",new List<object[]>{new object[]{"Id","Mes","Concepto","Importe firmado","Motivo","Soporte","Fecha","Estado"}}.Concat(capture.Adjustments.Select(a=>new object[]{a.Id.ToString(),a.Month,a.Concept,a.Amount,a.Reason,a.Support,a.At.ToString("O"),capture.Voids.Any(v=>v.Id==a.Id)?"Anulado; original conservado":period.IsXml(a.Concept=="IVA"?"IVA":"ISR")?"Activo conservado, no usado por modo XML":"Activo"})).ToArray()),
            new("Anulaciones ajustes",Rows(capture.Voids)), new("Cobertura meses",Rows(p.Coverage(1,context.Taxpayer.Month))),
            new("Decisiones fuentes",Rows(capture.SourceDecisions)),
            new("Saldos IVA declarados",Rows(capture.VatCredits.Select(v=>new{v.Id,v.OriginPeriod,v.DeclaredAmount,v.PreviouslyApplied,v.RefundRequested,v.Support,Applications=JsonSerializer.Serialize(v.Applications),Pendiente=v.DeclaredAmount-v.PreviouslyApplied-v.Applications.Sum(a=>a.Amount),OwnerRfc=capture.VatOwnerKey}))),
            new("Excesos renta ejercicio",Rows(capture.RentalExcess.Select(v=>new{v.Id,v.OriginPeriod,v.Amount,v.Support,Applications=JsonSerializer.Serialize(v.Applications),Pendiente=v.Amount-v.Applications.Sum(a=>a.Amount)}))),
            new("Historial capturas",Rows(capture.History)),
            new("Avisos fuentes",Rows(p.Issues)),
            new("Avisos calculo",new List<object[]>{new object[]{"Aviso"}}.Concat(result.Warnings.Select(w=>new object[]{w})).ToArray()),
            new("Importaciones",Rows(p.Dossier.Outcomes)),
            new("Reglas y fuentes",new object[][]{new object[]{"Regla / alcance","Fuente / dato"},new object[]{"Versión",result.Rules},new object[]{"LISR","https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf"},new object[]{"LIVA","https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf"},new object[]{"RMF ejercicio",context.Taxpayer.Year==2025?"https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf":"https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf"},new object[]{"Tarifas publicadas",ControlCfdiFiscal.Core.PfGeneral.Pf612Rules.Source(context.Taxpayer.Year)},new object[]{"SHA PDF fuente tarifas",ControlCfdiFiscal.Core.PfGeneral.Pf612Rules.SourceHash(context.Taxpayer.Year)},new object[]{"LIF2026 tasas plataformas","https://dof.gob.mx/nota_detalle.php?codigo=5772357&fecha=07/11/2025"},new object[]{"IVA único RFC","Responsable: "+capture.VatOwnerKey+"; coexisten regímenes requiere consolidación manual completa"},new object[]{"Huella XML + decisiones",p.Fingerprint},new object[]{"Límites","Ordinario 2025/2026; activos, operaciones especiales y plataformas mixtas pendientes cuando falta clasificación. Sin SAT, declaración, sellos ni cobertura completa."}})
        };
        // The snapshot is stamped with the current UTC time, so two builds from identical inputs
        // differ in their timestamp.
        return new PreloadSnapshot(context.Taxpayer.Rfc,context.Key,context.Taxpayer.Year,context.Taxpayer.Month,p.Fingerprint,DateTimeOffset.UtcNow,tables);
    }
    public static void Save(string path,PreloadSnapshot snapshot)
    {
        // The temporary file sits in the target's own directory under a random name. This keeps
        // the final move on the same volume and avoids name clashes.
        var full=Path.GetFullPath(path);var temp=Path.Combine(Path.GetDirectoryName(full)!,".precarga-perfiles-"+Guid.NewGuid().ToString("N")+".tmp");
        // CreateNew fails if the temporary name already exists. The stream is closed before the
        // move, and the move overwrites any existing target. If the export throws, the finally
        // block deletes the partial temporary file and the target is left untouched.
        try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ExcelExporter.ExportPreloadProfiles(output,snapshot);}File.Move(temp,full,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
