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
        string[] arguments = enabled
            ?
            [
                "/Create", "/F", "/TN", TaskName, "/SC", "ONLOGON", "/RL", "HIGHEST",
                "/TR", $"\"{Environment.ProcessPath}\" --autostart"
            ]
            : ["/Delete", "/F", "/TN", TaskName];
        var result = await runner.RunAsync(arguments, ct);
        if (result.ExitCode != 0)
        {
            var detail = string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error;
            throw new InvalidOperationException(
                (enabled ? "Не удалось включить автозапуск: " : "Не удалось выключить автозапуск: ") + detail);
        }
    }
}
