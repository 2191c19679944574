/*
 * Immutable record of eight integer tallies, compared by value rather than by reference.
 */
namespace ControlCfdiFiscal.Services;
internal sealed record CiecCounts(
    int Downloaded,
    int Validated,
    int Imported,
    int Duplicates,
    int Conflicts,
    int Rejected,
    int Metadata,
    int Interrupted);
