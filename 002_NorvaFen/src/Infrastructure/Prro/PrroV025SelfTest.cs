/*
 * Checks PrroTransportHandoffPolicy: when a handoff may be rolled back, which states count as
 * uncertain around the transport boundary, and whether request-hash text is accepted as SHA-256.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    internal static class PrroV025SelfTest
    {
        public static void Run()
        {
            // This passing case is pre-transport with no external request id. The third case
            // changes only the id, so a non-empty id on its own blocks rollback.
            Require(PrroTransportHandoffPolicy.CanSafeRollback("Prepared", false, "Preparing", false, string.Empty),
                "Prepared pre-transport handoff must allow safe rollback.");
            Require(!PrroTransportHandoffPolicy.CanSafeRollback("TransportStarted", true, "Sending", true, string.Empty),
                "TransportStarted must never allow safe rollback.");
            Require(!PrroTransportHandoffPolicy.CanSafeRollback("Prepared", false, "Preparing", false, "remote-1"),
                "External request id must block rollback.");
            // Once transport has started, the handoff is expected to count as uncertain and not as
            // clean.
            Require(PrroTransportHandoffPolicy.IsUncertain("TransportStarted", true, "Sending"),
                "Crossing transport boundary must be uncertain.");
            Require(PrroTransportHandoffPolicy.IsUncertain("NeedsReview", false, "NeedsReview"),
                "NeedsReview must stay uncertain.");
            Require(PrroTransportHandoffPolicy.IsSha256(new string('a', 64)),
                "64-char SHA-256 hex should be accepted.");
            Require(!PrroTransportHandoffPolicy.IsSha256(new string('x', 64)),
                "Non-hex request hash must be rejected.");
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
