/*
 * Maps a manual cash movement type to the only "other" classification it may receive, and holds
 * the preview data for classifying one such movement.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenManualCashClassifications
    {
        public const string OtherIncome = "OtherIncome";
        public const string OtherExpense = "OtherExpense";
        public static string RequiredForMovementType(string movementType)
        {
            // The comparison is exact and case-sensitive: "CashIn" gives OtherIncome, "CashOut"
            // gives OtherExpense, and null, "cashin" or any other value throws.
            if (movementType == "CashIn") return OtherIncome;
            if (movementType == "CashOut") return OtherExpense;
            throw new InvalidOperationException("Only CashIn or CashOut can be explicitly classified as other income/expense.");
        }
    }

    public sealed class NorvafenManualCashClassificationPreview
    {
        public long InboxId { get; set; }
        public long OrganizationId { get; set; }
        public long CashMovementId { get; set; }
        public long CashRegisterId { get; set; }
        public string MovementType { get; set; }
        /// <summary>
        /// Both a signed and an unsigned amount are kept, so the preview shows the movement's
        /// direction beside its size.
        /// </summary>
        public long SignedAmountMinor { get; set; }
        public long AmountMinor { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public string Comment { get; set; }
        public string RequiredClassification { get; set; }
        public string ProjectedDocumentSha256 { get; set; }
    }
}
