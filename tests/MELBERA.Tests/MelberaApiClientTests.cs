using System.Net;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class MelberaApiClientTests
{
    private static readonly Melbera.Windows.Models.AuthSession Session = new("user@mail.example", "S1", "C1", "T1");

    private static (MelberaApiClient Api, RecordingHandler Handler) Client(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var handler = new RecordingHandler(answer);
        return (new MelberaApiClient(new HttpClient(handler) { BaseAddress = new Uri("https://api.test.example") }), handler);
    }

    [Fact]
    public async Task LoginReadsBothCookiesAndTheCsrfToken()
    {
        var (api, handler) = Client(_ =>
        {
            var response = RecordingHandler.Json("""{"email": "user@mail.example", "csrf_token": "T1"}""");
            response.Headers.Add("Set-Cookie", ["nxl_session=S1; Path=/; HttpOnly; Secure", "nxl_csrf=C1; Path=/"]);
            return response;
        });

        var session = await api.LoginAsync(" user@mail.example ", "password-123");

        Assert.Equal(Session, session);
        Assert.Equal("/v1/auth/login", handler.Requests[0].RequestUri!.AbsolutePath);
        Assert.Contains("\"email\":\"user@mail.example\"", handler.Bodies[0]);
    }

    [Fact]
    public async Task LoginWithoutSessionCookieFails()
    {
        var (api, _) = Client(_ => RecordingHandler.Json("""{"email": "user@mail.example", "csrf_token": "T1"}"""));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("user@mail.example", "x"));
        Assert.Contains("nxl_session", error.Message);
    }

    [Fact]
    public async Task AccountCallsCarryCookiesAndCsrfOnlyWhenChanging()
    {
        var deviceId = Guid.NewGuid();
        var (api, handler) = Client(request => request.Method == HttpMethod.Get
            ? RecordingHandler.Json("""
                {"subscription_status": "ACTIVE", "traffic_available": true, "days_remaining": 3,
                 "access_valid_until": "2027-01-31T12:00:00+00:00", "plan_name": "Pro", "active_devices": 2, "device_limit": 5}
                """)
            : RecordingHandler.Json($$"""
                {"id": "{{deviceId}}", "device_type": "WINDOWS", "status": "ACTIVE", "hwid_hash": "h1",
                 "display_name": "MELBERA · DESKTOP", "profile_ready": false, "traffic_used_bytes": null}
                """));

        var summary = await api.GetSummaryAsync(Session);
        var device = await api.CreateWindowsDeviceAsync(Session, "MELBERA · DESKTOP", "h1");

        Assert.Equal(("ACTIVE", 3, "Pro", 2, 5), (summary.SubscriptionStatus, summary.DaysRemaining, summary.PlanName,
            summary.ActiveDevices, summary.DeviceLimit));
        Assert.Equal(new DateTimeOffset(2027, 1, 31, 12, 0, 0, TimeSpan.Zero), summary.AccessValidUntil);
        Assert.Equal("MELBERA · DESKTOP · WINDOWS · ACTIVE", device.ToString());
        Assert.Equal(deviceId, device.Id);
        foreach (var request in handler.Requests)
            Assert.Equal("nxl_session=S1; nxl_csrf=C1", Assert.Single(request.Headers.GetValues("Cookie")));
        Assert.False(handler.Requests[0].Headers.Contains("X-CSRF-Token"));
        Assert.Equal("T1", Assert.Single(handler.Requests[1].Headers.GetValues("X-CSRF-Token")));
        Assert.Equal("""{"platform":"WINDOWS","display_name":"MELBERA · DESKTOP","hwid_hash":"h1"}""",
            System.Text.RegularExpressions.Regex.Unescape(handler.Bodies[1]!));
    }

    [Fact]
    public async Task ErrorDetailBecomesApiExceptionWithStatus()
    {
        var (api, _) = Client(_ => RecordingHandler.Json("""{"detail": "Сессия истекла"}""", HttpStatusCode.Unauthorized));

        var error = await Assert.ThrowsAsync<MelberaApiException>(() => api.GetDevicesAsync(Session));

        Assert.Equal((HttpStatusCode.Unauthorized, "Сессия истекла"), (error.StatusCode, error.Message));
    }

    [Fact]
    public async Task SubscriptionUrlMustBeHttps()
    {
        var (api, handler) = Client(_ => new HttpResponseMessage(HttpStatusCode.OK));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.FetchSubscriptionAsync("http://sub.example/profile"));
        Assert.Empty(handler.Requests);
    }
}
