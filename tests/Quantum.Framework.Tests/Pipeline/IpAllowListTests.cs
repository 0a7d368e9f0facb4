/*
 * Calls IPV4Address.TryParse and Contains directly. A network contains single addresses and
 * narrower networks inside it, but not wider networks, and malformed text fails to parse.
 */
using Quantum.Framework.Core.NetCore.Middleware;
using Xunit;
using IPV4Address = Quantum.Framework.Core.NetCore.Middleware.ApisWhiteFilterMiddleware.IPV4Address;

namespace Quantum.Framework.Tests.Pipeline;

/// <summary>
/// The CIDR parsing and matching that ApisWhiteFilterMiddleware's allow-list rests on.
/// </summary>
public class IpAllowListTests
{
    private static IPV4Address Parse(string text)
    {
        // The text is the assertion message, so a failing entry is named in the test output.
        Assert.True(IPV4Address.TryParse(text, out var address), text);
        return address;
    }

    [Fact]
    public void A_cidr_contains_the_addresses_of_its_network_only()
    {
        var network = Parse("10.1.0.0/16");
        Assert.True(network.Contains(Parse("10.1.255.7")));
        // A /24 inside the /16 counts as contained, while the wider /8 below does not.
        Assert.True(network.Contains(Parse("10.1.0.0/24")));
        Assert.False(network.Contains(Parse("10.2.0.1")));
        Assert.False(network.Contains(Parse("10.0.0.0/8")));
        // A /0 prefix contains every address.
        Assert.True(Parse("0.0.0.0/0").Contains(Parse("203.0.113.9")));
    }

    [Theory]
    [InlineData("10.1.0.1/16")]
    [InlineData("10.1.0.0/33")]
    [InlineData("10.1.0.0/x")]
    [InlineData("10.1.a.0")]
    [InlineData("::1")]
    public void Malformed_entries_do_not_parse(string text)
    {
        Assert.False(IPV4Address.TryParse(text, out _));
    }
}
