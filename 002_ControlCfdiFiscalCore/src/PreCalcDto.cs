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
    string Sentido,            // Emitido | Recibido | RFC ajeno | Emitido y recibido
    string Tipo,
    DateTime Fecha,
    string Moneda,
    decimal? TipoCambio,       // null si MXN
    decimal Subtotal,
    decimal Descuento,
    decimal? NetoMxn,          // null si el documento se excluye de sumas o no hay tipo de cambio
    string Metodo,
    string Forma,
    string Uso,
    string Estado,             // Excluido con aviso | Integración documental
    string Sha256);

/// <summary>
/// Precalculo IMPUESTO/CONCEPTO + modelo
/// <c>Correcciones.DocumentoImpuesto</c>. Cimiento del libro-por-periodo (CTCC).
///
/// BaseXml/ImporteXml quedan en la Moneda original como evidencia. BaseMxn e ImporteMxn
/// convierten ese Base/Importe del XML a MXN con el tipo de cambio del documento o del pago
/// (entre EquivalenciaDR en REP DR); en concepto y REP DR un renglón Exento lleva ImporteMxn 0.
///
/// CandidatoFlujo es INDEPENDIENTE del signo del importe: la NC por devolucion
/// entra al flujo. Es una marca interna conciliable, NO exportar al CSV.
/// </summary>
public sealed record PreTax(
    string Uuid,
    string IdDocumento,
    string Fuente,             // CFDI concepto n | REP DR | REP P (conciliación)
    string Sentido,
    DateTime Fecha,
    int Pago,
    int Renglon,
    string Impuesto,
    string Tipo,
    string Factor,
    decimal? Tasa,
    string Moneda,             // del documento (normalmente MXN)
    decimal? BaseXml,          // en Moneda original; null si el XML no trae Base
    decimal? ImporteXml,       // en Moneda original; importe del XML tal cual, sin signo por tipo
    decimal? BaseMxn,          // BaseXml por tipo de cambio
    decimal? ImporteMxn,       // ImporteXml por tipo de cambio (Exento: 0, salvo REP P)
    bool CandidatoFlujo,
    bool? CandidatoBancario,   // null en documento (no aplica); se llena al conciliar banco
    string Estado);            // aviso de revisión del renglón
