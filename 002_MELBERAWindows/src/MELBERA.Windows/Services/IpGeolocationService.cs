/*
 * Looks up the location of an IP address from a public HTTPS JSON service through one shared
 * HttpClient with a 10-second timeout. GetCurrentAsync queries with an empty path, the form
 * DiagnosticsService uses for the external IP. GetAsync trims and URL-escapes a given address.
 * LookupAsync returns null for an unsuccessful answer, a missing IP or coordinates, or any
 * exception other than a cancellation requested through the caller's token.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Melbera.Windows.Services;

public sealed record IpLocation(string Ip, string CountryName, string DisplayName, double Latitude, double Longitude);

/// <summary>
/// Approximate location of an IP address from a public HTTPS geolocation service.
/// Any failure gives null.
/// </summary>
public static class IpGeolocationService
{
    private static readonly HttpClient Http = CreateClient();

    public static Task<IpLocation?> GetCurrentAsync(CancellationToken ct = default) => LookupAsync("", ct);

    public static Task<IpLocation?> GetAsync(string ip, CancellationToken ct = default)
        => LookupAsync(Uri.EscapeDataString(ip.Trim()), ct);

    private static async Task<IpLocation?> LookupAsync(string path, CancellationToken ct)
    {
        try
        {
            var answer = await Http.GetFromJsonAsync<GeolocationAnswer>($"https://ipwho.is/{path}?lang=ru", ct);
            // The pattern needs success true, a non-empty ip and both coordinates, and binds them
            // to non-null locals. For example, success true with a null latitude gives null.
            if (answer is not { Success: true, Ip: { Length: > 0 } ip, Latitude: { } latitude, Longitude: { } longitude })
            {
                return null;
            }
            // The country text comes from ServerLocationCatalog.LocalizeCountry, given the country
            // code and the name the service returned.
            var country = ServerLocationCatalog.LocalizeCountry(answer.CountryCode, answer.Country);
            // The trimmed city is shown when present; otherwise the display falls back to the
            // country.
            var display = string.IsNullOrWhiteSpace(answer.City) ? country : answer.City.Trim();
            return new IpLocation(ip, country, display, latitude, longitude);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"MELBERA-Windows/{UpdateService.CurrentVersion()}");
        return http;
    }

    private sealed record GeolocationAnswer(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("ip")] string? Ip,
        [property: JsonPropertyName("country")] string? Country,
        [property: JsonPropertyName("country_code")] string? CountryCode,
        [property: JsonPropertyName("city")] string? City,
        [property: JsonPropertyName("latitude")] double? Latitude,
        [property: JsonPropertyName("longitude")] double? Longitude);
}
