/*
 * Builds, checks and stores a snapshot of reviewed rental income rows, each paired with the
 * selected payment source it came from. Capture accepts a calculation result only when its input
 * matches the reviewed Optional35Percent flow and its totals equal the row sums, then stamps fixed
 * rule references and the UTC time and runs Validate. SaveNew validates and serializes the
 * snapshot, encrypts it with DPAPI for the current user, and publishes a header plus ciphertext
 * under a new name through a temporary file. Load reverses this: it checks the size and header,
 * decrypts, parses the JSON strictly and validates again. ValidateAgainstSelection then decides
 * whether a loaded snapshot may be reused against a current selection.
 */
using ControlCfdiFiscal.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Immutable snapshot. The constructor is internal; in this code it is called by Capture and
/// DeserializeValidated, and both run Validate before returning the instance.
/// </summary>
public sealed class SavedRentalLinkedIncomeCapture
{
    public int FormatVersion { get; }
    public TaxpayerProfile Profile { get; }
    public string ContextSha256 { get; }
    public string SourceContextSha256 { get; }
    public string BridgeVersion { get; }
    public string WorkingPaperVersion { get; }
    public string TaxRuleVersion { get; }
    public string TariffSourceSha256 { get; }
    public IReadOnlyList<RentalLinkedIncomeCandidate> Sources { get; }
    public IReadOnlyList<RentalLinkedIncomeRowInput> Rows { get; }
    public decimal ReviewedPredial { get; }
    public string Actor { get; }
    public string Reason { get; }
    public DateTimeOffset SavedUtc { get; }
    /// <summary>
    /// These flags are constants and are never written to the file, so every snapshot, fresh or
    /// restored, reports that it needs source revalidation and is not ready for declaration.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool RequiresSourceRevalidation => true;
    [System.Text.Json.Serialization.JsonIgnore] public bool ReviewRestored => false;
    [System.Text.Json.Serialization.JsonIgnore] public bool ReadyForDeclaration => false;
    [System.Text.Json.Serialization.JsonIgnore] public bool CompletePeriod => false;
    internal SavedRentalLinkedIncomeCapture(int formatVersion, TaxpayerProfile profile, string contextSha256, string sourceContextSha256,
        string bridgeVersion, string workingPaperVersion, string taxRuleVersion, string tariffSourceSha256,
        IEnumerable<RentalLinkedIncomeCandidate> sources, IEnumerable<RentalLinkedIncomeRowInput> rows,
        decimal reviewedPredial, string actor, string reason, DateTimeOffset savedUtc)
    {
        FormatVersion = formatVersion; Profile = profile; ContextSha256 = contextSha256; SourceContextSha256 = sourceContextSha256;
        BridgeVersion = bridgeVersion; WorkingPaperVersion = workingPaperVersion; TaxRuleVersion = taxRuleVersion; TariffSourceSha256 = tariffSourceSha256;
        // The sequences are copied into arrays before being wrapped, so later changes to the
        // caller's collections cannot alter the snapshot.
        Sources = Array.AsReadOnly(sources.ToArray()); Rows = Array.AsReadOnly(rows.ToArray()); ReviewedPredial = reviewedPredial;
        Actor = actor; Reason = reason; SavedUtc = savedUtc;
    }
}

public sealed partial class EncryptedRentalLinkedIncomeStore
{
    /// <summary>
    /// PathFor enforces this extension on both save and load.
    /// </summary>
    public const string Extension = ".cfrentasel";
    /// <summary>
    /// Caps the serialized JSON at 1,048,576 bytes; the file cap of 1,064,960 bytes leaves 16,384
    /// bytes for the header and the DPAPI overhead.
    /// </summary>
    public const int MaxPlainBytes = 1024 * 1024;
    public const int MaxFileBytes = 1040 * 1024;
    /// <summary>
    /// Header written before the ciphertext and compared before any decryption is attempted.
    /// </summary>
    private static readonly byte[] Magic = "CFRS1"u8.ToArray();
    /// <summary>
    /// Passed to DPAPI as optional entropy; Unprotect fails unless the same bytes are supplied
    /// again.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.RentalLinkedIncomeCapture.v1"u8.ToArray();
    /// <summary>
    /// Inclusive upper bound that Money applies to every amount and to both row totals.
    /// </summary>
    private const decimal MaxAmount = 1000000000000m;

    public static SavedRentalLinkedIncomeCapture Capture(RentalLinkedIncomeResult result, string actor, string reason)
    {
        ArgumentNullException.ThrowIfNull(result); var rows = result.Rows.ToArray(); var selection = result.Selection; var input = result.Input;
        // Every reviewed flag must be set and the totals must equal the row sums exactly; for
        // example, rows of 1000.00 and 2500.50 require CollectedIncomeWithoutVat to be 3500.50.
        if (input.Method != RentalDeductionMethod.Optional35Percent || input.ReviewedPredial is null || !input.ExerciseChoiceReviewed
            || !input.PredialPeriodReviewed || !input.TaxInput.MonthlyRentalScopeReviewed || input.TaxInput.SpecialRulesRequired
            || input.TaxInput.Currency != "MXN" || input.TaxInput.ReviewedDeductions != 0M
            || input.TaxInput.Year != selection.Profile.Year || input.TaxInput.Month != selection.Profile.Month
            || input.TaxInput.CollectedIncomeWithoutVat != rows.Sum(x => x.IncomeWithoutVat)
            || input.TaxInput.ReviewedWithheldIsr != rows.Sum(x => x.WithheldIsr))
            throw new ArgumentException("El resultado no corresponde a entradas revisadas del flujo de fuentes seleccionadas.");
        // Pairs each row with exactly one candidate, keeping row order. Validate relies on this,
        // because it matches sources and rows by index. A duplicated DecisionId makes
        // SingleOrDefault throw InvalidOperationException.
        var sources = rows.Select(row => selection.Candidates.SingleOrDefault(x => x.DecisionId == row.DecisionId) ?? throw new ArgumentException("Fuente seleccionada ausente del resultado.")).ToArray();
        // These reference strings must stay identical to the ones ValidateAgainstSelection
        // requires. Actor and reason are trimmed, and null becomes empty, which Text then rejects.
        var saved = new SavedRentalLinkedIncomeCapture(1, selection.Profile, selection.ContextSha256, selection.SourceContextSha256,
            "PF_RENTAL_LINKED_SELECTED_INCOME_1", "PF-ARRENDAMIENTO-PAPEL-2026-v1", "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1",
            "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4", sources, rows,
            input.ReviewedPredial.Value, actor?.Trim() ?? "", reason?.Trim() ?? "", DateTimeOffset.UtcNow);
        // Amount ranges, text limits and duplicates are checked here, so an invalid snapshot is
        // never returned.
        Validate(saved); return saved;
    }

    public static void Validate(SavedRentalLinkedIncomeCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // Capture uses UtcNow, which has a zero offset; a file whose time carries a nonzero
        // offset, such as +01:00, fails here.
        Require(capture.FormatVersion == 1 && capture.Profile is not null && capture.SavedUtc != default && capture.SavedUtc.Offset == TimeSpan.Zero, "Formato, identidad o fecha histórica incompatible.");
        // The return value is discarded; the call matters only for any exception it raises.
        RentalTaxpayerIdentity.FromProfile(capture.Profile);
        // Each hash must be 64 hexadecimal characters, in either letter case.
        Hash(capture.ContextSha256); Hash(capture.SourceContextSha256); Hash(capture.TariffSourceSha256);
        Text(capture.BridgeVersion, 128); Text(capture.WorkingPaperVersion, 128); Text(capture.TaxRuleVersion, 128);
        Text(capture.Actor, 128); Text(capture.Reason, 500); Money(capture.ReviewedPredial);
        // Sources and rows must have equal counts because the loop below pairs them by index.
        var count = capture.Sources.Count; Require(count is >= 1 and <= 100 && capture.Rows.Count == capture.Sources.Count, "Se requieren de 1 a 100 fuentes y una fila por fuente; ausencia no es cero.");
        // The sets carry across loop iterations, so a repeated id or UUID anywhere in the list
        // fails. UUIDs are compared case-insensitively, so the same UUID in different letter case
        // counts as a duplicate.
        var ids = new HashSet<Guid>(); var evidenceIds = new HashSet<Guid>(); var invoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var reps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < capture.Sources.Count; i++)
        {
            var s = capture.Sources[i]; var r = capture.Rows[i]; Require(s is not null && r is not null, "Fuente o fila vacía.");
            // HashSet.Add returns false for a value already seen. The payment date must be a
            // date-only value of unspecified kind that falls inside the profile period, and the
            // source must be payment 1 and installment "1".
            Require(s.DecisionId != Guid.Empty && ids.Add(s.DecisionId) && s.EvidenceId != Guid.Empty && evidenceIds.Add(s.EvidenceId)
                && Uuid(s.InvoiceUuid) && invoices.Add(s.InvoiceUuid) && Uuid(s.RepUuid) && reps.Add(s.RepUuid)
                && !string.Equals(s.InvoiceUuid, s.RepUuid, StringComparison.OrdinalIgnoreCase) && s.PaymentNumber == 1 && s.Installment == "1"
                && s.PaymentDate.Kind == DateTimeKind.Unspecified && s.PaymentDate.TimeOfDay == TimeSpan.Zero && capture.Profile!.Contains(s.PaymentDate), "Identidad, liquidación, fecha o duplicidad incompatible con el alcance guardado.");
            // Every source amount and row amount must pass the range and two-decimal check.
            foreach (var value in new[] { s.DocumentedAmount, s.InvoiceSubtotal, s.InvoiceVat, s.InvoiceWithheldIsr, s.InvoiceWithheldVat, r.IncomeWithoutVat, r.VatTransferred, r.WithheldIsr, r.VatWithheld }) Money(value);
            // The documented amount must reconcile exactly: subtotal 10000.00 plus VAT 1600.00,
            // minus withheld ISR 1000.00 and withheld VAT 1066.67, gives 9533.33. Each row must
            // copy its source's amounts exactly.
            Require(s.DocumentedAmount > 0m && s.InvoiceSubtotal > 0m && s.InvoiceWithheldIsr <= s.InvoiceSubtotal && s.InvoiceSubtotal + s.InvoiceVat - s.InvoiceWithheldIsr - s.InvoiceWithheldVat == s.DocumentedAmount
                && r.DecisionId == s.DecisionId && r.IncomeWithoutVat == s.InvoiceSubtotal && r.VatTransferred == s.InvoiceVat && r.WithheldIsr == s.InvoiceWithheldIsr && r.VatWithheld == s.InvoiceWithheldVat, "Las filas no corresponden exactamente a los importes históricos de sus fuentes.");
            Text(r.PropertyReference, 200); Text(r.Reason, 500);
        }
        // The totals are bounded as well, not only each row on its own.
        Money(capture.Rows.Sum(x => x.IncomeWithoutVat)); Money(capture.Rows.Sum(x => x.WithheldIsr));
    }

    /// <summary>
    /// Gatekeeper for reusing a loaded snapshot. It throws ArgumentException at the first mismatch
    /// and never returns a partial result.
    /// </summary>
    public static void ValidateAgainstSelection(SavedRentalLinkedIncomeCapture saved, RentalLinkedIncomeSelection selection)
    {
        Validate(saved); ArgumentNullException.ThrowIfNull(selection);
        // Profile equality here uses TaxpayerProfile's own equality; a matching RFC and month are
        // not enough without the same source hash.
        if (saved.Profile != selection.Profile || saved.SourceContextSha256 != selection.SourceContextSha256)
            throw new ArgumentException("La captura pertenece a otras fuentes o a un contexto documental cambiado. RFC/mes iguales no bastan; no se reemplaza la huella histórica.");
        if (saved.BridgeVersion != "PF_RENTAL_LINKED_SELECTED_INCOME_1" || saved.WorkingPaperVersion != "PF-ARRENDAMIENTO-PAPEL-2026-v1" || saved.TaxRuleVersion != "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1" || saved.TariffSourceSha256 != "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4") throw new ArgumentException("Las referencias históricas de reglas/tarifa difieren. Requieren revisión separada antes de reutilizar estas entradas.");
        // Take(2) lets the list pattern tell zero, one or several matches apart. Only a single
        // match that equals the saved source passes, and any failure rejects the whole snapshot.
        foreach (var source in saved.Sources) if (selection.Candidates.Where(x => x.DecisionId == source.DecisionId).Take(2).ToArray() is not [var current] || current != source) throw new ArgumentException("Una fuente histórica falta, cambió o dejó de ser candidata; no se restaura parcialmente la captura.");
    }

    public void SaveNew(string path, SavedRentalLinkedIncomeCapture capture)
    {
        // Serialization validates first, so an invalid snapshot never reaches the disk.
        var plain = SerializeValidated(capture); byte[]? cipher = null;
        try {
            var output = PathFor(path, false);
            // Early refusal when the target exists; File.Move below also refuses to overwrite a
            // target that appears after this check.
            if (File.Exists(output) || Directory.Exists(output)) throw new IOException("Elige un nombre nuevo: no se sobrescriben capturas de fuentes seleccionadas.");
            // The encryption failure is rethrown as InvalidDataException without the inner
            // exception.
            try { cipher = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser); } catch (CryptographicException) { throw new InvalidDataException("No se pudo cifrar la captura con el perfil Windows actual."); }
            if (cipher.Length + Magic.Length > MaxFileBytes) throw new InvalidDataException("La captura cifrada excede el límite de tamaño.");
            // The random temporary name sits beside the target, so the final step is a rename
            // within the same folder.
            var temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp"; var created = false;
            try {
                // CreateNew fails if the name is already taken. created is set only once this call
                // has opened the file, so the cleanup below never deletes someone else's file.
                // Flush(true) forces the bytes to disk before the rename.
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; file.Write(Magic); file.Write(cipher); file.Flush(true); }
                // The ancestors are checked again just before publishing, and overwrite is
                // disabled.
                AccountingSourceInspector.RequirePlainAncestors(output, false); File.Move(temporary, output, false);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                // Every I/O or permission failure in the write and move becomes this single
                // message, without the inner exception.
                throw new IOException("No se publicó la captura. Comprueba carpeta, permisos y un nombre nuevo; no se sobrescribió el destino.");
            } finally { if (created && File.Exists(temporary)) { try { File.Delete(temporary); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } } }
        } finally { CryptographicOperations.ZeroMemory(plain); if (cipher is not null) CryptographicOperations.ZeroMemory(cipher); }
    }

    public SavedRentalLinkedIncomeCapture Load(string path)
    {
        var file = PathFor(path, true); byte[] input; byte[] plain;
        // The length is bounded before allocating: it must exceed the header length and stay
        // within MaxFileBytes. ReadExactly then fills the whole buffer.
        try { using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length <= Magic.Length || stream.Length > MaxFileBytes) throw new InvalidDataException("Tamaño de captura de fuentes seleccionadas incompatible."); input = new byte[(int)stream.Length]; stream.ReadExactly(input); } }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new IOException("No se pudo leer la captura; comprueba que el archivo local existe y está disponible."); }
        // A wrong header is rejected before decryption.
        if (!input.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("No es una captura .cfrentasel compatible.");
        // Decryption needs the same Purpose entropy and the same current user; another user, or a
        // damaged file, fails here.
        try { plain = ProtectedData.Unprotect(input.AsSpan(Magic.Length).ToArray(), Purpose, DataProtectionScope.CurrentUser); } catch (CryptographicException) { throw new InvalidDataException("No se pudo descifrar: requiere el mismo perfil Windows y una captura íntegra. No es un archivo portable."); }
        // The plaintext is zeroed even when deserialization throws.
        try { return DeserializeValidated(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static string PathFor(string path, bool exists)
    {
        // The extension comparison ignores case, so ".CFRENTASEL" is accepted.
        var full = AccountingSourceInspector.LocalPath(path); if (!full.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Usa la extensión .cfrentasel; es distinta de .cfrenta y no las convierte.");
        // exists is true for Load and false for SaveNew.
        AccountingSourceInspector.RequirePlainAncestors(full, exists); return full;
    }
    internal static byte[] SerializeValidated(SavedRentalLinkedIncomeCapture value)
    {
        // The anonymous object writes exactly the names that DeserializeValidated's closed lists
        // expect, with the profile reduced to four fields. Adding a field means changing both
        // places.
        Validate(value); var data = JsonSerializer.SerializeToUtf8Bytes(new { value.FormatVersion, Profile = new { value.Profile.Rfc, value.Profile.Kind, value.Profile.Year, value.Profile.Month }, value.ContextSha256, value.SourceContextSha256, value.BridgeVersion, value.WorkingPaperVersion, value.TaxRuleVersion, value.TariffSourceSha256, value.Sources, value.Rows, value.ReviewedPredial, value.Actor, value.Reason, value.SavedUtc });
        // The buffer is zeroed before throwing so oversized plaintext does not linger in memory.
        if (data.Length > MaxPlainBytes) { CryptographicOperations.ZeroMemory(data); throw new InvalidDataException("La captura excede el límite de tamaño."); }
        return data;
    }
    /// <summary>
    /// Reads back exactly what SerializeValidated writes: every object closed to its own fields,
    /// the profile as its four fields, then the whole capture through Validate.
    /// </summary>
    internal static SavedRentalLinkedIncomeCapture DeserializeValidated(ReadOnlyMemory<byte> plain)
    {
        // Empty or oversized input is rejected before any parsing.
        if (plain.Length is 0 or > MaxPlainBytes) throw new InvalidDataException("Tamaño de captura de fuentes seleccionadas incompatible.");
        try
        {
            // MaxDepth limits nesting during parsing.
            using var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 16 }); var root = document.RootElement;
            // Names must match exactly, ordinally and case-sensitively; "formatVersion" counts as
            // unknown.
            Closed(root, [nameof(SavedRentalLinkedIncomeCapture.FormatVersion), nameof(SavedRentalLinkedIncomeCapture.Profile), nameof(SavedRentalLinkedIncomeCapture.ContextSha256), nameof(SavedRentalLinkedIncomeCapture.SourceContextSha256), nameof(SavedRentalLinkedIncomeCapture.BridgeVersion), nameof(SavedRentalLinkedIncomeCapture.WorkingPaperVersion), nameof(SavedRentalLinkedIncomeCapture.TaxRuleVersion), nameof(SavedRentalLinkedIncomeCapture.TariffSourceSha256), nameof(SavedRentalLinkedIncomeCapture.Sources), nameof(SavedRentalLinkedIncomeCapture.Rows), nameof(SavedRentalLinkedIncomeCapture.ReviewedPredial), nameof(SavedRentalLinkedIncomeCapture.Actor), nameof(SavedRentalLinkedIncomeCapture.Reason), nameof(SavedRentalLinkedIncomeCapture.SavedUtc)]);
            var profile = root.GetProperty(nameof(SavedRentalLinkedIncomeCapture.Profile)); Closed(profile, [nameof(TaxpayerProfile.Rfc), nameof(TaxpayerProfile.Kind), nameof(TaxpayerProfile.Year), nameof(TaxpayerProfile.Month)]);
            var sources = root.GetProperty(nameof(SavedRentalLinkedIncomeCapture.Sources)); var rows = root.GetProperty(nameof(SavedRentalLinkedIncomeCapture.Rows));
            // Lists are bounded before any element is read; Validate then requires 1 to 100 paired entries.
            if (sources.ValueKind != JsonValueKind.Array || rows.ValueKind != JsonValueKind.Array || sources.GetArrayLength() > 100 || rows.GetArrayLength() > 100) throw new InvalidDataException("Listas de fuentes o filas incompatibles.");
            // Each element is closed before typed deserialization, so an extra or null member is
            // rejected instead of being silently ignored.
            foreach (var source in sources.EnumerateArray()) Closed(source, [nameof(RentalLinkedIncomeCandidate.DecisionId), nameof(RentalLinkedIncomeCandidate.EvidenceId), nameof(RentalLinkedIncomeCandidate.InvoiceUuid), nameof(RentalLinkedIncomeCandidate.RepUuid), nameof(RentalLinkedIncomeCandidate.PaymentNumber), nameof(RentalLinkedIncomeCandidate.Installment), nameof(RentalLinkedIncomeCandidate.PaymentDate), nameof(RentalLinkedIncomeCandidate.DocumentedAmount), nameof(RentalLinkedIncomeCandidate.InvoiceSubtotal), nameof(RentalLinkedIncomeCandidate.InvoiceVat), nameof(RentalLinkedIncomeCandidate.InvoiceWithheldIsr), nameof(RentalLinkedIncomeCandidate.InvoiceWithheldVat)]);
            foreach (var row in rows.EnumerateArray()) Closed(row, [nameof(RentalLinkedIncomeRowInput.DecisionId), nameof(RentalLinkedIncomeRowInput.IncomeWithoutVat), nameof(RentalLinkedIncomeRowInput.VatTransferred), nameof(RentalLinkedIncomeRowInput.WithheldIsr), nameof(RentalLinkedIncomeRowInput.VatWithheld), nameof(RentalLinkedIncomeRowInput.PropertyReference), nameof(RentalLinkedIncomeRowInput.Reason)]);
            // Read throws when deserialization yields null.
            T Read<T>(JsonElement parent, string name) => parent.GetProperty(name).Deserialize<T>() ?? throw new InvalidDataException("Campo nulo en la captura.");
            // Arguments follow the constructor's order, and Validate then rechecks the assembled
            // snapshot.
            var capture = new SavedRentalLinkedIncomeCapture(Read<int>(root, nameof(SavedRentalLinkedIncomeCapture.FormatVersion)),
                new TaxpayerProfile(Read<string>(profile, nameof(TaxpayerProfile.Rfc)), Read<TaxpayerKind>(profile, nameof(TaxpayerProfile.Kind)), Read<int>(profile, nameof(TaxpayerProfile.Year)), Read<int>(profile, nameof(TaxpayerProfile.Month))),
                Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.ContextSha256)), Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.SourceContextSha256)),
                Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.BridgeVersion)), Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.WorkingPaperVersion)),
                Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.TaxRuleVersion)), Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.TariffSourceSha256)),
                Read<RentalLinkedIncomeCandidate[]>(root, nameof(SavedRentalLinkedIncomeCapture.Sources)), Read<RentalLinkedIncomeRowInput[]>(root, nameof(SavedRentalLinkedIncomeCapture.Rows)),
                Read<decimal>(root, nameof(SavedRentalLinkedIncomeCapture.ReviewedPredial)), Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.Actor)),
                Read<string>(root, nameof(SavedRentalLinkedIncomeCapture.Reason)), Read<DateTimeOffset>(root, nameof(SavedRentalLinkedIncomeCapture.SavedUtc)));
            // JSON, validation and format errors are wrapped as InvalidDataException with the
            // cause kept as the inner exception; InvalidDataException from Closed passes through
            // unchanged.
            Validate(capture); return capture;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException)
        { throw new InvalidDataException("Captura de fuentes seleccionadas incompatible o inconsistente; ausencia no es cero.", exception); }
    }
    private static void Closed(JsonElement element, string[] fields)
    {
        // The set starts with every expected name, and each property seen removes its name.
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Objeto requerido en la captura."); var missing = fields.ToHashSet(StringComparer.Ordinal);
        // A repeated name fails because its entry is already gone, and an unknown name fails
        // because it was never in the set; null values are rejected too.
        foreach (var property in element.EnumerateObject()) { if (!missing.Remove(property.Name) || property.Value.ValueKind == JsonValueKind.Null) throw new InvalidDataException("Campos duplicados, desconocidos o nulos en la captura."); }
        // Names still left in the set are missing fields.
        if (missing.Count != 0) throw new InvalidDataException("Captura incompleta; campos ausentes no se sustituyen por cero.");
    }
    /// <summary>
    /// The "D" format accepts only 32 hex digits in hyphenated 8-4-4-4-12 groups, without braces.
    /// </summary>
    private static bool Uuid(string value) => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty;
    private static void Hash(string value) => Require(value is not null && value.Length == 64 && value.All(char.IsAsciiHexDigit), "Huella histórica inválida.");
    /// <summary>
    /// Amounts must be non-negative, at most MaxAmount and exact to cents; 12.30 passes, but 12.345
    /// changes when rounded and fails.
    /// </summary>
    private static void Money(decimal value) => Require(value is >= 0m and <= MaxAmount && decimal.Round(value, 2) == value, "Importe MXN histórico fuera del límite o precisión.");
    /// <summary>
    /// Text must be non-blank, within the length limit, free of surrounding whitespace and free of
    /// control characters.
    /// </summary>
    private static void Text(string value, int maximum) => Require(!string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value == value.Trim() && !value.Any(char.IsControl), "Texto histórico incompleto o incompatible.");
    /// <summary>
    /// Every failed rule throws ArgumentException. The attribute tells flow analysis that the
    /// condition holds after the call returns.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message) { if (!condition) throw new ArgumentException(message); }
}
