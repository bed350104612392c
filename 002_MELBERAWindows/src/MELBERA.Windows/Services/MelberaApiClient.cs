/*
 * Wraps the account service's JSON HTTP API. Each public method builds a request, sends it through
 * one shared HttpClient, and either returns deserialized JSON or throws. LoginAsync turns the
 * response body and two Set-Cookie values into an AuthSession. Later calls hand that session back
 * so Request can replay both cookies and, for state-changing posts, the CSRF token header. Every
 * response goes through EnsureSuccess first, which turns any non-success status into a
 * MelberaApiException carrying the status code and a server message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

public sealed class MelberaApiClient
{
    private static readonly Uri ApiBase = new("https://api.service.example");
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults read properties case-insensitively and write camelCase names; snake_case
    /// members such as display_name already start lowercase, so they go out unchanged.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public MelberaApiClient(HttpClient? http = null)
    {
        // A supplied client keeps its own base address and timeout, and every API path below is
        // relative to that base address. The default client gives up after 15 seconds.
        _http = http ?? new HttpClient { BaseAddress = ApiBase, Timeout = TimeSpan.FromSeconds(15) };
        // These go onto the client's default headers, so they reach every request the client
        // sends.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MELBERA-Windows/0.1.0");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public async Task RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        // The email is trimmed, but the password goes out exactly as given; device is sent as an
        // explicit JSON null.
        using var response = await _http.PostAsJsonAsync("/v1/auth/register", new { email = email.Trim(), password, device = (string?)null }, _json, ct);
        await EnsureSuccess(response, ct);
    }

    public async Task ResendVerificationAsync(string email, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("/v1/auth/resend-verification", new { email = email.Trim() }, _json, ct);
        await EnsureSuccess(response, ct);
    }

    public async Task RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("/v1/auth/request-password-reset", new { email = email.Trim() }, _json, ct);
        await EnsureSuccess(response, ct);
    }

    public async Task<AuthSession> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("/v1/auth/login", new { email = email.Trim(), password }, _json, ct);
        await EnsureSuccess(response, ct);
        var body = await response.Content.ReadFromJsonAsync<LoginResponse>(_json, ct)
            ?? throw new InvalidOperationException("Server returned an empty login response.");
        // Login fails unless both cookies are present, because Request replays them together on
        // every authenticated call. The body's CSRF token is kept beside them for the X-CSRF-Token
        // header.
        var session = ReadCookie(response, "nxl_session") ?? throw new InvalidOperationException("Server did not return nxl_session.");
        var csrfCookie = ReadCookie(response, "nxl_csrf") ?? throw new InvalidOperationException("Server did not return nxl_csrf.");
        return new AuthSession(body.Email, session, csrfCookie, body.CsrfToken);
    }

    public async Task LogoutAsync(AuthSession session, CancellationToken ct = default)
    {
        // The empty anonymous object makes Request attach a {} JSON body alongside the cookies and
        // CSRF header.
        using var request = Request(HttpMethod.Post, "/v1/auth/logout", session, csrf: true, new { });
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccess(response, ct);
    }

    public Task<AccountSummary> GetSummaryAsync(AuthSession session, CancellationToken ct = default)
        => GetAsync<AccountSummary>("/v1/account/summary", session, ct);

    public Task<List<MelberaDevice>> GetDevicesAsync(AuthSession session, CancellationToken ct = default)
        => GetAsync<List<MelberaDevice>>("/v1/account/devices", session, ct);

    /// <summary>
    /// With no session, Request adds no Cookie header.
    /// </summary>
    public Task<RoutingPolicy> GetRoutingPolicyAsync(CancellationToken ct = default)
        => GetAsync<RoutingPolicy>("/v1/client/routing-policy", null, ct);

    public async Task<MelberaDevice> CreateWindowsDeviceAsync(AuthSession session, string displayName, string hwidHash, CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Post, "/v1/account/devices", session, csrf: true, new { platform = "WINDOWS", display_name = displayName, hwid_hash = hwidHash });
        return await SendJson<MelberaDevice>(request, ct);
    }

    public async Task<MelberaDevice> BindDeviceAsync(AuthSession session, Guid deviceId, string hwidHash, CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Post, $"/v1/account/devices/{deviceId}/bind", session, csrf: true, new { hwid_hash = hwidHash });
        return await SendJson<MelberaDevice>(request, ct);
    }

    public Task<DeviceAccessLink> GetAccessLinkAsync(AuthSession session, Guid deviceId, CancellationToken ct = default)
        => GetAsync<DeviceAccessLink>($"/v1/account/devices/{deviceId}/access-link", session, ct);

    public async Task<string> FetchSubscriptionAsync(string subscriptionUrl, CancellationToken ct = default)
    {
        // Only absolute https addresses pass, checked before any request is made. Because the URI
        // is absolute, the client's base address is not applied.
        if (!Uri.TryCreate(subscriptionUrl, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Subscription URL must use HTTPS.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("MELBERA-Windows/0.1.0");
        request.Headers.Accept.ParseAdd("text/plain");
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureSuccess(response, ct);
        var content = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("Device profile is empty.");
        // The limit counts UTF-16 characters, not bytes: 16 * 1024 * 1024 = 16,777,216.
        if (content.Length > 16 * 1024 * 1024) throw new InvalidOperationException("Device profile is too large.");
        return content;
    }

    private async Task<T> GetAsync<T>(string path, AuthSession? session, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, path, session);
        return await SendJson<T>(request, ct);
    }

    private async Task<T> SendJson<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccess(response, ct);
        // A body of literal null deserializes to null and is rejected here.
        return await response.Content.ReadFromJsonAsync<T>(_json, ct)
            ?? throw new InvalidOperationException("Server returned an empty response.");
    }

    private HttpRequestMessage Request(HttpMethod method, string path, AuthSession? session, bool csrf = false, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (session is not null)
        {
            // The Cookie header is built by hand from the stored values, so both cookies travel
            // with every session-bearing request, GETs included.
            request.Headers.TryAddWithoutValidation("Cookie", $"nxl_session={session.SessionCookie}; nxl_csrf={session.CsrfCookie}");
            // Only callers passing csrf: true (logout and the device posts) add the token.
            if (csrf) request.Headers.TryAddWithoutValidation("X-CSRF-Token", session.CsrfToken);
        }
        if (body is not null) request.Content = JsonContent.Create(body, options: _json);
        return request;
    }

    private static string? ReadCookie(HttpResponseMessage response, string name)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var values)) return null;
        foreach (var value in values)
        {
            // Only the name=value part before the first ';' counts: "nxl_session=abc; Path=/;
            // HttpOnly" yields "abc".
            var first = value.Split(';', 2)[0];
            var separator = first.IndexOf('=');
            // separator > 0 skips entries with no '=' or an empty name; the first case-insensitive
            // match wins.
            if (separator > 0 && string.Equals(first[..separator].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return first[(separator + 1)..].Trim();
        }
        return null;
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var content = await response.Content.ReadAsStringAsync(ct);
        var message = content;
        try
        {
            using var doc = JsonDocument.Parse(content);
            // A string detail becomes the message; an array or object detail is kept as raw JSON
            // text.
            if (doc.RootElement.TryGetProperty("detail", out var detail))
                message = detail.ValueKind == JsonValueKind.String ? detail.GetString() ?? content : detail.ToString();
        }
        catch { }
        // Non-JSON bodies, and roots that are not objects (where TryGetProperty throws), end in
        // the empty catch and keep the raw body as the message.
        throw new MelberaApiException(response.StatusCode, message);
    }
}

/// <summary>
/// Deriving from InvalidOperationException means callers catching that type also catch API
/// failures; StatusCode tells them apart.
/// </summary>
public sealed class MelberaApiException(System.Net.HttpStatusCode statusCode, string message) : InvalidOperationException(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
}
