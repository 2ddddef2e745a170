/*
 * Alignment of receipt content, Left to Right, numbered from zero to two.
 */
namespace NorvaFen.Models
{
    public enum ReceiptAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
