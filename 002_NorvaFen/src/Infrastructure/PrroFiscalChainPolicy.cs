/*
 * Decides whether a fiscal job's envelope may go to sending, giving one of "NeedsReview",
 * "Blocked" or "Ready" from EvaluateEnvelope and a matching reason text from ExplainEnvelope. Both
 * methods run the same checks in the same order, so the reason describes the check that produced
 * the state. IsSha256 and IsRegularLocalNumberCandidate are the shared field checks, and the two
 * constants bound the range of ordinary check numbers.
 */
using System;

namespace NorvaFen.Infrastructure
{
    public static class PrroFiscalChainPolicy
    {
        /// <summary>
        /// The two reserved local numbers sit at both ends of the non-negative int range, and
        /// IsRegularLocalNumberCandidate excludes both, so a regular check number must lie in
        /// 1..int.MaxValue-1.
        /// </summary>
        public const int OpenShiftLocalNumber = 0;
        public const int PingLocalNumber = int.MaxValue;

        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case, the text form of a 32-byte
        /// digest; null, whitespace, 63 characters or a single 'g' all give false.
        /// </summary>
        public static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') ||
                           (c >= 'a' && c <= 'f') ||
                           (c >= 'A' && c <= 'F');
                if (!hex)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A numeric value is not a proof of uniqueness. Until protocol controls close the
        /// remaining race/concurrency gaps, this can only be treated as a candidate and the
        /// current policy still refuses to auto-assign production fiscal numbers.
        /// </summary>
        public static bool IsRegularLocalNumberCandidate(int? value)
        {
            return value.HasValue && value.Value > 0 && value.Value < PingLocalNumber;
        }

        /// <summary>
        /// Always false, so no caller that consults it auto-assigns a regular local number.
        /// </summary>
        public static bool CanAutoAssignRegularLocalNumber
        {
            get { return false; }
        }

        public static string EvaluateEnvelope(
            string jobStatus,
            bool hasFrozenPayload,
            string payloadSha256,
            string chainTrustState,
            string previousXmlSha256,
            int? checkLocalNumber)
        {
            // Jobs already handed to transport or waiting for review are checked first, before any
            // payload test, because their outcome is unknown; a Sending job with a perfect payload
            // still gives NeedsReview, not Ready.
            if (string.Equals(jobStatus, "Sending", StringComparison.Ordinal) ||
                string.Equals(jobStatus, "NeedsReview", StringComparison.Ordinal))
            {
                return "NeedsReview";
            }

            if (!hasFrozenPayload || !IsSha256(payloadSha256))
                return "Blocked";

            if (!string.Equals(chainTrustState, "Trusted", StringComparison.Ordinal))
                return "Blocked";

            if (!IsSha256(previousXmlSha256))
                return "Blocked";

            // Null, OpenShiftLocalNumber and PingLocalNumber all block here, so only a number such
            // as 1 or 42 reaches Ready.
            if (!IsRegularLocalNumberCandidate(checkLocalNumber))
                return "Blocked";

            return "Ready";
        }

        public static string ExplainEnvelope(
            string jobStatus,
            bool hasFrozenPayload,
            string payloadSha256,
            string chainTrustState,
            string previousXmlSha256,
            int? checkLocalNumber)
        {
            // Must stay in step with EvaluateEnvelope: a check added or reordered there without
            // the same change here makes the stored reason contradict the state.
            if (string.Equals(jobStatus, "Sending", StringComparison.Ordinal) ||
                string.Equals(jobStatus, "NeedsReview", StringComparison.Ordinal))
            {
                return "Transport handoff невизначений. Blind retry/перепризначення local_number заборонено.";
            }
            if (!hasFrozenPayload || !IsSha256(payloadSha256))
                return "Немає Frozen fiscal payload із валідним SHA-256.";
            if (!string.Equals(chainTrustState, "Trusted", StringComparison.Ordinal))
                return "Немає довіреного chain anchor для цього ПРРО. Потрібна звірка lastChk/accepted response.";
            if (!IsSha256(previousXmlSha256))
                return "Немає валідного SHA-256 попереднього XML для hash-chain.";
            if (!IsRegularLocalNumberCandidate(checkLocalNumber))
                return "Check.local_number для Sale/Return ще не призначено: автоматична нумерація заблокована до перевіреного protocol rule.";
            return "Frozen payload, trusted previous XML hash і перевірений local_number присутні.";
        }
    }
}
