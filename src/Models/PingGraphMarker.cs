namespace VPN.Models;

/// <summary>
/// A dot on the ping graph; X and Y are the top-left corner of the 8 px dot.
/// </summary>
public sealed class PingGraphMarker
{
    public double X { get; init; }

    public double Y { get; init; }

    public string Tooltip { get; init; } = string.Empty;
}
