/*
 * Holds one taxpayer's predial receipts for a year, the amounts assigned from them to months, and
 * void entries, all as immutable records. The book keeps these in four read-only lists fixed when
 * it is built. Allocations point at receipts through ReceiptId, and each void names its target
 * through TargetId.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed record RentalPredialReceipt(
    Guid Id, string Authority, string PropertyReference, string Folio,
    DateTime PaymentDate, decimal DeclaredPredial, LocalAccountingSource Source,
    string Note, string Actor, DateTimeOffset RecordedUtc);

public sealed record RentalPredialAllocation(
    Guid Id, Guid ReceiptId, int Month, decimal Amount,
    string Reason, string Actor, DateTimeOffset RecordedUtc);

/// <summary>
/// One record type serves both ReceiptVoids and AllocationVoids, so TargetId is read against
/// whichever list holds the void.
/// </summary>
public sealed record RentalPredialVoid(
    Guid TargetId, string Reason, string Actor, DateTimeOffset RecordedUtc);

public sealed class RentalPredialBook
{
    public Guid Id { get; }
    public RentalTaxpayerIdentity Identity { get; }
    public int Year { get; }
    public DateTimeOffset CreatedUtc { get; }
    public IReadOnlyList<RentalPredialReceipt> Receipts { get; }
    public IReadOnlyList<RentalPredialAllocation> Allocations { get; }
    public IReadOnlyList<RentalPredialVoid> ReceiptVoids { get; }
    public IReadOnlyList<RentalPredialVoid> AllocationVoids { get; }
    /// <summary>
    /// This is the constant false whatever the lists contain.
    /// </summary>
    public bool ReadyForDeclaration => false;

    /// <summary>
    /// Only code in the same assembly can build a book.
    /// </summary>
    internal RentalPredialBook(
        Guid id, RentalTaxpayerIdentity identity, int year, DateTimeOffset created,
        IEnumerable<RentalPredialReceipt> receipts, IEnumerable<RentalPredialAllocation> allocations,
        IEnumerable<RentalPredialVoid> receiptVoids, IEnumerable<RentalPredialVoid> allocationVoids)
    {
        Id = id; Identity = identity; Year = year; CreatedUtc = created;
        // ToArray copies each input into a new array, so later changes to the caller's collections
        // do not reach the book.
        Receipts = Array.AsReadOnly(receipts.ToArray());
        Allocations = Array.AsReadOnly(allocations.ToArray());
        ReceiptVoids = Array.AsReadOnly(receiptVoids.ToArray());
        AllocationVoids = Array.AsReadOnly(allocationVoids.ToArray());
    }
}
