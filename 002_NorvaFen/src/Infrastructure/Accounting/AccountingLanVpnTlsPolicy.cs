/*
 * Checks that a LAN/VPN gateway endpoint and a LocalMachine certificate chosen by thumbprint can
 * serve HTTPS together. NormalizeEndpoint and NormalizeThumbprint validate and canonicalize the
 * inputs first, and either throws InvalidOperationException before any certificate store access.
 * Inspect then finds the certificate and runs every check, collecting each failure as a message
 * instead of stopping at the first. Host matching reads the certificate's SAN extension with a
 * small DER reader, and falls back to the subject DNS name only when no SAN exists. AssertContract
 * replays fixed endpoint and host-matching cases so that a change in policy surfaces as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Result returned by Inspect. Certificate details are copied into plain values before the
    /// certificate is disposed, so this object never holds a live certificate.
    /// </summary>
    internal sealed class AccountingLanVpnTlsInspection
    {
        /// <summary>
        /// Defaults to an empty array, so Message and callers can read it even when nothing sets
        /// it.
        /// </summary>
        public IReadOnlyList<string> Problems { get; set; } = new string[0];
        public bool Ready { get; set; }
        public string EndpointUrl { get; set; }
        public string EndpointHost { get; set; }
        public string CertificateThumbprint { get; set; }
        public string CertificateSubject { get; set; }
        public string CertificateIssuer { get; set; }
        /// <summary>
        /// Converted to UTC by Inspect; null when no certificate was found.
        /// </summary>
        public DateTime? CertificateNotAfterUtc { get; set; }
        /// <summary>
        /// When not ready, every collected problem message is joined with single spaces into one
        /// text.
        /// </summary>
        public string Message => Ready
            ? "HTTPS-сертифікат придатний для захищеного LAN/VPN Gateway."
            : string.Join(" ", Problems ?? new string[0]);
    }

    internal static class AccountingLanVpnTlsPolicy
    {
        /// <summary>
        /// Every accepted endpoint must use exactly this port, and NormalizeEndpoint writes it back
        /// into the canonical address.
        /// </summary>
        internal const int GatewayPort = 9443;
        private const string SubjectAlternativeNameOid = "2.5.29.17";
        private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

        internal static string NormalizeEndpoint(string endpointUrl)
        {
            if (!Uri.TryCreate((endpointUrl ?? string.Empty).Trim(),
                    UriKind.Absolute,
                    out Uri uri) ||
                !string.Equals(uri.Scheme,
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "LAN/VPN Gateway вимагає повну HTTPS-адресу, наприклад https://norvafen-pc.example:9443/.");
            // The root path "/" is the only path allowed. An address typed without a trailing
            // slash still passes, because the parsed absolute path of such a URI is already "/".
            if (!string.IsNullOrEmpty(uri.UserInfo) ||
                uri.Port != GatewayPort ||
                (!string.IsNullOrEmpty(uri.AbsolutePath) &&
                 uri.AbsolutePath != "/") ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException(
                    "LAN/VPN endpoint має містити лише HTTPS DNS/IP-адресу та порт 9443 без логіна, шляху, query або fragment.");
            // Rebuilding from DnsSafeHost alone drops anything in the input other than scheme,
            // host and port.
            if (Uri.CheckHostName(uri.DnsSafeHost) == UriHostNameType.Unknown)
                throw new InvalidOperationException(
                    "LAN/VPN endpoint не має коректного DNS-імені або IP-адреси.");

            return new UriBuilder(Uri.UriSchemeHttps,
                uri.DnsSafeHost,
                GatewayPort,
                "/").Uri.AbsoluteUri;
        }

        /// <summary>
        /// Both normalizers run before the try block, so invalid input throws rather than producing
        /// a result with problems.
        /// </summary>
        internal static AccountingLanVpnTlsInspection Inspect(string endpointUrl,
            string certificateThumbprint)
        {
            string endpoint = NormalizeEndpoint(endpointUrl);
            string host = new Uri(endpoint).DnsSafeHost;
            string thumbprint = NormalizeThumbprint(certificateThumbprint);
            List<string> problems = new List<string>();
            // Declared outside the try block so that the finally block can dispose whatever copy
            // was found, including on an early exception.
            X509Certificate2 certificate = null;
            try
            {
                certificate = FindLocalMachineCertificate(thumbprint);
                if (certificate == null)
                    problems.Add("Сертифікат не знайдено у LocalMachine\\My.");
                else
                {
                    // One timestamp serves both validity checks. NotBefore and NotAfter are in
                    // local time, so they are converted to UTC before being compared.
                    DateTime now = DateTime.UtcNow;
                    if (!certificate.HasPrivateKey)
                        problems.Add(
                            "Сертифікат не має доступного приватного ключа.");
                    if (now < certificate.NotBefore.ToUniversalTime())
                        problems.Add("Строк дії сертифіката ще не почався.");
                    if (now > certificate.NotAfter.ToUniversalTime())
                        problems.Add("Строк дії сертифіката минув.");
                    if (!AllowsServerAuthentication(certificate))
                        problems.Add(
                            "Сертифікат не має EKU Server Authentication.");
                    if (!MatchesCertificateHost(certificate, host))
                        problems.Add(
                            "DNS/IP endpoint не відповідає SAN сертифіката.");
                    // Revocation is checked online for every element of the chain, with a
                    // 10-second limit on fetching revocation data. A failed build adds a single
                    // problem that lists each distinct chain status name, or ends with a period
                    // alone when no status is reported.
                    using (X509Chain chain = new X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode =
                            X509RevocationMode.Online;
                        chain.ChainPolicy.RevocationFlag =
                            X509RevocationFlag.EntireChain;
                        chain.ChainPolicy.VerificationFlags =
                            X509VerificationFlags.NoFlag;
                        chain.ChainPolicy.UrlRetrievalTimeout =
                            TimeSpan.FromSeconds(10);
                        if (!chain.Build(certificate))
                        {
                            string[] chainStatuses = chain.ChainStatus
                                .Select(x => x.Status.ToString())
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.Ordinal)
                                .ToArray();
                            problems.Add(
                                "Ланцюжок довіри або перевірка відкликання не пройдені" +
                                (chainStatuses.Length == 0
                                    ? "."
                                    : ": " +
                                    string.Join(", ", chainStatuses) +
                                    "."));
                        }
                    }
                }
                // A certificate with no problems is ready. A missing certificate also adds a
                // problem, so the null check and the problem count agree.
                return new AccountingLanVpnTlsInspection
                {
                    Ready = certificate != null && problems.Count == 0,
                    EndpointUrl = endpoint,
                    EndpointHost = host,
                    CertificateThumbprint = thumbprint,
                    CertificateSubject = certificate?.Subject,
                    CertificateIssuer = certificate?.Issuer,
                    CertificateNotAfterUtc = certificate?.NotAfter.ToUniversalTime(),
                    Problems = problems
                };
            }
            finally
            {
                // Runs after the result object has copied subject, issuer and expiry, so disposing
                // the copy here does not affect the returned values.
                certificate?.Dispose();
            }
        }

        /// <summary>
        /// An IP literal host is compared only with the IP entries, and a DNS host only with the
        /// DNS patterns, so an IP written as a DNS SAN entry never matches. Null collections count
        /// as empty. A host that fails normalization matches nothing.
        /// </summary>
        internal static bool HostMatchesNames(string host,
            IEnumerable<string> dnsNames,
            IEnumerable<IPAddress> ipAddresses)
        {
            if (IPAddress.TryParse(host, out IPAddress address))
                return (ipAddresses ?? Enumerable.Empty<IPAddress>())
                    .Any(x => x != null && x.Equals(address));
            string normalizedHost = NormalizeDnsName(host);
            if (string.IsNullOrWhiteSpace(normalizedHost))
                return false;
            return (dnsNames ?? Enumerable.Empty<string>())
                .Any(pattern => DnsPatternMatches(pattern, normalizedHost));
        }

        /// <summary>
        /// Self-test that throws on the first case whose outcome differs from what is expected. It
        /// also calls the contract checks of the provisioning and provisioner classes.
        /// </summary>
        internal static void AssertContract()
        {
            if (!string.Equals(
                    NormalizeEndpoint("https://norvafen-pc.example:9443/"),
                    "https://norvafen-pc.example:9443/",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Accounting LAN/VPN endpoint normalization changed.");
            MustReject("http://norvafen-pc.example:9443/");
            MustReject("https://user@norvafen-pc.example:9443/");
            MustReject("https://norvafen-pc.example/");
            MustReject("https://norvafen-pc.example:9443/v1/");
            MustReject("https://norvafen-pc.example:9443/?unsafe=1");
            MustReject("https://norvafen-pc.example:9443/#unsafe");
            // A wildcard covers exactly one label. "pos.store.example" matches "*.store.example",
            // but "deep.pos.store.example" does not.
            if (!HostMatchesNames("store.example", new[] { "store.example" }, null) ||
                !HostMatchesNames("pos.store.example",
                    new[] { "*.store.example" },
                    null) ||
                HostMatchesNames("deep.pos.store.example",
                    new[] { "*.store.example" },
                    null) ||
                HostMatchesNames("store.example",
                    new[] { "other.example" },
                    null))
                throw new InvalidOperationException(
                    "Accounting LAN/VPN DNS/SAN matching policy changed.");
            // IP matching is exact address equality, so .41 fails against .40.
            if (!HostMatchesNames("10.20.30.40",
                    null,
                    new[] { IPAddress.Parse("10.20.30.40") }) ||
                HostMatchesNames("10.20.30.41",
                    null,
                    new[] { IPAddress.Parse("10.20.30.40") }))
                throw new InvalidOperationException(
                    "Accounting LAN/VPN IP SAN matching policy changed.");
            AccountingLanVpnProvisioningPolicy.AssertContract();
            AccountingLanVpnSystemProvisioner.AssertContract();
        }

        /// <summary>
        /// Returns a new X509Certificate2 built from the matching store entry. Ownership of that
        /// instance passes to the caller, and Inspect disposes it. Store thumbprints are normalized
        /// the same way as the input, so case or separator differences do not prevent a match.
        /// </summary>
        private static X509Certificate2 FindLocalMachineCertificate(
            string thumbprint)
        {
            using (X509Store store = new X509Store(StoreName.My,
                StoreLocation.LocalMachine))
            {
                // OpenExistingOnly opens the machine "My" store without asking to create it.
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 candidate in store.Certificates)
                {
                    if (string.Equals(
                            NormalizeThumbprint(candidate.Thumbprint),
                            thumbprint,
                            StringComparison.OrdinalIgnoreCase))
                        return new X509Certificate2(candidate);
                }
            }
            return null;
        }

        private static bool AllowsServerAuthentication(
            X509Certificate2 certificate)
        {
            // The loop returns from inside its first pass, so only the first EKU extension decides
            // the outcome. A certificate with no EKU extension returns false below.
            foreach (X509EnhancedKeyUsageExtension extension in certificate
                .Extensions
                .OfType<X509EnhancedKeyUsageExtension>())
                return extension.EnhancedKeyUsages
                    .Cast<System.Security.Cryptography.Oid>()
                    .Any(x => string.Equals(x.Value,
                        ServerAuthenticationOid,
                        StringComparison.Ordinal));
            return false;
        }

        /// <summary>
        /// When at least one SAN extension is present, only SAN names count, even if none of them
        /// matches. The subject name is used only when the certificate has no SAN at all.
        /// </summary>
        private static bool MatchesCertificateHost(
            X509Certificate2 certificate,
            string host)
        {
            List<string> dnsNames = new List<string>();
            List<IPAddress> ipAddresses = new List<IPAddress>();
            bool hasSan = false;
            foreach (X509Extension extension in certificate.Extensions.Cast<X509Extension>())
            {
                if (!string.Equals(extension.Oid?.Value,
                        SubjectAlternativeNameOid,
                        StringComparison.Ordinal))
                    continue;
                hasSan = true;
                ReadSubjectAlternativeNames(extension.RawData,
                    dnsNames,
                    ipAddresses);
            }

            if (hasSan)
                return HostMatchesNames(host, dnsNames, ipAddresses);

            string subjectCommonName = certificate.GetNameInfo(
                X509NameType.DnsName,
                forIssuer: false);
            return HostMatchesNames(host,
                new[] { subjectCommonName },
                null);
        }

        /// <summary>
        /// Walks the GeneralNames SEQUENCE (tag 0x30) and keeps dNSName ([2], tag 0x82) and
        /// iPAddress ([7], tag 0x87) entries, skipping other entries by their length. A malformed
        /// length or an overrun stops parsing, and names read before that point are kept.
        /// </summary>
        private static void ReadSubjectAlternativeNames(
            byte[] raw,
            ICollection<string> dnsNames,
            ICollection<IPAddress> ipAddresses)
        {
            if (raw == null || raw.Length < 2)
                return;
            int offset = 0;
            if (raw[offset++] != 0x30)
                return;
            int sequenceLength = ReadDerLength(raw, ref offset);
            // The outer length must cover the rest of the buffer exactly, so trailing or missing
            // bytes reject the whole extension.
            if (sequenceLength < 0 ||
                offset + sequenceLength != raw.Length)
                return;
            int end = offset + sequenceLength;
            while (offset < end)
            {
                byte tag = raw[offset++];
                int length = ReadDerLength(raw, ref offset);
                if (length < 0 || offset + length > end)
                    return;
                if (tag == 0x82 && length > 0)
                {
                    string value = Encoding.ASCII.GetString(raw, offset, length);
                    if (!string.IsNullOrWhiteSpace(value))
                        dnsNames.Add(value);
                }
                else if (tag == 0x87 &&
                    (length == 4 || length == IPAddress.IPv6Any.GetAddressBytes().Length))
                {
                    byte[] address = new byte[length];
                    Buffer.BlockCopy(raw, offset, address, 0, length);
                    ipAddresses.Add(new IPAddress(address));
                }
                offset += length;
            }
        }

        /// <summary>
        /// Decodes a DER length and advances offset past it, returning -1 on failure. A short form
        /// byte such as 0x05 gives 5. A long form such as 0x82 0x01 0x00 gives 256.
        /// </summary>
        private static int ReadDerLength(byte[] value, ref int offset)
        {
            if (offset >= value.Length)
                return -1;
            byte first = value[offset++];
            if ((first & 0x80) == 0)
                return first;
            int octets = first & 0x7F;
            // Long forms may use one to four length octets, and those octets must exist in the
            // buffer.
            if (octets < 1 ||
                octets > 4 ||
                offset + octets > value.Length)
                return -1;
            int result = 0;
            for (int i = 0; i < octets; i++)
            {
                // Checks the value before shifting, so the next shift cannot overflow int; a
                // four-octet length with a high first byte returns -1.
                if (result > (int.MaxValue >> 8))
                    return -1;
                result = (result << 8) | value[offset++];
            }
            return result;
        }

        /// <summary>
        /// For "*.store.example" the suffix is ".store.example". "pos.store.example" leaves the
        /// prefix "pos", which has no dot, so it matches. "store.example" does not end with the
        /// suffix, so the bare parent never matches.
        /// </summary>
        private static bool DnsPatternMatches(string pattern,
            string host)
        {
            string normalizedPattern = NormalizeDnsName(pattern);
            if (string.IsNullOrWhiteSpace(normalizedPattern))
                return false;
            if (!normalizedPattern.StartsWith("*.", StringComparison.Ordinal))
                return string.Equals(normalizedPattern,
                    host,
                    StringComparison.OrdinalIgnoreCase);
            string suffix = normalizedPattern.Substring(1);
            if (!host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return false;
            int prefixLength = host.Length - suffix.Length;
            // The prefix must be non-empty, so ".store.example" itself is rejected.
            return prefixLength > 0 &&
                host.Substring(0, prefixLength).IndexOf('.') < 0;
        }

        /// <summary>
        /// Trims the name, drops a trailing root dot, lowercases it and converts Unicode labels to
        /// ASCII. The "*." prefix is set aside during conversion so that IdnMapping never sees the
        /// asterisk.
        /// </summary>
        private static string NormalizeDnsName(string value)
        {
            string result = (value ?? string.Empty).Trim().TrimEnd('.')
                .ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(result))
                return string.Empty;
            bool wildcard = result.StartsWith("*.", StringComparison.Ordinal);
            string hostPart = wildcard ? result.Substring(2) : result;
            try
            {
                hostPart = new IdnMapping().GetAscii(hostPart);
            }
            catch (ArgumentException)
            {
                // An empty string means no match to every caller, so an unconvertible name never
                // matches anything.
                return string.Empty;
            }
            return wildcard ? "*." + hostPart : hostPart;
        }

        /// <summary>
        /// Uppercases the hex digits and drops whitespace, ':', '-' and Unicode format characters,
        /// so "ab:cd" gives "ABCD". Any other character throws. The result must have an even length
        /// between 40 and 128.
        /// </summary>
        private static string NormalizeThumbprint(string value)
        {
            StringBuilder result = new StringBuilder();
            foreach (char character in value ?? string.Empty)
            {
                if (Uri.IsHexDigit(character))
                    result.Append(char.ToUpperInvariant(character));
                else if (!char.IsWhiteSpace(character) && character != ':' && character != '-' && CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format)
                    throw new InvalidOperationException(
                        "Thumbprint HTTPS-сертифіката має некоректний формат.");
            }
            string normalized = result.ToString();
            if (normalized.Length < 40 ||
                normalized.Length > 128 ||
                normalized.Length % 2 != 0)
                throw new InvalidOperationException(
                    "Thumbprint HTTPS-сертифіката має некоректний формат.");
            return normalized;
        }

        /// <summary>
        /// Passes when NormalizeEndpoint throws InvalidOperationException. The filter lets the
        /// "Unsafe Accounting" exception, which is raised when the endpoint was wrongly accepted,
        /// escape to the caller. Exceptions of other types are not caught.
        /// </summary>
        private static void MustReject(string endpoint)
        {
            try
            {
                NormalizeEndpoint(endpoint);
                throw new InvalidOperationException(
                    "Unsafe Accounting LAN/VPN endpoint was accepted: " + endpoint);
            }
            catch (InvalidOperationException exception)
            when (!exception.Message.StartsWith("Unsafe Accounting",
                StringComparison.Ordinal))
            {
            }
        }
    }
}
