/*
 * Registers local predial receipt PDFs by path, length and SHA-256, and re-checks those
 * fingerprints whenever the plan is changed or exported. ObserveAsync produces the fingerprint.
 * Lease reopens the file, confirms it still matches and hands back a stream that blocks writers.
 * AddReceiptAsync and AllocateAsync hold that lease while RentalPredialLedger records the change,
 * and ExportNewAsync leases every non-voided receipt while Describe's report is saved.
 */
using System.IO;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class RentalPredialFiles
{
    public static Task<LocalAccountingSource> ObserveAsync(string path, CancellationToken token) => Task.Run(() =>
    {
        string full = AccountingSourceInspector.LocalPath(path);
        if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Selecciona el PDF individual del recibo. No se extrae ni verifica su contenido.");
        AccountingSourceInspector.RequirePlainAncestors(full);
        using FileStream source = new(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Accepts 1 byte up to MaxPdfBytes inclusive, so an empty file is refused.
        if (source.Length is < 1 or > RentalPredialLedger.MaxPdfBytes) throw new IOException("PDF vacío o mayor de 8 MiB.");
        token.ThrowIfCancellationRequested();
        string sha = Convert.ToHexString(SHA256.HashData(source));
        token.ThrowIfCancellationRequested();
        // The ancestor check runs again after hashing, so a folder change during the read is
        // caught before the fingerprint is returned.
        AccountingSourceInspector.RequirePlainAncestors(full);
        // CapturedUtc is the time of this observation, not a timestamp read from the file.
        return new LocalAccountingSource(full, sha, source.Length, DateTimeOffset.UtcNow);
    }, token);

    /// <summary>
    /// Reopens a recorded PDF and verifies it against its stored length and hash. The stream is
    /// returned open, so the caller owns it and must dispose it; while it lives, FileShare.Read
    /// keeps other processes from writing the file. On mismatch or cancellation the stream is
    /// closed before rethrowing.
    /// </summary>
    internal static FileStream Lease(LocalAccountingSource source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        AccountingSourceInspector.RequirePlainAncestors(source.Path);
        FileStream stream = new(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The stored hash is uppercased because ToHexString yields uppercase, so a fingerprint
            // saved in lowercase still matches the same bytes.
            if (stream.Length != source.Length || Convert.ToHexString(SHA256.HashData(stream)) != source.Sha256.ToUpperInvariant())
                throw new IOException("El PDF cambió: conserva el historial y revisa antes de reemplazar el recibo. No se libera su asignación automáticamente.");
            token.ThrowIfCancellationRequested();
            AccountingSourceInspector.RequirePlainAncestors(source.Path);
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    public static Task<RentalPredialBook> AddReceiptAsync(RentalPredialBook book, string authority, string property, string folio,
        DateTime paid, decimal amount, LocalAccountingSource source, string note, string actor, CancellationToken token)
        => Task.Run(() =>
        {
            RentalPredialLedger.Validate(book);
            // The source must pass the proof-PDF reference check and the extension and size limits
            // before the file is opened.
            AccountingSourceInspector.ValidateReference(source, AccountingEvidenceRole.ProofPdf);
            if (!source.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || source.Length > RentalPredialLedger.MaxPdfBytes) throw new ArgumentException("PDF individual de hasta 8 MiB requerido.");
            using FileStream lease = Lease(source, token);
            return RentalPredialLedger.AddReceipt(book, authority, property, folio, paid, amount, source, note, actor);
        }, token);

    public static Task<RentalPredialBook> AllocateAsync(RentalPredialBook book, Guid receiptId, int month, decimal amount,
        string reason, string actor, CancellationToken token)
        => Task.Run(() =>
        {
            RentalPredialLedger.Validate(book);
            // A missing id raises ArgumentException; SingleOrDefault throws if two receipts share
            // the id.
            RentalPredialReceipt receipt = book.Receipts.SingleOrDefault(x => x.Id == receiptId) ?? throw new ArgumentException("Selecciona recibo.");
            using FileStream lease = Lease(receipt.Source, token);
            return RentalPredialLedger.Allocate(book, receiptId, month, amount, reason, actor);
        }, token);

    public static Task ExportNewAsync(RentalPredialBook book, string destination, CancellationToken token) => Task.Run(() =>
    {
        RentalPredialLedger.Validate(book);
        List<FileStream> streams = [];
        try
        {
            // Only receipts that are not voided are leased, so a voided receipt's PDF may be
            // changed or gone without stopping the export. All leases stay open until the report
            // is saved.
            foreach (RentalPredialReceipt receipt in book.Receipts.Where(x => !RentalPredialLedger.IsVoided(book, x.Id))) streams.Add(Lease(receipt.Source, token));
            token.ThrowIfCancellationRequested();
            RentalIsrCalculatorWindow.SaveReportNew(destination, Describe(book) + "\nPDF activos revalidados para esta exportación UTC: " + DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "\n");
        }
        finally { foreach (FileStream stream in streams) stream.Dispose(); }
    }, token);

    public static string Describe(RentalPredialBook book)
    {
        static string Money(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        RentalPredialLedger.Validate(book);
        System.Text.StringBuilder text = new("PLAN LOCAL DE PREDIAL — NO DEDUCCIÓN APROBADA NI DECLARADA\n");
        text.AppendLine($"RFC {book.Identity.Rfc} · {book.Year} · MXN · Registro {book.Id:D} · Creado UTC {book.CreatedUtc:O}");
        text.AppendLine("Sólo asignaciones planeadas en ESTE registro. No coordina copias/otros registros ni acredita pago, titularidad, régimen, ejercicio de opción o aplicación fiscal. No se transfiere al motor ni a .cfrenta/.cff/.cfb.");
        text.AppendLine("Importe capturado: componente de predial declarado, no total bruto del recibo ni importe deducible validado. Sin reparto automático, conversión, recargos, multas, actualización ni arrastres. Sólo pagos declarados del ejercicio y meses no anteriores a su fecha; es límite de alcance, no regla universal.");
        text.AppendLine("Las huellas vinculan bytes, no prueban el contenido. Al abrir/guardar no se comprueba vigencia de fuentes; sólo al agregar/asignar o exportar se revalida lo indicado. Cambiar/perder el PDF NO libera asignaciones: revisar y anular expresamente. No hay vigilancia continua.");
        text.AppendLine("RESUMEN DE ASIGNACIONES ACTIVAS (no impuesto ni deducción):");
        // Voided allocation ids are collected once, so each monthly sum and each per-allocation
        // status line can test membership directly.
        HashSet<Guid> voids = book.AllocationVoids.Select(x => x.TargetId).ToHashSet();
        for (int month = 1; month <= 12; month++)
        {
            // Each month from 1 to 12 sums only allocations that have no void. For example, active
            // amounts of 500.00 and 250.00 in month 3 print "Mes 03: 750.00". A month with none
            // prints a notice instead of 0.00.
            RentalPredialAllocation[] active = book.Allocations.Where(x => x.Month == month && !voids.Contains(x.Id)).ToArray();
            text.AppendLine($"Mes {month:00}: " + (active.Length == 0 ? "sin asignaciones registradas; NO significa predial cero" : Money(active.Sum(x => x.Amount))));
        }
        foreach (RentalPredialReceipt receipt in book.Receipts)
        {
            decimal assigned = RentalPredialLedger.Assigned(book, receipt.Id);
            text.AppendLine($"\nRECIBO {receipt.Id:D} · {(RentalPredialLedger.IsVoided(book, receipt.Id) ? "ANULADO" : "Activo en el plan")}");
            text.AppendLine($"Autoridad: {receipt.Authority} · Inmueble/cuenta: {receipt.PropertyReference} · Folio: {receipt.Folio}");
            // Unassigned is declared predial minus what the ledger reports as assigned; for
            // example, 3000.00 declared with 1800.00 assigned shows 1200.00.
            text.AppendLine($"Pago declarado: {receipt.PaymentDate:yyyy-MM-dd} · Predial declarado: {Money(receipt.DeclaredPredial)} · Planeado: {Money(assigned)} · Sin asignar (NO saldo deducible): {Money(receipt.DeclaredPredial - assigned)}");
            text.AppendLine($"PDF: {receipt.Source.Path}\nSHA-256: {receipt.Source.Sha256} · Bytes: {receipt.Source.Length} · Observado UTC: {receipt.Source.CapturedUtc:O}");
            text.AppendLine($"Nota: {receipt.Note} · Capturó: {receipt.Actor} · UTC: {receipt.RecordedUtc:O}");
            foreach (RentalPredialAllocation allocation in book.Allocations.Where(x => x.ReceiptId == receipt.Id))
                text.AppendLine($"Asignación {allocation.Id:D} · mes {allocation.Month:00} · {Money(allocation.Amount)} · {(voids.Contains(allocation.Id) ? "ANULADA" : "planeada activa")} · {allocation.Reason} · {allocation.Actor} · UTC {allocation.RecordedUtc:O}");
        }
        // Void records are listed after all receipts, with receipt voids first and allocation
        // voids second.
        foreach (RentalPredialVoid item in book.ReceiptVoids) text.AppendLine($"Anulación recibo {item.TargetId:D} · {item.Reason} · {item.Actor} · UTC {item.RecordedUtc:O}");
        foreach (RentalPredialVoid item in book.AllocationVoids) text.AppendLine($"Anulación asignación {item.TargetId:D} · {item.Reason} · {item.Actor} · UTC {item.RecordedUtc:O}");
        text.AppendLine("\nTXT SIN CIFRAR: RFC, referencias, importes, responsables y rutas. No reimportable. .cfpredial cifra el registro, no incluye los PDF y exige el mismo perfil Windows; no es portable ni respaldo de fuentes.");
        text.AppendLine("Versión: RENTAL_PREDIAL_PLAN_1. Revisar procedencia/periodo independientemente: https://wwwmat.sat.gob.mx/articulo/07893/articulo-115 ; https://wwwmatnp.sat.gob.mx/articulo/61413/articulo-197");
        return text.ToString();
    }
}
