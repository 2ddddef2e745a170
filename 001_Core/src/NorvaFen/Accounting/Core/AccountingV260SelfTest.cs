/*
 * Checks empty provision readiness and recovery reports, plus how provision documents are
 * classified.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV260SelfTest
    {
        public static void Run()
        {
            var report = new ProvisionReadinessReport();
            if (!report.Ready) throw new InvalidOperationException("Empty provision readiness model should be ready.");
            // ExpenseProvisionUse must count as a manual evidence document type, and
            // ReceivableAllowanceOpeningBalance must map to the ReceivableAllowance provision
            // kind.
            if (!ProvisionDocumentLinkPolicy.IsManualEvidenceDocumentType("ExpenseProvisionUse") || ProvisionDocumentLinkPolicy.ExpectedProvisionKind("ReceivableAllowanceOpeningBalance") != "ReceivableAllowance") throw new InvalidOperationException("Provision recovery document classification failed.");
            var recovery = new ProvisionEvidenceRecoveryReport();
            // An empty recovery report must report no items that need attention.
            if (recovery.HasAttention) throw new InvalidOperationException("Empty provision recovery report must be clean.");
        }
    }
}
