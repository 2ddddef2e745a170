/*
 * Defines string constants for three state sets: integration inbox item states, database probe
 * outcomes and database sync outcomes. Each value is spelled exactly like its own constant name.
 */
namespace NorvaFen.Accounting.Integration
{
    public static class IntegrationInboxStates
    {
        public const string Received="Received", Processing="Processing", Applied="Applied", Rejected="Rejected", NeedsReview="NeedsReview";
    }
    public static class NorvafenDatabaseProbeStates
    {
        public const string Never="Never", Ready="Ready", Unavailable="Unavailable", Invalid="Invalid", Ambiguous="Ambiguous";
    }
    public static class NorvafenDatabaseSyncStates
    {
        public const string Never="Never", Ready="Ready", Partial="Partial", Blocked="Blocked", Failed="Failed";
    }
}
