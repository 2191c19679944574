using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

/// <summary>Resultado de preparar el runtime de Visual C++: si quedó listo y el mensaje
/// para el usuario.</summary>
internal sealed record CiecVcInstallResult(bool Ready, string Message);
