/*
 * Plain data for one receipt line given to a provider: source and sale item ids, product, unit,
 * quantity, unit price, discount and line total. No arithmetic links the amounts here.
 */
namespace NorvaFen.Models
{
    /// <summary>One committed receipt line, normalized for a synchronous VCHECK provider.</summary>
    public sealed class PrroFiscalLine
    {
        public long SourceItemId { get; set; }

        public long SaleItemId { get; set; }

        public long ProductId { get; set; }

        public string ProductName { get; set; } = null!;

        public string? UnitName { get; set; }

        public decimal Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal DiscountAmount { get; set; }

        public decimal LineTotal { get; set; }
    }
}
