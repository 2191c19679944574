/*
 * Routes the batch window's WPF events to shared logic: scope, option and advanced-setting changes
 * call Update, while edits to range, period or output call InvalidateConsent. Closing during a run
 * becomes a stop request, and the closed handler releases per-window resources.
 */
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
    private void ScopeChanged(object sender,RoutedEventArgs e)=>Update();
    private void OptionsChanged(object sender,RoutedEventArgs e)=>Update();
    private void RangeEdited(object sender,TextChangedEventArgs e)=>InvalidateConsent();
    private void PeriodChanged(object sender,RoutedEventArgs e)=>InvalidateConsent();
    private void OutputChanged(object sender,RoutedEventArgs e)=>InvalidateConsent();
    private void AdvancedStateChanged(object sender,RoutedEventArgs e)=>Update();
    private void TouchAdvanced(object sender,RoutedEventArgs e)=>Update();
    private void Tick(object? sender,EventArgs e)=>Tick();
    private void WindowClosing(object? sender,CancelEventArgs e)
    {
        // When a batch is running, the close is cancelled and a stop is requested, so the window
        // stays open; otherwise it closes normally.
        if(!busy)return;
        e.Cancel=true;closing=true;RequestStop(SatBatchStopReason.WindowClosed);
        status.Text="Deteniendo y conservando el lote…";
    }
    private void WindowClosed(object? sender,EventArgs e)
    {
        if(prepared!=null)SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();
        localProofClosed=true;CancelLocalProof();
        // SystemEvents is static, so without unsubscribing, its event would keep this window
        // reachable after close.
        pulse.Stop();SystemEvents.SessionSwitch-=OnSessionSwitch;
        foreach(var row in rows)row.Dispose();
        rows.Clear();
    }
    /// <summary>
    /// Passes CancellationToken.None, so no token can cancel this save.
    /// </summary>
    private Task SavePublicationState()=>SavePublicationStateAsync(CancellationToken.None);
    private DateTimeOffset Now()=>runtime.UtcNow;
    private bool SaveMetrics()=>runtime.Metrics.Save(runtime.MetricsFolder);
    private sealed record LocalProofResult(GeneralSatBatchProgress? Progress,bool Available);
}
