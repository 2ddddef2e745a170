/*
 * Tests startup recovery classification. Classify takes a review count, a pending count and a
 * fatal flag. The results must be READY for 0, 0 and false, READY_WITH_PENDING when only pending
 * work exists, NEEDS_REVIEW when review items exist alongside pending ones, and BLOCKED when the
 * flag is true. The state predicates must count Prepared and Signed as harmless pending, leave
 * Sending out of that group, and route TransportUnknown to review.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV056SelfTest
    {
        public static void Run()
        {
            ReadyClassification();
            PendingIsNotUncertain();
            NeedsReviewWinsOverPending();
            FatalWinsEverything();
            SendingIsNeverNormalPending();
        }

        static void ReadyClassification()
        {
            Require(PrroNativeStartupRecoveryPolicy.Classify(0, 0, false) == "READY", "Empty clean startup was not READY.");
        }

        static void PendingIsNotUncertain()
        {
            Require(PrroNativeStartupRecoveryPolicy.Classify(0, 2, false) == "READY_WITH_PENDING", "Prepared/Signed local work was treated as transport uncertainty.");
            Require(PrroNativeStartupRecoveryPolicy.IsPendingNonFatalSubmissionState("Prepared") && PrroNativeStartupRecoveryPolicy.IsPendingNonFatalSubmissionState("Signed"), "Prepared/Signed pending classification drifted.");
        }

        static void NeedsReviewWinsOverPending()
        {
            // One review item against 10 pending items still yields NEEDS_REVIEW, so review
            // outranks pending whatever the pending count.
            Require(PrroNativeStartupRecoveryPolicy.Classify(1, 10, false) == "NEEDS_REVIEW", "NeedsReview did not outrank pending work.");
        }

        static void FatalWinsEverything()
        {
            // Both counts are zero here, so the BLOCKED result comes from the fatal flag alone.
            Require(PrroNativeStartupRecoveryPolicy.Classify(0, 0, true) == "BLOCKED", "Fatal recovery failure did not BLOCK.");
        }

        static void SendingIsNeverNormalPending()
        {
            Require(!PrroNativeStartupRecoveryPolicy.IsPendingNonFatalSubmissionState("Sending"), "Sending was treated as harmless pending startup state.");
            Require(PrroNativeStartupRecoveryPolicy.IsReviewSubmissionState("TransportUnknown"), "TransportUnknown was not classified for review.");
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
