using System.Net;
using System.Net.Sockets;

namespace ZaltaVex.Sync;

/// <summary>Everything the phone needs to find and trust the computer, carried by the QR code.</summary>
public sealed record PairingInfo(List<string> Hosts, int Port, string Token, string Fingerprint, string DesktopName);

/// <summary>The text behind the pairing QR code and the "Copy pairing link" button.</summary>
public static class PairingLink
{
    const string Prefix = "zaltavex-sync://pair?";

    /// <summary>Hosts are comma separated; every value is escaped so names with spaces survive.</summary>
    public static string Build(PairingInfo info) => Prefix + string.Join("&",
        "v=" + SyncProtocol.Version,
        "h=" + Uri.EscapeDataString(string.Join(",", info.Hosts)),
        "p=" + info.Port,
        "t=" + Uri.EscapeDataString(info.Token),
        "f=" + Uri.EscapeDataString(info.Fingerprint),
        "n=" + Uri.EscapeDataString(info.DesktopName));

    /// <summary>The inverse of <see cref="Build"/>; anything else is refused with a SyncException.</summary>
    public static PairingInfo Parse(string text)
    {
        text = (text ?? "").Trim();
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            throw new SyncException("That is not a ZaltaVex pairing link.");
        var values = new Dictionary<string, string>();
        foreach (var pair in text.Substring(Prefix.Length).Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) values[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        string Value(string key) => values.TryGetValue(key, out var v) ? v : "";
        if (Value("v") != SyncProtocol.Version.ToString())
            throw new SyncException("This pairing link is for a different version of ZaltaVex. Update both apps.");
        var hosts = Value("h").Split(',').Where(h => IPAddress.TryParse(h, out _)).ToList();
        bool hex(string s, int length) => s.Length == length && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        if (hosts.Count == 0 || !int.TryParse(Value("p"), out int port) || port is < 1 or > 65535
            || !hex(Value("t"), 32) || !hex(Value("f"), 64))
            throw new SyncException("The pairing link is incomplete. Copy it again from the computer.");
        return new PairingInfo(hosts, port, Value("t"), Value("f"), Value("n"));
    }

    /// <summary>
    /// True for addresses a phone on the same Wi-Fi or Ethernet network could reach: the private
    /// IPv4 ranges (10/8, 172.16/12, 192.168/16). Loopback counts only when <paramref name="allowLoopback"/>
    /// is set, since a phone can never reach the computer's own loopback.
    /// </summary>
    public static bool IsLocalNetworkAddress(IPAddress address, bool allowLoopback)
    {
        if (IPAddress.IsLoopback(address)) return allowLoopback;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}
