/*
 * Defines the four accepted accrual and deferral schedule kinds with a validator for them, the
 * input shape for creating a schedule, and a per-period installment whose outstanding amount is
 * derived from its plan and its recognition.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccrualScheduleKinds
    {
        public const string PrepaidExpense = "PrepaidExpense";
        public const string AccruedExpense = "AccruedExpense";
        public const string DeferredRevenue = "DeferredRevenue";
        public const string AccruedRevenue = "AccruedRevenue";

        public static string Demand(string v)
        {
            // Null is treated as empty and outer whitespace is trimmed, so " AccruedRevenue "
            // returns "AccruedRevenue".
            var value = (v ?? "").Trim();
            // The comparison is exact and case-sensitive, so "accruedrevenue" or an empty value
            // throws.
            if (value != PrepaidExpense && value != AccruedExpense && value != DeferredRevenue && value != AccruedRevenue)
                throw new InvalidOperationException("Unsupported accrual/deferral schedule kind.");
            return value;
        }
    }

    public sealed class AccrualScheduleDraft
    {
        public long OrganizationId { get; set; }
        public string StableUid { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string CurrencyCode { get; set; }
        public long TotalMinor { get; set; }
        public int StartYear { get; set; }
        public int StartMonth { get; set; }
        public int PeriodCount { get; set; }
        public long? CounterpartyId { get; set; }
        public long? SourceDocumentId { get; set; }
        public string Memo { get; set; }
    }

    public sealed class AccrualInstallment
    {
        public long Id { get; set; }
        public long ScheduleId { get; set; }
        public int InstallmentNo { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public long PlannedMinor { get; set; }
        public long RecognizedMinor { get; set; }
        /// <summary>
        /// Computed on every read: planned 1000 with 400 recognized gives 600, and the value turns
        /// negative if recognition exceeds the plan.
        /// </summary>
        public long OutstandingMinor { get { return PlannedMinor - RecognizedMinor; } }
    }
}
