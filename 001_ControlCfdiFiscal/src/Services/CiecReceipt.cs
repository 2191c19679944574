/*
 * Pairs a file with its state; Uuid and Sha256 default to null when omitted.
 */
namespace ControlCfdiFiscal.Services;
internal sealed record CiecReceipt(
    string File,
    string State,
    string? Uuid = null,
    string? Sha256 = null);
