/*
 * Provides a placeholder crypto provider that reports itself unconfigured, and a process-wide
 * registry holding the factory used to create providers. Register swaps the factory under a lock.
 * Create invokes the current factory on every call, falling back to the placeholder when the
 * factory returns null.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Its two operations throw InvalidOperationException directly instead of returning a faulted
    /// task, so the error surfaces at the call, before any await.
    /// </summary>
    public sealed class UnconfiguredPrroTestQueryCryptoProvider : IPrroTestQueryCryptoProvider
    {
        public bool IsConfigured { get { return false; } }
        public string ProviderId { get { return "UNCONFIGURED-KEP"; } }
        public string ConfigurationMessage
        {
            get { return "No approved KEP backend is wired for CheckRequest.rro_fn_sign / data_sign verification."; }
        }

        public System.Threading.Tasks.Task<PrroTestCheckRequestMaterial> CreateCheckRequestMaterialAsync(long fiscalProfileId, System.Threading.CancellationToken cancellationToken)
        {
            throw new InvalidOperationException(ConfigurationMessage);
        }

        public System.Threading.Tasks.Task<PrroTestLastChkInspection> VerifyAndInspectLastChkAsync(long fiscalProfileId, byte[] dataSign, string expectedPreviousXmlSha256, System.Threading.CancellationToken cancellationToken)
        {
            throw new InvalidOperationException(ConfigurationMessage);
        }
    }

    public static class PrroTestQueryCryptoProviderRegistry
    {
        private static readonly object Sync = new object();
        private static Func<IPrroTestQueryCryptoProvider> _factory = delegate { return new UnconfiguredPrroTestQueryCryptoProvider(); };

        public static void Register(Func<IPrroTestQueryCryptoProvider> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (Sync) _factory = factory;
        }

        public static IPrroTestQueryCryptoProvider Create()
        {
            Func<IPrroTestQueryCryptoProvider> f;
            // The delegate is read under the lock but invoked outside it, so a slow factory does
            // not block Register.
            lock (Sync) f = _factory;
            return f() ?? new UnconfiguredPrroTestQueryCryptoProvider();
        }

        /// <summary>
        /// Restores the placeholder factory and discards any registered one.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Sync) _factory = delegate { return new UnconfiguredPrroTestQueryCryptoProvider(); };
        }
    }
}
