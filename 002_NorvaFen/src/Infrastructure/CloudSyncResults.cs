/*
 * Result holders: SyncRunResult reports what a sync run sent and whether it finished, and
 * CloudEnrollmentResult carries the enrolled device token and store name.
 */
namespace NorvaFen.Infrastructure
{
    public sealed class SyncRunResult
    {
        public bool Performed { get; set; }
        public int SnapshotsSent { get; set; }
        public int EventsSent { get; set; }
        public string Message { get; set; }
    }

    public sealed class CloudEnrollmentResult
    {
        public string DeviceToken { get; set; }
        public string StoreName { get; set; }
        public string Message { get; set; }
    }
}
