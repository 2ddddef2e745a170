/*
 * Builds the Review Center list of accounting items stuck in the NeedsReview state and applies
 * reviewer actions to them, working on SQLite through an injected connection factory. ListOpen
 * reads pending integration inbox events and pending bank statement lines on one connection,
 * merges them, sorts them by severity and then newest first, trims the list to the limit and
 * tallies the counters. Each action method opens its own transaction, reads the current state,
 * refuses anything not in NeedsReview, changes the row with an update that repeats the state
 * check, writes an audit row to accounting_review_actions and only then commits. The reason is
 * passed to AccountingReviewPolicy.DemandResolutionReason before any connection is opened.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds no state between calls apart from the connection factory, and each public method opens
    /// and disposes its own connection.
    /// </summary>
    public sealed class SqliteAccountingReviewCenterService
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, because the constructor rejects
        /// null.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingReviewCenterService(
            IAccountingConnectionFactory connections)
        {
            _connections = connections
                ?? throw new ArgumentNullException("connections");
        }

        /// <summary>
        /// A null organizationId lists every organization, and a positive one filters to it. The
        /// limit is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000.
        /// </summary>
        public AccountingReviewSummary ListOpen(
            long? organizationId,
            int limit = 200)
        {
            if (organizationId.HasValue && organizationId.Value <= 0)
                throw new ArgumentOutOfRangeException("organizationId");
            if (limit < 1)
                limit = 1;
            if (limit > 1000)
                limit = 1000;

            var result = new AccountingReviewSummary();

            using (SqliteConnection connection = _connections.Open())
            {
                // Each helper applies the limit to its own query, so up to twice the limit can be
                // gathered before the merged trim. For example, a limit of 200 can gather 400 rows
                // and keep 200.
                AddIntegrationItems(
                    connection,
                    organizationId,
                    limit,
                    result);
                AddBankItems(
                    connection,
                    organizationId,
                    limit,
                    result);
            }

            // Compares right to left so the order is descending. Blocker (3) comes before Warning
            // (2), which comes before anything else (1), and within one rank the newest
            // CreatedAtUtc comes first. Both helpers set every item to Blocker, so here the order
            // comes down to CreatedAtUtc. List.Sort is not stable, so items with equal keys may
            // come back in any order.
            result.Items.Sort(delegate(
                AccountingReviewItem left,
                AccountingReviewItem right)
            {
                int severity = SeverityRank(right.Severity).CompareTo(
                    SeverityRank(left.Severity));
                if (severity != 0)
                    return severity;
                return right.CreatedAtUtc.CompareTo(left.CreatedAtUtc);
            });

            // The trim happens after the sort, so the kept rows are the top-ranked ones across
            // both sources rather than whichever source was read first.
            if (result.Items.Count > limit)
                result.Items.RemoveRange(limit, result.Items.Count - limit);

            // Total is the count after trimming, not the number of open rows in the database. With
            // 450 open rows and a limit of 200, Total is 200.
            result.Total = result.Items.Count;
            foreach (AccountingReviewItem item in result.Items)
            {
                if (item.Severity == "Blocker")
                    result.Blockers++;
                // Only the four named areas are counted. The helpers here produce only Integration
                // and Bank items, so this method never adds to Documents or Configuration.
                switch (item.Area)
                {
                    case "Integration":
                        result.Integration++;
                        break;
                    case "Bank":
                        result.Bank++;
                        break;
                    case "Document":
                        result.Documents++;
                        break;
                    case "Configuration":
                        result.Configuration++;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the open failure records of one inbox event and moves the event from NeedsReview
        /// back to Received, with an audit entry, all in one transaction.
        /// </summary>
        public void ResolveIntegrationAndRequeue(
            long inboxId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The reason is checked before the id and before any connection is opened, so a bad
            // reason is reported even when inboxId is also invalid.
            AccountingReviewPolicy.DemandResolutionReason(reason);
            if (inboxId <= 0)
                throw new ArgumentOutOfRangeException("inboxId");

            // Every read and write below runs in this one transaction. If any step throws before
            // Commit, the disposed transaction leaves none of the writes persisted.
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The organization is looked up only so the audit row can record it. It is null
                // when no active mapping matches, and also when no inbox row has this id.
                long? organizationId = ResolveInboxOrganizationId(
                    connection,
                    tx,
                    inboxId);
                string state;
                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    command.CommandText =
"SELECT state\n"
+ "FROM integration_inbox\n"
+ "WHERE id=@id\n"
+ "LIMIT 1;";
                    command.Parameters.AddWithValue("@id", inboxId);
                    // A missing row makes ExecuteScalar return null, and Convert.ToString turns
                    // that into an empty string, which then fails the NeedsReview check below.
                    state = Convert.ToString(command.ExecuteScalar());
                }

                if (state != "NeedsReview")
                    throw new InvalidOperationException(
                        "Only NeedsReview integration events can be requeued "
                        + "from Review Center.");

                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    // Closes every failure row still open for this event, whether that is none,
                    // one or several. The affected count is not checked, so an event with no
                    // recorded failure still goes ahead.
                    command.CommandText =
"UPDATE integration_failures\n"
+ "SET resolved_at_utc=@now,\n"
+ "    resolved_by_user_id=@user,\n"
+ "    resolution_note=@reason\n"
+ "WHERE integration_inbox_id=@id\n"
+ "  AND resolved_at_utc IS NULL;";
                    // Stored as a round-trip ISO 8601 UTC string, the same text format the audit
                    // row uses.
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue(
                        "@user",
                        userId.HasValue
                            ? (object)userId.Value
                            : DBNull.Value);
                    command.Parameters.AddWithValue(
                        "@reason",
                        reason.Trim());
                    command.Parameters.AddWithValue("@id", inboxId);
                    command.ExecuteNonQuery();
                }

                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    // The state condition is repeated in the WHERE clause. If another writer
                    // changed the row after the SELECT above, zero rows change, and the exception
                    // below prevents the commit of the failure-row updates too.
                    command.CommandText =
"UPDATE integration_inbox\n"
+ "SET state='Received',\n"
+ "    last_error=NULL\n"
+ "WHERE id=@id\n"
+ "  AND state='NeedsReview';";
                    command.Parameters.AddWithValue("@id", inboxId);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Integration NeedsReview -> Received "
                            + "compare-and-set failed.");
                }

                // The previous state is the value read earlier, which can only be NeedsReview at
                // this point. The entity id is stored as its decimal text.
                InsertReviewAction(
                    connection,
                    tx,
                    organizationId,
                    "Integration",
                    "IntegrationInbox",
                    inboxId.ToString(),
                    "RESOLVE_AND_REQUEUE",
                    state,
                    "Received",
                    reason,
                    userId,
                    utcNow);

                // Commit comes last, so the failure closure, the state change and the audit row
                // persist together or not at all.
                tx.Commit();
            }
        }

        /// <summary>
        /// Moves one bank statement line from NeedsReview back to Imported. It clears the linked
        /// accounting document and the last error, and records the change in the audit table.
        /// </summary>
        public void ReturnBankLineToImported(
            long lineId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            AccountingReviewPolicy.DemandResolutionReason(reason);
            if (lineId <= 0)
                throw new ArgumentOutOfRangeException("lineId");

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The inner join to the import supplies the organization. A line whose id or
                // import is missing yields no row and fails as not found.
                long organizationId;
                string state;
                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    command.CommandText =
"SELECT i.organization_id,l.state\n"
+ "FROM bank_statement_lines l\n"
+ "JOIN bank_statement_imports i ON i.id=l.import_id\n"
+ "WHERE l.id=@id\n"
+ "LIMIT 1;";
                    command.Parameters.AddWithValue("@id", lineId);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new InvalidOperationException(
                                "Bank statement line not found.");
                        organizationId = reader.GetInt64(0);
                        state = reader.GetString(1);
                    }
                }

                if (state != "NeedsReview")
                    throw new InvalidOperationException(
                        "Only NeedsReview bank lines can be returned to "
                        + "Imported.");

                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    // Clearing accounting_document_id and last_error sets the line back to its
                    // freshly imported condition. The state condition repeats the check above so
                    // that a concurrent change makes the update affect zero rows.
                    command.CommandText =
"UPDATE bank_statement_lines\n"
+ "SET state='Imported',\n"
+ "    accounting_document_id=NULL,\n"
+ "    last_error=NULL,\n"
+ "    updated_at_utc=@now\n"
+ "WHERE id=@id\n"
+ "  AND state='NeedsReview';";
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", lineId);
                    // Exactly one row must change. Otherwise the exception ends the method before
                    // Commit, and nothing is written.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Bank NeedsReview -> Imported compare-and-set "
                            + "failed.");
                }

                // The organization recorded here is the import's, so it is never null for bank
                // actions.
                InsertReviewAction(
                    connection,
                    tx,
                    organizationId,
                    "Bank",
                    "BankStatementLine",
                    lineId.ToString(),
                    "RETURN_TO_IMPORTED",
                    state,
                    "Imported",
                    reason,
                    userId,
                    utcNow);

                tx.Commit();
            }
        }

        /// <summary>
        /// Follows the same steps as ReturnBankLineToImported, except that the target state is
        /// Ignored and the audit action code is IGNORE.
        /// </summary>
        public void IgnoreBankLine(
            long lineId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            AccountingReviewPolicy.DemandResolutionReason(reason);
            if (lineId <= 0)
                throw new ArgumentOutOfRangeException("lineId");

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long organizationId;
                string state;
                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    command.CommandText =
"SELECT i.organization_id,l.state\n"
+ "FROM bank_statement_lines l\n"
+ "JOIN bank_statement_imports i ON i.id=l.import_id\n"
+ "WHERE l.id=@id\n"
+ "LIMIT 1;";
                    command.Parameters.AddWithValue("@id", lineId);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new InvalidOperationException(
                                "Bank statement line not found.");
                        organizationId = reader.GetInt64(0);
                        state = reader.GetString(1);
                    }
                }

                // Lines in any other state, including Imported or already Ignored, are refused, so
                // ignoring the same line twice fails the second time.
                if (state != "NeedsReview")
                    throw new InvalidOperationException(
                        "Only NeedsReview bank lines can be ignored from "
                        + "Review Center.");

                using (
                    SqliteCommand command
                        = connection.CreateCommand()
                )
                {
                    command.Transaction = tx;
                    command.CommandText =
"UPDATE bank_statement_lines\n"
+ "SET state='Ignored',\n"
+ "    accounting_document_id=NULL,\n"
+ "    last_error=NULL,\n"
+ "    updated_at_utc=@now\n"
+ "WHERE id=@id\n"
+ "  AND state='NeedsReview';";
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", lineId);
                    // A zero count here means the line left NeedsReview after the read above. The
                    // exception then prevents the state change and the audit row from being
                    // committed.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(
                            "Bank NeedsReview -> Ignored compare-and-set "
                            + "failed.");
                }

                InsertReviewAction(
                    connection,
                    tx,
                    organizationId,
                    "Bank",
                    "BankStatementLine",
                    lineId.ToString(),
                    "IGNORE",
                    state,
                    "Ignored",
                    reason,
                    userId,
                    utcNow);

                tx.Commit();
            }
        }

        /// <summary>
        /// Adds one Blocker item for each integration inbox event in NeedsReview, returning at most
        /// limit rows taken from the highest inbox ids.
        /// </summary>
        private static void AddIntegrationItems(
            SqliteConnection connection,
            long? organizationId,
            int limit,
            AccountingReviewSummary result)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The correlated subquery picks one mapping per event. The mapping must be active,
                // match the connection and the external organization key, and have a date window
                // that contains the event's business day, with the latest effective_from and then
                // the highest id winning. The business day is the first ten characters of
                // document_local_time, or of occurred_at_utc when that is null. These are compared
                // as text, so the effective dates must be stored in the same YYYY-MM-DD form.
                command.CommandText =
"SELECT\n"
+ "i.id,\n"
+ "m.organization_id,\n"
+ "i.event_type,\n"
+ "i.source_entity_type,\n"
+ "i.source_entity_id,\n"
+ "i.state,\n"
+ "i.last_error,\n"
+ "i.document_local_time,\n"
+ "i.received_at_utc\n"
+ "FROM integration_inbox i\n"
+ "LEFT JOIN integration_organization_map m\n"
+ "  ON m.id=(SELECT m2.id FROM integration_organization_map m2\n"
+ " WHERE m2.connection_id=i.connection_id\n"
+ " AND m2.source_organization_key=i.organization_external_key\n"
+ " AND m2.is_active=1\n"
+ " AND m2.effective_from<=substr(COALESCE("
+ "i.document_local_time,i.occurred_at_utc),1,10)\n"
+ " AND (m2.effective_to IS NULL OR m2.effective_to>=substr(COALESCE("
+ "i.document_local_time,i.occurred_at_utc),1,10))\n"
+ " ORDER BY m2.effective_from DESC,m2.id DESC\n"
+ " LIMIT 1)\n"
+ "WHERE i.state='NeedsReview'\n"
+ "  AND (@organization IS NULL OR m.organization_id=@organization)\n"
+ "ORDER BY i.id DESC\n"
+ "LIMIT @limit;";
                // Passing DBNull makes "@organization IS NULL" true, which turns off the filter.
                // With a value, events that have no matching mapping drop out, because a NULL
                // organization_id never equals it.
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId.HasValue
                        ? (object)organizationId.Value
                        : DBNull.Value);
                command.Parameters.AddWithValue("@limit", limit);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long inboxId = reader.GetInt64(0);
                        // Integration items cannot be ignored. The only action this class offers
                        // for them is ResolveIntegrationAndRequeue. The message falls back to
                        // fixed text when last_error is null.
                        result.Items.Add(
                            new AccountingReviewItem
                            {
                                ReviewKey =
                                    "Integration:" + inboxId.ToString(),
                                Area = "Integration",
                                Severity = "Blocker",
                                OrganizationId = reader.IsDBNull(1)
                                    ? (long?)null
                                    : reader.GetInt64(1),
                                EntityType = reader.GetString(3),
                                EntityId = reader.GetString(4),
                                CurrentState = reader.GetString(5),
                                Title = "NorvaFen: "
                                    + reader.GetString(2),
                                Message = reader.IsDBNull(6)
                                    ? "Integration event requires review."
                                    : reader.GetString(6),
                                BusinessDateLocal = reader.IsDBNull(7)
                                    ? (DateTime?)null
                                    : ParseLocal(reader.GetString(7)),
                                CreatedAtUtc = ParseUtc(
                                    reader.GetString(8)),
                                CanRetry = true,
                                CanIgnore = false,
                                CanOpenSource = true
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Adds one Blocker item for each bank statement line in NeedsReview, filtered through the
        /// organization of the import that owns the line, and keeps at most limit rows by
        /// descending line id.
        /// </summary>
        private static void AddBankItems(
            SqliteConnection connection,
            long? organizationId,
            int limit,
            AccountingReviewSummary result)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
"SELECT\n"
+ "l.id,\n"
+ "i.organization_id,\n"
+ "l.transaction_date_local,\n"
+ "l.direction,\n"
+ "l.amount_minor,\n"
+ "l.currency_code,\n"
+ "l.counterparty_name,\n"
+ "l.purpose,\n"
+ "l.state,\n"
+ "l.last_error,\n"
+ "l.created_at_utc\n"
+ "FROM bank_statement_lines l\n"
+ "JOIN bank_statement_imports i ON i.id=l.import_id\n"
+ "WHERE l.state='NeedsReview'\n"
+ "  AND (@organization IS NULL OR i.organization_id=@organization)\n"
+ "ORDER BY l.id DESC\n"
+ "LIMIT @limit;";
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId.HasValue
                        ? (object)organizationId.Value
                        : DBNull.Value);
                command.Parameters.AddWithValue("@limit", limit);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long lineId = reader.GetInt64(0);
                        long amount = reader.GetInt64(4);
                        // A null counterparty becomes an empty string so that BuildBankDescription
                        // treats it as missing.
                        string counterparty = reader.IsDBNull(6)
                            ? string.Empty
                            : reader.GetString(6);
                        // The title joins the direction with the formatted amount. The message
                        // prefers last_error and otherwise falls back to a description built from
                        // the counterparty and the purpose. Unlike integration items, bank items
                        // can be ignored.
                        result.Items.Add(
                            new AccountingReviewItem
                            {
                                ReviewKey = "Bank:" + lineId.ToString(),
                                Area = "Bank",
                                Severity = "Blocker",
                                OrganizationId = reader.GetInt64(1),
                                EntityType = "BankStatementLine",
                                EntityId = lineId.ToString(),
                                CurrentState = reader.GetString(8),
                                Title = "Банк: "
                                    + reader.GetString(3)
                                    + " "
                                    + FormatMoney(
                                        amount,
                                        reader.GetString(5)),
                                Message = reader.IsDBNull(9)
                                    ? BuildBankDescription(
                                        counterparty,
                                        reader.IsDBNull(7)
                                            ? string.Empty
                                            : reader.GetString(7))
                                    : reader.GetString(9),
                                BusinessDateLocal = ParseLocal(
                                    reader.GetString(2)),
                                CreatedAtUtc = ParseUtc(
                                    reader.GetString(10)),
                                CanRetry = true,
                                CanIgnore = true,
                                CanOpenSource = true
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same mapping rule as the listing subquery, but as a LEFT JOIN sorted on the
        /// outer query and limited to one row. Both a missing inbox row (no result) and a missing
        /// mapping (a NULL column) give null.
        /// </summary>
        private static long? ResolveInboxOrganizationId(
            SqliteConnection connection,
            SqliteTransaction tx,
            long inboxId)
        {
            object value;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
"SELECT m.organization_id\n"
+ "FROM integration_inbox i\n"
+ "LEFT JOIN integration_organization_map m\n"
+ "  ON m.connection_id=i.connection_id\n"
+ " AND m.source_organization_key=i.organization_external_key\n"
+ " AND m.is_active=1\n"
+ " AND m.effective_from<=substr(COALESCE("
+ "i.document_local_time,i.occurred_at_utc),1,10)\n"
+ " AND (m.effective_to IS NULL OR m.effective_to>=substr(COALESCE("
+ "i.document_local_time,i.occurred_at_utc),1,10))\n"
+ "WHERE i.id=@id\n"
+ "ORDER BY m.effective_from DESC,m.id DESC\n"
+ "LIMIT 1;";
                command.Parameters.AddWithValue("@id", inboxId);
                value = command.ExecuteScalar();
            }
            // Convert.ToInt64 accepts the boxed integer that SQLite returns for the column.
            return value == null || value == DBNull.Value
                ? (long?)null
                : Convert.ToInt64(value);
        }

        /// <summary>
        /// Writes one audit row inside the caller's transaction, so the row commits or rolls back
        /// together with the state change it describes.
        /// </summary>
        private static void InsertReviewAction(
            SqliteConnection connection,
            SqliteTransaction tx,
            long? organizationId,
            string area,
            string entityType,
            string entityId,
            string actionCode,
            string previousState,
            string newState,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
"INSERT INTO accounting_review_actions(\n"
+ "organization_id,area,entity_type,entity_id,action_code,\n"
+ "previous_state,new_state,reason,user_id,created_at_utc)\n"
+ "VALUES(\n"
+ "@organization,@area,@entityType,@entityId,@action,\n"
+ "@before,@after,@reason,@user,@now);";
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId.HasValue
                        ? (object)organizationId.Value
                        : DBNull.Value);
                command.Parameters.AddWithValue("@area", area);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@action", actionCode);
                // A blank or whitespace state is stored as NULL rather than as an empty string.
                command.Parameters.AddWithValue(
                    "@before",
                    string.IsNullOrWhiteSpace(previousState)
                        ? (object)DBNull.Value
                        : previousState);
                command.Parameters.AddWithValue(
                    "@after",
                    string.IsNullOrWhiteSpace(newState)
                        ? (object)DBNull.Value
                        : newState);
                // The reason is trimmed in the same way as the resolution note on integration
                // failures, so both records hold identical text.
                command.Parameters.AddWithValue("@reason", reason.Trim());
                command.Parameters.AddWithValue(
                    "@user",
                    userId.HasValue
                        ? (object)userId.Value
                        : DBNull.Value);
                command.Parameters.AddWithValue(
                    "@now",
                    utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Any severity other than Blocker or Warning, including null, ranks lowest at 1.
        /// </summary>
        private static int SeverityRank(string severity)
        {
            if (severity == "Blocker")
                return 3;
            if (severity == "Warning")
                return 2;
            return 1;
        }

        /// <summary>
        /// Marks the parsed value as Unspecified so that business dates carry no time-zone meaning.
        /// The parse uses the current culture.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(
                DateTime.Parse(value),
                DateTimeKind.Unspecified);
        }

        /// <summary>
        /// RoundtripKind keeps the kind the text states. Text ending in Z stays UTC unchanged. Text
        /// without a suffix is Unspecified, and ToUniversalTime then treats it as local time and
        /// shifts it.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            return DateTime.Parse(
                value,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind)
                .ToUniversalTime();
        }

        /// <summary>
        /// Always divides by 100, whatever the currency, and formats with the invariant culture so
        /// that the decimal separator is a dot on every machine. For example, 12345 with EUR gives
        /// "123.45 EUR", and -5 gives "-0.05 EUR".
        /// </summary>
        private static string FormatMoney(
            long minor,
            string currency)
        {
            return (minor / 100m).ToString(
                "0.00",
                CultureInfo.InvariantCulture)
                + " "
                + currency;
        }

        /// <summary>
        /// Whitespace-only values count as missing. A counterparty "Supplier" with a purpose
        /// "Invoice 12" gives "Supplier — Invoice 12". Either value alone is returned as it is, and
        /// with neither the fixed fallback text is used.
        /// </summary>
        private static string BuildBankDescription(
            string counterparty,
            string purpose)
        {
            if (!string.IsNullOrWhiteSpace(counterparty)
                && !string.IsNullOrWhiteSpace(purpose))
                return counterparty + " — " + purpose;
            if (!string.IsNullOrWhiteSpace(counterparty))
                return counterparty;
            if (!string.IsNullOrWhiteSpace(purpose))
                return purpose;
            return "Bank statement line requires review.";
        }
    }
}
