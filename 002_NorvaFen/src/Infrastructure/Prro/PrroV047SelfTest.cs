/*
 * Checks snapshots of the fiscal header profile. The identity SHA-256 must ignore capture time and
 * must change when a profile field such as the point address changes. A source with neither tax id
 * nor VAT number must be rejected. The header template made from a snapshot must leave local
 * number, document GUID, local time and previous hash at their defaults. The default profile
 * provider must report not configured and throw on Resolve. Run stops at the first
 * InvalidOperationException.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV047SelfTest
    {
        public static void Run()
        {
            SnapshotHashIsDeterministic();
            ProfileMutationChangesHash();
            MissingTaxIdentityRejected();
            HeaderTemplateContainsNoDynamicNumbering();
            UnconfiguredProviderFailsClosed();
        }

        static void SnapshotHashIsDeterministic()
        {
            // Same job id 11 and same source, captured one hour apart; equal hashes show the
            // capture time is kept out of the hashed identity.
            var first = PrroNativeHeaderProfileSnapshotPolicy.Create(11,
                Source(), new DateTime(2026, 8, 24, 16, 0, 0, DateTimeKind.Utc));
            var second = PrroNativeHeaderProfileSnapshotPolicy.Create(11,
                Source(), new DateTime(2026, 8, 24, 17, 0, 0, DateTimeKind.Utc));
            Require(first.IdentitySha256 == second.IdentitySha256,
                "Capture time changed fiscal identity SHA.");
        }

        static void ProfileMutationChangesHash()
        {
            // Only PointAddress differs between the two sources. Capture time uses the live clock,
            // which the previous check requires to stay out of the hash.
            var original = PrroNativeHeaderProfileSnapshotPolicy.Create(11, Source(), DateTime.UtcNow);
            var changed = Source();
            changed.PointAddress = "інша адреса";
            var mutated = PrroNativeHeaderProfileSnapshotPolicy.Create(11, changed, DateTime.UtcNow);
            Require(original.IdentitySha256 != mutated.IdentitySha256,
                "Changed fiscal profile identity kept the same SHA.");
        }

        static void MissingTaxIdentityRejected()
        {
            var source = Source();
            // Both taxpayer identifiers are cleared, so the source has neither.
            source.TaxId = null;
            source.VatNumber = null;
            ExpectFailure(() => PrroNativeHeaderProfileSnapshotPolicy.Create(11, source, DateTime.UtcNow),
                "Header snapshot without taxpayer identity was accepted.");
        }

        static void HeaderTemplateContainsNoDynamicNumbering()
        {
            // Local number and previous hash come from a reservation, and the GUID and time are
            // Bind arguments, so the template from a snapshot must leave all four at their
            // defaults.
            var template = PrroNativeHeaderProfileSnapshotPolicy.Create(11, Source(), DateTime.UtcNow)
                .ToHeaderTemplate();
            Require(template.LocalNumber == 0 &&
                template.DocumentUid == Guid.Empty &&
                template.DocumentLocalTime == default &&
                template.PreviousXmlSha256 == null,
                "Profile snapshot leaked/generated dynamic document sequencing.");
        }

        static void UnconfiguredProviderFailsClosed()
        {
            var provider = new UnconfiguredPrroNativeHeaderProfileProvider();
            Require(!provider.IsConfigured, "Default fiscal profile provider became configured.");
            ExpectFailure(() => provider.Resolve(7),
                "Unconfigured profile provider returned data.");
        }

        /// <summary>
        /// Returns a new instance on each call, so changing one field does not affect other tests.
        /// </summary>
        static PrroNativeHeaderProfileSource Source() => new()
        {
            FiscalProfileId = 7,
            FiscalNumber = "4000002411",
            TaxId = "1234567890",
            OrganizationName = "ФОП Тест",
            PointName = "Крамниця",
            PointAddress = "м. Київ",
            CashDeskNumber = 1,
            CashierName = "Касир",
            FormatVersion = "1",
            ProviderId = "fixture",
            Revision = "rev-1"
        };


        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
