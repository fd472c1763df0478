/*
 * Checks two things about AppSettings. Settings written with Save and read with Load must return
 * the same language, routing rules, subscription and servers. Load on a path that does not exist
 * must yield the defaults. Each test uses a fresh folder under the temp directory, named with a
 * new Guid, so runs never share a file.
 */
using System.Text.Json.Nodes;
using VPN.Models;

namespace VPN.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsReadBackWithServersRulesLanguageAndSubscription()
    {
        // The folder does not exist yet, so the test relies on Save creating it.
        var path = Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid(), "settings.json");
        // A fixed UTC instant lets the expiry be compared exactly after the round trip.
        var expires = new DateTimeOffset(2027, 1, 31, 12, 0, 0, TimeSpan.Zero);
        var settings = new AppSettings
        {
            Language = "en",
            RoutingMode = RoutingMode.Selective,
            ProxyApplications = ["telegram.exe"],
            DirectDomains = ["bank.example"],
            Email = "buyer@example.test",
            SubscriptionLogin = "u1",
            SubscriptionKey = "k1",
            SubscriptionExpires = expires,
            Servers =
            [
                new VpnServer
                {
                    Name = "Amsterdam",
                    Location = "NL",
                    Endpoint = "nl.example:443",
                    ProfileName = "nl-1",
                    PingMs = 42,
                    Outbound = new JsonObject { ["type"] = "vless", ["server_port"] = 443 }
                }
            ]
        };

        settings.Save(path);
        var loaded = AppSettings.Load(path);

        Assert.Equal("en", loaded.Language);
        Assert.Equal(RoutingMode.Selective, loaded.RoutingMode);
        Assert.Equal(["telegram.exe"], loaded.ProxyApplications);
        Assert.Equal(["bank.example"], loaded.DirectDomains);
        // Tuples compare element by element, so one assert covers all four subscription fields.
        Assert.Equal(("buyer@example.test", "u1", "k1", expires), (loaded.Email, loaded.SubscriptionLogin, loaded.SubscriptionKey, loaded.SubscriptionExpires));
        var server = Assert.Single(loaded.Servers);
        Assert.Equal(("Amsterdam", "NL", "nl.example:443", "nl-1", 42), (server.Name, server.Location, server.Endpoint, server.ProfileName, server.PingMs));
        // The server's Outbound JSON is kept as a node, so a nested number reads back as 443.
        Assert.Equal(443, (int)server.Outbound!["server_port"]!);
        // Besides reading back correctly, the file itself must hold the mode as its name under a
        // camel-case key, with a space after the colon.
        Assert.Contains("\"routingMode\": \"Selective\"", File.ReadAllText(path));
    }

    [Fact]
    public void MissingFileGivesTheDefaults()
    {
        // Nothing is ever written at this path, so Load sees a missing file.
        var settings = AppSettings.Load(Path.Combine(Path.GetTempPath(), "vpn-tests-" + Guid.NewGuid(), "settings.json"));

        // Defaults are host vpn-service.example, port 443 and language "ru".
        Assert.Equal(("vpn-service.example", 443, "ru"), (settings.ControlPlaneHost, settings.ControlPlanePort, settings.Language));
        Assert.Equal(RoutingMode.Full, settings.RoutingMode);
        Assert.Empty(settings.Servers);
        Assert.Null(settings.SubscriptionKey);
    }
}
