/*
 * Nine label element kinds, numbered from zero; Name is the default value.
 */
namespace NorvaFen.Models
{
    public enum LabelElementKind
    {
        Name = 0,
        Price = 1,
        Code = 2,
        Sku = 3,
        Unit = 4,
        Barcode = 5,
        Text = 6,
        Rectangle = 7,
        Line = 8
    }
}
