/*
 * Groups the CFDI UUIDs for a single year and month.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record PublicationPart(int Year, int Month, string[] Uuids);
