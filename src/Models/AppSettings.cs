using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VPN.Models;

/// <summary>
/// The program's settings, kept in %APPDATA%\VPN\settings.json. Servers and routing rules are
/// entered in that file; the program writes it when the language or the subscription changes.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VPN",
        "settings.json");

    public string ControlPlaneHost { get; set; } = "vpn-service.example";

    public int ControlPlanePort { get; set; } = 443;

    public string Email { get; set; } = string.Empty;

    public string? SubscriptionLogin { get; set; }

    public string? SubscriptionKey { get; set; }

    public DateTimeOffset? SubscriptionExpires { get; set; }

    /// <summary>
    /// "ru" or "en".
    /// </summary>
    public string Language { get; set; } = "ru";

    public RoutingMode RoutingMode { get; set; } = RoutingMode.Full;

    public List<string> ProxyApplications { get; set; } = [];

    public List<string> ProxyDomains { get; set; } = [];

    public List<string> DirectApplications { get; set; } = [];

    public List<string> DirectDomains { get; set; } = [];

    public List<VpnServer> Servers { get; set; } = [];

    /// <summary>
    /// A relative path is taken from the program's folder.
    /// </summary>
    public string SingBoxPath { get; set; } = "sing-box.exe";

    /// <summary>
    /// Reads the file at path; a missing file gives the defaults.
    /// </summary>
    public static AppSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
