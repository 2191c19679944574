/*
 * Declares a public static class whose body declares no members.
 */
using System.IO.Compression;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class PortalPackagePreview
{
}
