namespace ControlCfdiFiscal.Core;

/// <summary>
/// Precalculo DOCUMENTO + modelo <c>Correcciones.Documento</c>.
/// Un registro por CFDI del periodo. No consume otros precalculos.
/// Conversion a MXN SOLO en ingresos/gastos: neto = total * TipoCambio.
/// NUNCA convertir PUE ni liquidacion de nomina (el sueldo sigue en MXN).
/// </summary>
public sealed record PreDocument(
    string Uuid,
    string Archivo,
    string Sentido,            // Ingreso | Gasto | Pago | Nomina
    string Tipo,
    DateTime Fecha,
    string Moneda,
    decimal? TipoCambio,       // null si MXN
    decimal Subtotal,
    decimal Descuento,
    decimal? NetoMxn,          // null en Pago/Nomina
    string Metodo,
    string Forma,
    string Uso,
    string Estado,             // Vigente | Cancelado
    string Sha256);

/// <summary>
/// Precalculo IMPUESTO/CONCEPTO + modelo
/// <c>Correcciones.DocumentoImpuesto</c>. Cimiento del libro-por-periodo (CTCC).
///
/// Decision tributaria (no la del programador): el traslado/retencion se distribuye
/// a MXN prorrateandolo contra el NetoMxn del documento (recalculo PROPIO con 2
/// decimales), NO convirtiendo el Base/Importe del XML (que queda en Moneda
/// original, congelado como evidencia). Es la unica interpretacion consistente con
/// la conversion total*TC de los ingresos y reconcilia documento vs libro al peso
/// (diagnostico DOC-IMP). Por eso: BaseMxn = NetoMxn*BaseXml/Subtotal y
/// ImporteMxn = NetoMxn*ImporteXml/Subtotal (en MXN). En CANCELADO se anulan -> null.
///
/// CandidatoFlujo es INDEPENDIENTE del signo del importe: la NC por devolucion
/// entra al flujo. Es una marca interna conciliable, NO exportar al CSV.
/// </summary>
public sealed record PreTax(
    string Uuid,
    string IdDocumento,
    string Fuente,             // documento | cfdi_pago
    string Sentido,
    DateTime Fecha,
    int Pago,
    int Renglon,
    string Impuesto,
    string Tipo,
    string Factor,
    decimal? Tasa,
    string Moneda,             // del documento (normalmente MXN)
    decimal? BaseXml,          // en Moneda original; null si DocCancelado
    decimal? ImporteXml,       // en Moneda original; algebraico: + traslado / - retencion
    decimal? BaseMxn,          // recalculo propio por prorrateo vs NetoMxn; null si cancelado
    decimal? ImporteMxn,       // recalculo propio MXN, con signo; null si cancelado
    bool CandidatoFlujo,
    bool? CandidatoBancario,   // null en documento (no aplica); se llena al conciliar banco
    string Estado);            // Vigente | Cancelado
