using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Melbera.Windows.Services;

/// <summary>
/// «Запускать вместе с Windows»: a scheduled task at logon, with the highest rights,
/// that starts this MELBERA.exe with --autostart.
/// </summary>
public static class StartupService
{
    public const string TaskName = "MELBERA Autostart";

    public static async Task SetEnabledAsync(
        bool enabled,
        IStartupTaskCommandRunner? runner = null,
        CancellationToken ct = default)
    {
        runner ??= new WindowsCommandRunner("schtasks.exe");
        var definition = enabled ? WriteTaskDefinition() : null;
        try
        {
            string[] arguments = definition is not null
                ? ["/Create", "/F", "/TN", TaskName, "/XML", definition]
                : ["/Delete", "/F", "/TN", TaskName];
            var result = await runner.RunAsync(arguments, ct);
            if (result.ExitCode != 0)
            {
                var detail = string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error;
                throw new InvalidOperationException(
                    (enabled ? "Не удалось включить автозапуск: " : "Не удалось выключить автозапуск: ") + detail);
            }
        }
        finally
        {
            if (definition is not null) File.Delete(definition);
        }
    }

    /// <summary>
    /// Writes the task as a Task Scheduler definition (UTF-16, as schtasks /XML reads it) to a
    /// temporary file. Only a definition sets what schtasks has no switch for: the task also
    /// starts and keeps running on battery, and is never stopped for running too long.
    /// </summary>
    private static string WriteTaskDefinition()
    {
        XNamespace task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var user = $@"{Environment.UserDomainName}\{Environment.UserName}";
        var document = new XDocument(
            new XElement(task + "Task", new XAttribute("version", "1.2"),
                new XElement(task + "Triggers",
                    new XElement(task + "LogonTrigger", new XElement(task + "UserId", user))),
                new XElement(task + "Principals",
                    new XElement(task + "Principal", new XAttribute("id", "Author"),
                        new XElement(task + "UserId", user),
                        new XElement(task + "LogonType", "InteractiveToken"),
                        new XElement(task + "RunLevel", "HighestAvailable"))),
                new XElement(task + "Settings",
                    new XElement(task + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(task + "DisallowStartIfOnBatteries", false),
                    new XElement(task + "StopIfGoingOnBatteries", false),
                    new XElement(task + "ExecutionTimeLimit", "PT0S")),
                new XElement(task + "Actions", new XAttribute("Context", "Author"),
                    new XElement(task + "Exec",
                        new XElement(task + "Command", Environment.ProcessPath),
                        new XElement(task + "Arguments", "--autostart")))));
        var path = Path.Combine(Path.GetTempPath(), $"MELBERA-autostart-{Guid.NewGuid():N}.xml");
        using var writer = new StreamWriter(path, false, Encoding.Unicode);
        document.Save(writer);
        return path;
    }
}
