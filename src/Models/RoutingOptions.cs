namespace VPN.Models;

public enum RoutingMode
{
    /// <summary>Everything goes through the VPN except the direct rules.</summary>
    Full,

    /// <summary>Only the VPN rules go through the VPN; the rest goes direct.</summary>
    Selective
}

/// <summary>
/// The routing rules a tunnel is started with: applications by process name and domains by
/// suffix, sent through the VPN ("proxy") or around it ("direct").
/// </summary>
public sealed record RoutingOptions(
    RoutingMode Mode,
    IReadOnlyList<string> ProxyApplications,
    IReadOnlyList<string> ProxyDomains,
    IReadOnlyList<string> DirectApplications,
    IReadOnlyList<string> DirectDomains);
