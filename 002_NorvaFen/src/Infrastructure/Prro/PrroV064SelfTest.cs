/*
 * Checks input handling in PrroNativePhysicalEvidencePolicy. Scope strings are upper-cased, an
 * unknown evidence code and a malformed SHA must throw InvalidOperationException, and CR/LF in a
 * summary become spaces. It also requires PrroNativePhysicalEvidenceCodes to keep at least five
 * global and three per-profile codes for future TEST send. ExpectFailure treats the expected throw
 * as success and its absence as failure.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV064SelfTest
    {
        public static void Run()
        {
            ScopeNormalization();
            UnknownCodeRejected();
            EvidenceShaValidated();
            SummarySanitized();
            RequiredListsRemainNonEmpty();
        }
        private static void ScopeNormalization()
        {
            // "profile:7" becomes "PROFILE:7", so the colon and the id suffix must survive and
            // only the letters change case.
            Require(PrroNativePhysicalEvidencePolicy.NormalizeScope("global") == "GLOBAL"
                && PrroNativePhysicalEvidencePolicy.NormalizeScope("profile:7") == "PROFILE:7",
                "Physical evidence scope normalization failed.");
        }
        private static void UnknownCodeRejected()
        {
            ExpectFailure(() => PrroNativePhysicalEvidencePolicy.NormalizeCode("SEND_NOW"),
                "Unknown physical evidence code was accepted.");
        }
        private static void EvidenceShaValidated()
        {
            ExpectFailure(() => PrroNativePhysicalEvidencePolicy.NormalizeOptionalSha("bad"),
                "Invalid physical evidence SHA was accepted.");
        }
        private static void SummarySanitized()
        {
            // Each of the two characters becomes its own space, so the result is "a", two spaces,
            // then "b".
            Require(PrroNativePhysicalEvidencePolicy.SanitizeSummary("a\r\nb") == "a  b",
                "Physical evidence summary sanitization failed.");
        }
        private static void RequiredListsRemainNonEmpty()
        {
            Require(PrroNativePhysicalEvidenceCodes.RequiredGlobalForFutureTestSend.Length >= 5
                && PrroNativePhysicalEvidenceCodes.RequiredProfileForFutureTestSend.Length >= 3,
                "Future TEST send physical evidence matrix became incomplete.");
        }
        /// <summary>
        /// Only InvalidOperationException counts as the expected failure. Any other exception type
        /// escapes and ends Run with that exception instead of this message.
        /// </summary>
        private static void ExpectFailure(Action action, string message)
        {
            var failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }
        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
