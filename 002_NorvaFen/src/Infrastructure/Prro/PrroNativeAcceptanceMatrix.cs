/*
 * Runs a fixed sequence of cheap checks for the native PRRO integration and records each one as a
 * coded item on a shared report. The item state is one of PASS, BLOCKED, NEEDS_REVIEW or
 * EXPECTED_BLOCK, with N/A used only for the job item. Assess validates the ids and adds the
 * header-provider, schema, KEP, recovery and transport/date-time items. It then adds either the
 * job items or a JOB N/A item, and only after that tallies states and derives the overall status.
 * BuildCopyableReport turns a finished report into plain key=value lines. Every Assess call
 * produces exactly seven items, because each Add* helper appends one item and
 * AddTransportDesignBlocks appends two.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Final cheap assessment of the native Прро integration baseline.  Live or
    /// physically destructive tests are intentionally not executed here; the
    /// report is designed to be captured before both local integration and
    /// Windows physical validation without requiring the operator to navigate
    /// between several permission/number diagnostics.
    /// </summary>
    public sealed class PrroNativeAcceptanceMatrixService
    {
        /// <summary>
        /// Shared collaborators for every check; HeaderProvider may be null and is reported as
        /// BLOCKED rather than throwing.
        /// </summary>
        private readonly PrroNativeLocalServiceBundle _services;

        public PrroNativeAcceptanceMatrixService(PrroNativeLocalServiceBundle services)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// Only the store and profile ids are range-checked; fiscalJobId, when present, is passed
        /// straight to the diagnostic capture, and utcNow is normalised to UTC for the capture time
        /// and KEP expiry but handed to AddJob unchanged.
        /// </summary>
        public PrroNativeAcceptanceReport Assess(long storeId, long fiscalProfileId, long? fiscalJobId, bool hasPrroManagePermission, DateTime utcNow)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));

            // ToUniversalTime treats an Unspecified-kind value as local time, so callers should
            // pass a value whose Kind is already Utc.
            var report = new PrroNativeAcceptanceReport { CapturedAtUtc = utcNow.ToUniversalTime(), StoreId = storeId, FiscalProfileId = fiscalProfileId, FiscalJobId = fiscalJobId };
            AddHeaderProvider(report);
            AddSchema(report);
            AddKep(report, fiscalProfileId, utcNow);
            AddRecovery(report, storeId);
            AddTransportDesignBlocks(report);

            // The N/A state matches none of the branches in CountAndFinish, so an unselected job
            // affects neither the counts nor the final status.
            if (fiscalJobId.HasValue) AddJob(report, storeId, fiscalJobId.Value, hasPrroManagePermission, utcNow);
            else Add(report, "JOB", "N/A", "No fiscal job selected; per-document workflow/readiness was not assessed.");

            // Must run last: it only increments the counters, so items added afterwards would not
            // be reflected in Status or Message.
            CountAndFinish(report);
            return report;
        }

        /// <summary>
        /// Renders an already assessed report; item messages and the summary pass through Sanitize
        /// so each entry stays on one line, while codes and states are written as stored.
        /// </summary>
        public static string BuildCopyableReport(PrroNativeAcceptanceReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            var b = new StringBuilder();
            b.AppendLine("NorvaFen Native PRRO acceptance matrix");
            b.AppendLine("capturedUtc=" + report.CapturedAtUtc.ToString("o"));
            b.AppendLine("storeId=" + report.StoreId.ToString());
            b.AppendLine("fiscalProfileId=" + report.FiscalProfileId.ToString());
            b.AppendLine("fiscalJobId=" + (report.FiscalJobId.HasValue ? report.FiscalJobId.Value.ToString() : "-"));
            b.AppendLine("status=" + report.Status);
            foreach (var item in report.Items) b.AppendLine(item.Code + "=" + item.State + " · " + Sanitize(item.Message));
            b.AppendLine("pass=" + report.PassCount.ToString());
            b.AppendLine("blocked=" + report.BlockedCount.ToString());
            b.AppendLine("needsReview=" + report.NeedsReviewCount.ToString());
            b.AppendLine("expectedBlock=" + report.ExpectedBlockCount.ToString());
            b.AppendLine("summary=" + Sanitize(report.Message));
            return b.ToString();
        }

        /// <summary>
        /// A missing provider and an unconfigured one both yield BLOCKED, but only the unconfigured
        /// case surfaces the provider's own ConfigurationMessage.
        /// </summary>
        private void AddHeaderProvider(PrroNativeAcceptanceReport report)
        {
            if (_services.HeaderProvider == null)
            {
                Add(report, "PROFILE_PROVIDER", "BLOCKED", "Header profile provider is missing.");
                return;
            }
            Add(report, "PROFILE_PROVIDER", _services.HeaderProvider.IsConfigured ? "PASS" : "BLOCKED", _services.HeaderProvider.IsConfigured ? "Native PRRO CHECKHEAD profile provider is configured." : _services.HeaderProvider.ConfigurationMessage);
        }

        private void AddSchema(PrroNativeAcceptanceReport report)
        {
            // Only the bundle enabled under the FiscalCheck kind is assessed; a missing bundle
            // short-circuits before trust verification.
            PrroNativeSchemaBundle bundle = _services.SchemaTrust.GetEnabled("FiscalCheck");
            if (bundle == null) { Add(report, "XSD", "BLOCKED", "No active fiscal-check XSD bundle."); return; }
            PrroNativeSchemaBundleVerification verification = PrroNativeSchemaBundlePolicy.VerifyLocalBundle(bundle);
            // All verification errors are joined with " | " into the single XSD item message.
            Add(report, "XSD", verification.Trusted ? "PASS" : "BLOCKED", verification.Trusted ? "Pinned XSD bundle trusted: " + bundle.BundleId + "." : "Pinned XSD bundle failed trust verification: " + string.Join(" | ", verification.Errors.ToArray()));
        }

        /// <summary>
        /// Reads the process-wide KEP arm snapshot; an unarmed KEP is an EXPECTED_BLOCK, which on
        /// its own does not prevent a LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED status.
        /// </summary>
        private static void AddKep(PrroNativeAcceptanceReport report, long fiscalProfileId, DateTime utcNow)
        {
            PrroIitEusignArmSnapshot snapshot = PrroIitEusignRuntime.GetSnapshot();
            if (!snapshot.IsArmed)
            {
                Add(report, "KEP", "EXPECTED_BLOCK", "IIT KEP is not armed. This is expected until explicit operator Arm during physical validation.");
                return;
            }
            // Any one failed gate downgrades to NEEDS_REVIEW; expiry equal to now already counts
            // as expired, e.g. armed for profile 7 until 10:00 UTC and assessed for profile 7 at
            // exactly 10:00 gives NEEDS_REVIEW.
            if (!snapshot.IdentityVerified || !snapshot.LocalSmokeTestPassed || snapshot.FiscalProfileId != fiscalProfileId || !snapshot.ExpiresAtUtc.HasValue || snapshot.ExpiresAtUtc.Value <= utcNow.ToUniversalTime())
            {
                Add(report, "KEP", "NEEDS_REVIEW", "KEP is armed but identity/smoke/profile/TTL proof is not current for this fiscal profile.");
                return;
            }
            Add(report, "KEP", "PASS", "KEP Arm identity/local smoke/profile/TTL gates PASS.");
        }

        /// <summary>
        /// No run yet is an expected block; an unfinished, failed or interrupted run, or a
        /// NEEDS_REVIEW/BLOCKED result, is reported as NEEDS_REVIEW (never BLOCKED); anything else,
        /// including a null result shown as "-", is PASS.
        /// </summary>
        private void AddRecovery(PrroNativeAcceptanceReport report, long storeId)
        {
            PrroNativeRecoveryRun latest = _services.RecoveryJournal.GetLatest(storeId);
            if (latest == null) { Add(report, "RECOVERY", "EXPECTED_BLOCK", "No journaled Native PRRO startup recovery run yet; first Windows runtime pass is still required."); return; }
            if (latest.State == "Started" || latest.State == "Failed" || latest.State == "Interrupted")
            { Add(report, "RECOVERY", "NEEDS_REVIEW", "Latest startup recovery run state=" + latest.State + "."); return; }
            if (latest.ResultStatus == "NEEDS_REVIEW" || latest.ResultStatus == "BLOCKED") { Add(report, "RECOVERY", "NEEDS_REVIEW", "Latest startup recovery result=" + latest.ResultStatus + "."); return; }
            Add(report, "RECOVERY", "PASS", "Latest startup recovery completed: " + (latest.ResultStatus ?? "-") + ".");
        }

        /// <summary>
        /// Both items are inverted checks that can only be EXPECTED_BLOCK or NEEDS_REVIEW, never
        /// PASS, so Assess can at best return LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED.
        /// </summary>
        private static void AddTransportDesignBlocks(PrroNativeAcceptanceReport report)
        {
            Add(report, "TEST_TRANSPORT_COMPILE_GATE", PrroDpsTestSendContract.TransportCompiledEnabled ? "NEEDS_REVIEW" : "EXPECTED_BLOCK", PrroDpsTestSendContract.TransportCompiledEnabled ? "Transport compile gate is enabled unexpectedly before physical acceptance." : "sendChkV2 transport is deliberately hard-disabled in source.");
            // A fresh default provider is inspected, so this reflects the default type's
            // configuration, not any provider injected elsewhere.
            var dateProvider = new UnconfiguredPrroDpsDateTimeWireProvider();
            Add(report, "DPS_DATETIME", dateProvider.IsConfigured ? "NEEDS_REVIEW" : "EXPECTED_BLOCK", dateProvider.IsConfigured ? "Default date_time provider unexpectedly became configured." : "DPS Check.date_time semantics remain deliberately unconfigured pending physical TEST verification.");
        }

        /// <summary>
        /// Exactly one item is added on every path: a failed capture is BLOCKED with the exception
        /// message, a recovery or review workflow stage is NEEDS_REVIEW, and otherwise readiness
        /// decides.
        /// </summary>
        private void AddJob(PrroNativeAcceptanceReport report, long storeId, long fiscalJobId, bool hasManage, DateTime utcNow)
        {
            PrroNativeDiagnosticSnapshot snapshot;
            try { snapshot = _services.Diagnostics.Capture(storeId, fiscalJobId, hasManage, utcNow); }
            catch (Exception ex) { Add(report, "JOB", "BLOCKED", "Job diagnostic capture failed: " + ex.Message); return; }
            // A missing workflow gives a null stage, which falls through to the readiness check
            // instead of failing.
            string stage = snapshot.Workflow == null ? null : snapshot.Workflow.Stage;
            if (stage == "RecoveryRequired" || stage == "NeedsReview")
            {
                Add(report, "JOB", "NEEDS_REVIEW", snapshot.Summary);
                return;
            }
            if (snapshot.Readiness != null)
            {
                // The item code switches to JOB_LOCAL_INTEGRITY and reflects only
                // LocalIntegrityReady; the readiness report's CanExecuteTransport is not
                // considered here.
                Add(report, "JOB_LOCAL_INTEGRITY", snapshot.Readiness.LocalIntegrityReady ? "PASS" : "BLOCKED", snapshot.Readiness.Message);
            }
            else Add(report, "JOB", "PASS", snapshot.Summary);
        }

        /// <summary>
        /// Appends without de-duplication; item order follows call order in Assess and is preserved
        /// in the copyable report.
        /// </summary>
        private static void Add(PrroNativeAcceptanceReport report, string code, string state, string message)
        {
            report.Items.Add(new PrroNativeAcceptanceItem { Code = code, State = state, Message = message });
        }

        /// <summary>
        /// States outside the four known values are ignored by the tally, so the four counts can
        /// sum to fewer than the item count.
        /// </summary>
        private static void CountAndFinish(PrroNativeAcceptanceReport report)
        {
            foreach (var item in report.Items)
            {
                if (item.State == "PASS") report.PassCount++;
                else if (item.State == "BLOCKED") report.BlockedCount++;
                else if (item.State == "NEEDS_REVIEW") report.NeedsReviewCount++;
                else if (item.State == "EXPECTED_BLOCK") report.ExpectedBlockCount++;
            }
            // Example: 0 blocked, 0 review and 3 expected blocks give
            // LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED.
            report.Status = PrroNativeAcceptancePolicy.FinalStatus(report.BlockedCount, report.NeedsReviewCount, report.ExpectedBlockCount);
            // The final fallback message covers LOCAL_INTEGRATION_BLOCKED, the only other status
            // FinalStatus can return.
            report.Message = report.Status == "LOCAL_INTEGRATION_READY"
                ? "All assessed local Native PRRO integration gates PASS."
                : report.Status == "LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED"
                ? "Local structure is ready; remaining blockers are deliberately reserved for Windows/IIT/DPS physical validation."
                : report.Status == "LOCAL_INTEGRATION_NEEDS_REVIEW"
                ? "One or more durable/runtime states require operator/Codex review."
                : "One or more required local integration dependencies are not configured/valid.";
        }

        /// <summary>
        /// Null becomes empty, CR and LF become spaces, the result is trimmed and cut to 1,000
        /// characters; e.g. " a\r\nb " becomes "a  b".
        /// </summary>
        private static string Sanitize(string value)
        {
            string s = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= 1_000 ? s : s.Substring(0, 1_000);
        }
    }

    public sealed class PrroNativeAcceptanceItem
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroNativeAcceptanceReport
    {
        public DateTime CapturedAtUtc { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long? FiscalJobId { get; set; }
        /// <summary>
        /// Starts empty; all counters start at zero and are filled only by CountAndFinish.
        /// </summary>
        public List<PrroNativeAcceptanceItem> Items { get; set; } = new List<PrroNativeAcceptanceItem>();
        public int PassCount { get; set; }
        public int BlockedCount { get; set; }
        public int NeedsReviewCount { get; set; }
        public int ExpectedBlockCount { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    public static class PrroNativeAcceptancePolicy
    {
        /// <summary>
        /// Precedence is blocked, then review, then expected block; e.g. 1 blocked and 4 review
        /// gives LOCAL_INTEGRATION_BLOCKED.
        /// </summary>
        public static string FinalStatus(int blocked, int review, int expectedBlock)
        {
            if (blocked > 0) return "LOCAL_INTEGRATION_BLOCKED";
            if (review > 0) return "LOCAL_INTEGRATION_NEEDS_REVIEW";
            if (expectedBlock > 0) return "LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED";
            return "LOCAL_INTEGRATION_READY";
        }
    }
}
