namespace ControlCfdiFiscal.Services;

/// <summary>
/// One use of a portable backup's password: asked for, handed to the store and cleared at once,
/// whether the store succeeds or throws.
/// </summary>
internal static class PortablePassword
{
    /// <summary>False when the user cancelled or the two entries differed (an empty answer); use then never runs.</summary>
    internal static bool Use(Func<bool, char[]> request, bool exporting, Action<char[]> use)
    {
        var secret = request(exporting);
        try
        {
            if (secret.Length == 0) return false;
            use(secret);
            return true;
        }
        finally { Array.Clear(secret); }
    }
}
