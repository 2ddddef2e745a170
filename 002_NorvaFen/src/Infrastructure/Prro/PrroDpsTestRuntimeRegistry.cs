/*
 * Holds the process-wide factory that produces the DPS test execution runtime, plus a placeholder
 * runtime that refuses every operation. Register swaps the factory under a lock, and Create reads
 * it under the same lock but invokes it outside. When nothing has been registered, or the factory
 * returns null, Create yields the unconfigured runtime, so callers always get a non-null runtime.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class UnconfiguredPrroDpsTestExecutionRuntime : IPrroDpsTestExecutionRuntime
    {
        public bool IsConfigured => false;
        public string ConfigurationMessage => "DPS TEST runtime не налаштований. Потрібні TEST-only gRPC transport + перевірений KEP signer + service XML factory.";
        public string SignerPublicKeyId => string.Empty;

        private static InvalidOperationException Missing()
            => new InvalidOperationException("DPS TEST runtime не налаштований.");

        /// <summary>
        /// Expression-bodied throw: the exception is raised at the call rather than returned as a
        /// faulted task. The same holds for each operation below.
        /// </summary>
        public System.Threading.Tasks.Task<NorvaFen.Models.PrroDpsStatusResponse> GetStatusAsync(long fiscalProfileId, string fiscalNumber, System.Threading.CancellationToken cancellationToken)
            => throw Missing();

        public System.Threading.Tasks.Task<NorvaFen.Models.PrroDpsRroInfoResponse> GetInfoAsync(long fiscalProfileId, string fiscalNumber, System.Threading.CancellationToken cancellationToken)
            => throw Missing();

        public System.Threading.Tasks.Task<NorvaFen.Models.PrroDpsCheckResponse> GetLastCheckAsync(long fiscalProfileId, string fiscalNumber, System.Threading.CancellationToken cancellationToken)
            => throw Missing();

        public System.Threading.Tasks.Task<NorvaFen.Models.PrroPingResult> PingAsync(long fiscalProfileId, string fiscalNumber, System.Threading.CancellationToken cancellationToken)
            => throw Missing();

        public System.Threading.Tasks.Task<NorvaFen.Models.PrroShiftActionResult> OpenShiftAsync(long fiscalProfileId, string fiscalNumber, System.Threading.CancellationToken cancellationToken)
            => throw Missing();
    }

    /// <summary>
    /// Single wire-up point for the actual transport/signer/document factory.
    /// </summary>
    public static class PrroDpsTestRuntimeRegistry
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Defaults to the unconfigured runtime until Register is called.
        /// </summary>
        private static Func<IPrroDpsTestExecutionRuntime> _factory = () => new UnconfiguredPrroDpsTestExecutionRuntime();

        public static void Register(Func<IPrroDpsTestExecutionRuntime> factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            lock (Sync) _factory = factory;
        }

        public static void Register(
            IPrroDpsTransport transport,
            IPrroKepSigner signer,
            IPrroServiceDocumentFactory documents)
        {
            if (transport == null) throw new ArgumentNullException(nameof(transport));
            if (signer == null) throw new ArgumentNullException(nameof(signer));
            if (documents == null) throw new ArgumentNullException(nameof(documents));

            // The closure captures these exact instances, so every Create call builds a new
            // runtime sharing the same transport, signer and document factory.
            Register(() => new PrroDpsTestExecutionRuntime(transport, signer, documents));
        }

        public static IPrroDpsTestExecutionRuntime Create()
        {
            Func<IPrroDpsTestExecutionRuntime> factory;
            // Only the read of the factory is locked. The factory itself runs outside the lock and
            // can run concurrently with Register or with other Create calls.
            lock (Sync) factory = _factory;
            // A null result from a registered factory falls back to the unconfigured runtime.
            return factory() ?? new UnconfiguredPrroDpsTestExecutionRuntime();
        }

        /// <summary>Test-only helper; production code should not reset registrations.</summary>
        public static void ResetForTests()
        {
            // Restores the default placeholder factory, discarding any registration.
            lock (Sync) _factory = () => new UnconfiguredPrroDpsTestExecutionRuntime();
        }
    }
}
