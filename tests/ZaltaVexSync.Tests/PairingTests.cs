/*
 * Checks that PairingLink.Build and Parse round-trip a PairingInfo, and that Parse rejects foreign
 * or truncated text with SyncException. It also checks which IP addresses count as local-network.
 */
using System.Net;
using ZaltaVex.Sync;

namespace ZaltaVex.Sync.Tests;

public class PairingTests
{
    [Fact]
    public void Parse_gives_back_what_Build_wrote()
    {
        // The ampersand in the name checks that Build escapes it, so Parse still splits the fields
        // correctly.
        var info = new PairingInfo(["192.168.1.20", "10.0.0.7"], 51234, new string('a', 32), new string('0', 64), "Office PC & Co");
        PairingInfo back = PairingLink.Parse(PairingLink.Build(info));
        // Hosts is compared on its own because record equality compares arrays by reference.
        // Copying back.Hosts into info then lets the remaining fields be compared as a whole.
        Assert.Equal(info.Hosts, back.Hosts);
        Assert.Equal(info with { Hosts = back.Hosts }, back);
    }

    [Fact]
    public void Parse_refuses_text_that_is_not_a_pairing_link()
    {
        Assert.Throws<SyncException>(() => PairingLink.Parse("https://example.invalid/"));
        string cut = PairingLink.Build(new PairingInfo(["192.168.1.20"], 5000, new string('a', 32), new string('0', 64), "PC"));
        // Cutting the text at "&f=" drops a trailing field, and Parse must refuse it.
        Assert.Throws<SyncException>(() => PairingLink.Parse(cut.Substring(0, cut.IndexOf("&f="))));
    }

    [Theory]
    [InlineData("10.1.2.3", false, true)]
    [InlineData("172.16.0.1", false, true)]
    [InlineData("172.31.255.1", false, true)]
    [InlineData("192.168.0.9", false, true)]
    [InlineData("172.32.0.1", false, false)]
    [InlineData("8.8.8.8", false, false)]
    [InlineData("127.0.0.1", false, false)]
    [InlineData("127.0.0.1", true, true)]
    public void IsLocalNetworkAddress_accepts_private_ranges_and_loopback_only_when_allowed(string address, bool allowLoopback, bool expected)
    {
        // The 172 cases bracket the allowed block: second octets 16 and 31 are accepted and 32 is
        // refused. Loopback passes only when allowLoopback is true.
        Assert.Equal(expected, PairingLink.IsLocalNetworkAddress(IPAddress.Parse(address), allowLoopback));
    }
}
