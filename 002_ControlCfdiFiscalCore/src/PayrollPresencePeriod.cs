/*
 * Mutable payroll presence settings for a period: enabled by default, an absence flag, an evidence
 * key and a change time, with Copy returning a new instance holding the same values.
 */
namespace ControlCfdiFiscal.Core;

public sealed class PayrollPresencePeriod
{
    public bool Enabled { get; set; } = true;
    public bool ConfirmedAbsent { get; set; }
    public string EvidenceKey { get; set; } = "";
    public DateTimeOffset ChangedUtc { get; set; }

    public PayrollPresencePeriod Copy() => new()
    {
        Enabled = Enabled,
        ConfirmedAbsent = ConfirmedAbsent,
        ChangedUtc = ChangedUtc,
        EvidenceKey = EvidenceKey
    };
}
