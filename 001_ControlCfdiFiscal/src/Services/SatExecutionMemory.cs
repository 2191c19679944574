/*
 * Holds in-memory values for one download run, keyed by full file paths beneath a private Root
 * created under SharedRoot\Downloads. A process-wide registry maps each Root to its instance, so
 * Find can locate the owning memory from any path inside it by walking up parent directories. One
 * lock serializes access, and each instance accessor throws ObjectDisposedException once Dispose
 * has run. Dispose zeroes stored byte arrays, clears the map, unregisters the root and calls
 * SatXmlDeliverySession.Forget for it. Claim is separate from this: it holds exclusive per-RFC
 * lock files for the life of a batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class SatExecutionMemory : IDisposable
{
    /// <summary>
    /// Keyed case-insensitively, matching the path comparisons used elsewhere in the class.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SatExecutionMemory> active = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
    private readonly object sync = new();
    private bool closed;

    private SatExecutionMemory(string sharedRoot)
    {
        SharedRoot = SubmissionStoragePath.Check(sharedRoot);
        // The GUID folder gives each run its own Root; TryAdd fails only if that root is already
        // registered.
        Root = SubmissionStoragePath.Check(Path.Combine(SharedRoot, "Downloads", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Root);
        if (!active.TryAdd(Root, this))
        {
            throw new InvalidOperationException();
        }
    }

    internal string Root { get; }

    internal string SharedRoot { get; }

    /// <summary>
    /// The memory is reachable afterwards only through Find on paths under the returned store's
    /// root.
    /// </summary>
    internal static GeneralSatJobStore Begin(string sharedRoot)
    {
        var memory = new SatExecutionMemory(sharedRoot);
        return new GeneralSatJobStore(memory.Root);
    }

    /// <summary>
    /// Claims the output root for one batch: one exclusive lock file per requested RFC under the
    /// root, so another window or process cannot drive the same RFC into the same folder. File
    /// names are SHA-256 hashes, so no RFC appears on disk. The claim ends when the lease is
    /// disposed; a failed claim leaves no lock behind.
    /// </summary>
    internal static IDisposable Claim(string root, IEnumerable<GeneralSatBatchCredential> credentials)
    {
        var folder = SubmissionStoragePath.Check(Path.Combine(SubmissionStoragePath.Check(root), "BatchClaims"));
        Directory.CreateDirectory(folder);
        var files = new List<FileStream>();
        try
        {
            // Ordinal order makes every batch take its locks in the same sequence.
            foreach (var rfc in credentials.Select(c => c.Rfc).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
                files.Add(new(SubmissionStoragePath.Check(Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rfc))) + ".lock")),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            return new ClaimLease(files);
        }
        catch (IOException)
        {
            // An IOException while opening with FileShare.None means another holder has the lock.
            // Streams already opened are released before the error is rethrown as a message.
            foreach (var file in files) file.Dispose();
            throw new InvalidOperationException("Otro lote usa esta carpeta para alguno de estos RFC. Espera a que termine o elige otra carpeta.");
        }
        catch { foreach (var file in files) file.Dispose(); throw; }
    }

    /// <summary>
    /// Releasing the lease closes every lock file at once.
    /// </summary>
    private sealed class ClaimLease(List<FileStream> files) : IDisposable
    {
        public void Dispose() { foreach (var file in files) file.Dispose(); }
    }

    internal static SatExecutionMemory? Find(string path)
    {
        // Walks from the full path up to the drive root, where GetDirectoryName returns null. The
        // nearest registered ancestor, or the path itself, wins.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (active.TryGetValue(current, out var memory))
            {
                return memory;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false when no run owns the path.
    /// </summary>
    internal static bool Exists(string path) => Find(path)?.Contains(path) ?? false;

    internal bool Contains(string path)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            return values.ContainsKey(Path.GetFullPath(path));
        }
    }

    internal bool Is<T>(string path)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            return values.TryGetValue(Path.GetFullPath(path), out var value) && value is T;
        }
    }

    internal string[] Paths(string prefix)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // The prefix is compared as given, without GetFullPath, unlike the stored keys.
            return values.Keys.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    internal string Digest(string path)
    {
        path = Path.GetFullPath(path);
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (!values.TryGetValue(path, out var value) || value is null)
            {
                throw new InvalidDataException();
            }

            // Hashes the UTF-8 path followed by the value's JSON under its runtime type, so the
            // same value at two paths gives two digests. The JSON bytes are zeroed afterwards.
            var serialized = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType());
            try
            {
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path).Concat(serialized).ToArray()));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(serialized);
            }
        }
    }

    internal void Put<T>(string path, T value, bool replace = false)
    {
        path = Path.GetFullPath(path);
        // The path must lie strictly below Root; the separator check rejects Root itself and
        // siblings such as Root plus extra letters.
        if (!path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException();
        }

        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // Without replace, a second Put on the same path throws IOException, as an existing
            // file would.
            if (!replace && values.ContainsKey(path))
            {
                throw new IOException();
            }

            values[path] = value;
        }
    }

    internal T Get<T>(string path)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // A stored value of another type fails the same way as a missing one.
            if (values.TryGetValue(Path.GetFullPath(path), out var value) && value is T typed)
            {
                return typed;
            }

            throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Starts from the request's fresh history and replays any stored attempts. A stored value must
    /// be a SatVerificationHistory with the same RequestId and RequesterRfc, or the call throws.
    /// Nothing is written back.
    /// </summary>
    internal SatVerificationHistory History(string path, SatVerificationRequest request)
    {
        var history = request.CreateHistory();
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (values.TryGetValue(path, out var value))
            {
                var stored = (SatVerificationHistory)value!;
                if (stored.RequestId != history.RequestId || stored.RequesterRfc != history.RequesterRfc)
                {
                    throw new InvalidDataException();
                }

                foreach (var attempt in stored.Attempts)
                {
                    history.Record(attempt);
                }
            }
        }

        return history;
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            foreach (var value in values.Values)
            {
                // Byte arrays are wiped before the map is cleared; other values are only dropped.
                if (value is byte[] bytes)
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }

            values.Clear();
            // After unregistering, Find and Exists no longer reach this run.
            active.TryRemove(Root, out _);
            SatXmlDeliverySession.Forget(Root);
        }
    }
}
