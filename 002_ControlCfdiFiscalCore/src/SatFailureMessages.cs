/*
 * Maps failure codes to Spanish messages for the user; any code not listed falls back to a generic
 * message that says to keep the history and check the code.
 */
namespace ControlCfdiFiscal.Core;

public static class SatFailureMessages
{
    /// <summary>
    /// Matching is exact and case-sensitive; a null code also reaches the default branch.
    /// </summary>
    public static string Describe(string code) => code switch
    {
        "CANCELADO_POR_USUARIO" => "Consulta detenida por el usuario; no se recibió un resultado completo.",
        "TIEMPO_AGOTADO" => "El SAT no completó la respuesta dentro del tiempo permitido. Puedes intentar más tarde.",
        "ERROR_RED" => "No se pudo completar la conexión. Revisa Internet y vuelve a intentar más tarde.",
        "ERROR_LECTURA" => "La recepción se interrumpió; la respuesta incompleta no se utilizó.",
        "HTTP_NO_EXITOSO" => "El servicio no aceptó la petición o no estuvo disponible; no se determinó el estado fiscal.",
        "RESPUESTA_EXCESIVA" => "La respuesta excedió el límite de seguridad y no se utilizó.",
        "RESPUESTA_INVALIDA" => "La respuesta no pudo interpretarse de forma segura; no se determinó el estado fiscal.",
        _ => "No hay respuesta SAT utilizable. Conserva el historial y revisa el código de fallo.",
    };
}
