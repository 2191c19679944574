/*
 * One diagnostic outcome: code, check, pass flag and detail text.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record LocalDiagnosticCheck(string Code, string Check, bool Passed, string Detail);
