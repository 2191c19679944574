namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// One month's captures of a profile preload. Null XML modes mean no mode has been chosen yet.
/// </summary>
public sealed class PreloadPeriodCapture
{
    public int Month { get; init; }
    public Dictionary<string, string> Fields { get; set; } = [];
    public Dictionary<string, string> Choices { get; set; } = [];
    public HashSet<string> DefaultFields { get; set; } = [];
    public HashSet<string> NoApply { get; set; } = [];
    public HashSet<string> Reviews { get; set; } = [];
    public Dictionary<string, PreloadTextConfirmation> TextConfirmations { get; set; } = [];
    public bool? XmlMode { get; set; }
    public bool? IsrXmlMode { get; set; }
    public bool? VatXmlMode { get; set; }
    public string ModeOrigin { get; set; } = "";
    public string IsrModeOrigin { get; set; } = "";
    public string VatModeOrigin { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string XmlLoadMode { get; set; } = "month";
    public PayrollPresencePeriod? PayrollPresence { get; set; }
}
