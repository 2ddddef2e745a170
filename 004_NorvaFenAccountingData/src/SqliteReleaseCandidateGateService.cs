/*
 * Decides whether a checkpoint may proceed. The report starts as Blocked, takes the newest sealed
 * evidence pack for the checkpoint (highest id) and becomes Ready only if
 * SqliteReleaseCandidateFreshnessService finds that pack fresh. At most one blocker is added,
 * because each failing check returns at once.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateGateService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteReleaseCandidateFreshnessService _f;

        public SqliteReleaseCandidateGateService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
            _f = new SqliteReleaseCandidateFreshnessService(c);
        }

        public ReleaseCandidateGateReport Inspect(string checkpoint)
        {
            checkpoint = ReleaseCandidatePolicy.DemandCheckpoint(checkpoint);

            var report = new ReleaseCandidateGateReport
            {
                Status = "Blocked"
            };

            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
@"SELECT id
FROM release_candidate_evidence_packs
WHERE checkpoint=@p AND state='Sealed'
ORDER BY id DESC LIMIT 1;";

                cmd.Parameters.AddWithValue("@p", checkpoint);

                var value = cmd.ExecuteScalar();

                // When no sealed pack exists, EvidencePackId stays unset; a stale pack still
                // records its id, so callers can see which pack blocked.
                if (value == null || value == DBNull.Value)
                {
                    report.Blockers.Add(
                        "No sealed RC evidence pack for checkpoint.");

                    return report;
                }

                report.EvidencePackId = Convert.ToInt64(value);
            }

            // The lookup connection is already closed here; the freshness check opens its own
            // connections.
            if (!_f.IsFresh(report.EvidencePackId.Value))
            {
                report.Blockers.Add(
                    "RC evidence pack is stale against current schema/migration fingerprint.");

                return report;
            }

            report.Status = "Ready";
            return report;
        }
    }
}
