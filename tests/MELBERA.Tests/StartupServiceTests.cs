using Melbera.Windows.Management;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class StartupServiceTests
{
    private sealed class Schtasks(StartupTaskCommandResult result) : IStartupTaskCommandRunner
    {
        public List<IReadOnlyList<string>> Calls { get; } = [];

        public Task<StartupTaskCommandResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken ct = default)
        {
            Calls.Add(arguments);
            return Task.FromResult(result);
        }
    }

    [Fact]
    public async Task EnablingCreatesALogonTaskWithHighestRightsThatStartsThisExeWithAutostart()
    {
        var schtasks = new Schtasks(new StartupTaskCommandResult(0, "SUCCESS", ""));

        await StartupService.SetEnabledAsync(true, schtasks);

        Assert.Equal(
            ["/Create", "/F", "/TN", StartupService.TaskName, "/SC", "ONLOGON", "/RL", "HIGHEST",
             "/TR", $"\"{Environment.ProcessPath}\" --autostart"],
            Assert.Single(schtasks.Calls));
    }

    [Fact]
    public async Task DisablingDeletesTheTask()
    {
        var schtasks = new Schtasks(new StartupTaskCommandResult(0, "SUCCESS", ""));

        await StartupService.SetEnabledAsync(false, schtasks);

        Assert.Equal(["/Delete", "/F", "/TN", StartupService.TaskName], Assert.Single(schtasks.Calls));
    }

    [Fact]
    public async Task NonZeroExitThrowsWithTheSchtasksMessage()
    {
        var schtasks = new Schtasks(new StartupTaskCommandResult(1, "", "ERROR: Access is denied."));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => StartupService.SetEnabledAsync(true, schtasks));

        Assert.EndsWith("ERROR: Access is denied.", error.Message);
    }
}
