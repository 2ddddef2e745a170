/*
 * Stores double-entry journal entries in SQLite and moves them through the states Draft, Posted
 * and Reversed. CreateDraftEntry validates a draft, then writes the header, its numbered lines and
 * the resolved dimension rows in one immediate transaction. MarkPosted later changes that Draft to
 * Posted. CreateExactReversal loads a Posted entry and refuses documents that have inventory
 * movements. It then copies the lines with debit and credit swapped, copies their dimensions into
 * a new entry, posts it and marks the original Reversed, all in one transaction. Every state
 * change is a compare-and-set update that throws when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Every public method opens its own connection and disposes it before returning, so no
    /// connection or transaction outlives a call.
    /// </summary>
    public sealed class SqliteAccountingLedgerRepository : IAccountingLedgerRepository
    {
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// Turns a draft line's dimension key and value into stored type and value ids; only draft
        /// insertion uses it, while a reversal copies the ids directly.
        /// </summary>
        private readonly IAnalyticDimensionResolver _dimensions;

        public SqliteAccountingLedgerRepository(
            IAccountingConnectionFactory connections,
            IAnalyticDimensionResolver dimensions)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _dimensions = dimensions ?? throw new ArgumentNullException(nameof(dimensions));
        }

        /// <summary>
        /// All validation runs before a connection is opened, so rejected drafts never touch the
        /// database. A draft with two balanced lines becomes one header row whose id is returned,
        /// plus lines numbered 1 and 2.
        /// </summary>
        public long CreateDraftEntry(JournalEntryDraft draft, DateTime utcNow)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            if (draft.AccountingDocumentId <= 0 || draft.OrganizationId <= 0)
                throw new InvalidOperationException("JournalEntry identity is incomplete.");
            // default(DateTime), midnight of year 1, counts as "no date supplied".
            if (draft.EntryDateLocal == default(DateTime))
                throw new InvalidOperationException("JournalEntry local date is required.");

            // Balance is checked before any database work, so an unbalanced draft never opens a
            // write transaction.
            AccountingInvariantPolicy.DemandBalanced(draft.Lines);

            // The header, lines and dimensions share this transaction. If any insert throws, the
            // transaction is disposed without Commit and nothing is kept.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long entryId;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The INSERT and the SELECT run as one batch, so ExecuteScalar returns the
                    // rowid of the header just inserted on this connection. A NULL
                    // reverses_entry_id marks an ordinary entry rather than a reversal.
                    command.CommandText = @"INSERT INTO journal_entries(
stable_uid,accounting_document_id,organization_id,entry_date_local,state,
reverses_entry_id,created_at_utc)
VALUES(@uid,@document,@organization,@date,'Draft',NULL,@now);
SELECT last_insert_rowid();";
                    // The stable uid is a fresh GUID in hyphenated 36-character form, upper-cased.
                    command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@document", draft.AccountingDocumentId);
                    command.Parameters.AddWithValue("@organization", draft.OrganizationId);
                    // The local date is stored as fixed-width text with millisecond precision, so
                    // text comparisons in other queries order it chronologically.
                    command.Parameters.AddWithValue("@date", NormalizeLocalDate(draft.EntryDateLocal));
                    // ToUniversalTime treats a Local or Unspecified value as local time before
                    // conversion; the "o" round-trip form keeps the Z suffix that the read side
                    // parses back.
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    entryId = Convert.ToInt64(command.ExecuteScalar());
                }

                // Lines can only be written after the header id is known; they are numbered from 1
                // in list order.
                InsertLines(connection, tx, entryId, draft.Lines);
                tx.Commit();
                return entryId;
            }
        }

        public void MarkPosted(long journalEntryId, DateTime utcNow)
        {
            if (journalEntryId <= 0) throw new ArgumentOutOfRangeException(nameof(journalEntryId));
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"UPDATE journal_entries
SET state='Posted',
    posted_at_utc=@now
WHERE id=@id
  AND state='Draft';";
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@id", journalEntryId);
                // Exactly one row changes only when the id exists and is still Draft. A missing,
                // already Posted or Reversed entry yields 0, throws, and leaves the transaction
                // uncommitted.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("JournalEntry Draft -> Posted compare-and-set failed.");
                tx.Commit();
            }
        }

        public long CreateExactReversal(long postedJournalEntryId, DateTime utcNow)
        {
            if (postedJournalEntryId <= 0)
                throw new ArgumentOutOfRangeException(nameof(postedJournalEntryId));

            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Throws unless the entry exists and is Posted, so reversing the same entry a
                // second time fails here before anything is written.
                var original = LoadPosted(connection, tx, postedJournalEntryId);
                // Any inventory movement for the document refuses the whole reversal before the
                // new header is inserted.
                DemandNoInventoryMovementsForLegacyReversal(connection, tx, original.AccountingDocumentId);
                long reversalId;

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"INSERT INTO journal_entries(
stable_uid,accounting_document_id,organization_id,entry_date_local,state,
reverses_entry_id,created_at_utc)
VALUES(@uid,@document,@organization,@date,'Draft',@original,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@document", original.AccountingDocumentId);
                    command.Parameters.AddWithValue("@organization", original.OrganizationId);
                    // The stored date text is copied as-is, so the reversal carries the same local
                    // date as the original without reformatting.
                    command.Parameters.AddWithValue("@date", original.EntryDateLocal);
                    command.Parameters.AddWithValue("@original", postedJournalEntryId);
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    reversalId = Convert.ToInt64(command.ExecuteScalar());
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Debit and credit are swapped per line: a line with debit 500 and credit 0 is
                    // copied as debit 0 and credit 500. line_no is kept so the dimension copy
                    // below can pair old and new lines. For entry 42, an empty memo becomes
                    // "Reversal of entry #42", and memo "rent" becomes "Reversal of entry #42 |
                    // rent".
                    command.CommandText = @"INSERT INTO journal_entry_lines(
journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code,memo)
SELECT
@reversal,
line_no,
account_id,
credit_minor,
debit_minor,
currency_code,
CASE
    WHEN memo IS NULL OR memo='' THEN @reversalMemo
    ELSE @reversalMemo || ' | ' || memo
END
FROM journal_entry_lines
WHERE journal_entry_id=@original
ORDER BY line_no;";
                    command.Parameters.AddWithValue("@reversal", reversalId);
                    command.Parameters.AddWithValue("@original", postedJournalEntryId);
                    command.Parameters.AddWithValue("@reversalMemo", "Reversal of entry #" + postedJournalEntryId);
                    // Fewer than two copied lines throws, which rolls back the reversal header
                    // inserted above.
                    if (command.ExecuteNonQuery() < 2)
                        throw new InvalidOperationException("Exact reversal requires at least two copied lines.");
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Old and new lines are matched on line_no within the two entries. Lines
                    // without dimensions add no rows, and copying zero rows is accepted.
                    command.CommandText = @"INSERT INTO journal_line_dimensions(
journal_entry_line_id,dimension_type_id,dimension_value_id)
SELECT
new_line.id,
old_dim.dimension_type_id,
old_dim.dimension_value_id
FROM journal_entry_lines old_line
JOIN journal_line_dimensions old_dim
  ON old_dim.journal_entry_line_id=old_line.id
JOIN journal_entry_lines new_line
  ON new_line.journal_entry_id=@reversal
 AND new_line.line_no=old_line.line_no
WHERE old_line.journal_entry_id=@original;";
                    command.Parameters.AddWithValue("@reversal", reversalId);
                    command.Parameters.AddWithValue("@original", postedJournalEntryId);
                    command.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The reversal skips a separate MarkPosted call and is posted inside the same
                    // transaction.
                    command.CommandText = @"UPDATE journal_entries
SET state='Posted',
    posted_at_utc=@now
WHERE id=@id
  AND state='Draft';";
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", reversalId);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Reversal Draft -> Posted failed.");
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The original is moved to Reversed only after its reversal is posted. If it
                    // is no longer Posted, zero rows change, the method throws, and every insert
                    // above is rolled back.
                    command.CommandText = @"UPDATE journal_entries
SET state='Reversed',
    reversed_at_utc=@now
WHERE id=@id
  AND state='Posted';";
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", postedJournalEntryId);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Original Posted -> Reversed compare-and-set failed.");
                }

                tx.Commit();
                return reversalId;
            }
        }

        /// <summary>
        /// Counts inventory movement rows for the document inside the caller's transaction; any
        /// nonzero count throws and directs the caller to the inventory-aware reversal path.
        /// </summary>
        private static void DemandNoInventoryMovementsForLegacyReversal(
            SqliteConnection connection,
            SqliteTransaction tx,
            long accountingDocumentId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT COUNT(*)
FROM inventory_movements
WHERE accounting_document_id=@document;";
                command.Parameters.AddWithValue("@document", accountingDocumentId);
                if (Convert.ToInt64(command.ExecuteScalar()) != 0)
                    throw new InvalidOperationException(
                        "Stock-bearing AccountingDocument must use SqliteInventoryAwareReversalService.");
            }
        }

        /// <summary>
        /// Reversed entries count as well, so a document whose entry was reversed still reports
        /// true. A document with only Draft entries reports false, because ExecuteScalar returns
        /// null when no row matches.
        /// </summary>
        public bool HasPostedEntryForDocument(long accountingDocumentId)
        {
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT 1
FROM journal_entries
WHERE accounting_document_id=@document
  AND state IN ('Posted','Reversed')
LIMIT 1;";
                command.Parameters.AddWithValue("@document", accountingDocumentId);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// The line counter starts at 1 and follows list order. Each line's own rowid, taken from
        /// last_insert_rowid, is passed straight to its dimension inserts.
        /// </summary>
        private void InsertLines(
            SqliteConnection connection,
            SqliteTransaction tx,
            long entryId,
            IList<JournalEntryLineDraft> lines)
        {
            var lineNo = 0;
            foreach (var line in lines)
            {
                lineNo++;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"INSERT INTO journal_entry_lines(
journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code,memo)
VALUES(@entry,@line,@account,@debit,@credit,@currency,@memo);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@entry", entryId);
                    command.Parameters.AddWithValue("@line", lineNo);
                    command.Parameters.AddWithValue("@account", line.AccountId);
                    command.Parameters.AddWithValue("@debit", line.DebitMinor);
                    command.Parameters.AddWithValue("@credit", line.CreditMinor);
                    // A null currency is stored as "UAH"; any other value is trimmed and
                    // upper-cased, so " eur " becomes "EUR".
                    command.Parameters.AddWithValue("@currency", (line.CurrencyCode ?? "UAH").Trim().ToUpperInvariant());
                    // A blank or whitespace-only memo is stored as NULL; otherwise it is trimmed,
                    // which the reversal memo CASE relies on for its empty check.
                    command.Parameters.AddWithValue("@memo",
                        string.IsNullOrWhiteSpace(line.Memo) ? (object)DBNull.Value : line.Memo.Trim());
                    var lineId = Convert.ToInt64(command.ExecuteScalar());
                    InsertDimensions(connection, tx, lineId, line);
                }
            }
        }

        /// <summary>
        /// A null or empty dimension collection adds nothing. Each pair is resolved just before its
        /// insert, so a resolver exception aborts the whole draft transaction.
        /// </summary>
        private void InsertDimensions(
            SqliteConnection connection,
            SqliteTransaction tx,
            long journalLineId,
            JournalEntryLineDraft line)
        {
            if (line.Dimensions == null || line.Dimensions.Count == 0) return;
            foreach (var pair in line.Dimensions)
            {
                var resolved = _dimensions.Resolve(pair.Key, pair.Value);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"INSERT INTO journal_line_dimensions(
journal_entry_line_id,dimension_type_id,dimension_value_id)
VALUES(@line,@type,@value);";
                    command.Parameters.AddWithValue("@line", journalLineId);
                    command.Parameters.AddWithValue("@type", resolved.DimensionTypeId);
                    command.Parameters.AddWithValue("@value", resolved.DimensionValueId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the header inside the caller's transaction. The state check is ordinal and
        /// case-sensitive, so only the exact text Posted passes.
        /// </summary>
        private static LoadedEntry LoadPosted(
            SqliteConnection connection,
            SqliteTransaction tx,
            long id)
        {
            var value = new LoadedEntry();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT accounting_document_id,organization_id,entry_date_local,state
FROM journal_entries
WHERE id=@id
LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("JournalEntry not found.");
                    if (!string.Equals(reader.GetString(3), "Posted", StringComparison.Ordinal))
                        throw new InvalidOperationException("Only Posted JournalEntry can be reversed.");
                    value.AccountingDocumentId = reader.GetInt64(0);
                    value.OrganizationId = reader.GetInt64(1);
                    // The date is kept as stored text rather than parsed, and is written back
                    // unchanged into the reversal.
                    value.EntryDateLocal = reader.GetString(2);
                }
            }
            return value;
        }

        /// <summary>
        /// SpecifyKind relabels the value without shifting its clock time, so a Utc-kind input
        /// keeps its hours. The invariant culture gives the same digits and separators on every
        /// machine.
        /// </summary>
        private static string NormalizeLocalDate(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Carries only the header fields that a reversal copies.
        /// </summary>
        private sealed class LoadedEntry
        {
            public long AccountingDocumentId { get; set; }
            public long OrganizationId { get; set; }
            public string EntryDateLocal { get; set; }
        }
    }
}
