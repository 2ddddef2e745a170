/*
 * Defines a per-profile payment mapping record, a mapper that refuses every call, and factory
 * methods for default Cash and Card mappings.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Ties one payment type of a fiscal profile to a pay form code and name; IsEnabled and
    /// Revision are plain values with no checks here.
    /// </summary>
    public sealed class PrroNativePaymentMapping
    {
        public long FiscalProfileId { get; set; }
        public string NorvafenPaymentType { get; set; }
        public int PayFormCode { get; set; }
        public string PayFormName { get; set; }
        public bool IsEnabled { get; set; }
        public int Revision { get; set; }
        public string Source { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Throws for every input, whatever the profile, row, type or amount, so payments cannot be
    /// mapped until another mapper is used.
    /// </summary>
    public sealed class UnconfiguredPrroNativePaymentMapper : IPrroNativePaymentMapper
    {
        public PrroFiscalReceiptPayment Map(
            long fiscalProfileId,
            int rowNumber,
            string norvafenPaymentType,
            decimal amount)
        {
            throw new InvalidOperationException(
                "Native PRRO payment mapping is not configured. Use audited Cash/Card mappings; Debt remains blocked until reviewed.");
        }
    }

    /// <summary>
    /// Each call returns a new enabled mapping for the given profile. Cash uses pay form code 0 and
    /// Card code 1, and both leave Revision at 0 and UpdatedAtUtc at DateTime.MinValue.
    /// </summary>
    public static class PrroNativePaymentMappingDefaults
    {
        public static PrroNativePaymentMapping Cash(long profileId)
        {
            return new PrroNativePaymentMapping
            {
                FiscalProfileId = profileId,
                NorvafenPaymentType = "Cash",
                PayFormCode = 0,
                PayFormName = "ГОТІВКА",
                IsEnabled = true,
                Source = "SZZD-reviewed-default-v0.50"
            };
        }

        public static PrroNativePaymentMapping Card(long profileId)
        {
            return new PrroNativePaymentMapping
            {
                FiscalProfileId = profileId,
                NorvafenPaymentType = "Card",
                PayFormCode = 1,
                PayFormName = "КАРТКА",
                IsEnabled = true,
                Source = "SZZD-reviewed-default-v0.50"
            };
        }
    }
}
