using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// A uncertain gRPC receipt is not safely retryable until a future capability-specific TEST/INFO query proves the result.
    /// This scaffold classifies already-supplied evidence only; it does not perform a DPS network query.
    /// </summary>
    public static class PrroTransportReconciliationPolicy
    {
        /// <summary>
        /// Returns one of NeedsReview, ConfirmedAccepted or ConfirmedNotSaved; anything unproven is
        /// NeedsReview.
        /// </summary>
        public static string Evaluate(int expectedLocalNumber, PrroReconciliationEvidence evidence)
        {
            if (expectedLocalNumber <= 0 || expectedLocalNumber == int.MaxValue || evidence == null)
            {
                return "NeedsReview";
            }

            // Contradictory evidence (found and definitively not saved) is not resolved either
            // way.
            if (evidence.RemoteDocumentFound && evidence.RemoteSaveDefinitivelyFalse)
            {
                return "NeedsReview";
            }

            if (evidence.RemoteDocumentFound)
            {
                if (!evidence.ChainProofVerified)
                {
                    return "NeedsReview";
                }
                // Acceptance needs the observed local number to equal the expected one exactly;
                // for example expected 42 and observed 41 stays NeedsReview.
                if (!evidence.ObservedLocalNumber.HasValue
                    || evidence.ObservedLocalNumber.Value != expectedLocalNumber)
                {
                    return "NeedsReview";
                }
                if (!PrroTransportHandoffPolicy.IsSha256(evidence.ObservedXmlSha256))
                {
                    return "NeedsReview";
                }
                return "ConfirmedAccepted";
            }

            // NotSaved needs both the definitive flag and a verified proof; the flag alone is not
            // enough.
            if (evidence.RemoteSaveDefinitivelyFalse && evidence.NoSaveProofVerified)
            {
                return "ConfirmedNotSaved";
            }

            return "NeedsReview";
        }
    }
}
