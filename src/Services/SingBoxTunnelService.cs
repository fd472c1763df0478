/*
 * Keeps three pieces of shared state: the running process, the profile it was started for, and a
 * buffer of that process's printed lines. StartAsync always stops the current process first and
 * records the new one only after it has survived a short grace period. A process that dies within
 * that period is reported with its exit code and output and is never recorded. StopAsync clears
 * the state before it kills the process. CaptureDiagnostics can be called at any time: it gathers
 * machine-wide IPv4 counters and the TUN adapter's counters, then adds process details only while
 * a process is recorded.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VPN.Models;

namespace VPN.Services;

/// <summary>
/// Runs one sing-box process at a time for a server profile: writes its configuration (a TUN
/// inbound, the server's outbound as "proxy", a "direct" outbound, DNS through the proxy and the
/// routing rules), starts "sing-box run -c FILE" and kills it on stop. Also reads the counters
/// of the TUN adapter, the OS transport statistics and the sing-box process for the report.
/// </summary>
public sealed class SingBoxTunnelService
{
    /// <summary>
    /// CaptureDiagnostics finds the adapter by this name, so it must match the interface_name
    /// written into the configuration.
    /// </summary>
    private const string TunInterfaceName = "vpn-tun";
    private const int TunMtu = 1380;
    /// <summary>
    /// A process that exits within this window counts as a failed start. One still running when the
    /// window ends is treated as connected.
    /// </summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromMilliseconds(1500);

    private readonly string singBoxPath;
    private readonly string configDirectory;
    /// <summary>
    /// Collects the stdout and stderr lines of the current process. It is cleared on every start
    /// and is locked because the output events arrive on other threads.
    /// </summary>
    private readonly StringBuilder output = new();
    /// <summary>
    /// Set only after a start has survived StartupGrace, and cleared by StopAsync. IsConnected and
    /// CaptureDiagnostics read it.
    /// </summary>
    private Process? process;
    private string? runningProfile;

    public SingBoxTunnelService(string singBoxPath, string configDirectory)
    {
        // Path.Combine returns the second part unchanged when it is rooted, so an absolute setting
        // is used as it stands. A relative one such as "sing-box.exe" resolves to the program
        // folder\sing-box.exe.
        this.singBoxPath = Path.Combine(AppContext.BaseDirectory, singBoxPath);
        this.configDirectory = configDirectory;
    }

    /// <summary>
    /// A point-in-time report. Text fields stay "-" and counters stay 0 when the adapter or the
    /// process is absent.
    /// </summary>
    public sealed record TunnelDiagnosticsSnapshot
    {
        public DateTime TimeUtc { get; init; }
        public string BackendState { get; init; } = "stopped";
        public int? BackendPid { get; init; }
        public long? BackendMemoryMb { get; init; }
        public double? BackendCpuSeconds { get; init; }

        public bool HasTunInterface { get; init; }
        public string TunName { get; init; } = "-";
        public string TunStatus { get; init; } = "-";
        public string TunType { get; init; } = "-";
        public int? TunMtu { get; init; }
        public long? TunSpeedBps { get; init; }
        public string TunDescription { get; init; } = "-";
        public long BytesReceived { get; init; }
        public long BytesSent { get; init; }
        public long PacketsReceived { get; init; }
        public long PacketsSent { get; init; }
        public long UnicastPacketsReceived { get; init; }
        public long UnicastPacketsSent { get; init; }
        public long NonUnicastPacketsReceived { get; init; }
        public long NonUnicastPacketsSent { get; init; }
        public long IncomingPacketsWithErrors { get; init; }
        public long OutgoingPacketsWithErrors { get; init; }
        public long IncomingUnknownProtocolPackets { get; init; }
        public long OutputQueueLength { get; init; }
        public long IncomingPacketsDiscarded { get; init; }
        public long OutgoingPacketsDiscarded { get; init; }

        public long TcpCurrentConnections { get; init; }
        public long TcpActiveConnections { get; init; }
        public long TcpEstablishedConnections { get; init; }
        public long TcpSynSentConnections { get; init; }
        public long TcpCloseWaitConnections { get; init; }
        public long TcpSegmentsReceived { get; init; }
        public long TcpSegmentsSent { get; init; }
        public long TcpSegmentsResent { get; init; }
        public long TcpErrorsReceived { get; init; }
        public long TcpResetConnections { get; init; }
        public long UdpDatagramsReceived { get; init; }
        public long UdpDatagramsSent { get; init; }
        public long UdpListeners { get; init; }
        public long UdpIncomingDatagramsDiscarded { get; init; }
        public long UdpIncomingDatagramsWithErrors { get; init; }
        public long IpReceivedPackets { get; init; }
        public long IpReceivedPacketsDelivered { get; init; }
        public long IpOutputPacketRequests { get; init; }
        public long IpReceivedPacketsDiscarded { get; init; }
        public long IpReceivedPacketsWithErrors { get; init; }
        public long IpOutputPacketsDiscarded { get; init; }
        public long IpOutputPacketsWithNoRoute { get; init; }
    }

    /// <summary>
    /// True only while a recorded process is alive and was started for exactly this profile name,
    /// compared ordinally so case matters.
    /// </summary>
    public bool IsConnected(string profileName)
    {
        return process is { HasExited: false } && string.Equals(runningProfile, profileName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Stops a running tunnel, writes the profile's configuration and starts sing-box with it.
    /// A process that exits within the first moments throws with what it printed.
    /// </summary>
    public async Task StartAsync(VpnServer server, RoutingOptions options)
    {
        // Stopping first keeps at most one sing-box process owned by this service.
        await StopAsync();

        // The file is named after the profile, so profile "nl-1" writes configDirectory\nl-1.json.
        // Each start overwrites it.
        var configPath = Path.Combine(configDirectory, server.ProfileName + ".json");
        Directory.CreateDirectory(configDirectory);
        await File.WriteAllTextAsync(configPath, BuildConfig(server, options).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        // Clearing the buffer means a failed start reports only what this run printed.
        lock (output)
        {
            output.Clear();
        }

        var started = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = singBoxPath,
                ArgumentList = { "run", "-c", configPath },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = configDirectory
            }
        };
        // The handlers are attached before Start, and the asynchronous reads can begin only after
        // Start. Without the reads, a process that fills its redirected pipes could block.
        started.OutputDataReceived += (_, e) => AppendOutput(e.Data);
        started.ErrorDataReceived += (_, e) => AppendOutput(e.Data);
        started.Start();
        started.BeginOutputReadLine();
        started.BeginErrorReadLine();

        try
        {
            // WaitAsync throws TimeoutException when the process is still alive after 1.5 s. That
            // timeout is the success path; a normal return means the process has already exited.
            await started.WaitForExitAsync().WaitAsync(StartupGrace);
        }
        catch (TimeoutException)
        {
            // The process is recorded only here. On a failed start the fields stay null because
            // StopAsync cleared them.
            process = started;
            runningProfile = server.ProfileName;
            return;
        }

        // WaitForExitAsync returns after the output streams are drained, so the text is complete.
        string printed;
        lock (output)
        {
            printed = output.ToString().Trim();
        }

        // The exit code is read before Dispose, since it cannot be read afterwards.
        var exitCode = started.ExitCode;
        started.Dispose();
        throw new InvalidOperationException($"sing-box exited with code {exitCode}: {printed}");
    }

    public async Task StopAsync()
    {
        // The fields are cleared before anything is awaited, so IsConnected turns false at once
        // and a second StopAsync finds nothing to kill.
        var running = process;
        process = null;
        runningProfile = null;
        if (running == null)
        {
            return;
        }

        if (!running.HasExited)
        {
            // The whole tree is killed so that no child processes outlive sing-box.
            running.Kill(entireProcessTree: true);
            await running.WaitForExitAsync();
        }

        running.Dispose();
    }

    public TunnelDiagnosticsSnapshot CaptureDiagnostics()
    {
        // These statistics cover all IPv4 traffic on the machine, not only the tunnel.
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        var tcp = properties.GetTcpIPv4Statistics();
        var udp = properties.GetUdpIPv4Statistics();
        var ip = properties.GetIPv4GlobalStatistics();
        var connections = ReadConnections(properties);
        // The match ignores case. When the tunnel is down the lookup gives null, the Tun* fields
        // become "-" or null, and the adapter counters become 0.
        var tun = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(item => item.Name.Equals(TunInterfaceName, StringComparison.OrdinalIgnoreCase));
        var tunStatistics = tun?.GetIPv4Statistics();

        // Each read is wrapped in Counter so that one statistic the platform lacks gives 0 instead
        // of failing the snapshot. PacketsReceived and PacketsSent add the unicast and non-unicast
        // counts, for example 100 + 4 = 104. TcpActiveConnections is the length of the live
        // connection list, while TcpCurrentConnections comes from the protocol statistics.
        // IpReceivedPacketsWithErrors adds header errors and address errors.
        var snapshot = new TunnelDiagnosticsSnapshot
        {
            TimeUtc = DateTime.UtcNow,
            HasTunInterface = tun != null,
            TunName = tun?.Name ?? "-",
            TunStatus = tun?.OperationalStatus.ToString() ?? "-",
            TunType = tun?.NetworkInterfaceType.ToString() ?? "-",
            TunMtu = tun == null ? null : (int)Counter(() => tun.GetIPProperties().GetIPv4Properties()?.Mtu ?? 0),
            TunSpeedBps = tun == null ? null : Counter(() => tun.Speed),
            TunDescription = tun?.Description ?? "-",
            BytesReceived = Counter(() => tunStatistics?.BytesReceived ?? 0),
            BytesSent = Counter(() => tunStatistics?.BytesSent ?? 0),
            PacketsReceived = Counter(() => tunStatistics?.UnicastPacketsReceived ?? 0) + Counter(() => tunStatistics?.NonUnicastPacketsReceived ?? 0),
            PacketsSent = Counter(() => tunStatistics?.UnicastPacketsSent ?? 0) + Counter(() => tunStatistics?.NonUnicastPacketsSent ?? 0),
            UnicastPacketsReceived = Counter(() => tunStatistics?.UnicastPacketsReceived ?? 0),
            UnicastPacketsSent = Counter(() => tunStatistics?.UnicastPacketsSent ?? 0),
            NonUnicastPacketsReceived = Counter(() => tunStatistics?.NonUnicastPacketsReceived ?? 0),
            NonUnicastPacketsSent = Counter(() => tunStatistics?.NonUnicastPacketsSent ?? 0),
            IncomingPacketsWithErrors = Counter(() => tunStatistics?.IncomingPacketsWithErrors ?? 0),
            OutgoingPacketsWithErrors = Counter(() => tunStatistics?.OutgoingPacketsWithErrors ?? 0),
            IncomingUnknownProtocolPackets = Counter(() => tunStatistics?.IncomingUnknownProtocolPackets ?? 0),
            OutputQueueLength = Counter(() => tunStatistics?.OutputQueueLength ?? 0),
            IncomingPacketsDiscarded = Counter(() => tunStatistics?.IncomingPacketsDiscarded ?? 0),
            OutgoingPacketsDiscarded = Counter(() => tunStatistics?.OutgoingPacketsDiscarded ?? 0),
            TcpCurrentConnections = Counter(() => tcp.CurrentConnections),
            TcpActiveConnections = connections.Length,
            TcpEstablishedConnections = connections.Count(item => item.State == TcpState.Established),
            TcpSynSentConnections = connections.Count(item => item.State == TcpState.SynSent),
            TcpCloseWaitConnections = connections.Count(item => item.State == TcpState.CloseWait),
            TcpSegmentsReceived = Counter(() => tcp.SegmentsReceived),
            TcpSegmentsSent = Counter(() => tcp.SegmentsSent),
            TcpSegmentsResent = Counter(() => tcp.SegmentsResent),
            TcpErrorsReceived = Counter(() => tcp.ErrorsReceived),
            TcpResetConnections = Counter(() => tcp.ResetConnections),
            UdpDatagramsReceived = Counter(() => udp.DatagramsReceived),
            UdpDatagramsSent = Counter(() => udp.DatagramsSent),
            UdpListeners = Counter(() => udp.UdpListeners),
            UdpIncomingDatagramsDiscarded = Counter(() => udp.IncomingDatagramsDiscarded),
            UdpIncomingDatagramsWithErrors = Counter(() => udp.IncomingDatagramsWithErrors),
            IpReceivedPackets = Counter(() => ip.ReceivedPackets),
            IpReceivedPacketsDelivered = Counter(() => ip.ReceivedPacketsDelivered),
            IpOutputPacketRequests = Counter(() => ip.OutputPacketRequests),
            IpReceivedPacketsDiscarded = Counter(() => ip.ReceivedPacketsDiscarded),
            IpReceivedPacketsWithErrors = Counter(() => ip.ReceivedPacketsWithHeadersErrors) + Counter(() => ip.ReceivedPacketsWithAddressErrors),
            IpOutputPacketsDiscarded = Counter(() => ip.OutputPacketsDiscarded),
            IpOutputPacketsWithNoRoute = Counter(() => ip.OutputPacketsWithNoRoute)
        };

        // A local copy is taken so that a StopAsync which nulls the field during the snapshot
        // cannot cause a null dereference here.
        var running = process;
        if (running == null)
        {
            return snapshot;
        }

        try
        {
            if (running.HasExited)
            {
                // The with expression copies the snapshot; exit code 1 gives BackendState
                // "exited(1)".
                return snapshot with { BackendState = $"exited({running.ExitCode})" };
            }

            // Refresh discards cached process values, so memory and CPU time are current.
            running.Refresh();
            // Memory uses integer division, so 157,286,400 bytes of working set give 150 MB.
            return snapshot with
            {
                BackendState = "running",
                BackendPid = running.Id,
                BackendMemoryMb = running.WorkingSet64 / (1024 * 1024),
                BackendCpuSeconds = running.TotalProcessorTime.TotalSeconds
            };
        }
        catch (InvalidOperationException)
        {
            // The process was stopped while the snapshot was taken.
            return snapshot;
        }
    }

    private static JsonObject BuildConfig(VpnServer server, RoutingOptions options)
    {
        // The outbound is deep-cloned so that setting the tag leaves the catalog's object
        // untouched. A server without an outbound gives an object holding only the tag.
        var outbound = (JsonObject?)server.Outbound?.DeepClone() ?? new JsonObject();
        // The DNS detour, the routing rules and route.final all refer to this tag.
        outbound["tag"] = "proxy";

        // Sniffing comes first so that the domain rules after it can see the sniffed domain. DNS
        // packets are then handed to the dns section, which sends queries over TLS through the
        // proxy.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" }
        };
        // Direct rules are added before proxy rules. Since sing-box applies the first matching
        // rule, an application or domain that appears in both lists goes direct.
        AddRule(rules, "process_name", options.DirectApplications, "direct");
        AddRule(rules, "domain_suffix", options.DirectDomains, "direct");
        AddRule(rules, "process_name", options.ProxyApplications, "proxy");
        AddRule(rules, "domain_suffix", options.ProxyDomains, "proxy");

        // route.final handles traffic that matches no rule: Selective sends it direct and Full
        // sends it through the proxy.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["tag"] = "remote", ["address"] = "tls://1.1.1.1", ["detour"] = "proxy" }
                },
                ["final"] = "remote"
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The adapter gets a /30 address. auto_route and strict_route make sing-box
                    // install the routes that pull traffic into it.
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = TunInterfaceName,
                    ["address"] = new JsonArray("172.19.0.1/30"),
                    ["mtu"] = TunMtu,
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "mixed"
                }
            },
            ["outbounds"] = new JsonArray
            {
                outbound,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }
            },
            ["route"] = new JsonObject
            {
                ["rules"] = rules,
                ["final"] = options.Mode == RoutingMode.Selective ? "direct" : "proxy",
                ["auto_detect_interface"] = true
            }
        };
    }

    /// <summary>
    /// An empty list adds no rule. Otherwise the whole list becomes one rule, for example
    /// domain_suffix ["a.com", "b.org"] with outbound "direct".
    /// </summary>
    private static void AddRule(JsonArray rules, string key, IReadOnlyList<string> values, string target)
    {
        if (values.Count == 0)
        {
            return;
        }

        rules.Add(new JsonObject
        {
            [key] = new JsonArray(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
            ["outbound"] = target
        });
    }

    /// <summary>
    /// Where the platform cannot list connections, the list is empty and the three per-state counts
    /// become 0.
    /// </summary>
    private static TcpConnectionInformation[] ReadConnections(IPGlobalProperties properties)
    {
        try
        {
            return properties.GetActiveTcpConnections();
        }
        catch (PlatformNotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns 0 when the platform does not support the counter, so a single missing statistic does
    /// not fail the whole snapshot.
    /// </summary>
    private static long Counter(Func<long> read)
    {
        try
        {
            return read();
        }
        catch (PlatformNotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A null line is how the output events mark the end of a stream, so it is skipped.
    /// </summary>
    private void AppendOutput(string? line)
    {
        if (line == null)
        {
            return;
        }

        // Locked because the output events arrive on pool threads while StartAsync reads the
        // buffer.
        lock (output)
        {
            output.AppendLine(line);
        }
    }
}
