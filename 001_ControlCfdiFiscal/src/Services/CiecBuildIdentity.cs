/*
 * Resolves the build version once, from the assembly's informational version, else its numeric
 * version, else the literal "unknown".
 */
using System.Reflection;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal static class CiecBuildIdentity
{
    internal static readonly string Version = typeof(CiecBuildIdentity)
        .Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion ?? typeof(CiecBuildIdentity)
        .Assembly.GetName().Version?.ToString() ?? "unknown";
}
