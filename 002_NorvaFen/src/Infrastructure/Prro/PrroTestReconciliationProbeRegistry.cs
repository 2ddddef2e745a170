/*
 * Defines the reconciliation probe's placeholder, the fixed names of the lastChk and statusRro
 * service calls, and a registry. Its default factory is
 * DpsTestGrpcReconciliationProbeFactory.CreateDefault, not the placeholder. GetSnapshot builds a
 * fresh probe through Create and copies its descriptive properties. The snapshot's CanExecute
 * requires configuration, a verified TEST-only boundary and the documented endpoint together.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Reports unconfigured with an unverified boundary, and ProbeAsync throws synchronously
    /// instead of returning a faulted task.
    /// </summary>
    public sealed class UnconfiguredPrroTestReconciliationProbe : IPrroTestReconciliationProbe
    {
        public bool IsConfigured { get { return false; } }
        public bool IsTestOnlyBoundaryVerified { get { return false; } }
        public string AdapterId { get { return "UNCONFIGURED"; } }
        public string EndpointDisplay { get { return "cabinet.tax.gov.ua:9443 (adapter not wired)"; } }

        public string ConfigurationMessage
        {
            get
            {
                return "v0.29 TEST gRPC transport is available, but no KEP query crypto provider is configured; no DPS call can start.";
            }
        }

        public System.Threading.Tasks.Task<PrroTestReconciliationProbeResult> ProbeAsync(PrroTestReconciliationProbeRequest request, System.Threading.CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("TEST reconciliation probe is not configured. Transport boundary was not crossed.");
        }
    }

    public static class PrroTestReconciliationProbeContract
    {
        public const string TestEndpointAuthority = "cabinet.tax.gov.ua:9443";
        public const string ServiceName = "com.programika.rro.ws.chk.ChkIncomeService";
        public const string LastChkMethod = "lastChk";
        public const string StatusRroMethod = "statusRro";
        public const string RequestType = "CheckRequest";
        public const string LastChkResponseType = "CheckResponse";
        public const string StatusRroResponseType = "StatusResponse";
        /// <summary>
        /// The probe policy stamps this value into its evidence and its fingerprint, so changing it
        /// changes every EvidenceSha256.
        /// </summary>
        public const string ProbeKind = "lastChk+statusRro";

        public static bool IsDocumentedTestEndpoint(string endpointDisplay)
        {
            if (string.IsNullOrWhiteSpace(endpointDisplay)) return false;
            string normalized = endpointDisplay.Trim().TrimEnd('/');
            return string.Equals(normalized, TestEndpointAuthority, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "https://" + TestEndpointAuthority, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class PrroTestReconciliationProbeRegistrySnapshot
    {
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public string AdapterId { get; set; }
        public string EndpointDisplay { get; set; }
        public string ConfigurationMessage { get; set; }

        /// <summary>
        /// All three conditions must hold. The placeholder probe fails on the first two, whatever
        /// endpoint text it shows.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                return IsConfigured
                    && IsTestOnlyBoundaryVerified
                    && PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint(EndpointDisplay);
            }
        }
    }

    public static class PrroTestReconciliationProbeRegistry
    {
        private static readonly object Sync = new object();
        private static Func<IPrroTestReconciliationProbe> _factory = delegate { return DpsTestGrpcReconciliationProbeFactory.CreateDefault(); };

        public static void Register(Func<IPrroTestReconciliationProbe> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (Sync) _factory = factory;
        }

        public static IPrroTestReconciliationProbe Create()
        {
            Func<IPrroTestReconciliationProbe> f;
            // The delegate is read under the lock and called outside it. A null factory result
            // falls back to the placeholder.
            lock (Sync) f = _factory;
            return f() ?? new UnconfiguredPrroTestReconciliationProbe();
        }

        public static PrroTestReconciliationProbeRegistrySnapshot GetSnapshot()
        {
            // Runs the registered factory on each call, so whatever that factory does at
            // construction happens for every snapshot.
            IPrroTestReconciliationProbe probe = Create();
            return new PrroTestReconciliationProbeRegistrySnapshot
            {
                IsConfigured = probe.IsConfigured,
                IsTestOnlyBoundaryVerified = probe.IsTestOnlyBoundaryVerified,
                AdapterId = probe.AdapterId,
                EndpointDisplay = probe.EndpointDisplay,
                ConfigurationMessage = probe.ConfigurationMessage
            };
        }

        /// <summary>
        /// Unlike the other registries, this reset restores the gRPC default factory rather than
        /// the placeholder.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Sync) _factory = delegate { return DpsTestGrpcReconciliationProbeFactory.CreateDefault(); };
        }
    }
}
