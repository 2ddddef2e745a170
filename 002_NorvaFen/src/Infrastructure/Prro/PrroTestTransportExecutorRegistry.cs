/*
 * Provides a placeholder TEST Sale transport executor and a process-wide registry for the executor
 * factory, in the same swap-under-lock pattern as the other registries. Unlike the placeholder
 * providers, this one's operations return faulted tasks, so the InvalidOperationException appears
 * when the task is awaited. GetSnapshot creates an executor on each call and replaces null text
 * properties so the snapshot always has values.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>Fail-closed executor used until the concrete TEST Sale transport adapter is explicitly wired.</summary>
    public sealed class UnconfiguredPrroTestTransportExecutor : IPrroTestTransportExecutor
    {
        public bool IsConfigured { get { return false; } }
        public bool IsTestOnlyBoundaryVerified { get { return false; } }
        public string ExecutorId { get { return "UNCONFIGURED"; } }
        public string EndpointDisplay { get { return "No TEST transport executor"; } }
        public string ConfigurationMessage
        {
            get { return "Concrete DPS TEST Sale/Return executor is not registered. v0.26 remains fail-closed."; }
        }

        /// <summary>
        /// Task.FromException means calling PrepareAsync does not throw. Only awaiting or
        /// inspecting the task surfaces the configuration message.
        /// </summary>
        public System.Threading.Tasks.Task<PrroTestPreparedTransportRequest> PrepareAsync(PrroTestTransportExecutionContext context, System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromException<PrroTestPreparedTransportRequest>(
                new InvalidOperationException(this.ConfigurationMessage));
        }

        public System.Threading.Tasks.Task<PrroTestTransportResult> SendAsync(PrroTestPreparedTransportRequest request, System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromException<PrroTestTransportResult>(
                new InvalidOperationException(this.ConfigurationMessage));
        }
    }

    public static class PrroTestTransportExecutorRegistry
    {
        private static readonly object Sync = new object();
        private static Func<IPrroTestTransportExecutor> _factory = delegate { return new UnconfiguredPrroTestTransportExecutor(); };

        public static void Register(Func<IPrroTestTransportExecutor> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (Sync) _factory = factory;
        }

        public static IPrroTestTransportExecutor Create()
        {
            Func<IPrroTestTransportExecutor> f;
            lock (Sync) f = _factory;
            // A factory that returns null falls back to the placeholder.
            return f() ?? new UnconfiguredPrroTestTransportExecutor();
        }

        /// <summary>
        /// ExecutorId falls back to the runtime type's full name, then its simple name.
        /// EndpointDisplay and ConfigurationMessage fall back to empty strings.
        /// </summary>
        public static PrroTestTransportExecutorSnapshot GetSnapshot()
        {
            IPrroTestTransportExecutor executor = Create();
            return new PrroTestTransportExecutorSnapshot
            {
                IsConfigured = executor.IsConfigured,
                IsTestOnlyBoundaryVerified = executor.IsTestOnlyBoundaryVerified,
                ExecutorId = executor.ExecutorId ?? executor.GetType().FullName ?? executor.GetType().Name,
                EndpointDisplay = executor.EndpointDisplay ?? string.Empty,
                ConfigurationMessage = executor.ConfigurationMessage ?? string.Empty
            };
        }

        /// <summary>
        /// Restores the placeholder factory, so later Create calls fail closed again.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Sync) _factory = delegate { return new UnconfiguredPrroTestTransportExecutor(); };
        }
    }
}
