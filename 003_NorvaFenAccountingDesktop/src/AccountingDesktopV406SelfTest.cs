using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV406SelfTest
    {
        /// <summary>
        /// Each step depends on the rows created by the steps before it, so the order of calls
        /// below cannot be rearranged.
        /// </summary>
        public static void Run()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own
            // folder and database file, and leftover or concurrent runs never share state.
            string temp = Path.Combine(
                Path.GetTempPath(),
                "NorvaFen-Accounting-V406SelfTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);

            try
            {
                // This is a fixed UTC clock. Later steps pass now.AddSeconds(n) with rising n, so
                // every recorded action has a strictly later timestamp than the one before it.
                DateTime now = new DateTime(
                    2026,
                    9,
                    26,
                    15,
                    0,
                    0,
                    DateTimeKind.Utc);
                // sourceDate has Kind Unspecified; each event's local time is derived from it by
                // adding whole hours.
                DateTime sourceDate = new DateTime(2026, 9, 20);

                var runtime = AccountingRuntimeComposition.Create(
                    Path.Combine(temp, "Accounting.db"));

                // Migrations must run first, because every service call below reads or writes
                // tables that they create.
                runtime.Migrations.ApplyPending(now);

                SqliteBusinessDirectoryService directory =
                    runtime.BusinessDirectory;

                OrganizationDirectoryDraft organization =
                    new OrganizationDirectoryDraft();
                organization.DisplayName =
                    "Manual cash classification self-test";
                organization.LegalForm = "FOP";
                organization.DefaultCurrencyCode = "UAH";

                string organizationKey =
                    "v0.402.6 manual cash self-test organization";

                long organizationId = directory.CreateOrganization(
                    organization,
                    organizationKey,
                    null,
                    now);

                SqliteAccountingStarterConfigurationService starter =
                    runtime.StarterConfiguration;

                // The starter needs the organizationId that CreateOrganization has just returned,
                // so it cannot run earlier.
                starter.ApplyRetailStarter(
                    organizationId,
                    sourceDate,
                    "Основна каса",
                    null,
                    now);

                // The same installationId and uppercase "D"-format key are written into the
                // connection row, the mapping row and every event envelope below.
                Guid installationId = Guid.NewGuid();
                string sourceOrganizationKey =
                    Guid.NewGuid().ToString("D").ToUpperInvariant();

                long connectionId = InsertConnectionAndMapping(
                    runtime,
                    organizationId,
                    installationId,
                    sourceOrganizationKey,
                    now);

                // This is a CashIn with a positive 1250 minor units. ReceiveAndReview throws
                // unless processing leaves the event in NeedsReview.
                long incomeInbox = ReceiveAndReview(
                    runtime,
                    connectionId,
                    installationId,
                    sourceOrganizationKey,
                    101,
                    "CashIn",
                    1250,
                    "Разовий інший дохід",
                    sourceDate.AddHours(10),
                    now);

                // Preview must report OtherIncome, amount 1250, movement 101 and a 64-character
                // hash, which is the hex length of a 32-byte SHA-256. The event must also still be
                // NeedsReview, which shows that previewing wrote nothing.
                NorvafenManualCashClassificationPreview preview =
                    runtime.IntegrationCoordinator
                        .PreviewManualCashClassification(incomeInbox);

                if (preview.RequiredClassification != "OtherIncome" ||
                    preview.AmountMinor != 1250 ||
                    preview.CashMovementId != 101 ||
                    preview.ProjectedDocumentSha256 == null ||
                    preview.ProjectedDocumentSha256.Length != 64 ||
                    runtime.IntegrationInbox.Get(incomeInbox).State !=
                        "NeedsReview")
                {
                    throw new InvalidOperationException(
                        "Manual CashIn preview is incorrect or mutated the event.");
                }

                // Classifying an income event as OtherExpense must throw. The check below then
                // requires the event to stay NeedsReview and accounting_documents to remain empty,
                // so a rejected apply leaves no partial document.
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .ApplyManualCashClassification(
                        incomeInbox,
                        "OtherExpense",
                        "Wrong direction must be rejected",
                        null,
                        now.AddSeconds(1)));

                if (runtime.IntegrationInbox.Get(incomeInbox).State !=
                        "NeedsReview" ||
                    Count(runtime,
                        "SELECT COUNT(*) FROM accounting_documents;") != 0)
                {
                    throw new InvalidOperationException(
                        "Wrong manual cash classification changed durable state.");
                }

                // The matching classification must yield Applied and a Posted document of type
                // OtherIncome. ReadDocumentType only sees Posted rows, so a draft document would
                // fail this check.
                AccountingEventProcessResult appliedIncome =
                    runtime.IntegrationCoordinator
                        .ApplyManualCashClassification(
                            incomeInbox,
                            "OtherIncome",
                            "Verified as genuine other income",
                            null,
                            now.AddSeconds(2));

                if (appliedIncome.State != "Applied" ||
                    appliedIncome.AccountingDocumentId == null ||
                    ReadDocumentType(
                        runtime,
                        appliedIncome.AccountingDocumentId.Value) !=
                        "OtherIncome")
                {
                    throw new InvalidOperationException(
                        "Explicit CashIn classification was not applied.");
                }

                // This is a CashOut with signed amount -875. The preview must report OtherExpense
                // with AmountMinor 875, so the expected amount is the magnitude, not the signed
                // value.
                long outcomeInbox = ReceiveAndReview(
                    runtime,
                    connectionId,
                    installationId,
                    sourceOrganizationKey,
                    102,
                    "CashOut",
                    -875,
                    "Разова інша витрата",
                    sourceDate.AddHours(11),
                    now.AddSeconds(3));

                NorvafenManualCashClassificationPreview outcomePreview =
                    runtime.IntegrationCoordinator
                        .PreviewManualCashClassification(outcomeInbox);

                if (outcomePreview.RequiredClassification != "OtherExpense" ||
                    outcomePreview.AmountMinor != 875)
                {
                    throw new InvalidOperationException(
                        "Manual CashOut preview is incorrect.");
                }

                AccountingEventProcessResult appliedOutcome =
                    runtime.IntegrationCoordinator
                        .ApplyManualCashClassification(
                            outcomeInbox,
                            "OtherExpense",
                            "Verified as genuine other expense",
                            null,
                            now.AddSeconds(4));

                // The applied expense must likewise produce a Posted document whose type is
                // OtherExpense.
                if (appliedOutcome.State != "Applied" ||
                    ReadDocumentType(
                        runtime,
                        appliedOutcome.AccountingDocumentId.Value) !=
                        "OtherExpense")
                {
                    throw new InvalidOperationException(
                        "Explicit CashOut classification was not applied.");
                }

                // Applying the already-applied income event again must throw. The invariant query
                // later requires exactly 2 posted documents, which confirms that no second
                // document appeared.
                ExpectFailure(() => runtime.IntegrationCoordinator
                    .ApplyManualCashClassification(
                        incomeInbox,
                        "OtherIncome",
                        "Duplicate apply must fail",
                        null,
                        now.AddSeconds(5)));

                // A Correction movement has no manual cash classification, so its preview must
                // throw and the event must remain NeedsReview.
                long correctionInbox = ReceiveAndReview(
                    runtime,
                    connectionId,
                    installationId,
                    sourceOrganizationKey,
                    103,
                    "Correction",
                    100,
                    "Корекція потребує ручної операції",
                    sourceDate.AddHours(12),
                    now.AddSeconds(6));

                ExpectFailure(() => runtime.IntegrationCoordinator
                    .PreviewManualCashClassification(correctionInbox));

                if (runtime.IntegrationInbox.Get(correctionInbox).State !=
                    "NeedsReview")
                {
                    throw new InvalidOperationException(
                        "Unsupported correction left NeedsReview unexpectedly.");
                }

                // A CashIn carrying a negative amount contradicts its own direction, so its
                // preview must also throw and leave the event in NeedsReview.
                long wrongSignInbox = ReceiveAndReview(
                    runtime,
                    connectionId,
                    installationId,
                    sourceOrganizationKey,
                    104,
                    "CashIn",
                    -100,
                    "Помилковий напрямок суми",
                    sourceDate.AddHours(13),
                    now.AddSeconds(7));

                ExpectFailure(() => runtime.IntegrationCoordinator
                    .PreviewManualCashClassification(wrongSignInbox));

                if (runtime.IntegrationInbox.Get(wrongSignInbox).State !=
                    "NeedsReview")
                {
                    throw new InvalidOperationException(
                        "Wrong-sign cash movement left NeedsReview unexpectedly.");
                }

                // One row with six columns is read. The expected result is 2 posted NorvaFen
                // documents, 2 evidence rows, 2 source links, 2 requeue review actions with
                // explicit-classification reasons, 2 applied audit entries, and 0 posted journal
                // entries whose debit and credit totals differ. Each count of 2 matches the two
                // successful applies, so a rejected attempt that leaked any row would break one of
                // them.
                using (SqliteConnection invariantConnection =
                    runtime.Connections.Open())
                using (SqliteCommand invariant =
                    invariantConnection.CreateCommand())
                {
                    invariant.CommandText =
                        @"SELECT
(SELECT COUNT(*) FROM accounting_documents WHERE source_kind='NorvaFen' AND status='Posted'),
(SELECT COUNT(*) FROM integration_application_evidence),
(SELECT COUNT(*) FROM source_document_links),
(SELECT COUNT(*) FROM accounting_review_actions
 WHERE action_code='RESOLVE_AND_REQUEUE'
   AND (reason LIKE 'Explicit OtherIncome classification:%'
        OR reason LIKE 'Explicit OtherExpense classification:%')),
(SELECT COUNT(*) FROM accounting_audit_log WHERE action_code='INTEGRATION_ACCOUNTING_APPLIED'),
(SELECT COUNT(*) FROM (
 SELECT j.id,SUM(l.debit_minor) debit,SUM(l.credit_minor) credit
 FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id
 WHERE j.state='Posted' GROUP BY j.id HAVING debit<>credit));";

                    using (SqliteDataReader reader =
                        invariant.ExecuteReader())
                    {
                        // A missing row, or any count off by one, fails the whole invariant with a
                        // single message.
                        if (!reader.Read() ||
                            reader.GetInt64(0) != 2 ||
                            reader.GetInt64(1) != 2 ||
                            reader.GetInt64(2) != 2 ||
                            reader.GetInt64(3) != 2 ||
                            reader.GetInt64(4) != 2 ||
                            reader.GetInt64(5) != 0)
                        {
                            throw new InvalidOperationException(
                                "Manual cash atomic evidence/audit/balance invariants failed.");
                        }
                    }

                    // When the database is healthy, integrity_check returns a single row reading
                    // "ok". ExecuteScalar takes the first column of that first row.
                    invariant.CommandText = "PRAGMA integrity_check;";
                    if (!string.Equals(
                        Convert.ToString(invariant.ExecuteScalar()),
                        "ok",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Manual cash self-test database integrity failed.");
                    }
                }
            }
            finally
            {
                // Clearing the pools releases pooled connections that could still hold the
                // database file open and block the folder delete. Errors here are swallowed so
                // they cannot hide an exception raised by the test itself.
                try
                {
                    SqliteConnection.ClearAllPools();
                }
                catch
                {
                }

                // The recursive delete removes the database and any side files. A failure is
                // ignored so that cleanup never masks the real outcome of the test.
                try
                {
                    Directory.Delete(temp, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Inserts the connection and its organization mapping in one transaction, so either both
        /// rows persist or neither does. Returns the new connection id.
        /// </summary>
        private static long InsertConnectionAndMapping(
            AccountingRuntimeComposition runtime,
            long organizationId,
            Guid installationId,
            string organizationKey,
            DateTime now)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                long connectionId;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The connection starts enabled, in the Ready probe state, with both outbox
                    // cursors at 0. last_insert_rowid() runs on the same connection, so it returns
                    // this insert's id.
                    command.CommandText =
                        @"INSERT INTO integration_connections(
 stable_uid,connection_type,display_name,source_installation_id,source_store_global_id,
 is_enabled,last_probe_state,sync_cursor_outbox_id,source_outbox_max_id,created_at_utc,updated_at_utc)
VALUES(@uid,'NorvaFen','Manual cash source',@installation,@store,1,'Ready',0,0,@now,@now);
SELECT last_insert_rowid();";

                    command.Parameters.AddWithValue(
                        "@uid",
                        Guid.NewGuid().ToString("D"));
                    command.Parameters.AddWithValue(
                        "@installation",
                        installationId.ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue(
                        "@store",
                        organizationKey);
                    command.Parameters.AddWithValue(
                        "@now",
                        now.ToString("o"));

                    // ExecuteScalar returns the value from the trailing SELECT, and it is
                    // converted to long for use as the mapping's foreign key.
                    connectionId = Convert.ToInt64(
                        command.ExecuteScalar());
                }

                using (SqliteCommand mapping = connection.CreateCommand())
                {
                    mapping.Transaction = transaction;
                    // effective_from is a fixed literal that is earlier than every event local
                    // time used in Run, so the mapping is active for all of them.
                    mapping.CommandText =
                        @"INSERT INTO integration_organization_map(
 connection_id,source_organization_key,organization_id,effective_from,is_active,created_at_utc)
VALUES(@connection,@key,@organization,'2026-09-01',1,@now);";

                    mapping.Parameters.AddWithValue(
                        "@connection",
                        connectionId);
                    mapping.Parameters.AddWithValue(
                        "@key",
                        organizationKey);
                    mapping.Parameters.AddWithValue(
                        "@organization",
                        organizationId);
                    mapping.Parameters.AddWithValue(
                        "@now",
                        now.ToString("o"));

                    mapping.ExecuteNonQuery();
                }

                // The commit must come before returning. Disposing an uncommitted transaction
                // rolls it back, so an exception in either insert leaves neither row behind.
                transaction.Commit();
                return connectionId;
            }
        }

        /// <summary>
        /// Builds a CASH_MOVEMENT_POSTED event, receives it into the inbox and processes it once.
        /// Returns the inbox id that Run uses for preview and apply, but only after confirming the
        /// event reached NeedsReview.
        /// </summary>
        private static long ReceiveAndReview(
            AccountingRuntimeComposition runtime,
            long connectionId,
            Guid installationId,
            string organizationKey,
            long movementId,
            string movementType,
            long signedAmountMinor,
            string comment,
            DateTime localDate,
            DateTime now)
        {
            // The payload carries the signed amount and direction as given, so callers can
            // deliberately create mismatches such as CashIn with -100. The local time is forced to
            // Unspecified to match the envelope.
            string payloadJson =
                NorvafenAccountingPayloadSerializer.Serialize(
                    new NorvafenCashMovementPostedPayload
                    {
                        CashMovementId = movementId,
                        CashShiftId = 1,
                        CashRegisterId = 7,
                        MovementType = movementType,
                        SignedAmountMinor = signedAmountMinor,
                        Comment = comment,
                        DocumentLocalTime =
                            DateTime.SpecifyKind(
                                localDate,
                                DateTimeKind.Unspecified),
                        DurableCreatedAtUtc = now
                    });

            // Each envelope gets a fresh EventId, and SourceEntityId is the movement id as text,
            // so each fixture uses a distinct movement id. PayloadSha256 is computed from the
            // exact string placed in PayloadJson; changing either one alone would make them
            // disagree.
            var envelope = new IntegrationEventEnvelope
            {
                EventId = Guid.NewGuid(),
                EventType = "CASH_MOVEMENT_POSTED",
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = installationId,
                SourceEntityType = "CashMovement",
                SourceEntityId = movementId.ToString(),
                SourceEntityVersion = 1,
                OrganizationExternalKey = organizationKey,
                OccurredAtUtc = now,
                DocumentLocalTime =
                    DateTime.SpecifyKind(
                        localDate,
                        DateTimeKind.Unspecified),
                PayloadJson = payloadJson,
                PayloadSha256 =
                    IntegrationEventHashPolicy.ComputePayloadSha256(
                        payloadJson)
            };

            // Receive stores the event, and ProcessReceived then runs it with the same timestamp.
            IntegrationReceiveResult received =
                runtime.IntegrationInbox.Receive(
                    connectionId,
                    envelope,
                    now);

            AccountingEventProcessResult result =
                runtime.IntegrationCoordinator.ProcessReceived(
                    received.InboxId,
                    null,
                    now);

            // Every later preview and apply in Run assumes this state, so a fixture that ended
            // anywhere else would make those checks meaningless.
            if (result.State != "NeedsReview")
            {
                throw new InvalidOperationException(
                    "Manual cash fixture did not enter NeedsReview.");
            }

            return received.InboxId;
        }

        /// <summary>
        /// Opens a new connection for each call and returns the first column of the first row as
        /// long, so it sees only committed data.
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
        /// Returns the document type only for a Posted document. Convert.ToString turns a null
        /// scalar into an empty string, so a missing or unposted document fails the comparison
        /// instead of throwing.
        /// </summary>
        private static string ReadDocumentType(
            AccountingRuntimeComposition runtime,
            long documentId)
        {
            using (SqliteConnection connection = runtime.Connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT document_type FROM accounting_documents WHERE id=@id AND status='Posted';";
                command.Parameters.AddWithValue("@id", documentId);
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Treats only InvalidOperationException as the expected failure; any other exception type
        /// propagates and fails the test. If the action succeeds, a sentinel exception of the same
        /// type is thrown instead.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            try
            {
                action();
                throw new InvalidOperationException(
                    "Expected manual cash classification failure was not raised.");
            }
            catch (InvalidOperationException exception)
            {
                // Because the sentinel and an expected failure share the same type, the message
                // text is the only way to tell them apart; the sentinel is rethrown so the test
                // fails.
                if (exception.Message ==
                    "Expected manual cash classification failure was not raised.")
                {
                    throw;
                }
            }
        }
    }
}
