/*
 * Maps a server node's name or host to a fixed country record with display name and map
 * coordinates. Resolve checks the name, then the host, trying exact code tokens, then country
 * names, then three city keywords. If none of these match, it returns a generic record.
 */
using System.Text.RegularExpressions;

namespace Melbera.Windows.Services;

public sealed record ServerLocationInfo(
    string CountryCode,
    string CountryName,
    string CountryKey,
    string CityName,
    double Latitude,
    double Longitude)
{
    public string MapLabel => CountryName;
}

public static partial class ServerLocationCatalog
{
    /// <summary>
    /// The UK key returns the GB record, so either code yields CountryCode GB.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ServerLocationInfo> ByCode = new Dictionary<string, ServerLocationInfo>(StringComparer.OrdinalIgnoreCase)
    {
        ["FI"] = new("FI", "Финляндия", "Finland", "Сервер MELBERA", 60.1699, 24.9384),
        ["NL"] = new("NL", "Нидерланды", "Netherlands", "Сервер MELBERA", 52.3676, 4.9041),
        ["DE"] = new("DE", "Германия", "Germany", "Сервер MELBERA", 50.1109, 8.6821),
        ["FR"] = new("FR", "Франция", "France", "Сервер MELBERA", 48.8566, 2.3522),
        ["GB"] = new("GB", "Великобритания", "United Kingdom", "Сервер MELBERA", 51.5074, -0.1278),
        ["UK"] = new("GB", "Великобритания", "United Kingdom", "Сервер MELBERA", 51.5074, -0.1278),
        ["PL"] = new("PL", "Польша", "Poland", "Сервер MELBERA", 52.2297, 21.0122),
        ["SE"] = new("SE", "Швеция", "Sweden", "Сервер MELBERA", 59.3293, 18.0686),
        ["US"] = new("US", "США", "United States", "Сервер MELBERA", 40.7128, -74.0060),
        ["RU"] = new("RU", "Россия", "Russia", "Сервер MELBERA", 55.7558, 37.6173),
    };

    public static ServerLocationInfo Resolve(VlessNode node) => Resolve(node.Name, node.Host);

    public static ServerLocationInfo Resolve(string nodeName, string? host = null)
    {
        foreach (var matchText in new[] { nodeName ?? string.Empty, host ?? string.Empty })
        {
            var normalized = Normalize(matchText);
            // "fi-helsinki-01" normalizes to "FI HELSINKI 01", and its FI token matches exactly.
            foreach (var token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (ByCode.TryGetValue(token, out var exact)) return exact;

            // DistinctBy checks GB once despite the UK alias; "Germany #2" matches DE by its
            // English key.
            foreach (var info in ByCode.Values.DistinctBy(item => item.CountryCode))
            {
                if (normalized.Contains(Normalize(info.CountryKey), StringComparison.OrdinalIgnoreCase)
                    || normalized.Contains(Normalize(info.CountryName), StringComparison.OrdinalIgnoreCase))
                    return info;
            }

            if (normalized.Contains("HELSINKI", StringComparison.OrdinalIgnoreCase)) return ByCode["FI"];
            if (normalized.Contains("AMSTERDAM", StringComparison.OrdinalIgnoreCase)) return ByCode["NL"];
            if (normalized.Contains("FRANKFURT", StringComparison.OrdinalIgnoreCase)) return ByCode["DE"];
        }

        // The fallback has an empty code and key, the trimmed node name or a default label, and
        // the DE entry's coordinates.
        return new ServerLocationInfo("", string.IsNullOrWhiteSpace(nodeName) ? "Сервер MELBERA" : nodeName.Trim(), "", "Защищённый сервер MELBERA", 50.1109, 8.6821);
    }

    public static ServerLocationInfo? ResolveCountryCode(string? countryCode)
        => string.IsNullOrWhiteSpace(countryCode) ? null : ByCode.TryGetValue(countryCode.Trim(), out var info) ? info : null;

    public static string LocalizeCountry(string? countryCode, string? fallback)
    {
        var info = ResolveCountryCode(countryCode);
        if (info is not null) return info.CountryName;
        return string.IsNullOrWhiteSpace(fallback) ? "неизвестная страна" : fallback.Trim();
    }

    private static string Normalize(string value)
    {
        // Uppercasing first means only uppercase Latin, Cyrillic and digits survive; every other
        // run becomes one space.
        return Separators().Replace(value.ToUpperInvariant(), " ").Trim();
    }

    [GeneratedRegex("[^A-ZА-ЯЁ0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex Separators();
}
