/*
 * Holds one observed rental income source: its identity, the local file record, the XML hash and
 * an internal diagnostic snapshot whose context hash it exposes. PaymentVerified and
 * AutomaticUseAllowed always return false.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed class RentalPueSupportObservation
{
    internal RentalPueSupportObservation(RentalIncomeSourceIdentity identity, LocalAccountingSource file,
        string xmlHash, RentalPueDiagnosticSnapshot snapshot)
    { SourceIdentity = identity; File = file; XmlSha256 = xmlHash; Snapshot = snapshot; }
    public RentalIncomeSourceIdentity SourceIdentity { get; }
    public LocalAccountingSource File { get; }
    public string XmlSha256 { get; }
    internal RentalPueDiagnosticSnapshot Snapshot { get; }
    public string ContextSha256 => Snapshot.ContextSha256;
    public bool PaymentVerified => false;
    public bool AutomaticUseAllowed => false;
}
