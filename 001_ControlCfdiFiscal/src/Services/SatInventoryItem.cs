/*
 * Holds one SAT download item as an immutable record: its XML and metadata presence, hashes,
 * metadata source and history, and the current and previous status checks. StatusDisplay falls
 * back to the previous status when the latest check failed.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Record equality compares every positional field and each init property.
/// </summary>
internal sealed record SatInventoryItem(
    string Uuid,
    SatDownloadDirection Direction,
    string Result,
    bool HasXml,
    bool HasMetadata,
    string MetadataStatusLiteral,
    DateTime? MetadataCancellationDate,
    DateTimeOffset? MetadataPackageVerificationUtc,
    string Cause,
    bool CanContinue,
    int MetadataReferences,
    string XmlSha256,
    string CurrentStatusLiteral,
    DateTimeOffset? StatusCheckedUtc,
    string LatestStatusFailure,
    string PreviousStatusLiteral,
    DateTimeOffset? PreviousStatusCheckedUtc,
    string MetadataSource,
    string MetadataHistory)
{
    /// <summary>
    /// This property is outside the positional list, so it stays null unless set in an object
    /// initializer or a with expression.
    /// </summary>
    internal DateTime? MetadataIssuedAt { get; init; }

    internal string MetadataSha256 { get; init; }

    /// <summary>
    /// This is false unless set at creation.
    /// </summary>
    internal bool CanPrepareFolio { get; init; }

    /// <summary>Estado actual o, tras un reintento fallido, el estado confirmado anterior.</summary>
    public string StatusDisplay => LatestStatusFailure is null
        ? CurrentStatusLiteral ?? "No consultado"
        : "Sin confirmar (falló consulta)" + (PreviousStatusLiteral is null ? "" : "; anterior: " + PreviousStatusLiteral);
}
