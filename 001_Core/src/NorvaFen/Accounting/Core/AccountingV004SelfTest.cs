/*
 * Runs three checks in order, each throwing InvalidOperationException on failure: the document
 * number format, rejection of an empty draft, and rejection of a draft with a negative line total.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV004SelfTest
    {
        public static void Run()
        {
            NumberFormatting();
            InvalidDraftFails();
            NegativeLineFails();
        }

        private static void NumberFormatting()
        {
            // Pins the format to the year, a hyphen and the sequence padded to eight digits, so
            // 2026 and 15 give "2026-00000015".
            Require(DocumentNumberPolicy.Format(2026, 15L) == "2026-00000015",
                "Document numbering format changed.");
        }

        private static void InvalidDraftFails()
        {
            ExpectFailure(delegate
            {
                AccountingDocumentPolicy.DemandValidDraft(
                    new AccountingDocumentDraft());
            });
        }

        private static void NegativeLineFails()
        {
            // The header is filled, so this case differs from the empty draft mainly by the line
            // whose LineTotalMinor is -1.
            var draft = new AccountingDocumentDraft
            {
                OrganizationId = 1,
                DocumentType = "RetailSale",
                DocumentDateLocal = new DateTime(2026, 8, 25),
                AccountingDateLocal = new DateTime(2026, 8, 25),
                CurrencyCode = "UAH",
                TotalMinor = 100
            };
            draft.Lines.Add(new AccountingDocumentLineDraft
            {
                LineTotalMinor = -1
            });
            ExpectFailure(delegate
            {
                AccountingDocumentPolicy.DemandValidDraft(draft);
            });
        }

        /// <summary>
        /// Only InvalidOperationException counts as the expected failure. Other exception types
        /// propagate unchanged, and a call that throws nothing becomes a thrown
        /// InvalidOperationException.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(
                "Expected failure did not occur.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
