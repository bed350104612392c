namespace Melbera.Windows.Services;

public static class AuthenticatedRefreshCoordinator
{
    /// <summary>
    /// Runs the first refresh, then starts the background timers even when it failed,
    /// so that the periodic refresh retries. The error still reaches the caller.
    /// </summary>
    public static async Task StartAsync(Action startTimers, Func<Task> refreshAsync)
    {
        try
        {
            await refreshAsync();
        }
        finally
        {
            startTimers();
        }
    }
}
