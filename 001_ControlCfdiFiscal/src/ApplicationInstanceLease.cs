using System.Security.Cryptography;
using System.Text;

namespace ControlCfdiFiscal;

/// <summary>
/// Single-instance lock held for the life of the program: one per user, or one per QA scope.
/// It is a named mutex, so the system frees it when the owning process dies; the next owner then
/// gets AbandonedMutexException, still owns the mutex, and learns it through PreviousOwnerAbandoned.
/// </summary>
internal sealed class ApplicationInstanceLease : IDisposable
{
    private Mutex? mutex;

    private ApplicationInstanceLease(Mutex mutex, bool abandoned)
    {
        this.mutex = mutex;
        PreviousOwnerAbandoned = abandoned;
    }

    internal bool PreviousOwnerAbandoned { get; }

    internal static ApplicationInstanceLease? TryAcquireCurrentUser() =>
        TryAcquire("user:" + Environment.UserDomainName + "\\" + Environment.UserName);

    internal static ApplicationInstanceLease? TryAcquireScope(string scope) => TryAcquire("scope:" + scope);

    /// <summary>
    /// Returns null while another owner holds the lease. The owner text is hashed because mutex
    /// names may not contain backslashes and have a length limit.
    /// </summary>
    private static ApplicationInstanceLease? TryAcquire(string owner)
    {
        var name = @"Local\ControlCfdiFiscal.Instance.v1." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)));
        var candidate = new Mutex(false, name);
        try
        {
            if (candidate.WaitOne(0)) return new ApplicationInstanceLease(candidate, false);
        }
        catch (AbandonedMutexException)
        {
            return new ApplicationInstanceLease(candidate, true);
        }
        catch
        {
            candidate.Dispose();
            throw;
        }
        candidate.Dispose();
        return null;
    }

    /// <summary>
    /// Must run on the thread that acquired the lease, since a mutex is released by its owning thread.
    /// </summary>
    public void Dispose()
    {
        var held = Interlocked.Exchange(ref mutex, null);
        if (held is null) return;
        try { held.ReleaseMutex(); }
        finally { held.Dispose(); }
    }
}
