using ControlCfdiFiscal.Core;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Protege y recupera la FIEL guardada mediante la protección de datos de Windows,
/// limitada al usuario actual.
/// </summary>
internal sealed class WindowsSavedFielProtector : ISavedFielProtector
{
    /// <summary>
    /// This is the DPAPI entropy. Data is only readable with the same bytes, so changing them makes
    /// every saved FIEL unreadable.
    /// </summary>
    private static readonly byte[] Purpose =
        "ImportadorGeneral.SavedFiel.v1"u8.ToArray();

    public byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Fails with CryptographicException for data protected by another Windows user, with other
    /// entropy, or that has been altered.
    /// </summary>
    public byte[] Unprotect(byte[] encrypted) =>
        ProtectedData.Unprotect(encrypted, Purpose, DataProtectionScope.CurrentUser);
}
