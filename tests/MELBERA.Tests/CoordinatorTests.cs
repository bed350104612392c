using System.Net;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class CoordinatorTests
{
    [Fact]
    public async Task TimersStartAfterAFailedFirstRefreshAndTheErrorReachesTheCaller()
    {
        var calls = new List<string>();

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AuthenticatedRefreshCoordinator.StartAsync(
            () => calls.Add("timers"),
            () => { calls.Add("refresh"); throw new HttpRequestException("offline"); }));

        Assert.Equal("offline", error.Message);
        Assert.Equal(["refresh", "timers"], calls);
    }

    [Fact]
    public void OnlyA401IsUnauthorized()
    {
        Assert.True(SessionExpirationCoordinator.IsUnauthorized(new MelberaApiException(HttpStatusCode.Unauthorized, "x")));
        Assert.False(SessionExpirationCoordinator.IsUnauthorized(new MelberaApiException(HttpStatusCode.Forbidden, "x")));
        Assert.False(SessionExpirationCoordinator.IsUnauthorized(new InvalidOperationException("401")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExpiredSessionIsClearedInOrderEvenWhenTheTunnelStopFails(bool tunnelStopThrows)
    {
        var calls = new List<string>();

        await SessionExpirationCoordinator.HandleAsync(new SessionExpirationActions
        {
            StopBackgroundTimers = () => calls.Add("timers"),
            StopTunnelAsync = () =>
            {
                calls.Add("tunnel");
                return tunnelStopThrows ? Task.FromException(new IOException("route.exe")) : Task.CompletedTask;
            },
            ClearCredentialSession = () => calls.Add("stored"),
            ClearInMemorySession = () => calls.Add("memory"),
            ShowLogin = message => calls.Add("login:" + message)
        });

        Assert.Equal(["timers", "tunnel", "stored", "memory", "login:Сессия закончилась. Войдите снова."], calls);
    }

    private static DeviceSwitchActions Switch(List<string> calls, bool connected, bool connectFails = false) => new()
    {
        TunnelWasConnected = connected,
        StopOldTunnelAsync = () => Record(calls, "stop"),
        SelectBindAndPersistAsync = () => Record(calls, "select"),
        ConnectSelectedDeviceAsync = () => connectFails
            ? Task.FromException(new InvalidOperationException("profile not ready"))
            : Record(calls, "connect"),
        EnsureDisconnectedAfterFailureAsync = () => Record(calls, "disconnected")
    };

    private static Task Record(List<string> calls, string call)
    {
        calls.Add(call);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ConnectedSwitchStopsSelectsAndReconnects()
    {
        var calls = new List<string>();
        await DeviceSwitchCoordinator.SwitchAsync(Switch(calls, connected: true));
        Assert.Equal(["stop", "select", "connect"], calls);
    }

    [Fact]
    public async Task FailedReconnectLeavesTheTunnelDisconnectedAndRethrows()
    {
        var calls = new List<string>();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DeviceSwitchCoordinator.SwitchAsync(Switch(calls, connected: true, connectFails: true)));
        Assert.Equal("profile not ready", error.Message);
        Assert.Equal(["stop", "select", "disconnected"], calls);
    }

    [Fact]
    public async Task DisconnectedSwitchOnlySelects()
    {
        var calls = new List<string>();
        await DeviceSwitchCoordinator.SwitchAsync(Switch(calls, connected: false));
        Assert.Equal(["select"], calls);
    }
}
