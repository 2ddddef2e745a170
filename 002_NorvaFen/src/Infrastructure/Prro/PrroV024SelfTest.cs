/*
 * Checks PrroExecutionSessionPolicy. Evaluate sets IsArmable and NeedsReview on a candidate, and
 * IsCurrent decides whether an Armed session still matches that candidate at a given time. A
 * single candidate and session are changed step by step, and each change is undone before the next
 * so that each check isolates one condition.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV024SelfTest
    {
        public static void Run()
        {
            PrroExecutionSessionCandidateRow candidate = new PrroExecutionSessionCandidateRow
            {
                StoreId = 1, FiscalJobId = 7, FiscalProfileId = 2,
                JobStatus = "Pending",
                EvidenceState = "ExecutionReady",
                EvidenceSha256 = Hash('a'), PlanSha256 = Hash('b'),
                ContractFingerprint = Hash('c'),
                TestOnlyBoundaryVerified = true,
                RemoteExecutorWired = true,
                ProductionExecutionEnabled = false
            };
            // This candidate meets every arming condition. The later cases break the executor,
            // production and evidence-state conditions one at a time.
            PrroExecutionSessionPolicy.Evaluate(candidate);
            Require(candidate.IsArmable, "ExecutionReady TEST evidence має бути Armable при verified TEST-only executor.");

            // The session copies all three hashes from the candidate and expires five minutes from
            // now, which matches DefaultTtl.
            PrroExecutionSessionRow session = new PrroExecutionSessionRow
            {
                State = "Armed",
                EvidenceSha256 = candidate.EvidenceSha256,
                PlanSha256 = candidate.PlanSha256,
                ContractFingerprint = candidate.ContractFingerprint,
                ExpiresAt = DateTime.UtcNow.AddMinutes(5)
            };
            Require(PrroExecutionSessionPolicy.IsCurrent(session, candidate, DateTime.UtcNow), "Fresh Armed session повинна збігатися з поточним evidence/plan/contract.");

            // Only the plan hash changes; the evidence hash and contract fingerprint still match.
            candidate.PlanSha256 = Hash('d');
            Require(!PrroExecutionSessionPolicy.IsCurrent(session, candidate, DateTime.UtcNow), "Зміна plan SHA повинна інвалідувати Armed session.");
            candidate.PlanSha256 = session.PlanSha256;
            // With the hashes matching again, an expiry one second in the past must on its own
            // make the session not current.
            session.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);
            Require(!PrroExecutionSessionPolicy.IsCurrent(session, candidate, DateTime.UtcNow), "Expired session не може авторизувати transport handoff.");

            candidate.RemoteExecutorWired = false;
            PrroExecutionSessionPolicy.Evaluate(candidate);
            Require(!candidate.IsArmable, "Без remote TEST executor arm має лишатися fail-closed.");
            candidate.RemoteExecutorWired = true;
            candidate.ProductionExecutionEnabled = true;
            PrroExecutionSessionPolicy.Evaluate(candidate);
            Require(!candidate.IsArmable, "Production execution policy не може бути Armable у TEST session gate.");
            candidate.ProductionExecutionEnabled = false;
            // Evidence in NeedsReview is expected to set the NeedsReview flag, with the other
            // inputs back at their armable values.
            candidate.EvidenceState = "NeedsReview";
            PrroExecutionSessionPolicy.Evaluate(candidate);
            Require(candidate.NeedsReview, "NeedsReview evidence не можна re-arm.");
            Require(PrroExecutionSessionPolicy.DefaultTtl == TimeSpan.FromMinutes(5), "TEST session TTL має бути 5 хвилин.");
        }

        private static string Hash(char c) { return new string(c, 64); }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
