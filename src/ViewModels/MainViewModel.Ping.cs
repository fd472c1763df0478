/*
 * Keeps live latency statistics for the selected VPN server and turns them into labels, a smoothed
 * ping graph, loss bars and traffic bars. MeasureVisibleLatencyAsync produces one sample, with
 * null meaning a timeout. PushPingSample adds it to the rolling windows, recomputes the average,
 * jitter, loss and quality labels, and replaces the graph targets. AnimatePingGraph then turns
 * those targets into a scale, points and markers, and the geometry builders draw a spline through
 * the points. ResetPingState returns all of this shared state to its starting values, and the
 * diagnostic bar charts keep their own separate histories.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VPN.Models;
using VPN.Services;
using VPN.Views;

namespace VPN.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private static readonly TimeSpan SubscriptionPingCacheTtl = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SubscriptionGuardInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan VpnHealthInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan VpnHealthReconnectCooldown = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ClientUpdatePollInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ClientVersionCheckMinInterval = TimeSpan.FromSeconds(20);

    private sealed record TunnelVerification(bool Verified, string ExternalIp, string Reason);

    /// <summary>
    /// Clears every ping series and label. When the catalog ping is positive, it is kept as
    /// lastSuccessfulPingMs so the readout can show it before any live sample. The 0–120 scale
    /// matches the scale labels set further down.
    /// </summary>
    private void ResetPingState()
    {
        pingHistory.Clear();
        lossHistory.Clear();
        pingGraphTargetValues.Clear();
        pingGraphRenderedValues.Clear();
        PingGraphMarkers.Clear();
        PacketLossBars.Clear();
        pingGraphPhase = 0;
        lastSuccessfulPingMs = SelectedServer?.PingMs > 0 ? SelectedServer.PingMs : null;
        consecutivePingTimeouts = 0;
        pingGraphScaleMin = 0;
        pingGraphScaleMax = 120;

        // No server shows "No server". A running tunnel shows "Measuring..." until a sample
        // arrives. Otherwise the catalog figure is shown, or "Queued" when there is none.
        ServerPingLabel = SelectedServer == null ? "No server" : IsTunnelRunning ? "Measuring..." : lastSuccessfulPingMs.HasValue ? $"{lastSuccessfulPingMs.Value} ms" : "Queued";
        PingAverageLabel = "—";
        PingJitterLabel = "—";
        PingLossLabel = "—";
        PingQualityLabel = IsTunnelRunning ? "Measuring" : lastSuccessfulPingMs.HasValue ? "Catalog" : "Waiting";
        DnsStatusLabel = IsTunnelRunning ? "Remote DNS" : "Local DNS";
        PingScaleTopLabel = "120 ms";
        PingScaleMidLabel = "60 ms";
        PingScaleBottomLabel = "0 ms";
        // This is the same flat mid-height line that BuildPingGraph draws for an empty series.
        PingGraphPoints = new PointCollection { new(0, PingGraphHeight / 2), new(PingGraphWidth, PingGraphHeight / 2) };
        UpdatePacketLossBars();
    }

    /// <summary>
    /// Takes one probe result, where null counts as a timeout, and recomputes every label from the
    /// windows rather than updating them step by step.
    /// </summary>
    private void PushPingSample(VpnServer server, int? milliseconds)
    {
        // The ping window holds 32 samples and the loss-bar window holds 20. Loss percentage and
        // statistics come from the 32-sample window, and the bars come from the 20-sample one.
        pingHistory.Add(milliseconds);
        while (pingHistory.Count > 32) pingHistory.RemoveAt(0);

        lossHistory.Add(milliseconds.HasValue ? 0 : 1);
        while (lossHistory.Count > 20) lossHistory.RemoveAt(0);

        var successful = pingHistory.Where(value => value.HasValue).Select(value => value!.Value).ToList();
        var losses = pingHistory.Count - successful.Count;
        if (milliseconds.HasValue)
        {
            lastSuccessfulPingMs = milliseconds.Value;
            consecutivePingTimeouts = 0;
            ServerPingLabel = $"{milliseconds.Value} ms";
        }
        else
        {
            consecutivePingTimeouts++;
            // On a timeout the readout keeps the last good value. It shows "Timeout" only when no
            // sample has ever succeeded.
            ServerPingLabel = lastSuccessfulPingMs.HasValue ? $"{lastSuccessfulPingMs.Value} ms" : "Timeout";
        }
        server.LivePingLabel = ServerPingLabel;
        DnsStatusLabel = IsTunnelRunning ? "Remote DNS" : "Local DNS";

        if (successful.Count == 0)
        {
            PingAverageLabel = "—";
            PingJitterLabel = "—";
            PingLossLabel = pingHistory.Count == 0 ? "—" : "100%";
            // While the tunnel runs, the first two consecutive timeouts still read "Measuring" and
            // the third switches to "No signal".
            PingQualityLabel = IsTunnelRunning && consecutivePingTimeouts < 3 ? "Measuring" : "No signal";
            server.LivePingQuality = PingQualityLabel;
            UpdatePingGraphTargets(Array.Empty<double>());
            UpdatePacketLossBars();
            OnPropertyChanged(nameof(PacketLossSummaryLabel));
            return;
        }

        var average = (int)Math.Round(successful.Average());
        PingAverageLabel = $"{average} ms";
        // Jitter is the mean absolute change between consecutive successful samples, with timeouts
        // simply skipped. For samples 40, 50 and 45 the deltas are 10 and 5, and 7.5 rounds to 8
        // ms.
        var deltas = successful.Zip(successful.Skip(1), (previous, current) => Math.Abs(current - previous)).ToList();
        PingJitterLabel = deltas.Count == 0 ? "0 ms" : $"{(int)Math.Round(deltas.Average())} ms";
        // For example, 3 timeouts in 12 samples gives 25%.
        var loss = pingHistory.Count == 0 ? 0 : (int)Math.Round((losses * 100.0) / pingHistory.Count);
        PingLossLabel = $"{loss}%";
        // Loss of 60% or more is always "Unstable". Otherwise the first tier whose average and
        // loss limits both fit is chosen, so an average of 50 ms with 8% loss is "Good", not
        // "Excellent".
        PingQualityLabel = loss >= 60 ? "Unstable" : average <= 60 && loss <= 5 ? "Excellent" : average <= 110 && loss <= 10 ? "Good" : average <= 180 && loss <= 20 ? "Average" : "Weak";
        server.LivePingQuality = PingQualityLabel;
        UpdatePingGraphTargets(successful.Select(value => (double)value).ToList());
        UpdatePacketLossBars();
        OnPropertyChanged(nameof(PacketLossSummaryLabel));
    }

    /// <summary>
    /// Replaces the graph targets with the given values, each floored at 1 ms.
    /// </summary>
    private void UpdatePingGraphTargets(IReadOnlyList<double> values)
    {
        pingGraphTargetValues.Clear();

        if (values.Count == 0)
        {
            // With no successful samples, the last good value is repeated twice so the graph draws
            // a flat line at that level. If there is none, the targets stay empty and the graph
            // falls back to a mid-height line.
            if (lastSuccessfulPingMs.HasValue)
            {
                pingGraphTargetValues.Add(lastSuccessfulPingMs.Value);
                pingGraphTargetValues.Add(lastSuccessfulPingMs.Value);
            }

            return;
        }

        foreach (var value in values)
            pingGraphTargetValues.Add(Math.Max(1, value));

        // Rendered values are only seeded here, on first use. This method never changes them
        // otherwise.
        if (pingGraphRenderedValues.Count == 0)
            pingGraphRenderedValues.AddRange(pingGraphTargetValues);
    }

    /// <summary>
    /// Builds a frame from the current targets. The scale fields must be resolved first, because
    /// the labels, points and markers all read them.
    /// </summary>
    private void AnimatePingGraph()
    {
        pingGraphPhase += IsTunnelRunning ? 0.1 : 0.05;
        var sourceValues = pingGraphTargetValues.ToList();

        // A single value is doubled so BuildPingGraph draws a flat line at its scaled height
        // instead of the fixed mid-height line it uses for one value.
        if (sourceValues.Count == 1)
            sourceValues.Insert(0, sourceValues[0]);

        ResolvePingScale(sourceValues, out pingGraphScaleMin, out pingGraphScaleMax);
        UpdatePingScaleLabels();
        PingGraphPoints = BuildPingGraph(sourceValues, pingGraphScaleMin, pingGraphScaleMax);
        UpdatePingGraphMarkers();
    }

    private void NotifyPingGraphProperties()
    {
        OnPropertyChanged(nameof(PingGraphLineGeometry));
        OnPropertyChanged(nameof(PingGraphAreaGeometry));
        OnPropertyChanged(nameof(PingGraphDotLeft));
        OnPropertyChanged(nameof(PingGraphDotTop));
    }

    /// <summary>
    /// Draws an open, stroked polyline through the spline points. The result is frozen, so it is
    /// read-only afterwards.
    /// </summary>
    private static Geometry BuildLineGeometry(PointCollection points)
    {
        if (points.Count == 0)
            return Geometry.Empty;

        var smoothPoints = BuildSmoothPoints(points);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(smoothPoints[0], false, false);
            context.PolyLineTo(smoothPoints.Skip(1).ToList(), isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Draws a closed, filled shape. It starts at the bottom edge under the first point, follows
    /// the curve, and drops to the bottom under the last point. Closing the figure runs back along
    /// the bottom edge.
    /// </summary>
    private static Geometry BuildAreaGeometry(PointCollection points)
    {
        if (points.Count == 0)
            return Geometry.Empty;

        var bottom = PingGraphHeight;
        var smoothPoints = BuildSmoothPoints(points);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(smoothPoints[0].X, bottom), isFilled: true, isClosed: true);
            context.LineTo(smoothPoints[0], isStroked: true, isSmoothJoin: false);
            context.PolyLineTo(smoothPoints.Skip(1).ToList(), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(smoothPoints[^1].X, bottom), isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Spreads the values evenly across the width. Each value maps into a band with an 8-unit
    /// margin at top and bottom: the scale minimum lands at height − 8 and the maximum at 8.
    /// </summary>
    private static PointCollection BuildPingGraph(IReadOnlyList<double> values, double min, double max)
    {
        var width = PingGraphWidth;
        var height = PingGraphHeight;
        if (values.Count == 0)
        {
            return new PointCollection
            {
                new Point(0, height / 2),
                new Point(width, height / 2)
            };
        }

        if (values.Count == 1)
        {
            var y = height / 2;
            return new PointCollection
            {
                new Point(0, y),
                new Point(width, y)
            };
        }

        // A range floor of 1 keeps the division finite when min equals max.
        var range = Math.Max(1, max - min);
        var points = new PointCollection();
        for (var i = 0; i < values.Count; i++)
        {
            var x = i * width / (values.Count - 1);
            var normalized = (values[i] - min) / range;
            var y = height - 8 - normalized * (height - 16);
            points.Add(new Point(x, y));
        }

        return points;
    }

    /// <summary>
    /// Pads the value range and snaps it outward to multiples of 5, with a span of at least 20. For
    /// values 40–60, padding is max(6, 4) = 6, giving a scale of 30–70. A flat 50 gives 40–60.
    /// </summary>
    private static void ResolvePingScale(IReadOnlyList<double> values, out double min, out double max)
    {
        if (values.Count == 0)
        {
            min = 0;
            max = 120;
            return;
        }

        var minValue = Math.Max(0, values.Min());
        var maxValue = Math.Max(minValue + 1, values.Max());
        var padding = Math.Max(6, (maxValue - minValue) * 0.2);
        min = Math.Max(0, Math.Floor((minValue - padding) / 5) * 5);
        max = Math.Max(min + 20, Math.Ceiling((maxValue + padding) / 5) * 5);
    }

    /// <summary>
    /// Labels the top, middle and bottom of the scale, rounded to whole milliseconds.
    /// </summary>
    private void UpdatePingScaleLabels()
    {
        var mid = pingGraphScaleMin + (pingGraphScaleMax - pingGraphScaleMin) / 2;
        PingScaleTopLabel = $"{Math.Round(pingGraphScaleMax):0} ms";
        PingScaleMidLabel = $"{Math.Round(mid):0} ms";
        PingScaleBottomLabel = $"{Math.Round(pingGraphScaleMin):0} ms";
    }

    /// <summary>
    /// Places one marker for each successful sample. Its x position comes from the sample's index
    /// in the full ping history, timeouts included. Its y position uses the same band mapping as
    /// BuildPingGraph.
    /// </summary>
    private void UpdatePingGraphMarkers()
    {
        PingGraphMarkers.Clear();
        var width = PingGraphWidth;
        var height = PingGraphHeight;
        var successful = pingHistory
            .Select((value, index) => new { Value = value, Index = index })
            .Where(item => item.Value.HasValue)
            .Select(item => new { Index = item.Index, Value = (double)item.Value!.Value })
            .ToList();

        if (successful.Count == 0)
            return;

        var denominator = Math.Max(1, pingHistory.Count - 1);
        var range = Math.Max(1, pingGraphScaleMax - pingGraphScaleMin);

        foreach (var point in successful)
        {
            // A history of a single sample puts its marker at the right edge.
            var x = pingHistory.Count <= 1 ? width : point.Index * width / denominator;
            var normalized = (point.Value - pingGraphScaleMin) / range;
            var y = height - 8 - normalized * (height - 16);
            // The marker is shifted 4 units up and left and clamped at 0.
            PingGraphMarkers.Add(new PingGraphMarker
            {
                X = Math.Max(0, x - 4),
                Y = Math.Max(0, y - 4),
                Tooltip = $"Ping: {point.Value:0} ms"
            });
        }
    }

    /// <summary>
    /// Shows 16 placeholder bars before any data. After that there is one bar for each loss-window
    /// entry, tall for a loss and short for a success.
    /// </summary>
    private void UpdatePacketLossBars()
    {
        PacketLossBars.Clear();

        if (lossHistory.Count == 0)
        {
            for (var i = 0; i < 16; i++)
                PacketLossBars.Add(new LossGraphBar { Height = 8, Tooltip = "No data" });
            return;
        }

        foreach (var item in lossHistory)
        {
            PacketLossBars.Add(new LossGraphBar
            {
                Height = item == 1 ? 34 : 10,
                Tooltip = item == 1 ? "Timeout / packet loss" : "Successful check",
                IsLoss = item == 1
            });
        }
    }

    /// <summary>
    /// Appends one sample to each of the five series and then rebuilds all five charts.
    /// </summary>
    private void PushDiagnosticSamples(double rxBps, double txBps, double rxPps, double tcpRate, double udpRate)
    {
        PushDiagnosticValue(trafficRxRateHistory, rxBps);
        PushDiagnosticValue(trafficTxRateHistory, txBps);
        PushDiagnosticValue(packetRxRateHistory, rxPps);
        PushDiagnosticValue(transportTcpRateHistory, tcpRate);
        PushDiagnosticValue(transportUdpRateHistory, udpRate);
        UpdateDiagnosticCharts();
    }

    /// <summary>
    /// Negative rates are clamped to 0, and the oldest samples are dropped beyond maxSamples, which
    /// defaults to 24.
    /// </summary>
    private static void PushDiagnosticValue(List<double> history, double value, int maxSamples = 24)
    {
        history.Add(Math.Max(0, value));
        while (history.Count > maxSamples)
            history.RemoveAt(0);
    }

    private void UpdateDiagnosticCharts()
    {
        FillDiagnosticBars(TrafficDownBars, trafficRxRateHistory, "RX");
        FillDiagnosticBars(TrafficUpBars, trafficTxRateHistory, "TX", accent: true);
        FillDiagnosticBars(PacketRateBars, packetRxRateHistory, "pps");
        FillDiagnosticBars(TransportTcpBars, transportTcpRateHistory, "TCP/s");
        FillDiagnosticBars(TransportUdpBars, transportUdpRateHistory, "UDP/s", accent: true);
    }

    /// <summary>
    /// Bar heights run from 8 to 42 relative to the largest value in that one series. With a
    /// maximum of 1000, a value of 500 gets a height of 25.
    /// </summary>
    private static void FillDiagnosticBars(ObservableCollection<DiagnosticGraphBar> target, IReadOnlyList<double> history, string unit, bool accent = false)
    {
        target.Clear();
        const int barCount = 16;

        if (history.Count == 0)
        {
            for (var i = 0; i < barCount; i++)
            {
                target.Add(new DiagnosticGraphBar
                {
                    Height = 6,
                    Tooltip = "Нет данных",
                    IsAccent = accent
                });
            }

            return;
        }

        var max = history.Max();
        // A near-zero maximum is replaced by 1, so an all-zero series draws minimum-height bars
        // instead of dividing by zero.
        if (max <= 0.0001)
            max = 1;

        foreach (var value in history)
        {
            var height = 8 + (value / max) * 34;
            // RX and TX show formatted bytes per second, "pps" shows one decimal place, and every
            // other unit shows a whole number per second.
            var tooltip = unit switch
            {
                "RX" or "TX" => $"{FormatBytes((long)value)}/s",
                "pps" => $"{value:F1} pps",
                _ => $"{value:F0}/s"
            };

            target.Add(new DiagnosticGraphBar
            {
                Height = height,
                Tooltip = tooltip,
                IsAccent = accent
            });
        }
    }

    /// <summary>
    /// Interpolates a Catmull-Rom spline with 8 points per segment. The first and last control
    /// points are repeated at the ends. The curve passes through every input point, because t = 1
    /// lands on p2. For n inputs the result has 1 + 8(n − 1) points, so 32 inputs give 249.
    /// </summary>
    private static List<Point> BuildSmoothPoints(PointCollection points)
    {
        // With two points or fewer there is nothing to curve, so the points are returned as they
        // are.
        if (points.Count <= 2)
            return points.ToList();

        var smoothed = new List<Point>();
        const int segments = 8;

        for (var i = 0; i < points.Count - 1; i++)
        {
            var p0 = i == 0 ? points[i] : points[i - 1];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = i + 2 < points.Count ? points[i + 2] : points[i + 1];

            if (i == 0)
                smoothed.Add(p1);

            for (var step = 1; step <= segments; step++)
            {
                var t = step / (double)segments;
                var t2 = t * t;
                var t3 = t2 * t;

                var x = 0.5 * ((2 * p1.X)
                    + (-p0.X + p2.X) * t
                    + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                    + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);

                var y = 0.5 * ((2 * p1.Y)
                    + (-p0.Y + p2.Y) * t
                    + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                    + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);

                smoothed.Add(new Point(x, y));
            }
        }

        return smoothed;
    }

    /// <summary>
    /// Picks the probe that matches the connection state. An exception from IsConnected is treated
    /// as not connected.
    /// </summary>
    private async Task<int?> MeasureVisibleLatencyAsync(VpnServer server, CancellationToken cancellationToken)
    {
        var tunnelRunning = false;
        try { tunnelRunning = tunnelService.IsConnected(server.ProfileName); } catch { }

        // Without a tunnel, the TCP connect time to the server itself is the sample. It is also
        // stored for use once connected.
        if (!tunnelRunning)
        {
            var directPing = await MeasureServerEndpointLatencyAsync(
                server.Endpoint,
                TimeSpan.FromMilliseconds(2300),
                cancellationToken);

            if (directPing.HasValue)
                lastDirectServerPingMs = directPing.Value;

            return directPing;
        }

        var probeTimeout = TimeSpan.FromMilliseconds(2500);

        // Inside the tunnel, a successful ICMP reply is returned as it is, without the direct-ping
        // combination below.
        var icmp = await MeasureIcmpLatencyAsync("1.1.1.1", probeTimeout, cancellationToken);
        if (icmp.HasValue)
        {
            lastTunnelExitPingMs = icmp.Value;
            return icmp;
        }

        var tunnelProbe = await MeasureTunnelExitLatencyAsync(probeTimeout, cancellationToken);
        if (tunnelProbe.HasValue)
            lastTunnelExitPingMs = tunnelProbe.Value;

        // Once a direct ping to the server is known, the tunnel result is the direct figure plus
        // the exit probe, so the number stays comparable with the pre-connect reading. With direct
        // 40 and probe 25 the result is 65. A failed probe falls through to the endpoint check.
        if (lastDirectServerPingMs.HasValue && tunnelProbe.HasValue)
            return Math.Max(1, lastDirectServerPingMs.Value + Math.Max(0, tunnelProbe.GetValueOrDefault()));

        // Probe results of 5 ms or less are not returned directly and fall through to the endpoint
        // check.
        if (tunnelProbe.HasValue && tunnelProbe.Value > 5)
            return tunnelProbe.Value;

        var endpointPing = await MeasureServerEndpointLatencyAsync(
            server.Endpoint,
            TimeSpan.FromMilliseconds(2300),
            cancellationToken);

        if (endpointPing.HasValue && endpointPing.Value > 5)
        {
            lastDirectServerPingMs = endpointPing.Value;
            return endpointPing.Value;
        }

        // When every probe fails, the round is a timeout and is counted as loss.
        return null;
    }

    /// <summary>
    /// Without a usable host, it returns null without touching the network. The port defaults to
    /// 443.
    /// </summary>
    private static Task<int?> MeasureServerEndpointLatencyAsync(
        string? endpoint,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var host = ExtractHost(endpoint);
        var port = ExtractPort(endpoint, 443);

        return string.IsNullOrWhiteSpace(host)
            ? Task.FromResult<int?>(null)
            : MeasureTcpConnectLatencyAsync(host, port, timeout, cancellationToken);
    }

    /// <summary>
    /// Tries each target in order and returns the first success. Each attempt has its own full
    /// timeout, so a complete failure can take about three timeouts.
    /// </summary>
    private static async Task<int?> MeasureTunnelExitLatencyAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var targets = new (string Host, int Port)[]
        {
            ("1.1.1.1", 443),
            ("1.0.0.1", 443),
            ("8.8.8.8", 443)
        };

        foreach (var target in targets)
        {
            var result = await MeasureTcpConnectLatencyAsync(target.Host, target.Port, timeout, cancellationToken);
            if (result.HasValue)
                return result;
        }

        return null;
    }

    private static async Task<int?> MeasureIcmpLatencyAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var ping = new Ping();
            // SendPingAsync is given only the timeout, with a floor of 250 ms. The cancellation
            // token is not passed to the ping.
            var reply = await ping.SendPingAsync(host, (int)Math.Max(250, timeout.TotalMilliseconds));
            return reply.Status == IPStatus.Success ? (int)Math.Max(1, reply.RoundtripTime) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Times only ConnectAsync, which includes name resolution when the host is a name. A timeout,
    /// cancellation or any connection error returns null. The result is floored at 1 ms.
    /// </summary>
    private static async Task<int?> MeasureTcpConnectLatencyAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(timeout);
            var stopwatch = Stopwatch.StartNew();
            await tcp.ConnectAsync(host, port, linked.Token);
            stopwatch.Stop();
            return (int)Math.Max(1, stopwatch.ElapsedMilliseconds);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A valid absolute URI with a host wins first. Next, a bracketed address such as "[::1]:443"
    /// gives "::1". Otherwise the text before the last colon is used, so "host:51820" gives "host".
    /// </summary>
    private static string ExtractHost(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return string.Empty;

        endpoint = endpoint.Trim();

        // The host check matters because text like "host:51820" can parse as a URI whose scheme is
        // "host" and whose host is empty.
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
            return uri.Host;

        if (endpoint.StartsWith("[", StringComparison.Ordinal) && endpoint.Contains(']'))
            return endpoint[1..endpoint.IndexOf(']')];

        var lastColon = endpoint.LastIndexOf(':');
        if (lastColon > 0)
            return endpoint[..lastColon];

        return endpoint;
    }

    /// <summary>
    /// A bracketed address needs "]:" followed by at least one character. Otherwise everything
    /// after the last colon must parse as an integer. In every other case the fallback is used.
    /// </summary>
    private static int ExtractPort(string? endpoint, int fallback)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return fallback;

        endpoint = endpoint.Trim();

        if (endpoint.StartsWith("[", StringComparison.Ordinal) && endpoint.Contains(']'))
        {
            var closing = endpoint.IndexOf(']');
            if (closing + 2 < endpoint.Length && endpoint[closing + 1] == ':')
            {
                var portText = endpoint[(closing + 2)..];
                return int.TryParse(portText, out var explicitPort) ? explicitPort : fallback;
            }

            return fallback;
        }

        var lastColon = endpoint.LastIndexOf(':');
        if (lastColon > 0)
        {
            var portText = endpoint[(lastColon + 1)..];
            return int.TryParse(portText, out var inlinePort) ? inlinePort : fallback;
        }

        return fallback;
    }
}
