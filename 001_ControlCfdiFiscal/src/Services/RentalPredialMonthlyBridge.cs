/*
 * Links one month of an encrypted .cfpredial plan to a rental ISR working paper. ReadAsync hashes
 * the plan file, loads its book, checks RFC and year, and builds a snapshot of that month's
 * allocations that have not been voided. When a saved link is passed, the snapshot must match it
 * exactly. CalculateAsync, SaveNewAsync and ExportNewAsync each run their work inside WithSources.
 * WithSources reopens and rehashes the plan and holds every receipt PDF of the month's rows open
 * until the work returns. The snapshot carried in a result is therefore the reference that each
 * later save or export revalidates against.
 */
using System.Globalization;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed record RentalPredialLink(string PlanPath, string PlanSha256, long PlanLength, Guid BookId,
    int Year, int Month, decimal AssignedAmount, IReadOnlyList<Guid> AllocationIds, string Actor,
    string Reason, DateTimeOffset ReviewedUtc);

public sealed class RentalPredialMonthlySnapshot
{
    internal RentalPredialMonthlySnapshot(TaxpayerProfile profile, LocalAccountingSource plan, RentalPredialBook book)
    {
        Profile = profile; Plan = plan; Book = book;
        // Keeps allocations for the profile's month that no void targets, sorted by Id so the link
        // and report list them in a stable order. Example: month-3 rows of 300.00 and 200.00, with
        // a void on the second, leave one row and an Amount of 300.00.
        Rows = System.Array.AsReadOnly(book.Allocations.Where(x => x.Month == profile.Month &&
            !book.AllocationVoids.Any(v => v.TargetId == x.Id)).OrderBy(x => x.Id).ToArray());
        Amount = Rows.Sum(x => x.Amount);
        // An empty month or a non-positive sum throws instead of becoming zero. The
        // 1,000,000,000,000 ceiling is the same one ValidateLink applies to AssignedAmount.
        if (Rows.Count == 0 || Amount <= 0 || Amount > 1_000_000_000_000m)
            throw new ArgumentException("No hay asignaciones activas del mes, o exceden el límite de la calculadora. La ausencia NO se convierte en predial cero.");
    }
    public TaxpayerProfile Profile { get; }
    public LocalAccountingSource Plan { get; }
    public RentalPredialBook Book { get; }
    public IReadOnlyList<RentalPredialAllocation> Rows { get; }
    public decimal Amount { get; }
}

public sealed class RentalPredialMonthlyResult
{
    internal RentalPredialMonthlyResult(RentalPredialMonthlySnapshot snapshot, RentalIsrWorkingPaperInput input,
        RentalPredialLink link, string report)
    { Snapshot = snapshot; Input = input; Link = link; Report = report; }
    public RentalPredialMonthlySnapshot Snapshot { get; }
    public RentalIsrWorkingPaperInput Input { get; }
    public RentalPredialLink Link { get; }
    public string Report { get; }
}

/// <summary>
/// Vínculo documental opcional entre papel durable v3 y un .cfpredial exacto.
/// Revalida las copias al calcular/guardar/exportar.
/// </summary>
public static class RentalPredialMonthlyBridge
{
    public const string Version = "RENTAL_PREDIAL_MONTHLY_LINK_1";

    /// <summary>
    /// Rejects a link unless its path is unchanged by LocalPath and ends in .cfpredial. The hash
    /// must be 64 ASCII hex digits in either case, and the length must be 5 bytes to 4 MiB, as
    /// PlanLease requires. The year must be 2026 and the amount positive, within the ceiling, with
    /// at most two decimals (10.005 fails). It needs 1 to 100 distinct non-empty allocation ids and
    /// a non-default ReviewedUtc at offset zero.
    /// </summary>
    public static void ValidateLink(RentalPredialLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        string path = AccountingSourceInspector.LocalPath(link.PlanPath);
        bool invalid = path != link.PlanPath || !path.EndsWith(".cfpredial", StringComparison.OrdinalIgnoreCase)
            || link.PlanSha256?.Length != 64 || !link.PlanSha256.All(char.IsAsciiHexDigit)
            || link.PlanLength is < 5 or > 4L * 1024 * 1024 || link.BookId == Guid.Empty || link.Year != 2026
            || link.Month is < 1 or > 12 || link.AssignedAmount <= 0 || link.AssignedAmount > 1_000_000_000_000m
            || decimal.Round(link.AssignedAmount, 2) != link.AssignedAmount || link.AllocationIds is null
            || link.AllocationIds.Count is < 1 or > 100 || link.AllocationIds.Any(x => x == Guid.Empty)
            || link.AllocationIds.Distinct().Count() != link.AllocationIds.Count || link.ReviewedUtc == default
            || link.ReviewedUtc.Offset != TimeSpan.Zero;
        if (invalid) throw new ArgumentException("Referencia mensual de predial incompatible.");
        // Actor and Reason are checked separately, capped at 128 and 500 characters.
        RentalPredialLedger.Text(link.Actor, 128, false);
        RentalPredialLedger.Text(link.Reason, 500, false);
    }

    /// <summary>
    /// Opens the plan read-only with FileShare.Read, so no writer can open it while the stream
    /// lives. The stream is disposed before throwing when the size is outside 5 bytes to 4 MiB.
    /// </summary>
    static FileStream PlanLease(string path)
    {
        string local = AccountingSourceInspector.LocalPath(path);
        if (!local.EndsWith(".cfpredial", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Selecciona .cfpredial.");
        AccountingSourceInspector.RequirePlainAncestors(local, true);
        var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = stream.Length;
        if (length is < 5 or > 4L * 1024 * 1024) { stream.Dispose(); throw new InvalidDataException("Plan de tamaño incompatible."); }
        return stream;
    }

    /// <summary>
    /// Un expediente puede contener pagos/asignaciones de varios meses.
    /// Se incluyen solamente los del mes del perfil. La ausencia no significa cero.
    /// </summary>
    public static Task<RentalPredialMonthlySnapshot> ReadAsync(string path, TaxpayerProfile profile,
        RentalPredialLink? expected, CancellationToken token) => Task.Run(() =>
    {
        var identity = RentalTaxpayerIdentity.FromProfile(profile);
        token.ThrowIfCancellationRequested();
        if (expected is not null) ValidateLink(expected);
        string local = AccountingSourceInspector.LocalPath(path);
        using var stream = PlanLease(local);
        // The hash and length come from the leased stream, which stays open while the store loads
        // the same path. The recorded bytes therefore cannot be rewritten between hashing and
        // loading.
        var file = new LocalAccountingSource(local, Convert.ToHexString(SHA256.HashData(stream)), stream.Length,
            DateTimeOffset.UtcNow);
        RentalPredialBook book = new EncryptedRentalPredialStore().Load(local, token);
        // A book for another taxpayer identity or year is refused rather than merged.
        if (book.Identity != identity || book.Year != profile.Year)
            throw new ArgumentException("Plan de otro RFC/ejercicio: no se mezclan importes.");
        var snapshot = new RentalPredialMonthlySnapshot(profile, file, book);
        // The hash is compared without regard to case, and allocation ids are compared as sorted
        // sequences, so saved order does not matter. Any difference throws instead of accepting a
        // newer plan in place of the linked one.
        if (expected is not null && (expected.PlanPath != local || !string.Equals(expected.PlanSha256, file.Sha256,
            StringComparison.OrdinalIgnoreCase) || expected.PlanLength != file.Length || expected.BookId != book.Id
            || expected.Year != profile.Year || expected.Month != profile.Month
            || expected.AssignedAmount != snapshot.Amount ||
            !expected.AllocationIds.Order().SequenceEqual(snapshot.Rows.Select(x => x.Id).Order())))
            throw new IOException("El plan ya no coincide con el vínculo guardado. No se sustituyó por otra versión: selecciona expresamente un nuevo plan y revisa sus asignaciones.");
        // Opens a second lease through WithSources, which rehashes the plan and opens the month's
        // PDFs before the snapshot is returned.
        return WithSources(snapshot, token, () => snapshot);
    }, token);

    /// <summary>
    /// Holds every lease in a list that the finally block disposes, including when hashing, a
    /// lookup or the operation throws. The operation runs while the plan and PDFs are held open.
    /// </summary>
    static T WithSources<T>(RentalPredialMonthlySnapshot snapshot, CancellationToken token,
        Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var leases = new List<FileStream>();
        try
        {
            token.ThrowIfCancellationRequested();
            FileStream planLease = PlanLease(snapshot.Plan.Path);
            leases.Add(planLease);
            // A fresh stream starts at position 0, so the rehash covers the whole file. It must
            // equal the length and uppercase hex hash captured at read time.
            if (planLease.Length != snapshot.Plan.Length ||
                Convert.ToHexString(SHA256.HashData(planLease)) != snapshot.Plan.Sha256)
                throw new IOException("El plan cambió; retira el resultado anterior y vuelve a seleccionar/revisar.");
            // Distinct receipt ids lease each PDF once even when several rows share a receipt.
            // Single throws if the book lacks the receipt or holds it twice.
            foreach (Guid receiptId in snapshot.Rows.Select(x => x.ReceiptId).Distinct())
            {
                var receipt = snapshot.Book.Receipts.Single(x => x.Id == receiptId);
                leases.Add(RentalPredialFiles.Lease(receipt.Source, token));
            }
            token.ThrowIfCancellationRequested();
            return operation();
        }
        finally { foreach (FileStream lease in leases) lease.Dispose(); }
    }

    public static Task<RentalPredialMonthlyResult> CalculateAsync(RentalPredialMonthlySnapshot snapshot,
        decimal income, decimal withheld, bool scopeReviewed, bool predialReviewed, string actor, string reason,
        CancellationToken token) => Task.Run(() =>
    {
        return WithSources(snapshot, token, () =>
        {
            // Both reviews are explicit caller confirmations and are checked while the sources are
            // leased.
            if (!scopeReviewed || !predialReviewed)
                throw new ArgumentException("Confirma alcance/método y revisión de procedencia/periodo del predial. El plan no los aprueba.");
            // ReviewedUtc is taken now at offset zero. Passing the link to ValidateLink also
            // applies the actor and reason limits and the 2026 year rule to the new result.
            var link = new RentalPredialLink(snapshot.Plan.Path, snapshot.Plan.Sha256, snapshot.Plan.Length,
                snapshot.Book.Id, snapshot.Profile.Year, snapshot.Profile.Month, snapshot.Amount,
                Array.AsReadOnly(snapshot.Rows.Select(x => x.Id).ToArray()), actor, reason, DateTimeOffset.UtcNow);
            ValidateLink(link);
            // The deduction method is always Optional35Percent, with the plan's monthly total
            // supplied as the property-tax amount.
            var input = new RentalIsrWorkingPaperInput(new AssistedRentalIsrInput(snapshot.Profile.Year,
                snapshot.Profile.Month, "MXN", income, 0, withheld, scopeReviewed, false),
                RentalDeductionMethod.Optional35Percent, snapshot.Amount, scopeReviewed, predialReviewed);
            // The report joins the working-paper text, the snapshot description and the declared
            // reviewer, round-trip UTC time and reason.
            string report = RentalIsrWorkingPaper.Describe(input) + "\n" + Describe(snapshot)
                + $"\nRevisión DECLARADA por {actor} · UTC {link.ReviewedUtc:O}\nMotivo/fundamento declarado: {reason}\nNo es aprobación independiente ni envío SAT.\n";
            return new RentalPredialMonthlyResult(snapshot, input, link, report);
        });
    }, token);

    /// <summary>
    /// Saves the calculated input with the taxpayer identity and the link, not the plan or PDFs,
    /// and only after WithSources confirms the plan is unchanged. The true return value only
    /// satisfies the generic Func.
    /// </summary>
    public static Task SaveNewAsync(RentalPredialMonthlyResult result, string path, CancellationToken token)
        => Task.Run(() => WithSources(result.Snapshot, token, () =>
        {
            new EncryptedRentalWorkingPaperStore().SaveNew(path, EncryptedRentalWorkingPaperStore
                .CaptureLinked(result.Input, RentalTaxpayerIdentity.FromProfile(result.Snapshot.Profile),
                    result.Link));
            return true;
        }), token);

    public static Task ExportNewAsync(RentalPredialMonthlyResult result, string path, CancellationToken token)
        => Task.Run(() => WithSources(result.Snapshot, token, () =>
        {
            // Appends the export moment as an invariant round-trip UTC timestamp, recorded after
            // the sources have been revalidated.
            RentalIsrCalculatorWindow.SaveReportNew(path, result.Report + "\nPlan y PDF del mes revalidados al exportar UTC: " + DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\n");
            return true;
        }), token);

    /// <summary>
    /// Writes amounts with the invariant "0.00" format. Each row's receipt is looked up with
    /// Single, which throws on a missing or duplicate receipt.
    /// </summary>
    public static string Describe(RentalPredialMonthlySnapshot snapshot)
    {
        var sb = new System.Text.StringBuilder("VÍNCULO DOCUMENTAL DE PREDIAL · RENTAL_PREDIAL_MONTHLY_LINK_1\n");
        sb.AppendLine($"RFC {snapshot.Profile.Rfc} · {snapshot.Profile.Period} · plan {snapshot.Book.Id:D}\nArchivo: {snapshot.Plan.Path}\nSHA-256: {snapshot.Plan.Sha256} · bytes {snapshot.Plan.Length}");
        sb.AppendLine("Todas las asignaciones activas de ESTE plan para el mes; no se elige una copia por fecha ni se suman planes. Total a revisar: " + snapshot.Amount.ToString("0.00", CultureInfo.InvariantCulture) + " MXN.");
        foreach (RentalPredialAllocation row in snapshot.Rows)
        {
            RentalPredialReceipt r = snapshot.Book.Receipts.Single(x => x.Id == row.ReceiptId);
            sb.AppendLine($"Asignación {row.Id:D} · recibo {r.Id:D} · {row.Amount.ToString("0.00", CultureInfo.InvariantCulture)} MXN · motivo: {row.Reason}");
            sb.AppendLine($"{r.Authority} · {r.PropertyReference} · folio {r.Folio} · pago declarado {r.PaymentDate:yyyy-MM-dd}");
            sb.AppendLine($"PDF: {r.Source.Path}\nSHA-256: {r.Source.Sha256}");
        }
        sb.AppendLine("Se revalidan sólo los PDF vinculados a las asignaciones de este mes, no otros meses. La huella identifica bytes, NO demuestra procedencia, autenticidad, pago ni ausencia de uso en otras copias. No hay vigilancia continua: se comprueba al calcular/guardar/exportar.");
        sb.AppendLine("Conserva el .cfpredial exacto y sus PDF. .cfrenta v3 guarda el vínculo, no los archivos ni aprobación restaurable. Reabrir exige revalidar y confirmar nuevamente. Versiones anteriores rechazan v3; no quitar el vínculo ni cambiar número de formato.");
        return sb.ToString();
    }
}
