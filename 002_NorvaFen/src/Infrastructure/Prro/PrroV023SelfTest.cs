/*
 * Checks PrroExecutionEvidencePolicy.Build, which turns a plan row and a contract snapshot into
 * canonical evidence text and its SHA-256. Two builds from the same inputs must give the same
 * hash. The canonical text must not contain captured_at. Changing either the chain anchor or the
 * contract fingerprint must change the hash. The row and contract are changed in place between
 * builds, so each change is undone before the next one, keeping a single varying input per
 * comparison.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV023SelfTest
    {
        public static void Run()
        {
            // The row is already DryRunReady, with matching payload hashes and matching anchor
            // hashes, like a row the plan policy would accept.
            PrroExecutionPlanRow row = new PrroExecutionPlanRow
            {
                StoreId = 1,
                FiscalJobId = 10,
                FiscalProfileId = 2,
                FiscalNumber = "FN",
                OperationType = "Sale",
                SourceDocumentId = 5,
                JobStatus = "Pending",
                PayloadSha256 = new string('a', 64),
                EnvelopePayloadSha256 = new string('a', 64),
                EnvelopePreviousXmlSha256 = new string('b', 64),
                CurrentPreviousXmlSha256 = new string('b', 64),
                CheckLocalNumber = 12,
                ShiftStatus = "Open",
                ActivationState = "ActivationReady",
                State = "DryRunReady",
                PlanSha256 = new string('c', 64),
                BlockReason = "Remote executor disabled"
            };
            PrroProtocolContractSnapshot contract = new PrroProtocolContractSnapshot
            {
                RequiredProtocolRevision = "2.1.7",
                ContractFingerprint = new string('d', 64),
                RuntimeTypeId = "test-runtime",
                TestOnlyBoundaryVerified = true,
                SignerPublicKeyId = "pub",
                XmlEmitterId = "xml",
                LocalNumberRuleId = "num",
                RemoteSaleReturnExecutionWired = false,
                ProductionExecutionEnabled = false
            };
            // Two back-to-back builds from the same objects are the determinism check.
            PrroExecutionEvidenceRow first = PrroExecutionEvidencePolicy.Build(row, contract);
            PrroExecutionEvidenceRow second = PrroExecutionEvidencePolicy.Build(row, contract);
            Require(first.EvidenceSha256.Length == 64, "Evidence SHA-256 має бути 64 hex символи.");
            Require(string.Equals(first.EvidenceSha256, second.EvidenceSha256, StringComparison.Ordinal), "Однаковий execution evidence має бути deterministic.");
            // Any capture timestamp has to stay out of the canonical text; otherwise repeated
            // builds could not hash the same.
            Require(first.CanonicalEvidence.IndexOf("captured_at", StringComparison.OrdinalIgnoreCase) < 0, "Timestamp не повинен входити у canonical evidence hash.");
            row.CurrentPreviousXmlSha256 = new string('e', 64);
            PrroExecutionEvidenceRow afterChainChange = PrroExecutionEvidencePolicy.Build(row, contract);
            Require(!string.Equals(first.EvidenceSha256, afterChainChange.EvidenceSha256, StringComparison.Ordinal), "Зміна chain anchor повинна змінити evidence hash.");
            // Restoring the anchor makes the next build differ from first only in the contract
            // fingerprint.
            row.CurrentPreviousXmlSha256 = new string('b', 64);
            contract.ContractFingerprint = new string('f', 64);
            PrroExecutionEvidenceRow afterContractChange = PrroExecutionEvidencePolicy.Build(row, contract);
            Require(!string.Equals(first.EvidenceSha256, afterContractChange.EvidenceSha256, StringComparison.Ordinal), "Зміна protocol contract повинна змінити evidence hash.");
            // The contract has ProductionExecutionEnabled set to false, and the evidence row is
            // expected to keep that value.
            Require(!first.ProductionExecutionEnabled, "TEST evidence не повинен містити увімкнену production execution policy.");
        }

        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
