/*
 * Defines the states of a general SAT workflow and an asynchronous portal contract through which
 * slices are queried into pages, pages are selected, chosen UUIDs are requested and folios are
 * downloaded, each call cancellable by token.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal enum GeneralSatWorkflowState { LocallyFinished, Waiting, Pending, InUse, RequiresReview, RequiresAccess }

internal interface ICiecAutoPortal
{
    Task<bool> SupportsAllReceivedDaysAsync(CancellationToken token);
    Task<IReadOnlyList<CiecAutoPage>> QueryAsync(CiecAutoSlice slice, CancellationToken token);
    Task SelectAsync(CiecAutoSlice slice, CiecAutoPage page, CancellationToken token);
    Task<IReadOnlyList<CiecAutoRecovery>> RecoveryAsync(CancellationToken token);
    Task<CiecAutoRequestReply> RequestAsync(string[] selectedUuids, CancellationToken token);
    Task<bool> DownloadAsync(string folio, CancellationToken token);
    Task DelayAsync(CancellationToken token);
}
