/*
 * Runs an XML download follow-up loop and then, when it qualifies, a metadata follow-up loop that
 * uses whatever is left of the same cycle budget. The injected read delegate supplies the latest
 * workflow snapshot between stages. The local WithMetadata function merges each snapshot so that
 * CFDI requests, tracking and packages come from the final XML result and metadata entries come
 * from the newer snapshot. Clock and delay are injectable and are handed to each
 * GeneralSatFollowUp loop, so timing can be controlled from outside.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

// Runs the XML follow-up first and the metadata follow-up after it, preserving the XML-then-metadata precedence.
internal sealed class SatIndividualDownloadCoordinator
{
    private readonly Func<CancellationToken, Task<GeneralSatWorkflowResult>> xmlCycle;
    private readonly Func<CancellationToken, Task<GeneralSatWorkflowResult>> metadataCycle;
    private readonly Func<GeneralSatWorkflowResult> read;
    private readonly Func<CancellationToken, Task>? prepareMetadata;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    internal SatIndividualDownloadCoordinator(
        Func<CancellationToken, Task<GeneralSatWorkflowResult>> xmlCycle,
        Func<CancellationToken, Task<GeneralSatWorkflowResult>> metadataCycle,
        Func<GeneralSatWorkflowResult> read,
        Func<CancellationToken, Task>? prepareMetadata = null,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.xmlCycle = xmlCycle;
        this.metadataCycle = metadataCycle;
        this.read = read;
        this.prepareMetadata = prepareMetadata;
        // With no clock or delay injected, the coordinator uses the real UTC time and Task.Delay.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? Task.Delay;
    }

    internal async Task<GeneralSatFollowUpResult> RunAsync(
        int maxCycles,
        Action<GeneralSatWorkflowResult>? progress,
        CancellationToken token)
    {
        // The XML stage may use the whole maxCycles budget, and its progress callback receives raw
        // results rather than merged ones.
        GeneralSatFollowUpResult xml = await new GeneralSatFollowUp(
            xmlCycle, now, delay)
            .RunAsync(maxCycles, progress, token).ConfigureAwait(false);

        bool xmlFinished = xml.Last.XmlLocallyFinished;
        // Metadata work starts only when the XML side finished locally or needs review, and the
        // loop did not stop at the cycle limit; in every other case the XML result is returned
        // unchanged.
        if ((xmlFinished || xml.Last.State == GeneralSatWorkflowState.RequiresReview) &&
            xml.Stop != GeneralSatFollowUpStop.CycleLimit)
        {
            SatIndividualTraceContext.Current?.Record(
                xmlFinished ? "XML_COMPLETE" : "XML_REVIEW",
                complete: xmlFinished);
            progress?.Invoke(WithMetadata(read()));

            // Preparation is skipped when the merged snapshot already carries a rejected 305
            // request.
            if (prepareMetadata is not null && !WithMetadata(read()).HasRejectedRequest305)
            {
                // Cancellation and any exception type not listed below propagate to the caller.
                try { await prepareMetadata(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) when (
                    error is IOException or InvalidDataException
                    or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                {
                    // Listed I/O, data, access and cryptography failures become a RequiresReview
                    // result marked as pending preparation, counted with only the XML cycles.
                    SatIndividualTraceContext.Current?.Record("METADATA_PREPARATION", error.GetType().Name);
                    GeneralSatWorkflowResult safe = WithMetadata(read()) with
                    {
                        State = GeneralSatWorkflowState.RequiresReview,
                        FailureBeforeSend = "METADATA_PREPARACION_PENDIENTE"
                    };
                    progress?.Invoke(safe);
                    return new GeneralSatFollowUpResult(safe, xml.Cycles, GeneralSatFollowUpStop.StateReached);
                }
            }
            token.ThrowIfCancellationRequested();
            GeneralSatWorkflowResult current = WithMetadata(read());
            // If no metadata request exists after preparation, there is nothing to follow up, so
            // the current snapshot ends the run.
            if (!current.Requests.Any(request => request.Content == SatDownloadContent.Metadata))
            {
                return new GeneralSatFollowUpResult(current, xml.Cycles, GeneralSatFollowUpStop.StateReached);
            }
            // Metadata gets only the remaining budget: with maxCycles 5 and 3 XML cycles used, it
            // gets 2; with 5 used, the run stops here at CycleLimit.
            if (xml.Cycles >= maxCycles)
            {
                return new GeneralSatFollowUpResult(current, xml.Cycles, GeneralSatFollowUpStop.CycleLimit);
            }
            GeneralSatFollowUpResult metadata = await new GeneralSatFollowUp(
                metadataCycle, now, delay)
                .RunAsync(maxCycles - xml.Cycles, r => progress?.Invoke(
                    WithMetadata(r)), token).ConfigureAwait(false);
            // A rejected prior 305 settlement governs the outer state for the whole mixed workflow.
            bool rejected305 = xml.Last.HasRejectedRequest305 && metadata.Last.State is
                GeneralSatWorkflowState.RequiresReview or GeneralSatWorkflowState.RequiresAccess;
            // The metadata state wins if XML finished, if a rejected 305 combines with metadata
            // needing review or access, or if metadata failed before sending; otherwise the XML
            // state (for example RequiresReview) is kept.
            GeneralSatWorkflowState mixedState = xmlFinished || rejected305 ||
                metadata.Last.FailureBeforeSend is not null ? metadata.Last.State : xml.Last.State;
            // NextCheckUtc is kept only for a Waiting outcome, and the total cycle count adds both
            // stages.
            GeneralSatWorkflowResult combined = WithMetadata(read()) with
            {
                State = mixedState,
                NextCheckUtc = mixedState == GeneralSatWorkflowState.Waiting ? metadata.Last.NextCheckUtc : null,
                FailureBeforeSend = metadata.Last.FailureBeforeSend
            };
            progress?.Invoke(combined);
            return new GeneralSatFollowUpResult(combined, xml.Cycles + metadata.Cycles, metadata.Stop);
        }
        return xml;

        // Captures xml, so CFDI entries stay frozen at the end of the XML stage even if later
        // reads show different ones.
        GeneralSatWorkflowResult WithMetadata(GeneralSatWorkflowResult latest) => latest with
        {
            Requests = xml.Last.Requests.Where(r => r.Content == SatDownloadContent.Cfdi)
                .Concat(latest.Requests.Where(r => r.Content == SatDownloadContent.Metadata)).ToArray(),
            Tracking = xml.Last.Tracking.Where(r => r.Content == SatDownloadContent.Cfdi)
                .Concat(latest.Tracking.Where(r => r.Content == SatDownloadContent.Metadata)).ToArray(),
            Packages = xml.Last.Packages.Where(r => r.Content == SatDownloadContent.Cfdi)
                .Concat(latest.Packages.Where(r => r.Content == SatDownloadContent.Metadata)).ToArray()
        };
    }
}
