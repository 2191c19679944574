namespace ControlCfdiFiscal.Core;

public sealed record IvaAllocationView(IvaAllocationRecord Record, IvaAllocationState State, string Detail);
/// <summary>
/// ReadyForTaxCalculation is always false, so no record ever counts as approval for tax
/// calculation.
/// </summary>
public sealed record IvaAllocationRecord(Guid Id,string ContractVersion,IvaAllocationContext Source,IReadOnlyList<IvaAllocationLine> Lines,string SnapshotSha256,string Actor,DateTimeOffset RecordedUtc)
    {public bool ReadyForTaxCalculation=>false; }
public sealed record IvaAllocationVoid(Guid AllocationId,string Reason,string Actor,DateTimeOffset RecordedUtc);
public sealed record IvaAllocationInvalidation(Guid AllocationId,string Reason,DateTimeOffset RecordedUtc);
