/*
 * Renders the startup evidence as a small JSON summary and stores it as startup-last.json in the
 * diagnostics folder, beside the text report. The summary carries the hash of the text report that
 * the caller passes in, which ties the two files together, plus a few headline values copied from
 * the evidence. Render works out the overall verdict with the same conjunction as the text
 * builder, so both files agree on PASS or FAIL for the same evidence.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupEvidenceJsonWriter
    {
        public static AccountingAcceptanceWrittenReport Write(string dataRoot, AccountingStartupEvidence e, string textReportSha256)
        {
            if (e == null) throw new ArgumentNullException("e");
            return AccountingAcceptanceReportWriter.Write(Path.Combine(
                AccountingStartupDiagnostics.DiagnosticsRoot(dataRoot), "startup-last.json"),
                Render(e, textReportSha256));
        }

        public static string Render(AccountingStartupEvidence e, string textReportSha256)
        {
            if (e == null) throw new ArgumentNullException("e");
            // Every step must be present and passed; Recovery only has to be present, so recovery
            // attention alone does not fail the verdict.
            bool overall = e.Paths != null && e.Paths.Passed &&
                e.RuntimePreflight != null && e.RuntimePreflight.Passed &&
                e.RuntimePayload != null && e.RuntimePayload.Passed &&
                e.PreDatabase != null && e.PreDatabase.Passed &&
                e.MigrationExpectation != null && e.MigrationExpectation.Passed &&
                e.SafetyBackup != null && e.SafetyBackup.Passed &&
                e.Migrations != null && e.Migrations.Passed &&
                e.PostDatabase != null && e.PostDatabase.Passed &&
                e.Recovery != null && e.Retention != null && e.Retention.Passed;

            StringBuilder b = new StringBuilder();
            b.AppendLine("{");
            // All values are written as quoted JSON strings, including the count and the boolean.
            Add(b, "checkpoint", "0.402", true);
            Add(b, "overall", overall ? "PASS" : "FAIL", true);
            Add(b, "text_report_sha256", textReportSha256 ?? string.Empty, true);
            Add(b, "runtime_payload_sha256", e.RuntimePayload == null ? string.Empty : e.RuntimePayload.AggregateSha256, true);
            Add(b, "integrity", e.PostDatabase == null ? string.Empty : e.PostDatabase.IntegrityCheck, true);
            Add(b, "migration_count", (e.PostDatabase == null ? 0 : e.PostDatabase.MigrationCount).ToString(CultureInfo.InvariantCulture), true);
            Add(b, "recovery_attention", e.Recovery != null && e.Recovery.HasAttention ? "true" : "false", false);
            b.AppendLine("}");
            return b.ToString();
        }

        private static void Add(StringBuilder b, string key, string value, bool comma)
        {
            b.Append("  \"").Append(AccountingAcceptanceJsonWriter.Escape(key)).Append("\": \"");
            b.Append(AccountingAcceptanceJsonWriter.Escape(value)).Append('"');
            // Only the last entry passes false, which keeps the object free of a trailing comma.
            if (comma) b.Append(',');
            b.AppendLine();
        }
    }
}
