/*
 * Validates the user's list of remote addresses for a LAN/VPN accounting gateway and builds a
 * readiness plan from it. Each entry is parsed as an IP or CIDR scope, checked and canonicalised,
 * and the list is de-duplicated and sorted so the same input always gives the same firewall
 * string. The endpoint host is resolved through DNS and compared with the addresses of this PC's
 * active interfaces to decide whether the endpoint points here. AssertContract re-runs these rules
 * on fixed inputs and throws if any result differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace NorvaFen.Infrastructure.Accounting
{
    internal static class AccountingLanVpnProvisioningPolicy
    {
        /// <summary>
        /// HTTP.sys-style prefix where the "+" host matches any host name on port 9443.
        /// </summary>
        internal const string ListenerPrefix = "https://+:9443/";
        /// <summary>
        /// Caps the number of scopes per gateway; NormalizeCidr also reuses this value as the IPv4
        /// maximum prefix and the IPv6 minimum prefix.
        /// </summary>
        private const int MaximumRemoteScopes = 32;

        internal static AccountingLanVpnReadinessPlan BuildReadinessPlan(
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            // The scopes are normalised first, so bad address input throws before any DNS lookup
            // or interface scan is done.
            IReadOnlyList<string> scopes = NormalizeRemoteAddresses(remoteAddresses);
            Uri endpoint = new Uri(AccountingLanVpnTlsPolicy.NormalizeEndpoint(endpointUrl));
            IReadOnlyList<IPAddress> endpointAddresses = ResolveEndpointAddresses(endpoint.DnsSafeHost);
            IReadOnlyList<IPAddress> localAddresses = ActiveLocalAddresses();
            // True when at least one resolved endpoint address equals an address on an interface
            // that is up, after IPv4-mapped forms are folded.
            bool resolves = AnyAddressMatches(endpointAddresses, localAddresses);

            return new AccountingLanVpnReadinessPlan
            {
                Tls = AccountingLanVpnTlsPolicy.Inspect(endpoint.AbsoluteUri, certificateThumbprint),
                AllowedRemoteAddresses = scopes,
                ListenerPrefix = ListenerPrefix,
                FirewallRemoteAddresses = string.Join(",", scopes),
                EndpointResolvesToThisPc = resolves,
                ResolvedEndpointAddresses = endpointAddresses.Select(x => x.ToString()).ToArray()
            };
        }

        internal static IReadOnlyList<string> NormalizeRemoteAddresses(string value)
        {
            // Commas, semicolons, line breaks and tabs all separate entries, so pasted lists in
            // any of these layouts give the same result.
            string[] raw = (value ?? string.Empty).Split(
                new[] { ',', ';', '\r', '\n', '\t' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();

            if (raw.Length == 0)
                throw new InvalidOperationException(
                    "Вкажіть точну IP-адресу або CIDR-підмережу бухгалтерського ПК/VPN.");
            // The limit is checked on the raw count before duplicates are removed, so 33 entries
            // fail even if they collapse to fewer.
            if (raw.Length > MaximumRemoteScopes)
                throw new InvalidOperationException(
                    "Для одного LAN/VPN Gateway дозволено не більше 32 адрес або підмереж.");

            List<string> normalized = new List<string>();
            foreach (string item in raw)
            {
                // A slash sends the entry to the CIDR path; anything else must be a bare IP
                // literal.
                if (item.IndexOf('/') >= 0)
                    normalized.Add(NormalizeCidr(item));
                else
                    normalized.Add(NormalizeAddress(item));
            }

            return normalized
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal static void AssertContract()
        {
            IReadOnlyList<string> scopes = NormalizeRemoteAddresses(
                "192.168.10.25; 192.168.10.0/24\n2001:db8:1234::/64,192.168.10.25");
            // The sample has four entries with one repeated address, so exactly three scopes must
            // survive.
            if (scopes.Count != 3 ||
                !scopes.Contains("192.168.10.25") ||
                !scopes.Contains("192.168.10.0/24") ||
                !scopes.Contains("2001:db8:1234::/64"))
            {
                throw new InvalidOperationException("Accounting LAN/VPN remote-scope normalization changed.");
            }

            MustReject(string.Empty);
            MustReject("Any");
            MustReject("0.0.0.0/0");
            MustReject("10.0.0.0/7");
            MustReject("::/0");
            MustReject("2001:db8::/31");
            MustReject("127.0.0.1");
            MustReject("::1");
            MustReject("224.0.0.1");
            MustReject("ff02::1");

            IPAddress[] expected =
            {
                IPAddress.Parse("192.168.10.25"),
                IPAddress.Parse("10.0.0.4")
            };
            // Checks that an exact address matches, a neighbouring address does not, and loopback
            // never counts as a match even on both sides.
            if (!AnyAddressMatches(
                    new[] { IPAddress.Parse("192.168.10.25") },
                    expected) ||
                AnyAddressMatches(
                    new[] { IPAddress.Parse("192.168.10.26") },
                    new[] { IPAddress.Parse("192.168.10.25") }) ||
                AnyAddressMatches(new[] { IPAddress.Loopback }, new[] { IPAddress.Loopback }))
            {
                throw new InvalidOperationException("Accounting LAN/VPN local-address binding policy changed.");
            }
        }

        /// <summary>
        /// Both sides are filtered by the usability rule and compared as normalised text, so a null
        /// or empty list on either side gives false.
        /// </summary>
        internal static bool AnyAddressMatches(
            IEnumerable<IPAddress> resolved,
            IEnumerable<IPAddress> local)
        {
            HashSet<string> localSet = new HashSet<string>(
                (local ?? Enumerable.Empty<IPAddress>())
                .Where(IsUsableLocalAddress)
                .Select(NormalizedAddressText),
                StringComparer.OrdinalIgnoreCase);
            return (resolved ?? Enumerable.Empty<IPAddress>())
                .Where(IsUsableLocalAddress)
                .Select(NormalizedAddressText)
                .Any(localSet.Contains);
        }

        private static string NormalizeAddress(string value)
        {
            IPAddress address;
            if (!IPAddress.TryParse(value, out address))
                throw new InvalidOperationException(
                    "Адреса firewall має бути IP або CIDR без DNS-імен і службових значень: " + value);
            DemandUsableRemoteAddress(address);
            // Returns the canonical text form, so different spellings of the same IPv6 address
            // collapse during de-duplication.
            return address.ToString();
        }

        private static string NormalizeCidr(string value)
        {
            int slash = value.IndexOf('/');
            // Rejects a leading slash, more than one slash and an empty prefix before any parsing.
            if (slash <= 0 || slash != value.LastIndexOf('/') || slash == value.Length - 1)
                throw new InvalidOperationException("Некоректна CIDR-підмережа: " + value);
            IPAddress address;
            int prefix;
            if (!IPAddress.TryParse(value.Substring(0, slash), out address) ||
                !int.TryParse(value.Substring(slash + 1), out prefix))
                throw new InvalidOperationException("Некоректна CIDR-підмережа: " + value);
            DemandUsableRemoteAddress(address);
            // Accepted prefixes are 8 to 32 for IPv4 and 32 to 128 for IPv6.
            int maxPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? MaximumRemoteScopes
                : 128;
            int minimumPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? 8
                : MaximumRemoteScopes;
            if (prefix < minimumPrefix || prefix > maxPrefix)
                throw new InvalidOperationException("CIDR-підмережа надто широка або має некоректну маску: " + value);

            byte[] bytes = address.GetAddressBytes();
            for (int bit = prefix; bit < maxPrefix; bit++)
                bytes[bit / 8] &= (byte)~(1 << (7 - bit % 8));
            // For IPv6, the upper bound is 128, so all host bits of the 16-byte array are cleared.
            return new IPAddress(bytes) + "/" + prefix;
        }

        /// <summary>
        /// Applies the same checks as IsUsableLocalAddress but throws, so user input gets an error
        /// message instead of being silently dropped.
        /// </summary>
        private static void DemandUsableRemoteAddress(IPAddress address)
        {
            if (address == null ||
                IPAddress.IsLoopback(address) ||
                address.Equals(IPAddress.Any) ||
                address.Equals(IPAddress.IPv6Any) ||
                IsMulticast(address))
                throw new InvalidOperationException(
                    "Loopback, unspecified або multicast не можна використовувати як адресу бухгалтерського ПК.");
        }

        private static bool IsMulticast(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return bytes[0] >= 224 && bytes[0] <= 239;
            // IPv6 multicast is every address whose first byte is 0xff.
            return bytes.Length == 16 && bytes[0] == 0xff;
        }

        private static IReadOnlyList<IPAddress> ResolveEndpointAddresses(string host)
        {
            try
            {
                // Groups by normalised text so an IPv4 address and its IPv4-mapped IPv6 form are
                // kept once.
                return Dns.GetHostAddresses(host)
                    .Where(IsUsableLocalAddress)
                    .GroupBy(NormalizedAddressText, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToArray();
            }
            catch (Exception exception) when (
                exception is System.Net.Sockets.SocketException || exception is ArgumentException)
            {
                throw new InvalidOperationException(
                    "DNS/IP endpoint LAN/VPN не вдалося перетворити на адресу цього ПК.",
                    exception);
            }
        }

        private static IReadOnlyList<IPAddress> ActiveLocalAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                    .Select(x => x.Address)
                    .Where(IsUsableLocalAddress)
                    .GroupBy(NormalizedAddressText, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToArray();
            }
            catch (NetworkInformationException exception)
            {
                throw new InvalidOperationException("Не вдалося прочитати активні мережеві адреси цього ПК.", exception);
            }
        }

        private static bool IsUsableLocalAddress(IPAddress address)
        {
            return address != null &&
                   !IPAddress.IsLoopback(address) &&
                   !address.Equals(IPAddress.Any) &&
                   !address.Equals(IPAddress.IPv6Any) &&
                   !IsMulticast(address);
        }

        private static string NormalizedAddressText(IPAddress address)
        {
            return address == null
                ? string.Empty
                : address.IsIPv4MappedToIPv6
                    ? address.MapToIPv4().ToString()
                    : address.ToString();
        }

        private static void MustReject(string value)
        {
            try
            {
                // Success here means the unsafe value was accepted, so this method throws its own
                // marked exception.
                NormalizeRemoteAddresses(value);
                throw new InvalidOperationException("Unsafe Accounting firewall scope was accepted: " + value);
            }
            catch (InvalidOperationException exception)
            {
                // Only the marked exception escapes; any other InvalidOperationException from
                // normalisation is the expected rejection and is swallowed.
                if (exception.Message.StartsWith("Unsafe Accounting", StringComparison.Ordinal))
                    throw;
            }
        }
    }
}
