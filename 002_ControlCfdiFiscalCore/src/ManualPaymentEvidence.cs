/*
 * Positional record of a manually entered payment against one invoice UUID and XML hash.
 */
namespace ControlCfdiFiscal.Core;

public sealed record ManualPaymentEvidence(Guid Id, string InvoiceUuid, string XmlSha256, DateTime PaymentDate,
    string Currency, decimal Amount, string Reference, string Note, DateTimeOffset RecordedUtc, string Actor);
