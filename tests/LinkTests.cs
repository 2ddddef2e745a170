using System;
using System.IO;
using NorvaFen.Accounting.Data;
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
    }
}
