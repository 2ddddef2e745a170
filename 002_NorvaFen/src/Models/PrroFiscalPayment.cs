namespace NorvaFen.Models
{
    /// <summary>One committed receipt payment in NorvaFen-native payment vocabulary.</summary>
    public sealed class PrroFiscalPayment
    {
        public string PaymentType { get; set; } = null!;

        /// <summary>
        /// Amount in the same currency units as the line totals; the type string is NorvaFen-native,
        /// not provider codes.
        /// </summary>
        public decimal Amount { get; set; }
    }
}
