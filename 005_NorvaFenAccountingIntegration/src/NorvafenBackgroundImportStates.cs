/*
 * String constants that name a background import run's state. The import cycle starts each result
 * at Running and ends it in Completed, Partial, WaitingForSource, Stopped or Failed.
 */
namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenBackgroundImportStates
    {
        public const string Never = "Never";
        public const string Running = "Running";
        public const string Completed = "Completed";
        public const string Partial = "Partial";
        public const string WaitingForSource = "WaitingForSource";
        public const string Stopped = "Stopped";
        public const string Failed = "Failed";
    }
}
