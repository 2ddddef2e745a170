/*
 * Renders the acceptance gate as a flat JSON object whose values are all strings, one line per
 * key, in a fixed order. Render maps each gate section to PASS or FAIL and copies hashes and
 * environment text, with every key and value passed through Escape by Add. Because the object is
 * built by hand, the comma flag on each Add decides whether the JSON is valid. Only the final key,
 * report_sha256, takes false, so a key added after it must take over that false.
 */
using System;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingAcceptanceJsonWriter
    {
        public static string Render(
            string checkpoint,
            AccountingWindowsAcceptanceGateResult gate,
            AccountingAcceptanceEnvironmentSnapshot environment,
            string reportSha256)
        {
            // Only the gate is required. A null environment or missing gate parts produce empty
            // strings or FAIL.
            if (gate == null)
            {
                throw new ArgumentNullException("gate");
            }

            StringBuilder b = new StringBuilder();
            b.AppendLine("{");
            Add(b, "checkpoint", checkpoint, true);
            Add(b, "overall", gate.Passed ? "PASS" : "FAIL", true);
            Add(b, "preflight", gate.Preflight != null && gate.Preflight.Passed ? "PASS" : "FAIL", true);
            Add(b, "runtime_payload", gate.Payload != null && gate.Payload.Passed ? "PASS" : "FAIL", true);
            Add(b, "database", gate.Database != null && gate.Database.Passed ? "PASS" : "FAIL", true);
            // The fingerprint is judged against the checkpoint argument, not a fixed label, so it
            // fails if the caller's checkpoint differs from the one captured.
            Add(b, "database_fingerprint", AccountingAcceptanceDatabaseFingerprint.Passed(gate.Fingerprint, checkpoint) ? "PASS" : "FAIL", true);
            Add(b, "database_determinism", gate.Determinism != null && gate.Determinism.Passed ? "PASS" : "FAIL", true);
            Add(b, "schema_sha256", gate.Fingerprint == null ? string.Empty : gate.Fingerprint.SchemaSha256, true);
            Add(b, "migration_sha256", gate.Fingerprint == null ? string.Empty : gate.Fingerprint.MigrationSha256, true);
            Add(b, "build_identity", gate.VersionMatchesCheckpoint ? "PASS" : "FAIL", true);
            Add(b, "recovery", gate.Recovery != null && !gate.Recovery.HasAttention ? "PASS" : "FAIL", true);
            Add(b, "self_tests", gate.SelfTests != null && gate.SelfTests.Passed ? "PASS" : "FAIL", true);
            Add(b, "cleanup", gate.Cleanup != null && gate.Cleanup.Passed ? "PASS" : "FAIL", true);
            // Written as the quoted strings "true" or "false", not JSON booleans, like every other
            // value here.
            Add(b, "database_retained", gate.Cleanup != null && gate.Cleanup.Retained ? "true" : "false", true);
            Add(b, "os", environment == null ? string.Empty : environment.OsVersion, true);
            Add(b, "clr", environment == null ? string.Empty : environment.ClrVersion, true);
            Add(b, "process_architecture", environment == null ? string.Empty : environment.ProcessArchitecture, true);
            Add(b, "payload_sha256", gate.Payload == null ? string.Empty : gate.Payload.AggregateSha256, true);
            Add(b, "failure_codes", string.Join(",", gate.FailureCodes()), true);
            // The hash of the text report, which ties this JSON to the exact report file it
            // accompanies.
            Add(b, "report_sha256", reportSha256, false);
            b.AppendLine("}");
            return b.ToString();
        }

        public static string Escape(string value)
        {
            StringBuilder b = new StringBuilder();
            string source = value ?? string.Empty;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                switch (c)
                {
                    case '\\':
                        b.Append("\\\\");
                        break;
                    case '"':
                        b.Append("\\\"");
                        break;
                    case '\r':
                        b.Append("\\r");
                        break;
                    case '\n':
                        b.Append("\\n");
                        break;
                    case '\t':
                        b.Append("\\t");
                        break;
                    default:
                        if (c < 32)
                        {
                            b.Append("\\u");
                            b.Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            b.Append(c);
                        }
                        break;
                }
            }

            return b.ToString();
        }

        private static void Add(StringBuilder b, string key, string value, bool comma)
        {
            // Each line is two spaces, the quoted key, a colon, a space and the quoted value, e.g.
            // "overall": "PASS", with the comma placed after the closing quote.
            b.Append("  \"").Append(Escape(key)).Append("\": \"").Append(Escape(value)).Append('"');
            if (comma)
            {
                b.Append(',');
            }

            b.AppendLine();
        }
    }
}
