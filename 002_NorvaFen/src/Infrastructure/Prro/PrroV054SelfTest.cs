/*
 * Tests the schema bundle fingerprint. Bundle builds the same one-file fixture each time and
 * varies only that file's hash, 'a' or 'b' repeated 64 times. Computing the fingerprint twice for
 * one input must give equal strings that the transport handoff policy accepts as SHA-256, and
 * changing the file hash must change the fingerprint.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV054SelfTest
    {
        public static void Run()
        {
            BundleFingerprintDeterministic();
            BundleFingerprintChangesOnFileHash();
            ValidatorWritesBundleFingerprintContract();
        }

        static void BundleFingerprintDeterministic()
        {
            var a = PrroNativeSchemaBundleFingerprint.Compute(Bundle(false));
            var b = PrroNativeSchemaBundleFingerprint.Compute(Bundle(false));
            // The == comparison is by string value, so equality needs identical text, including
            // the letter case of any hex digits.
            Require(a == b && PrroTransportHandoffPolicy.IsSha256(a), "Schema bundle fingerprint is not deterministic SHA-256.");
        }

        static void BundleFingerprintChangesOnFileHash()
        {
            var a = PrroNativeSchemaBundleFingerprint.Compute(Bundle(true));
            var b = PrroNativeSchemaBundleFingerprint.Compute(Bundle(false));
            Require(a != b, "Changed XSD file hash did not change bundle fingerprint.");
        }

        static void ValidatorWritesBundleFingerprintContract()
        {
            // Repeats the format check separately, so a fingerprint unfit for signing evidence
            // fails with its own message.
            Require(PrroTransportHandoffPolicy.IsSha256(PrroNativeSchemaBundleFingerprint.Compute(Bundle(false))), "Signing evidence schema fingerprint contract invalid.");
        }

        static PrroNativeSchemaBundle Bundle(bool changed)
        {
            return new PrroNativeSchemaBundle { Family = "FiscalCheck", BundleId = "fixture", RootDirectory = "C:\\xsd",
                RootSchemaRelativePath = "root.xsd", OfficialApiVersion = "08.08.2025",
                OfficialLandingUrl = "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/",
                OfficialPackageUrl = "https://tax.gov.ua/data/files/523170.zip", SourceNote = "fixture",
                Files = new List<PrroNativeSchemaBundleFile> { new PrroNativeSchemaBundleFile { RelativePath = "root.xsd", Sha256 = new string(changed ? 'b' : 'a', 64) } } };
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
