/*
 * Bulk product edit presets, numbered from zero; None is the default value.
 */
namespace NorvaFen.Models
{
    public enum ProductBulkEditPreset
    {
        None = 0,
        Activate = 1,
        Deactivate = 2,
        ZeroStock = 3
    }
}
