/*
 * Holds the state of a WPF window for a SAT batch: an observable row list, cancellation sources,
 * status flags and timestamps.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;
using Forms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrush = System.Windows.Media.SolidColorBrush;
using Threading = System.Windows.Threading;

namespace ControlCfdiFiscal;

internal sealed partial class SatBatchWindow : Window
{
    /// <summary>
    /// ObservableCollection raises change notifications when rows are added or removed.
    /// </summary>
    private readonly ObservableCollection<SatBatchRow> rows = [];
    private GeneralSatBatchSaved? prepared;
    private string savedPath = "";
    private CancellationTokenSource? cancellation;
    private bool busy, closing, locked, networkSession, updating, publicationUnknown;
    /// <summary>
    /// A HashSet stores each row at most once, so a row cannot be recorded twice.
    /// </summary>
    private readonly HashSet<SatBatchRow> subscribedRows = [];
    private DateTimeOffset? lastOperationUtc;
    private long scopeRevision;
    private bool publishedResultsKnown;
    /// <summary>
    /// Starting at MinValue makes any real timestamp compare as later.
    /// </summary>
    private DateTimeOffset lastLocalProofUtc = DateTimeOffset.MinValue;
    private CancellationTokenSource? localProofCancellation;
    private Task? localProofTask;
    private bool localProofClosed;
    private SatBatchStopReason? requestedStopReason;
    private bool startingExecution;
    private string? recoveryContinuationRoot;

    private bool filesOnDisk;
    /// <summary>
    /// Getter-only, so callers can fill this list but cannot replace it.
    /// </summary>
    internal List<OrganizedOutputResult> PreloadOutputs { get; } = [];
}
