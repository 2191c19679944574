using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed partial class CiecBrowserSession
{
    /// <summary>
    /// Reads the main page with AccessScript and sets the access state from it. Runs from the 2 s
    /// timer and after main navigations; a call while another runs returns at once. Blocked, failed
    /// loads and a failed browser keep their state until a navigation or a manual retry, and a
    /// reading taken while the page changed is dropped.
    /// </summary>
    private async Task RefreshAccessAsync()
    {
        if (closing || checkingAccess || automaticNavigationBusy || host.Content is not WebView2 { CoreWebView2: { } core }
            || accessState is CiecAccessState.Blocked or CiecAccessState.LoadFailed or CiecAccessState.BrowserFailed) return;
        checkingAccess = true;
        try
        {
            var navigation = currentNavigation;
            var source = core.Source;
            if (!Allows(source)) return;
            var value = await core.ExecuteScriptAsync(AccessScript).WaitAsync(TimeSpan.FromSeconds(8), cancellation.Token);
            if (closing || navigation != currentNavigation || automaticNavigationBusy || source != core.Source) return;
            using var document = JsonDocument.Parse(value);
            var page = document.RootElement;
            if (page.ValueKind != JsonValueKind.Object) return;
            SetAccess(!page.GetProperty("Ready").GetBoolean() ? CiecAccessState.Loading
                : page.GetProperty("Challenge").GetBoolean() ? CiecAccessState.AccessRequired
                : page.GetProperty("Portal").GetBoolean() ? CiecAccessState.PortalReady
                : page.GetProperty("Empty").GetBoolean() ? CiecAccessState.EmptyPage
                : CiecAccessState.UnknownPage);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or JsonException or KeyNotFoundException || BrowserFailure(ex)) { }
        finally { checkingAccess = false; }
    }

    /// <summary>
    /// Closes the session once: stops the access timer and late downloads, cancels the automatic
    /// flow and reception and waits for them, then disposes popups and views and removes the
    /// scratch profile. True only when the scratch folder was removed.
    /// </summary>
    private async Task<bool> StopCoreAsync()
    {
        accessTimer?.Stop();
        CancelDownloads();
        closing = true;
        SetAccess(CiecAccessState.Closed, false);
        cancellation.Cancel();
        try { if (automaticRun is not null) await automaticRun; } catch (Exception) { }
        try { await Task.WhenAll(processing.ToArray()); } catch (Exception) { }
        await FinishLateInitializationAsync();
        return deferredCleanup is not null && await deferredCleanup;
    }
}
