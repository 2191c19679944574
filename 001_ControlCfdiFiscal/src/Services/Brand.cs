/*
 * Holds compile-time string constants for the product name, tagline and publisher, kept in one
 * place for the rest of the application.
 */
namespace ControlCfdiFiscal.Services;

static class Brand
{
    internal const string Name = "3D Fiscal";
    internal const string Tagline = "Descarga · Declara · Determina";
    internal const string Publisher = "Mariana Ortiz Velasco";
}
