/*
 * Small immutable records that carry manual REP decisions, their void and invalidation events, a
 * decision view with its state, and payment candidates.
 */
namespace ControlCfdiFiscal.Core;

public sealed record ManualRepDecisionVoid(Guid DecisionId, string Reason, string Actor, DateTimeOffset RecordedUtc);
public sealed record ManualRepDecisionInvalidation(Guid DecisionId, string Reason, DateTimeOffset RecordedUtc);
public sealed record ManualRepDecisionView(ManualRepDecision Decision, ManualRepDecisionState State, string Detail);
public sealed record ManualRepCandidate(string RepUuid, int PaymentNumber, string Installment, string ContextSha256, string BlockReason)
{
    /// <summary>
    /// The display text leaves out ContextSha256 and BlockReason, for example "REP abc · Pago 2 ·
    /// Parcialidad 1".
    /// </summary>
    public override string ToString() => $"REP {RepUuid} · Pago {PaymentNumber} · Parcialidad {Installment}";
}
