/*
 * Imports a batch of parsed bank statement lines into SQLite for one organization's bank account,
 * within a single transaction. Import first checks the draft and every line in memory: unique row
 * numbers, unique external IDs, unique computed transaction identities, and dates inside the
 * statement period. It then checks the account's currency and active flag and looks for an earlier
 * import of the same file by its SHA-256. It either returns that earlier import when its stored
 * identities match, or inserts an import header plus one line row and one evidence row per line.
 * The helpers all use the caller's connection and transaction, so nothing they write is kept
 * unless Import commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBankStatementBatchImportService
    {
        /// <summary>
        /// Connection source; Import opens one fresh connection per call and disposes it before
        /// returning.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteBankStatementBatchImportService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Returns the import id, the line count and whether the file had already been imported;
        /// any rule violation throws InvalidOperationException, and the transaction is then
        /// disposed without a commit.
        /// </summary>
        public BankStatementBatchImportResult Import(BankStatementImportDraft import, IList<BankStatementLineDraft> lines,
            long? userId, DateTime utcNow)
        {
            BankStatementPolicy.DemandImport(import);
            // An empty or null line list is rejected before any database work, so every later step
            // can assume at least one line.
            if (lines == null || lines.Count == 0)
                throw new InvalidOperationException("Банківська виписка не містить валідних операцій.");
            if (lines.Count > 100000)
                throw new InvalidOperationException("Один імпорт не може містити більше 100 000 операцій.");

            // Duplicate tracking for this batch only; external IDs and identities compare
            // case-insensitively, and external IDs are trimmed first, so "AB1" and " ab1 "
            // collide.
            var rowNumbers = new HashSet<int>();
            var externalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps each identity to the first row number that produced it, so the error can name
            // both rows; the evidence lookup later uses this map to report the offending row.
            var identities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                BankStatementPolicy.DemandLine(line);
                if (!rowNumbers.Add(line.RowNo))
                    throw new InvalidOperationException("Повторюється номер рядка CSV: " + line.RowNo + ".");
                // Lines with a blank external ID skip this check entirely; only the identity check
                // below applies to them.
                if (!string.IsNullOrWhiteSpace(line.ExternalTransactionId) &&
                    !externalIds.Add(line.ExternalTransactionId.Trim()))
                    throw new InvalidOperationException("Повторюється зовнішній ID операції: " +
                        line.ExternalTransactionId + ".");
                var identity = BankTransactionIdentityPolicy.Compute(line);
                if (identities.TryGetValue(identity, out int firstRow))
                    throw new InvalidOperationException("Рядки " + firstRow + " і " + line.RowNo +
                        " описують ту саму банківську операцію.");
                identities.Add(identity, line.RowNo);
                // && binds tighter than ||, so each bound is tested only when present, and only
                // the date part is compared. Example: with a period ending on the 31st, a line
                // timestamped 23:59 on the 31st passes and one on the 1st of the next month
                // throws.
                if (import.StatementFromLocal.HasValue && line.TransactionDateLocal.Date < import.StatementFromLocal.Value.Date
                    || import.StatementToLocal.HasValue && line.TransactionDateLocal.Date > import.StatementToLocal.Value.Date)
                    throw new InvalidOperationException("Дата операції в рядку " + line.RowNo + " виходить за період виписки.");
            }

            // Every read and write below runs on this one transaction, so the checks and the
            // inserts see the same database state.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The currency comes back trimmed and upper-cased; each line's code is compared to
                // it after trimming and ignoring case.
                var currency = DemandActiveBankAccount(connection, tx, import.OrganizationId, import.BankAccountId);
                foreach (var line in lines)
                    if (!string.Equals(line.CurrencyCode.Trim(), currency, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Валюта рядка " + line.RowNo + " (" + line.CurrencyCode +
                            ") не відповідає валюті рахунку (" + currency + ").");

                // existingId stays 0 when no earlier import of this file exists for the account; 0
                // later means "insert a new header".
                long existingId = 0L;
                int existingLineCount = 0;
                bool existingComplete = false;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Finds an earlier import of the same file for this organization and account
                    // and counts its stored lines in the same query.
                    cmd.CommandText = @"SELECT i.id,(SELECT COUNT(*) FROM bank_statement_lines l WHERE l.import_id=i.id)
FROM bank_statement_imports i
WHERE i.organization_id=@organization AND i.bank_account_id=@account AND i.source_file_sha256=@sha
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@organization", import.OrganizationId);
                    cmd.Parameters.AddWithValue("@account", import.BankAccountId);
                    // The hash is trimmed and lower-cased the same way InsertImport stores it, so
                    // the lookup finds rows regardless of how the caller cased it.
                    cmd.Parameters.AddWithValue("@sha", import.SourceFileSha256.Trim().ToLowerInvariant());
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            existingId = reader.GetInt64(0);
                            existingLineCount = reader.GetInt32(1);
                            // Three outcomes: a stored count equal to the batch size means
                            // complete; a count of 0 means a header with no lines, which is reused
                            // below; any other count throws. Example: a batch of 3 against 2
                            // stored lines throws, against 3 goes to comparison, against 0 gets 3
                            // new lines under the old id.
                            existingComplete = existingLineCount == lines.Count;
                            if (existingLineCount != 0 && !existingComplete)
                                throw new InvalidOperationException(
                                    "Цей файл уже має незавершений частковий імпорт #" + existingId +
                                    " (рядків: " + existingLineCount + "). Автоматичне доповнення заборонене.");
                        }
                    }
                }
                // A complete earlier import is accepted only if its stored identities match this
                // batch; then the batch is reported as already imported and nothing is written.
                if (existingComplete)
                {
                    if (!ExistingImportMatches(connection, tx, existingId, lines, identities))
                        throw new InvalidOperationException(
                            "Файл уже імпортований як пакет #" + existingId +
                            ", але нормалізовані операції не збігаються. Автоматична заміна заборонена.");
                    // Ends the transaction on the no-write path before returning.
                    tx.Commit();
                    return new BankStatementBatchImportResult
                    {
                        ImportId = existingId,
                        LineCount = existingLineCount,
                        AlreadyImported = true
                    };
                }

                // Each identity is checked against evidence already stored for this organization
                // and account, so a transaction already present from any other file blocks the
                // whole batch, and the message names its line id.
                foreach (var item in identities)
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"SELECT bank_statement_line_id
FROM bank_transaction_evidence
WHERE organization_id=@organization AND bank_account_id=@account AND identity_sha256=@identity
LIMIT 1;";
                        cmd.Parameters.AddWithValue("@organization", import.OrganizationId);
                        cmd.Parameters.AddWithValue("@account", import.BankAccountId);
                        cmd.Parameters.AddWithValue("@identity", item.Key);
                        object found = cmd.ExecuteScalar();
                        if (found != null)
                            throw new InvalidOperationException("Рядок " + item.Value +
                                " уже імпортований як банківська операція #" + Convert.ToInt64(found) + ".");
                    }

                long importId = existingId;
                // Reuses a header with zero lines; otherwise a new header is created.
                if (importId == 0L)
                    importId = InsertImport(connection, tx, import, userId, utcNow);
                // Lines are written in row-number order, and each identity is recomputed for its
                // evidence row.
                foreach (var line in lines.OrderBy(x => x.RowNo))
                    InsertLineAndEvidence(connection, tx, importId, import, line, BankTransactionIdentityPolicy.Compute(line), utcNow);
                tx.Commit();
                return new BankStatementBatchImportResult
                {
                    ImportId = importId,
                    LineCount = lines.Count,
                    AlreadyImported = false
                };
            }
        }

        /// <summary>
        /// Returns the account's currency code, upper-cased, after confirming the account belongs
        /// to the organization and its is_active column holds exactly 1.
        /// </summary>
        private static string DemandActiveBankAccount(SqliteConnection connection, SqliteTransaction tx,
            long organizationId, long bankAccountId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT currency_code,is_active
FROM bank_accounts WHERE id=@account AND organization_id=@organization LIMIT 1;";
                cmd.Parameters.AddWithValue("@account", bankAccountId);
                cmd.Parameters.AddWithValue("@organization", organizationId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Банківський рахунок не належить вибраній організації.");
                    if (reader.GetInt64(1) != 1L)
                        throw new InvalidOperationException("Імпорт у вимкнений банківський рахунок заборонено.");
                    return reader.GetString(0).Trim().ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// True only when every stored line of the import, joined to its evidence, has a row number
        /// present in this batch with an equal identity (ignoring case), and the number of such
        /// pairs equals the batch size.
        /// </summary>
        private static bool ExistingImportMatches(SqliteConnection connection, SqliteTransaction tx, long importId,
            IList<BankStatementLineDraft> lines, IDictionary<string, int> identities)
        {
            var expected = lines.ToDictionary(x => x.RowNo, x => BankTransactionIdentityPolicy.Compute(x));
            int matched = 0;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT l.row_no,e.identity_sha256
FROM bank_statement_lines l
JOIN bank_transaction_evidence e ON e.bank_statement_line_id=l.id
WHERE l.import_id=@import ORDER BY l.row_no;";
                cmd.Parameters.AddWithValue("@import", importId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A stored row number that is absent from the batch, or a differing
                        // identity, fails the comparison at once.
                        if (!expected.TryGetValue(reader.GetInt32(0), out string expectedIdentity) ||
                            !string.Equals(expectedIdentity, reader.GetString(1),
                                StringComparison.OrdinalIgnoreCase))
                            return false;
                        matched++;
                    }
                }
            }
            // Stored lines without an evidence row drop out of the join, so they leave matched
            // short of lines.Count and the result is false.
            return matched == lines.Count && identities.Count == lines.Count;
        }

        /// <summary>
        /// Inserts the import header and returns its rowid via last_insert_rowid() in the same
        /// command.
        /// </summary>
        private static long InsertImport(SqliteConnection connection, SqliteTransaction tx,
            BankStatementImportDraft import, long? userId, DateTime utcNow)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO bank_statement_imports(
stable_uid,organization_id,bank_account_id,source_name,source_file_name,
source_file_sha256,statement_from_local,statement_to_local,imported_at_utc,imported_by_user_id)
VALUES(@uid,@organization,@account,@source,@file,@sha,@from,@to,@now,@user);
SELECT last_insert_rowid();";
                // Each header gets a new upper-case GUID as its stable uid.
                cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@organization", import.OrganizationId);
                cmd.Parameters.AddWithValue("@account", import.BankAccountId);
                cmd.Parameters.AddWithValue("@source", import.SourceName.Trim());
                cmd.Parameters.AddWithValue("@file", Db(import.SourceFileName));
                cmd.Parameters.AddWithValue("@sha", import.SourceFileSha256.Trim().ToLowerInvariant());
                // Period bounds are stored as date-only strings, or NULL when absent.
                cmd.Parameters.AddWithValue("@from", import.StatementFromLocal.HasValue
                    ? (object)import.StatementFromLocal.Value.ToString("yyyy-MM-dd") : DBNull.Value);
                cmd.Parameters.AddWithValue("@to", import.StatementToLocal.HasValue
                    ? (object)import.StatementToLocal.Value.ToString("yyyy-MM-dd") : DBNull.Value);
                // Timestamps are converted to UTC and written in the round-trip "o" format.
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Writes one statement line in state 'Imported', with no accounting document and no error,
        /// then one evidence row pointing to it. The evidence row repeats the line's date,
        /// direction, amount, currency and hashes under the organization and account, which is what
        /// the duplicate lookup in Import searches.
        /// </summary>
        private static void InsertLineAndEvidence(SqliteConnection connection, SqliteTransaction tx,
            long importId, BankStatementImportDraft import, BankStatementLineDraft line,
            string identitySha256, DateTime utcNow)
        {
            long lineId;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO bank_statement_lines(
import_id,row_no,external_transaction_id,transaction_date_local,direction,amount_minor,currency_code,
counterparty_name,counterparty_iban,purpose,exact_source_sha256,state,accounting_document_id,last_error,created_at_utc,updated_at_utc)
VALUES(@import,@row,@external,@date,@direction,@amount,@currency,@name,@iban,@purpose,@sha,'Imported',NULL,NULL,@now,@now);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@import", importId);
                cmd.Parameters.AddWithValue("@row", line.RowNo);
                cmd.Parameters.AddWithValue("@external", Db(line.ExternalTransactionId));
                // The local transaction time is stored with millisecond precision in an
                // invariant-culture format; the evidence row uses the same format.
                cmd.Parameters.AddWithValue("@date", line.TransactionDateLocal.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@direction", line.Direction);
                cmd.Parameters.AddWithValue("@amount", line.AmountMinor);
                cmd.Parameters.AddWithValue("@currency", line.CurrencyCode.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@name", Db(line.CounterpartyName));
                cmd.Parameters.AddWithValue("@iban", Db(line.CounterpartyIban));
                cmd.Parameters.AddWithValue("@purpose", Db(line.Purpose));
                cmd.Parameters.AddWithValue("@sha", line.ExactSourceSha256.Trim().ToLowerInvariant());
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                // The new line's rowid is needed as the evidence row's bank_statement_line_id.
                lineId = Convert.ToInt64(cmd.ExecuteScalar());
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO bank_transaction_evidence(
stable_uid,organization_id,bank_account_id,bank_statement_line_id,identity_sha256,exact_source_sha256,
external_transaction_id,transaction_date_local,direction,amount_minor,currency_code,created_at_utc)
VALUES(@uid,@organization,@account,@line,@identity,@source,@external,@date,@direction,@amount,@currency,@now);";
                cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@organization", import.OrganizationId);
                cmd.Parameters.AddWithValue("@account", import.BankAccountId);
                cmd.Parameters.AddWithValue("@line", lineId);
                cmd.Parameters.AddWithValue("@identity", identitySha256);
                cmd.Parameters.AddWithValue("@source", line.ExactSourceSha256.Trim().ToLowerInvariant());
                cmd.Parameters.AddWithValue("@external", Db(line.ExternalTransactionId));
                cmd.Parameters.AddWithValue("@date", line.TransactionDateLocal.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@direction", line.Direction);
                cmd.Parameters.AddWithValue("@amount", line.AmountMinor);
                cmd.Parameters.AddWithValue("@currency", line.CurrencyCode.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps null or whitespace-only text to DBNull and trims everything else, so optional text
        /// columns never store blanks.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }
    }
}
