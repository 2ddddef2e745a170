/*
 * Stores inventory count sessions and their per-product lines in SQLite and moves each session
 * through Draft, Counting, Frozen and Reviewed, with cancellation allowed from the states
 * InventoryCountWorkflowPolicy accepts. The expected order of calls is CreateDraft, StartCounting,
 * one or more RecordCount or RecordCounts calls, Freeze, then MarkReviewed. Each write method
 * opens its own connection and transaction and checks the session's current status through
 * LoadIdentity or a status read. It then updates with a WHERE clause on that same status, treats
 * any affected-row count other than 1 as failure, and commits. StartCounting copies net movement
 * balances into numbered expected lines, RecordCounts fills in counted quantities, and Freeze
 * requires every line to be counted. Get, List and ListEvents only read; local dates are stored as
 * fixed-width invariant text and audit times as round-trip UTC strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds no state besides the connection factory. Every public call opens and disposes its own
    /// connection, so nothing carries over between calls.
    /// </summary>
    public sealed class SqliteInventoryCountService
    {
        #region Fields

        /// <summary>
        /// Source of open SQLite connections, set once in the constructor and never null
        /// afterwards.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SqliteInventoryCountService"/> class.
        /// </summary>
        /// <param name="connections">SQLite connection factory.</param>
        public SqliteInventoryCountService(
            IAccountingConnectionFactory connections)
        {
            // Rejects a null factory up front, so the methods can use _connections without
            // checking it.
            _connections = connections
                ?? throw new ArgumentNullException(
                    nameof(connections));
        }

        #endregion

        #region Draft lifecycle

        /// <summary>
        /// Creates a Draft inventory-count session (not yet snapshotted).
        /// </summary>
        /// <param name="organizationId">Local organization id.</param>
        /// <param name="warehouseStableUid">Warehouse stable UID.</param>
        /// <param name="countDateLocal">Planned count local date.</param>
        /// <param name="memo">Optional memo.</param>
        /// <param name="userId">Optional creating user id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        /// <returns>Local session id.</returns>
        public long CreateDraft(
            long organizationId,
            string warehouseStableUid,
            DateTime countDateLocal,
            string memo,
            long? userId,
            DateTime utcNow)
        {
            // Checks identity before touching the database: the organization id must be positive
            // and the warehouse UID non-blank. The count date must not be default(DateTime),
            // midnight of year 1, which here stands for an unset date.
            if (organizationId <= 0
                || string.IsNullOrWhiteSpace(warehouseStableUid)
                || countDateLocal == default(DateTime))
            {
                throw new InvalidOperationException(
                    "Inventory count identity is incomplete.");
            }

            // Both connection and transaction are disposed at the end of these using blocks. If an
            // exception escapes before Commit, disposing the uncommitted transaction rolls back
            // every step taken so far.
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The period check runs first, so a month with no accounting_periods row, or one
                // not exactly "Open", is rejected before any lookup or insert. Only the year and
                // month of countDateLocal are used.
                DemandOpenPeriod(
                    connection,
                    tx,
                    organizationId,
                    countDateLocal);

                // The warehouse UID is trimmed before lookup and must match exactly one active
                // value of an active "Warehouse" dimension type; otherwise ResolveDimensionValue
                // throws and nothing is inserted.
                long warehouseId = ResolveDimensionValue(
                    connection,
                    tx,
                    "Warehouse",
                    warehouseStableUid.Trim());

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Runs the INSERT and last_insert_rowid() as one command. The INSERT returns
                    // no rows, so ExecuteScalar yields the new row id from the second statement.
                    command.CommandText = @"INSERT INTO inventory_count_sessions(
stable_uid,organization_id,warehouse_dimension_value_id,count_date_local,status,
memo,created_at_utc,created_by_user_id)
VALUES(@uid,@organization,@warehouse,@date,'Draft',@memo,@now,@user);
SELECT last_insert_rowid();";
                    // Each session gets a fresh GUID in hyphenated "D" form, upper-cased. Get and
                    // List read it back with Guid.Parse, which accepts this form.
                    command.Parameters.AddWithValue(
                        "@uid",
                        Guid.NewGuid().ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue(
                        "@organization",
                        organizationId);
                    command.Parameters.AddWithValue(
                        "@warehouse",
                        warehouseId);
                    // The count date is stored with its time of day kept. Normalize drops the
                    // DateTimeKind, so a midnight date is stored as "...T00:00:00.000".
                    command.Parameters.AddWithValue(
                        "@date",
                        Normalize(countDateLocal));
                    // Db turns a null or whitespace-only memo into SQL NULL and trims any other
                    // memo.
                    command.Parameters.AddWithValue(
                        "@memo",
                        Db(memo));
                    // ToUniversalTime treats an Unspecified-kind input as local time before
                    // converting it. The "o" format keeps the UTC designator so the value
                    // round-trips.
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    // A missing user id is written as SQL NULL instead of a placeholder number.
                    command.Parameters.AddWithValue(
                        "@user",
                        userId.HasValue
                            ? (object)userId.Value
                            : DBNull.Value);

                    // The id returned here is the local session id that every later lifecycle call
                    // takes.
                    long sessionId = Convert.ToInt64(
                        command.ExecuteScalar());

                    // Commit runs only after the insert succeeds, so a failure at any earlier step
                    // leaves no Draft row behind.
                    tx.Commit();
                    return sessionId;
                }
            }
        }

        #endregion

        #region Counting

        /// <summary>
        /// Starts counting and snapshots expected balances.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void StartCounting(
            long sessionId,
            DateTime utcNow)
        {
            // Only the id's sign is checked here. Whether the session exists and is Draft is
            // checked inside the transaction.
            if (sessionId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(sessionId));
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Throws unless the session exists with status exactly "Draft". It also supplies
                // the organization, warehouse and count date that scope the balance snapshot
                // below.
                SessionIdentity identity = LoadIdentity(
                    connection,
                    tx,
                    sessionId,
                    "Draft");

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The WHERE clause repeats the Draft check so that the status change and the
                    // guard are one statement.
                    command.CommandText = @"UPDATE inventory_count_sessions
SET status='Counting',started_at_utc=@now
WHERE id=@id AND status='Draft';";
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);

                    // Any row count other than 1 means the session was not in Draft when the
                    // update ran, and the whole transaction is abandoned.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Inventory count Draft -> Counting failed.");
                    }
                }

                // Running line number for the snapshot lines. It starts at 1 and follows ascending
                // product id.
                int line = 0;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Nets movements per product: 'In' rows add and every other direction
                    // subtracts, for both quantity and cost. For example, In 5,000,000 and Out
                    // 2,000,000 microunits give an expected 3,000,000. HAVING drops products where
                    // both totals net to zero, but keeps a product with zero quantity and non-zero
                    // value.
                    command.CommandText = @"SELECT
m.product_dimension_value_id,
SUM(CASE WHEN m.direction='In' THEN m.quantity_microunits ELSE -m.quantity_microunits END) qty,
SUM(CASE WHEN m.direction='In' THEN m.cost_total_minor ELSE -m.cost_total_minor END) value
FROM inventory_movements m
WHERE m.organization_id=@organization
  AND m.warehouse_dimension_value_id=@warehouse
  AND m.movement_date_local<=@date
GROUP BY m.product_dimension_value_id
HAVING qty<>0 OR value<>0
ORDER BY m.product_dimension_value_id;";
                    command.Parameters.AddWithValue(
                        "@organization",
                        identity.OrganizationId);
                    command.Parameters.AddWithValue(
                        "@warehouse",
                        identity.WarehouseId);
                    // NormalizeEnd stretches a midnight count date to 23:59:59.999 of that day, so
                    // movements at any time on the count day are included. SQLite compares these
                    // values as text, and with this fixed-width format text order matches time
                    // order.
                    command.Parameters.AddWithValue(
                        "@date",
                        NormalizeEnd(identity.CountDateLocal));

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // All rows are buffered and the reader is closed before any insert, so no
                        // insert runs while a reader is still open on the same connection.
                        List<ExpectedRow> rows = new List<ExpectedRow>();

                        while (reader.Read())
                        {
                            rows.Add(new ExpectedRow
                            {
                                ProductId = reader.GetInt64(0),
                                Quantity = reader.GetInt64(1),
                                Value = reader.GetInt64(2)
                            });
                        }

                        reader.Close();

                        foreach (ExpectedRow expected in rows)
                        {
                            line++;

                            using (SqliteCommand insert = connection.CreateCommand())
                            {
                                insert.Transaction = tx;
                                // Only the expected columns are written. The counted columns keep
                                // their defaults, and Freeze treats a NULL counted quantity as not
                                // yet counted.
                                insert.CommandText = @"INSERT INTO inventory_count_lines(
session_id,line_no,product_dimension_value_id,
expected_quantity_microunits,expected_value_minor)
VALUES(@session,@line,@product,@quantity,@value);";
                                insert.Parameters.AddWithValue(
                                    "@session",
                                    sessionId);
                                insert.Parameters.AddWithValue(
                                    "@line",
                                    line);
                                insert.Parameters.AddWithValue(
                                    "@product",
                                    expected.ProductId);
                                insert.Parameters.AddWithValue(
                                    "@quantity",
                                    expected.Quantity);
                                insert.Parameters.AddWithValue(
                                    "@value",
                                    expected.Value);

                                insert.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // The status change and all snapshot lines commit together. If any insert fails,
                // the session stays Draft with no lines.
                tx.Commit();
            }
        }

        /// <summary>
        /// Records or updates one counted product total by stable UID. Repeated calls replace the total.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="productStableUid">Product stable UID.</param>
        /// <param name="countedQuantityDecimal">Counted quantity decimal text.</param>
        /// <param name="userId">Optional user id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void RecordCount(
            long sessionId,
            string productStableUid,
            string countedQuantityDecimal,
            long? userId,
            DateTime utcNow)
        {
            // Wraps the single product in a one-element batch, so it gets exactly the validation,
            // trimming and replace-on-repeat behaviour of RecordCounts.
            RecordCounts(
                sessionId,
                new[]
                {
                    new InventoryCountEntry
                    {
                        // Passed through untouched. Trimming, the blank check and quantity parsing
                        // all happen in RecordCounts.
                        ProductStableUid = productStableUid,
                        CountedQuantityDecimal = countedQuantityDecimal
                    }
                },
                userId,
                utcNow);
        }

        /// <summary>
        /// Records or updates counted product totals by stable UID in one SQLite transaction.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="entries">Counted product totals.</param>
        /// <param name="userId">Optional user id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void RecordCounts(
            long sessionId,
            IList<InventoryCountEntry> entries,
            long? userId,
            DateTime utcNow)
        {
            // A non-positive session id, a null list or an empty list are rejected the same way,
            // before anything is parsed.
            if (sessionId <= 0
                || entries == null
                || entries.Count == 0)
            {
                throw new InvalidOperationException(
                    "Inventory count entries are required.");
            }

            // Caps one batch at 10000 entries, so one transaction never processes more than that
            // many products.
            if (entries.Count > 10000)
            {
                throw new InvalidOperationException(
                    "Inventory count batch exceeds 10000 entries.");
            }

            // Keys are the trimmed product UIDs, compared without regard to case. "abc" and "ABC"
            // in one batch therefore count as duplicates.
            Dictionary<string, long> parsed = new Dictionary<string, long>(
                StringComparer.OrdinalIgnoreCase);

            foreach (InventoryCountEntry entry in entries)
            {
                // A null entry or a null UID becomes an empty string, so both fail the blank check
                // below instead of raising a NullReferenceException.
                string uid = (entry == null ? string.Empty : entry.ProductStableUid
                    ?? string.Empty).Trim();

                if (uid.Length == 0)
                {
                    throw new InvalidOperationException(
                        "Inventory count line identity is incomplete.");
                }

                // A duplicate rejects the whole batch before any database work, so one product
                // cannot receive two counts in a single call.
                if (parsed.ContainsKey(uid))
                {
                    throw new InvalidOperationException(
                        "Inventory count batch contains a duplicate product.");
                }

                // The entry is known to be non-null here, because a null entry already failed the
                // UID check above.
                string decimalQuantity = (entry.CountedQuantityDecimal
                    ?? string.Empty).Trim();
                long microunits;

                // Only the exact text "0" bypasses the parser and records a zero count. Any other
                // text, including "0.0", goes to InventoryQuantityPolicy.ParsePositiveMicrounits
                // and is accepted or rejected there.
                if (string.Equals(
                    decimalQuantity,
                    "0",
                    StringComparison.Ordinal))
                {
                    microunits = 0;
                }
                else
                {
                    microunits = InventoryQuantityPolicy.ParsePositiveMicrounits(
                        decimalQuantity);
                }

                // Parsing of every entry finishes before the connection opens. A bad quantity
                // anywhere in the batch therefore stops the call with no writes.
                parsed.Add(uid, microunits);
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Used only as a status guard: the session must exist and be "Counting". The
                // returned identity is discarded.
                LoadIdentity(connection, tx, sessionId, "Counting");

                // Each product is resolved and then either updated or inserted within the same
                // transaction. A failure on any entry rolls back the entries already written in
                // this call.
                foreach (KeyValuePair<string, long> pair in parsed)
                {
                    // The product UID must match exactly one active "Product" value, or the whole
                    // batch fails.
                    long productId = ResolveDimensionValue(
                        connection,
                        tx,
                        "Product",
                        pair.Key);

                    long? lineId = null;

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Looks for the line StartCounting snapshotted for this product, or one
                        // added by an earlier RecordCounts call.
                        command.CommandText = @"SELECT id
FROM inventory_count_lines
WHERE session_id=@session
  AND product_dimension_value_id=@product
LIMIT 1;";
                        command.Parameters.AddWithValue(
                            "@session",
                            sessionId);
                        command.Parameters.AddWithValue(
                            "@product",
                            productId);

                        object value = command.ExecuteScalar();

                        if (value != null && value != DBNull.Value)
                        {
                            lineId = Convert.ToInt64(value);
                        }
                    }

                    // A product with no existing line is stock found without an expected balance.
                    // It gets a new line with expected quantity and value both 0, so any positive
                    // count on it shows as a variance.
                    if (!lineId.HasValue)
                    {
                        int lineNo;

                        using (SqliteCommand nextLine = connection.CreateCommand())
                        {
                            nextLine.Transaction = tx;
                            nextLine.CommandText = @"SELECT COALESCE(MAX(line_no),0)+1
FROM inventory_count_lines
WHERE session_id=@session;";
                            nextLine.Parameters.AddWithValue(
                                "@session",
                                sessionId);

                            lineNo = Convert.ToInt32(
                                nextLine.ExecuteScalar());
                        }

                        using (SqliteCommand insert = connection.CreateCommand())
                        {
                            insert.Transaction = tx;
                            insert.CommandText = @"INSERT INTO inventory_count_lines(
session_id,line_no,product_dimension_value_id,
expected_quantity_microunits,expected_value_minor,
counted_quantity_microunits,counted_at_utc,counted_by_user_id)
VALUES(@session,@line,@product,0,0,@counted,@now,@user);
SELECT last_insert_rowid();";
                            insert.Parameters.AddWithValue(
                                "@session",
                                sessionId);
                            insert.Parameters.AddWithValue(
                                "@line",
                                lineNo);
                            insert.Parameters.AddWithValue(
                                "@product",
                                productId);
                            insert.Parameters.AddWithValue(
                                "@counted",
                                pair.Value);
                            insert.Parameters.AddWithValue(
                                "@now",
                                utcNow.ToUniversalTime().ToString("o"));
                            insert.Parameters.AddWithValue(
                                "@user",
                                userId.HasValue
                                    ? (object)userId.Value
                                    : DBNull.Value);

                            // Run only for its side effect. The new line id selected afterwards is
                            // not used.
                            insert.ExecuteScalar();
                        }
                    }
                    else
                    {
                        // The new count replaces any earlier one instead of adding to it. The
                        // timestamp and user are overwritten too, so only the latest recording is
                        // kept on the line.
                        using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.Transaction = tx;
                            update.CommandText = @"UPDATE inventory_count_lines
SET counted_quantity_microunits=@counted,
    counted_at_utc=@now,
    counted_by_user_id=@user
WHERE id=@id;";
                            update.Parameters.AddWithValue(
                                "@counted",
                                pair.Value);
                            update.Parameters.AddWithValue(
                                "@now",
                                utcNow.ToUniversalTime().ToString("o"));
                            update.Parameters.AddWithValue(
                                "@user",
                                userId.HasValue
                                    ? (object)userId.Value
                                    : DBNull.Value);
                            update.Parameters.AddWithValue(
                                "@id",
                                lineId.Value);

                            // The line id was just read in the same transaction, so anything other
                            // than one updated row aborts the batch.
                            if (update.ExecuteNonQuery() != 1)
                            {
                                throw new InvalidOperationException(
                                    "Inventory count line update failed.");
                            }
                        }
                    }
                }

                // All counted totals in the batch become visible together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Cancels an open (Draft, Counting, or Frozen) session with a reason.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="reason">Non-blank cancellation reason.</param>
        /// <param name="userId">Optional user id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void Cancel(
            long sessionId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The reason is validated before a connection opens. The value DemandReason returns is
            // what gets stored as cancel_reason.
            string trimmedReason = InventoryCountPolicy.DemandReason(
                reason,
                "Inventory count cancellation");

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                string status;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Reads the current status directly instead of calling LoadIdentity, because
                    // cancellation accepts several states. If no row matches, ExecuteScalar
                    // returns null and Convert.ToString turns it into an empty string for
                    // CanCancel to judge.
                    command.CommandText = @"SELECT status FROM inventory_count_sessions WHERE id=@id LIMIT 1;";
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);

                    status = Convert.ToString(
                        command.ExecuteScalar());
                }

                if (!InventoryCountWorkflowPolicy.CanCancel(status))
                {
                    throw new InvalidOperationException(
                        "Only Draft, Counting, or Frozen inventory count can be cancelled.");
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Matches on the status just read, so the row changes only if it still has
                    // that exact status inside this transaction.
                    command.CommandText = @"UPDATE inventory_count_sessions
SET status='Cancelled',cancelled_at_utc=@now,
    cancelled_by_user_id=@user,cancel_reason=@reason
WHERE id=@id AND status=@status;";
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
                        trimmedReason);
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);
                    command.Parameters.AddWithValue(
                        "@status",
                        status);

                    // Zero affected rows means the status differed from the one checked, and the
                    // cancellation is abandoned with nothing written.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Inventory count cancellation failed.");
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Freezes a session (all lines counted) for review.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void Freeze(
            long sessionId,
            DateTime utcNow)
        {
            // No separate id check. An id that matches no session fails in LoadIdentity with "not
            // found".
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                LoadIdentity(
                    connection,
                    tx,
                    sessionId,
                    "Counting");

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Counts lines whose counted quantity is still NULL. A recorded zero is not
                    // NULL and counts as counted. A session with no lines at all passes this
                    // check.
                    command.CommandText = @"SELECT COUNT(*)
FROM inventory_count_lines
WHERE session_id=@session
  AND counted_quantity_microunits IS NULL;";
                    command.Parameters.AddWithValue(
                        "@session",
                        sessionId);

                    if (Convert.ToInt64(command.ExecuteScalar()) != 0)
                    {
                        throw new InvalidOperationException(
                            "Inventory count cannot be Frozen while uncounted lines remain.");
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Guarded on 'Counting', matching the LoadIdentity check above.
                    command.CommandText = @"UPDATE inventory_count_sessions
SET status='Frozen',frozen_at_utc=@now
WHERE id=@id AND status='Counting';";
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);

                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Inventory count Counting -> Frozen failed.");
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Marks a Frozen session Reviewed with a reason.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="reason">Non-blank review reason.</param>
        /// <param name="userId">Optional user id.</param>
        /// <param name="utcNow">Audit UTC timestamp.</param>
        public void MarkReviewed(
            long sessionId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The review reason goes through the same DemandReason check as cancellation, with its
            // own label for messages.
            string trimmedReason = InventoryCountPolicy.DemandReason(
                reason,
                "Inventory count review");

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Only a Frozen session can be reviewed, which means every line had a count when
                // it was frozen.
                LoadIdentity(
                    connection,
                    tx,
                    sessionId,
                    "Frozen");

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Records reviewer, time and reason in the same statement that sets the
                    // status, guarded on 'Frozen'.
                    command.CommandText = @"UPDATE inventory_count_sessions
SET status='Reviewed',
    reviewed_at_utc=@now,
    reviewed_by_user_id=@user,
    review_reason=@reason
WHERE id=@id AND status='Frozen';";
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
                        trimmedReason);
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);

                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Inventory count Frozen -> Reviewed failed.");
                    }
                }

                tx.Commit();
            }
        }

        #endregion

        #region Reads

        /// <summary>
        /// Loads one count session snapshot.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <returns>Session snapshot (lines only if any exist).</returns>
        public InventoryCountSessionSnapshot Get(long sessionId)
        {
            // Runs without a transaction. The session row and its lines are read by two separate
            // queries on one connection.
            using (SqliteConnection connection = _connections.Open())
            {
                InventoryCountSessionSnapshot snapshot;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Inner join on the warehouse value: a session whose warehouse row is missing
                    // is reported as not found, the same as a missing session.
                    command.CommandText = @"SELECT
s.id,s.stable_uid,s.organization_id,w.stable_uid,w.display_name,
s.count_date_local,s.status,s.memo
FROM inventory_count_sessions s
JOIN analytic_dimension_values w ON w.id=s.warehouse_dimension_value_id
WHERE s.id=@id
LIMIT 1;";
                    command.Parameters.AddWithValue(
                        "@id",
                        sessionId);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException(
                                "Inventory count session not found.");
                        }

                        // Guid.Parse and ParseLocal throw on a stored UID or date that is not in
                        // the format CreateDraft writes.
                        snapshot = new InventoryCountSessionSnapshot
                        {
                            SessionId = reader.GetInt64(0),
                            StableUid = Guid.Parse(reader.GetString(1)),
                            OrganizationId = reader.GetInt64(2),
                            WarehouseStableUid = reader.GetString(3),
                            WarehouseName = reader.GetString(4),
                            CountDateLocal = ParseLocal(reader.GetString(5)),
                            Status = reader.GetString(6),
                            Memo = reader.IsDBNull(7) ? null : reader.GetString(7)
                        };
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Lines come back in line_no order: first the snapshot lines in product-id
                    // order, then any lines RecordCounts added later. The inner join skips lines
                    // whose product value row is missing.
                    command.CommandText = @"SELECT
l.id,l.line_no,p.id,p.stable_uid,p.display_name,
l.expected_quantity_microunits,l.expected_value_minor,l.counted_quantity_microunits
FROM inventory_count_lines l
JOIN analytic_dimension_values p ON p.id=l.product_dimension_value_id
WHERE l.session_id=@session
ORDER BY l.line_no;";
                    command.Parameters.AddWithValue(
                        "@session",
                        sessionId);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL counted quantity maps to null, which keeps "not yet counted"
                            // distinct from a recorded zero.
                            snapshot.Lines.Add(new InventoryCountLineSnapshot
                            {
                                LineId = reader.GetInt64(0),
                                LineNo = reader.GetInt32(1),
                                ProductDimensionValueId = reader.GetInt64(2),
                                ProductStableUid = reader.GetString(3),
                                ProductName = reader.GetString(4),
                                ExpectedQuantityMicrounits = reader.GetInt64(5),
                                ExpectedValueMinor = reader.GetInt64(6),
                                CountedQuantityMicrounits = reader.IsDBNull(7)
                                    ? (long?)null
                                    : reader.GetInt64(7)
                            });
                        }
                    }
                }

                return snapshot;
            }
        }

        /// <summary>
        /// Lists count sessions of one organization and local-date range (descending).
        /// </summary>
        /// <param name="organizationId">Local organization id.</param>
        /// <param name="fromLocal">Inclusive range start.</param>
        /// <param name="toLocal">Inclusive range end.</param>
        /// <param name="limit">Maximum rows.</param>
        /// <returns>Session rows with per-session line, count, and variance facts.</returns>
        public List<InventoryCountSessionListRow> List(
            long organizationId,
            DateTime fromLocal,
            DateTime toLocal,
            int limit)
        {
            // A non-positive organization id or a default from or to date is rejected before
            // anything else.
            if (organizationId <= 0
                || fromLocal == default(DateTime)
                || toLocal == default(DateTime))
            {
                throw new InvalidOperationException(
                    "Inventory count list filter is incomplete.");
            }

            // Only the date parts are compared, so from and to on the same day is a valid one-day
            // range whatever their times.
            if (toLocal.Date < fromLocal.Date)
            {
                throw new InvalidOperationException(
                    "Inventory count list date range is invalid.");
            }

            // The limit must lie between 1 and 10000 inclusive.
            if (limit <= 0 || limit > 10000)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(limit));
            }

            List<InventoryCountSessionListRow> rows =
                new List<InventoryCountSessionListRow>();

            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Aggregates per session: COUNT(l.id) gives 0 for a session with no lines, but the
                // two SUMs give NULL then, which the reader maps to 0. A variance line is one that
                // is counted and differs from its expected quantity. A missing adjustment batch
                // leaves the last four columns NULL. Newest count date comes first, ties broken by
                // higher id.
                command.CommandText = @"SELECT s.id,s.stable_uid,s.count_date_local,w.stable_uid,w.display_name,
s.status,s.memo,
COUNT(l.id),
SUM(CASE WHEN l.counted_quantity_microunits IS NOT NULL THEN 1 ELSE 0 END),
SUM(CASE WHEN l.counted_quantity_microunits IS NOT NULL
          AND l.counted_quantity_microunits<>l.expected_quantity_microunits THEN 1 ELSE 0 END),
b.id,b.status,b.shortage_document_id,b.surplus_document_id
FROM inventory_count_sessions s
JOIN analytic_dimension_values w ON w.id=s.warehouse_dimension_value_id
LEFT JOIN inventory_count_lines l ON l.session_id=s.id
LEFT JOIN inventory_count_adjustment_batches b ON b.inventory_count_session_id=s.id
WHERE s.organization_id=@organization
  AND s.count_date_local>=@from
  AND s.count_date_local<=@to
GROUP BY s.id,s.stable_uid,s.count_date_local,w.stable_uid,w.display_name,
         s.status,s.memo,b.id,b.status,b.shortage_document_id,b.surplus_document_id
ORDER BY s.count_date_local DESC,s.id DESC
LIMIT @limit;";
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId);
                // The range starts at midnight of fromLocal's date.
                command.Parameters.AddWithValue(
                    "@from",
                    Normalize(fromLocal.Date));
                // toLocal.Date is midnight, so NormalizeEnd turns it into 23:59:59.999 of that day
                // and the whole end day is included.
                command.Parameters.AddWithValue(
                    "@to",
                    NormalizeEnd(toLocal.Date));
                command.Parameters.AddWithValue(
                    "@limit",
                    limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new InventoryCountSessionListRow
                        {
                            SessionId = reader.GetInt64(0),
                            StableUid = Guid.Parse(reader.GetString(1)),
                            CountDateLocal = ParseLocal(reader.GetString(2)),
                            WarehouseStableUid = reader.GetString(3),
                            WarehouseName = reader.GetString(4),
                            Status = reader.GetString(5),
                            Memo = reader.IsDBNull(6)
                                ? null
                                : reader.GetString(6),
                            LineCount = Convert.ToInt32(
                                reader.GetInt64(7)),
                            CountedLineCount = reader.IsDBNull(8)
                                ? 0
                                : Convert.ToInt32(
                                    reader.GetInt64(8)),
                            VarianceLineCount = reader.IsDBNull(9)
                                ? 0
                                : Convert.ToInt32(
                                    reader.GetInt64(9)),
                            AdjustmentBatchId = reader.IsDBNull(10)
                                ? (long?)null
                                : reader.GetInt64(10),
                            AdjustmentBatchStatus = reader.IsDBNull(11)
                                ? null
                                : reader.GetString(11),
                            ShortageDocumentId = reader.IsDBNull(12)
                                ? (long?)null
                                : reader.GetInt64(12),
                            SurplusDocumentId = reader.IsDBNull(13)
                                ? (long?)null
                                : reader.GetInt64(13)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Lists local session workflow events in descending chronological order.
        /// </summary>
        /// <param name="sessionId">Local session id.</param>
        /// <param name="limit">Maximum rows.</param>
        /// <returns>Immutable workflow event rows.</returns>
        public List<InventoryCountEventRow> ListEvents(
            long sessionId,
            int limit)
        {
            if (sessionId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(sessionId));
            }

            if (limit <= 0 || limit > 10000)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(limit));
            }

            List<InventoryCountEventRow> rows =
                new List<InventoryCountEventRow>();

            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Events are sorted by descending id, which is taken as newest first.
                command.CommandText = @"SELECT id,created_at_utc,event_type,inventory_count_line_id,user_id,
previous_state,new_state,message
FROM inventory_count_events
WHERE inventory_count_session_id=@session
ORDER BY id DESC
LIMIT @limit;";
                command.Parameters.AddWithValue(
                    "@session",
                    sessionId);
                command.Parameters.AddWithValue(
                    "@limit",
                    limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new InventoryCountEventRow
                        {
                            EventId = reader.GetInt64(0),
                            CreatedAtUtc = DateTime.Parse(
                                reader.GetString(1))
                                .ToUniversalTime(),
                            EventType = reader.GetString(2),
                            InventoryCountLineId = reader.IsDBNull(3)
                                ? (long?)null
                                : reader.GetInt64(3),
                            UserId = reader.IsDBNull(4)
                                ? (long?)null
                                : reader.GetInt64(4),
                            PreviousState = reader.IsDBNull(5)
                                ? null
                                : reader.GetString(5),
                            NewState = reader.IsDBNull(6)
                                ? null
                                : reader.GetString(6),
                            Message = reader.IsDBNull(7)
                                ? null
                                : reader.GetString(7)
                        });
                    }
                }
            }

            return rows;
        }

        #endregion

        #region Local helpers

        /// <summary>
        /// Shared status guard for StartCounting, RecordCounts, Freeze and MarkReviewed. It throws
        /// if the session is missing or its status differs from expectedStatus by ordinal,
        /// case-sensitive comparison. It also returns the fields needed to scope the balance
        /// snapshot.
        /// </summary>
        private static SessionIdentity LoadIdentity(
            SqliteConnection connection,
            SqliteTransaction tx,
            long sessionId,
            string expectedStatus)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT organization_id,warehouse_dimension_value_id,count_date_local,status
FROM inventory_count_sessions
WHERE id=@id
LIMIT 1;";
                command.Parameters.AddWithValue(
                    "@id",
                    sessionId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException(
                            "Inventory count session not found.");
                    }

                    if (reader.GetString(3) != expectedStatus)
                    {
                        throw new InvalidOperationException(
                            "Inventory count session must be " + expectedStatus + ".");
                    }

                    return new SessionIdentity
                    {
                        OrganizationId = reader.GetInt64(0),
                        WarehouseId = reader.GetInt64(1),
                        CountDateLocal = ParseLocal(reader.GetString(2))
                    };
                }
            }
        }

        /// <summary>
        /// Only CreateDraft calls this check. A month with no row, or a status other than exactly
        /// "Open", throws.
        /// </summary>
        private static void DemandOpenPeriod(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            DateTime date)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT status FROM accounting_periods
WHERE organization_id=@organization AND year=@year AND month=@month
LIMIT 1;";
                command.Parameters.AddWithValue(
                    "@organization",
                    organizationId);
                command.Parameters.AddWithValue(
                    "@year",
                    date.Year);
                command.Parameters.AddWithValue(
                    "@month",
                    date.Month);

                object value = command.ExecuteScalar();
                string status = value == null || value == DBNull.Value
                    ? null
                    : Convert.ToString(value);

                if (status != "Open")
                {
                    throw new InvalidOperationException(
                        "Inventory count requires an Open accounting period.");
                }
            }
        }

        /// <summary>
        /// Maps a stable UID to the id of an active value under an active dimension type with the
        /// given code.
        /// </summary>
        private static long ResolveDimensionValue(
            SqliteConnection connection,
            SqliteTransaction tx,
            string type,
            string stableUid)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // LIMIT 2 is enough to tell one match from several without reading every
                // duplicate.
                command.CommandText = @"SELECT v.id
FROM analytic_dimension_values v
JOIN analytic_dimension_types t ON t.id=v.dimension_type_id
WHERE t.code=@type AND t.is_active=1
  AND v.stable_uid=@uid AND v.is_active=1
LIMIT 2;";
                command.Parameters.AddWithValue(
                    "@type",
                    type);
                command.Parameters.AddWithValue(
                    "@uid",
                    stableUid);

                long? id = null;
                int count = 0;

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;

                        if (count == 1)
                        {
                            id = reader.GetInt64(0);
                        }
                    }
                }

                // Zero matches and two or more matches both throw the same error, so callers only
                // ever get a single unambiguous id.
                if (count != 1 || !id.HasValue)
                {
                    throw new InvalidOperationException(
                        "Inventory count analytic value is missing or ambiguous.");
                }

                return id.Value;
            }
        }

        /// <summary>
        /// Blank or null text becomes SQL NULL; anything else is stored trimmed.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (object)DBNull.Value
                : value.Trim();
        }

        /// <summary>
        /// Produces the fixed-width invariant text used for every local date column, to millisecond
        /// precision. Midnight formats as "...T00:00:00.000".
        /// </summary>
        private static string Normalize(DateTime value)
        {
            return DateTime.SpecifyKind(
                    value,
                    DateTimeKind.Unspecified)
                .ToString(
                    "yyyy-MM-ddTHH:mm:ss.fff",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only an exact midnight is stretched to 23:59:59.999 of the same day. A value with any
        /// time of day, such as 14:30, passes through unchanged.
        /// </summary>
        private static string NormalizeEnd(DateTime value)
        {
            DateTime local = DateTime.SpecifyKind(
                value,
                DateTimeKind.Unspecified);

            if (local.TimeOfDay == TimeSpan.Zero)
            {
                local = local.Date.AddDays(1).AddMilliseconds(-1);
            }

            return Normalize(local);
        }

        /// <summary>
        /// Accepts only the exact format Normalize writes; anything else throws FormatException.
        /// The result has Unspecified kind, matching how the values were written.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(
                    DateTime.ParseExact(
                        value,
                        "yyyy-MM-ddTHH:mm:ss.fff",
                        CultureInfo.InvariantCulture),
                    DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Carries the organization, warehouse and count date that StartCounting needs to scope its
        /// balance query.
        /// </summary>
        private sealed class SessionIdentity
        {
            #region Properties

            /// <summary>
            /// Gets the organization id.
            /// </summary>
            public long OrganizationId { get; set; }

            /// <summary>
            /// Gets the warehouse analytic value id.
            /// </summary>
            public long WarehouseId { get; set; }

            /// <summary>
            /// Gets the planned local count date.
            /// </summary>
            public DateTime CountDateLocal { get; set; }

            #endregion
        }

        /// <summary>
        /// Buffered result row from the snapshot query. Quantity and Value are signed net totals,
        /// so either can be negative when outgoing movements exceed incoming ones.
        /// </summary>
        private sealed class ExpectedRow
        {
            #region Properties

            /// <summary>
            /// Gets the product analytic value id.
            /// </summary>
            public long ProductId { get; set; }

            /// <summary>
            /// Gets quantity in microunits.
            /// </summary>
            public long Quantity { get; set; }

            /// <summary>
            /// Gets value in minor units.
            /// </summary>
            public long Value { get; set; }

            #endregion
        }

        #endregion
    }
}
