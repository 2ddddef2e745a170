/*
 * Selects A4 sheet or Roll paper for labels; A4 is the default.
 */
namespace NorvaFen.Models
{
    public enum LabelPaperMode
    {
        A4 = 0,
        Roll = 1
    }
}
