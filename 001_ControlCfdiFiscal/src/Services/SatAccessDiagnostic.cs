using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Turns a failure code of the SAT transport into text for the user. Only codes are read; free text
/// from a response never reaches the description or the trace.
/// </summary>
internal static class SatAccessDiagnostic
{
    /// <summary>
    /// Keeps a code of 1–64 uppercase letters, digits or underscores as it is; anything else
    /// becomes FALLO_NO_CLASIFICADO.
    /// </summary>
    internal static string Normalize(string? code) =>
        code is not null && Regex.IsMatch(code, "\\A[A-Z0-9_]{1,64}\\z", RegexOptions.CultureInvariant) ? code : "FALLO_NO_CLASIFICADO";

    internal static string Describe(string? code) => code switch
    {
        null => "La conexión con el SAT no se completó; no se envió ninguna solicitud.",
        "AUTENTICACION_RECHAZADA" => "El SAT rechazó la autenticación (401/403). Revisa que la e.firma esté vigente y corresponda al RFC.",
        "AUTENTICACION_NO_DISPONIBLE" => "No se obtuvo autenticación del SAT; no se envió la solicitud.",
        "MENSAJE_FUERA_DE_VIGENCIA" or "AUTENTICACION_FUERA_DE_VIGENCIA" or "AUTENTICACION_RESPUESTA_ADELANTADA"
            or "AUTENTICACION_RESPUESTA_EXPIRADA" or "AUTENTICACION_VIGENCIA_INSUFICIENTE"
            => "La vigencia de la autenticación no es utilizable; revisa la fecha y hora de este equipo y vuelve a intentar.",
        "ERROR_RED" or "ERROR_DNS" or "ERROR_TLS" or "ERROR_CONEXION" or "ERROR_LECTURA" => "No se pudo conectar con el SAT. Revisa la conexión a internet.",
        "TIEMPO_AGOTADO" => "El SAT no respondió a tiempo; el trabajo se conserva para continuar después.",
        "HTTP_429" or "HTTP_503" or "ESPERA_REMOTA" => "El SAT pidió esperar antes de volver a consultar; el trabajo se conserva.",
        "HTTP_NO_EXITOSO" => "El SAT respondió con un error HTTP; el trabajo se conserva.",
        "RESPUESTA_INVALIDA" or "RESPUESTA_EXCESIVA" => "La respuesta del SAT no tiene la forma esperada y no se usó.",
        "CONTEXTO_CERRADO" or "CONTEXTO_NO_VIGENTE" => "La sesión local con el SAT dejó de estar vigente antes de terminar; vuelve a intentar.",
        "CANCELADO" => "Operación cancelada; el trabajo se conserva.",
        _ => "Fallo de acceso no clasificado (" + Normalize(code) + "); el trabajo se conserva para revisión.",
    };
}
