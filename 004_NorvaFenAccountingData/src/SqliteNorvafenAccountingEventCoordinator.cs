/*
 * Takes one received integration inbox row and either turns it into an applied accounting document
 * or marks it for review. ProcessReceived calls BeginProcessing on the inbox first. Prepare then
 * checks the row's local time and payload integrity, resolves the organization and any
 * counterparty through the mapping repository, and deserializes the payload according to the event
 * type. A projection service turns that payload into a document draft. The draft is passed to the
 * atomic application service together with a plan that carries the row's source identity and a
 * fingerprint of the draft. Exceptions from Prepare and explicit review reasons both mark the row
 * NeedsReview instead.
 */
using System;
using System.Security.Cryptography;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Outcome of ProcessReceived. State is "NeedsReview" or "Applied". The document and journal
    /// ids are set only on the Applied path. Otherwise Message holds the review reason or the
    /// exception text.
    /// </summary>
    public sealed class AccountingEventProcessResult
    {
        public long InboxId { get; set; }
        public string EventType { get; set; }
        public string State { get; set; }
        public long? AccountingDocumentId { get; set; }
        public long? JournalEntryId { get; set; }
        public string Message { get; set; }
    }

    public sealed class SqliteNorvafenAccountingEventCoordinator
    {
        private readonly SqliteIntegrationInboxRepository _inbox;
        private readonly SqliteNorvafenIntegrationMappingRepository _mapping;
        private readonly SqliteAtomicIntegrationApplicationService _apply;
        private readonly NorvafenRetailProjectionService _retail = new NorvafenRetailProjectionService();
        private readonly NorvafenPurchaseProjectionService _purchase = new NorvafenPurchaseProjectionService();
        private readonly NorvafenCustomerPaymentProjectionService _customerPayment = new NorvafenCustomerPaymentProjectionService();

        /// <summary>
        /// Both dependencies are required. The inbox repository, the mapping repository and the
        /// application service are all built on the same connection factory.
        /// </summary>
        public SqliteNorvafenAccountingEventCoordinator(IAccountingConnectionFactory connections, IPostingRuleHandlerRegistry handlers)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            if (handlers == null) throw new ArgumentNullException("handlers");
            _inbox = new SqliteIntegrationInboxRepository(connections);
            _mapping = new SqliteNorvafenIntegrationMappingRepository(connections);
            _apply = new SqliteAtomicIntegrationApplicationService(connections, handlers);
        }

        /// <summary>
        /// BeginProcessing runs outside the try, so a failure there reaches the caller and the row
        /// is not marked. Apply is also outside any try: its exceptions propagate and this method
        /// does not mark the row NeedsReview.
        /// </summary>
        public AccountingEventProcessResult ProcessReceived(long inboxId, long? userId, DateTime utcNow)
        {
            var row = _inbox.BeginProcessing(inboxId);
            PreparedEvent prepared;
            try { prepared = Prepare(row); }
            catch (Exception ex)
            {
                _inbox.MarkNeedsReview(inboxId, ex.Message, utcNow);
                return new AccountingEventProcessResult { InboxId = inboxId, EventType = row.EventType, State = "NeedsReview", Message = ex.Message };
            }
            // A review result has no Document or Plan, so this check must come before Apply.
            if (!string.IsNullOrWhiteSpace(prepared.NeedsReviewReason))
            {
                _inbox.MarkNeedsReview(inboxId, prepared.NeedsReviewReason, utcNow);
                return new AccountingEventProcessResult { InboxId = inboxId, EventType = row.EventType, State = "NeedsReview", Message = prepared.NeedsReviewReason };
            }
            var result = _apply.Apply(prepared.Plan, prepared.Document, userId, utcNow);
            return new AccountingEventProcessResult
            {
                InboxId = inboxId,
                EventType = row.EventType,
                State = "Applied",
                AccountingDocumentId = result.AccountingDocumentId,
                JournalEntryId = result.JournalEntryId,
                Message = result.Message
            };
        }

        /// <summary>
        /// Returns either a draft with its plan or a review reason alone. It throws when the row is
        /// null, when it has no local time, or when the integrity check or a mapping lookup fails;
        /// ProcessReceived turns those throws into NeedsReview.
        /// </summary>
        private PreparedEvent Prepare(IntegrationInboxSnapshot row)
        {
            if (row == null) throw new ArgumentNullException("row");
            // Hydrate later reads DocumentLocalTime.Value, so this guard is what makes those reads
            // safe. It also gives a clearer message before any lookup runs.
            if (!row.DocumentLocalTime.HasValue)
                throw new InvalidOperationException("Integration event has no durable source DocumentLocalTime.");
            var envelope = ToEnvelope(row);
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            // Only the Kind is changed to Unspecified and the ticks stay the same, so the
            // organization lookup treats the value as wall-clock time whatever kind was stored.
            // The payloads still receive the original value.
            var localTime = DateTime.SpecifyKind(row.DocumentLocalTime.Value, DateTimeKind.Unspecified);
            var org = _mapping.ResolveOrganization(row.ConnectionId, row.OrganizationExternalKey, localTime);
            // These stay null for a sale or return whose customer is absent, not positive, or
            // unmapped. The plan then records no source counterparty.
            ResolvedNorvafenCounterparty counterparty = null;
            string kind = null, entityId = null;
            AccountingDocumentDraft doc;

            switch (row.EventType)
            {
                case "SALE_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenRetailSalePostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        // A customer id of zero or below counts as no customer. kind and entityId
                        // are set only when the mapping finds a counterparty, so the plan never
                        // names an unmapped customer here.
                        if (payload.CustomerId.HasValue && payload.CustomerId.Value > 0)
                        {
                            counterparty = _mapping.ResolveCounterparty(row.ConnectionId, "Customer", payload.CustomerId.Value);
                            if (counterparty != null) { kind = "Customer"; entityId = payload.CustomerId.Value.ToString(); }
                        }
                        doc = _retail.ProjectSale(envelope, payload, org, counterparty);
                        break;
                    }
                case "SALE_RETURN_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenRetailReturnPostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        if (payload.CustomerId.HasValue && payload.CustomerId.Value > 0)
                        {
                            counterparty = _mapping.ResolveCounterparty(row.ConnectionId, "Customer", payload.CustomerId.Value);
                            if (counterparty != null) { kind = "Customer"; entityId = payload.CustomerId.Value.ToString(); }
                        }
                        doc = _retail.ProjectReturn(envelope, payload, org, counterparty);
                        break;
                    }
                case "PURCHASE_SESSION_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenPurchaseSessionPostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        // Unlike the sale case, the supplier is looked up unconditionally, and
                        // kind and entityId are set even if the lookup returns null. In that case
                        // CounterpartyId in the plan is null.
                        counterparty = _mapping.ResolveCounterparty(row.ConnectionId, "Supplier", payload.SupplierId);
                        kind = "Supplier"; entityId = payload.SupplierId.ToString();
                        doc = _purchase.ProjectGoodsReceipt(envelope, payload, org, counterparty);
                        break;
                    }
                case "SUPPLIER_PAYMENT_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenSupplierPaymentPostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        // The comparison is ordinal and case-sensitive, so "cash" or "CASH" goes
                        // to review, as does any other method.
                        if (!string.Equals(payload.PaymentMethod, "Cash", StringComparison.Ordinal))
                            return Review("Non-cash supplier payment requires exact Accounting BankAccount reconciliation before auto-posting.");
                        counterparty = _mapping.ResolveCounterparty(row.ConnectionId, "Supplier", payload.SupplierId);
                        kind = "Supplier"; entityId = payload.SupplierId.ToString();
                        doc = _purchase.ProjectSupplierPayment(envelope, payload, org, counterparty);
                        break;
                    }
                case "CUSTOMER_DEBT_PAYMENT_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenCustomerDebtPaymentPostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        if (!string.Equals(payload.PaymentType, "Cash", StringComparison.Ordinal))
                            return Review("Non-cash customer debt payment requires exact Accounting BankAccount reconciliation before auto-posting.");
                        counterparty = _mapping.ResolveCounterparty(row.ConnectionId, "Customer", payload.CustomerId);
                        kind = "Customer"; entityId = payload.CustomerId.ToString();
                        doc = _customerPayment.Project(envelope, payload, org, counterparty, null);
                        break;
                    }
                case "CASH_MOVEMENT_POSTED":
                    {
                        var payload = NorvafenAccountingPayloadDeserializer.Deserialize<NorvafenCashMovementPostedPayload>(row.PayloadJson);
                        Hydrate(payload, row);
                        // A cash movement never yields a document. Both branches return a review,
                        // and only the reason differs.
                        if (NorvafenCashMovementAccountingPolicy.IsAlreadyRepresentedByPrimaryBusinessEvent(payload.MovementType))
                            return Review("CashMovement '" + payload.MovementType + "' is duplicate supporting evidence; primary Sale/Return/Debt event must own accounting.");
                        return Review("Manual CashMovement requires explicit accounting classification before posting.");
                    }
                default:
                    // An unknown event type becomes a review reason rather than an exception, so
                    // it carries its own message.
                    return Review("Unsupported NorvaFen accounting event type: " + row.EventType + ".");
            }

            // The fingerprint is taken from the finished draft and stored in the plan as
            // ProjectedDocumentSha256, alongside the inbox row's PayloadSha256.
            var fingerprint = AccountingDocumentDraftFingerprint.Compute(doc);
            return new PreparedEvent
            {
                Document = doc,
                Plan = new IntegrationAccountingApplicationPlan
                {
                    InboxId = row.Id,
                    ConnectionId = row.ConnectionId,
                    EventId = row.EventId,
                    EventType = row.EventType,
                    SchemaVersion = row.SchemaVersion,
                    SourceSystem = row.SourceSystem,
                    SourceInstallationId = row.SourceInstallationId,
                    SourceEntityType = row.SourceEntityType,
                    SourceEntityId = row.SourceEntityId,
                    SourceEntityVersion = row.SourceEntityVersion,
                    PayloadSha256 = row.PayloadSha256,
                    OrganizationExternalKey = row.OrganizationExternalKey,
                    OrganizationId = org,
                    SourceCounterpartyType = kind,
                    SourceCounterpartyId = entityId,
                    CounterpartyId = counterparty != null ? (long?)counterparty.CounterpartyId : null,
                    ProjectedDocumentType = doc.DocumentType,
                    ProjectedDocumentSha256 = fingerprint
                }
            };
        }

        /// <summary>
        /// Copies the row's identity, timing and payload fields one-for-one. Prepare builds the
        /// envelope before the integrity check because that check and the projection services
        /// consume the envelope.
        /// </summary>
        private static IntegrationEventEnvelope ToEnvelope(IntegrationInboxSnapshot row)
        {
            return new IntegrationEventEnvelope
            {
                EventId = row.EventId,
                EventType = row.EventType,
                SchemaVersion = row.SchemaVersion,
                SourceSystem = row.SourceSystem,
                SourceInstallationId = row.SourceInstallationId,
                SourceEntityType = row.SourceEntityType,
                SourceEntityId = row.SourceEntityId,
                SourceEntityVersion = row.SourceEntityVersion,
                OrganizationExternalKey = row.OrganizationExternalKey,
                OccurredAtUtc = row.OccurredAtUtc,
                DocumentLocalTime = row.DocumentLocalTime,
                PayloadJson = row.PayloadJson,
                PayloadSha256 = row.PayloadSha256
            };
        }

        /// <summary>
        /// Each Hydrate overload overwrites the payload's DocumentLocalTime and DurableCreatedAtUtc
        /// with the inbox row's values, replacing whatever the JSON held. They must run after
        /// Prepare's HasValue check.
        /// </summary>
        private static void Hydrate(NorvafenRetailSalePostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static void Hydrate(NorvafenRetailReturnPostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static void Hydrate(NorvafenPurchaseSessionPostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static void Hydrate(NorvafenSupplierPaymentPostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static void Hydrate(NorvafenCustomerDebtPaymentPostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static void Hydrate(NorvafenCashMovementPostedPayload payload, IntegrationInboxSnapshot row)
        {
            payload.DocumentLocalTime = row.DocumentLocalTime.Value;
            payload.DurableCreatedAtUtc = row.OccurredAtUtc;
        }
        private static PreparedEvent Review(string reason) { return new PreparedEvent { NeedsReviewReason = reason }; }
        /// <summary>
        /// Holds either Document and Plan together or only NeedsReviewReason; ProcessReceived
        /// chooses its path by which one is set.
        /// </summary>
        private sealed class PreparedEvent
        {
            public AccountingDocumentDraft Document { get; set; }
            public IntegrationAccountingApplicationPlan Plan { get; set; }
            public string NeedsReviewReason { get; set; }
        }
    }
}
