using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// One accounting event from the shop: its durable identity, the source document's local
    /// wall-clock time and the exact payload JSON with its SHA-256.
    /// </summary>
    public sealed class IntegrationEventEnvelope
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
        public DateTime OccurredAtUtc { get; set; }
        public DateTime? DocumentLocalTime { get; set; }
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
    }

    /// <summary>
    /// The payload hash is the lower-case hex SHA-256 of the payload's UTF-8 bytes, the same as the
    /// shop writes it.
    /// </summary>
    public static class IntegrationEventHashPolicy
    {
        public static string ComputePayloadSha256(string payloadJson)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payloadJson ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The declared hash is compared case-insensitively after trimming and must match the
        /// payload exactly as it stands.
        /// </summary>
        public static void DemandExactPayloadIntegrity(IntegrationEventEnvelope envelope)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            if (string.IsNullOrEmpty(envelope.PayloadJson) || string.IsNullOrWhiteSpace(envelope.PayloadSha256))
                throw new InvalidOperationException("Integration event has no payload or payload SHA-256.");
            if (!string.Equals(envelope.PayloadSha256.Trim(), ComputePayloadSha256(envelope.PayloadJson), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Integration event payload SHA-256 mismatch.");
        }
    }

    public static class IntegrationEventPolicy
    {
        /// <summary>
        /// The envelope's shape: every identity field present, a payload and a 64-digit hex hash.
        /// Whether the hash matches the payload is IntegrationEventHashPolicy's check, made where
        /// the payload is stored or used.
        /// </summary>
        public static void DemandValid(IntegrationEventEnvelope envelope)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            if (envelope.EventId == Guid.Empty
                || string.IsNullOrWhiteSpace(envelope.EventType)
                || envelope.SchemaVersion <= 0
                || envelope.SourceInstallationId == Guid.Empty
                || string.IsNullOrWhiteSpace(envelope.SourceEntityType)
                || string.IsNullOrWhiteSpace(envelope.SourceEntityId)
                || envelope.SourceEntityVersion <= 0)
                throw new InvalidOperationException("Integration event identity is incomplete.");
            string sha = (envelope.PayloadSha256 ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(envelope.PayloadJson) || sha.Length != 64 || sha.Trim(HexDigits).Length != 0)
                throw new InvalidOperationException("Integration event has no payload or no SHA-256 of it.");
        }

        private static readonly char[] HexDigits = "0123456789abcdefABCDEF".ToCharArray();
    }

    /// <summary>
    /// Received -> Processing -> Applied; Received or Processing may go to Rejected or
    /// NeedsReview; only NeedsReview returns to Received. Applied and Rejected are final.
    /// </summary>
    public static class IntegrationInboxStatePolicy
    {
        private static readonly HashSet<string> Legal = new HashSet<string>(StringComparer.Ordinal)
        {
            IntegrationInboxStates.Received + ">" + IntegrationInboxStates.Processing,
            IntegrationInboxStates.Received + ">" + IntegrationInboxStates.Rejected,
            IntegrationInboxStates.Received + ">" + IntegrationInboxStates.NeedsReview,
            IntegrationInboxStates.Processing + ">" + IntegrationInboxStates.Applied,
            IntegrationInboxStates.Processing + ">" + IntegrationInboxStates.Rejected,
            IntegrationInboxStates.Processing + ">" + IntegrationInboxStates.NeedsReview,
            IntegrationInboxStates.Processing + ">" + IntegrationInboxStates.Received,
            IntegrationInboxStates.NeedsReview + ">" + IntegrationInboxStates.Received
        };

        public static bool IsLegalTransition(string from, string to)
        {
            return Legal.Contains(from + ">" + to);
        }
    }

    /// <summary>
    /// One durable inbox row as stored by the accounting database.
    /// </summary>
    public sealed class IntegrationInboxSnapshot
    {
        public long Id { get; set; }
        public long ConnectionId { get; set; }
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceSystem { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string OrganizationExternalKey { get; set; }
        public DateTime OccurredAtUtc { get; set; }
        public DateTime? DocumentLocalTime { get; set; }
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
        public string State { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
        public DateTime? AppliedAtUtc { get; set; }
        public string LastError { get; set; }
    }

    public sealed class IntegrationReceiveResult
    {
        public long InboxId { get; set; }
        public bool Inserted { get; set; }
        public bool DuplicateSameEvent { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
    }

    public sealed class IntegrationRecoveryReport
    {
        public long ConnectionId { get; set; }
        public int ProcessingRows { get; set; }
        public int ReturnedToReceived { get; set; }
        public int MarkedApplied { get; set; }
        public int MarkedNeedsReview { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// What one inbox event is to become: the inbox identity it was planned from, the resolved
    /// organization and counterparty, and the fingerprint of the projected document.
    /// </summary>
    public sealed class IntegrationAccountingApplicationPlan
    {
        public long InboxId { get; set; }
        public long ConnectionId { get; set; }
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceSystem { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string PayloadSha256 { get; set; }
        public string OrganizationExternalKey { get; set; }
        public long OrganizationId { get; set; }
        public string SourceCounterpartyType { get; set; }
        public string SourceCounterpartyId { get; set; }
        public long? CounterpartyId { get; set; }
        public string ProjectedDocumentType { get; set; }
        public string ProjectedDocumentSha256 { get; set; }
    }

    public sealed class IntegrationAccountingApplyResult
    {
        public long InboxId { get; set; }
        public long AccountingDocumentId { get; set; }
        public long JournalEntryId { get; set; }
        public long PostingRuleRevisionId { get; set; }
        public string ProjectedDocumentSha256 { get; set; }
        public string InventoryProjectionSha256 { get; set; }
        public int InventoryMovementCount { get; set; }
        public string Message { get; set; }
    }
}
