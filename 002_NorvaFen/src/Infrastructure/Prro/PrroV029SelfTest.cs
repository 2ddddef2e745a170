/*
 * Checks the gRPC reconciliation adapter's building blocks without any network traffic. It
 * confirms the endpoint gate accepts the test authority and rejects a production host. It also
 * round-trips CheckResponse and StatusResponse through the protobuf codec and confirms
 * CheckRequest encoding byte for byte. With the crypto provider registry reset, the default
 * factory must yield a present but unconfigured adapter, while one built directly with FakeCrypto
 * must report ready. Reflection confirms the adapter's public method names contain no sendChk or
 * delLastChk. Byte buffers are zeroed and the registry reset before returning.
 */
namespace NorvaFen.Infrastructure.Prro;

using System;
using System.Linq;
using NorvaFen.Models;

/// <summary>
/// Deterministic tests: concrete DPS TEST gRPC read-only adapter, protobuf codec,
/// registry production wiring, and fail-closed authority. No network is performed.
/// </summary>
public static class PrroV029SelfTest
{
    public static void Run()
    {
        Require(PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint("cabinet.tax.gov.ua:9443"), "TEST endpoint rejected.");
        Require(!PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint("prro.tax.gov.ua:443"), "Production endpoint passed TEST gate.");

        var checkEnvelope = DpsGrpcProtoCodec.EncodeCheckRequest(new byte[] { 1, 2, 3 });
        // Expected bytes follow protobuf wire format: tag 0x1A is (3 << 3) | 2, field 3 as a
        // length-delimited value, followed by length 3 and the three payload bytes.
        Require(checkEnvelope.SequenceEqual(new byte[] { 0x1A, 0x03, 1, 2, 3 }), "CheckRequest protobuf field #3 encoding mismatch.");
        // Negative status values and non-empty byte fields are used so the round trip shows signs,
        // byte payloads and strings all survive encode and decode.
        var checkResponse = DpsGrpcProtoCodec.EncodeCheckResponseForTest("dps-17", -3, new byte[] { 7 }, new byte[] { 8, 9 }, "save");
        var decodedCheck = DpsGrpcProtoCodec.DecodeCheckResponse(checkResponse);
        Require(decodedCheck.Id == "dps-17" && decodedCheck.Status == -3 && decodedCheck.IdSign.SequenceEqual(new byte[] { 7 }) && decodedCheck.DataSign.SequenceEqual(new byte[] { 8, 9 }) && decodedCheck.ErrorMessage == "save", "CheckResponse codec mismatch.");
        var statusResponse = DpsGrpcProtoCodec.EncodeStatusResponseForTest(true, true, "SERIAL", -14, "signer");
        var decodedStatus = DpsGrpcProtoCodec.DecodeStatusResponse(statusResponse);
        Require(decodedStatus.OpenShift && decodedStatus.Online && decodedStatus.LastSigner == "SERIAL" && decodedStatus.Status == -14 && decodedStatus.ErrorMessage == "signer", "StatusResponse codec mismatch.");

        // With the crypto provider registry reset, CreateDefault has no provider, which is why its
        // adapter id must carry the UNCONFIGURED-KEP marker.
        PrroTestQueryCryptoProviderRegistry.ResetForTests();
        var production = DpsTestGrpcReconciliationProbeFactory.CreateDefault();
        Require(!production.IsConfigured && production.AdapterId.Contains("DPS-GRPC-TEST-v0.29/UNCONFIGURED-KEP"), "Default v0.29 adapter must be present but fail-closed without KEP.");
        Require(production.IsTestOnlyBoundaryVerified && production.EndpointDisplay == "cabinet.tax.gov.ua:9443", "Default v0.29 adapter did not retain TEST-only boundary.");
        // Built directly with the always-configured FakeCrypto, bypassing the registry, so
        // readiness here does not depend on registered state.
        var concrete = new DpsTestGrpcReconciliationProbe(new FakeCrypto(), 12);
        Require(concrete.IsConfigured && concrete.IsTestOnlyBoundaryVerified, "Concrete TEST gRPC adapter readiness mismatch.");
        Require(concrete.EndpointDisplay == "cabinet.tax.gov.ua:9443", "Concrete adapter endpoint is not hard-coded TEST authority.");
        Require(concrete.AdapterId.Contains("DPS-GRPC-TEST-v0.29"), "Concrete adapter version marker missing.");
        // GetMethods lists public methods, including inherited ones; each name is searched
        // case-insensitively for either mutation call name as a substring.
        Require(!typeof(DpsTestGrpcReconciliationProbe).GetMethods().Select(x => x.Name).ToArray().Any(x => x.IndexOf("sendChk", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("delLastChk", StringComparison.OrdinalIgnoreCase) >= 0), "v0.29 read-only adapter unexpectedly exposes a fiscal mutation method.");
        // The decoded signatures and encoded buffers are cleared once the asserts are done, so the
        // test bytes do not stay in memory.
        PrroTestCheckRequestMaterial.Zero(decodedCheck.IdSign);
        PrroTestCheckRequestMaterial.Zero(decodedCheck.DataSign);
        PrroTestCheckRequestMaterial.Zero(checkEnvelope);
        PrroTestCheckRequestMaterial.Zero(checkResponse);
        PrroTestCheckRequestMaterial.Zero(statusResponse);
        // Clears the crypto provider registry again so later code starts from the unconfigured
        // default.
        PrroTestQueryCryptoProviderRegistry.ResetForTests();
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Always reports configured and returns fixed material and an inspection already marked
    /// verified, with chain proof and a hash of 64 'a' characters.
    /// </summary>
    private sealed class FakeCrypto : IPrroTestQueryCryptoProvider
    {
        public bool IsConfigured => true;
        public string ProviderId => "SELFTEST-KEP";
        public string ConfigurationMessage => "selftest";
        public System.Threading.Tasks.Task<PrroTestCheckRequestMaterial> CreateCheckRequestMaterialAsync(long fiscalProfileId, System.Threading.CancellationToken cancellationToken)
            => System.Threading.Tasks.Task.FromResult(new PrroTestCheckRequestMaterial { ProviderId = ProviderId, RroFnSign = new byte[] { 1 } });
        public System.Threading.Tasks.Task<PrroTestLastChkInspection> VerifyAndInspectLastChkAsync(long fiscalProfileId, byte[] dataSign, string expectedPreviousXmlSha256, System.Threading.CancellationToken cancellationToken)
            => System.Threading.Tasks.Task.FromResult(new PrroTestLastChkInspection { SignatureVerified = true, LocalNumber = 1, XmlSha256 = new string('a', 64), ChainProofVerified = true });
    }
}
