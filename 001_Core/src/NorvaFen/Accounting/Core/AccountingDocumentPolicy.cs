/*
 * Checks an accounting document draft before it is stored, throwing InvalidOperationException at
 * the first rule it breaks. The header is checked first, then each collection in turn: lines,
 * payments, amount components and direct posting lines. Payments are summed with overflow
 * checking, and they must match the document total only when at least one payment exists. Nothing
 * on the draft is modified; the method either returns or throws.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingDocumentPolicy
    {
        /// <summary>
        /// Validates the header, lines, payments, components and direct posting lines of a document.
        /// </summary>
        public static void DemandValidDraft(AccountingDocumentDraft value)
        {
            // A missing draft is an argument error; every other failure is an
            // InvalidOperationException whose message names the broken rule.
            if (value == null)
                throw new ArgumentNullException("value");
            if (value.OrganizationId <= 0L)
                throw new InvalidOperationException("Document Organization is required.");
            if (string.IsNullOrWhiteSpace(value.DocumentType) || value.DocumentType.Trim().Length > 64)
                throw new InvalidOperationException("Document type is invalid.");
            // default(DateTime) stands for an unset date, so both dates must be assigned; no
            // ordering between them is required.
            if (value.DocumentDateLocal == default(DateTime) || value.AccountingDateLocal == default(DateTime))
                throw new InvalidOperationException("Document/accounting date is required.");
            if (string.IsNullOrWhiteSpace(value.CurrencyCode) || value.CurrencyCode.Trim().Length != 3)
                throw new InvalidOperationException("Document currency is invalid.");
            if (value.TotalMinor < 0L)
                throw new InvalidOperationException("Document total cannot be negative.");
            // A null source kind counts as Manual. A set value is trimmed and compared
            // case-sensitively, so "manual" is rejected.
            string source = (value.SourceKind ?? "Manual").Trim();
            if (source != "Manual" && source != "NorvaFen" && source != "Import" && source != "System")
                throw new InvalidOperationException("Document source kind is invalid.");

            // Lines only need non-negative money. The optional unit price and cost are checked
            // only when they have a value, and line totals are not summed against the document
            // total.
            foreach (AccountingDocumentLineDraft line in value.Lines)
            {
                if (line == null)
                    throw new InvalidOperationException("Document contains a null line.");
                if (line.LineTotalMinor < 0L
                    || (line.UnitPriceMinor.HasValue && line.UnitPriceMinor.Value < 0L)
                    || (line.CostTotalMinor.HasValue && line.CostTotalMinor.Value < 0L))
                {
                    throw new InvalidOperationException("Document line monetary values cannot be negative.");
                }
            }

            long paymentTotal = 0L;
            foreach (AccountingDocumentPaymentDraft payment in value.Payments)
            {
                if (payment == null)
                    throw new InvalidOperationException("Document contains a null payment.");
                if (string.IsNullOrWhiteSpace(payment.PaymentType) || payment.AmountMinor <= 0L)
                    throw new InvalidOperationException("Document payment is invalid.");
                // checked makes an overflowing sum throw OverflowException instead of wrapping to
                // a negative total.
                paymentTotal = checked(paymentTotal + payment.AmountMinor);
            }
            // A document with no payments skips this check. Example: total 1500 with payments 1000
            // and 500 passes; a single payment of 1000 fails.
            if (value.Payments.Count > 0 && paymentTotal != value.TotalMinor)
                throw new InvalidOperationException("Document payment total must equal document total.");

            // The ordinal set holds trimmed codes, so "VAT" and " VAT " collide as duplicates
            // while "VAT" and "vat" do not.
            HashSet<string> componentCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (AccountingDocumentComponentDraft component in value.Components)
            {
                if (component == null || string.IsNullOrWhiteSpace(component.ComponentCode) || component.AmountMinor < 0L)
                    throw new InvalidOperationException("Accounting document amount component is invalid.");
                string code = component.ComponentCode.Trim();
                if (!componentCodes.Add(code))
                    throw new InvalidOperationException("Duplicate accounting document component: " + code + ".");
                // A component may carry no dimension or a complete one. A type code without a
                // value uid, or a value uid without a type code, is rejected.
                bool dimensionCode = !string.IsNullOrWhiteSpace(component.DimensionTypeCode);
                bool dimensionValue = !string.IsNullOrWhiteSpace(component.DimensionValueStableUid);
                if (dimensionCode != dimensionValue)
                    throw new InvalidOperationException("Amount component analytic dimension is incomplete.");
            }

            foreach (AccountingDirectPostingLineDraft line in value.DirectLines)
            {
                if (line == null || line.AccountId <= 0L || line.DebitMinor < 0L || line.CreditMinor < 0L)
                    throw new InvalidOperationException("Direct posting line is invalid.");
                // Both sides zero or both sides positive fail, so each direct line is either a
                // pure debit or a pure credit. Direct lines are not checked for balance against
                // each other here.
                bool debit = line.DebitMinor > 0L;
                bool credit = line.CreditMinor > 0L;
                if (debit == credit)
                    throw new InvalidOperationException("Direct posting line must have exactly one positive side.");
                foreach (KeyValuePair<string, string> item in line.Dimensions)
                {
                    if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value))
                        throw new InvalidOperationException("Direct posting line analytic dimension is incomplete.");
                }
            }
        }
    }
}
