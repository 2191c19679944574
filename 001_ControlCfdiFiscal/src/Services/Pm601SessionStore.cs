/*
 * Saves and reopens a PM601 working session as a local file that only the same Windows user can
 * decrypt. The file holds a four-byte marker followed by a DPAPI blob of a JSON envelope. SaveNew
 * and Load both pass the session through Validate, so a file is written only from a session that
 * would pass on reopening, and it is read back only if it passes again. On load only the raw
 * inputs are kept: every stored XML is parsed again, the dossier is rebuilt, the fields are
 * recalculated through Pm601Determination, and only the user's captures, adjustments and reasons
 * are carried over.
 */
using ControlCfdiFiscal.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

// Cifrado de usuario actual de Windows: no es llave costeada ni WebAuthn, pero protege el respaldo sin clave extra propia.
public sealed class Pm601SessionStore
{
    /// <summary>
    /// Both limits are in bytes. 128 MiB caps the serialized envelope on save and the whole file on
    /// load, and 64 MiB caps the summed length of all stored XML.
    /// </summary>
    private const int MaxSessionBytes = 134217728;
    private const long MaxTotalXmlBytes = 67108864L;
    /// <summary>
    /// Magic is written unencrypted ahead of the blob, so Load can reject a foreign file before
    /// calling Unprotect. Purpose is passed as DPAPI entropy on both sides, so a blob protected
    /// with other entropy does not decrypt here.
    /// </summary>
    private static readonly byte[] Magic = "PM61"u8.ToArray();
    private static readonly byte[] Purpose = "ImportadorCFDI.PM601.Session.v1"u8.ToArray();
    // POLÍTICA: es respaldo LOCAL para el mismo usuario.
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        IgnoreReadOnlyProperties = true
    };
    /// <summary>
    /// Deserializing with Options rejects any JSON member the record does not map, and Load turns
    /// the resulting JsonException into InvalidDataException.
    /// </summary>
    private sealed record Envelope(int FormatVersion, DateTimeOffset SavedUtc, Pm601Session Session);

    /// <summary>
    /// Validate runs first, so RecordRevision is applied only to a session that passes.
    /// </summary>
    public void SaveNew(string path, Pm601Session session)
    {
        Validate(session);
        Pm601Determination.RecordRevision(session);
        var json = JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, DateTimeOffset.UtcNow, session), Options);
        byte[] protectedBytes;
        try
        {
            // The size check sits inside the try so that an oversized JSON buffer is still zeroed.
            if (json.Length > MaxSessionBytes) throw new InvalidDataException("Sesión demasiado grande.");
            protectedBytes = ProtectedData.Protect(json, Purpose, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
        // The blob goes to a uniquely named sibling, is flushed to disk and is then moved without
        // overwrite. An existing path makes the move throw rather than replace it, and the finally
        // removes the temporary whenever the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(Magic); file.Write(protectedBytes); file.Flush(true); }
            File.Move(temporary, path, overwrite: false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public Pm601Session Load(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file shorter than five bytes cannot hold the marker plus any blob byte, and the upper
        // bound is checked before the whole file is buffered.
        if (file.Length < 5 || file.Length > MaxSessionBytes)
            throw new InvalidDataException("Tamaño de sesión inválido.");
        var bytes = new byte[checked((int)file.Length)];
        file.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("No es una sesión PM601 compatible.");
        // Unprotect runs outside the try, so its failures reach the caller unwrapped; the catch
        // below converts only JSON errors.
        var plain = ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser);
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(plain, Options) ?? throw new InvalidDataException("Sesión vacía.");
            if (envelope.FormatVersion != 1 || envelope.SavedUtc == default) throw new InvalidDataException("Versión de sesión incompatible.");
            var session = envelope.Session; Validate(session);
            // Contenido crudo recobrado/validado primero. Los resultados y la revisión se reconstruyen desde ese propio contenido.
            var savedDossier = session.Dossier;
            // Profile, outcomes and audit are reused as saved, but only re-parsed entries are
            // added to Documents.
            var dossier = new Dossier
            {
                Profile = savedDossier.Profile, Outcomes = savedDossier.Outcomes, Audit = savedDossier.Audit
            };
            var reader = new CfdiReader();
            foreach (var imported in savedDossier.Documents)
            {
                // Each XML is parsed again, and its UUID must equal the saved one. The fresh parse
                // replaces the saved Document, while hash, file name and findings are copied.
                // Validate has already matched each XML against its Sha256.
                var reread = reader.Read(imported.OriginalXml);
                if (reread.Uuid != imported.Document.Uuid) throw new InvalidDataException("UUID no coincide con XML.");
                dossier.Documents.Add(new ImportedDocument { OriginalXml = imported.OriginalXml, Document = reread,
                    Sha256 = imported.Sha256, FileName = imported.FileName, Findings = imported.Findings });
            }
            session.Dossier = dossier;
            var recalculated = Pm601Determination.Create(dossier);
            foreach (var fresh in recalculated.Fields)
            {
                // Single pairs each recalculated field with the saved field of the same code and
                // throws if there is none or more than one. Every computed value comes from the
                // fresh calculation.
                var old = session.Fields.Single(f => f.Codigo == fresh.Codigo);
                fresh.Captura = old.Captura; fresh.Ajuste = old.Ajuste; fresh.Motivo = old.Motivo;
            }
            session.Fields = recalculated.Fields;
            // Una captura/revisión podía serializarse mientras se editaba: al reabrir nunca se conserva una revisión sin recalcular.
            Pm601Determination.InvalidateReview(session);
            Pm601Determination.Rebase(session);
            session.History.Add($"{DateTimeOffset.UtcNow:O} Reabierto: entradas conservadas; revisión y resultados deben renovarse.");
            return session;
        }
        catch (JsonException ex) { throw new InvalidDataException("Sesión dañada o incompatible.", ex); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Throws InvalidDataException at the first failing stage. The stages are: profile kind, year
    /// and rule version; null members; count, size and UUID limits; per-XML SHA-256; then agreement
    /// of fields, document decisions and obligations with a template that Pm601Determination.Create
    /// builds from the same dossier.
    /// </summary>
    private static void Validate(Pm601Session? s)
    {
        // Only a PersonaMoral profile that passes its own Validate with Year 2025 or 2026 is
        // accepted. RuleVersion must equal RulesFor for that year, so a session saved under other
        // rules is refused rather than recomputed under new ones.
        if (s?.Dossier is null || s.Dossier.Profile is null || s.Dossier.Profile.Kind != TaxpayerKind.PersonaMoral ||
            s.Dossier.Profile.Validate() is not null || s.Dossier.Profile.Year is < 2025 or > 2026 ||
            s.Fields is null || s.Documents is null || s.Obligations is null || s.History is null || s.RevisionSnapshot is null ||
            s.History.Count > 10000 || s.RuleVersion != Pm601Session.RulesFor(s.Dossier.Profile.Year))
            throw new InvalidDataException("Sesión PM601 incompatible; no se reasignan reglas silenciosamente.");
        if (s.Dossier.Documents is null || s.Dossier.Outcomes is null || s.Dossier.Audit is null ||
            s.Dossier.Documents.Any(e => e is null || e.OriginalXml is null || e.Document is null || e.Findings is null) ||
            s.Fields.Any(f => f is null) || s.Documents.Any(d => d is null) || s.Obligations.Any(o => o is null))
            throw new InvalidDataException("Sesión incompleta: no se sustituyen campos ausentes por cero.");
        // Up to 2000 documents pass and 2001 do not. XML lengths are summed as long against the 64
        // MiB cap, and two entries sharing a UUID fail the Distinct count.
        if (s.Dossier.Documents.Count > 2000 ||
            s.Dossier.Documents.Sum(e => (long)e.OriginalXml.Length) > MaxTotalXmlBytes ||
            s.Dossier.Documents.Select(e => e.Document.Uuid).Distinct().Count() != s.Dossier.Documents.Count)
            throw new InvalidDataException("Límites o documentos duplicados en sesión.");
        foreach (var imported in s.Dossier.Documents)
        {
            // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so Sha256
            // matches only when stored as uppercase hex.
            if (Convert.ToHexString(SHA256.HashData(imported.OriginalXml)) != imported.Sha256)
                throw new InvalidDataException("Integridad XML no coincide.");
        }
        var template = Pm601Determination.Create(s.Dossier);
        // Fields must carry exactly the template's codes, with the same count, no duplicates and
        // each code present in the template. Captura must lie in 0..1e12 and Ajuste in ±1e12.
        // Document decisions must match the template's UUIDs one-to-one, and there must be exactly
        // six obligations with distinct template codes.
        if (s.Fields.Count != template.Fields.Count || s.Fields.Select(f => f.Codigo).Distinct().Count() != s.Fields.Count ||
            s.Fields.Any(f => !template.Fields.Any(t => t.Codigo == f.Codigo) || f.Motivo.Length > 8000 ||
                f.Captura is < 0 or > 1000000000000m || f.Ajuste is < -1000000000000m or > 1000000000000m) ||
            s.Documents.Count != template.Documents.Count || s.Documents.Select(d => d.Uuid).Distinct().Count() != s.Documents.Count ||
            s.Documents.Any(d => !template.Documents.Any(t => t.Uuid == d.Uuid) || d.MotivoSoporte.Length > 8000) ||
            s.Obligations.Count != 6 || s.Obligations.Select(o => o.Codigo).Distinct().Count() != 6 ||
            s.Obligations.Any(o => !template.Obligations.Any(t => t.Codigo == o.Codigo)))
            throw new InvalidDataException("Campos/decisiones incompatibles.");
    }
}
