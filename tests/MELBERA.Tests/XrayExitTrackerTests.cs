/*
 * Covers the XrayExitTracker rules. An exit before TryMarkStarted is not reported and blocks the
 * start, an exit after the start is claimed once, and an intentional stop silences the exit. Only
 * the newest stopped generation may resynchronize the app.
 */
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class XrayExitTrackerTests
{
    [Fact]
    public void ExitDuringStartupIsNotUnexpectedAndBlocksTheStart()
    {
        var tracker = new XrayExitTracker(1);
        Assert.False(tracker.ObserveExit());
        Assert.False(tracker.TryMarkStarted());
        Assert.False(tracker.IsActive);
    }

    [Fact]
    public void ExitAfterStartIsClaimedOnce()
    {
        var tracker = new XrayExitTracker(3);
        Assert.True(tracker.TryMarkStarted());
        Assert.True(tracker.IsActive);
        Assert.True(tracker.ObserveExit());
        Assert.False(tracker.ObserveExit());
        tracker.MarkIntentionalStop();
        Assert.False(tracker.IsActive);
    }

    [Fact]
    public void IntentionalStopSilencesTheExit()
    {
        var tracker = new XrayExitTracker(2);
        tracker.TryMarkStarted();
        tracker.MarkIntentionalStop();
        Assert.False(tracker.ObserveExit());
        Assert.False(tracker.TryMarkStarted());
    }

    [Fact]
    public void OnlyTheLatestStoppedGenerationSynchronizesTheApp()
    {
        // The arguments are the exit's generation and the latest generation. Synchronizing happens
        // only when they match and the runtime is no longer running.
        Assert.True(XrayExitTracker.ShouldSynchronizeAppState(2, 2, runtimeRunning: false));
        Assert.False(XrayExitTracker.ShouldSynchronizeAppState(1, 2, runtimeRunning: false));
        Assert.False(XrayExitTracker.ShouldSynchronizeAppState(2, 2, runtimeRunning: true));
        // A constructor argument of zero is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new XrayExitTracker(0));
    }
}
