/*
 * Builds the plain-text diagnostics report that is refreshed after each monitor sample, along with
 * the formatting helpers, the log writer and the language-change notification. The caller computes
 * the elapsed seconds and the counter deltas, then passes them to FormatDiagnosticSnapshot
 * together with the current and previous snapshots. That method writes key=value lines grouped
 * into routing, TUN adapter, OS-wide transport and interpretation sections, and
 * AppendDiagnosticInterpretation produces the interpretation section. NonNegativeDelta,
 * FormatBytes and FormatBitsPerSecond keep the counter arithmetic and the units consistent.
 * AppendLog prepends timestamped lines to LogText, and NotifyLanguageProperties re-raises change
 * notifications so bindings re-read their label texts.
 */
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Windows;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text;
using VPN.Models;
using VPN.Services;

namespace VPN.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each delta parameter is a count over the sample window, not a rate. Rates are derived here
    /// by dividing by seconds, which the caller sets to at least 0.001, or to 1 on the first sample
    /// when every delta is zero, so these divisions never divide by zero.
    /// </summary>
    private string FormatDiagnosticSnapshot(
        SingBoxTunnelService.TunnelDiagnosticsSnapshot current,
        SingBoxTunnelService.TunnelDiagnosticsSnapshot? previous,
        double seconds,
        long rxDelta,
        long txDelta,
        long rxPacketDelta,
        long txPacketDelta,
        long tcpInDelta,
        long tcpOutDelta,
        long tcpRetransDelta,
        long udpInDelta,
        long udpOutDelta,
        long udpDropErrorDelta,
        long ipDropErrorDelta)
    {
        // The options are rebuilt from the current settings, so the rule lists show what is saved
        // now. They can differ from the options passed to StartAsync if the settings changed after
        // connecting.
        var options = BuildRoutingOptions();
        var builder = new StringBuilder();
        builder.AppendLine($"time_local={DateTimeOffset.Now:O}");
        // Backend fields that have no value print "-", and CPU seconds print with one decimal.
        builder.AppendLine($"backend={current.BackendState} pid={current.BackendPid?.ToString() ?? "-"} mem_mb={current.BackendMemoryMb?.ToString() ?? "-"} cpu_s={current.BackendCpuSeconds?.ToString("F1") ?? "-"}");
        builder.AppendLine($"mode={options.Mode} selected_endpoint={SelectedEndpointLabel}");
        builder.AppendLine($"rules=vpn_apps:{options.ProxyApplications.Count} vpn_domains:{options.ProxyDomains.Count} direct_apps:{options.DirectApplications.Count} direct_domains:{options.DirectDomains.Count}");
        builder.AppendLine($"rules_detail.vpn_apps={FormatSnapshotList(options.ProxyApplications)}");
        builder.AppendLine($"rules_detail.vpn_domains={FormatSnapshotList(options.ProxyDomains)}");
        builder.AppendLine($"rules_detail.direct_apps={FormatSnapshotList(options.DirectApplications)}");
        builder.AppendLine($"rules_detail.direct_domains={FormatSnapshotList(options.DirectDomains)}");
        builder.AppendLine();
        builder.AppendLine("[TUN interface]");
        // The MTU Windows reports is printed next to the fixed configured value 1380 so the two
        // can be compared. The link speed goes through FormatBitsPerSecond, which prints "unknown"
        // for a missing or non-positive speed.
        builder.AppendLine($"found={current.HasTunInterface} name={current.TunName} status={current.TunStatus} type={current.TunType} mtu_reported_by_windows={current.TunMtu?.ToString() ?? "-"} configured_singbox_mtu=1380 link={FormatBitsPerSecond(current.TunSpeedBps)}");
        builder.AppendLine($"description={current.TunDescription}");
        builder.AppendLine($"bytes_total: rx={current.BytesReceived:N0} ({FormatBytes(current.BytesReceived)}) tx={current.BytesSent:N0} ({FormatBytes(current.BytesSent)})");
        // The per-second byte rate is truncated to whole bytes before formatting. For example,
        // rxDelta 3,000,000 over 2.0 s gives 1,500,000, which FormatBytes shows as 1.4MB/s.
        builder.AppendLine($"bytes_delta_per_{seconds:F1}s: rx={rxDelta:N0} ({FormatBytes((long)(rxDelta / seconds))}/s) tx={txDelta:N0} ({FormatBytes((long)(txDelta / seconds))}/s)");
        builder.AppendLine($"packets_total: rx={current.PacketsReceived:N0} tx={current.PacketsSent:N0} unicast_rx={current.UnicastPacketsReceived:N0} unicast_tx={current.UnicastPacketsSent:N0} nonunicast_rx={current.NonUnicastPacketsReceived:N0} nonunicast_tx={current.NonUnicastPacketsSent:N0}");
        builder.AppendLine($"packets_delta_per_{seconds:F1}s: rx={rxPacketDelta:N0} ({rxPacketDelta / seconds:F1}/s) tx={txPacketDelta:N0} ({txPacketDelta / seconds:F1}/s)");
        builder.AppendLine($"tun_errors: in={current.IncomingPacketsWithErrors:N0} out={current.OutgoingPacketsWithErrors:N0} unknown_protocol={current.IncomingUnknownProtocolPackets:N0} queue={current.OutputQueueLength:N0}");
        builder.AppendLine($"tun_drops: in={current.IncomingPacketsDiscarded:N0} out={current.OutgoingPacketsDiscarded:N0}");
        builder.AppendLine();
        // These counters come from the whole OS, so they include traffic that never passes through
        // the tunnel.
        builder.AppendLine("[Transport counters - OS global, not raw per-flow capture]");
        builder.AppendLine($"tcp_connections: current={current.TcpCurrentConnections:N0} active_table={current.TcpActiveConnections:N0} established={current.TcpEstablishedConnections:N0} syn_sent={current.TcpSynSentConnections:N0} close_wait={current.TcpCloseWaitConnections:N0}");
        builder.AppendLine($"tcp_segments_total: rx={current.TcpSegmentsReceived:N0} tx={current.TcpSegmentsSent:N0} retrans={current.TcpSegmentsResent:N0} errors={current.TcpErrorsReceived:N0} resets={current.TcpResetConnections:N0}");
        builder.AppendLine($"tcp_segments_delta_per_{seconds:F1}s: rx={tcpInDelta:N0} ({tcpInDelta / seconds:F1}/s) tx={tcpOutDelta:N0} ({tcpOutDelta / seconds:F1}/s) retrans={tcpRetransDelta:N0} ({tcpRetransDelta / seconds:F1}/s)");
        builder.AppendLine($"udp_datagrams_total: rx={current.UdpDatagramsReceived:N0} tx={current.UdpDatagramsSent:N0} listeners={current.UdpListeners:N0} discarded={current.UdpIncomingDatagramsDiscarded:N0} errors={current.UdpIncomingDatagramsWithErrors:N0}");
        builder.AppendLine($"udp_datagrams_delta_per_{seconds:F1}s: rx={udpInDelta:N0} ({udpInDelta / seconds:F1}/s) tx={udpOutDelta:N0} ({udpOutDelta / seconds:F1}/s) err_drop_delta={udpDropErrorDelta:N0}");
        builder.AppendLine($"ip_packets_total: received={current.IpReceivedPackets:N0} delivered={current.IpReceivedPacketsDelivered:N0} output={current.IpOutputPacketRequests:N0} rx_discarded={current.IpReceivedPacketsDiscarded:N0} rx_errors={current.IpReceivedPacketsWithErrors:N0} out_discarded={current.IpOutputPacketsDiscarded:N0} out_no_route={current.IpOutputPacketsWithNoRoute:N0}");
        builder.AppendLine($"ip_err_drop_no_route_delta={ipDropErrorDelta:N0}");
        builder.AppendLine();
        builder.AppendLine("[Automatic interpretation]");
        // The interpretation only sees the TUN fields of the snapshot and the retransmission, UDP
        // and IP deltas, not the byte or packet deltas.
        AppendDiagnosticInterpretation(builder, current, seconds, tcpRetransDelta, udpDropErrorDelta, ipDropErrorDelta);
        builder.AppendLine();
        builder.AppendLine("[Reading hints]");
        builder.AppendLine("- High TUN drops/errors means local adapter/route/MTU pressure.");
        builder.AppendLine("- High TCP retrans/s means loss/jitter or congested path.");
        builder.AppendLine("- UDP err/drop deltas during game/video can explain stuck in-game videos or voice/media freezes.");
        builder.AppendLine("- IP no-route deltas mean Windows did not know where to send some packets.");
        builder.AppendLine();
        // This prints "none" on the first sample, which is also the case where every delta above
        // is zero.
        builder.AppendLine($"previous_sample={previous?.TimeUtc.ToString("O") ?? "none"}");
        builder.AppendLine($"latest_log={DebugLogService.CurrentLogPath}");
        return builder.ToString();
    }

    /// <summary>
    /// Shows at most 20 entries and then a count of the rest. For example, 23 values give the first
    /// 20 joined with ", " followed by ", ... +3", and an empty collection gives "none".
    /// </summary>
    private static string FormatSnapshotList(IReadOnlyCollection<string> values)
    {
        if (values.Count == 0)
        {
            return "none";
        }

        return string.Join(", ", values.Take(20)) + (values.Count > 20 ? $", ... +{values.Count - 20}" : string.Empty);
    }

    /// <summary>
    /// Each check appends its own line independently. The warnings flag records whether any WARN
    /// line was written, so the OK line appears only when none was. The INFO retransmission line
    /// does not set the flag, so OK can follow it.
    /// </summary>
    private static void AppendDiagnosticInterpretation(
        StringBuilder builder,
        SingBoxTunnelService.TunnelDiagnosticsSnapshot current,
        double seconds,
        long tcpRetransDelta,
        long udpDropErrorDelta,
        long ipDropErrorDelta)
    {
        var warnings = false;
        var retransPerSecond = tcpRetransDelta / seconds;

        // The pattern is false when TunMtu is null, so a missing MTU never triggers this warning.
        if (current.HasTunInterface && current.TunMtu is >= 9000)
        {
            warnings = true;
            builder.AppendLine("WARN: Windows reports a virtual/jumbo TUN MTU. That can be a Wintun reporting artifact, but v4 also tries netsh mtu=1380 after start; check the COMMAND RESULT section for netsh.");
        }

        // These four TUN counters are read straight from the snapshot rather than as deltas, so
        // this warning reappears on every sample for as long as any of them is non-zero.
        if (current.IncomingPacketsWithErrors > 0 || current.OutgoingPacketsWithErrors > 0 || current.IncomingPacketsDiscarded > 0 || current.OutgoingPacketsDiscarded > 0)
        {
            warnings = true;
            builder.AppendLine("WARN: TUN adapter has local packet errors/drops. This points to local adapter/route/driver pressure, not just remote VPN quality.");
        }

        // The threshold is five retransmissions per second. For example, 12 retransmissions over
        // 2.0 s give 6.0/s and produce WARN, while 4 over 2.0 s give 2.0/s and produce only INFO.
        if (retransPerSecond >= 5)
        {
            warnings = true;
            builder.AppendLine($"WARN: TCP retransmission rate is high for this sample: {retransPerSecond:F1}/s. During video/game load this usually means congestion, packet loss, bad route, or server overload.");
        }
        else if (retransPerSecond > 0)
        {
            builder.AppendLine($"INFO: TCP retransmissions are present: {retransPerSecond:F1}/s. Small spikes are normal; repeated spikes during freezes are useful evidence.");
        }

        // This delta is the caller's combined change in discarded plus errored incoming UDP
        // datagrams.
        if (udpDropErrorDelta > 0)
        {
            warnings = true;
            builder.AppendLine($"WARN: UDP error/drop counter increased by {udpDropErrorDelta:N0}. If this rises while a game/video is stuck, focus on UDP path/NAT/MTU/server support.");
        }

        // This delta is the caller's combined change across four IP discard, error and no-route
        // counters.
        if (ipDropErrorDelta > 0)
        {
            warnings = true;
            builder.AppendLine($"WARN: IP error/drop/no-route counter increased by {ipDropErrorDelta:N0}. If it repeats, route installation or an app-side direct/VPN split is still racing.");
        }

        if (!warnings)
        {
            builder.AppendLine("OK: no TUN errors/drops and no obvious TCP/UDP/IP spike in this sample.");
        }
    }

    /// <summary>
    /// Returns 0 when the counter went down instead of producing a negative delta. For example, 100
    /// followed by 40 gives 0 rather than -60.
    /// </summary>
    private static long NonNegativeDelta(long current, long previous)
    {
        return current < previous ? 0 : current - previous;
    }

    /// <summary>
    /// Uses binary 1024 steps, clamps negative input to 0, and prints whole bytes with no decimal.
    /// For example, 512 gives "512B" and 1536 gives "1.5KB".
    /// </summary>
    private static string FormatBytes(long value)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double amount = Math.Max(0, value);
        var suffixIndex = 0;
        // The index check stops at TB, so larger values stay in TB. For example, 2048 TB prints as
        // "2048.0TB".
        while (amount >= 1024 && suffixIndex + 1 < suffixes.Length)
        {
            amount /= 1024;
            suffixIndex++;
        }

        return suffixIndex == 0 ? $"{amount:0}{suffixes[suffixIndex]}" : $"{amount:0.0}{suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Uses decimal 1000 steps up to Gbps, with at most two decimals and a space before the unit.
    /// For example, 1,500,000,000 gives "1.5 Gbps" and 100,000,000 gives "100 Mbps".
    /// </summary>
    private static string FormatBitsPerSecond(long? bitsPerSecond)
    {
        if (bitsPerSecond is null or <= 0)
        {
            return "unknown";
        }

        string[] suffixes = ["bps", "Kbps", "Mbps", "Gbps"];
        double amount = bitsPerSecond.Value;
        var suffixIndex = 0;
        while (amount >= 1000 && suffixIndex + 1 < suffixes.Length)
        {
            amount /= 1000;
            suffixIndex++;
        }

        return $"{amount:0.##} {suffixes[suffixIndex]}";
    }

    private void AppendLog(string message)
    {
        // The newest message goes first, and the whole LogText string is rebuilt on every call
        // using the local time.
        LogText = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}{LogText}";
    }

    /// <summary>
    /// This is called after a language switch, a server change and a tunnel state change. A label
    /// missing from this list keeps its old text until something else raises a notification for it.
    /// </summary>
    private void NotifyLanguageProperties()
    {
        foreach (var propertyName in new[]
                 {
                     nameof(AppSubtitle),
                     nameof(ServersLabel),
                     nameof(TunnelLabel),
                     nameof(RoutingLabel),
                     nameof(DiagnosticsLabel),
                     nameof(CurrentLanguageLabel),
                     nameof(CurrentThemeLabel),
                     nameof(RoutingManagerTitle),
                     nameof(RoutingManagerHint),
                     nameof(AddCustomRuleTitle),
                     nameof(IconsHint),
                     nameof(ThroughVpnTitle),
                     nameof(WithoutVpnTitle),
                     nameof(ViaVpnHeader),
                     nameof(DirectHeader),
                     nameof(QuickPresetsTitle),
                     nameof(RoutePreviewTitleLabel),
                     nameof(AddRuleButtonText),
                     nameof(ChooseApplicationsButtonText),
                     nameof(TestRouteButtonText),
                     nameof(SaveSettingsButtonText),
                     nameof(RemoveButtonText),
                     nameof(TunnelModeLabel),
                     nameof(CurrentRouteLabel),
                     nameof(SecureStateLabel),
                     nameof(EndpointLabel),
                     nameof(CurrentPingTitle),
                     nameof(CoreStateTitle),
                     nameof(ExternalIpTitle),
                     nameof(ModeTitle),
                     nameof(QualityTitle),
                     nameof(PacketLossTitle),
                     nameof(SessionTitle),
                     nameof(ServerLocationTitle),
                     nameof(ModeDescription),
                     nameof(RoutingSummaryLabel),
                     nameof(RoutingExamplesLabel),
                     nameof(RoutingRuleCountLabel),
                     nameof(PacketLossSummaryLabel),
                     nameof(ConnectButtonText),
                     nameof(ConnectButtonSubtext),
                     nameof(ConnectionBadgeLabel),
                     nameof(SessionStateLine),
                     nameof(SessionModeLine)
                 })
        {
            OnPropertyChanged(propertyName);
        }
    }
}
