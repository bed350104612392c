/*
 * Runs the stubs/xray/xray executable through XrayRuntime. A normal start and stop must raise no
 * UnexpectedExit, and killing the process from outside must raise it once with the current
 * generation. A config the executable rejects must fail StartAsync with its exit code and message.
 */
using System.Diagnostics;
using Melbera.Windows.Models;
using Melbera.Windows.Services;

namespace Melbera.Tests;

/// <summary>Runs stubs/xray/xray, the stand-in for Xray-core, through XrayRuntime.</summary>
public sealed class XrayRuntimeTests
{
    /// <summary>
    /// RepositoryRoot walks up to the folder that holds stubs, so this path resolves from the test
    /// output directory.
    /// </summary>
    private static readonly string StandIn = Path.Combine(TestData.RepositoryRoot(), "stubs", "xray", "xray");

    private static string Config() => XrayConfigBuilder.Build(
        [TestData.Node("fi.example", 443), TestData.Node("nl.example", 443)],
        new RoutingPolicy(1, [], [], true), new LocalState(), tunName: "melbera-test");

    /// <summary>
    /// Finds the running executable by reading /proc/&lt;pid&gt;/cmdline and skips processes whose
    /// read throws IOException. Single fails if no process matches or more than one does.
    /// </summary>
    private static Process RunningStandIn() => Process.GetProcesses().Single(process =>
    {
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(StandIn); }
        catch (IOException) { return false; }
    });

    [Fact]
    public async Task StartAndStopRaiseNoEvent()
    {
        var runtime = new XrayRuntime(StandIn);
        var exits = new List<XrayUnexpectedExitEventArgs>();
        runtime.UnexpectedExit += (_, e) => exits.Add(e);

        await runtime.StartAsync(Config());
        Assert.True(runtime.IsRunning);
        Assert.Equal(1, runtime.LatestGeneration);
        await runtime.StopAsync();
        // Gives a late exit notification time to arrive, so the empty list shows the stop was not
        // reported.
        await Task.Delay(300);

        Assert.False(runtime.IsRunning);
        Assert.Empty(exits);
    }

    [Fact]
    public async Task StandInEndedFromOutsideRaisesUnexpectedExitOnceWithItsGeneration()
    {
        var runtime = new XrayRuntime(StandIn);
        var exits = new List<XrayUnexpectedExitEventArgs>();
        var raised = new TaskCompletionSource();
        runtime.UnexpectedExit += (_, e) => { lock (exits) exits.Add(e); raised.TrySetResult(); };
        await runtime.StartAsync(Config());
        await runtime.StopAsync();
        // The second start makes generation 2, so the event must carry the newer number.
        await runtime.StartAsync(Config());

        using (var standIn = RunningStandIn()) standIn.Kill();
        await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // After the first event, the test waits so that a duplicate event would make the Single
        // assertion fail.
        await Task.Delay(300);

        var exit = Assert.Single(exits);
        Assert.Equal(2, exit.Generation);
        Assert.NotEqual(0, exit.ExitCode);
        Assert.Contains("started", exit.Detail);
        Assert.True(XrayExitTracker.ShouldSynchronizeAppState(exit.Generation, runtime.LatestGeneration, runtime.IsRunning));
    }

    [Fact]
    public async Task InvalidConfigFailsTheStartWithTheStandInsMessage()
    {
        var runtime = new XrayRuntime(StandIn);
        var exits = 0;
        runtime.UnexpectedExit += (_, _) => exits++;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.StartAsync("""{"inbounds": []}"""));

        Assert.Contains("код 23", error.Message);
        Assert.Contains("config has no inbounds or outbounds", error.Message);
        Assert.False(runtime.IsRunning);
        Assert.Equal(0, exits);
    }
}
