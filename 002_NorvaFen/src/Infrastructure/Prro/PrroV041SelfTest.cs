/*
 * Tests the submission state policy using string state names. The forward path Prepared, Signed,
 * Sending, Accepted must be allowed, TransportUnknown and NeedsReview must not begin transport
 * again, and Sending may not move back to Signed. Reconciling an uncertain send must give
 * NeedsReview when the observed XML hash differs, and Rejected when a verified no-save proof is
 * present.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV041SelfTest
    {
        public static void Run()
        {
            HappyAutomaticPathAllowed();
            NoRetryFromTransportUnknown();
            NoRetryFromNeedsReview();
            AcceptedProofRequiresExactXmlSha();
            ConfirmedNoSaveCanResolveRejected();
            SendingCannotJumpBackToSigned();
        }

        private static void HappyAutomaticPathAllowed()
        {
            // DemandAutomaticTransition refuses a transition by throwing, so these three calls
            // pass simply by returning.
            PrroNativeSubmissionPolicy.DemandAutomaticTransition("Prepared", "Signed");
            PrroNativeSubmissionPolicy.DemandAutomaticTransition("Signed", "Sending");
            PrroNativeSubmissionPolicy.DemandAutomaticTransition("Sending", "Accepted");
        }

        private static void NoRetryFromTransportUnknown()
        {
            Require(!PrroNativeSubmissionPolicy.MayBeginTransport("TransportUnknown"), "TransportUnknown became retryable.");
            ExpectFailure(delegate { PrroNativeSubmissionPolicy.DemandAutomaticTransition("TransportUnknown", "Sending"); }, "TransportUnknown -> Sending retry was allowed.");
        }

        private static void NoRetryFromNeedsReview()
        {
            Require(!PrroNativeSubmissionPolicy.MayBeginTransport("NeedsReview"), "NeedsReview became retryable.");
        }

        private static void AcceptedProofRequiresExactXmlSha()
        {
            string expected = new string('a', 64);
            // The remote document is found, the chain proof is verified and local number 123
            // matches the expected 123. Only the observed hash differs, 'b' repeated instead of
            // 'a', so the result must be NeedsReview rather than Accepted.
            Require(PrroNativeSubmissionPolicy.ResolveUncertain(123, expected, new PrroReconciliationEvidence
            {
                RemoteDocumentFound = true,
                ChainProofVerified = true,
                ObservedLocalNumber = 123,
                ObservedXmlSha256 = new string('b', 64)
            }) == "NeedsReview", "Different observed XML SHA resolved Accepted.");
        }

        private static void ConfirmedNoSaveCanResolveRejected()
        {
            // Only the two no-save fields are set, so the local number and hash evidence stay at
            // their defaults.
            Require(PrroNativeSubmissionPolicy.ResolveUncertain(123, new string('a', 64), new PrroReconciliationEvidence
            {
                RemoteSaveDefinitivelyFalse = true,
                NoSaveProofVerified = true
            }) == "Rejected", "Verified no-save proof did not resolve to durable non-accepted state.");
        }

        private static void SendingCannotJumpBackToSigned()
        {
            ExpectFailure(delegate { PrroNativeSubmissionPolicy.DemandAutomaticTransition("Sending", "Signed"); }, "Sending -> Signed rollback allowed a blind retry path.");
        }

        /// <summary>
        /// Only InvalidOperationException counts; other exception types escape and stop Run.
        /// </summary>
        private static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) { throw new InvalidOperationException(message); }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) { throw new InvalidOperationException(message); }
        }
    }
}
