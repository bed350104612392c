/*
 * Records that System.Text.Json maps to and from the server's snake_case JSON fields through
 * JsonPropertyName. Nullable members become null when the field is missing or is JSON null.
 * AuthSession is also the payload that CredentialSessionStore serializes and encrypts on disk.
 */
using System.Text.Json.Serialization;

namespace Melbera.Windows.Models;

public sealed record AuthSession(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("session_cookie")] string SessionCookie,
    [property: JsonPropertyName("csrf_cookie")] string CsrfCookie,
    [property: JsonPropertyName("csrf_token")] string CsrfToken);

public sealed record LoginResponse(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("csrf_token")] string CsrfToken);

/// <summary>
/// DaysRemaining, AccessValidUntil, PlanName and DeviceLimit may be null, and code that reads them
/// has to handle that.
/// </summary>
public sealed record AccountSummary(
    [property: JsonPropertyName("subscription_status")] string SubscriptionStatus,
    [property: JsonPropertyName("traffic_available")] bool TrafficAvailable,
    [property: JsonPropertyName("days_remaining")] int? DaysRemaining,
    [property: JsonPropertyName("access_valid_until")] DateTimeOffset? AccessValidUntil,
    [property: JsonPropertyName("plan_name")] string? PlanName,
    [property: JsonPropertyName("active_devices")] int ActiveDevices,
    [property: JsonPropertyName("device_limit")] int? DeviceLimit);

public sealed record MelberaDevice(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("device_type")] string DeviceType,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("hwid_hash")] string? HwidHash,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("profile_ready")] bool ProfileReady,
    [property: JsonPropertyName("traffic_used_bytes")] long? TrafficUsedBytes)
{
    /// <summary>
    /// Gives display text for a device: its DisplayName, or its Guid when the name is null,
    /// followed by type and status joined by middle dots.
    /// </summary>
    public override string ToString() => $"{DisplayName ?? Id.ToString()} · {DeviceType} · {Status}";
}

public sealed record DeviceAccessLink(
    [property: JsonPropertyName("subscription_url")] string SubscriptionUrl);

/// <summary>
/// Revision is the number DiagnosticsService reports as "rev N" for the routing policy it is given.
/// </summary>
public sealed record RoutingPolicy(
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("proxy_domains")] IReadOnlyList<string> ProxyDomains,
    [property: JsonPropertyName("direct_domains")] IReadOnlyList<string> DirectDomains,
    [property: JsonPropertyName("ru_direct_enabled")] bool RuDirectEnabled);
