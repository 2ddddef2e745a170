/*
 * Keeps physical validation evidence in SQLite as append-only rows keyed by scope and code, and
 * decides whether a fiscal profile has every required item in PASS state. Record passes its inputs
 * through the policy normalizers, inserts the evidence row and a matching audit row in one write
 * transaction, then reads back through GetLatest. GetLatest treats the row with the highest id for
 * a scope and code as current, so earlier rows stay as history. AssessFutureTestSendEvidence runs
 * GetLatest for the global and the profile codes and sorts each result with Classify.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data
{
    public sealed class PrroNativePhysicalEvidenceRepository
    {
        /// <summary>
        /// Every new instance runs the CREATE IF NOT EXISTS script, so the tables exist before any
        /// read or write.
        /// </summary>
        public PrroNativePhysicalEvidenceRepository() { EnsureSchema(); }

        public void EnsureSchema()
        {
            using (var c = Infrastructure.Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // The composite index on (scope_key, code, id) serves GetLatest's filter together
                // with its ORDER BY id DESC LIMIT 1.
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS prro_native_physical_evidence(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 scope_key TEXT NOT NULL,
 code TEXT NOT NULL,
 state TEXT NOT NULL,
 evidence_sha256 TEXT NULL,
 summary TEXT NOT NULL,
 environment_fingerprint TEXT NULL,
 recorded_by_user_id INTEGER NULL,
 recorded_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_prro_native_physical_evidence_scope_code
 ON prro_native_physical_evidence(scope_key,code,id);
CREATE TABLE IF NOT EXISTS prro_native_physical_evidence_audit(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 evidence_id INTEGER NOT NULL,
 scope_key TEXT NOT NULL,
 code TEXT NOT NULL,
 state TEXT NOT NULL,
 recorded_by_user_id INTEGER NULL,
 reason TEXT NOT NULL,
 changed_at TEXT NOT NULL
);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inputs are normalized and validated before a connection is opened, so a rejected reason
        /// throws before anything is written.
        /// </summary>
        public PrroNativePhysicalEvidence Record(string scopeKey, string code, string state, string evidenceSha256, string summary, string environmentFingerprint, long? userId, string reason, DateTime utcNow)
        {
            var scope = PrroNativePhysicalEvidencePolicy.NormalizeScope(scopeKey);
            var normalized = PrroNativePhysicalEvidencePolicy.NormalizeCode(code);
            var normalizedState = PrroNativePhysicalEvidencePolicy.NormalizeState(state);
            var sha = PrroNativePhysicalEvidencePolicy.NormalizeOptionalSha(evidenceSha256);
            var cleanSummary = PrroNativePhysicalEvidencePolicy.SanitizeSummary(summary);
            // Unlike the reason, an overlong fingerprint is cut to 256 characters rather than
            // rejected.
            var env = CleanOptional(environmentFingerprint, 256);
            var cleanReason = DemandText(reason, "reason", 256);
            using (var c = Infrastructure.Database.OpenConnection())
            using (var tx = Infrastructure.Database.BeginWriteTransaction(c))
            {
                // The evidence row's rowid, returned by last_insert_rowid in the same batch, links
                // the audit row to it.
                long id;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"INSERT INTO prro_native_physical_evidence(
scope_key,code,state,evidence_sha256,summary,environment_fingerprint,
recorded_by_user_id,recorded_at)
VALUES(@scope,@code,@state,@sha,@summary,@env,@user,@now);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@scope", scope);
                    cmd.Parameters.AddWithValue("@code", normalized);
                    cmd.Parameters.AddWithValue("@state", normalizedState);
                    cmd.Parameters.AddWithValue("@sha", Db(sha));
                    cmd.Parameters.AddWithValue("@summary", cleanSummary);
                    cmd.Parameters.AddWithValue("@env", Db(env));
                    cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    // Stored as a round-trip "o" string, which GetLatest parses back with
                    // RoundtripKind; a DateTime of Unspecified kind is treated as local by
                    // ToUniversalTime.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    id = Convert.ToInt64(cmd.ExecuteScalar());
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"INSERT INTO prro_native_physical_evidence_audit(
evidence_id,scope_key,code,state,recorded_by_user_id,reason,changed_at)
VALUES(@id,@scope,@code,@state,@user,@reason,@now);";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@scope", scope);
                    cmd.Parameters.AddWithValue("@code", normalized);
                    cmd.Parameters.AddWithValue("@state", normalizedState);
                    cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@reason", cleanReason);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.ExecuteNonQuery();
                }
                // GetLatest opens its own connection, so it runs after Commit to see the new row.
                tx.Commit();
                return GetLatest(scope, normalized);
            }
        }

        public PrroNativePhysicalEvidence GetLatest(string scopeKey, string code)
        {
            var scope = PrroNativePhysicalEvidencePolicy.NormalizeScope(scopeKey);
            var normalized = PrroNativePhysicalEvidencePolicy.NormalizeCode(code);
            using (var c = Infrastructure.Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // Null hash and fingerprint come back as empty strings through COALESCE and are
                // turned back into null by EmptyToNull below.
                cmd.CommandText =
@"SELECT id,scope_key,code,state,COALESCE(evidence_sha256,''),
summary,COALESCE(environment_fingerprint,''),
recorded_by_user_id,recorded_at
FROM prro_native_physical_evidence
WHERE scope_key=@scope AND code=@code
ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@scope", scope);
                cmd.Parameters.AddWithValue("@code", normalized);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new PrroNativePhysicalEvidence
                    {
                        Id = r.GetInt64(0),
                        ScopeKey = r.GetString(1),
                        Code = r.GetString(2),
                        State = r.GetString(3),
                        EvidenceSha256 = EmptyToNull(r.GetString(4)),
                        Summary = r.GetString(5),
                        EnvironmentFingerprint = EmptyToNull(r.GetString(6)),
                        RecordedByUserId = r.IsDBNull(7) ? (long?)null : r.GetInt64(7),
                        RecordedAtUtc = DateTime.Parse(r.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime()
                    };
                }
            }
        }

        /// <summary>
        /// Global codes are looked up under the single global scope and profile codes under this
        /// profile's scope, but the result reports only the profile scope key.
        /// </summary>
        public PrroNativePhysicalEvidenceReadiness AssessFutureTestSendEvidence(long fiscalProfileId)
        {
            var result = new PrroNativePhysicalEvidenceReadiness
            {
                ScopeKey = PrroNativePhysicalEvidencePolicy.ProfileScope(fiscalProfileId)
            };
            foreach (var code in PrroNativePhysicalEvidenceCodes.RequiredGlobalForFutureTestSend)
                Classify(GetLatest(PrroNativePhysicalEvidencePolicy.GlobalScope, code), code, result);
            foreach (var code in PrroNativePhysicalEvidenceCodes.RequiredProfileForFutureTestSend)
                Classify(GetLatest(PrroNativePhysicalEvidencePolicy.ProfileScope(fiscalProfileId), code), code, result);
            // Ready needs every required code to have a latest state of PASS; one missing, failed
            // or review code makes it false.
            result.Ready = result.MissingCodes.Count == 0 && result.FailedCodes.Count == 0 && result.ReviewCodes.Count == 0;
            result.Message = result.Ready
                ? "All required physical validation evidence is PASS. This does NOT enable transport; it only makes a reviewed source-change eligible for consideration."
                : "Physical validation evidence is incomplete/non-PASS. TEST send source gate must remain disabled.";
            return result;
        }

        /// <summary>
        /// A null record counts as missing, FAIL as failed, and NEEDS_REVIEW or any other state
        /// that is not exactly PASS goes to review; PASS adds nothing to any list.
        /// </summary>
        static void Classify(PrroNativePhysicalEvidence evidence, string code, PrroNativePhysicalEvidenceReadiness result)
        {
            if (evidence == null) result.MissingCodes.Add(code);
            else if (evidence.State == "FAIL") result.FailedCodes.Add(code);
            else if (evidence.State == "NEEDS_REVIEW") result.ReviewCodes.Add(code);
            else if (evidence.State != "PASS") result.ReviewCodes.Add(code);
        }

        /// <summary>
        /// Blank values are stored as SQL NULL; anything else is trimmed.
        /// </summary>
        static object Db(string value) => string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        static string EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        /// <summary>
        /// CR and LF become spaces before trimming and truncation, keeping the value on one line; a
        /// 300-character value keeps its first 256.
        /// </summary>
        static string CleanOptional(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var clean = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (clean.Length > max) clean = clean.Substring(0, max);
            return clean;
        }
        /// <summary>
        /// Throws when the trimmed text is empty or longer than max; it never truncates.
        /// </summary>
        static string DemandText(string value, string name, int max)
        {
            var clean = (value ?? string.Empty).Trim();
            if (clean.Length == 0 || clean.Length > max) throw new InvalidOperationException(name + " is invalid.");
            return clean;
        }
    }
}
