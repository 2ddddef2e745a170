/*
 * Holds how many sync queue items are pending, sending, retrying, failed or sent.
 */
namespace NorvaFen.Infrastructure.Sync
{
    public sealed class SyncQueueStats
    {
        public int Pending { get; set; }
        public int Sending { get; set; }
        public int Retry { get; set; }
        public int Failed { get; set; }
        public int Sent { get; set; }
    }
}
