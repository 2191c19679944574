/*
 * Holds one recorded decision linking manual evidence to a specific REP payment.
 */
namespace ControlCfdiFiscal.Core;

public sealed record ManualRepDecision(
    Guid Id, Guid EvidenceId, string RepUuid, string RepSha256, int PaymentNumber,
    string InvoiceUuid, string Installment, string ContextSha256,
    string Reason, string Actor, DateTimeOffset RecordedUtc);
