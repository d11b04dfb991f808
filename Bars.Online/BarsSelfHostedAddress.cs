using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Bars.Online;

/// Whether an address is on the player's own network: loopback, 10.x, 172.16-31.x or 192.168.x.
public static class BarsSelfHostedAddress
{
    /// The host as typed: localhost, ::1, or a dotted IPv4 literal in a private or loopback range.
    public static bool IsPrivateLiteral(string? host)
    {
        // The host comes in as BarsJavaUri reports it, so an IPv6 loopback arrives as "[::1]".
        var value = BarsOnlineContract.KotlinTrim(host ?? "").ToLowerInvariant();
        if (value == "localhost" || value == "[::1]" || value == "::1") return true;
        var octets = Ipv4(value);
        if (octets == null) return false;
        // The whole 127.x range counts as this device, alongside the private ranges.
        return octets[0] == 10
               || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
               || (octets[0] == 192 && octets[1] == 168)
               || octets[0] == 127;
    }

    /// A resolved address: loopback, or IPv4 (also mapped into IPv6) in a private range.
    public static bool IsPrivate(IPAddress? address)
    {
        if (address == null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        // Any IPv6 address other than loopback is never private here.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
               || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
               || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// Four decimal octets without leading zeros, or null.
    private static int[]? Ipv4(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4) return null;
        var octets = new int[4];
        for (var index = 0; index < 4; index++)
        {
            var part = parts[index];
            if (part.Length == 0 || part.Length > 3 || (part.Length > 1 && part[0] == '0')) return null;
            foreach (var digit in part)
                if (digit < '0' || digit > '9') return null;
            var octet = int.Parse(part, CultureInfo.InvariantCulture);
            if (octet > 255) return null;
            octets[index] = octet;
        }
        return octets;
    }
}
