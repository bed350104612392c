/*
 * Drives StartupService through a fake schtasks runner that records each argument list and answers
 * every call with one fixed result. For /XML calls it also loads the task definition named by the
 * last argument. The tests check the create and delete commands, the settings in the logon task
 * XML, and that a non-zero exit becomes an exception that carries the schtasks error text.
 */
using System.Xml.Linq;
using Melbera.Windows.Management;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class StartupServiceTests
{
    private sealed class Schtasks(StartupTaskCommandResult result) : IStartupTaskCommandRunner
    {
        public List<IReadOnlyList<string>> Calls { get; } = [];
        public XDocument? Definition { get; private set; }

        public Task<StartupTaskCommandResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken ct = default)
        {
            Calls.Add(arguments);
            // The XML is loaded during the call because the file is already gone once
            // SetEnabledAsync returns, so it can't be inspected later.
            if (arguments.Contains("/XML")) Definition = XDocument.Load(arguments[^1]);
            return Task.FromResult(result);
        }
    }

    [Fact]
    public async Task EnablingCreatesALogonTaskWithHighestRightsThatStartsThisExeWithAutostartAlsoOnBattery()
    {
        var schtasks = new Schtasks(new StartupTaskCommandResult(0, "SUCCESS", ""));

        await StartupService.SetEnabledAsync(true, schtasks);

        var arguments = Assert.Single(schtasks.Calls);
        Assert.Equal(["/Create", "/F", "/TN", StartupService.TaskName, "/XML"], arguments.Take(5));
        // The temporary task file must be deleted before SetEnabledAsync returns.
        Assert.False(File.Exists(arguments[5]));
        Assert.Equal("utf-16", schtasks.Definition!.Declaration?.Encoding, ignoreCase: true);
        XNamespace task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        string Value(string name) => schtasks.Definition.Descendants(task + name).Single().Value;
        Assert.Equal($@"{Environment.UserDomainName}\{Environment.UserName}", Value("LogonTrigger"));
        Assert.Equal("HighestAvailable", Value("RunLevel"));
        Assert.Equal("InteractiveToken", Value("LogonType"));
        Assert.Equal(Environment.ProcessPath, Value("Command"));
        Assert.Equal("--autostart", Value("Arguments"));
        Assert.Equal("false", Value("DisallowStartIfOnBatteries"));
        Assert.Equal("false", Value("StopIfGoingOnBatteries"));
        // PT0S is the ISO 8601 zero duration, which Task Scheduler reads as no time limit, and
        // IgnoreNew stops a second instance from starting while one is running.
        Assert.Equal("PT0S", Value("ExecutionTimeLimit"));
        Assert.Equal("IgnoreNew", Value("MultipleInstancesPolicy"));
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

        // Only the end of the message is checked, so the service may put its own text in front of
        // the schtasks output.
        Assert.EndsWith("ERROR: Access is denied.", error.Message);
    }
}
