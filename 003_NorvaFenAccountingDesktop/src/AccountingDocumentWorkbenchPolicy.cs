/*
 * Answers which workbench actions a document or account allows, by exact, case-sensitive
 * comparison of state and type strings. Also finds the document's original posted journal entry,
 * the entry that a reversal targets.
 */
using System;
using System.Linq;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDocumentWorkbenchPolicy
    {
        public static bool CanPost(string state)
        {
            // Posting and cancelling both require the Draft state. A null state, or one that
            // differs only in case, returns false.
            return string.Equals(state, "Draft", StringComparison.Ordinal);
        }

        public static bool CanCancel(string state)
        {
            return string.Equals(state, "Draft", StringComparison.Ordinal);
        }

        public static bool CanReverse(string state)
        {
            // Only Posted documents can be reversed; Draft ones are cancelled instead.
            return string.Equals(state, "Posted", StringComparison.Ordinal);
        }

        public static bool CanEdit(string state, string sourceKind, string documentType)
        {
            // All three conditions must hold. For example, a Draft document from another source
            // kind is not editable, even when its type is editable.
            return string.Equals(state, "Draft", StringComparison.Ordinal)
                && string.Equals(sourceKind, "Manual", StringComparison.Ordinal)
                && (ManualAccountingDocumentFactory.IsEditableManualType(documentType)
                    || PrimaryAccountingDocumentFactory.IsEditableManualType(documentType));
        }

        public static bool CanUseInPlainManualOperation(
            AccountingAccountDirectoryRow account)
        {
            // Null, inactive accounts and accounts closed to manual posting are rejected before
            // the type is checked.
            if (account == null || !account.IsActive || !account.AllowManualPosting)
                return false;
            // For example, an active Asset account that allows manual posting still returns false,
            // because only Expense, Revenue and Equity pass.
            return account.AccountType == "Expense"
                || account.AccountType == "Revenue"
                || account.AccountType == "Equity";
        }

        public static long FindOriginalPostedJournalEntryId(AccountingDocumentDetail detail)
        {
            if (detail == null) throw new ArgumentNullException("detail");
            // Takes the first match in the list's order, skipping entries that reverse another
            // entry and entries that are not Posted.
            var original = detail.JournalEntries.FirstOrDefault(x => !x.ReversesEntryId.HasValue
                && string.Equals(x.State, "Posted", StringComparison.Ordinal));
            // A document with no qualifying entry throws instead of returning a default id.
            if (original == null)
                throw new InvalidOperationException("Для документа не знайдено вихідну проведену бухгалтерську проводку.");
            return original.Id;
        }
    }
}
