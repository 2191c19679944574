/*
 * Checks that a lease on one scope blocks a second acquirer on another thread while it is held,
 * and that the scope is granted again once the first lease is disposed.
 */
namespace ControlCfdiFiscal.Tests;

public class ApplicationInstanceLeaseTests
{
    [Fact]
    public void SecondAcquireOfTheSameScopeFailsUntilTheFirstIsDisposed()
    {
        string scope = "prueba-" + Guid.NewGuid().ToString("N");
        // A mutex is reentrant for its owning thread, so the second owner tries from its own thread.
        bool AcquireElsewhere()
        {
            bool acquired = false;
            var thread = new Thread(() =>
            {
                using var other = ApplicationInstanceLease.TryAcquireScope(scope);
                // The using disposes the thread's lease when the lambda ends, so a successful
                // probe does not keep the scope.
                acquired = other is not null;
            });
            thread.Start();
            thread.Join();
            return acquired;
        }

        var first = ApplicationInstanceLease.TryAcquireScope(scope);
        Assert.NotNull(first);
        Assert.False(first.PreviousOwnerAbandoned);
        Assert.False(AcquireElsewhere());

        first.Dispose();
        Assert.True(AcquireElsewhere());
    }
}
