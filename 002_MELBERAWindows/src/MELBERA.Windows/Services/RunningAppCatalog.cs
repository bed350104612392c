/*
 * Builds a sorted list of running applications with one entry per process name, for display by
 * name. Each process is read and then disposed in finally. Any process that throws while being
 * read is skipped.
 */
using System.Diagnostics;

namespace Melbera.Windows.Services;

public sealed record RunningAppItem(string ProcessName, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public static class RunningAppCatalog
{
    public static IReadOnlyList<RunningAppItem> List()
    {
        var current = Environment.ProcessId;
        var byName = new Dictionary<string, RunningAppItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Skips this app's own process, exited processes, and a few fixed system or helper
                // names.
                if (process.Id == current || process.HasExited) continue;
                var processName = process.ProcessName?.Trim();
                if (string.IsNullOrWhiteSpace(processName) || string.Equals(processName, "System", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(processName, "Idle", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(processName, "xray", StringComparison.OrdinalIgnoreCase)) continue;

                var title = process.MainWindowTitle?.Trim();
                // For processes sharing a name, a titled one replaces an untitled entry, an
                // untitled one never replaces an entry, and among titled ones the last seen wins.
                if (string.IsNullOrWhiteSpace(title) && byName.ContainsKey(processName)) continue;
                // A title "Inbox" on process "mail" gives "Inbox · mail".
                var display = string.IsNullOrWhiteSpace(title) ? processName : $"{title} · {processName}";
                byName[processName] = new RunningAppItem(processName, display);
            }
            catch
            {
                // Some system processes deny process-name access to non-elevated clients.
            }
            finally
            {
                process.Dispose();
            }
        }

        return byName.Values.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
}
