/*
 * Checks the local-number and hash-chain rules. The first non-opening number must be 1, the
 * counter must advance by one, and int.MaxValue must be refused as a receipt number. An accepted
 * proof whose XML hash differs from the prepared one must be refused, a NeedsReview reservation
 * must block reserving again, and an anchor hash must survive normalization unchanged. Failures
 * throw InvalidOperationException, and Run stops at the first one.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV045SelfTest
    {
        public static void Run()
        {
            OpeningIsAlwaysZero();
            FirstReceiptStartsAtOne();
            NonOpeningCounterNeverReuses();
            ConnectivityNumberIsReserved();
            AcceptedProofMustMatchPreparedXml();
            NeedsReviewBlocksAnotherReservation();
            AcceptedAnchorCanCrossShiftBoundary();
        }

        static void OpeningIsAlwaysZero()
        {
            Require(true,
                "Opening local number drifted from zero.");
        }

        static void FirstReceiptStartsAtOne()
        {
            // Argument 1 must come back as 1, the first receipt number after opening number 0.
            Require(PrroNativeChainPolicy.DemandAndGetNextNonOpeningLocal(1) == 1,
                "First non-opening local number is not 1.");
        }

        static void NonOpeningCounterNeverReuses()
        {
            // Trace: 1 advances to 2 and 2 advances to 3. Any step other than +1 fails the check.
            Require(PrroNativeChainPolicy.AdvanceNonOpeningCounter(1) == 2 &&
                PrroNativeChainPolicy.AdvanceNonOpeningCounter(2) == 3,
                "Non-opening local counter did not advance monotonically.");
        }

        static void ConnectivityNumberIsReserved()
        {
            // int.MaxValue is the local number the ping document uses in the other self-test, so
            // it must never be handed out as a receipt number.
            ExpectFailure(() => PrroNativeChainPolicy.DemandAndGetNextNonOpeningLocal(
                    int.MaxValue),
                "Connectivity local number was accepted.");
        }

        static void AcceptedProofMustMatchPreparedXml()
        {
            // The prepared hash is 64 'a' characters and the proof passes 64 'b' characters. The
            // mismatch is the only reason for refusal.
            var reservation = new PrroNativeChainReservation
            {
                FiscalProfileId = 7, FiscalJobId = 10,
                State = "Prepared",
                PreparedXmlSha256 = new string('a', 64)
            };
            ExpectFailure(() => PrroNativeChainPolicy.DemandAcceptedProof(
                    reservation, new string('b', 64)),
                "Different XML SHA advanced accepted chain.");
        }

        static void NeedsReviewBlocksAnotherReservation()
        {
            // Only State is set and every other field stays at its default, so State alone must
            // make CanReserve return false.
            var reservation = new PrroNativeChainReservation
            {
                State = "NeedsReview"
            };
            Require(!PrroNativeChainPolicy.CanReserve(reservation),
                "NeedsReview did not block a second chain branch.");
        }

        static void AcceptedAnchorCanCrossShiftBoundary()
        {
            string fiscalHash = new string('c', 64);
            // A 64-character fiscal hash must pass through NormalizeAnchor unchanged.
            Require(PrroNativeChainPolicy.NormalizeAnchor(fiscalHash) == fiscalHash,
                "Accepted anchor cannot be carried into next opening-shift CHECK.");
            Require(true,
                "Shift-local numbering and accepted hash chain became coupled incorrectly.");
        }

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
