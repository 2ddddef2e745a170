/*
 * Runs PrroRoutingManagementService.EvaluateHealth on hand-built legal entities, fiscal profiles
 * and queue summaries, and throws InvalidOperationException at the first expectation that does not
 * hold. Each scenario builds its own store-1 inputs, and the scenarios share no objects. The first
 * scenario is a clean setup: eight profiles, one default and no duplicates, where all eight must
 * count as operational. The other scenarios each add a problem: a shared fiscal number, a shared
 * provider config key, no default profile, or nonzero Sending, NeedsReview or Error counts. Each
 * of those must make the report not ready and carry a specific issue code.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV05SelfTest
    {
        /// <summary>
        /// Require throws at the first failed check, so any scenario after a failing one does not
        /// run at all.
        /// </summary>
        public static void Run()
        {
            TestUnlimitedProfilesAndHealthySnapshot();
            TestDuplicateFiscalNumberIsRejectedByPreflight();
            TestDuplicateConfigKeyIsRejectedByPreflight();
            TestMissingDefaultIsRejectedByPreflight();
            TestSendingAndNeedsReviewBlockReadiness();
            TestErrorQueueBlocksReadiness();
        }

        private static void TestUnlimitedProfilesAndHealthySnapshot()
        {
            var legalEntities = new List<LegalEntityRecord>();
            var profiles = new List<FiscalProfile>();

            // Builds eight entity/profile pairs with ids 1 to 8, and profile i points at entity i.
            // Names, config keys ("cfg-" + i) and fiscal numbers ("FN-" + i) all differ, and only
            // i == 1 is the default. The result has exactly one default and no duplicate values.
            for (var i = 1; i <= 8; i++)
            {
                legalEntities.Add(new LegalEntityRecord
                {
                    Id = i,
                    StoreId = 1,
                    Name = "FOP " + i,
                    IsActive = true
                });

                profiles.Add(new FiscalProfile
                {
                    Id = i,
                    StoreId = 1,
                    LegalEntityId = i,
                    LegalEntityName = "FOP " + i,
                    Name = "PRRO " + i,
                    ProviderType = "NorvaFenPRRO",
                    ProviderConfigKey = "cfg-" + i,
                    FiscalNumber = "FN-" + i,
                    IsEnabled = true,
                    IsDefault = i == 1,
                    LegalEntityIsActive = true
                });
            }

            // Store id 1 matches every record's StoreId. No assignment rows are given, and the
            // queue summary keeps all of its counts at their initial values.
            var report = PrroRoutingManagementService.EvaluateHealth(
                1,
                legalEntities,
                profiles,
                new List<PrroRoutingAssignmentRow>(),
                new PrroRoutingQueueSummary());

            Require(report.IsReady, "eight native PRRO profiles must not be artificially limited");
            // Every profile here is enabled and has an active entity, so a count other than 8
            // means a profile was excluded.
            Require(report.OperationalNativeProfiles == 8, "expected eight operational native profiles");
        }

        private static void TestDuplicateFiscalNumberIsRejectedByPreflight()
        {
            var entities = new[]
            {
                new LegalEntityRecord { Id = 1, StoreId = 1, Name = "FOP", IsActive = true }
            };

            // Both profiles share FN-X but get different config keys from Profile (cfg-1 and
            // cfg-2), so the fiscal number is the only duplicate present.
            var profiles = new[]
            {
                Profile(1, "A", "FN-X", isDefault: true),
                Profile(2, "B", "FN-X", isDefault: false)
            };

            var report = PrroRoutingManagementService.EvaluateHealth(1, entities, profiles, null, new PrroRoutingQueueSummary());

            // IsReady alone would also be false for unrelated issues, so the exact issue code is
            // checked as well. This pins the failure to the duplicate fiscal number.
            Require(!report.IsReady && System.Linq.Enumerable.Any(report.Issues, x => x.Code == "DUPLICATE_FN"),
                "duplicate fiscal number must fail preflight");
        }

        private static void TestDuplicateConfigKeyIsRejectedByPreflight()
        {
            var entities = new[]
            {
                new LegalEntityRecord { Id = 1, StoreId = 1, Name = "FOP", IsActive = true }
            };

            var profiles = new[]
            {
                Profile(1, "A", "FN-A", isDefault: true),
                Profile(2, "B", "FN-B", isDefault: false)
            };

            // Profile builds keys from ids (cfg-1 and cfg-2). Copying the first key onto the
            // second makes both cfg-1, while the fiscal numbers stay distinct.
            profiles[1].ProviderConfigKey = profiles[0].ProviderConfigKey;

            var report = PrroRoutingManagementService.EvaluateHealth(1, entities, profiles, null, new PrroRoutingQueueSummary());

            Require(!report.IsReady && System.Linq.Enumerable.Any(report.Issues, x => x.Code == "DUPLICATE_CONFIG_KEY"),
                "duplicate provider config key must fail preflight");
        }

        private static void TestMissingDefaultIsRejectedByPreflight()
        {
            var entities = new[]
            {
                new LegalEntityRecord { Id = 1, StoreId = 1, Name = "FOP", IsActive = true }
            };

            // The only profile has isDefault false and there are no duplicates, so the missing
            // default is the only problem present.
            var profiles = new[]
            {
                Profile(1, "A", "FN-A", isDefault: false)
            };

            var report = PrroRoutingManagementService.EvaluateHealth(1, entities, profiles, null, new PrroRoutingQueueSummary());

            Require(!report.IsReady && System.Linq.Enumerable.Any(report.Issues, x => x.Code == "NO_DEFAULT"),
                "missing default profile must fail preflight");
        }

        private static void TestSendingAndNeedsReviewBlockReadiness()
        {
            var entities = new[]
            {
                new LegalEntityRecord { Id = 1, StoreId = 1, Name = "FOP", IsActive = true }
            };

            var profiles = new[]
            {
                Profile(1, "A", "FN-A", isDefault: true)
            };

            // Both uncertain counts are set to 1 at once. The checks below need a separate issue
            // code for each, so one issue cannot stand in for the other.
            var report = PrroRoutingManagementService.EvaluateHealth(
                1,
                entities,
                profiles,
                null,
                new PrroRoutingQueueSummary { Sending = 1, NeedsReview = 1 });

            Require(!report.IsReady, "uncertain delivery states must fail preflight");
            Require(System.Linq.Enumerable.Any(report.Issues, x => x.Code == "SENDING"), "Sending issue missing");
            Require(System.Linq.Enumerable.Any(report.Issues, x => x.Code == "NEEDS_REVIEW"), "NeedsReview issue missing");
        }


        private static void TestErrorQueueBlocksReadiness()
        {
            var entities = new[]
            {
                new LegalEntityRecord { Id = 1, StoreId = 1, Name = "FOP", IsActive = true }
            };

            var profiles = new[]
            {
                Profile(1, "A", "FN-A", isDefault: true)
            };

            // Only the Error count is set and the profile setup is otherwise ready, so any loss of
            // readiness has to come from the queue summary.
            var report = PrroRoutingManagementService.EvaluateHealth(
                1,
                entities,
                profiles,
                null,
                new PrroRoutingQueueSummary { Error = 1 });

            Require(!report.IsReady && System.Linq.Enumerable.Any(report.Issues, x => x.Code == "QUEUE_ERRORS"),
                "Error queue must block local readiness");
        }

        /// <summary>
        /// Every profile made here belongs to store 1 and entity 1, is enabled and has an active
        /// entity. Its config key is "cfg-" + id, so different ids give different keys unless a
        /// test overwrites one.
        /// </summary>
        private static FiscalProfile Profile(long id, string name, string fiscalNumber, bool isDefault)
        {
            return new FiscalProfile
            {
                Id = id,
                StoreId = 1,
                LegalEntityId = 1,
                LegalEntityName = "FOP",
                Name = name,
                ProviderType = "NorvaFenPRRO",
                ProviderConfigKey = "cfg-" + id,
                FiscalNumber = fiscalNumber,
                IsEnabled = true,
                IsDefault = isDefault,
                LegalEntityIsActive = true
            };
        }

        /// <summary>
        /// Throwing instead of returning false stops Run at once and passes the caller a message
        /// prefixed with the v0.5 label.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException("PRRO v0.5 self-test failed: " + message);
            }
        }
    }
}
