/*
 * Immutable record holding report tables with their RFC, profile, year, month, fingerprint and
 * timestamp.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

public sealed record PreloadSnapshot(
    string Rfc,
    string Profile,
    int Year,
    int Month,
    string Fingerprint,
    DateTimeOffset At,
    IReadOnlyList<Pm601ReportTable> Tables);
