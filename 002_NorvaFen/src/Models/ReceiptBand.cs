/*
 * Receipt sections Header, Item and Footer, numbered from zero to two in order.
 */
namespace NorvaFen.Models
{
    public enum ReceiptBand
    {
        Header = 0,
        Item = 1,
        Footer = 2
    }
}
