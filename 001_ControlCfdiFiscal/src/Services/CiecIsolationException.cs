/*
 * Exception with a fixed user message, thrown when WebView2 configuration overrides the required
 * private data folder.
 */
namespace ControlCfdiFiscal.Services;

internal sealed class CiecIsolationException : InvalidOperationException
{
    internal CiecIsolationException() : base(
        "La configuración de WebView2 sustituye la carpeta privada requerida. " +
        "No se abrió la sesión SAT. Revisa esa configuración antes de usar CIEC.")
    {
    }
}
