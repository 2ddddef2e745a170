/*
 * Holds the outcome of checking whether this PC can serve the Accounting LAN/VPN listener. Ready
 * requires a ready TLS inspection, at least one allowed remote address and the endpoint resolving
 * to this PC.
 */
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingLanVpnReadinessPlan
    {
        public AccountingLanVpnTlsInspection Tls { get; set; }
        public string ListenerPrefix { get; set; }
        public IReadOnlyList<string> AllowedRemoteAddresses { get; set; } = new string[0];
        public string FirewallRemoteAddresses { get; set; }
        public IReadOnlyList<string> ResolvedEndpointAddresses { get; set; } = new string[0];
        public bool EndpointResolvesToThisPc { get; set; }
        public bool Ready
        {
            get
            {
                return Tls != null
                    && Tls.Ready
                    && AllowedRemoteAddresses.Count > 0
                    && EndpointResolvesToThisPc;
            }
        }
    }
}
