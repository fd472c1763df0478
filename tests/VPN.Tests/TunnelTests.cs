/*
 * Runs SingBoxTunnelService against an executable found under stubs/sing-box and against a
 * throwaway shell script, each test with its own config folder under the temp directory. The first
 * test starts a tunnel, inspects the JSON config the service wrote for that profile, starts a
 * second profile over it and then stops. The second test expects a start whose process exits at
 * once to throw with that process's output. The script runs through /bin/sh and is made executable
 * with Unix file modes, so that test needs a Unix system.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using VPN.Models;
using VPN.Services;

namespace VPN.Tests;

/// <summary>
/// SingBoxTunnelService against the sing-box stand-in in stubs/sing-box.
/// </summary>
public sealed class TunnelTests
{
    private readonly string configDirectory = Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid());

    /// <summary>
    /// CallerFilePath supplies this source file's path at build time, and two levels up from
    /// tests/VPN.Tests is the repository root, so the sources must still be at that path when the
    /// tests run.
    /// </summary>
    private static string StandInPath([CallerFilePath] string testFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "stubs", "sing-box", "sing-box"));

    private static VpnServer Server(string profileName) => new()
    {
        Name = "Test",
        Endpoint = "127.0.0.1:443",
        ProfileName = profileName,
        Outbound = new JsonObject { ["type"] = "vless", ["server"] = "127.0.0.1", ["server_port"] = 443 }
    };

    [Fact]
    public async Task StartWritesTheConfigAndRunsUntilStopped()
    {
        var service = new SingBoxTunnelService(StandInPath(), configDirectory);
        // The arguments are the mode, then proxied processes, proxied domains, direct processes
        // and direct domains, as the expected rules below show.
        var rules = new RoutingOptions(RoutingMode.Selective, ["telegram.exe"], ["example.org"], ["steam.exe"], ["bank.example"]);

        await service.StartAsync(Server("nl-1"), rules);
        try
        {
            // The config file is named after the server's profile name.
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(configDirectory, "nl-1.json")))!;
            var tun = config["inbounds"]![0]!;
            Assert.Equal(("tun", 1380, true), ((string)tun["type"]!, (int)tun["mtu"]!, (bool)tun["auto_route"]!));
            var outbounds = config["outbounds"]!.AsArray();
            Assert.Equal(("vless", "proxy", 443), ((string)outbounds[0]!["type"]!, (string)outbounds[0]!["tag"]!, (int)outbounds[0]!["server_port"]!));
            Assert.Equal("direct", (string)outbounds[1]!["tag"]!);
            // Only rules that name an outbound are compared; any other rules in the list are
            // ignored.
            var routes = config["route"]!["rules"]!.AsArray()
                .Where(rule => rule!["outbound"] != null)
                .Select(rule => rule!.ToJsonString())
                .ToList();
            // Direct rules come before proxy rules, and processes come before domains within each
            // group; because the rules are compared as compact JSON strings, key order counts too.
            Assert.Equal(
            [
                """{"process_name":["steam.exe"],"outbound":"direct"}""",
                """{"domain_suffix":["bank.example"],"outbound":"direct"}""",
                """{"process_name":["telegram.exe"],"outbound":"proxy"}""",
                """{"domain_suffix":["example.org"],"outbound":"proxy"}"""
            ], routes);
            // In Selective mode, traffic that matches no rule goes direct.
            Assert.Equal("direct", (string)config["route"]!["final"]!);
            Assert.True(service.IsConnected("nl-1"));
            Assert.False(service.IsConnected("de-1"));
            var snapshot = service.CaptureDiagnostics();
            Assert.Equal("running", snapshot.BackendState);
            Assert.NotNull(snapshot.BackendPid);

            // A second start replaces the running tunnel; Full mode ends in the proxy.
            await service.StartAsync(Server("de-1"), rules with { Mode = RoutingMode.Full });
            // The same rules in Full mode send unmatched traffic to the proxy instead.
            Assert.Equal("proxy", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(configDirectory, "de-1.json")))!["route"]!["final"]!);
            Assert.False(service.IsConnected("nl-1"));
            Assert.True(service.IsConnected("de-1"));
        }
        finally
        {
            // Stopping in finally ends the process even when an assert fails.
            await service.StopAsync();
        }

        Assert.False(service.IsConnected("de-1"));
        Assert.Equal("stopped", service.CaptureDiagnostics().BackendState);
    }

    [Fact]
    public async Task SingBoxThatExitsAtOnceMakesStartThrowWithItsOutput()
    {
        Directory.CreateDirectory(configDirectory);
        var failing = Path.Combine(configDirectory, "failing-sing-box");
        // The script writes an error to stderr and exits with code 1 before any tunnel comes up.
        File.WriteAllText(failing, "#!/bin/sh\necho 'FATAL decode config: unknown outbound type' >&2\nexit 1\n");
        // Without the execute bit the process could not be started.
        File.SetUnixFileMode(failing, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var service = new SingBoxTunnelService(failing, configDirectory);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.StartAsync(Server("nl-1"), new RoutingOptions(RoutingMode.Full, [], [], [], [])));

        Assert.Contains("unknown outbound type", error.Message);
        // A failed start leaves no profile connected.
        Assert.False(service.IsConnected("nl-1"));
    }
}
