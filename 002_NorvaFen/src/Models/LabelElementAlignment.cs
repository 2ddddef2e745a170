/*
 * Alignment of label elements, Left to Right, numbered from zero to two.
 */
namespace NorvaFen.Models
{
    public enum LabelElementAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
