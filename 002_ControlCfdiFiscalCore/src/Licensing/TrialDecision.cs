/*
 * Bundles a TrialResult with the TrialState that goes with it.
 */
namespace ControlCfdiFiscal.Core.Licensing;

public sealed record TrialDecision(TrialResult Result, TrialState State);
