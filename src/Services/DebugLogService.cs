using System.IO;

namespace VPN.Services;

/// <summary>
/// Appends warnings to a daily text file under %LOCALAPPDATA%\VPN\logs, one file a day.
/// </summary>
public static class DebugLogService
{
    private static readonly object Sync = new();

    public static string CurrentLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VPN",
        "logs",
        $"debug-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Warn(string message)
    {
        // Logging must never break the caller, so a file that cannot be written is skipped.
        try
        {
            lock (Sync)
            {
                var path = CurrentLogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] WARN {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
