/*
 * Checks the local KEP backend path with a hash-only fixture backend and never contacts the
 * service. Run executes six checks in order and blocks on the async ones. They cover the
 * unconfigured default provider, zeroing of request material on Dispose, and
 * BackendPrroTestQueryCryptoProvider with the fail-closed inspector and with a fixture inspector.
 * They also check rejection of a one-bit-tampered container and rejection of DTD/XXE XML by
 * PrroSecureXmlGuard. FixtureBackend builds a "signed container" as content followed by its
 * 32-byte SHA-256 hash and verifies by recomputing that hash, so the tests can produce valid and
 * tampered inputs deterministically.
 */
namespace NorvaFen.Infrastructure.Prro;

using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

/// <summary>
/// Deterministic v0.30 tests for local KEP backend integration. These tests never contact
/// DPS and the fixture backend is deliberately non-KEP; production remains fail-closed until
/// an actual qualified signing/verification implementation is registered.
/// </summary>
public static class PrroV030SelfTest
{
    /// <summary>
    /// Async checks are waited on synchronously because Run itself is synchronous; an exception
    /// from any check stops the remaining ones.
    /// </summary>
    public static void Run()
    {
        TestFailClosedDefault();
        TestEphemeralZeroing();
        TestBackendProviderContract().GetAwaiter().GetResult();
        TestSchemaAwareInspectorSeam().GetAwaiter().GetResult();
        TestTamperedContainerRejected().GetAwaiter().GetResult();
        TestXmlXxeBlocked();
    }

    private static void TestFailClosedDefault()
    {
        // Reset comes first so an earlier registration cannot make the default look configured.
        PrroTestQueryCryptoProviderRegistry.ResetForTests();
        Require(!PrroTestQueryCryptoProviderRegistry.Create().IsConfigured,
            "Default query crypto provider must remain UNCONFIGURED.");
    }

    private static void TestEphemeralZeroing()
    {
        var bytes = new byte[] { 1, 2, 3, 4 };
        var material = new PrroTestCheckRequestMaterial { RroFnSign = bytes };
        // Dispose must clear the caller's array in place: the check reads the same array object
        // that was assigned, not a copy.
        material.Dispose();
        for (var i = 0; i < bytes.Length; i++)
        {
            Require(bytes[i] == 0, "Ephemeral rro_fn_sign was not zeroed.");
        }
    }

    /// <summary>
    /// Combines the fixture backend with the fail-closed inspector: signature and hash must come
    /// through, while local number and chain proof must stay absent.
    /// </summary>
    private static async System.Threading.Tasks.Task TestBackendProviderContract()
    {
        // The XML has a fiscal-number attribute but nothing the fail-closed inspector treats as a
        // local number.
        var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><RQ V=\"1\"><DAT FN=\"4000000000\"/><MAC>abc</MAC></RQ>");
        var backend = new FixtureBackend(xml);
        var provider = new BackendPrroTestQueryCryptoProvider(backend, new FailClosedPrroLastChkXmlEvidenceInspector());
        Require(provider.IsConfigured, "Fixture KEP backend did not expose configured state.");

        byte[] materialCopy;
        using (var material = await provider.CreateCheckRequestMaterialAsync(17, System.Threading.CancellationToken.None).ConfigureAwait(false))
        {
            // For profile 17 the fixture signs the 13-byte text "FN-PROFILE:17" and appends a
            // 32-byte hash, giving 45 bytes; the check only requires 32 or more.
            Require(material.RroFnSign != null && material.RroFnSign.Length >= 32, "Fixture rro_fn_sign was not materialized.");
            // A copy is taken because the material is disposed at the end of the using block,
            // which clears its own array.
            materialCopy = (byte[])material.RroFnSign!.Clone();
        }
        // The copy is cleared by hand since Dispose does not reach it.
        for (var i = 0; i < materialCopy.Length; i++) materialCopy[i] = 0;

        // A valid container for the same XML, so verification must succeed and any missing
        // evidence must come from the inspector.
        var dataSign = backend.CreateFixtureContainer(xml);
        try
        {
            var inspection = await provider.VerifyAndInspectLastChkAsync(17, dataSign, new string('a', 64), System.Threading.CancellationToken.None).ConfigureAwait(false);
            Require(inspection.SignatureVerified, "Fixture signed container was not verified.");
            Require(PrroTransportHandoffPolicy.IsSha256(inspection.XmlSha256), "Verified XML SHA-256 was not produced.");
            Require(!inspection.LocalNumber.HasValue, "v0.30 must not guess local number from undocumented XML fields.");
            Require(!inspection.ChainProofVerified, "v0.30 fail-closed inspector incorrectly proved chain continuity.");
        }
        finally
        {
            // Runs even when an assert throws, so the container bytes are cleared on every path.
            PrroTestCheckRequestMaterial.Zero(dataSign);
        }
    }

    /// <summary>
    /// Same backend, but the inspector returns local number 321 and a chain proof. The provider
    /// must pass both through along with the verified signature.
    /// </summary>
    private static async System.Threading.Tasks.Task TestSchemaAwareInspectorSeam()
    {
        var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><RQ V=\"1\"><DAT FN=\"4000000000\"/><MAC>abc</MAC></RQ>");
        var backend = new FixtureBackend(xml);
        var inspector = new FixtureSchemaInspector(local: 321);
        var provider = new BackendPrroTestQueryCryptoProvider(backend, inspector);
        var dataSign = backend.CreateFixtureContainer(xml);
        try
        {
            var inspection = await provider.VerifyAndInspectLastChkAsync(17, dataSign, new string('b', 64), System.Threading.CancellationToken.None).ConfigureAwait(false);
            Require(inspection.SignatureVerified, "Schema-aware seam lost verified-signature state.");
            Require(inspection.LocalNumber == 321, "Schema-aware seam did not propagate local number.");
            Require(inspection.ChainProofVerified, "Schema-aware seam did not propagate chain proof.");
        }
        finally
        {
            PrroTestCheckRequestMaterial.Zero(dataSign);
        }
    }

    /// <summary>
    /// Flipping the low bit of the first content byte changes the SHA-256 of the content, so it no
    /// longer equals the trailing 32 bytes and verification must fail.
    /// </summary>
    private static async System.Threading.Tasks.Task TestTamperedContainerRejected()
    {
        var xml = Encoding.UTF8.GetBytes("<RQ/>");
        var backend = new FixtureBackend(xml);
        var provider = new BackendPrroTestQueryCryptoProvider(backend, new FailClosedPrroLastChkXmlEvidenceInspector());
        var dataSign = backend.CreateFixtureContainer(xml);
        dataSign[0] ^= 0x01;
        try
        {
            var inspection = await provider.VerifyAndInspectLastChkAsync(17, dataSign, new string('c', 64), System.Threading.CancellationToken.None).ConfigureAwait(false);
            Require(!inspection.SignatureVerified, "Tampered signed container was accepted.");
        }
        finally
        {
            PrroTestCheckRequestMaterial.Zero(dataSign);
        }
    }

    private static void TestXmlXxeBlocked()
    {
        // The document declares an external entity in a DTD and uses it in the body; the guard
        // must refuse it rather than resolve it.
        var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><!DOCTYPE x [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><x>&e;</x>");
        var blocked = false;
        // Either exception type counts as rejection; any other exception type leaves this method
        // and stops Run.
        try { PrroSecureXmlGuard.ValidateWellFormed(xml); }
        catch (XmlException) { blocked = true; }
        catch (InvalidOperationException) { blocked = true; }
        Require(blocked, "DTD/XXE XML was not rejected.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private sealed class FixtureSchemaInspector : IPrroLastChkXmlEvidenceInspector
    {
        private readonly int _local;
        public FixtureSchemaInspector(int local) { _local = local; }
        /// <summary>
        /// The well-formedness guard runs first, so malformed or DTD-bearing input throws before
        /// the fixed evidence is returned. The expected previous hash is ignored.
        /// </summary>
        public PrroLastChkXmlEvidence InspectVerifiedXml(byte[] xmlBytes, string? expectedPreviousXmlSha256)
        {
            PrroSecureXmlGuard.ValidateWellFormed(xmlBytes);
            return new PrroLastChkXmlEvidence { LocalNumber = _local, ChainProofVerified = true, Message = "selftest schema vector" };
        }
    }

    private sealed class FixtureBackend : IPrroKepQueryBackend
    {
        private readonly byte[] _xml;
        /// <summary>
        /// Keeps its own copy, so later changes to the caller's array do not alter the fixture's
        /// XML.
        /// </summary>
        public FixtureBackend(byte[] xml) { _xml = (byte[])xml.Clone(); }
        public bool IsConfigured => true;
        public bool IsLocalOnlySelfTestReady => true;
        public string BackendId => "LOCAL-FIXTURE-NOT-KEP";
        public string ConfigurationMessage => "Local deterministic self-test backend only.";
        public System.Threading.Tasks.Task<PrroKepSignedBlob> SignRroFiscalNumberAsync(long fiscalProfileId, System.Threading.CancellationToken cancellationToken)
        {
            // The signed content is just the profile text with its id; for 17 that is 13 ASCII
            // bytes, cleared once the container is built.
            var content = Encoding.ASCII.GetBytes("FN-PROFILE:" + fiscalProfileId);
            var signed = CreateFixtureContainer(content);
            PrroTestCheckRequestMaterial.Zero(content);
            return System.Threading.Tasks.Task.FromResult(new PrroKepSignedBlob { SignedBytes = signed, PublicKeyId = "fixture", AlgorithmDisplay = "SHA256 fixture only" });
        }
        public System.Threading.Tasks.Task<PrroKepVerifiedBlob> VerifyAndExtractAsync(long fiscalProfileId, byte[] signedContainer, System.Threading.CancellationToken cancellationToken)
        {
            // At least 33 bytes are required: one or more content bytes plus the 32-byte hash.
            // Shorter or null input is reported as unverified, not thrown.
            if (signedContainer == null || signedContainer.Length < 33)
                return System.Threading.Tasks.Task.FromResult(new PrroKepVerifiedBlob { SignatureVerified = false, Message = "fixture container too short" });
            var contentLength = signedContainer.Length - 32;
            var content = new byte[contentLength];
            Buffer.BlockCopy(signedContainer, 0, content, 0, contentLength);
            byte[] expected;
            using (var sha = SHA256.Create()) expected = sha.ComputeHash(content);
            var ok = true;
            // All 32 bytes are compared without an early exit, and the result is the AND of every
            // comparison.
            for (var i = 0; i < 32; i++) ok &= expected[i] == signedContainer[contentLength + i];
            // The recomputed hash is cleared on both paths. The content is cleared only on
            // mismatch, because on success it is handed back as ContentBytes.
            PrroTestCheckRequestMaterial.Zero(expected);
            if (!ok)
            {
                PrroTestCheckRequestMaterial.Zero(content);
                return System.Threading.Tasks.Task.FromResult(new PrroKepVerifiedBlob { SignatureVerified = false, Message = "fixture hash mismatch" });
            }
            return System.Threading.Tasks.Task.FromResult(new PrroKepVerifiedBlob
            {
                SignatureVerified = true,
                ContentBytes = content,
                PublicKeyId = "fixture",
                AlgorithmDisplay = "SHA256 fixture only",
                Message = "Local fixture verified; NOT a Ukrainian KEP signature."
            });
        }
        /// <summary>
        /// Builds the container layout that VerifyAndExtractAsync expects: content bytes, then the
        /// SHA-256 of that content. For the 5-byte "&lt;RQ/&gt;" the result is 37 bytes.
        /// </summary>
        public byte[] CreateFixtureContainer(byte[] content)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(content);
            var result = new byte[content.Length + hash.Length];
            Buffer.BlockCopy(content, 0, result, 0, content.Length);
            Buffer.BlockCopy(hash, 0, result, content.Length, hash.Length);
            PrroTestCheckRequestMaterial.Zero(hash);
            return result;
        }
    }
}
