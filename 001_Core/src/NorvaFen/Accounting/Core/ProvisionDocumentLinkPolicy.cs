/*
 * Ties provision documents to a provision policy through a document component. Building a document
 * adds one ProvisionPolicy component whose dimension value is the policy's stable UID. Posting
 * handlers later call RequirePolicyComponent to make sure exactly one such component exists and
 * matches the document total. The type predicates and ExpectedProvisionKind classify the four
 * manual-evidence document types.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class ProvisionDocumentLinkPolicy
    {
        /// <summary>
        /// The component code and the dimension type share the same text, and both are checked
        /// separately when a document is verified.
        /// </summary>
        public const string ComponentCode = "ProvisionPolicy";
        public const string DimensionTypeCode = "ProvisionPolicy";

        /// <summary>
        /// The UID is trimmed, and the amount must be positive. The amount is meant to equal the
        /// document total, which RequirePolicyComponent enforces later.
        /// </summary>
        public static AccountingDocumentComponentDraft BuildPolicyComponent(string policyStableUid, long amountMinor)
        {
            var stable = (policyStableUid ?? string.Empty).Trim();
            if (stable.Length == 0) throw new InvalidOperationException("Provision policy stable UID is required.");
            if (amountMinor <= 0) throw new InvalidOperationException("Provision-linked document amount must be positive.");
            return new AccountingDocumentComponentDraft
            {
                ComponentCode = ComponentCode,
                AmountMinor = amountMinor,
                DimensionTypeCode = DimensionTypeCode,
                DimensionValueStableUid = stable
            };
        }

        public static AccountingDocumentComponentDraft RequirePolicyComponent(AccountingDocumentSnapshot document)
        {
            if (document == null) throw new ArgumentNullException("document");
            AccountingDocumentComponentDraft found = null;
            // Null components and components with other codes are skipped. A second matching
            // component throws at once, so a document never gets past this point with two policy
            // links.
            foreach (var component in document.Components)
            {
                if (component == null || !string.Equals(component.ComponentCode, ComponentCode, StringComparison.Ordinal)) continue;
                if (found != null) throw new InvalidOperationException("Provision document contains duplicate ProvisionPolicy components.");
                found = component;
            }
            // Example: a document totalling 12,500 whose policy component holds 12,000 throws
            // here. So does a single component with the wrong dimension type or a blank UID.
            if (found == null || found.AmountMinor != document.TotalMinor
                || !string.Equals(found.DimensionTypeCode, DimensionTypeCode, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(found.DimensionValueStableUid))
                throw new InvalidOperationException("Provision document requires one ProvisionPolicy component equal to document total.");
            return found;
        }

        /// <summary>
        /// The two usage types plus the two opening-balance types, matching exactly the inputs
        /// ExpectedProvisionKind accepts.
        /// </summary>
        public static bool IsManualEvidenceDocumentType(string documentType)
        {
            return documentType == "ExpenseProvisionUse"
                || documentType == "ReceivableAllowanceWriteOff"
                || documentType == "ExpenseProvisionOpeningBalance"
                || documentType == "ReceivableAllowanceOpeningBalance";
        }

        public static bool IsUsageDocumentType(string documentType)
        {
            return documentType == "ExpenseProvisionUse" || documentType == "ReceivableAllowanceWriteOff";
        }

        /// <summary>
        /// Maps a document type to the provision kind its policy must have: ExpenseProvision for
        /// expense use and expense opening balance, ReceivableAllowance for write-off and allowance
        /// opening balance.
        /// </summary>
        public static string ExpectedProvisionKind(string documentType)
        {
            if (documentType == "ExpenseProvisionUse" || documentType == "ExpenseProvisionOpeningBalance") return "ExpenseProvision";
            if (documentType == "ReceivableAllowanceWriteOff" || documentType == "ReceivableAllowanceOpeningBalance") return "ReceivableAllowance";
            throw new InvalidOperationException("Document type is not a provision manual-evidence document.");
        }
    }
}
