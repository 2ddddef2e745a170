/*
 * Builds a display row from an inventory balance row and throws ArgumentNullException for null
 * input.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class InventoryBalanceViewRow
    {
        public string ProductName { get; set; }
        public string WarehouseName { get; set; }
        public string QuantityText { get; set; }
        public long InventoryValueMinor { get; set; }
        public bool IsNegative { get; set; }

        public static InventoryBalanceViewRow From(InventoryBalanceRow value)
        {
            if (value == null) throw new System.ArgumentNullException("value");
            return new InventoryBalanceViewRow
            {
                ProductName = value.ProductName,
                WarehouseName = value.WarehouseName,
                QuantityText = InventoryQuantityPolicy.FormatMicrounits(value.QuantityMicrounits),
                InventoryValueMinor = value.InventoryValueMinor,
                IsNegative = value.QuantityMicrounits < 0
            };
        }
    }
}
