/*
 * Recomputes and stores the readiness of each fiscal job envelope for a store, then returns a
 * snapshot of profiles and envelopes. RefreshProjection reads the job projection, unpacks a trust
 * state and an anchor hash packed into BlockReason, fills a missing previous-XML hash from that
 * anchor, runs the chain policy and upserts the result. GetSnapshot calls it first so the snapshot
 * carries freshly evaluated states.
 */
using System;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroFiscalChainService
    {
        private readonly PrroFiscalChainRepository _repo;

        public PrroFiscalChainService()
            : this(new PrroFiscalChainRepository())
        {
        }

        public PrroFiscalChainService(PrroFiscalChainRepository repo)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        }

        public PrroFiscalChainSnapshot GetSnapshot(long storeId)
        {
            // Store ids start at 1; zero or a negative id is rejected before any repository work.
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            RefreshProjection(storeId);
            return new PrroFiscalChainSnapshot
            {
                StoreId = storeId,
                Profiles = _repo.GetProfiles(storeId),
                Envelopes = _repo.GetEnvelopes(storeId)
            };
        }

        public void RefreshProjection(long storeId)
        {
            var envelopes = _repo.GetFiscalJobProjection(storeId);
            foreach (var e in envelopes)
            {
                string persistedReason;
                string trustState;
                string anchorXmlSha256;
                SplitProjectionMeta(e.BlockReason, out persistedReason, out trustState, out anchorXmlSha256);
                // A payload counts as frozen only when a snapshot id exists and its hash is
                // well-formed; either one alone is not enough.
                bool hasFrozenPayload = e.PayloadSnapshotId.HasValue &&
                                        PrroFiscalChainPolicy.IsSha256(e.PayloadSha256);
                // The envelope's own previous-XML hash is kept when valid; otherwise the anchor
                // from the metadata replaces it, and an empty anchor then blocks the envelope.
                e.PreviousXmlSha256 = PrroFiscalChainPolicy.IsSha256(e.PreviousXmlSha256)
                    ? e.PreviousXmlSha256
                    : anchorXmlSha256;
                e.State = PrroFiscalChainPolicy.EvaluateEnvelope(
                    e.JobStatus,
                    hasFrozenPayload,
                    e.PayloadSha256,
                    trustState,
                    e.PreviousXmlSha256,
                    e.CheckLocalNumber);
                // BlockReason is overwritten with the explanation text, replacing the packed
                // metadata it was read from.
                e.BlockReason = PrroFiscalChainPolicy.ExplainEnvelope(
                    e.JobStatus,
                    hasFrozenPayload,
                    e.PayloadSha256,
                    trustState,
                    e.PreviousXmlSha256,
                    e.CheckLocalNumber);
                _repo.UpsertEnvelope(e);
            }
        }

        public bool HasReadyEnvelope(long fiscalJobId)
        {
            return _repo.HasReadyEnvelope(fiscalJobId);
        }

        /// <summary>
        /// Splits on the U+001F unit separator into reason, trust state and anchor hash, e.g.
        /// "x&lt;US&gt;Trusted&lt;US&gt;abc" gives "x", "Trusted", "abc". Missing parts fall back:
        /// null input yields one empty part, so trust becomes "Unknown", which the policy blocks,
        /// and the anchor is empty.
        /// </summary>
        private static void SplitProjectionMeta(
            string value,
            out string persisted,
            out string trust,
            out string anchor)
        {
            var parts = (value ?? string.Empty).Split(new[] { '\u001F' }, StringSplitOptions.None);
            persisted = parts.Length > 0 ? parts[0] : string.Empty;
            trust = parts.Length > 1 ? parts[1] : "Unknown";
            anchor = parts.Length > 2 ? parts[2] : string.Empty;
        }
    }
}
