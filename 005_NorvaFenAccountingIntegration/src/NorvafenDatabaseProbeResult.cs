/*
 * Carries the outcome of inspecting a source database: its path, identity and schema, row counts,
 * outbox extent, display names and last write time.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenDatabaseProbeResult
    {
        public string DatabasePath { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string SchemaVersion { get; set; }
        public int TableCount { get; set; }
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        public int CompanyCount { get; set; }
        public int StoreCount { get; set; }
        public int DeviceCount { get; set; }
        public string CompanyName { get; set; }
        public string StoreName { get; set; }
        public DateTime? SourceLastWriteAtUtc { get; set; }

        /// <summary>
        /// True only when State is exactly "Ready" by ordinal comparison. Null or any other text,
        /// including "ready", gives false.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return string.Equals(State, "Ready", StringComparison.Ordinal);
            }
        }
    }
}
