/*
 * Holds one bar for a loss graph: its height, tooltip and loss flag.
 */
namespace VPN.Models;

public sealed class LossGraphBar
{
    public double Height { get; init; }

    public string Tooltip { get; init; } = string.Empty;

    public bool IsLoss { get; init; }
}
