/*
 * Builds the JSON configuration string for an Xray process: a TUN inbound, one VLESS outbound per
 * node, then a "direct" freedom outbound and a "block" blackhole outbound, plus an ordered list of
 * routing rules. NodeOutbound turns each node into an outbound, and ApplyPhysicalBinding pins both
 * node and direct outbounds to the given source address and interface. The rules send proxy
 * domains first, then the optional direct domains, local and Russian traffic, and finally
 * everything else. With no valid manual node index and more than one node, proxied traffic goes to
 * a leastPing balancer fed by an observatory; otherwise it goes to one fixed outbound tag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

public static class XrayConfigBuilder
{
    public const int TunMtu = 1380;
    public static string Build(
        IReadOnlyList<VlessNode> nodes,
        RoutingPolicy policy,
        LocalState local,
        string? outboundInterface = null,
        string? sendThroughIpv4 = null,
        string? tunName = null)
    {
        // An empty list is rejected because the "proxy" tag is referenced by the rules, by
        // manualTag and by the balancer fallback.
        if (nodes.Count == 0) throw new ArgumentException("At least one node is required.", nameof(nodes));
        var outbounds = new JsonArray();
        // The first node gets tag "proxy" and later ones "standby-1", "standby-2" and so on, so
        // the balancer and observatory selectors "proxy" and "standby-" match every node outbound
        // by tag prefix.
        for (var i = 0; i < nodes.Count; i++)
            outbounds.Add(NodeOutbound(nodes[i], i == 0 ? "proxy" : $"standby-{i}", outboundInterface, sendThroughIpv4));
        var directOutbound = new JsonObject { ["protocol"] = "freedom", ["tag"] = "direct" };
        ApplyPhysicalBinding(directOutbound, outboundInterface, sendThroughIpv4);
        outbounds.Add(directOutbound);
        outbounds.Add(new JsonObject { ["protocol"] = "blackhole", ["tag"] = "block" });

        // Any index outside 0..Count-1 means automatic selection. With 3 nodes, index 2 gives
        // "standby-2", index 0 gives "proxy", and -1 or 5 give auto mode. In auto mode with only
        // one node, manualTag falls back to "proxy" and no balancer is emitted.
        var autoSelect = local.ManualNodeIndex < 0 || local.ManualNodeIndex >= nodes.Count;
        var manualTag = autoSelect || local.ManualNodeIndex <= 0 ? "proxy" : $"standby-{local.ManualNodeIndex}";
        var rules = new JsonArray();
        // Xray matches rules in order, so listing proxy domains first lets them win over the
        // direct-domain and category-ru rules added after them.
        AddDomainRule(rules, policy.ProxyDomains, autoSelect && nodes.Count > 1, manualTag);
        if (local.SmartRuEnabled)
        {
            AddDirectDomainRule(rules, policy.DirectDomains);
        }
        rules.Add(new JsonObject { ["type"] = "field", ["protocol"] = new JsonArray("bittorrent"), ["outboundTag"] = "direct" });
        rules.Add(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("geoip:private"), ["outboundTag"] = "direct" });
        // Russian domains and IPs go direct only when both the local toggle and the policy flag
        // are on.
        if (local.SmartRuEnabled && policy.RuDirectEnabled)
        {
            rules.Add(new JsonObject { ["type"] = "field", ["domain"] = new JsonArray("geosite:category-ru"), ["outboundTag"] = "direct" });
            rules.Add(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("geoip:ru"), ["outboundTag"] = "direct" });
        }
        // Matching both networks makes this a catch-all for any traffic that no earlier rule
        // claimed.
        var finalRule = new JsonObject { ["type"] = "field", ["network"] = "tcp,udp" };
        if (autoSelect && nodes.Count > 1) finalRule["balancerTag"] = "melbera-auto";
        else finalRule["outboundTag"] = manualTag;
        rules.Add(finalRule);
        // With IPIfNonMatch, a domain that matches no domain rule is resolved and checked again
        // against the IP rules, so geoip:private and geoip:ru also catch traffic addressed by
        // name.
        var routing = new JsonObject
        {
            ["domainMatcher"] = "hybrid",
            ["domainStrategy"] = "IPIfNonMatch",
            ["rules"] = rules
        };
        // When no interface name is given, the TUN device is named "melbera0" and
        // autoOutboundsInterface is set to "auto".
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "melbera-tun",
                ["protocol"] = "tun",
                ["settings"] = new JsonObject
                {
                    ["name"] = string.IsNullOrWhiteSpace(tunName) ? "melbera0" : tunName.Trim(),
                    ["desc"] = "MELBERA",
                    ["mtu"] = TunMtu,
                    ["gateway"] = new JsonArray("172.30.248.1/30"),
                    ["dns"] = new JsonArray("1.1.1.1", "1.0.0.1"),
                    ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0"),
                    ["autoSystemWfpBlockLeak"] = new JsonArray("misconfigtun"),
                    ["autoOutboundsInterface"] = string.IsNullOrWhiteSpace(outboundInterface) ? "auto" : outboundInterface.Trim()
                },
                ["sniffing"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["routeOnly"] = false,
                    ["destOverride"] = new JsonArray("http", "tls")
                }
            }),
            ["outbounds"] = outbounds,
            ["routing"] = routing
        };
        // The balancer and observatory are added only together. The observatory probes the same
        // tag prefixes the balancer selects from, and "proxy" is the fallback when no probe result
        // is usable.
        if (autoSelect && nodes.Count > 1)
        {
            routing["balancers"] = new JsonArray(new JsonObject
            {
                ["tag"] = "melbera-auto",
                ["selector"] = new JsonArray("proxy", "standby-"),
                ["strategy"] = new JsonObject { ["type"] = "leastPing" },
                ["fallbackTag"] = "proxy"
            });
            root["observatory"] = new JsonObject
            {
                ["subjectSelector"] = new JsonArray("proxy", "standby-"),
                ["probeURL"] = "https://www.gstatic.com/generate_204",
                ["probeInterval"] = "10s",
                ["enableConcurrency"] = true
            };
        }
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Maps one node to a VLESS outbound. The user entry always has encryption "none" and gets
    /// "flow" only when the node sets one.
    /// </summary>
    private static JsonObject NodeOutbound(VlessNode node, string tag, string? outboundInterface, string? sendThroughIpv4)
    {
        var user = new JsonObject { ["id"] = node.Id, ["encryption"] = "none" };
        if (!string.IsNullOrWhiteSpace(node.Flow)) user["flow"] = node.Flow;
        var stream = new JsonObject { ["network"] = node.Network, ["security"] = node.Security };
        // Security is compared case-insensitively. Values other than tls or reality are still
        // written to "security" but get no settings block.
        if (string.Equals(node.Security, "tls", StringComparison.OrdinalIgnoreCase))
        {
            var tls = new JsonObject
            {
                ["serverName"] = node.Sni ?? node.Host,
                ["allowInsecure"] = false,
                ["enableSessionResumption"] = false
            };
            if (node.Alpn.Count > 0) tls["alpn"] = new JsonArray(node.Alpn.Select(value => JsonValue.Create(value)).ToArray());
            if (!string.IsNullOrWhiteSpace(node.Fingerprint)) tls["fingerprint"] = node.Fingerprint;
            stream["tlsSettings"] = tls;
        }
        else if (string.Equals(node.Security, "reality", StringComparison.OrdinalIgnoreCase))
        {
            // When reality fields are missing, the fingerprint defaults to "chrome" and the key,
            // short id and spiderX default to empty strings.
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = node.Sni ?? node.Host,
                ["fingerprint"] = node.Fingerprint ?? "chrome",
                ["publicKey"] = node.PublicKey ?? "",
                ["shortId"] = node.ShortId ?? "",
                ["spiderX"] = node.SpiderX ?? ""
            };
        }
        // Only tcp, ws and grpc get transport settings. Any other network value is passed through
        // without a settings object.
        if (string.Equals(node.Network, "tcp", StringComparison.OrdinalIgnoreCase))
            stream["tcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = "none" } };
        else if (string.Equals(node.Network, "ws", StringComparison.OrdinalIgnoreCase))
        {
            var ws = new JsonObject();
            // The headers object is always written, left empty when no HostHeader is set, and the
            // path defaults to "/".
            if (!string.IsNullOrWhiteSpace(node.HostHeader)) ws["Host"] = node.HostHeader;
            stream["wsSettings"] = new JsonObject { ["path"] = node.Path ?? "/", ["headers"] = ws };
        }
        else if (string.Equals(node.Network, "grpc", StringComparison.OrdinalIgnoreCase))
            stream["grpcSettings"] = new JsonObject { ["serviceName"] = node.ServiceName ?? "" };
        var outbound = new JsonObject
        {
            ["tag"] = tag,
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = node.Host,
                    ["port"] = node.Port,
                    ["users"] = new JsonArray(user)
                })
            },
            ["streamSettings"] = stream
        };
        // This runs after streamSettings is set, so the binding adds sockopt into the node's
        // existing stream settings instead of replacing them.
        ApplyPhysicalBinding(outbound, outboundInterface, sendThroughIpv4);
        return outbound;
    }

    /// <summary>
    /// sendThrough is applied whenever a source address is given, independent of the interface.
    /// sockopt is written only when an interface name is given, and it forces UseIPv4 resolution.
    /// Existing streamSettings and sockopt objects are reused, so earlier keys survive. The direct
    /// outbound has neither, so new ones are created for it.
    /// </summary>
    private static void ApplyPhysicalBinding(
        JsonObject outbound,
        string? outboundInterface,
        string? sendThroughIpv4)
    {
        if (!string.IsNullOrWhiteSpace(sendThroughIpv4))
        {
            outbound["sendThrough"] = sendThroughIpv4.Trim();
        }

        if (string.IsNullOrWhiteSpace(outboundInterface)) return;
        var stream = outbound["streamSettings"] as JsonObject ?? new JsonObject();
        var sockopt = stream["sockopt"] as JsonObject ?? new JsonObject();
        sockopt["interface"] = outboundInterface.Trim();
        sockopt["domainStrategy"] = "UseIPv4";
        stream["sockopt"] = sockopt;
        outbound["streamSettings"] = stream;
    }
    /// <summary>
    /// Does nothing when normalization leaves no domains. Otherwise it targets the balancer in auto
    /// mode or the fixed manual tag. Each entry gets the "domain:" prefix, which in Xray matches
    /// the domain and its subdomains.
    /// </summary>
    private static void AddDomainRule(JsonArray rules, IEnumerable<string> domains, bool auto, string manualTag)
    {
        var normalized = NormalizeDomains(domains);
        if (normalized.Count == 0) return;
        var rule = new JsonObject
        {
            ["type"] = "field",
            ["domain"] = new JsonArray(normalized.Select(x => JsonValue.Create("domain:" + x)).ToArray())
        };
        if (auto) rule["balancerTag"] = "melbera-auto"; else rule["outboundTag"] = manualTag;
        rules.Add(rule);
    }
    private static void AddDirectDomainRule(JsonArray rules, IEnumerable<string> domains)
    {
        var normalized = NormalizeDomains(domains);
        if (normalized.Count == 0) return;
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["domain"] = new JsonArray(normalized.Select(x => JsonValue.Create("domain:" + x)).ToArray()),
            ["outboundTag"] = "direct"
        });
    }

    private static void AddProcessRule(JsonArray rules, IEnumerable<string> processes)
    {
        var normalized = processes
            .Select(NormalizeProcess)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (normalized.Length == 0) return;
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["process"] = new JsonArray(normalized.Select(value => JsonValue.Create(value)).ToArray()),
            ["outboundTag"] = "direct"
        });
    }

    /// <summary>
    /// Trims whitespace and then outer dots, lowercases, drops empties and entries containing '/'
    /// or a space, then removes duplicates and sorts ordinally so the same input always yields the
    /// same config. For example, " .Example.COM. " becomes "example.com", and "a b.com" is dropped.
    /// </summary>
    private static List<string> NormalizeDomains(IEnumerable<string> domains)
        => domains.Select(x => x.Trim().Trim('.').ToLowerInvariant())
            .Where(x => x.Length > 0 && !x.Contains('/') && !x.Contains(' '))
            .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();

    private static string NormalizeProcess(string value)
    {
        var normalized = value.Trim().Replace('\\', '/');
        if (normalized.Length == 0) return "";
        if (!normalized.Contains('/') && normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^4];
        }
        return normalized;
    }
}
