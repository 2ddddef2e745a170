/*
 * One module choice: its definition, whether it is switched on, whether it can be used, and a
 * message about that.
 */
namespace NorvaFen.Models
{
    public sealed class ModuleOption
    {
        public NorvaFen.Infrastructure.ModuleDefinition Definition { get; set; }
        public bool Enabled { get; set; }
        public bool IsAvailable { get; set; }
        public string AvailabilityMessage { get; set; }
    }
}
