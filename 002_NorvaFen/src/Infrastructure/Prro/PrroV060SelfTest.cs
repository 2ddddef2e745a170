/*
 * Checks that PrroNativeLocalWorkflowPolicy.MapStage maps a submission snapshot, built from a
 * state string and a send-attempt count, to the expected stage name. It also checks that null maps
 * to NotPrepared. The Signed pair shows the attempt count matters: zero attempts maps to
 * SignedNeedsReadiness and one attempt maps to RecoveryRequired. Each check throws
 * InvalidOperationException with its own message, and Run stops at the first mismatch.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV060SelfTest
    {
        public static void Run()
        {
            NullIsNotPrepared();
            PreparedNeedsKep();
            CleanSignedNeedsReadiness();
            SignedWithAttemptNeedsRecovery();
            UnknownNeedsReview();
            TerminalMaps();
        }
        private static void NullIsNotPrepared()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(null) == "NotPrepared", "Missing submission did not map NotPrepared.");
        }
        private static void PreparedNeedsKep()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(Row("Prepared", 0)) == "PreparedNeedsKep", "Prepared did not map to KEP stage.");
        }
        private static void CleanSignedNeedsReadiness()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(Row("Signed", 0)) == "SignedNeedsReadiness", "Clean Signed did not map readiness stage.");
        }
        /// <summary>
        /// The state is the same as in the clean Signed case, with one recorded send attempt. The
        /// stage must differ, so MapStage has to read SendAttemptCount and not only State.
        /// </summary>
        private static void SignedWithAttemptNeedsRecovery()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(Row("Signed", 1)) == "RecoveryRequired", "Signed row with prior send attempt looked safe.");
        }
        private static void UnknownNeedsReview()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(Row("TransportUnknown", 1)) == "NeedsReview", "TransportUnknown did not map review.");
        }
        private static void TerminalMaps()
        {
            Require(PrroNativeLocalWorkflowPolicy.MapStage(Row("Accepted", 1)) == "Accepted"
                && PrroNativeLocalWorkflowPolicy.MapStage(Row("Rejected", 1)) == "Rejected",
                "Terminal workflow mapping drifted.");
        }

        /// <summary>
        /// Sets only State and SendAttemptCount; every other snapshot member keeps its initial
        /// value.
        /// </summary>
        private static PrroNativeSubmissionSnapshot Row(string state, int attempts)
        {
            return new PrroNativeSubmissionSnapshot { State = state, SendAttemptCount = attempts };
        }
        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
