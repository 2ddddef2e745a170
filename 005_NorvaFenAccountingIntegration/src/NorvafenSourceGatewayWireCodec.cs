/*
 * Converts source batches to and from the gateway wire shape. ToWire copies the batch header,
 * warnings and counterparty rows, and turns each validated event into a wire event with text
 * timestamps. FromWire reverses this: it bounds and deduplicates counterparties, parses timestamps
 * strictly and validates every rebuilt envelope. Occurrence time travels as round-trip UTC text
 * and document time as zone-less local text, so a document's wall-clock time survives the trip
 * unchanged. Any invalid item throws, so neither direction returns a partial batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public static class NorvafenSourceGatewayWireCodec
    {
        /// <summary>
        /// Seven fractional digits keep the full tick precision of a DateTime, and the missing
        /// offset marks the value as a wall-clock time with no zone.
        /// </summary>
        private const string LocalFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        public static NorvafenSourceGatewayBatchResponse ToWire(NorvafenSourceBatch source)
        {
            if (source == null) throw new ArgumentNullException("source");
            NorvafenSourceGatewayBatchResponse batch = new NorvafenSourceGatewayBatchResponse
            {
                ProtocolVersion = source.ProtocolVersion,
                SourceInstallationId = source.SourceInstallationId,
                StoreGlobalId = source.StoreGlobalId,
                CursorBefore = source.CursorBefore,
                CursorAfter = source.CursorAfter,
                SourceOutboxMaxId = source.SourceOutboxMaxId,
                ReadCount = source.ReadCount,
                SkippedCount = source.SkippedCount,
                ReachedEnd = source.ReachedEnd
            };
            foreach (string warning in source.Warnings) batch.Warnings.Add(warning);
            foreach (NorvafenSourceCounterpartyRow counterparty in source.Counterparties) batch.Counterparties.Add(counterparty);
            foreach (IntegrationEventEnvelope envelope in source.Events)
            {
                // Events are validated before serialization, so one invalid envelope stops the
                // whole batch from being produced.
                IntegrationEventPolicy.DemandValid(envelope);
                // ToUniversalTime converts Local and Unspecified kinds from the machine's local
                // zone and leaves Utc as is, and the "o" format of the result ends in Z. Document
                // time is relabelled Unspecified first, so it is formatted without conversion.
                batch.Events.Add(new NorvafenSourceGatewayEvent
                {
                    EventId = envelope.EventId,
                    EventType = envelope.EventType,
                    SchemaVersion = envelope.SchemaVersion,
                    SourceSystem = envelope.SourceSystem,
                    SourceInstallationId = envelope.SourceInstallationId,
                    SourceEntityType = envelope.SourceEntityType,
                    SourceEntityId = envelope.SourceEntityId,
                    SourceEntityVersion = envelope.SourceEntityVersion,
                    OrganizationExternalKey = envelope.OrganizationExternalKey,
                    OccurredAtUtc = envelope.OccurredAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                    DocumentLocalTime = envelope.DocumentLocalTime == null ? null : DateTime.SpecifyKind(envelope.DocumentLocalTime.Value, DateTimeKind.Unspecified).ToString(LocalFormat, CultureInfo.InvariantCulture),
                    PayloadJson = envelope.PayloadJson,
                    PayloadSha256 = envelope.PayloadSha256
                });
            }
            return batch;
        }

        /// <summary>
        /// Null warning, counterparty and event arrays are treated as empty rather than rejected.
        /// </summary>
        public static NorvafenSourceBatch FromWire(NorvafenSourceGatewayBatchResponse source)
        {
            if (source == null) throw new ArgumentNullException("source");
            NorvafenSourceBatch batch = new NorvafenSourceBatch
            {
                ProtocolVersion = source.ProtocolVersion,
                SourceInstallationId = source.SourceInstallationId,
                StoreGlobalId = source.StoreGlobalId,
                CursorBefore = source.CursorBefore,
                CursorAfter = source.CursorAfter,
                SourceOutboxMaxId = source.SourceOutboxMaxId,
                ReadCount = source.ReadCount,
                SkippedCount = source.SkippedCount,
                ReachedEnd = source.ReachedEnd
            };
            foreach (string warning in source.Warnings ?? new string[0]) batch.Warnings.Add(warning);
            // At most 400 counterparty rows are accepted per batch; 401 rows throw before any row
            // is examined.
            if (source.Counterparties != null && source.Counterparties.Count > 400) throw new InvalidOperationException("Relay counterparty batch is too large.");
            // Keys join type and id with a bar, e.g. "Supplier|17". Customer|17 is a different
            // key, but a second Supplier|17 throws.
            HashSet<string> seenCounterparties = new HashSet<string>(StringComparer.Ordinal);
            foreach (NorvafenSourceCounterpartyRow counterparty in source.Counterparties ?? new NorvafenSourceCounterpartyRow[0])
            {
                // Only the Supplier and Customer types pass. Display names of up to 1000
                // characters and tax ids of up to 100 are allowed, and a null tax id is accepted.
                if (counterparty == null || (counterparty.SourceEntityType != "Supplier" && counterparty.SourceEntityType != "Customer") || counterparty.SourceEntityId <= 0 || string.IsNullOrWhiteSpace(counterparty.DisplayName) || counterparty.DisplayName.Length > 1000 || (counterparty.TaxId != null && counterparty.TaxId.Length > 100) || !seenCounterparties.Add(counterparty.SourceEntityType + "|" + counterparty.SourceEntityId.ToString(CultureInfo.InvariantCulture))) throw new InvalidOperationException("Relay counterparty metadata is invalid or duplicated.");
                // Each accepted row is copied field by field into a new instance.
                batch.Counterparties.Add(new NorvafenSourceCounterpartyRow { SourceEntityType = counterparty.SourceEntityType, SourceEntityId = counterparty.SourceEntityId, DisplayName = counterparty.DisplayName, TaxId = counterparty.TaxId, IsActive = counterparty.IsActive });
            }
            foreach (NorvafenSourceGatewayEvent source_event in source.Events ?? new NorvafenSourceGatewayEvent[0])
            {
                DateTimeOffset occurred;
                // The round-trip parse turns any offset into UTC through UtcDateTime, so 12:00
                // written with +02:00 is stored as 10:00 UTC.
                if (!DateTimeOffset.TryParseExact(source_event.OccurredAtUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out occurred)) throw new InvalidOperationException("Подія шлюзу має некоректний UTC timestamp.");
                DateTime? localTime = null;
                // A blank document time means the event has none; it is not treated as a parse
                // error.
                if (!string.IsNullOrWhiteSpace(source_event.DocumentLocalTime))
                {
                    DateTime parsed;
                    // Only the exact seven-fraction-digit local format parses; a value with an
                    // offset or with fewer fraction digits throws.
                    if (!DateTime.TryParseExact(source_event.DocumentLocalTime, LocalFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new InvalidOperationException("Подія шлюзу має некоректний локальний час документа.");
                    localTime = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
                }
                IntegrationEventEnvelope envelope = new IntegrationEventEnvelope
                {
                    EventId = source_event.EventId,
                    EventType = source_event.EventType,
                    SchemaVersion = source_event.SchemaVersion,
                    SourceSystem = source_event.SourceSystem,
                    SourceInstallationId = source_event.SourceInstallationId,
                    SourceEntityType = source_event.SourceEntityType,
                    SourceEntityId = source_event.SourceEntityId,
                    SourceEntityVersion = source_event.SourceEntityVersion,
                    OrganizationExternalKey = source_event.OrganizationExternalKey,
                    OccurredAtUtc = occurred.UtcDateTime,
                    DocumentLocalTime = localTime,
                    PayloadJson = source_event.PayloadJson,
                    PayloadSha256 = source_event.PayloadSha256
                };
                // Each rebuilt envelope is validated before it joins the batch, so one bad event
                // fails the whole call.
                IntegrationEventPolicy.DemandValid(envelope);
                batch.Events.Add(envelope);
            }
            return batch;
        }
    }
}
