/*
 * Builds a read-only arithmetic and review report for one registered IVA allocation, leaving the
 * dossier unchanged. Build finds the allocation among the ledger's views, which validate the
 * dossier first, and passes it to FromValidatedView. That method checks base times rate exactly
 * for each proposed line and for each distinct concept and DR tax path. It then adds review
 * signals chosen from the allocation's state, currency and rate and from its source invoice and
 * REP. Compare, Parts and Format do the arithmetic on decimal mantissas and scales with
 * BigInteger, so no rounding enters any comparison.
 */
using System.Numerics;
namespace ControlCfdiFiscal.Core;

public static class IvaAllocationDiagnostics
    {
    public const string Version = "IVA_DIAGNOSTIC_1";
    /// <summary>
    /// Throws ArgumentException when no view carries the identifier.
    /// </summary>
    public static IvaAllocationDiagnostic Build(Dossier dossier, Guid allocationId)
        {
        ArgumentNullException.ThrowIfNull(dossier);
        var view=IvaAllocationLedger.Views(dossier).SingleOrDefault(x=>x.Record.Id==allocationId)??throw new ArgumentException("Asignación no localizada.");
        return FromValidatedView(dossier,view);
        }
    /// <summary>
    /// Expects a view from a validated dossier: the Single lookups assume each line's candidate key
    /// and both UUIDs resolve to exactly one entry.
    /// </summary>
    internal static IvaAllocationDiagnostic FromValidatedView(Dossier dossier,IvaAllocationView view)
        {
        var record=view.Record;
        var checks=new List<IvaArithmeticCheck>();
        var signals=new List<IvaReviewSignal>();
        var pairs=record.Lines.Select(x=>(Line:x,Candidate:record.Source.Candidates.Single(c=>c.Key==x.CandidateKey))).ToArray();
        foreach(var pair in pairs)
            checks.Add(Compare("Asignación propuesta",pair.Candidate.ConceptTaxPath+" ← "+pair.Candidate.RepTaxPath,pair.Line.ProposedBase,pair.Candidate.Rate,pair.Line.ProposedTax));
        // DistinctBy keeps the first candidate per path, so a concept row reached through several
        // DR rows is checked only once.
        foreach(var candidate in pairs.Select(x=>x.Candidate).DistinctBy(x=>x.ConceptTaxPath))
            checks.Add(Compare("Concepto declarado",candidate.ConceptTaxPath,candidate.ConceptBase,candidate.Rate,candidate.ConceptTax));
        foreach(var candidate in pairs.Select(x=>x.Candidate).DistinctBy(x=>x.RepTaxPath))
            checks.Add(Compare("DR declarado",candidate.RepTaxPath,candidate.RepBase,candidate.Rate,candidate.RepTax));
        // ARIT-DIF is raised when any single check differs from the exact product, however small
        // the difference.
        if(checks.Any(x=>!x.MatchesExactly)) Add("ARIT-DIF","Hay diferencias frente al producto exacto; revisar sin corregir ni rechazar automáticamente el XML.");
        if(record.Source.Currency!="MXN") Add("MON-FISCAL","USD/EUR se conservan en su moneda; faltan regla, fecha y fuente de conversión fiscal.");
        // A rate other than exactly 0 or 0.16, for example 0.08, raises TASA-SUPUESTO.
        if(pairs.Any(x=>x.Candidate.Rate is not (0m or .16m))) Add("TASA-SUPUESTO","La tasa documental requiere comprobar su supuesto específico; no se concede estímulo ni elegibilidad por la tasa.");
        // Document alerts are read only for a current registration; annulled or revision-pending
        // records get HISTORICO, because their stored source may no longer match the dossier.
        if(view.State!=IvaAllocationState.RegistradaSinAprobacionFiscal)
            Add("HISTORICO","Registro anulado o con evidencia cambiada. No evaluar procedencia actual desde esta instantánea.");
        else
            {
            var invoice=dossier.Documents.Single(x=>string.Equals(x.Document.Uuid,record.Source.InvoiceUuid,StringComparison.OrdinalIgnoreCase)).Document;
            var rep=dossier.Documents.Single(x=>string.Equals(x.Document.Uuid,record.Source.RepUuid,StringComparison.OrdinalIgnoreCase)).Document;
            if(invoice.Discount!=0||invoice.Concepts.Any(x=>x.Discount!=0)) Add("AJ-DESCUENTO","Descuento observado: comprobar base neta y distribución; no restarlo de nuevo automáticamente.");
            if(invoice.Taxes.Concat(rep.Taxes).Any(x=>x.Kind.StartsWith("Ret",StringComparison.OrdinalIgnoreCase))) Add("AJ-RETENCION","Retenciones observadas en factura o REP; requieren tratamiento y periodo propios, no neteo automático.");
            if(invoice.Taxes.Concat(rep.Taxes).Any(x=>x.Factor=="Exento")) Add("AJ-EXENTO","Se observan renglones exentos: no equivalen a tasa cero ni están asignados por este registro de Tasa.");
            if(invoice.Complements.Any(x=>x.Contains("ImpuestosLocales",StringComparison.OrdinalIgnoreCase))) Add("AJ-LOCAL","Impuestos locales observados: no se clasifican automáticamente como IVA federal.");
            if(invoice.Relations.Count!=0) Add("AJ-RELACION","La factura declara relaciones CFDI; revisar sus efectos sin aplicar sustitución o compensación automática.");
            // Looks at every document in the dossier, not only the invoice and REP of this
            // allocation.
            if(dossier.Documents.Any(x=>x.Document.Type=="E")) Add("AJ-EGRESOS","Hay egresos en ESTE expediente. Su existencia no prueba relación con esta factura; conciliar devoluciones y ajustes.");
            }
        // The last three signals are added to every allocation, whatever its state.
        Add("ALCANCE","Sólo filas seleccionadas, fuentes de esta asignación y alertas locales; no se revisaron todas las operaciones ni otros expedientes.");
        Add("REVISION",record.Source.Treatment==ProposedFiscalTreatment.IvaAcreditable?"Pendiente comprobar procedencia del acreditamiento, pago, destino/proporción y entero/oportunidad de retenciones aplicables.":"Pendiente comprobar acto, cobro efectivo, base, tasa y ajustes aplicables.");
        Add("COBERTURA","Cobertura mensual, ajustes, saldos y decisión fiscal fundamentada e independiente siguen pendientes; registro v7 no es aprobación.");
        return new IvaAllocationDiagnostic(record.Id,record.SnapshotSha256,view.State,record.Source.Currency,checks.AsReadOnly(),signals.AsReadOnly());
        void Add(string code,string detail)=>signals.Add(new IvaReviewSignal(code,detail));
        }

    /// <summary>
    /// Example: basis 100.50 and rate 0.16 have mantissas 10050 and 16, giving an exact product of
    /// 160800 at scale 4. A tax of 16.08 (1608 at scale 2) becomes 160800 at scale 4, so the
    /// difference is 0 and MatchesExactly is true.
    /// </summary>
    internal static IvaArithmeticCheck Compare(string level,string path,decimal basis,decimal rate,decimal tax)
        {
        var (bm,bs)=Parts(basis);var (rm,rs)=Parts(rate);var (tm,ts)=Parts(tax);
        var exact=bm*rm;var es=bs+rs;var scale=Math.Max(es,ts);
        var difference=tm*BigInteger.Pow(10,scale-ts)-exact*BigInteger.Pow(10,scale-es);
        return new IvaArithmeticCheck(level,path,basis,rate,tax,Format(exact,es),Format(difference,scale),difference.IsZero);
        }

    private static (BigInteger,int) Parts(decimal value)
        {
        var bits=decimal.GetBits(value);
        // Each int is cast to uint before shifting so that sign extension cannot spill into the
        // higher bits of the 96-bit integer.
        BigInteger mantissa=(uint)bits[0]|((BigInteger)(uint)bits[1]<<32)|((BigInteger)(uint)bits[2]<<64);
        // In the flags word, bit 31 holds the sign and bits 16 to 23 hold the scale, a
        // power-of-ten divisor from 0 to 28.
        return ((bits[3]&int.MinValue)!=0?-mantissa:mantissa,(bits[3]>>16)&255);
        }

    private static string Format(BigInteger value,int scale)
        {
        if(value.IsZero)return "0";
        // Padding to scale+1 digits keeps a leading zero: value 5 at scale 3 becomes 0005 and then
        // 0.005.
        var text=BigInteger.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(scale+1,'0');
        // Trims trailing fractional zeros and then a bare point, so 1000 at scale 2 formats as 10.
        if(scale>0)text=(text[..^scale]+"."+text[^scale..]).TrimEnd('0').TrimEnd('.');
        return value.Sign<0?"-"+text:text;
        }
    }
