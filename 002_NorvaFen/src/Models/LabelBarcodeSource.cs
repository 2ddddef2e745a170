/*
 * Picks the label barcode source; InternalCode is zero and so the default.
 */
namespace NorvaFen.Models
{
    public enum LabelBarcodeSource
    {
        InternalCode = 0,
        Manufacturer = 1
    }
}
