/*
 * View model for the main window. It loads settings, creates the sing-box tunnel service and fills
 * the server list, then runs two loops for the life of the window: a 100 ms DispatcherTimer that
 * animates the ping graph, and an async monitor loop that measures latency to the selected server
 * and samples tunnel diagnostics every two seconds. Changing the selected server or the tunnel
 * state resets the ping state. The commands start or stop the tunnel, switch the language and open
 * the payment dialog, saving settings where they change them. DisposeAsync stops the timer,
 * cancels and awaits the monitor loop, and then stops the tunnel.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using VPN.Models;
using VPN.Services;

namespace VPN.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    public const double PingGraphWidth = 560;
    public const double PingGraphHeight = 150;
    /// <summary>
    /// This is the pause between monitor samples, and also the wait after a sample throws.
    /// </summary>
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(2);

    private readonly AppSettings settings;
    private readonly SingBoxTunnelService tunnelService;
    private readonly DispatcherTimer animationTimer;
    private readonly CancellationTokenSource monitorCancellation = new();
    private readonly Task monitorTask;

    private readonly List<int?> pingHistory = new();
    private readonly List<int> lossHistory = new();
    private readonly List<double> pingGraphTargetValues = new();
    private readonly List<double> pingGraphRenderedValues = new();
    private double pingGraphPhase;
    private double pingGraphScaleMin;
    /// <summary>
    /// The starting maximum of 120 matches the initial 120/60/0 ms scale labels below.
    /// </summary>
    private double pingGraphScaleMax = 120;
    private int? lastSuccessfulPingMs;
    private int? lastDirectServerPingMs;
    private int? lastTunnelExitPingMs;
    private int consecutivePingTimeouts;

    private readonly List<double> trafficRxRateHistory = new();
    private readonly List<double> trafficTxRateHistory = new();
    private readonly List<double> packetRxRateHistory = new();
    private readonly List<double> transportTcpRateHistory = new();
    private readonly List<double> transportUdpRateHistory = new();
    /// <summary>
    /// Holds the snapshot from the previous sample and is null until the first sample finishes.
    /// While it is null, SampleDiagnosticsAsync uses one second and zero deltas.
    /// </summary>
    private SingBoxTunnelService.TunnelDiagnosticsSnapshot? previousDiagnostics;

    /// <summary>
    /// The generated SelectedServer property calls OnSelectedServerChanged below whenever the value
    /// actually changes.
    /// </summary>
    [ObservableProperty]
    private VpnServer? selectedServer;

    [ObservableProperty]
    private bool isTunnelRunning;

    [ObservableProperty]
    private string serverPingLabel = "—";

    [ObservableProperty]
    private string pingAverageLabel = "—";

    [ObservableProperty]
    private string pingJitterLabel = "—";

    [ObservableProperty]
    private string pingLossLabel = "—";

    [ObservableProperty]
    private string pingQualityLabel = string.Empty;

    [ObservableProperty]
    private string dnsStatusLabel = string.Empty;

    [ObservableProperty]
    private string pingScaleTopLabel = "120 ms";

    [ObservableProperty]
    private string pingScaleMidLabel = "60 ms";

    [ObservableProperty]
    private string pingScaleBottomLabel = "0 ms";

    [ObservableProperty]
    private PointCollection pingGraphPoints = new();

    [ObservableProperty]
    private string logText = string.Empty;

    [ObservableProperty]
    private string diagnosticsReport = string.Empty;

    public MainViewModel()
    {
        // Servers are added before SelectedServer is assigned so that FirstOrDefault can see them.
        settings = AppSettings.Load(AppSettings.DefaultPath);
        // The service's working folder is VPN\singbox under the user's local application data
        // folder.
        tunnelService = new SingBoxTunnelService(
            settings.SingBoxPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VPN", "singbox"));

        foreach (var server in settings.Servers)
            Servers.Add(server);

        // This reset runs even when no server is selected. Assigning SelectedServer resets the
        // ping state again only if the value changes, which does not happen with an empty list
        // because null replaces null.
        ResetPingState();
        UpdateDiagnosticCharts();
        SelectedServer = Servers.FirstOrDefault();

        // The timer ticks on the dispatcher of the constructing thread and redraws the graph more
        // often than the two-second samples arrive.
        animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        animationTimer.Tick += (_, _) =>
        {
            AnimatePingGraph();
            NotifyPingGraphProperties();
        };
        animationTimer.Start();
        // The loop is started without being awaited. The task is stored so DisposeAsync can wait
        // for it to finish.
        monitorTask = RunMonitorLoopAsync(monitorCancellation.Token);
    }

    public ObservableCollection<VpnServer> Servers { get; } = new();

    public ObservableCollection<PingGraphMarker> PingGraphMarkers { get; } = new();

    public ObservableCollection<LossGraphBar> PacketLossBars { get; } = new();

    public ObservableCollection<DiagnosticGraphBar> TrafficDownBars { get; } = new();

    public ObservableCollection<DiagnosticGraphBar> TrafficUpBars { get; } = new();

    public ObservableCollection<DiagnosticGraphBar> PacketRateBars { get; } = new();

    public ObservableCollection<DiagnosticGraphBar> TransportTcpBars { get; } = new();

    public ObservableCollection<DiagnosticGraphBar> TransportUdpBars { get; } = new();

    /// <summary>
    /// The geometry is rebuilt from PingGraphPoints on every read.
    /// </summary>
    public Geometry PingGraphLineGeometry => BuildLineGeometry(PingGraphPoints);

    public Geometry PingGraphAreaGeometry => BuildAreaGeometry(PingGraphPoints);

    // The dot sits on the last point of the line, centred like the 8 px markers.
    public double PingGraphDotLeft => PingGraphPoints.Count == 0 ? 0 : Math.Max(0, PingGraphPoints[^1].X - 4);

    public double PingGraphDotTop => PingGraphPoints.Count == 0 ? 0 : Math.Max(0, PingGraphPoints[^1].Y - 4);

    public string SelectedEndpointLabel => SelectedServer?.Endpoint ?? "—";

    /// <summary>
    /// Ping history belongs to a single server, so it is cleared when the selection changes.
    /// SelectedEndpointLabel is derived from the selection, so it has to be notified manually.
    /// </summary>
    partial void OnSelectedServerChanged(VpnServer? value)
    {
        ResetPingState();
        OnPropertyChanged(nameof(SelectedEndpointLabel));
        NotifyLanguageProperties();
    }

    /// <summary>
    /// The ping state is also reset when the tunnel starts or stops.
    /// </summary>
    partial void OnIsTunnelRunningChanged(bool value)
    {
        ResetPingState();
        NotifyLanguageProperties();
    }

    /// <summary>
    /// Each list is copied with ToList, so later edits to the settings lists do not change options
    /// that were already handed to the tunnel service.
    /// </summary>
    private RoutingOptions BuildRoutingOptions()
    {
        return new RoutingOptions(
            settings.RoutingMode,
            settings.ProxyApplications.ToList(),
            settings.ProxyDomains.ToList(),
            settings.DirectApplications.ToList(),
            settings.DirectDomains.ToList());
    }

    /// <summary>
    /// This generates ToggleConnectionCommand for binding.
    /// </summary>
    [RelayCommand]
    private async Task ToggleConnectionAsync()
    {
        // The selection is captured once, so the log lines and the error handling refer to this
        // server even if the selection changes during the await.
        var server = SelectedServer;
        if (server == null)
            return;

        try
        {
            if (IsTunnelRunning)
            {
                await tunnelService.StopAsync();
                IsTunnelRunning = false;
                AppendLog($"Disconnected from {server.Name}.");
            }
            else
            {
                await tunnelService.StartAsync(server, BuildRoutingOptions());
                IsTunnelRunning = true;
                AppendLog($"Connected to {server.Name} ({server.Endpoint}), mode {settings.RoutingMode}.");
            }
        }
        catch (Exception ex)
        {
            // After a failure, the running state is read back from the service rather than
            // assumed, so IsTunnelRunning matches what IsConnected reports for this profile.
            IsTunnelRunning = tunnelService.IsConnected(server.ProfileName);
            AppendLog("Tunnel error: " + ex.Message);
            DebugLogService.Warn($"Tunnel toggle for {server.ProfileName} failed: {ex}");
        }
    }

    [RelayCommand]
    private void SwitchLanguage()
    {
        // Toggles between "ru" and "en" and saves the choice immediately.
        settings.Language = IsEnglish ? "ru" : "en";
        settings.Save(AppSettings.DefaultPath);
        NotifyLanguageProperties();
    }

    [RelayCommand]
    private void OpenSubscription()
    {
        var window = new PaymentWindow(
            settings.ControlPlaneHost,
            settings.ControlPlanePort,
            settings.Email,
            !string.IsNullOrWhiteSpace(settings.SubscriptionKey))
        {
            Owner = Application.Current.MainWindow
        };

        // Only a dialog result of true continues, so cancelling or closing leaves the settings
        // unchanged.
        if (window.ShowDialog() != true)
            return;

        var outcome = window.PaymentOutcome;
        settings.Email = outcome.Email;
        settings.SubscriptionLogin = outcome.Login;
        settings.SubscriptionKey = outcome.Key;
        settings.SubscriptionExpires = outcome.Expires;
        settings.Save(AppSettings.DefaultPath);
        AppendLog($"Subscription {(outcome.Extended ? "extended" : "paid")}: {outcome.Email}, login {outcome.Login}, key {outcome.Key}, expires {outcome.Expires:yyyy-MM-dd HH:mm}.");
    }

    /// <summary>
    /// Each iteration measures latency, samples diagnostics and then waits. Cancellation ends the
    /// loop quietly. Any other exception is logged and followed by a full interval wait that
    /// ignores the token, and the while condition then checks for cancellation.
    /// </summary>
    private async Task RunMonitorLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var server = SelectedServer;
                if (server != null)
                {
                    var milliseconds = await MeasureVisibleLatencyAsync(server, cancellationToken);
                    // A sample measured for a server that is no longer selected would land on the
                    // new server's freshly reset graph.
                    if (ReferenceEquals(server, SelectedServer))
                        PushPingSample(server, milliseconds);
                }

                // Diagnostics are sampled even when no server is selected.
                await SampleDiagnosticsAsync();
                await Task.Delay(MonitorInterval, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                DebugLogService.Warn("Monitor sample failed: " + ex);
                await Task.Delay(MonitorInterval, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The capture runs on the thread pool, and the time between snapshots comes from their
    /// timestamps. For example, samples taken at 10.0 s and 12.1 s give 2.1 seconds. The 0.001
    /// floor keeps a zero or negative gap from producing a divide by zero or negative rates.
    /// </summary>
    private async Task SampleDiagnosticsAsync()
    {
        var current = await Task.Run(tunnelService.CaptureDiagnostics);
        var previous = previousDiagnostics;
        var seconds = previous == null ? 1 : Math.Max(0.001, (current.TimeUtc - previous.TimeUtc).TotalSeconds);

        // Returns 0 on the first sample, and otherwise the non-negative change in the selected
        // counter.
        long Delta(Func<SingBoxTunnelService.TunnelDiagnosticsSnapshot, long> read) =>
            previous == null ? 0 : NonNegativeDelta(read(current), read(previous));

        var rxDelta = Delta(s => s.BytesReceived);
        var txDelta = Delta(s => s.BytesSent);
        var rxPacketDelta = Delta(s => s.PacketsReceived);
        var txPacketDelta = Delta(s => s.PacketsSent);
        var tcpInDelta = Delta(s => s.TcpSegmentsReceived);
        var tcpOutDelta = Delta(s => s.TcpSegmentsSent);
        var tcpRetransDelta = Delta(s => s.TcpSegmentsResent);
        var udpInDelta = Delta(s => s.UdpDatagramsReceived);
        var udpOutDelta = Delta(s => s.UdpDatagramsSent);
        // The counters are summed before subtracting. For example, discarded going from 10 to 12
        // and errors from 3 to 4 give totals of 13 and 16, so the delta is 3.
        var udpDropErrorDelta = Delta(s => s.UdpIncomingDatagramsDiscarded + s.UdpIncomingDatagramsWithErrors);
        var ipDropErrorDelta = Delta(s => s.IpReceivedPacketsDiscarded + s.IpReceivedPacketsWithErrors + s.IpOutputPacketsDiscarded + s.IpOutputPacketsWithNoRoute);

        // The graph receives per-second rates, with TCP and UDP counting inbound and outbound
        // together.
        PushDiagnosticSamples(
            rxDelta / seconds,
            txDelta / seconds,
            rxPacketDelta / seconds,
            (tcpInDelta + tcpOutDelta) / seconds,
            (udpInDelta + udpOutDelta) / seconds);
        DiagnosticsReport = FormatDiagnosticSnapshot(
            current,
            previous,
            seconds,
            rxDelta,
            txDelta,
            rxPacketDelta,
            txPacketDelta,
            tcpInDelta,
            tcpOutDelta,
            tcpRetransDelta,
            udpInDelta,
            udpOutDelta,
            udpDropErrorDelta,
            ipDropErrorDelta);
        // The snapshot is stored only after the report is built, so it becomes the baseline for
        // the next sample.
        previousDiagnostics = current;
    }

    /// <summary>
    /// The order matters. The loop is cancelled and awaited before the tunnel stops so that no
    /// sample runs during shutdown, and the token source is disposed only after the loop that uses
    /// its token has finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        animationTimer.Stop();
        monitorCancellation.Cancel();
        await monitorTask;
        await tunnelService.StopAsync();
        monitorCancellation.Dispose();
    }
}
