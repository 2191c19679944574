/*
 * Declares five RFC shapes for a certificate and six outcomes of matching its RFC.
 */
namespace ControlCfdiFiscal.Core;

public enum CertificateRfcShape
{
    Simple,
    Compound,
    Absent,
    Ambiguous,
    Unsupported
}

public enum CertificateRfcMatch
{
    Coincide,
    Distinto,
    Ausente,
    Ambiguo,
    NoCompatible,
    CompuestoRequiereValidacion
}
