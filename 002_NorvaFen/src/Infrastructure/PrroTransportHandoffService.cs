/*
 * Holds state rules for handoffs and jobs, plus a thin service over the handoff repository for
 * snapshots, event lists and rollback. CanSafeRollback is true only for a prepared handoff whose
 * transport never started, where the job is still preparing, has not started sending and has no
 * external request id. IsUncertain flags any started transport, as well as sending or review
 * states. SafeRollback leaves enforcement to the repository call.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroTransportHandoffPolicy
    {
        public static bool CanSafeRollback(string handoffState, bool transportStarted,
            string jobStatus, bool jobSendStarted, string externalRequestId)
        {
            return string.Equals(handoffState, "Prepared", StringComparison.Ordinal) &&
                   !transportStarted &&
                   string.Equals(jobStatus, "Preparing", StringComparison.Ordinal) &&
                   !jobSendStarted &&
                   string.IsNullOrWhiteSpace(externalRequestId);
        }

        public static bool IsUncertain(string handoffState, bool transportStarted, string jobStatus)
        {
            return transportStarted ||
                   string.Equals(handoffState, "TransportStarted", StringComparison.Ordinal) ||
                   string.Equals(handoffState, "NeedsReview", StringComparison.Ordinal) ||
                   string.Equals(jobStatus, "Sending", StringComparison.Ordinal) ||
                   string.Equals(jobStatus, "NeedsReview", StringComparison.Ordinal);
        }

        public static void DemandRequestHash(string requestSha256)
        {
            if (!IsSha256(requestSha256))
                throw new InvalidOperationException("Transport request SHA-256 має містити рівно 64 hex-символи.");
        }

        /// <summary>
        /// Accepts mixed-case hex and nothing else. For example, a 64-character string containing
        /// one 'g' fails, and so does a 63-character string.
        /// </summary>
        public static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }
    }

    public sealed class PrroTransportHandoffService
    {
        private readonly PrroTransportHandoffRepository _repo = new PrroTransportHandoffRepository();

        public PrroTransportHandoffSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            return new PrroTransportHandoffSnapshot { StoreId = storeId, Handoffs = _repo.GetRecent(storeId, 300) };
        }

        /// <summary>
        /// Unlike GetSnapshot, this method does not check the store id, and it passes the limit
        /// straight to the repository.
        /// </summary>
        public List<PrroTransportHandoffEvent> GetRecentEvents(long storeId, int limit = 300)
        {
            return _repo.GetRecentEvents(storeId, limit);
        }

        /// <summary>
        /// Returns the repository's result as it is; CanSafeRollback is not called here.
        /// </summary>
        public bool SafeRollback(long handoffId, long userId, string reason)
        {
            return _repo.RollbackPreparedBeforeTransport(handoffId, userId, reason, DateTime.UtcNow);
        }
    }
}
