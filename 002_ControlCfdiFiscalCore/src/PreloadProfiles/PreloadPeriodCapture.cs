namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// One month's captures of a profile preload. The shared XML mode starts on; a null ISR or IVA
/// mode follows the shared one until that concept is set on its own.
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
    public bool XmlMode { get; set; } = true;
    public bool? IsrXmlMode { get; set; }
    public bool? VatXmlMode { get; set; }
    public string ModeOrigin { get; set; } = "";
    public string IsrModeOrigin { get; set; } = "";
    public string VatModeOrigin { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string XmlLoadMode { get; set; } = "month";
    public PayrollPresencePeriod? PayrollPresence { get; set; }

    /// <summary>
    /// Whether the concept ("ISR", "IVA", "NOMINA") takes its figures from the XML. Payroll and any
    /// other concept use the shared mode.
    /// </summary>
    public bool IsXml(string concept) => concept switch
    {
        "ISR" => IsrXmlMode ?? XmlMode,
        "IVA" => VatXmlMode ?? XmlMode,
        _ => XmlMode
    };
}
