/*
 * Tests the signing gate against submission snapshots that differ only in state, send-attempt
 * count and stored XML hash. A Prepared snapshot with zero attempts and a 64-character hash must
 * pass without an exception. A Signed or Sending state, a Prepared row that already has one
 * attempt, or the hash text bad must each be refused with InvalidOperationException.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV052SelfTest
    {
        public static void Run()
        {
            PreparedCanSign();
            SignedCannotSignAgain();
            SendingCannotSign();
            PriorAttemptBlocksSigning();
            InvalidHashBlocksSigning();
        }

        static void PreparedCanSign()
        {
            // This is the positive case: there is no try here, so any exception from the gate
            // propagates out of Run and fails the self-test.
            PrroNativeSigningPolicy.DemandCanSign(Fixture("Prepared", 0, new string('a', 64)));
        }

        static void SignedCannotSignAgain()
        {
            ExpectFailure(() => PrroNativeSigningPolicy.DemandCanSign(Fixture("Signed", 0, new string('a', 64))),
                "Signed document was allowed through Prepared signing gate.");
        }

        static void SendingCannotSign()
        {
            ExpectFailure(() => PrroNativeSigningPolicy.DemandCanSign(Fixture("Sending", 1, new string('a', 64))),
                "Sending document was allowed to sign again.");
        }

        static void PriorAttemptBlocksSigning()
        {
            ExpectFailure(() => PrroNativeSigningPolicy.DemandCanSign(Fixture("Prepared", 1, new string('a', 64))),
                "Prepared row with send attempt was allowed to sign.");
        }

        static void InvalidHashBlocksSigning()
        {
            ExpectFailure(() => PrroNativeSigningPolicy.DemandCanSign(Fixture("Prepared", 0, "bad")),
                "Invalid durable XML SHA was accepted.");
        }

        /// <summary>
        /// Keeps every identity field fixed so that each case isolates one rule; only the three
        /// parameters vary between cases.
        /// </summary>
        static PrroNativeSubmissionSnapshot Fixture(string state, int attempts, string sha)
        {
            return new PrroNativeSubmissionSnapshot { FiscalJobId = 11, StoreId = 1, FiscalProfileId = 7,
                SourceKind = "Sale", SourceId = 10, DocumentUid = "795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE",
                LocalNumber = 123, DocumentTypeCode = 0, FiscalNumber = "4000002411", XmlSha256 = sha,
                State = state, SendAttemptCount = attempts };
        }

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }
    }
}
