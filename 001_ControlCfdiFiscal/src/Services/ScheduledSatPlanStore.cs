/*
 * Keeps one file per RFC under Root, named by the SHA-256 of the RFC, holding a CSP1 header and
 * then JSON protected with DPAPI for the current Windows user. SaveEdited, Claim and Complete each
 * open a per-RFC lock file exclusively, re-read the current plan and only then call Write. Write
 * builds a temporary file and moves it over the old one. Revision ties the steps together: an edit
 * issues a new one, and a claim or completion carrying an older revision writes nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Guarda la programación de un RFC del usuario Windows. Las escrituras usan un
/// archivo completo y su reemplazo atómico para que reinicios y suspensión no dejen datos parciales.
/// </summary>
internal sealed class ScheduledSatPlanStore
{
    /// <summary>
    /// Used as extra entropy by both Protect and Unprotect, so data protected with different
    /// entropy does not decrypt here.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("ControlCfdiFiscal.ScheduledSatPlan.v1");
    internal string Root { get; }

    internal ScheduledSatPlanStore(string root)
    {
        Root = SubmissionStoragePath.Check(root);
        Directory.CreateDirectory(Root);
    }

    internal string PathFor(string rfc)
    {
        ControlCfdiFiscal.Core.SatDownloadQuery.ValidateRfc(rfc);
        // The RFC becomes 64 uppercase hex characters and does not appear in the file name.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rfc))) + ".csp";
        return SubmissionStoragePath.Check(Path.Combine(Root, name));
    }

    /// <summary>
    /// Opening this file with FileShare.None makes a second concurrent opener fail with IOException
    /// instead of waiting.
    /// </summary>
    private string LockFor(string rfc) => SubmissionStoragePath.Check(PathFor(rfc) + ".lock");

    internal ScheduledSatPlan? Read(string rfc)
    {
        var path = PathFor(rfc);
        if (!File.Exists(path))
        {
            return null;
        }

        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file must hold the 4-byte header plus at least one byte and at most 16384 bytes, which
        // matches the 16380-byte limit in Write.
        if (input.Length is < 5 or > 16384)
        {
            throw new InvalidDataException("Programación local incompleta.");
        }
        var data = new byte[(int)input.Length];
        input.ReadExactly(data);
        if (!data.AsSpan(0, 4).SequenceEqual("CSP1"u8))
        {
            throw new InvalidDataException("Formato de programación incompatible.");
        }
        byte[]? plain = null;
        try
        {
            try
            {
                // Decrypts the bytes after the header for the current user; a
                // CryptographicException becomes InvalidDataException.
                plain = ProtectedData.Unprotect(data.AsSpan(4).ToArray(), Purpose,
                    DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                throw new InvalidDataException("La programación está dañada o pertenece a otra cuenta Windows.");
            }
            try
            {
                // Unknown JSON properties fail the read. A JSON null gives a null plan, which then
                // fails the RFC comparison below.
                var plan = JsonSerializer.Deserialize<ScheduledSatPlan>(plain,
                    new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })?.Validate();
                // The stored RFC must equal the one the file name was derived from.
                if (plan?.Rfc != rfc)
                {
                    throw new InvalidDataException("La programación no corresponde al RFC seleccionado.");
                }

                return plan;
            }
            catch (JsonException)
            {
                throw new InvalidDataException("Datos de programación incompatibles.");
            }
        }
        finally
        {
            // The decrypted JSON is wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Escribe un estado protegido completo y reemplaza el anterior sólo al terminar.</summary>
    private void Write(ScheduledSatPlan plan)
    {
        plan.Validate();
        var path = PathFor(plan.Rfc);
        var json = JsonSerializer.SerializeToUtf8Bytes(plan);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(json, Purpose, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
        if (protectedBytes.Length > 16380)
        {
            throw new InvalidDataException("Programación demasiado grande.");
        }
        var temp = SubmissionStoragePath.Check(path + "." + Guid.NewGuid().ToString("N") + ".partial");
        var incomplete = false;
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The flag is set only after CreateNew succeeds, so a failed create never deletes
                // a file this call did not make.
                incomplete = true;
                output.Write("CSP1"u8);
                output.Write(protectedBytes);
                // Flushes to disk before the move, so the replacement does not publish bytes still
                // held only in cache.
                output.Flush(flushToDisk: true);
            }
            // Replaces the old plan in one step; if anything earlier throws, the finally block
            // removes the temporary file.
            File.Move(temp, path, overwrite: true);
            incomplete = false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (incomplete && File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Una edición siempre invalida el turno ya reclamado y el recordatorio de
    /// depósito. Así un cambio de criterio antes del vencimiento no ejecuta la
    /// query anterior ni el reinicio lo convierte después en automático.
    /// </summary>
    internal ScheduledSatPlan SaveEdited(ScheduledSatPlan plan)
    {
        using var guard = new FileStream(LockFor(plan.Rfc), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // A new Revision makes any Claim or Complete still holding the old plan do nothing.
        // Setting CreatedUtc to now keeps LatestDue from returning slots from before the edit.
        var edited = plan with
        {
            Version = 1, Revision = Guid.NewGuid().ToString("N"),
            CreatedUtc = DateTimeOffset.UtcNow, LastClaimedLocalDate = null,
            LastOutcome = plan.Enabled ? ScheduledOutcome.Idle : ScheduledOutcome.Disabled,
            LastJobId = null
        };
        Write(edited);
        return edited;
    }

    /// <summary>Reclama el turno sólo si el registro sigue habilitado y sin competencia.</summary>
    internal bool Claim(ScheduledSatPlan expected, ScheduledSatSlot slot)
    {
        using var guard = new FileStream(LockFor(expected.Rfc), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var latest = Read(expected.Rfc);
        // Refuses a plan that is missing, disabled, edited since the caller read it, or already
        // claimed for this slot's day or a later one. For example, with day D claimed, a slot for
        // D returns false and a slot for D+1 succeeds.
        if (latest is null || !latest.Enabled || latest.Revision != expected.Revision ||
            (latest.LastClaimedLocalDate is { } claimed && claimed >= slot.LocalDate))
        {
            return false;
        }
        // Records the day as claimed and Running while the lock is held, so for one revision only
        // one caller per day gets true.
        Write(latest with
        {
            LastClaimedLocalDate = slot.LocalDate,
            LastOutcome = ScheduledOutcome.Running
        });
        return true;
    }

    internal void Complete(string rfc, string revision, ScheduledSatSlot slot,
        ScheduledOutcome outcome, string? jobId)
    {
        // Accepts only final outcomes: Claim sets Running and SaveEdited sets Idle.
        if (outcome is ScheduledOutcome.Idle or ScheduledOutcome.Running or ScheduledOutcome.Conflict)
        {
            throw new ArgumentException("Resultado de ejecución inválido.");
        }

        using var guard = new FileStream(LockFor(rfc), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var latest = Read(rfc);
        // A missing plan, a newer revision or a claim that has moved to another day leaves the
        // file untouched, so a late completion cannot overwrite a newer run's state.
        if (latest?.Revision != revision || latest.LastClaimedLocalDate != slot.LocalDate)
        {
            return;
        }
        // If the plan was disabled during the run, Disabled is stored instead of the run's
        // outcome.
        Write(latest with
        {
            LastOutcome = latest.Enabled ? outcome : ScheduledOutcome.Disabled,
            LastJobId = jobId
        });
    }
}

/// <summary>
/// The outcome of one run together with its job identifier, which may be null.
/// </summary>
internal sealed record ScheduledSatRunResult(ScheduledOutcome Outcome, string? JobId);
