/*
 * Feeds SubscriptionParser base64 text, both unpadded and wrapped at 64 columns, JSON with vless
 * links at any depth, and input it must reject. The checks cover the VlessNode fields read from
 * each link's query and the errors raised for an unknown transport, REALITY without a public key,
 * and text with no vless links.
 */
using System.Text;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class SubscriptionParserTests
{
    [Fact]
    public void Base64SubscriptionGivesEveryNodeWithItsSettings()
    {
        var lines = string.Join("\n",
            TestData.Link("fi.edge.example", "Finland · Helsinki"),
            TestData.Link("nl.edge.example", "Netherlands",
                "type=grpc&security=reality&pbk=PUBLICKEY&sid=ab12&fp=chrome&serviceName=melbera&alpn=h2,h2,http/1.1"));
        // TrimEnd strips the '=' padding, so the parser has to accept unpadded base64.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)).TrimEnd('=');

        var nodes = SubscriptionParser.Parse(encoded);

        Assert.Equal(2, nodes.Count);
        // The first link uses the default query from TestData.Link, which gives port 443, tcp, tls
        // and sni edge.example. The name comes back unescaped from the fragment.
        Assert.Equal(("fi.edge.example", 443, "Finland · Helsinki", "tcp", "tls", "edge.example"),
            (nodes[0].Host, nodes[0].Port, nodes[0].Name, nodes[0].Network, nodes[0].Security, nodes[0].Sni));
        Assert.Equal(("grpc", "reality", "PUBLICKEY", "ab12", "melbera"),
            (nodes[1].Network, nodes[1].Security, nodes[1].PublicKey, nodes[1].ShortId, nodes[1].ServiceName));
        // The query lists h2 twice, but the result holds it once and keeps the first-seen order.
        Assert.Equal(["h2", "http/1.1"], nodes[1].Alpn);

        // The same payload, now padded and split into 64-character lines, must decode to the same
        // hosts.
        var wrapped = string.Join("\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)).Chunk(64).Select(chunk => new string(chunk)));
        Assert.Equal(["fi.edge.example", "nl.edge.example"], SubscriptionParser.Parse(wrapped).Select(node => node.Host));
    }

    [Fact]
    public void JsonSubscriptionFindsLinksAtAnyDepth()
    {
        var one = TestData.Link("one.example", "Germany");
        var two = TestData.Link("two.example", "Poland", "type=ws&security=none&path=%2Fws&host=cdn.example");
        // Links sit under different keys ("link", "url") and nesting levels, and the "not a link"
        // string is passed over.
        var json = $$"""
            {"profiles": [
                {"name": "one", "link": "{{one}}"},
                {"nested": {"url": "{{two}}" } },
                {"note": "not a link"}
            ]}
            """;

        var nodes = SubscriptionParser.Parse(json);

        Assert.Equal(["one.example", "two.example"], nodes.Select(node => node.Host));
        // The path was percent-encoded as %2Fws in the query and comes back decoded.
        Assert.Equal(("ws", "none", "/ws", "cdn.example"),
            (nodes[1].Network, nodes[1].Security, nodes[1].Path, nodes[1].HostHeader));
    }

    [Fact]
    public void UnsupportedTransportIsRefusedByName()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            SubscriptionParser.Parse(TestData.Link("a.example", "A", "type=kcp&security=tls")));
        Assert.Contains("'kcp'", error.Message);
    }

    [Fact]
    public void RealityWithoutPublicKeyIsRefused()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            SubscriptionParser.Parse(TestData.Link("a.example", "A", "type=tcp&security=reality&sid=01")));
        Assert.Contains("public key", error.Message);
    }

    [Fact]
    public void ProfileWithoutVlessNodesIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => SubscriptionParser.Parse("trojan://secret@host:443"));
    }
}
