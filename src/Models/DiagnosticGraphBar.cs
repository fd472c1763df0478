/*
 * Holds one bar for a graph: its height, tooltip and accent flag.
 */
namespace VPN.Models;

public sealed class DiagnosticGraphBar
{
    public double Height { get; init; }

    public string Tooltip { get; init; } = string.Empty;

    public bool IsAccent { get; init; }
}
