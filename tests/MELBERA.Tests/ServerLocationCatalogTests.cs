/*
 * Checks how ServerLocationCatalog maps a node name and an optional host to a country, and what it
 * returns for a country name when nothing matches.
 */
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class ServerLocationCatalogTests
{
    /// <summary>
    /// A country can be found by a code, an English or Russian country name, or a city, and "node
    /// 5" gets GB from its uk host label.
    /// </summary>
    [Theory]
    [InlineData("MELBERA NL-2", null, "NL")]
    [InlineData("node 5", "uk.edge.example", "GB")]
    [InlineData("Germany · Frankfurt", null, "DE")]
    [InlineData("Финляндия", null, "FI")]
    [InlineData("Amsterdam-3", null, "NL")]
    public void ResolvesByCodeCountryNameOrCity(string name, string? host, string expectedCode)
        => Assert.Equal(expectedCode, ServerLocationCatalog.Resolve(name, host).CountryCode);

    [Fact]
    public void UnknownNodeFallsBackToItsOwnName()
    {
        // Surrounding spaces are trimmed, and an unmatched name becomes the country name with an
        // empty code.
        var unknown = ServerLocationCatalog.Resolve("  Secret node  ");
        Assert.Equal(("", "Secret node"), (unknown.CountryCode, unknown.CountryName));
        Assert.Equal("Сервер MELBERA", ServerLocationCatalog.Resolve("").CountryName);
    }

    [Fact]
    public void LocalizeCountryPrefersTheCatalogThenTheFallback()
    {
        Assert.Equal("Германия", ServerLocationCatalog.LocalizeCountry("de", "Germany"));
        Assert.Equal("Japan", ServerLocationCatalog.LocalizeCountry("JP", " Japan "));
        Assert.Equal("неизвестная страна", ServerLocationCatalog.LocalizeCountry(null, " "));
    }
}
