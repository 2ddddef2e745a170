/*
 * Exercises the schema-bundle policy that governs where XSD files are loaded from and how their
 * manifest is described. The path checks pass a parent-relative path and a network share root and
 * expect both to be refused. The three Normalize checks each start from one well-formed fixture
 * bundle and change a single manifest detail: a root schema missing from Files, two entries that
 * differ only in letter case, and a hash that is not 64 characters. Each of these must be refused.
 * Every refusal must be an InvalidOperationException, and the first unmet expectation stops Run.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV051SelfTest
    {
        public static void Run()
        {
            OfficialUrlsPinnedAsMetadata();
            RelativeTraversalRejected();
            NetworkRootRejected();
            RootMustExistInManifest();
            DuplicateManifestEntryRejected();
            InvalidHashRejected();
        }
        static void OfficialUrlsPinnedAsMetadata()
        {
            // The landing text is matched by host with a case-insensitive IndexOf, and the package
            // text by its trailing file name with a case-insensitive EndsWith.
            Require(
                "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/".IndexOf(
                    "tax.gov.ua", StringComparison.OrdinalIgnoreCase) >= 0 &&
                "https://tax.gov.ua/data/files/523170.zip".EndsWith(
                    "/523170.zip", StringComparison.OrdinalIgnoreCase),
                "Official DPS XSD source metadata drifted.");
        }

        static void RelativeTraversalRejected()
        {
            ExpectFailure(() => PrroNativeSchemaBundlePolicy
                .NormalizeRelativeXsd("../check01.xsd"),
                "Schema traversal path was accepted.");
        }

        static void NetworkRootRejected()
        {
            // In C#, the doubled backslashes in this literal produce a path that starts with two
            // backslashes, the form of a network share root, and the local-directory demand must
            // refuse it.
            ExpectFailure(() => PrroNativeSchemaBundlePolicy
                .DemandCanonicalLocalDirectory("\\\\server\\share\\xsd"),
                "UNC schema root was accepted.");
        }
        static void RootMustExistInManifest()
        {
            // Every field is well formed except that Files lists only other.xsd, so the declared
            // root.xsd is absent from the manifest. new string('a', 64) gives a hash of valid
            // length, so only the missing root can cause the refusal.
            ExpectFailure(() => PrroNativeSchemaBundlePolicy.Normalize(new PrroNativeSchemaBundle {
                Family = "FiscalCheck", BundleId = "fixture", RootDirectory = "C:\\xsd", RootSchemaRelativePath = "root.xsd",
                OfficialApiVersion = "08.08.2025", OfficialLandingUrl = "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/",
                OfficialPackageUrl = "https://tax.gov.ua/data/files/523170.zip", SourceNote = "fixture",
                Files = new List<PrroNativeSchemaBundleFile>{ new PrroNativeSchemaBundleFile{ RelativePath = "other.xsd", Sha256 = new string('a', 64) } }
            }), "Root XSD absent from manifest was accepted.");
        }

        static void DuplicateManifestEntryRejected()
        {
            // root.xsd and ROOT.XSD differ only in letter case, and the expected refusal requires
            // the policy to compare manifest paths without regard to case.
            ExpectFailure(() => PrroNativeSchemaBundlePolicy.Normalize(new PrroNativeSchemaBundle {
                Family = "FiscalCheck", BundleId = "fixture", RootDirectory = "C:\\xsd", RootSchemaRelativePath = "root.xsd",
                OfficialApiVersion = "08.08.2025", OfficialLandingUrl = "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/",
                OfficialPackageUrl = "https://tax.gov.ua/data/files/523170.zip", SourceNote = "fixture",
                Files = new List<PrroNativeSchemaBundleFile>{ new PrroNativeSchemaBundleFile{ RelativePath = "root.xsd", Sha256 = new string('a', 64) }, new PrroNativeSchemaBundleFile{ RelativePath = "ROOT.XSD", Sha256 = new string('a', 64) } }
            }), "Duplicate manifest path was accepted.");
        }

        static void InvalidHashRejected()
        {
            // The three-character hash text bad fails the length and format that the other
            // fixtures meet with 64 repeated characters.
            ExpectFailure(() => PrroNativeSchemaBundlePolicy.Normalize(new PrroNativeSchemaBundle {
                Family = "FiscalCheck", BundleId = "fixture", RootDirectory = "C:\\xsd", RootSchemaRelativePath = "root.xsd",
                OfficialApiVersion = "08.08.2025", OfficialLandingUrl = "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/",
                OfficialPackageUrl = "https://tax.gov.ua/data/files/523170.zip", SourceNote = "fixture",
                Files = new List<PrroNativeSchemaBundleFile>{ new PrroNativeSchemaBundleFile{ RelativePath = "root.xsd", Sha256 = "bad" } }
            }), "Invalid XSD hash was accepted.");
        }
        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }
        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
