/*
 * Turns an exception into a Spanish message for the user, choosing by exception type and, for I/O
 * errors, by the low 16 bits of HResult. Messages from explained I/O, invalid-data, argument and
 * invalid-operation exceptions are shown as they are. Every other case gets fixed text, so local
 * paths or system wording inside those exceptions never reach the screen.
 */
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// An IOException whose message is already written for the user, so Describe returns it unchanged
/// instead of the generic I/O text.
/// </summary>
internal sealed class ExplainedIOException : System.IO.IOException
{
    public ExplainedIOException(string message) : base(message) { }
}

/// <summary>Maps local failures to actionable user-facing copy without copying raw local text.</summary>
internal static class ImporterFailure
{
    internal const string FielScope = "FIEL: emitidos según la consulta; recibidos solo XML vigentes. Cancelaciones y cobertura total pendientes de comprobar.";

    /// <summary>
    /// The first matching arm wins. The explained, directory and file-not-found cases derive from
    /// IOException, so they have to stay above the HResult arms and the plain IOException arm.
    /// </summary>
    internal static string Describe(Exception error) => error switch
    {
        ExplainedIOException described => described.Message,
        OperationCanceledException => "Operación detenida. Los archivos publicados se conservan; continúa únicamente los pendientes del mismo trabajo.",
        UnauthorizedAccessException => "No se pudo escribir o leer por permisos. Elige una carpeta accesible para esta cuenta; conserva el trabajo actual.",
        DirectoryNotFoundException => "La carpeta ya no está disponible. Comprueba la unidad y el destino antes de continuar los pendientes.",
        FileNotFoundException => "Falta un archivo de origen o del trabajo. Restablece su ubicación; no vuelvas a descargar para reparar una entrega local.",
        IOException when (error.HResult & 0xFFFF) is 32 or 33 => "Un archivo está abierto o bloqueado. Ciérralo y continúa los pendientes; los archivos existentes no se reemplazan.",
        IOException when (error.HResult & 0xFFFF) is 39 or 112 => "No hay espacio disponible en el destino. Libera espacio y continúa el mismo trabajo.",
        HttpRequestException => "No se completó la conexión. Comprueba la red y continúa el trabajo guardado; un envío incierto requiere revisión antes de repetirlo.",
        System.Security.Cryptography.CryptographicException => "No se pudo abrir el registro con esta cuenta Windows. Conserva sus archivos y comprueba cuenta e integridad.",
        InvalidDataException => error.Message,
        ArgumentException => error.Message,
        InvalidOperationException => error.Message,
        System.Xml.XmlException or FormatException or OverflowException => "El archivo contiene datos ilegibles o fuera del alcance. Revisa el original indicado; no se sustituye el faltante por cero.",
        IOException => "No se completó la lectura o escritura. Comprueba carpeta y archivos; las salidas ya publicadas y el lote se conservan.",
        _ => "No se completó la operación. Conserva el trabajo; revisa el estado de conexión, sesión y destino antes de continuar.",
    };
}
