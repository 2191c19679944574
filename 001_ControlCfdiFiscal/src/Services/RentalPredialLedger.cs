/*
 * Keeps a taxpayer-year book of property-tax (predial) receipts, monthly allocations drawn from
 * each receipt, and void records that target a receipt or an allocation by id. Rows are appended,
 * never edited. Each public mutator validates the current book, stamps the new row with NextTime,
 * and passes the extended collections to Changed, which builds a new book and validates it in full
 * before returning it. Validate checks fields, references and sizes, and then replays each
 * receipt's history in time order. Because of that replay, an earlier duplicate month or overrun
 * cannot be hidden by a later void.
 */
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;

public static class RentalPredialLedger
{
    public const string Version = "RENTAL_PREDIAL_PLAN_1";
    public const int MaxReceipts = 100, MaxAllocations = 1200;
    /// <summary>
    /// Per-file limit of 8 MiB, plus a 64 MiB combined limit counted only over receipts that are
    /// not voided.
    /// </summary>
    public const long MaxPdfBytes = 8L*1024*1024, MaxActiveSourceBytes = 64L*1024*1024;

    public static RentalPredialBook Create(TaxpayerProfile profile) => new(Guid.NewGuid(),
        RentalTaxpayerIdentity.FromProfile(profile), profile.Year, DateTimeOffset.UtcNow, [], [], [], []);

    /// <summary>
    /// Rejects null, over-length text, leading or trailing whitespace, and any control character,
    /// which keeps every value to one line. optional allows an empty or blank value but never a
    /// null one.
    /// </summary>
    internal static void Text(string value, int maximum, bool optional = false)
    { if (value is null || value.Length > maximum || (!optional && string.IsNullOrWhiteSpace(value)) || value != value.Trim() || value.Any(char.IsControl)) throw new ArgumentException("Completa referencia, motivo y responsable en una sola línea, sin espacios exteriores y dentro del límite."); }

    /// <summary>
    /// Collapses runs of spaces and uppercases each part, so "Tesorería  Norte" and "TESORERÍA
    /// NORTE" compare equal. The parts are joined with '|', which is why Validate forbids that
    /// character in them.
    /// </summary>
    private static string Key(RentalPredialReceipt receipt) => string.Join("|", new[]{receipt.Authority,receipt.PropertyReference,receipt.Folio}.Select(x => string.Join(' ', x.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant()));
    /// <summary>
    /// Requires at most two decimals: 10.005 fails because rounding to two places changes it.
    /// </summary>
    private static void Money(decimal amount) { if (amount <= 0 || amount > 1_000_000_000_000m || decimal.Round(amount,2) != amount) throw new ArgumentException("Importe MXN positivo, máximo dos decimales y un billón como límite técnico."); }
    /// <summary>
    /// Requires a non-default UTC timestamp that is not earlier than minimum.
    /// </summary>
    private static void At(DateTimeOffset at, DateTimeOffset minimum) { if (at == default || at.Offset != TimeSpan.Zero || at < minimum) throw new ArgumentException("Cronología UTC incompatible; revisa fecha y hora del equipo."); }

    private static IEnumerable<DateTimeOffset> Times(RentalPredialBook book) => book.Receipts.Select(x => x.RecordedUtc).Concat(book.Allocations.Select(x => x.RecordedUtc)).Concat(book.ReceiptVoids.Select(x => x.RecordedUtc)).Concat(book.AllocationVoids.Select(x => x.RecordedUtc)).Append(book.CreatedUtc);
    /// <summary>
    /// Allows the clock to lag the newest event by up to one second. Example: newest at 10:00:00.5
    /// and now at 10:00:00.2 yields newest plus one tick. The result is always later than every
    /// existing event, which matters because Validate rejects equal timestamps.
    /// </summary>
    private static DateTimeOffset NextTime(RentalPredialBook book) { var newest = Times(book).Max(); var now = DateTimeOffset.UtcNow; if (now < newest.AddSeconds(-1)) throw new ArgumentException("El reloj retrocedió; revisa fecha y hora antes de modificar el registro."); return now > newest ? now : newest.AddTicks(1); }
    public static bool IsVoided(RentalPredialBook book, Guid receipt) => book.ReceiptVoids.Any(x => x.TargetId == receipt);
    /// <summary>
    /// Sums a receipt's allocations, leaving out any allocation that has a void record.
    /// </summary>
    public static decimal Assigned(RentalPredialBook book, Guid receipt) => book.Allocations.Where(x => x.ReceiptId == receipt && !book.AllocationVoids.Any(v => v.TargetId == x.Id)).Sum(x => x.Amount);

    public static void Validate(RentalPredialBook book)
    {
        // CreatedUtc only needs to be a valid UTC moment; later events must not precede it.
        ArgumentNullException.ThrowIfNull(book); ArgumentNullException.ThrowIfNull(book.Identity); book.Identity.Validate(book.Year, 1); At(book.CreatedUtc, DateTimeOffset.MinValue);
        // A void count cannot exceed the count of its targets, since ValidateVoids allows at most
        // one void per target.
        if (book.Id == Guid.Empty || book.Receipts.Count > MaxReceipts || book.Allocations.Count > MaxAllocations || book.ReceiptVoids.Count > book.Receipts.Count || book.AllocationVoids.Count > book.Allocations.Count) throw new ArgumentException("Identidad o tamaño del registro incompatible.");
        var receipts = new Dictionary<Guid,RentalPredialReceipt>();
        foreach (var receipt in book.Receipts)
        {
            if (receipt is null || receipt.Id == Guid.Empty || !receipts.TryAdd(receipt.Id, receipt)) throw new ArgumentException("Recibo vacío o identificador duplicado.");
            Text(receipt.Authority,120); Text(receipt.PropertyReference,120); Text(receipt.Folio,120); Text(receipt.Note,500,true); Text(receipt.Actor,128);
            if (receipt.Authority.Contains('|') || receipt.PropertyReference.Contains('|') || receipt.Folio.Contains('|')) throw new ArgumentException("Las referencias no admiten el separador |.");
            Money(receipt.DeclaredPredial); At(receipt.RecordedUtc, book.CreatedUtc);
            // PaymentDate must fall in the book's year, at midnight, with Unspecified kind.
            if (receipt.PaymentDate.Year != book.Year || receipt.PaymentDate.TimeOfDay != TimeSpan.Zero || receipt.PaymentDate.Kind != DateTimeKind.Unspecified) throw new ArgumentException("Este control sólo admite pagos declarados del mismo ejercicio 2026, sin hora.");
            AccountingSourceInspector.ValidateReference(receipt.Source, AccountingEvidenceRole.ProofPdf);
            // The captured time of the source must not be after the receipt's recorded time.
            if (!receipt.Source.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || receipt.Source.Length > MaxPdfBytes || receipt.Source.CapturedUtc > receipt.RecordedUtc) throw new ArgumentException("Selecciona un PDF individual de hasta 8 MiB; fecha de referencia incompatible.");
        }
        var allocations = new Dictionary<Guid,RentalPredialAllocation>();
        foreach (var row in book.Allocations)
        {
            // Allocation ids must also be distinct from receipt ids, and ReceiptId must name an
            // existing receipt (owner).
            if (row is null || row.Id == Guid.Empty || receipts.ContainsKey(row.Id) || !allocations.TryAdd(row.Id,row) || !receipts.TryGetValue(row.ReceiptId,out var owner)) throw new ArgumentException("Asignación vacía, repetida o sin recibo.");
            // Example: a payment dated in March allows months 3 through 12.
            if (row.Month<1 || row.Month>12 || row.Month<owner.PaymentDate.Month) throw new ArgumentException("El alcance local no asigna antes del mes de pago declarado; revisa casos especiales por separado.");
            Money(row.Amount); Text(row.Reason,500); Text(row.Actor,128); At(row.RecordedUtc,owner.RecordedUtc);
        }
        // Each call returns the set of voided ids. origin supplies the target's recorded time, so
        // a void cannot predate its target or point at nothing.
        var rv = ValidateVoids(book.ReceiptVoids, id => receipts.TryGetValue(id,out var r) ? r.RecordedUtc : null);
        var av = ValidateVoids(book.AllocationVoids, id => allocations.TryGetValue(id,out var r) ? r.RecordedUtc : null);
        // CreatedUtc and every event time must all be distinct, which gives the replay below a
        // single unambiguous order.
        var times = Times(book).ToArray(); if (times.Distinct().Count() != times.Length) throw new ArgumentException("Cronología ambigua: dos eventos tienen la misma marca UTC.");
        var active = book.Receipts.Where(x => !rv.Contains(x.Id)).ToArray();
        // Among receipts that are not voided, the authority/property/folio key and the PDF hash
        // must each be unique.
        if (active.Select(Key).Distinct(StringComparer.Ordinal).Count() != active.Length || active.Select(x => x.Source.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() != active.Length) throw new ArgumentException("Ya existe un recibo activo con autoridad/inmueble/folio iguales o el mismo PDF. Revisa o anula antes de reemplazar; un PDF debe corresponder a un recibo individual.");
        if (active.Sum(x => x.Source.Length) > MaxActiveSourceBytes) throw new ArgumentException("Las fuentes activas exceden 64 MiB en conjunto.");
        foreach (var receipt in book.Receipts)
        {
            // Checks history as well: an earlier receipt with the same key or hash must have been
            // voided before this receipt was recorded. Replacing a receipt therefore means voiding
            // the old one first.
            if (book.Receipts.Any(other =>
                    other.RecordedUtc < receipt.RecordedUtc && (
                        Key(other) == Key(receipt) ||
                        string.Equals(other.Source.Sha256, receipt.Source.Sha256, StringComparison.OrdinalIgnoreCase)) &&
                    !book.ReceiptVoids.Any(v => v.TargetId == other.Id && v.RecordedUtc < receipt.RecordedUtc)))
            {
                throw new ArgumentException("El historial contenía recibos simultáneos con la misma identidad o PDF.");
            }
            // Merges this receipt's allocation additions and their voids into one timeline sorted
            // by recorded time.
            var replay = new Dictionary<Guid,RentalPredialAllocation>(); var history = book.Allocations.Where(x => x.ReceiptId == receipt.Id).ToArray();
            foreach (var item in history.Select(x => (x.RecordedUtc, Added:true, x.Id)).Concat(book.AllocationVoids.Where(x => history.Any(a => a.Id == x.TargetId)).Select(x => (x.RecordedUtc, Added:false, Id: x.TargetId))).OrderBy(x => x.RecordedUtc))
            {
                // When a row is added, no live row may share its month, and the running total must
                // stay within DeclaredPredial. Example: declared 1000, with 600 added for April
                // and then 500 for May, gives 1100 and fails even if May is voided later. A void
                // must remove a row that is currently live.
                if (item.Added){ var row=allocations[item.Id]; if(replay.Values.Any(x=>x.Month==row.Month)||replay.Values.Sum(x=>x.Amount)+row.Amount>receipt.DeclaredPredial) throw new ArgumentException("El historial contenía asignación duplicada o exceso; no se repara con una anulación posterior."); replay.Add(row.Id,row); } else if(!replay.Remove(item.Id)) throw new ArgumentException("Anulación anterior a su asignación.");
            }
            var current = book.Allocations.Where(x => x.ReceiptId == receipt.Id && !av.Contains(x.Id)).ToArray();
            // Checks the final state: the sum stays within the declared amount, months are unique,
            // and a voided receipt keeps no live allocations.
            if (current.Sum(x => x.Amount) > receipt.DeclaredPredial || current.Select(x => x.Month).Distinct().Count() != current.Length || rv.Contains(receipt.Id) && current.Length != 0) throw new ArgumentException("No repitas recibo/mes, no excedas el predial declarado y anula asignaciones antes de anular el recibo.");
            // Each allocation of a voided receipt must have been recorded before the receipt void,
            // and voided no later than it.
            foreach(var item in book.ReceiptVoids.Where(x=>x.TargetId==receipt.Id)) if(book.Allocations.Where(x=>x.ReceiptId==receipt.Id).Any(x=>x.RecordedUtc>item.RecordedUtc||!book.AllocationVoids.Any(v=>v.TargetId==x.Id&&v.RecordedUtc<=item.RecordedUtc))) throw new ArgumentException("Historial posterior a la anulación del recibo incompatible.");
        }
    }

    /// <summary>
    /// Null arguments keep the book's existing collections. The candidate is returned only if
    /// Validate accepts it.
    /// </summary>
    private static RentalPredialBook Changed(RentalPredialBook book, IEnumerable<RentalPredialReceipt>? receipts = null, IEnumerable<RentalPredialAllocation>? allocations = null, IEnumerable<RentalPredialVoid>? rv = null, IEnumerable<RentalPredialVoid>? av = null)
    { var candidate = new RentalPredialBook(book.Id,book.Identity,book.Year,book.CreatedUtc,receipts ?? book.Receipts,allocations ?? book.Allocations,rv ?? book.ReceiptVoids,av ?? book.AllocationVoids); Validate(candidate); return candidate; }
    /// <summary>
    /// The initial Validate ensures NextTime reads times from a consistent book. Times always
    /// includes CreatedUtc, so Max has at least one value.
    /// </summary>
    public static RentalPredialBook AddReceipt(RentalPredialBook book,string authority,string property,string folio,DateTime paid,decimal amount,LocalAccountingSource source,string note,string actor)
    { Validate(book); var row=new RentalPredialReceipt(Guid.NewGuid(),authority,property,folio,paid,amount,source,note,actor,NextTime(book)); return Changed(book,book.Receipts.Append(row)); }
    /// <summary>
    /// The void check gives a direct message. Validate would also reject a live allocation on a
    /// voided receipt.
    /// </summary>
    public static RentalPredialBook Allocate(RentalPredialBook book,Guid receipt,int month,decimal amount,string reason,string actor)
    { Validate(book); if(IsVoided(book,receipt))throw new ArgumentException("Recibo anulado; no admite asignaciones.");return Changed(book,allocations:book.Allocations.Append(new(Guid.NewGuid(),receipt,month,amount,reason,actor,NextTime(book)))); }
    /// <summary>
    /// An unknown id, or a second void of the same id, is rejected by ValidateVoids inside Changed.
    /// </summary>
    public static RentalPredialBook VoidAllocation(RentalPredialBook book,Guid id,string reason,string actor){Validate(book);return Changed(book,av:book.AllocationVoids.Append(new(id,reason,actor,NextTime(book))));}
    /// <summary>
    /// Fails inside Changed while the receipt still has live allocations, so those allocations must
    /// be voided first.
    /// </summary>
    public static RentalPredialBook VoidReceipt(RentalPredialBook book,Guid id,string reason,string actor){Validate(book);return Changed(book,rv:book.ReceiptVoids.Append(new(id,reason,actor,NextTime(book))));}
    /// <summary>
    /// Requires one void per target, an existing target, single-line reason and actor, and a
    /// recorded time not earlier than the target's.
    /// </summary>
    internal static HashSet<Guid> ValidateVoids(IReadOnlyList<RentalPredialVoid> values,Func<Guid,DateTimeOffset?> origin){var ids=new HashSet<Guid>();foreach(var item in values){if(item is null||!ids.Add(item.TargetId)||origin(item.TargetId) is not {} moment)throw new ArgumentException("Anulación duplicada o sin original.");Text(item.Reason,500);Text(item.Actor,128);At(item.RecordedUtc,moment);}return ids;}
}
