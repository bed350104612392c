using System.Net;
using System.Text;
using System.Text.Json;

namespace Melbera.Windows.Services;

/// <summary>
/// A plain VLESS node over a transport that the Windows client supports.
/// </summary>
public sealed record VlessNode(
    string Id,
    string Host,
    int Port,
    string Name,
    string Network,
    string Security,
    string? Sni,
    string? Flow,
    string? Fingerprint,
    string? PublicKey,
    string? ShortId,
    string? SpiderX,
    string? Path,
    string? HostHeader,
    string? ServiceName,
    IReadOnlyList<string> Alpn);

/// <summary>
/// Accepts MELBERA HTTPS subscription responses: raw or Base64 VLESS lines,
/// and V2Box-style JSON arrays/objects. Unsupported transports are
/// rejected explicitly.
/// </summary>
public static class SubscriptionParser
{
    public static IReadOnlyList<VlessNode> Parse(string text)
    {
        var links = ExtractLinks(Expand(text));
        var nodes = links.Where(x => x.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            .Select(ParseVless).ToList();
        if (nodes.Count == 0) throw new InvalidOperationException("MELBERA profile contains no supported VLESS nodes.");
        return nodes;
    }

    private static string Expand(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.Contains("vless://", StringComparison.OrdinalIgnoreCase)) return trimmed;
        if (trimmed.StartsWith("[") || trimmed.StartsWith("{")) return trimmed;
        try
        {
            var padded = string.Concat(trimmed.Where(ch => !char.IsWhiteSpace(ch))).Replace('-', '+').Replace('_', '/');
            padded += new string('=', (4 - padded.Length % 4) % 4);
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(padded));
            if (decoded.Contains("vless://", StringComparison.OrdinalIgnoreCase)) return decoded;
        }
        catch { }
        return trimmed;
    }

    private static IEnumerable<string> ExtractLinks(string text)
    {
        if (text.StartsWith("[") || text.StartsWith("{"))
        {
            using var document = JsonDocument.Parse(text);
            foreach (var value in WalkJson(document.RootElement))
                if (value.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) yield return value;
            yield break;
        }
        foreach (var line in text.Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (line.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) yield return line;
    }

    private static IEnumerable<string> WalkJson(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                var text = element.GetString();
                if (!string.IsNullOrWhiteSpace(text)) yield return text;
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                    foreach (var value in WalkJson(child)) yield return value;
                break;
            case JsonValueKind.Object:
                foreach (var child in element.EnumerateObject())
                    foreach (var value in WalkJson(child.Value)) yield return value;
                break;
        }
    }

    private static VlessNode ParseVless(string link)
    {
        var uri = new Uri(link);
        var id = Uri.UnescapeDataString(uri.UserInfo).Trim();
        if (!Guid.TryParse(id, out _)) throw new InvalidOperationException("VLESS node has an invalid user id.");
        var query = ParseQuery(uri.Query);
        var name = string.IsNullOrWhiteSpace(uri.Fragment) ? uri.Host : Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        var network = (Get(query, "type") ?? "tcp").Trim().ToLowerInvariant();
        if (network is not ("tcp" or "ws" or "grpc"))
            throw new InvalidOperationException($"MELBERA Windows V1 does not support transport '{network}' yet.");
        var security = (Get(query, "security") ?? "tls").Trim().ToLowerInvariant();
        if (security is not ("tls" or "reality" or "none"))
            throw new InvalidOperationException($"MELBERA Windows V1 does not support security mode '{security}' yet.");
        var publicKey = Get(query, "pbk");
        if (security == "reality" && string.IsNullOrWhiteSpace(publicKey))
            throw new InvalidOperationException("REALITY node is missing its public key.");
        return new VlessNode(id, uri.Host, uri.Port > 0 ? uri.Port : 443, name, network, security,
            Get(query, "sni"), Get(query, "flow"), Get(query, "fp"), publicKey, Get(query, "sid"),
            Get(query, "spx"), Get(query, "path"), Get(query, "host"), Get(query, "serviceName"),
            ParseCsv(Get(query, "alpn")));
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = WebUtility.UrlDecode(parts[0]);
            var value = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
            result[key] = value;
        }
        return result;
    }

    private static string? Get(Dictionary<string, string> query, string key)
        => query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    private static IReadOnlyList<string> ParseCsv(string? value)
        => string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() : value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
