/*
 * Runs an end-to-end check that non-cash payment events from an external source are posted as
 * accounting documents only after a bank account is chosen explicitly. It builds a throwaway
 * SQLite database through the runtime composition and seeds two organizations and three bank
 * accounts, one of them inactive and one owned by the other organization. It also adds two mapped
 * counterparties and a connection with its organization map, then feeds payment events into the
 * inbox until each waits in NeedsReview. Previews must write nothing, each apply must post one
 * document, and rejected banks, a repeat apply and an unsupported method must throw. Closing SQL
 * checks cover table-wide counts, journal balance, per-document line direction and the bank
 * analytic, and every failure surfaces as an InvalidOperationException.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    // v0.407 — non-cash NorvaFen payment reconciliation resolves the Accounting
    //  bank account BEFORE the durable post. BankAccount is an Accounting-owned
    //  AnalyticDimension.
    public static class AccountingDesktopV407SelfTest
    {
        /// <summary>
        /// The steps run in a fixed order: migrate, seed directories and the connection, then
        /// preview, apply and reject payments, and finally verify. The final counts assume exactly
        /// three applied payments, so adding or removing a successful apply here means updating the
        /// expected values in VerifyAtomicResults.
        /// </summary>
        public static void Run()
        {
            // Each run gets its own folder. The "N" GUID format is 32 hex digits with no hyphens,
            // so repeated runs never share a database file.
            string temporaryRoot = Path.Combine(
                Path.GetTempPath(),
                "NorvaFen-Accounting-V407SelfTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryRoot);
            try
            {
                // A fixed UTC clock keeps the run deterministic. Later calls add whole seconds to
                // it so each receive and apply gets a distinct, increasing timestamp.
                DateTime now = new DateTime(2026, 9, 26, 16, 0, 0, DateTimeKind.Utc);
                // This value has Unspecified kind and serves as the local document date. Each
                // payment adds a different hour to it, from 10 to 13, so the document times
                // differ.
                DateTime documentDate = new DateTime(2026, 9, 20);
                var runtime = AccountingRuntimeComposition.Create(
                    Path.Combine(temporaryRoot, "Accounting.db"));
                // Migrations must run before anything else, because every later step reads or
                // writes the schema they create.
                runtime.Migrations.ApplyPending(now);

                long organizationId = CreateOrganization(
                    runtime, "Non-cash reconciliation", now);
                runtime.StarterConfiguration.ApplyRetailStarter(
                    organizationId, documentDate, "Основна каса", null, now);

                // Build an explicit Accounting-owned bank-account directory. The
                // inactive and other-organization rows are used only to prove
                // that the selector cannot escape organization/status filters.
                long bankId = runtime.MoneyDirectory.CreateBank(new BankAccountDirectoryDraft
                {
                    OrganizationId = organizationId,
                    Iban = "UA123456789012345678901234567",
                    BankName = "Тестовий банк",
                    CurrencyCode = "UAH"
                }, "v0.402.7 main bank", null, now);
                // The account is created active and then switched off through UpdateBank with a
                // false flag. It therefore exists in the directory but should fail a status filter
                // when it is selected.
                long inactiveBankId = runtime.MoneyDirectory.CreateBank(new BankAccountDirectoryDraft
                {
                    OrganizationId = organizationId,
                    Iban = "UA223456789012345678901234567",
                    BankName = "Неактивний банк",
                    CurrencyCode = "UAH"
                }, "v0.402.7 inactive bank", null, now);
                runtime.MoneyDirectory.UpdateBank(
                    inactiveBankId, "Неактивний банк", false,
                    "v0.402.7 deactivate bank", null, now);
                // The second organization exists only to own a bank account that the first
                // organization's payments must not be able to use.
                long otherOrganizationId = CreateOrganization(
                    runtime, "Other organization", now);
                long otherBankId = runtime.MoneyDirectory.CreateBank(new BankAccountDirectoryDraft
                {
                    OrganizationId = otherOrganizationId,
                    Iban = "UA323456789012345678901234567",
                    BankName = "Чужий банк",
                    CurrencyCode = "UAH"
                }, "v0.402.7 other bank", null, now);

                // The counterparty types Supplier and Customer match the mapping kinds set below,
                // so incoming source ids can resolve to these rows.
                long supplierId = runtime.BusinessDirectory.CreateCounterparty(
                    new CounterpartyDirectoryDraft
                    {
                        DisplayName = "Постачальник для безготівкової оплати",
                        CounterpartyType = "Supplier"
                    }, "v0.402.7 supplier", null, now);
                long customerId = runtime.BusinessDirectory.CreateCounterparty(
                    new CounterpartyDirectoryDraft
                    {
                        DisplayName = "Покупець для безготівкової оплати",
                        CounterpartyType = "Customer"
                    }, "v0.402.7 customer", null, now);

                // The same installation id and organization key are written into the connection
                // row, the organization map and every event envelope. Events match the connection
                // and organization only because these values agree.
                Guid installationId = Guid.NewGuid();
                string organizationKey =
                    Guid.NewGuid().ToString("D").ToUpperInvariant();
                long connectionId = InsertConnectionAndMapping(
                    runtime, organizationId, installationId, organizationKey, now);
                // Source supplier "11" is mapped to the local supplier, and the supplier events
                // below send supplier id 11L, so they resolve through this mapping. Customer "22"
                // works the same way for the customer events.
                runtime.IntegrationMappingEditor.SetCounterpartyMapping(
                    connectionId, "Supplier", "11", supplierId,
                    "v0.402.7 supplier mapping", null, now);
                runtime.IntegrationMappingEditor.SetCounterpartyMapping(
                    connectionId, "Customer", "22", customerId,
                    "v0.402.7 customer mapping", null, now);

                // Supplier payment 101 is paid by card for 12345 minor units. ReceiveAndReview has
                // already confirmed that it reached NeedsReview.
                long supplierCardInbox = ReceiveSupplierPayment(
                    runtime, connectionId, installationId, organizationKey,
                    101L, 11L, "Card", 12345L,
                    "Карткова оплата постачальнику", documentDate.AddHours(10), now);
                // The preview projects the document that would be posted with the chosen bank
                // account, without posting it.
                NorvafenNonCashPaymentReconciliationPreview supplierPreview =
                    runtime.IntegrationCoordinator.PreviewNonCashPaymentReconciliation(
                        supplierCardInbox, bankId);
                // A 64-character hash matches hex-encoded SHA-256, which is 32 bytes at two
                // characters each. Zero accounting documents and an inbox still in NeedsReview
                // show that the preview wrote nothing durable.
                if (supplierPreview.PaymentKind != "Supplier" ||
                    supplierPreview.SourcePaymentMethod != "Card" ||
                    supplierPreview.AccountingPaymentType != "Card" ||
                    supplierPreview.AmountMinor != 12345L ||
                    supplierPreview.BankAccountId != bankId ||
                    supplierPreview.ProjectedDocumentType != "SupplierPayment" ||
                    supplierPreview.ProjectedDocumentSha256 == null ||
                    supplierPreview.ProjectedDocumentSha256.Length != 64 ||
                    Count(runtime, "SELECT COUNT(*) FROM accounting_documents;") != 0 ||
                    runtime.IntegrationInbox.Get(supplierCardInbox).State != "NeedsReview")
                {
                    throw new InvalidOperationException(
                        "Non-cash supplier preview is incorrect or mutated durable state.");
                }

                // Selecting the other organization's bank and then the inactive bank must both be
                // refused. The count check after them confirms that neither attempt left a
                // document behind.
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .PreviewNonCashPaymentReconciliation(supplierCardInbox, otherBankId));
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .PreviewNonCashPaymentReconciliation(supplierCardInbox, inactiveBankId));
                if (Count(runtime, "SELECT COUNT(*) FROM accounting_documents;") != 0)
                {
                    throw new InvalidOperationException(
                        "Rejected bank-account selection changed durable state.");
                }

                // Only this call may persist state. It carries a reason text, and its timestamp is
                // one second after the receive.
                var supplierCardResult = runtime.IntegrationCoordinator.ApplyNonCashPaymentReconciliation(
                    supplierCardInbox, bankId,
                    "Verified supplier card settlement account", null, now.AddSeconds(1));
                // The applied result must point to a Posted document whose type is
                // SupplierPayment.
                DemandApplied(runtime, supplierCardResult, "SupplierPayment");

                // Payment 102 uses the source method "Other" for 2500 minor units. This checks how
                // an unnamed non-cash method is normalized for suppliers.
                long supplierOtherInbox = ReceiveSupplierPayment(
                    runtime, connectionId, installationId, organizationKey,
                    102L, 11L, "Other", 2500L,
                    "Інший безготівковий тип NorvaFen", documentDate.AddHours(11), now.AddSeconds(2));
                NorvafenNonCashPaymentReconciliationPreview supplierOtherPreview =
                    runtime.IntegrationCoordinator.PreviewNonCashPaymentReconciliation(
                        supplierOtherInbox, bankId);
                // The source method must stay "Other" while the accounting payment type becomes
                // BankTransfer. VerifyPaymentPosting later also requires "Other" to appear in the
                // payment memo.
                if (supplierOtherPreview.SourcePaymentMethod != "Other" ||
                    supplierOtherPreview.AccountingPaymentType != "BankTransfer")
                {
                    throw new InvalidOperationException(
                        "Supplier Other method was not safely normalized to BankTransfer.");
                }
                var supplierOtherResult = runtime.IntegrationCoordinator.ApplyNonCashPaymentReconciliation(
                    supplierOtherInbox, bankId,
                    "Verified supplier Other settlement account", null, now.AddSeconds(3));
                DemandApplied(runtime, supplierOtherResult, "SupplierPayment");

                // Customer debt payment 201 is paid by card for 4400 minor units and should
                // project a CustomerPayment document.
                long customerCardInbox = ReceiveCustomerPayment(
                    runtime, connectionId, installationId, organizationKey,
                    201L, 22L, "Card", 4400L,
                    "Оплата боргу карткою", documentDate.AddHours(12), now.AddSeconds(4));
                NorvafenNonCashPaymentReconciliationPreview customerPreview =
                    runtime.IntegrationCoordinator.PreviewNonCashPaymentReconciliation(
                        customerCardInbox, bankId);
                if (customerPreview.PaymentKind != "Customer" ||
                    customerPreview.AccountingPaymentType != "Card" ||
                    customerPreview.ProjectedDocumentType != "CustomerPayment")
                {
                    throw new InvalidOperationException(
                        "Non-cash customer preview is incorrect.");
                }
                var customerCardResult = runtime.IntegrationCoordinator.ApplyNonCashPaymentReconciliation(
                    customerCardInbox, bankId,
                    "Verified customer card settlement account", null, now.AddSeconds(5));
                DemandApplied(runtime, customerCardResult, "CustomerPayment");

                // Applying the already applied supplier card inbox again must throw. The later
                // total of three documents would also expose a second posting.
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .ApplyNonCashPaymentReconciliation(
                        supplierCardInbox, bankId,
                        "Duplicate apply must fail", null, now.AddSeconds(6)));
                // A customer payment with method "Other" must be refused at preview time, and its
                // inbox entry must stay in NeedsReview. Because it is never applied, it adds
                // nothing to the final counts.
                long unsupportedCustomerInbox = ReceiveCustomerPayment(
                    runtime, connectionId, installationId, organizationKey,
                    202L, 22L, "Other", 100L,
                    "Непідтримуваний тип покупця", documentDate.AddHours(13), now.AddSeconds(7));
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .PreviewNonCashPaymentReconciliation(unsupportedCustomerInbox, bankId));
                if (runtime.IntegrationInbox.Get(unsupportedCustomerInbox).State !=
                    "NeedsReview")
                {
                    throw new InvalidOperationException(
                        "Unsupported customer payment left NeedsReview unexpectedly.");
                }

                // DemandApplied has already confirmed that each document id HasValue, so the
                // null-forgiving reads of Value cannot throw here.
                VerifyAtomicResults(
                    runtime, bankId,
                    supplierCardResult.AccountingDocumentId!.Value,
                    supplierOtherResult.AccountingDocumentId!.Value,
                    customerCardResult.AccountingDocumentId!.Value);
            }
            finally
            {
                // Clearing the Microsoft.Data.Sqlite connection pools releases pooled handles that
                // would otherwise keep the database file open and block the delete. Both cleanup
                // steps swallow their exceptions so they cannot replace an exception thrown by the
                // test itself.
                try { SqliteConnection.ClearAllPools(); } catch { }
                try { Directory.Delete(temporaryRoot, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Both organizations share the same legal form and UAH default currency. Only the display
        /// name differs between them.
        /// </summary>
        private static long CreateOrganization(
            AccountingRuntimeComposition runtime, string name, DateTime now)
        {
            return runtime.BusinessDirectory.CreateOrganization(
                new OrganizationDirectoryDraft
                {
                    DisplayName = name,
                    LegalForm = "FOP",
                    DefaultCurrencyCode = "UAH"
                }, "v0.402.7 non-cash reconciliation self-test", null, now);
        }

        /// <summary>
        /// Writes the connection and its organization map directly through SQL. Both inserts share
        /// one transaction, so if either fails, disposing the uncommitted transaction rolls back
        /// both and no half-built connection remains.
        /// </summary>
        private static long InsertConnectionAndMapping(
            AccountingRuntimeComposition runtime,
            long organizationId,
            Guid installationId,
            string organizationKey,
            DateTime now)
        {
            using (SqliteConnection c = runtime.Connections.Open())
            using (SqliteTransaction t = c.BeginTransaction())
            {
                long connectionId;
                using (SqliteCommand command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // Running SELECT last_insert_rowid() in the same command returns the new
                    // connection id. The connection starts enabled, in the Ready probe state, with
                    // both outbox cursors at 0.
                    command.CommandText =
@"INSERT INTO integration_connections(
 stable_uid,connection_type,display_name,source_installation_id,source_store_global_id,
 is_enabled,last_probe_state,sync_cursor_outbox_id,source_outbox_max_id,created_at_utc,updated_at_utc)
VALUES(@uid,'NorvaFen','Non-cash source',@installation,@store,1,'Ready',0,0,@now,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D"));
                    command.Parameters.AddWithValue(
                        "@installation", installationId.ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@store", organizationKey);
                    command.Parameters.AddWithValue("@now", now.ToString("o"));
                    connectionId = Convert.ToInt64(command.ExecuteScalar());
                }
                using (SqliteCommand command = c.CreateCommand())
                {
                    command.Transaction = t;
                    // The map's effective start is a fixed day earlier than the documentDate used
                    // by Run, so every payment date falls inside the mapping's active range.
                    command.CommandText =
@"INSERT INTO integration_organization_map(
 connection_id,source_organization_key,organization_id,effective_from,is_active,created_at_utc)
VALUES(@connection,@key,@organization,'2026-09-01',1,@now);";
                    command.Parameters.AddWithValue("@connection", connectionId);
                    command.Parameters.AddWithValue("@key", organizationKey);
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@now", now.ToString("o"));
                    command.ExecuteNonQuery();
                }
                // The transaction must be committed before the id is returned. Otherwise disposing
                // it would roll back both rows.
                t.Commit();
                return connectionId;
            }
        }

        /// <summary>
        /// Wraps a supplier payment in a payload and sends it through ReceiveAndReview. The source
        /// entity is "SupplierPayment" with the payment id, and method is copied into
        /// PaymentMethod.
        /// </summary>
        private static long ReceiveSupplierPayment(
            AccountingRuntimeComposition runtime,
            long connectionId,
            Guid installationId,
            string organizationKey,
            long paymentId,
            long supplierId,
            string method,
            long amountMinor,
            string comment,
            DateTime localDate,
            DateTime now)
        {
            var payload = new NorvafenSupplierPaymentPostedPayload
            {
                SupplierPaymentId = paymentId,
                SupplierId = supplierId,
                PaymentMethod = method,
                AmountMinor = amountMinor,
                Comment = comment,
                DocumentLocalTime = DateTime.SpecifyKind(localDate, DateTimeKind.Unspecified),
                DurableCreatedAtUtc = now
            };
            return ReceiveAndReview(
                runtime, connectionId, installationId, organizationKey,
                "SUPPLIER_PAYMENT_POSTED", "SupplierPayment", paymentId,
                NorvafenAccountingPayloadSerializer.Serialize(payload),
                localDate, now);
        }

        /// <summary>
        /// This is the customer counterpart of ReceiveSupplierPayment. The customer payload stores
        /// the method in PaymentType and identifies the event by a debt transaction id under entity
        /// type "CustomerDebtTransaction".
        /// </summary>
        private static long ReceiveCustomerPayment(
            AccountingRuntimeComposition runtime,
            long connectionId,
            Guid installationId,
            string organizationKey,
            long transactionId,
            long customerId,
            string method,
            long amountMinor,
            string comment,
            DateTime localDate,
            DateTime now)
        {
            var payload = new NorvafenCustomerDebtPaymentPostedPayload
            {
                DebtTransactionId = transactionId,
                CustomerId = customerId,
                PaymentType = method,
                AmountMinor = amountMinor,
                Comment = comment,
                DocumentLocalTime = DateTime.SpecifyKind(localDate, DateTimeKind.Unspecified),
                DurableCreatedAtUtc = now
            };
            return ReceiveAndReview(
                runtime, connectionId, installationId, organizationKey,
                "CUSTOMER_DEBT_PAYMENT_POSTED", "CustomerDebtTransaction", transactionId,
                NorvafenAccountingPayloadSerializer.Serialize(payload),
                localDate, now);
        }

        /// <summary>
        /// Receives an event, runs the coordinator's processing on it and returns the inbox id.
        /// Every caller needs the entry parked in NeedsReview before Preview or Apply, so any other
        /// state throws immediately.
        /// </summary>
        private static long ReceiveAndReview(
            AccountingRuntimeComposition runtime,
            long connectionId,
            Guid installationId,
            string organizationKey,
            string eventType,
            string entityType,
            long entityId,
            string json,
            DateTime localDate,
            DateTime now)
        {
            // A fresh EventId on each call makes every receive a new event. Both schema and entity
            // versions are 1. The payload hash is computed from the exact JSON string stored in
            // PayloadJson, so the two stay consistent.
            var envelope = new IntegrationEventEnvelope
            {
                EventId = Guid.NewGuid(),
                EventType = eventType,
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = installationId,
                SourceEntityType = entityType,
                SourceEntityId = entityId.ToString(),
                SourceEntityVersion = 1,
                OrganizationExternalKey = organizationKey,
                OccurredAtUtc = now,
                DocumentLocalTime = DateTime.SpecifyKind(localDate, DateTimeKind.Unspecified),
                PayloadJson = json,
                PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(json)
            };
            IntegrationReceiveResult received = runtime.IntegrationInbox.Receive(
                connectionId, envelope, now);
            AccountingEventProcessResult review = runtime.IntegrationCoordinator.ProcessReceived(
                received.InboxId, null, now);
            if (review.State != "NeedsReview")
            {
                throw new InvalidOperationException(
                    "Non-cash payment fixture did not enter NeedsReview.");
            }
            return received.InboxId;
        }

        /// <summary>
        /// Fails unless the result state is Applied, a document id is present and that document is
        /// Posted with the expected type.
        /// </summary>
        private static void DemandApplied(
            AccountingRuntimeComposition runtime,
            AccountingEventProcessResult result,
            string documentType)
        {
            if (result.State != "Applied" ||
                !result.AccountingDocumentId.HasValue ||
                ReadDocumentType(runtime, result.AccountingDocumentId.Value) !=
                    documentType)
            {
                throw new InvalidOperationException(
                    "Explicit non-cash reconciliation was not applied.");
            }
        }

        private static string ReadDocumentType(
            AccountingRuntimeComposition runtime,
            long documentId)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT document_type FROM accounting_documents WHERE id=@id AND status='Posted';";
                command.Parameters.AddWithValue("@id", documentId);
                // ExecuteScalar returns null when no Posted row matches, and Convert.ToString
                // turns that null into an empty string. A missing or unposted document therefore
                // fails the type comparison in DemandApplied instead of throwing here.
                return Convert.ToString(command.ExecuteScalar())!;
            }
        }

        /// <summary>
        /// Checks database-wide outcomes after the three applies, using one row of twelve scalar
        /// subqueries. Then it runs a SQLite integrity check and finally a detailed posting check
        /// for each document.
        /// </summary>
        private static void VerifyAtomicResults(
            AccountingRuntimeComposition runtime,
            long bankAccountId,
            long supplierCardDocumentId,
            long supplierOtherDocumentId,
            long customerDocumentId)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Expected values, in column order: 3 posted documents, 3 payments and 3 journal
                // line dimensions tagged with this bank, 2 supplier and 1 customer documents, and
                // 3 each of evidence, source links, review actions and audit entries. After those
                // come 0 unbalanced entries, 3 settlement sources and 0 unsettled role lines. The
                // evidence, link, review and audit counts cover whole tables, so any row written
                // by a rejected or duplicate attempt would push them above 3.
                command.CommandText =
@"SELECT
(SELECT COUNT(*) FROM accounting_documents WHERE source_kind='NorvaFen' AND status='Posted'),
(SELECT COUNT(*) FROM accounting_document_payments p
 JOIN accounting_documents d ON d.id=p.accounting_document_id
 JOIN bank_accounts b ON b.stable_uid=p.dimension_value_stable_uid
 WHERE d.source_kind='NorvaFen' AND p.dimension_type_code='BankAccount' AND b.id=@bank),
(SELECT COUNT(*) FROM journal_line_dimensions jld
 JOIN journal_entry_lines jel ON jel.id=jld.journal_entry_line_id
 JOIN journal_entries je ON je.id=jel.journal_entry_id
 JOIN accounting_documents d ON d.id=je.accounting_document_id
 JOIN analytic_dimension_types t ON t.id=jld.dimension_type_id
 JOIN analytic_dimension_values v ON v.id=jld.dimension_value_id
 JOIN bank_accounts b ON b.stable_uid=v.stable_uid
 WHERE d.source_kind='NorvaFen' AND t.code='BankAccount' AND b.id=@bank),
(SELECT COUNT(*) FROM accounting_documents
 WHERE source_kind='NorvaFen' AND status='Posted' AND document_type='SupplierPayment'),
(SELECT COUNT(*) FROM accounting_documents
 WHERE source_kind='NorvaFen' AND status='Posted' AND document_type='CustomerPayment'),
(SELECT COUNT(*) FROM integration_application_evidence),
(SELECT COUNT(*) FROM source_document_links),
(SELECT COUNT(*) FROM accounting_review_actions
 WHERE action_code='RESOLVE_AND_REQUEUE'
   AND reason LIKE 'Explicit BankAccount reconciliation:%'),
(SELECT COUNT(*) FROM accounting_audit_log WHERE action_code='INTEGRATION_ACCOUNTING_APPLIED'),
(SELECT COUNT(*) FROM (
 SELECT j.id,SUM(l.debit_minor) debit,SUM(l.credit_minor) credit
 FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id
 WHERE j.state='Posted' GROUP BY j.id HAVING debit<>credit)),
(SELECT COUNT(*) FROM counterparty_settlement_sources s
 JOIN accounting_documents d ON d.id=s.source_document_id
 WHERE d.source_kind='NorvaFen'),
(SELECT COUNT(*) FROM journal_entries j
 JOIN journal_entry_lines l ON l.journal_entry_id=j.id
 JOIN accounting_documents d ON d.id=j.accounting_document_id
 WHERE d.source_kind='NorvaFen' AND j.state='Posted'
   AND l.account_id IN(
    SELECT account_id FROM account_role_bindings
    WHERE organization_id=d.organization_id
      AND role_code IN('CustomerReceivable','SupplierPayable'))
   AND NOT EXISTS(
    SELECT 1 FROM counterparty_settlement_obligations o
    WHERE o.source_journal_entry_line_id=l.id)
   AND NOT EXISTS(
    SELECT 1 FROM counterparty_settlement_sources s
    WHERE s.source_journal_entry_line_id=l.id));";
                command.Parameters.AddWithValue("@bank", bankAccountId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Column 9 counts posted journal entries whose debit total differs from their
                    // credit total. Column 11 counts lines on payable or receivable role accounts
                    // that have neither a settlement obligation nor a settlement source. Both must
                    // be zero.
                    if (!reader.Read() ||
                        reader.GetInt64(0) != 3 ||
                        reader.GetInt64(1) != 3 ||
                        reader.GetInt64(2) != 3 ||
                        reader.GetInt64(3) != 2 ||
                        reader.GetInt64(4) != 1 ||
                        reader.GetInt64(5) != 3 ||
                        reader.GetInt64(6) != 3 ||
                        reader.GetInt64(7) != 3 ||
                        reader.GetInt64(8) != 3 ||
                        reader.GetInt64(9) != 0 ||
                        reader.GetInt64(10) != 3 ||
                        reader.GetInt64(11) != 0)
                    {
                        throw new InvalidOperationException(
                            "Non-cash reconciliation atomic evidence/audit/balance invariants failed.");
                    }
                }
                command.CommandText = "PRAGMA integrity_check;";
                command.Parameters.Clear();
                if (!string.Equals(
                        Convert.ToString(command.ExecuteScalar()),
                        "ok",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Non-cash reconciliation self-test database integrity failed.");
                }
            }

            // Only the two supplier documents check the memo for the original method. The customer
            // card payment passes null and skips that check.
            VerifyPaymentPosting(runtime, supplierCardDocumentId, bankAccountId,
                "SupplierPayment", "Card", 12345L, "SupplierPayable", true, "Card");
            VerifyPaymentPosting(runtime, supplierOtherDocumentId, bankAccountId,
                "SupplierPayment", "BankTransfer", 2500L, "SupplierPayable", true, "Other");
            VerifyPaymentPosting(runtime, customerDocumentId, bankAccountId,
                "CustomerPayment", "Card", 4400L, "CustomerReceivable", false, null);
        }

        /// <summary>
        /// Verifies one posted payment document against four things: its payment row, its
        /// settlement source, its journal lines and the bank analytic. The organization and date
        /// read from the document drive every later lookup, so these reads must come first.
        /// </summary>
        private static void VerifyPaymentPosting(
            AccountingRuntimeComposition runtime,
            long documentId,
            long bankAccountId,
            string documentType,
            string paymentType,
            long amountMinor,
            string settlementRole,
            bool supplierPayment,
            string? expectedSourceMethodInMemo)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            {
                long organizationId;
                string accountingDate;
                using (SqliteCommand document = connection.CreateCommand())
                {
                    document.CommandText =
@"SELECT organization_id,accounting_date_local
FROM accounting_documents
WHERE id=@document AND document_type=@type AND status='Posted';";
                    document.Parameters.AddWithValue("@document", documentId);
                    document.Parameters.AddWithValue("@type", documentType);
                    using (SqliteDataReader reader = document.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException(
                                "Expected posted non-cash payment document was not found.");
                        }
                        organizationId = reader.GetInt64(0);
                        // Keeping the first ten characters leaves only the date part of the stored
                        // local date text. ResolveRoleAccount then compares it with SQLite's date
                        // function.
                        accountingDate = reader.GetString(1).Substring(0, 10);
                    }
                }

                string bankUid;
                using (SqliteCommand bank = connection.CreateCommand())
                {
                    // The bank is looked up only within the document's organization. If nothing
                    // matches, the uid becomes an empty string and the payment-row comparison
                    // below fails.
                    bank.CommandText =
@"SELECT stable_uid FROM bank_accounts WHERE id=@id AND organization_id=@organization;";
                    bank.Parameters.AddWithValue("@id", bankAccountId);
                    bank.Parameters.AddWithValue("@organization", organizationId);
                    bankUid = Convert.ToString(bank.ExecuteScalar())!;
                }
                // The BankCurrent and settlement role accounts are resolved as of the document's
                // accounting date, so a binding that was valid only on other dates is not used.
                long bankRole = ResolveRoleAccount(
                    connection, organizationId, "BankCurrent", accountingDate);
                long settlementRole2 = ResolveRoleAccount(
                    connection, organizationId, settlementRole, accountingDate);

                using (SqliteCommand payment = connection.CreateCommand())
                {
                    payment.CommandText =
@"SELECT payment_type,amount_minor,dimension_type_code,dimension_value_stable_uid,COALESCE(memo,'')
FROM accounting_document_payments
WHERE accounting_document_id=@document;";
                    payment.Parameters.AddWithValue("@document", documentId);
                    using (SqliteDataReader reader = payment.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment document has no settlement source.");
                        }
                        // The memo is coalesced to an empty string in SQL, so GetString never
                        // meets a database null here.
                        string memo = reader.GetString(4);
                        if (reader.GetString(0) != paymentType ||
                            reader.GetInt64(1) != amountMinor ||
                            reader.GetString(2) != "BankAccount" ||
                            reader.GetString(3) != bankUid)
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment document has an incorrect settlement source.");
                        }
                        // The memo check runs only when a source method is expected. The substring
                        // search is ordinal, so case must match exactly.
                        if (!string.IsNullOrWhiteSpace(expectedSourceMethodInMemo) &&
                            memo.IndexOf(expectedSourceMethodInMemo!, StringComparison.Ordinal) < 0)
                        {
                            throw new InvalidOperationException(
                                "Original NorvaFen payment method was not retained in the payment memo.");
                        }
                        // A second successful Read means the document has more than one payment
                        // row, which is rejected.
                        if (reader.Read())
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment document has more than one settlement source.");
                        }
                    }
                }

                using (SqliteCommand source = connection.CreateCommand())
                {
                    source.CommandText =
@"SELECT source_kind,amount_minor
FROM counterparty_settlement_sources
WHERE source_document_id=@document;";
                    source.Parameters.AddWithValue("@document", documentId);
                    using (SqliteDataReader reader = source.ExecuteReader())
                    {
                        // A supplier payment must reduce the payable, shown as PayableDebit, and a
                        // customer payment must reduce the receivable, shown as ReceivableCredit.
                        // In both cases exactly one source row must carry the full amount.
                        string expectedKind = supplierPayment ? "PayableDebit" : "ReceivableCredit";
                        if (!reader.Read() ||
                            reader.GetString(0) != expectedKind ||
                            reader.GetInt64(1) != amountMinor ||
                            reader.Read())
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment settlement evidence is missing or incorrect.");
                        }
                    }
                }

                using (SqliteCommand lines = connection.CreateCommand())
                {
                    // Rows are grouped per posted journal entry, and only the first group is read.
                    // The nested count finds bank-role lines in that entry that carry a
                    // BankAccount dimension whose value uid equals this bank's uid.
                    lines.CommandText =
@"SELECT
 COUNT(*),
 COALESCE(SUM(CASE WHEN l.account_id=@bank THEN l.debit_minor ELSE 0 END),0),
 COALESCE(SUM(CASE WHEN l.account_id=@bank THEN l.credit_minor ELSE 0 END),0),
 COALESCE(SUM(CASE WHEN l.account_id=@settlement THEN l.debit_minor ELSE 0 END),0),
 COALESCE(SUM(CASE WHEN l.account_id=@settlement THEN l.credit_minor ELSE 0 END),0),
 (SELECT COUNT(*)
  FROM journal_entry_lines bl
  JOIN journal_line_dimensions d ON d.journal_entry_line_id=bl.id
  JOIN analytic_dimension_types t ON t.id=d.dimension_type_id AND t.code='BankAccount'
  JOIN analytic_dimension_values v ON v.id=d.dimension_value_id AND v.stable_uid=@bankUid
  WHERE bl.journal_entry_id=j.id AND bl.account_id=@bank)
FROM journal_entries j
JOIN journal_entry_lines l ON l.journal_entry_id=j.id
WHERE j.accounting_document_id=@document AND j.state='Posted'
GROUP BY j.id;";
                    lines.Parameters.AddWithValue("@document", documentId);
                    lines.Parameters.AddWithValue("@bank", bankRole);
                    lines.Parameters.AddWithValue("@settlement", settlementRole2);
                    lines.Parameters.AddWithValue("@bankUid", bankUid);
                    using (SqliteDataReader reader = lines.ExecuteReader())
                    {
                        // The entry must have exactly two lines, and exactly one bank line must
                        // carry the chosen bank's analytic.
                        if (!reader.Read() ||
                            reader.GetInt64(0) != 2 ||
                            reader.GetInt64(5) != 1)
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment journal structure or BankAccount analytic is incorrect.");
                        }
                        long bankDebit = reader.GetInt64(1);
                        long bankCredit = reader.GetInt64(2);
                        long settlementDebit = reader.GetInt64(3);
                        long settlementCredit = reader.GetInt64(4);
                        // A supplier card payment of 12345 must show a bank credit of 12345 and a
                        // payable debit of 12345. A customer card payment of 4400 must show a bank
                        // debit of 4400 and a receivable credit of 4400. Every other column must
                        // be zero.
                        bool direct = supplierPayment
                            ? bankDebit == 0 && bankCredit == amountMinor &&
                              settlementDebit == amountMinor && settlementCredit == 0
                            : bankDebit == amountMinor && bankCredit == 0 &&
                              settlementDebit == 0 && settlementCredit == amountMinor;
                        if (!direct)
                        {
                            throw new InvalidOperationException(
                                "Non-cash payment debit/credit direction is incorrect.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the account bound to a role on the given date. The window includes both ends,
        /// and a null effective_to leaves it open. Zero matching bindings or more than one both
        /// throw.
        /// </summary>
        private static long ResolveRoleAccount(
            SqliteConnection connection,
            long organizationId,
            string roleCode,
            string accountingDate)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT account_id
FROM account_role_bindings
WHERE organization_id=@organization AND role_code=@role
  AND date(effective_from)<=date(@date)
  AND (effective_to IS NULL OR date(effective_to)>=date(@date));";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@role", roleCode);
                command.Parameters.AddWithValue("@date", accountingDate);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException(
                            "Required account-role binding was not found for payment date.");
                    }
                    long accountId = reader.GetInt64(0);
                    if (reader.Read())
                    {
                        throw new InvalidOperationException(
                            "Account-role binding is ambiguous for payment date.");
                    }
                    return accountId;
                }
            }
        }

        /// <summary>
        /// Runs a scalar query on a fresh connection and converts the result to a long. It is used
        /// for the document counts around previews.
        /// </summary>
        private static long Count(
            AccountingRuntimeComposition runtime,
            string sql)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Only InvalidOperationException counts as the expected failure, so any other exception
        /// type propagates and fails the run. If the action does not throw, the sentinel exception
        /// is raised and then rethrown by the message check.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            try
            {
                action();
                throw new InvalidOperationException(
                    "Expected non-cash reconciliation failure was not raised.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Expected non-cash reconciliation failure was not raised.")
                {
                    throw;
                }
            }
        }
    }
}
