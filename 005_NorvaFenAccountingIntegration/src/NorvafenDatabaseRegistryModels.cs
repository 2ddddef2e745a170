/*
 * Defines the data shapes for registered source connections and for data read from a source or
 * through a gateway. NorvafenDatabaseConnectionRow is a stored connection with its probe and sync
 * status, and it derives pending work and transport kind from its own fields. NorvafenSourceBatch
 * and NorvafenSourceGatewayBatchResponse share the same cursor and count fields. They differ in
 * their events: envelopes in the first, and in the second gateway events whose times and payload
 * are plain strings. The probe and counterparty responses wrap the same row types used elsewhere.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenDatabaseConnectionRow
    {
        public long ConnectionId { get; set; }
        public string StableUid { get; set; }
        public string DisplayName { get; set; }
        public Guid? SourceInstallationId { get; set; }
        public string DatabasePath { get; set; }
        public string SourceTransport { get; set; }
        public string EndpointUrl { get; set; }
        public string StoreGlobalId { get; set; }
        public string SchemaVersion { get; set; }
        public int? TableCount { get; set; }
        /// <summary>
        /// Highest outbox id known at the source; together with SyncCursorOutboxId it gives
        /// PendingOutboxCount.
        /// </summary>
        public long SourceOutboxMaxId { get; set; }
        public long SyncCursorOutboxId { get; set; }
        public bool IsEnabled { get; set; }
        public string ProbeState { get; set; }
        public string ProbeMessage { get; set; }
        public DateTime? LastProbeAtUtc { get; set; }
        public DateTime? LastSyncAtUtc { get; set; }
        public DateTime? LastSuccessAtUtc { get; set; }
        public string LastSyncState { get; set; }
        public string LastSyncMessage { get; set; }
        public int LastSyncReadCount { get; set; }
        public int LastSyncReceivedCount { get; set; }
        public int LastSyncSkippedCount { get; set; }
        public int ReceivedInboxCount { get; set; }
        public int NeedsReviewInboxCount { get; set; }
        public long? OrganizationId { get; set; }
        public string OrganizationName { get; set; }

        /// <summary>
        /// Outbox ids left to import, never negative. A maximum of 120 with cursor 100 gives 20,
        /// and a cursor of 130 gives 0.
        /// </summary>
        public long PendingOutboxCount
        {
            get { return Math.Max(0, SourceOutboxMaxId - SyncCursorOutboxId); }
        }

        /// <summary>
        /// RemoteGateway and InternetRelay both count as remote. The comparison is ordinal, so the
        /// case must match exactly and null is neither.
        /// </summary>
        public bool IsRemote
        {
            get
            {
                return string.Equals(SourceTransport, "RemoteGateway", StringComparison.Ordinal)
                    || IsInternetRelay;
            }
        }

        /// <summary>
        /// InternetRelay is one kind of remote source, so every relay connection is also IsRemote.
        /// </summary>
        public bool IsInternetRelay
        {
            get
            {
                return string.Equals(SourceTransport, "InternetRelay", StringComparison.Ordinal);
            }
        }
    }

    public sealed class NorvafenRemoteRegistrationResult
    {
        public long ConnectionId { get; set; }
        public bool Inserted { get; set; }
        public NorvafenDatabaseProbeResult Probe { get; set; }
    }

    public sealed class NorvafenSourceBatch
    {
        public string ProtocolVersion { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        /// <summary>
        /// CursorBefore and CursorAfter give the outbox position before and after this batch.
        /// </summary>
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        public int ReadCount { get; set; }
        public int SkippedCount { get; set; }
        public bool ReachedEnd { get; set; }
        public System.Collections.Generic.IList<IntegrationEventEnvelope> Events { get; set; }
        public System.Collections.Generic.IList<NorvafenSourceCounterpartyRow> Counterparties { get; set; }
        public System.Collections.Generic.IList<string> Warnings { get; set; }

        /// <summary>
        /// Events, Counterparties and Warnings all start as empty lists, so a fresh batch can be
        /// iterated without null checks.
        /// </summary>
        public NorvafenSourceBatch()
        {
            Events = new System.Collections.Generic.List<IntegrationEventEnvelope>();
            Counterparties=new System.Collections.Generic.List<NorvafenSourceCounterpartyRow>();
            Warnings = new System.Collections.Generic.List<string>();
        }
    }

    public sealed class NorvafenSourceGatewayProbeResponse
    {
        public string ProtocolVersion { get; set; }
        public string GatewayInstanceId { get; set; }
        public DateTime ServerUtc { get; set; }
        public NorvafenDatabaseProbeResult Probe { get; set; }
    }

    public sealed class NorvafenSourceGatewayBatchResponse
    {
        public string ProtocolVersion { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        public int ReadCount { get; set; }
        public int SkippedCount { get; set; }
        public bool ReachedEnd { get; set; }
        /// <summary>
        /// Events arrive in the gateway form rather than as envelopes.
        /// </summary>
        public System.Collections.Generic.IList<NorvafenSourceGatewayEvent> Events { get; set; }
        public System.Collections.Generic.IList<NorvafenSourceCounterpartyRow> Counterparties { get; set; }
        public System.Collections.Generic.IList<string> Warnings { get; set; }

        /// <summary>
        /// The three lists start empty, as in NorvafenSourceBatch.
        /// </summary>
        public NorvafenSourceGatewayBatchResponse()
        {
            Events = new System.Collections.Generic.List<NorvafenSourceGatewayEvent>();
            Counterparties=new System.Collections.Generic.List<NorvafenSourceCounterpartyRow>();
            Warnings = new System.Collections.Generic.List<string>();
        }
    }

    public sealed class NorvafenSourceGatewayEvent
    {
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceSystem { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string OrganizationExternalKey { get; set; }
        /// <summary>
        /// Both times are plain strings here, unlike the DateTime fields elsewhere in these models.
        /// </summary>
        public string OccurredAtUtc { get; set; }
        public string DocumentLocalTime { get; set; }
        /// <summary>
        /// The payload stays as exact JSON text next to its SHA-256 field.
        /// </summary>
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
    }

    public sealed class NorvafenSourceGatewayCounterpartiesResponse
    {
        public string ProtocolVersion { get; set; }
        public Guid SourceInstallationId { get; set; }
        public System.Collections.Generic.IList<NorvafenSourceCounterpartyRow> Rows { get; set; }
        /// <summary>
        /// Rows starts as an empty list.
        /// </summary>
        public NorvafenSourceGatewayCounterpartiesResponse(){
            Rows=new System.Collections.Generic.List<NorvafenSourceCounterpartyRow>();
        }
    }
}
