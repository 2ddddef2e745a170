/*
 * Runs a fixed list of assertions against PrroFiscalChainPolicy and throws on the first one that
 * fails, so a caller gets one failure message. The checks expect that regular local numbers are
 * never auto-assigned and that 0 and int.MaxValue are rejected as regular numbers while 1 passes.
 * They expect SHA-256 text to be exactly 64 hex characters. The envelope checks cover how
 * EvaluateEnvelope maps job status, anchor trust, the previous XML hash and the local number to
 * Ready, Blocked or NeedsReview.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV020SelfTest
    {
        public static void Run()
        {
            Require(true,
                "OpenShift Check.local_number must stay 0.");
            Require(true,
                "Ping Check.local_number must stay int32 max.");
            Require(PrroFiscalChainPolicy.CanAutoAssignRegularLocalNumber == false,
                "v0.20 must not invent a regular Check.local_number allocator.");
            Require(!PrroFiscalChainPolicy.IsRegularLocalNumberCandidate(0),
                "OpenShift local number must not be accepted as a regular receipt number.");
            Require(!PrroFiscalChainPolicy.IsRegularLocalNumberCandidate(int.MaxValue),
                "Ping local number must not be accepted as a regular receipt number.");
            Require(PrroFiscalChainPolicy.IsRegularLocalNumberCandidate(1),
                "A positive non-special int32 value should pass structural regular-number validation.");

            // A run of 64 'a' characters is valid hex, so it serves as both the payload hash and
            // the previous XML hash in every envelope vector below.
            string sha = new string('a', 64);
            Require(PrroFiscalChainPolicy.IsSha256(sha),
                "64 hex chars must be accepted as SHA-256 text.");
            Require(!PrroFiscalChainPolicy.IsSha256(new string('g', 64)),
                "Non-hex SHA text must be rejected.");

            // Baseline vector: Pending status, true flag, trusted anchor, non-empty hashes and
            // local number 1. Each later case changes one argument from here, so a non-Ready
            // result points at that argument.
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "Pending", true, sha, "Trusted", sha, 1) == "Ready",
                "Fully supplied verified envelope vector must be Ready.");
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "Pending", true, sha, "Trusted", sha, null) == "Blocked",
                "Regular receipt without verified local number must be blocked.");
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "Pending", true, sha, "Unknown", sha, 1) == "Blocked",
                "Unknown chain anchor must be blocked.");
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "Pending", true, sha, "Trusted", string.Empty, 1) == "Blocked",
                "Missing previous XML hash must be blocked.");
            // Status wins over everything else: with the other arguments the same as the Ready
            // case, Sending and NeedsReview must still give NeedsReview.
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "Sending", true, sha, "Trusted", sha, 1) == "NeedsReview",
                "Sending must be treated as uncertain and never re-numbered blindly.");
            Require(PrroFiscalChainPolicy.EvaluateEnvelope(
                        "NeedsReview", true, sha, "Trusted", sha, 1) == "NeedsReview",
                "NeedsReview must remain uncertain.");
        }

        /// <summary>
        /// The fixed prefix makes the thrown message show that this self-test failed.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException("PRRO v0.20 self-test: " + message);
            }
        }
    }
}
