/*
 * Handles an expired session. IsUnauthorized recognizes an API 401. HandleAsync then runs a fixed
 * order: stop the timers first so they don't fire during teardown, stop the tunnel while ignoring
 * its errors, delete the saved and the in-memory sessions, then show the login with the expiry
 * message.
 */
using System.Net;

namespace Melbera.Windows.Services;

public sealed class SessionExpirationActions
{
    public required Action StopBackgroundTimers { get; init; }
    public required Func<Task> StopTunnelAsync { get; init; }
    public required Action ClearCredentialSession { get; init; }
    public required Action ClearInMemorySession { get; init; }
    public required Action<string> ShowLogin { get; init; }
}

public static class SessionExpirationCoordinator
{
    public const string ExpiredMessage = "Сессия закончилась. Войдите снова.";

    /// <summary>
    /// Only MelberaApiException with status Unauthorized matches; any other status or exception
    /// type gives false.
    /// </summary>
    public static bool IsUnauthorized(Exception ex)
        => ex is MelberaApiException { StatusCode: HttpStatusCode.Unauthorized };

    public static async Task HandleAsync(SessionExpirationActions actions)
    {
        actions.StopBackgroundTimers();
        try
        {
            await actions.StopTunnelAsync();
        }
        catch
        {
            // Ошибка остановки туннеля не должна оставлять сохранённую сессию.
        }
        actions.ClearCredentialSession();
        actions.ClearInMemorySession();
        actions.ShowLogin(ExpiredMessage);
    }
}
