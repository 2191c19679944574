/*
 * Declares the two covered obligations, three review states and two review extents.
 */
namespace ControlCfdiFiscal.Core;

public enum CoverageObligation
{
    Isr,
    Iva
}

public enum CoverageReviewState
{
    RegistradaSinAprobacionFiscal,
    RequiereNuevaRevision,
    Anulada
}

public enum CoverageReviewExtent
{
    FaltantesDocumentados,
    ReferenciasLocalesRevisadas
}
