/*
 * Builds one workbench row for a checkpoint from the gate report plus the stored hash and
 * freshness flag of the pack the gate selected. When the gate found no sealed pack, the hash stays
 * null and the pack reads as not fresh.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteReleaseCandidateGateService _g;

        public SqliteReleaseCandidateWorkbenchService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
            _g = new SqliteReleaseCandidateGateService(c);
        }

        public ReleaseCandidateWorkbenchRow Read(string checkpoint)
        {
            var gate = _g.Inspect(checkpoint);

            string sha = null;
            var fresh = false;

            if (gate.EvidencePackId.HasValue)
            {
                using (var c = _c.Open())
                using (var cmd = c.CreateCommand())
                {
                    // Freshness here comes from the release_candidate_evidence_freshness row,
                    // defaulting to 0 when none exists. It does not come from the fingerprint
                    // check the gate just ran, so EvidenceFresh and GateStatus can disagree.
                    cmd.CommandText =
@"SELECT p.pack_sha256,COALESCE(f.is_fresh,0)
FROM release_candidate_evidence_packs p
LEFT JOIN release_candidate_evidence_freshness f ON f.pack_id=p.id
WHERE p.id=@i;";

                    cmd.Parameters.AddWithValue("@i", gate.EvidencePackId.Value);

                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            sha = r.GetString(0);
                            fresh = r.GetInt32(1) == 1;
                        }
                    }
                }
            }

            // Checkpoint is copied as the caller passed it, not in the form the gate's policy call
            // produced. BlockerCount is 0 when the gate is Ready and 1 otherwise.
            return new ReleaseCandidateWorkbenchRow
            {
                Checkpoint = checkpoint,
                GateStatus = gate.Status,
                EvidenceFresh = fresh,
                PackSha256 = sha,
                BlockerCount = gate.Blockers.Count
            };
        }
    }
}
