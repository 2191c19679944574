using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ControlCfdiFiscal.Services;
using Shapes = System.Windows.Shapes;


namespace ControlCfdiFiscal;
sealed partial class SatBatchWindow : Window
{
    private void ScopeChanged(object a,RoutedEventArgs b)=>Update();
    private void OptionsChanged(object a,RoutedEventArgs b)=>Update();
    /// <summary>
    /// Editing the range, period or output invalidates earlier consent instead of only refreshing
    /// the view.
    /// </summary>
    private void RangeEdited(object a,TextChangedEventArgs b)=>InvalidateConsent();
    private void PeriodChanged(object a,RoutedEventArgs b)=>InvalidateConsent();
    private void OutputChanged(object a,RoutedEventArgs b)=>InvalidateConsent();
    private void AdvancedStateChanged(object a,RoutedEventArgs b)=>Update();
    private void TouchAdvanced(object a,RoutedEventArgs b)=>Update();
    private void Tick(object? a,EventArgs b)=>Tick();
    /// <summary>
    /// While a batch runs, the first close is cancelled and turned into a stop request; the window
    /// closes later, once busy is cleared.
    /// </summary>
    private void WindowClosing(object? a,CancelEventArgs e)
    {
        if(!busy)return;
        e.Cancel=true;closing=true;RequestStop(SatBatchStopReason.WindowClosed);
        status.Text="Deteniendo y conservando el lote…";
    }
    private void WindowClosed(object? a,EventArgs b)
    {
        // Releases the saved execution state for this job folder, only when a batch was prepared.
        if(prepared!=null)SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();
        // Setting the flag before cancelling keeps the local proof from running again after the
        // window is gone.
        localProofClosed=true;CancelLocalProof();
        // Unsubscribing from the static session event lets the window be collected.
        pulse.Stop();SystemEvents.SessionSwitch-=OnSessionSwitch;
        foreach(var row in rows)row.Dispose();
        rows.Clear();
    }
    private Task SavePublicationState()=>SavePublicationStateAsync(CancellationToken.None);
    private DateTimeOffset Now()=>runtime.UtcNow;
    private bool SaveMetrics()=>runtime.Metrics.Save(runtime.MetricsFolder);
    private sealed record LocalProofResult(GeneralSatBatchProgress? Progress,bool Available);
}
