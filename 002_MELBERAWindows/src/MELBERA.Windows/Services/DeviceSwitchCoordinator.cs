namespace Melbera.Windows.Services;

public sealed class DeviceSwitchActions
{
    public required bool TunnelWasConnected { get; init; }
    public required Func<Task> StopOldTunnelAsync { get; init; }
    public required Func<Task> SelectBindAndPersistAsync { get; init; }
    public required Func<Task> ConnectSelectedDeviceAsync { get; init; }
    public required Func<Task> EnsureDisconnectedAfterFailureAsync { get; init; }
}

public static class DeviceSwitchCoordinator
{
    /// <summary>
    /// Stops the old tunnel, selects the new device and reconnects only if the tunnel was connected.
    /// A failure after the stop leaves the tunnel disconnected, never on the old device.
    /// </summary>
    public static async Task SwitchAsync(DeviceSwitchActions actions)
    {
        try
        {
            if (actions.TunnelWasConnected) await actions.StopOldTunnelAsync();
            await actions.SelectBindAndPersistAsync();
            if (actions.TunnelWasConnected) await actions.ConnectSelectedDeviceAsync();
        }
        catch when (actions.TunnelWasConnected)
        {
            await actions.EnsureDisconnectedAfterFailureAsync();
            throw;
        }
    }
}
