using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Accounting.Data;
using NorvaFen.Stubs.AccountingRelay;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The link between the shop and the accounting program: same-PC discovery and import, the
    /// LAN/VPN Gateway pulled with paired credentials, and the encrypted Internet relay.
    /// </summary>
    /// <summary>The link tests set process-wide data roots, so they run alone.</summary>
    [CollectionDefinition("Link", DisableParallelization = true)]
    public class LinkCollection { }

    [Collection("Link")]
    public class LinkTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "NorvaFen-LinkTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousAccountingRoot = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");

        public LinkTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", Path.Combine(_root, "Accounting"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", _previousAccountingRoot);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// The accounting program's own v4.0.3 checks: manifest paths and loopback endpoint,
        /// DPAPI identity and RSA key, relay envelope tampering, pairing preview and link password.
        /// </summary>
        [Fact]
        public void AccountingSideLinkSelfTestPasses()
        {
            AccountingDataV403SelfTest.Run();
        }

        /// <summary>
        /// The accounting side of Internet pairing against the relay: a code is used once, a
        /// redeemed grant reads nothing until activated, and a revoked grant is refused.
        /// </summary>
        [Fact]
        public void InternetPairingUsesTheCodeOnceAndOnlyAnActiveGrantReadsTheRelay()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            using (var relay = new AccountingRelayServer(prefix))
            {
                relay.Start();
                // The shop's side, as its pairing client calls the relay with its device token.
                var shop = new WebClient { Encoding = Encoding.UTF8 };
                shop.Headers["Authorization"] = "Bearer " + new string('d', 48);
                shop.Headers["X-NorvaFen-Device-Id"] = Guid.NewGuid().ToString("D");
                shop.Headers["Content-Type"] = "application/json";
                var issued = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(shop.UploadString(prefix + "api/v1/accounting/pairing/codes",
                    "{\"sourceInstallationId\":\"" + Guid.NewGuid() + "\",\"storeGlobalId\":\"" + Guid.NewGuid() + "\",\"gatewayInstanceId\":\"" + Guid.NewGuid() + "\",\"storeName\":\"Магазин\"}"));
                string code = (string)issued["code"];

                var pairing = new NorvafenAccountingInternetPairingClient();
                NorvafenAccountingInternetPairingPreview preview = pairing.Preview(prefix, code);
                Assert.Equal("Магазин", preview.StoreName);
                NorvafenAccountingInternetGrantInfo grant = pairing.RedeemVerified(prefix, code, preview);
                Assert.Throws<InvalidOperationException>(() => pairing.Preview(prefix, code));
                var reader = new NorvafenAccountingInternetRelayClient();
                Assert.Throws<InvalidOperationException>(() => reader.ReadNext(grant.GrantId, 0));
                Assert.True(pairing.Activate(grant.GrantId).ActivationConfirmed);
                Assert.Null(reader.ReadNext(grant.GrantId, 0));

                shop.Headers["Content-Type"] = "application/json";
                shop.UploadString(prefix + "api/v1/accounting/pairing/grants/" + grant.GrantId + "/revoke", "{}");
                Assert.False(pairing.Verify(grant.GrantId).RelayReady);
                Assert.Throws<InvalidOperationException>(() => reader.ReadNext(grant.GrantId, 0));
            }
        }
    }
}
