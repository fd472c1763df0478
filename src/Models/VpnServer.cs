using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VPN.Models;

/// <summary>
/// One server of the catalog in the settings file. Outbound is the server's sing-box outbound
/// object, written into the tunnel configuration as it stands (its tag becomes "proxy").
/// </summary>
public sealed partial class VpnServer : ObservableObject
{
    public string Name { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// "host:port" of the server, measured with a TCP connect while the tunnel is down.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    public string ProfileName { get; set; } = string.Empty;

    /// <summary>
    /// Ping from the catalog; 0 or less means unknown.
    /// </summary>
    public int PingMs { get; set; }

    public JsonObject? Outbound { get; set; }

    [ObservableProperty]
    [property: JsonIgnore]
    private string livePingLabel = "—";

    [ObservableProperty]
    [property: JsonIgnore]
    private string livePingQuality = string.Empty;
}
