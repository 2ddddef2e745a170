/*
 * Captures a release-readiness snapshot for an organization. It loads a finalized business-month
 * acceptance run with its stored freshness flag and sums the blocker counts reported by
 * SqliteIntegratedConsistencyService. From these it derives Ready or Blocked, hashes a canonical
 * text of the facts and inserts the snapshot row. One connection and one command serve both the
 * lookup and the insert, and the snapshot is stored whether the status is Ready or Blocked.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseReadinessService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteIntegratedConsistencyService _consistency;

        public SqliteReleaseReadinessService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
            _consistency = new SqliteIntegratedConsistencyService(c);
        }

        public AccountingReleaseReadinessSnapshot Capture(
            long org,
            long run,
            string checkpoint,
            long? user,
            DateTime utc)
        {
            // Only blankness is checked here. Everywhere else the checkpoint is used trimmed, so X
            // with surrounding spaces and plain X give the same text, column and result.
            if (string.IsNullOrWhiteSpace(checkpoint))
            {
                throw new InvalidOperationException("Prepared checkpoint is required.");
            }

            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT a.run_sha256,COALESCE(f.is_fresh,0)
FROM business_month_acceptance_runs a
LEFT JOIN business_month_acceptance_freshness f ON f.run_id=a.id
WHERE a.id=@r AND a.organization_id=@o AND a.state='Finalized';";

                cmd.Parameters.AddWithValue("@r", run);
                cmd.Parameters.AddWithValue("@o", org);

                string acceptanceSha;
                bool acceptanceFresh;

                using (var r = cmd.ExecuteReader())
                {
                    // The run must exist, belong to org and be Finalized, and any mismatch gives
                    // the same error. A missing freshness row counts as not fresh.
                    if (!r.Read())
                    {
                        throw new InvalidOperationException(
                            "Finalized acceptance run not found.");
                    }

                    acceptanceSha = r.GetString(0);
                    acceptanceFresh = r.GetInt32(1) == 1;
                }

                var consistency = _consistency.Inspect(org);
                long blockers = 0;

                // Null issues are skipped, and Severity must equal Blocker exactly, case included.
                // Counts add up, so issues with counts 3 and 1 give 4 blockers.
                foreach (var issue in consistency.Issues)
                {
                    if (issue != null && issue.Severity == "Blocker")
                    {
                        blockers += issue.Count;
                    }
                }

                // Ready needs a fresh acceptance run and zero blockers; a fresh run with 4
                // blockers, or a stale run with 0, is Blocked.
                var status =
                    acceptanceFresh && blockers == 0
                    ? "Ready"
                    : "Blocked";

                // For org 7, run 42, checkpoint X, a fresh run and no blockers, the text is
                // 7|42|X|acceptance hash|1|0|Ready. Any change in these fields changes the
                // snapshot hash.
                var text =
                    org + "|" +
                    run + "|" +
                    checkpoint.Trim() + "|" +
                    acceptanceSha + "|" +
                    (acceptanceFresh ? "1" : "0") + "|" +
                    blockers + "|" +
                    status;

                string sha;

                using (var hash = System.Security.Cryptography.SHA256.Create())
                {
                    sha = BitConverter.ToString(
                        hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }

                // The command can be reused only because the reader above has been disposed.
                // Parameters.Clear drops the lookup's @r and @o before the insert's set is added.
                cmd.CommandText =
@"INSERT INTO accounting_release_readiness_snapshots(
 stable_uid,organization_id,business_month_acceptance_run_id,
 prepared_checkpoint,status,acceptance_sha256,acceptance_was_fresh,
 consistency_blocker_count,snapshot_sha256,created_at_utc,created_by_user_id)
VALUES(
 @u,@o,@r,
 @p,@s,@a,@f,
 @b,@h,@n,@by);
SELECT last_insert_rowid();";

                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue(
                    "@u",
                    Guid.NewGuid().ToString("D").ToUpperInvariant());

                cmd.Parameters.AddWithValue("@o", org);
                cmd.Parameters.AddWithValue("@r", run);
                cmd.Parameters.AddWithValue("@p", checkpoint.Trim());
                cmd.Parameters.AddWithValue("@s", status);
                cmd.Parameters.AddWithValue("@a", acceptanceSha);
                cmd.Parameters.AddWithValue("@f", acceptanceFresh ? 1 : 0);
                cmd.Parameters.AddWithValue("@b", blockers);
                cmd.Parameters.AddWithValue("@h", sha);
                cmd.Parameters.AddWithValue("@n", utc.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@by", (object)user ?? DBNull.Value);

                var id = Convert.ToInt64(cmd.ExecuteScalar());

                return new AccountingReleaseReadinessSnapshot
                {
                    Id = id,
                    OrganizationId = org,
                    AcceptanceRunId = run,
                    PreparedCheckpoint = checkpoint.Trim(),
                    Status = status,
                    AcceptanceWasFresh = acceptanceFresh,
                    ConsistencyBlockerCount = blockers,
                    SnapshotSha256 = sha
                };
            }
        }
    }
}
