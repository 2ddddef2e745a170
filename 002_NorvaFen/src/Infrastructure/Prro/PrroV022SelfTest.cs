/*
 * Exercises PrroExecutionPlanPolicy with an in-memory, fully consistent plan row and a hand-built
 * contract snapshot, without touching any registry. ReadyRow is the baseline. Each case rebuilds
 * it, changes one field, evaluates it again, and checks the resulting State and PlanSha256. The
 * cases check that DryRunReady does not allow execution and that the 64-character hash is
 * deterministic. They also check that the hash follows the chain anchor. Finally they expect
 * Blocked or NeedsReview for mismatched hashes, a Sending job and an unverified contract.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV022SelfTest
    {
        public static void Run()
        {
            // remote is false, so even this consistent row is expected to stop at DryRunReady.
            PrroProtocolContractSnapshot contract = VerifiedContract(false);
            PrroExecutionPlanRow row = ReadyRow();
            PrroExecutionPlanPolicy.Evaluate(row, contract);
            Require(row.State == "DryRunReady",
                "Executor-disabled verified fixture must stop at DryRunReady.");
            Require(!PrroExecutionPlanPolicy.CanExecute(row), "DryRunReady must not authorize transport.");
            Require(row.PlanSha256 != null && row.PlanSha256.Length == 64, "Plan SHA-256 missing.");
            // Two rows built separately but with the same values, evaluated against the same
            // contract, must hash the same.
            PrroExecutionPlanRow same = ReadyRow();
            PrroExecutionPlanPolicy.Evaluate(same, contract);
            Require(string.Equals(row.PlanSha256, same.PlanSha256, StringComparison.Ordinal), "Execution plan hash is not deterministic.");
            PrroExecutionPlanRow stale = ReadyRow();
            // The current anchor becomes 'b'×64 while the envelope still records 'd'×64 as its
            // previous hash, so the two no longer match.
            stale.CurrentPreviousXmlSha256 = Hash('b');
            PrroExecutionPlanPolicy.Evaluate(stale, contract);
            Require(stale.State == "Blocked", "Stale chain anchor must block dry-run.");
            Require(!string.Equals(row.PlanSha256, stale.PlanSha256, StringComparison.Ordinal), "Chain change did not change plan hash.");
            PrroExecutionPlanRow mismatch = ReadyRow();
            // The envelope payload hash 'c'×64 no longer matches the frozen payload hash 'a'×64.
            mismatch.EnvelopePayloadSha256 = Hash('c');
            PrroExecutionPlanPolicy.Evaluate(mismatch, contract);
            Require(mismatch.State == "Blocked", "Payload SHA mismatch must block dry-run.");
            PrroExecutionPlanRow sending = ReadyRow();
            sending.JobStatus = "Sending";
            // A start time is set as well, so the row looks like a send already in progress.
            sending.SendStartedAt = DateTime.UtcNow;
            PrroExecutionPlanPolicy.Evaluate(sending, contract);
            Require(sending.State == "NeedsReview", "Sending must become NeedsReview, never retry-ready.");
            PrroExecutionPlanRow config = ReadyRow();
            // protocolReady false clears both the emitter and rule verification flags, while the
            // runtime, boundary and signer flags stay true.
            PrroExecutionPlanPolicy.Evaluate(config, VerifiedContract(false, false));
            Require(config.State == "Blocked", "Unverified protocol contract bypassed dry-run gate.");
        }

        private static PrroExecutionPlanRow ReadyRow()
        {
            // Each pair of related hashes matches: payload and envelope payload are both 'a'×64,
            // and envelope previous and current previous are both 'd'×64. All revisions are the
            // same string, and activation is already ActivationReady.
            return new PrroExecutionPlanRow { StoreId = 1, FiscalJobId = 7, FiscalProfileId = 2, FiscalProfileName = "PRRO", LegalEntityName = "FOP", FiscalNumber = "4000000001", OperationType = "Sale", SourceDocumentId = 11, JobStatus = "Pending", IdempotencyKey = "job-7", PayloadSnapshotId = 70, PayloadStatus = "Frozen", PayloadSha256 = Hash('a'), PayloadProtocolRevision = "SZZD_RRO_2.1.7", XmlSchemaStatus = "Verified", EnvelopeState = "Ready", CheckLocalNumber = 101, EnvelopePayloadSha256 = Hash('a'), EnvelopePreviousXmlSha256 = Hash('d'), ChainTrustState = "Trusted", CurrentPreviousXmlSha256 = Hash('d'), ShiftStatus = "Open", ActivationState = "ActivationReady" };
        }

        private static PrroProtocolContractSnapshot VerifiedContract(bool remote, bool protocolReady = true)
        {
            return new PrroProtocolContractSnapshot { RequiredProtocolRevision = "SZZD_RRO_2.1.7", RuntimeConfigured = true, TestOnlyBoundaryVerified = true, SignerConfigured = true, XmlEmitterVerified = protocolReady, XmlEmitterProtocolRevision = "SZZD_RRO_2.1.7", RegularLocalNumberRuleVerified = protocolReady, LocalNumberProtocolRevision = "SZZD_RRO_2.1.7", RemoteSaleReturnExecutionWired = remote, ProductionExecutionEnabled = false, ContractFingerprint = Hash('f') };
        }

        /// <summary>
        /// Repeats one character 64 times; any of 'a' to 'f' gives valid lowercase hex, and each
        /// character gives a different value.
        /// </summary>
        private static string Hash(char c) { return new string(c, 64); }
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
