using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record GeneralSatBatchProgress(
    string Rfc,
    GeneralSatBatchState State,
    int Cycles,
    DateTimeOffset? NextCheckUtc,
    string Message,
    string? ExcelPath = null)
{
    internal int Rejected305Count { get; init; }
    internal DateTimeOffset? LastCheckUtc { get; init; }
    internal bool CredentialFailure { get; init; }
    internal bool LocalComplete { get; init; }
    internal bool PublicationPending { get; init; }
    internal int PublishedXml { get; init; }
    internal string? RecoveryPath { get; init; }
    internal bool HasRemainingWork { get; init; }
    internal bool PartialCoverage { get; init; }
    internal int PendingQueries { get; init; }
    internal int ReviewQueries { get; init; }
    internal bool PublicationVerified { get; init; }
    internal string? PublicationStamp { get; init; }
    internal int UnconfirmedQueries { get; init; }
    internal bool XmlComplete { get; init; }
    internal int PendingMetadataQueries { get; init; }
    internal int ReviewMetadataQueries { get; init; }
    internal SatBatchStopReason? StopReason { get; init; }
    internal bool? NetworkEligible { get; init; }
    internal string XmlSummary { get; init; } = "";
    internal string TechnicalDetails { get; init; } = "";
    internal string ReviewReason { get; init; } = "";
    internal bool ManualRetryPossible { get; init; }
    internal bool ConfirmedResponseRetryPossible { get; init; }

    /// <summary>
    /// Replaces the record's generated text, which would list the ID, message and paths.
    /// </summary>
    public override string ToString()
        => "Avance del lote SAT (identidades omitidas)";
}

internal sealed partial class GeneralSatBatch
{
    private readonly string[] rfcs;
    private readonly Func<string, CancellationToken, Task<GeneralSatBatchStep>> cycle;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<string, DateTimeOffset?>? accessUntil;
    private int active;

    internal GeneralSatBatch(
        IEnumerable<string> rfcs,
        Func<string, CancellationToken, Task<GeneralSatBatchStep>> cycle,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        // Caducidad del acceso temporal del RFC.
        Func<string, DateTimeOffset?>? accessUntil = null)
    {
        // Copy the input once so the count check, the distinct check and later runs all see the
        // same sequence, even if the source is lazy.
        this.rfcs = rfcs.ToArray();
        // Ordinal comparison means IDs differing only in case count as distinct; an empty list,
        // more than ten IDs, or any duplicate throws before anything else runs.
        if (this.rfcs.Length is < 1 or > 10
            || this.rfcs.Distinct(StringComparer.Ordinal).Count() != this.rfcs.Length)
            throw new ArgumentException("El lote admite de 1 a 10 RFC distintos.");
        // Each ID is checked only after the list passes the size and uniqueness test.
        foreach (string rfc in this.rfcs)
            SatDownloadQuery.ValidateRfc(rfc);
        this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
        // Clock and delay can be injected so scheduling can be driven without real waiting; by
        // default they use UTC time and Task.Delay with the caller's token.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        // Null is allowed; then AccessUntilOf always yields null.
        this.accessUntil = accessUntil;
    }

    public override string ToString()
        => "Descarga secuencial de hasta diez RFC (datos omitidos)";

    private static SatBatchCredentialException Expired()
        => new SatBatchCredentialException("SESION_VENCIDA",
            "Venció el acceso temporal de esta sesión; vuelve a habilitar el RFC para continuar.");

    private DateTimeOffset? AccessUntilOf(GeneralSatBatchProgress state)
        => accessUntil?.Invoke(state.Rfc);
}
