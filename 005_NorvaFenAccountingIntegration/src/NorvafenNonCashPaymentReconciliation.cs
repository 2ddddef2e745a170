/*
 * Payment kind constants and a preview record for reconciling one non-cash payment from the inbox.
 * The preview links the source party and payment method to an accounting counterparty, an
 * accounting payment type and a bank account. It also carries the projected document's type and
 * SHA-256.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenNonCashPaymentKinds
    {
        public const string Supplier = "Supplier";
        public const string Customer = "Customer";
    }

    public sealed class NorvafenNonCashPaymentReconciliationPreview
    {
        public long InboxId { get; set; }
        public long OrganizationId { get; set; }
        public string PaymentKind { get; set; }
        public string SourcePartyType { get; set; }
        public long SourcePartyId { get; set; }
        public long CounterpartyId { get; set; }
        public string CounterpartyDisplayName { get; set; }
        public string SourcePaymentMethod { get; set; }
        public string AccountingPaymentType { get; set; }
        public long AmountMinor { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// The bank account is kept by numeric id, stable uid, display name and IBAN together, so
        /// the preview can both identify the account and show it.
        /// </summary>
        public long BankAccountId { get; set; }
        public string BankAccountStableUid { get; set; }
        public string BankAccountDisplayName { get; set; }
        public string BankAccountIban { get; set; }
        public string ProjectedDocumentType { get; set; }
        public string ProjectedDocumentSha256 { get; set; }
    }
}
