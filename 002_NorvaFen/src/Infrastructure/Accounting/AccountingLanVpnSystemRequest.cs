/*
 * Plain data holders for LAN/VPN gateway system setup: a request naming the operation, endpoint,
 * certificate thumbprint, remote addresses, listener account SID and executable path; a manifest
 * recording what was set up, including rule names, creation time and an integrity hash; and a plan
 * of install and remove commands. None of these types has any behaviour.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingLanVpnSystemRequest
    {
        public int Version { get; set; }
        public string Operation { get; set; }
        public string Nonce { get; set; }
        public string EndpointUrl { get; set; }
        public string CertificateThumbprint { get; set; }
        public string RemoteAddresses { get; set; }
        public string ListenerUserSid { get; set; }
        public string ExecutablePath { get; set; }
    }

    internal sealed class AccountingLanVpnSystemManifest
    {
        public int Version { get; set; }
        public string Owner { get; set; }
        public string ApplicationId { get; set; }
        public string EndpointUrl { get; set; }
        public string ListenerPrefix { get; set; }
        public string CertificateThumbprint { get; set; }
        public string RemoteAddresses { get; set; }
        public string ListenerUserSid { get; set; }
        public string ExecutablePath { get; set; }
        public string FirewallRuleName { get; set; }
        public string VpnFirewallRuleName { get; set; }
        /// <summary>
        /// The timestamp is kept as text, not as a DateTime.
        /// </summary>
        public string CreatedAtUtc { get; set; }
        public string IntegritySha256 { get; set; }
    }

    internal sealed class AccountingLanVpnSystemCommandPlan
    {
        /// <summary>
        /// Both lists start as empty arrays, so a new plan holds zero commands rather than null.
        /// </summary>
        public IReadOnlyList<string[]> InstallCommands { get; set; } = new string[0][];
        public IReadOnlyList<string[]> RemoveCommands { get; set; } = new string[0][];
    }
}
