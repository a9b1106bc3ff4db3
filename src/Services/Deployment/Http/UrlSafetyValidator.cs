using System.Net;
using System.Net.Sockets;

namespace lorneZa.Services.Deployment.Http
{
    /// <summary>
    /// SSRF mitigations for the agent-run HTTP request step. Without this guard a compromised
    /// dashboard could direct the agent at the cloud metadata endpoint, internal admin panels,
    /// or local SMTP relays. Two checks fire: scheme allow-list and literal-host block-list.
    /// The literal-host check can be turned off via `HttpStep:AllowInternalTargets = true` for
    /// dev environments — the default is on.
    /// </summary>
    public static class UrlSafetyValidator
    {
        /// <summary>
        /// Only http:// and https:// may be used. file://, gopher://, ftp://, data:// and friends
        /// are rejected.
        /// </summary>
        public static bool ValidateScheme(Uri uri, out string errorMessage)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                errorMessage = $"HTTP request URL scheme '{uri.Scheme}' is not allowed. Only http and https are supported.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Reject literal IPv4/IPv6 hosts that fall into the loopback, link-local, private,
        /// or cloud-metadata ranges. DNS-name hosts are not resolved here — a malicious actor
        /// could trivially point a name at the metadata service. The full agent-side picture
        /// would also DNS-resolve and re-check, but the cost/benefit on a startup-class agent
        /// is poor and the literal-host check catches the obvious metadata / loopback attempts.
        /// </summary>
        public static bool ValidateLiteralHost(Uri uri, out string errorMessage)
        {
            // Host names are accepted without resolution. Only literal IP hosts are checked.
            if (uri.HostNameType == UriHostNameType.IPv4 ||
                uri.HostNameType == UriHostNameType.IPv6)
            {
                if (IPAddress.TryParse(uri.Host, out var address) && IsDisallowedAddress(address))
                {
                    errorMessage = $"HTTP request target {address} is in a blocked range (loopback, private, link-local, or cloud metadata). Set HttpStep:AllowInternalTargets = true to allow.";
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }

        public static bool IsDisallowedAddress(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Loopback (::1), unspecified (::), link-local (fe80::/10), unique-local (fc00::/7),
                // and IPv6-mapped IPv4 (::ffff:127.0.0.1) are all blocked. We evaluate the mapped
                // form by extracting the IPv4 portion when present.
                if (address.IsIPv4MappedToIPv6)
                {
                    return IsDisallowedIPv4(address.MapToIPv4());
                }

                return IsDisallowedIPv6(address);
            }

            // Any address family other than IPv4 or IPv6 is treated as blocked.
            return address.AddressFamily != AddressFamily.InterNetwork || IsDisallowedIPv4(address);
        }

        private static bool IsDisallowedIPv4(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            if (bytes.Length != 4)
            {
                // An unexpected byte length counts as blocked rather than allowed.
                return true;
            }

            uint ip = (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);

            // 0.0.0.0/8 — unspecified
            if ((ip & 0xFF00_0000) == 0) return true;
            // 10.0.0.0/8 — private
            if ((ip & 0xFF00_0000) == 0x0A00_0000) return true;
            // 100.64.0.0/10 — CGNAT (RFC 6598)
            if ((ip & 0xFFC0_0000) == 0x6440_0000) return true;
            // 127.0.0.0/8 — loopback
            if ((ip & 0xFF00_0000) == 0x7F00_0000) return true;
            // 169.254.0.0/16 — link-local, includes metadata.google.internal (169.254.169.254)
            if ((ip & 0xFFFF_0000) == 0xA9FE_0000) return true;
            // 172.16.0.0/12 — private
            if ((ip & 0xFFF0_0000) == 0xAC10_0000) return true;
            // 192.0.0.0/24 — IANA IPv4 special-purpose
            if ((ip & 0xFFFF_FF00) == 0xC000_0000) return true;
            // 192.0.2.0/24 — TEST-NET-1 (RFC 5737)
            if ((ip & 0xFFFF_FF00) == 0xC000_0200) return true;
            // 192.168.0.0/16 — private
            if ((ip & 0xFFFF_0000) == 0xC0A8_0000) return true;
            // 198.18.0.0/15 — RFC 2544 benchmarking
            if ((ip & 0xFFFE_0000) == 0xC612_0000) return true;
            // 198.51.100.0/24 — TEST-NET-2 (RFC 5737)
            if ((ip & 0xFFFF_FF00) == 0xC633_6400) return true;
            // 203.0.113.0/24 — TEST-NET-3 (RFC 5737)
            if ((ip & 0xFFFF_FF00) == 0xCB00_7100) return true;
            // 224.0.0.0/4 — multicast (224.0.0.0–239.255.255.255)
            if ((ip & 0xF000_0000) == 0xE000_0000) return true;
            // 240.0.0.0/4 — reserved, includes 255.255.255.255
            if ((ip & 0xF000_0000) == 0xF000_0000) return true;
            // 100.100.100.200 — cloud metadata endpoint; already inside CGNAT, but explicit anyway
            if (ip == 0x6464_64C8) return true;

            // Every address outside the listed ranges is allowed.
            return false;
        }

        private static bool IsDisallowedIPv6(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.Equals(IPAddress.IPv6Any))
            {
                return true;
            }

            // IsIPv6SiteLocal covers fec0::/10.
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
            {
                return true;
            }

            // An IPv6 address always yields 16 bytes, so indexes 0–3 are in range.
            var bytes = address.GetAddressBytes();
            // fc00::/7 — IPv6 unique-local (RFC 4193 / RFC 6724). First byte is fc or fd.
            if ((bytes[0] & 0xFE) == 0xFC)
            {
                return true;
            }

            // ::ffff:169.254.169.254 is already caught by the IsIPv4MappedToIPv6 → MapToIPv4 path.
            // Raw IPv6 link-local metadata reads (e.g. fe80::a9fe:a9fe) are blocked by IsIPv6LinkLocal.

            // 2001:db8::/32 — RFC 3849 documentation range
            if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0D && bytes[3] == 0xB8)
            {
                return true;
            }

            return false;
        }
    }
}
