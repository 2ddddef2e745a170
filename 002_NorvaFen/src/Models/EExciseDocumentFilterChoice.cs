/*
 * A nullable code with a display name; ToString returns the name.
 */
namespace NorvaFen.Models
{
    public sealed class EExciseDocumentFilterChoice
    {
        public int? Code { get; set; }

        public string Name { get; set; }

        public override string ToString() => Name;
    }
}
