/*
 * Pins the precedence of PrroNativeAcceptancePolicy.FinalStatus over its three counts. A nonzero
 * first count (1, 3, 5) gives LOCAL_INTEGRATION_BLOCKED. With the first count at zero, a nonzero
 * second count (0, 1, 5) gives NEEDS_REVIEW. Only the third count (0, 0, 2) gives physical
 * validation required, and all zeros give ready.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV063SelfTest
    {
        public static void Run()
        {
            RealBlockWins();
            ReviewWinsExpected();
            ExpectedOnlyMeansPhysicalValidation();
            EmptyMeansLocalReady();
        }
        private static void RealBlockWins()
        {
            Require(PrroNativeAcceptancePolicy.FinalStatus(1,3,5) == "LOCAL_INTEGRATION_BLOCKED", "Real local blocker did not win acceptance classification.");
        }
        private static void ReviewWinsExpected()
        {
            Require(PrroNativeAcceptancePolicy.FinalStatus(0,1,5) == "LOCAL_INTEGRATION_NEEDS_REVIEW", "NeedsReview did not outrank expected physical blockers.");
        }
        private static void ExpectedOnlyMeansPhysicalValidation()
        {
            // Two expected blocks with no real blockers and no reviews must produce a status other
            // than the blocked or review ones.
            Require(PrroNativeAcceptancePolicy.FinalStatus(0,0,2) == "LOCAL_READY_PHYSICAL_VALIDATION_REQUIRED", "Expected KEP/date_time/transport blocks looked like implementation failure.");
        }
        private static void EmptyMeansLocalReady()
        {
            Require(PrroNativeAcceptancePolicy.FinalStatus(0,0,0) == "LOCAL_INTEGRATION_READY", "Clean acceptance matrix was not ready.");
        }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
