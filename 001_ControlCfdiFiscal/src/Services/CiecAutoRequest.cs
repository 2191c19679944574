using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// One journal entry: the slice and page it covers, its UUIDs and baseline folios, an optional
/// folio, a download attempt count, and a state that starts as MayHaveBeenSubmitted.
/// </summary>
internal sealed class CiecAutoRequest
{
    public string Folio { get; set; }
    [JsonRequired] public DateTime StartedLocal { get; set; }
    public int Page { get; set; }
    [JsonRequired] public CiecAutoSlice Slice { get; set; } = new(false, DateTime.MinValue, DateTime.MinValue);
    [JsonRequired] public string[] Uuids { get; set; } = Array.Empty<string>();
    [JsonRequired] public string[] BaselineFolios { get; set; } = Array.Empty<string>();
    public int DownloadAttempts { get; set; }
    [JsonRequired] public string State { get; set; } = "MayHaveBeenSubmitted";
}
