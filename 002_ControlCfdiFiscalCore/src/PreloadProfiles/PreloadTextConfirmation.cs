/*
 * Immutable records for preload data: a text confirmation stamped with a contract version and
 * time, and VAT credits and rental excess amounts with their allocations.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

public sealed record PreloadTextConfirmation(string Version, DateTimeOffset At, string Detail);
public sealed record PreloadVatCredit(Guid Id, string OriginPeriod, decimal DeclaredAmount, decimal PreviouslyApplied, bool RefundRequested, string Support, IReadOnlyList<PreloadVatAllocation> Applications);
public sealed record PreloadRentalExcess(Guid Id, string OriginPeriod, decimal Amount, string Support, IReadOnlyList<PreloadVatAllocation> Applications);
