/*
 * Builds Xray JSON configs from three fixed nodes and one routing policy. It inspects the
 * outbounds, balancer, observatory and routing rules produced for automatic balancing, a manually
 * chosen node, the SmartRu direct-route switch, and binding to a physical interface and address.
 */
using System.Text.Json.Nodes;
using Melbera.Windows.Models;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class XrayConfigBuilderTests
{
    /// <summary>
    /// Three nodes become the outbounds proxy, standby-1 and standby-2, in list order.
    /// </summary>
    private static readonly IReadOnlyList<VlessNode> Nodes =
        [TestData.Node("fi.example", 443), TestData.Node("nl.example", 8443), TestData.Node("de.example", 443)];

    /// <summary>
    /// Of the proxied domains, "Chat.Example." is lowercased and trimmed to domain:chat.example and
    /// "bad domain" is dropped. bank.ru is a direct domain.
    /// </summary>
    private static readonly RoutingPolicy Policy = new(7, ["Chat.Example.", "bad domain"], ["bank.ru"], true);

    private static JsonObject Build(LocalState state, string? nic = null, string? ip = null, string? tun = null)
        => JsonNode.Parse(XrayConfigBuilder.Build(Nodes, Policy, state, nic, ip, tun))!.AsObject();

    private static IEnumerable<JsonObject> Rules(JsonObject config)
        => config["routing"]!["rules"]!.AsArray().Select(rule => rule!.AsObject());

    [Fact]
    public void AutoWithSeveralNodesBalancesByLeastPing()
    {
        var config = Build(new LocalState());

        Assert.Equal(["proxy", "standby-1", "standby-2", "direct", "block"],
            config["outbounds"]!.AsArray().Select(outbound => (string)outbound!["tag"]!));
        var balancer = config["routing"]!["balancers"]![0]!;
        Assert.Equal("melbera-auto", (string)balancer["tag"]!);
        Assert.Equal("leastPing", (string)balancer["strategy"]!["type"]!);
        Assert.NotNull(config["observatory"]);
        // Both the first proxy rule and the final catch-all rule go to the melbera-auto balancer,
        // which uses the leastPing strategy with observatory data.
        Assert.Equal("melbera-auto", (string)Rules(config).Last()["balancerTag"]!);
        var proxyRule = Rules(config).First();
        Assert.Equal(["domain:chat.example"], proxyRule["domain"]!.AsArray().Select(domain => (string)domain!));
        Assert.Equal("melbera-auto", (string)proxyRule["balancerTag"]!);
    }

    [Fact]
    public void ManualNodeRoutesEverythingToThatNode()
    {
        // ManualNodeIndex counts from zero, so 2 selects the third node, standby-2, and no
        // balancer or observatory is emitted.
        var config = Build(new LocalState { ManualNodeIndex = 2 });

        Assert.Null(config["routing"]!["balancers"]);
        Assert.Null(config["observatory"]);
        Assert.Equal("standby-2", (string)Rules(config).First()["outboundTag"]!);
        Assert.Equal("standby-2", (string)Rules(config).Last()["outboundTag"]!);
    }

    [Fact]
    public void SmartRuSendsRussianTrafficDirectOnlyWhenOn()
    {
        // Collects the domain or ip values of direct rules and skips rules that match by protocol.
        static string[] DirectTargets(JsonObject config) => Rules(config)
            .Where(rule => (string?)rule["outboundTag"] == "direct" && rule["protocol"] is null)
            .SelectMany(rule => (rule["domain"] ?? rule["ip"])!.AsArray().Select(value => (string)value!))
            .ToArray();

        // Private addresses go direct in both cases. With SmartRu on, the policy's direct domain
        // and the Russian geosite and geoip lists come first and last around them, in that order.
        Assert.Equal(["domain:bank.ru", "geoip:private", "geosite:category-ru", "geoip:ru"],
            DirectTargets(Build(new LocalState { SmartRuEnabled = true })));
        Assert.Equal(["geoip:private"], DirectTargets(Build(new LocalState { SmartRuEnabled = false })));
    }

    [Fact]
    public void PhysicalBindingReachesEveryOutboundAndTheTun()
    {
        var config = Build(new LocalState(), "Ethernet 2", "192.168.1.20", "melbera-1a-2");

        var tun = config["inbounds"]![0]!["settings"]!;
        Assert.Equal(("melbera-1a-2", "Ethernet 2", XrayConfigBuilder.TunMtu),
            ((string)tun["name"]!, (string)tun["autoOutboundsInterface"]!, (int)tun["mtu"]!));
        // The block outbound is skipped, and every other outbound must carry the source address
        // and the interface.
        foreach (var outbound in config["outbounds"]!.AsArray().Where(o => (string)o!["tag"]! != "block"))
        {
            Assert.Equal("192.168.1.20", (string)outbound!["sendThrough"]!);
            Assert.Equal("Ethernet 2", (string)outbound["streamSettings"]!["sockopt"]!["interface"]!);
        }

        // Without an interface, the TUN is set to auto and the outbounds have no sendThrough.
        var unbound = Build(new LocalState());
        Assert.Equal("auto", (string)unbound["inbounds"]![0]!["settings"]!["autoOutboundsInterface"]!);
        Assert.Null(unbound["outbounds"]![0]!["sendThrough"]);
    }
}
