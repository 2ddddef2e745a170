/*
 * Collects the separate Windows acceptance checks into one result with a pass flag and a list of
 * failure codes. It also holds the build version rule, a self-test of fixed versions and posting
 * handlers, and the list of workspace screen keys that exist.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingWindowsAcceptanceGateResult
    {
        public AccountingRuntimePreflightReport Preflight { get; set; }
        public AccountingDatabaseAcceptanceReport Database { get; set; }
        public AccountingSelfTestSuiteReport SelfTests { get; set; }
        public AccountingRuntimePayloadReport Payload { get; set; }
        public AccountingAcceptanceCleanupReport Cleanup { get; set; }
        public ReleaseCandidateDatabaseFingerprint Fingerprint { get; set; }
        public AccountingAcceptanceDeterminismReport Determinism { get; set; }
        public AccountingRecoverySnapshot Recovery { get; set; }
        public bool VersionMatchesCheckpoint { get; set; }

        /// <summary>
        /// Cleanup is left out here, so CorePassed can be true while Passed is false. The
        /// fingerprint is checked against the fixed checkpoint "0.402".
        /// </summary>
        public bool CorePassed
        {
            get
            {
                return Preflight != null && Preflight.Passed
                    && Database != null && Database.Passed
                    && SelfTests != null && SelfTests.Passed
                    && Payload != null && Payload.Passed
                    && AccountingAcceptanceDatabaseFingerprint.Passed(Fingerprint, "0.402")
                    && Determinism != null && Determinism.Passed
                    && Recovery != null && !Recovery.HasAttention
                    && VersionMatchesCheckpoint;
            }
        }

        public bool Passed { get { return CorePassed && Cleanup != null && Cleanup.Passed; } }

        /// <summary>
        /// Codes are added in a fixed order. Each required preflight item that failed gets its own
        /// "PREFLIGHT_&lt;code&gt;" entry, and a missing Preflight gives PREFLIGHT_MISSING instead.
        /// Every other check adds one code.
        /// </summary>
        public IList<string> FailureCodes()
        {
            List<string> failures = new List<string>();
            if (Preflight == null) failures.Add("PREFLIGHT_MISSING");
            else foreach (AccountingRuntimePreflightItem item in Preflight.Items)
                if (item != null && item.Required && !item.Passed) failures.Add("PREFLIGHT_" + (item.Code ?? "UNKNOWN"));
            if (Payload == null || !Payload.Passed) failures.Add("RUNTIME_PAYLOAD");
            if (Database == null || !Database.Passed) failures.Add("DATABASE");
            if (!AccountingAcceptanceDatabaseFingerprint.Passed(Fingerprint, "0.402")) failures.Add("DATABASE_FINGERPRINT");
            if (Determinism == null || !Determinism.Passed) failures.Add("DATABASE_DETERMINISM");
            if (!VersionMatchesCheckpoint) failures.Add("BUILD_IDENTITY");
            if (Recovery == null || Recovery.HasAttention) failures.Add("RECOVERY");
            if (SelfTests == null || !SelfTests.Passed) failures.Add("SELF_TESTS");
            if (Cleanup == null || !Cleanup.Passed) failures.Add("CLEANUP");
            return failures;
        }
    }

    public static class AccountingWindowsAcceptanceGate
    {
        public static bool VersionMatches(string preparedCheckpoint, string fileVersion)
        {
            if (string.IsNullOrWhiteSpace(preparedCheckpoint) || string.IsNullOrWhiteSpace(fileVersion)) return false;
            return fileVersion.StartsWith(preparedCheckpoint + ".", StringComparison.Ordinal);
        }
    }


    public static class AccountingDesktopV068SelfTest
    {
        /// <summary>
        /// Throws on the first check that fails. Two fixed version pairs must satisfy
        /// VersionMatches, and the default registry must resolve every key in ExpectedHandlerKeys.
        /// </summary>
        public static void Run()
        {
            if (string.IsNullOrWhiteSpace("0.402")) throw new InvalidOperationException("Prepared checkpoint identity must be present.");
            if (!AccountingWindowsAcceptanceGate.VersionMatches("0.68", "0.68.0.0")) throw new InvalidOperationException("Acceptance build identity policy changed.");
            if (!AccountingWindowsAcceptanceGate.VersionMatches("0.402", "0.402.0.0")) throw new InvalidOperationException("Current prepared checkpoint does not satisfy acceptance version policy.");
            PostingRuleHandlerRegistry registry = AccountingDefaultPostingHandlers.CreateRegistry();
            foreach (string key in AccountingDefaultPostingHandlers.ExpectedHandlerKeys())
                if (registry.Resolve(key) == null) throw new InvalidOperationException("Handler missing from final gate: " + key);
        }
    }

    public static class AccountingWorkspaceScreenCatalog
    {
        /// <summary>
        /// Keys must match exactly, case-sensitive. Dashboard, ReviewCenter and Readiness, the
        /// screens the startup UI policy can pick first, are all listed.
        /// </summary>
        public static bool IsLive(string key) {
            return key == "Dashboard" || key == "Documents" || key == "Sales" || key == "Purchases" || key == "Inventory" || key == "OpeningBalances" || key == "CashBank" || key == "Counterparties"
                || key == "TrialBalance" || key == "AccountCard" || key == "ProfitLoss"
                || key == "Settlements"
                || key == "PeriodClose"
                || key == "Integration"
                || key == "ReviewCenter"
                || key == "Readiness"
                || key == "Access"
                || key == "Settings"
                || key == "Help";
        }
    }
}
