/*
 * Collects a read-only diagnostic picture of one fiscal job and renders it as copyable text.
 * Capture reads the local workflow snapshot for the job. It asks the workflow for a send-readiness
 * assessment only when that snapshot allows it. It then adds the latest recovery journal entry for
 * the store and the process-wide signing-key (KEP) runtime state, and derives a one-line summary
 * from the assembled values. BuildCopyableReport turns a snapshot into fixed-order key=value
 * lines, with flags as 1/0, absent values as "-" and free text flattened to one line.
 */
using System;
using System.Text;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeDiagnosticSnapshotService
    {
        private readonly PrroNativeLocalFiscalWorkflow _workflow;
        private readonly PrroNativeRecoveryJournalRepository _recovery;

        public PrroNativeDiagnosticSnapshotService(PrroNativeLocalFiscalWorkflow workflow, PrroNativeRecoveryJournalRepository recovery)
        {
            _workflow = workflow ?? throw new ArgumentNullException("workflow");
            _recovery = recovery ?? throw new ArgumentNullException("recovery");
        }

        /// <summary>
        /// Both ids must be positive before any repository or runtime call is made. The same utcNow
        /// is passed to the readiness check and stored, after ToUniversalTime, as the capture time.
        /// </summary>
        public PrroNativeDiagnosticSnapshot Capture(long storeId, long fiscalJobId, bool hasPrroManagePermission, DateTime utcNow)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            if (fiscalJobId <= 0) throw new ArgumentOutOfRangeException("fiscalJobId");
            PrroNativeLocalWorkflowSnapshot workflowSnapshot = _workflow.GetSnapshot(fiscalJobId);
            PrroNativeCompositeSendReadinessReport readiness = null;
            // Readiness stays null when the workflow does not permit assessment. The report then
            // prints readiness=<not-applicable>, and the summary falls through to the workflow's
            // own message.
            if (workflowSnapshot.MayAssessReadiness) readiness = _workflow.AssessSendReadiness(fiscalJobId, hasPrroManagePermission, utcNow);
            // KEP state comes from a static runtime rather than from the store or job. Two
            // captures for different jobs at the same moment therefore show the same key fields.
            PrroIitEusignArmSnapshot kep = PrroIitEusignRuntime.GetSnapshot();
            PrroNativeDiagnosticSnapshot value = new PrroNativeDiagnosticSnapshot
            {
                CapturedAtUtc = utcNow.ToUniversalTime(),
                StoreId = storeId,
                FiscalJobId = fiscalJobId,
                Workflow = workflowSnapshot,
                Readiness = readiness,
                LatestRecovery = _recovery.GetLatest(storeId),
                KepArmed = kep.IsArmed,
                KepIdentityVerified = kep.IdentityVerified,
                KepLocalSmokePassed = kep.LocalSmokeTestPassed,
                KepFiscalProfileId = kep.FiscalProfileId,
                KepExpiresAtUtc = kep.ExpiresAtUtc,
                KepBackendId = kep.BackendId,
                KepCertificateIdentitySha256 = kep.CertificateIdentitySha256,
                KepExpectedTaxIdMasked = kep.ExpectedTaxIdMasked,
                KepCertificateTaxIdMasked = kep.CertificateTaxIdMasked,
                IitLibraryFileName = PrroNativeDiagnosticPolicy.FileNameOnly(kep.LoadedLibraryPath),
                IitLibraryVersion = kep.LibraryFileVersion,
                IitLibrarySha256 = kep.LibrarySha256,
                HasPrroManagePermission = hasPrroManagePermission
            };
            // The summary is computed last because BuildSummary reads Workflow and Readiness from
            // the finished snapshot object.
            value.Summary = BuildSummary(value);
            return value;
        }

        /// <summary>
        /// This is static, so it can render any snapshot, not only one from Capture, and it throws
        /// on null. Each AppendLine yields one key=value line in a fixed order, which keeps reports
        /// line-comparable.
        /// </summary>
        public static string BuildCopyableReport(PrroNativeDiagnosticSnapshot value)
        {
            if (value == null) throw new ArgumentNullException("value");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("NorvaFen Native PRRO diagnostics");
            sb.AppendLine("capturedUtc=" + value.CapturedAtUtc.ToString("o"));
            sb.AppendLine("storeId=" + value.StoreId.ToString());
            sb.AppendLine("fiscalJobId=" + value.FiscalJobId.ToString());
            // A missing workflow prints <missing>, and its dependent keys fall back to "-" or 0
            // instead of throwing.
            sb.AppendLine("workflow=" + (value.Workflow == null ? "<missing>" : value.Workflow.Stage));
            sb.AppendLine("submissionState=" + (value.Workflow == null ? "-" : value.Workflow.SubmissionState ?? "-"));
            sb.AppendLine("chainState=" + (value.Workflow == null ? "-" : value.Workflow.ChainState ?? "-"));
            sb.AppendLine("sendAttemptCount=" + (value.Workflow == null ? 0 : value.Workflow.SendAttemptCount).ToString());
            sb.AppendLine("xmlSha=" + PrroNativeDiagnosticPolicy.ShortHash(value.Workflow == null ? null : value.Workflow.XmlSha256));
            sb.AppendLine("signedSha=" + PrroNativeDiagnosticPolicy.ShortHash(value.Workflow == null ? null : value.Workflow.SignedContainerSha256));
            // Booleans are written as 1 or 0 so the text stays compact and independent of culture.
            sb.AppendLine("kepArmed=" + (value.KepArmed ? 1 : 0).ToString());
            sb.AppendLine("kepIdentityVerified=" + (value.KepIdentityVerified ? 1 : 0).ToString());
            sb.AppendLine("kepLocalSmoke=" + (value.KepLocalSmokePassed ? 1 : 0).ToString());
            sb.AppendLine("kepProfile=" + (value.KepFiscalProfileId.HasValue ? value.KepFiscalProfileId.Value.ToString() : "-"));
            // The expiry is converted to UTC before round-trip "o" formatting, so a Local-kind
            // value prints with a trailing Z rather than an offset.
            sb.AppendLine("kepExpiresUtc=" + (value.KepExpiresAtUtc.HasValue ? value.KepExpiresAtUtc.Value.ToUniversalTime().ToString("o") : "-"));
            sb.AppendLine("kepBackend=" + (value.KepBackendId ?? "-"));
            sb.AppendLine("kepExpectedTaxId=" + (value.KepExpectedTaxIdMasked ?? "-"));
            sb.AppendLine("kepCertificateTaxId=" + (value.KepCertificateTaxIdMasked ?? "-"));
            sb.AppendLine("kepCertIdentitySha=" + PrroNativeDiagnosticPolicy.ShortHash(value.KepCertificateIdentitySha256));
            sb.AppendLine("iitDll=" + (value.IitLibraryFileName ?? "-"));
            sb.AppendLine("iitDllVersion=" + (value.IitLibraryVersion ?? "-"));
            sb.AppendLine("iitDllSha=" + PrroNativeDiagnosticPolicy.ShortHash(value.IitLibrarySha256));
            sb.AppendLine("prroManage=" + (value.HasPrroManagePermission ? 1 : 0).ToString());
            if (value.LatestRecovery != null)
            {
                sb.AppendLine("recoveryRun=" + value.LatestRecovery.Id.ToString());
                sb.AppendLine("recoveryState=" + (value.LatestRecovery.State ?? "-"));
                sb.AppendLine("recoveryResult=" + (value.LatestRecovery.ResultStatus ?? "-"));
                sb.AppendLine("recoveryNeedsReview=" + value.LatestRecovery.NeedsReviewCount.ToString());
                sb.AppendLine("recoveryPending=" + value.LatestRecovery.PendingCount.ToString());
            }
            else sb.AppendLine("recoveryRun=<none>");
            if (value.Readiness != null)
            {
                sb.AppendLine("localIntegrityReady=" + (value.Readiness.LocalIntegrityReady ? 1 : 0).ToString());
                sb.AppendLine("canExecuteTransport=" + (value.Readiness.CanExecuteTransport ? 1 : 0).ToString());
                // Reason and error texts pass through Sanitize so that a multi-line message cannot
                // break the one-key-per-line layout. Each error gets its index, for example
                // readinessError[0]=...
                if (value.Readiness.ExecutionPlan != null) sb.AppendLine("executionGate=" + Sanitize(value.Readiness.ExecutionPlan.Reason));
                for (int i = 0; i < value.Readiness.Errors.Count; i++) sb.AppendLine("readinessError[" + i.ToString() + "]=" + Sanitize(value.Readiness.Errors[i]));
            }
            else sb.AppendLine("readiness=<not-applicable>");
            sb.AppendLine("summary=" + Sanitize(value.Summary));
            return sb.ToString();
        }

        /// <summary>
        /// Precedence, first match wins: missing workflow, then a review or recovery stage, then
        /// the readiness outcome (transport allowed, integrity only, neither), and finally the
        /// workflow message or a generic text.
        /// </summary>
        private static string BuildSummary(PrroNativeDiagnosticSnapshot value)
        {
            if (value.Workflow == null) return "BLOCKED: local workflow snapshot missing.";
            // This check comes before readiness, so a job in stage "NeedsReview" reports the
            // review message even if readiness says transport can execute. The == comparison is
            // ordinal and case-sensitive.
            if (value.Workflow.Stage == "NeedsReview" || value.Workflow.Stage == "RecoveryRequired")
                return "NEEDS REVIEW/RECOVERY before further Native PRRO action.";
            if (value.Readiness != null)
            {
                if (value.Readiness.CanExecuteTransport) return "All currently configured readiness gates PASS.";
                if (value.Readiness.LocalIntegrityReady) return "Local fiscal integrity PASS; transport remains blocked by execution gates.";
                return "Local fiscal integrity is not ready.";
            }
            return value.Workflow.Message ?? "Native PRRO local workflow state captured.";
        }

        /// <summary>
        /// Null becomes empty. CR and LF are each replaced by a space before Trim, so "a\r\nb"
        /// becomes "a  b" with two spaces.
        /// </summary>
        private static string Sanitize(string value)
        {
            string normalized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // The result is capped at 1000 characters. For example, a 1500-character error keeps
            // its first 1000.
            return normalized.Length <= 1000 ? normalized : normalized.Substring(0, 1000);
        }
    }
}
