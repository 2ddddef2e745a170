/*
 * Holds process-wide, swappable factories for the Sale/Return XML emitter and the regular
 * local-number rule, and both default to unverified implementations. Register and ResetForTests
 * swap a factory under a per-registry lock, and Create reads the current factory under the lock
 * and invokes it afterwards. The contract registry calls these registries and the runtime and
 * transport registries once each to fill a snapshot model, then hashes selected fields into a
 * fingerprint.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Every property is constant, and IsVerified is always false, so any consumer of this default
    /// rule sees it as unverified.
    /// </summary>
    public sealed class UnverifiedPrroRegularLocalNumberRule
        : IPrroRegularLocalNumberRule
    {
        public bool IsVerified { get { return false; } }
        public string ProtocolRevision { get { return "SZZD_RRO_2.1.7"; } }
        public string RuleId { get { return "UNVERIFIED"; } }
        public string VerificationMessage
        {
            get
            {
                return "Правило Check.local_number для звичайних Sale/Return не верифіковано "
                    + "за офіційним протоколом. Автоматичне призначення заборонено.";
            }
        }
    }

    public static class PrroSaleReturnXmlEmitterRegistry
    {
        static readonly object Sync = new object();
        static Func<IPrroSaleReturnXmlEmitter> _factory =
            () => new UnverifiedPrroSaleReturnXmlEmitter();

        public static void Register(Func<IPrroSaleReturnXmlEmitter> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            // The replacement affects every later Create call in the process until the next
            // Register or ResetForTests.
            lock (Sync) _factory = factory;
        }

        public static IPrroSaleReturnXmlEmitter Create()
        {
            Func<IPrroSaleReturnXmlEmitter> current;
            // The factory is read under the lock but invoked after release, so a slow factory does
            // not block Register. A null result falls back to the unverified emitter.
            lock (Sync) current = _factory;
            return current() ?? new UnverifiedPrroSaleReturnXmlEmitter();
        }

        public static void ResetForTests()
        {
            lock (Sync) _factory = () => new UnverifiedPrroSaleReturnXmlEmitter();
        }
    }

    public static class PrroRegularLocalNumberRuleRegistry
    {
        static readonly object Sync = new object();
        static Func<IPrroRegularLocalNumberRule> _factory =
            () => new UnverifiedPrroRegularLocalNumberRule();

        public static void Register(Func<IPrroRegularLocalNumberRule> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            lock (Sync) _factory = factory;
        }

        public static IPrroRegularLocalNumberRule Create()
        {
            Func<IPrroRegularLocalNumberRule> current;
            lock (Sync) current = _factory;
            // As with the emitter registry, a factory that returns null falls back to the
            // unverified rule.
            return current() ?? new UnverifiedPrroRegularLocalNumberRule();
        }

        public static void ResetForTests()
        {
            lock (Sync) _factory = () => new UnverifiedPrroRegularLocalNumberRule();
        }
    }

    public static class PrroProtocolContractRegistry
    {
        public const bool ProductionExecutionEnabled = false;

        /// <summary>
        /// Each read creates a new executor through its registry and is true only when the executor
        /// is non-null, configured and test-only verified.
        /// </summary>
        public static bool RemoteSaleReturnExecutionWired
        {
            get
            {
                var executor = PrroTestTransportExecutorRegistry.Create();
                return executor != null && executor.IsConfigured && executor.IsTestOnlyBoundaryVerified;
            }
        }

        /// <summary>
        /// Creates the runtime, emitter, rule and transport once each. The endpoint-bound interface
        /// is optional: without it, the boundary flag is false and a fixed display text is used.
        /// SignerConfigured requires a configured runtime and a non-blank key id.
        /// </summary>
        public static NorvaFen.Models.PrroProtocolContractSnapshot GetSnapshot()
        {
            var runtime = PrroDpsTestRuntimeRegistry.Create();
            var endpointRuntime = runtime as IPrroDpsTestEndpointBoundRuntime;
            var emitter = PrroSaleReturnXmlEmitterRegistry.Create();
            var localRule = PrroRegularLocalNumberRuleRegistry.Create();
            var transport = PrroTestTransportExecutorRegistry.Create();
            var required = "SZZD_RRO_2.1.7";
            var signer = runtime.SignerPublicKeyId ?? string.Empty;
            var value = new NorvaFen.Models.PrroProtocolContractSnapshot
            {
                RequiredProtocolRevision = required,
                RuntimeConfigured = runtime.IsConfigured,
                RuntimeTypeId = runtime.GetType().FullName ?? runtime.GetType().Name,
                RuntimeMessage = runtime.ConfigurationMessage ?? string.Empty,
                TestOnlyBoundaryVerified = endpointRuntime != null && endpointRuntime.IsTestOnlyBoundaryVerified,
                EndpointDisplay = endpointRuntime != null ? endpointRuntime.EndpointDisplay ?? "TEST-only boundary" : "Немає TEST-only marker",
                SignerConfigured = runtime.IsConfigured && !string.IsNullOrWhiteSpace(signer),
                SignerPublicKeyId = signer,
                XmlEmitterVerified = emitter.IsVerified,
                XmlEmitterId = emitter.GetType().FullName ?? emitter.GetType().Name,
                XmlEmitterProtocolRevision = emitter.ProtocolRevision ?? string.Empty,
                XmlEmitterMessage = emitter.IsVerified
                    ? "Sale/Return XML emitter позначений verified."
                    : "Sale/Return XML emitter не верифіковано.",
                RegularLocalNumberRuleVerified = localRule.IsVerified,
                LocalNumberProtocolRevision = localRule.ProtocolRevision ?? string.Empty,
                LocalNumberRuleId = localRule.RuleId ?? string.Empty,
                LocalNumberRuleMessage = localRule.VerificationMessage ?? string.Empty,
                TransportExecutorConfigured = transport.IsConfigured,
                TransportExecutorTestOnlyVerified = transport.IsTestOnlyBoundaryVerified,
                TransportExecutorId = transport.ExecutorId
                    ?? transport.GetType().FullName
                    ?? transport.GetType().Name,
                TransportExecutorEndpoint = transport.EndpointDisplay ?? string.Empty,
                TransportExecutorMessage = transport.ConfigurationMessage ?? string.Empty,
                RemoteSaleReturnExecutionWired =
                    transport.IsConfigured && transport.IsTestOnlyBoundaryVerified,
                ProductionExecutionEnabled = false
            };
            // The fingerprint is computed after every field is set. Message and display fields are
            // left out of the hash, so a text change alone does not change the fingerprint.
            value.ContractFingerprint = BuildFingerprint(value);
            return value;
        }

        /// <summary>
        /// IIT publishes only a TEST endpoint, not a production-side marker. The
        /// composition root must explicitly register its external TEST runtime
        /// against this boundary; the interfaces do not inherit from each other.
        /// </summary>
        public static bool IsTestOnlyRuntimeVerified(IPrroDpsTestExecutionRuntime runtime)
        {
            // This is true only when the runtime is non-null, also implements the endpoint-bound
            // interface, and reports its boundary as verified.
            var endpointRuntime = runtime as IPrroDpsTestEndpointBoundRuntime;
            return runtime != null && endpointRuntime != null && endpointRuntime.IsTestOnlyBoundaryVerified;
        }


        /// <summary>
        /// Joins the listed fields with "|", writing booleans as "1"/"0" and nulls as empty
        /// strings. It then hashes the UTF-8 bytes with SHA-256. The field order is part of the
        /// fingerprint, so reordering changes every result.
        /// </summary>
        private static string BuildFingerprint(NorvaFen.Models.PrroProtocolContractSnapshot value)
        {
            var raw = string.Join("|", new[]
            {
                value.RequiredProtocolRevision ?? string.Empty,
                value.RuntimeConfigured ? "1" : "0",
                value.RuntimeTypeId ?? string.Empty,
                value.TestOnlyBoundaryVerified ? "1" : "0",
                value.SignerConfigured ? "1" : "0",
                value.SignerPublicKeyId ?? string.Empty,
                value.XmlEmitterVerified ? "1" : "0",
                value.XmlEmitterId ?? string.Empty,
                value.XmlEmitterProtocolRevision ?? string.Empty,
                value.RegularLocalNumberRuleVerified ? "1" : "0",
                value.LocalNumberProtocolRevision ?? string.Empty,
                value.LocalNumberRuleId ?? string.Empty,
                value.TransportExecutorConfigured ? "1" : "0",
                value.TransportExecutorTestOnlyVerified ? "1" : "0",
                value.TransportExecutorId ?? string.Empty,
                value.TransportExecutorEndpoint ?? string.Empty,
                value.RemoteSaleReturnExecutionWired ? "1" : "0",
                value.ProductionExecutionEnabled ? "1" : "0"
            });
            // BitConverter gives hyphen-separated uppercase pairs; removing the hyphens and
            // lowercasing produces a 64-character lowercase hex string.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                    .Replace("-", string.Empty).ToLower(CultureInfo.InvariantCulture);
        }
    }
}
