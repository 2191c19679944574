/*
 * Keeps a per-Windows-account trial record on disk as a four-byte header followed by
 * DPAPI-encrypted JSON of a TrialState, bound to the current user and a fixed entropy value.
 * Activate creates the file once. BeginTaxpayerWork, BeginTaxpayerBatch and Observe all go through
 * Apply. Apply holds an exclusive sidecar lock file while it reads and checks the state, runs a
 * TrialPolicy rule, and writes the result back only if it changed and did not move backward.
 * Rewrites go to a temporary file that File.Replace swaps in.
 */
using ControlCfdiFiscal.Core.Licensing;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed class TrialLedgerStore
{
    /// <summary>
    /// Header checked before decryption; Read's minimum length of 5 requires at least one encrypted
    /// byte after it.
    /// </summary>
    private static readonly byte[] Magic = "CFT1"u8.ToArray();
    /// <summary>
    /// Used as DPAPI entropy on both Protect and Unprotect, so a different value makes existing
    /// files undecryptable.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.TrialLedger.v1"u8.ToArray();
    private readonly string path;

    internal TrialLedgerStore(string? path = null)
    {
        // The lock file and temporary files are named by appending to this path, so they sit
        // beside the ledger.
        this.path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlCfdiFiscal", "Licensing", "trial.cft");
    }

    internal TrialState? Read()
    {
        // A missing file means not activated; unreadable, oversized or foreign files throw
        // instead, so damage is never treated as absence.
        if (!File.Exists(path)) return null;
        byte[] file = File.ReadAllBytes(path);
        // Accepts 5 to 16384 bytes, matching Write's cap of 16384 minus the 4 header bytes for the
        // encrypted part.
        if (file.Length is < 5 or > 16 * 1024 || !file.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Demo local ilegible; conservar el archivo para revisión.");
        byte[] data;
        // CurrentUser scope means a file copied from another account fails here and is reported as
        // an account mismatch.
        try { data = ProtectedData.Unprotect(file.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser); }
        catch (CryptographicException exception) { throw new InvalidDataException("Demo local no corresponde a esta cuenta Windows.", exception); }
        try
        {
            TrialState state = JsonSerializer.Deserialize<TrialState>(data) ?? throw new InvalidDataException("Demo local vacía.");
            // Runs the policy check with the state's own LastObservedUtc; its decision is
            // discarded, so only a throw affects Read.
            TrialPolicy.Check(state, state.LastObservedUtc);
            return state;
        }
        catch (JsonException exception) { throw new InvalidDataException("Demo local ilegible; conservar el archivo para revisión.", exception); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    internal TrialState Activate(DateTimeOffset nowUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using FileStream gate = Gate();
        // Checked while holding the lock so two processes cannot both activate; WriteNew's
        // CreateNew also fails if the file appears.
        if (File.Exists(path)) throw new InvalidOperationException("La demo ya fue activada en esta cuenta Windows.");
        TrialState state = TrialPolicy.Activate(nowUtc);
        WriteNew(state);
        return state;
    }

    internal TrialDecision BeginTaxpayerWork(string confirmedRfc, DateTimeOffset nowUtc) => Apply(state => TrialPolicy.BeginTaxpayerWork(state, confirmedRfc, nowUtc));
    internal TrialDecision BeginTaxpayerBatch(IEnumerable<string> confirmedRfcs, DateTimeOffset nowUtc) => Apply(state => TrialPolicy.BeginTaxpayerBatch(state, confirmedRfcs, nowUtc));
    internal TrialDecision Observe(DateTimeOffset nowUtc) => Apply(state => TrialPolicy.Check(state, nowUtc));

    private TrialDecision Apply(Func<TrialState, TrialDecision> rule)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using FileStream gate = Gate();
        // Read happens inside the lock, so read, rule and write form one serialized step across
        // processes.
        TrialState state = Read() ?? throw new InvalidOperationException("La demo aún no fue activada.");
        TrialDecision decision = rule(state);
        if (decision.State != state)
        {
            // Enforces that the ledger only moves forward: ActivatedUtc is unchanged,
            // LastObservedUtc is not earlier, and every used RFC survives (ordinal). Loaded {A,B}
            // and new {A} leaves B in Except, so it throws and the file is untouched.
            if (decision.State.ActivatedUtc != state.ActivatedUtc || decision.State.LastObservedUtc < state.LastObservedUtc || state.UsedTaxpayerRfcs.Except(decision.State.UsedTaxpayerRfcs, StringComparer.Ordinal).Any())
                throw new InvalidOperationException("La demo no puede retroceder ni liberar RFC usados.");
            Replace(decision.State);
        }
        return decision;
    }

    /// <summary>
    /// FileShare.None makes a second opener fail with a sharing violation until this stream is
    /// disposed.
    /// </summary>
    private FileStream Gate() => new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    private void WriteNew(TrialState state)
    {
        using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        Write(file, state);
    }

    private void Replace(TrialState state)
    {
        // A random name with CreateNew means the file is never an existing one, and it sits beside
        // the target for File.Replace.
        string replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream file = new(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None)) Write(file, state);
        // The complete new file replaces the ledger in one step, so an interrupted write leaves
        // the old ledger intact; null keeps no backup.
        File.Replace(replacement, path, null);
    }

    private void Write(FileStream file, TrialState state)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(state);
        try
        {
            byte[] protectedData = ProtectedData.Protect(data, Purpose, DataProtectionScope.CurrentUser);
            // The cap keeps every written file within Read's size limit.
            if (protectedData.Length > 16 * 1024 - 4) throw new InvalidDataException("Estado de demo demasiado grande.");
            file.Write(Magic);
            file.Write(protectedData);
            file.Flush(flushToDisk: true);
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
}
