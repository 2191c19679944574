namespace ControlCfdiFiscal.Services;

// Explicitly propagates one operation trace to service phases without changing account session ownership.
internal static class SatIndividualTraceContext
{
    private static readonly AsyncLocal<SatIndividualSessionTrace?> current = new();
    internal static SatIndividualSessionTrace? Current => current.Value;

    internal static IDisposable Enter(SatIndividualSessionTrace trace)
    {
        // The outer trace is captured so nested Enter calls restore it when their scope ends.
        var previous = current.Value;
        current.Value = trace;
        // Dispose restores the previous value every time it is called, so each scope should be
        // disposed once, in reverse order.
        return new Scope(() => current.Value = previous);
    }

    private sealed class Scope(Action done) : IDisposable
    {
        public void Dispose() => done();
    }
}
