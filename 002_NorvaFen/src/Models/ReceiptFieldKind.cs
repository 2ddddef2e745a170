/*
 * Sixteen receipt field kinds numbered from zero to fifteen, covering text, item values, Line,
 * Rectangle and Logo; Text is the default.
 */
namespace NorvaFen.Models
{
    public enum ReceiptFieldKind
    {
        Text = 0,
        Number = 1,
        Date = 2,
        Cashier = 3,
        Customer = 4,
        Name = 5,
        Code = 6,
        Sku = 7,
        Unit = 8,
        Quantity = 9,
        Price = 10,
        ItemTotal = 11,
        ItemDiscount = 12,
        Line = 13,
        Rectangle = 14,
        Logo = 15
    }
}
