/*
 * Stores bank and cash statement imports and their lines in SQLite, and moves each line through
 * the states Imported, NeedsReview, Matched and Posted. Each public write opens its own connection
 * and a transaction from BeginImmediate, checks current rows, writes, and commits only at the end,
 * so an exception leaves nothing behind. RegisterImport is keyed by organization, account and file
 * hash. AddImportedLine refuses a transaction whose identity already exists for that organization
 * and account, and writes the line together with its evidence row. The expected call order is
 * RegisterImport, AddImportedLine, then MatchToDocument, and ConfirmPosted once the document is
 * posted.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
	public sealed class SqliteBankStatementRepository
	{
		/// <summary>
		/// Source of connections; every method opens and disposes its own, so the repository holds
		/// no database state between calls.
		/// </summary>
		private readonly IAccountingConnectionFactory _connections;

		public SqliteBankStatementRepository(IAccountingConnectionFactory connections)
		{
			_connections = connections ?? throw new ArgumentNullException(nameof(connections));
		}

		/// <summary>Registers one exact bank/cash import technical fact.</summary>
		public long RegisterImport(BankStatementImportDraft draft, long? userId, DateTime utcNow)
		{
			// Validation runs before a connection is opened, so a rejected draft never reaches the
			// database.
			BankStatementPolicy.DemandImport(draft);
			using (var connection = _connections.Open())
			using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
			{
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// The hash is trimmed and lower-cased exactly as on insert, so " ABC" and
					// "abc" find the same import.
					cmd.CommandText =
@"SELECT id
FROM bank_statement_imports
WHERE organization_id=@organization
  AND bank_account_id=@account
  AND source_file_sha256=@sha
LIMIT 1;";
					cmd.Parameters.AddWithValue("@organization", draft.OrganizationId);
					cmd.Parameters.AddWithValue("@account", draft.BankAccountId);
					cmd.Parameters.AddWithValue("@sha", draft.SourceFileSha256.Trim().ToLowerInvariant());
					var existing = cmd.ExecuteScalar();
					// Re-registering the same file returns the earlier id and adds no row. Its
					// other draft fields, such as source name and dates, are then ignored.
					if (existing != null)
					{
						tx.Commit();
						return Convert.ToInt64(existing);
					}
				}
				long id;
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// The INSERT and last_insert_rowid() run in one command on the same
					// connection, so ExecuteScalar returns the new row's id.
					cmd.CommandText =
@"INSERT INTO bank_statement_imports(
stable_uid,organization_id,bank_account_id,source_name,source_file_name,
source_file_sha256,statement_from_local,statement_to_local,
imported_at_utc,imported_by_user_id)
VALUES(
@uid,@organization,@account,@source,@file,@sha,@from,@to,@now,@user);
SELECT last_insert_rowid();";
					// The stable uid is a hyphenated 36-character GUID in upper case.
					cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
					cmd.Parameters.AddWithValue("@organization", draft.OrganizationId);
					cmd.Parameters.AddWithValue("@account", draft.BankAccountId);
					cmd.Parameters.AddWithValue("@source", draft.SourceName.Trim());
					cmd.Parameters.AddWithValue("@file", Db(draft.SourceFileName));
					cmd.Parameters.AddWithValue("@sha", draft.SourceFileSha256.Trim().ToLowerInvariant());
					// Statement bounds are stored date-only as yyyy-MM-dd, or NULL when absent.
					cmd.Parameters.AddWithValue("@from", draft.StatementFromLocal.HasValue ? (object)NormalizeDate(draft.StatementFromLocal.Value) : DBNull.Value);
					cmd.Parameters.AddWithValue("@to", draft.StatementToLocal.HasValue ? (object)NormalizeDate(draft.StatementToLocal.Value) : DBNull.Value);
					// ToUniversalTime treats Unspecified and Local values as local time and shifts
					// them, then "o" writes the round-trip format.
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
					id = Convert.ToInt64(cmd.ExecuteScalar());
				}
				tx.Commit();
				return id;
			}
		}

		public long AddImportedLine(long importId, BankStatementLineDraft draft, DateTime utcNow)
		{
			// The import id must be positive. The import row itself is checked inside the
			// transaction below.
			if (importId <= 0L) throw new ArgumentOutOfRangeException(nameof(importId));
			BankStatementPolicy.DemandLine(draft);
			// The identity is derived from the draft alone, before any database access.
			var identity = BankTransactionIdentityPolicy.Compute(draft);
			using (var connection = _connections.Open())
			using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
			{
				long organizationId, bankAccountId;
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// Organization and account come from the stored import, not the line draft. A
					// missing import throws before anything is written.
					cmd.CommandText = @"SELECT organization_id,bank_account_id FROM bank_statement_imports WHERE id=@id LIMIT 1;";
					cmd.Parameters.AddWithValue("@id", importId);
					using (var r = cmd.ExecuteReader())
					{
						if (!r.Read()) throw new InvalidOperationException("Bank statement import not found.");
						organizationId = r.GetInt64(0);
						bankAccountId = r.GetInt64(1);
					}
				}
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// The duplicate check spans all imports of the same organization and account.
					// The same transaction in a different file is refused, and the message names
					// the existing line; the uncommitted transaction is discarded.
					cmd.CommandText = @"SELECT bank_statement_line_id FROM bank_transaction_evidence WHERE organization_id=@o AND bank_account_id=@b AND identity_sha256=@sha LIMIT 1;";
					cmd.Parameters.AddWithValue("@o", organizationId);
					cmd.Parameters.AddWithValue("@b", bankAccountId);
					cmd.Parameters.AddWithValue("@sha", identity);
					var existing = cmd.ExecuteScalar();
					if (existing != null)
						throw new InvalidOperationException("Duplicate bank transaction detected across statement imports. Existing line id=" + Convert.ToInt64(existing) + ".");
				}
				long id;
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// New lines start as Imported, with no document and no error, and share one
					// timestamp for created and updated.
					cmd.CommandText =
@"INSERT INTO bank_statement_lines(
import_id,row_no,external_transaction_id,transaction_date_local,direction,
amount_minor,currency_code,counterparty_name,counterparty_iban,purpose,
exact_source_sha256,state,accounting_document_id,last_error,created_at_utc,updated_at_utc)
VALUES(
@import,@row,@external,@date,@direction,@amount,@currency,
@name,@iban,@purpose,@sha,'Imported',NULL,NULL,@now,@now);
SELECT last_insert_rowid();";
					cmd.Parameters.AddWithValue("@import", importId);
					cmd.Parameters.AddWithValue("@row", draft.RowNo);
					cmd.Parameters.AddWithValue("@external", Db(draft.ExternalTransactionId));
					// Local time is stored with millisecond precision and without its kind, in the
					// exact format that ParseLocal reads back.
					cmd.Parameters.AddWithValue("@date", NormalizeLocal(draft.TransactionDateLocal));
					cmd.Parameters.AddWithValue("@direction", draft.Direction);
					cmd.Parameters.AddWithValue("@amount", draft.AmountMinor);
					cmd.Parameters.AddWithValue("@currency", draft.CurrencyCode.Trim().ToUpperInvariant());
					cmd.Parameters.AddWithValue("@name", Db(draft.CounterpartyName));
					cmd.Parameters.AddWithValue("@iban", Db(draft.CounterpartyIban));
					cmd.Parameters.AddWithValue("@purpose", Db(draft.Purpose));
					cmd.Parameters.AddWithValue("@sha", draft.ExactSourceSha256.Trim().ToLowerInvariant());
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					id = Convert.ToInt64(cmd.ExecuteScalar());
				}
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// The evidence row links to the new line id and repeats its key fields. Being
					// in the same transaction, the line and its evidence commit together, and
					// later calls find it in the duplicate check above.
					cmd.CommandText =
@"INSERT INTO bank_transaction_evidence(stable_uid,organization_id,bank_account_id,bank_statement_line_id,identity_sha256,exact_source_sha256,external_transaction_id,transaction_date_local,direction,amount_minor,currency_code,created_at_utc) VALUES(@uid,@o,@b,@line,@identity,@source,@external,@date,@direction,@amount,@currency,@now);";
					cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
					cmd.Parameters.AddWithValue("@o", organizationId);
					cmd.Parameters.AddWithValue("@b", bankAccountId);
					cmd.Parameters.AddWithValue("@line", id);
					cmd.Parameters.AddWithValue("@identity", identity);
					cmd.Parameters.AddWithValue("@source", draft.ExactSourceSha256.Trim().ToLowerInvariant());
					cmd.Parameters.AddWithValue("@external", Db(draft.ExternalTransactionId));
					cmd.Parameters.AddWithValue("@date", NormalizeLocal(draft.TransactionDateLocal));
					cmd.Parameters.AddWithValue("@direction", draft.Direction);
					cmd.Parameters.AddWithValue("@amount", draft.AmountMinor);
					cmd.Parameters.AddWithValue("@currency", draft.CurrencyCode.Trim().ToUpperInvariant());
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					cmd.ExecuteNonQuery();
				}
				tx.Commit();
				return id;
			}
		}

		/// <summary>
		/// Reads without a transaction and returns null when the line does not exist.
		/// </summary>
		public BankStatementLineSnapshot GetLine(long lineId)
		{
			using (var connection = _connections.Open())
			{
				return GetLine(connection, null, lineId);
			}
		}

		/// <summary>Attaches already prepared canonical accounting document without posting lines.</summary>
		public void MatchToDocument(long lineId, long accountingDocumentId, DateTime utcNow)
		{
			// A zero or negative id is reported as InvalidOperationException, not as an argument
			// error.
			if (lineId <= 0L || accountingDocumentId <= 0L)
				throw new InvalidOperationException("Bank statement match identity is invalid.");
			using (var connection = _connections.Open())
			using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
			{
				// The line is read inside the transaction so its organization can be compared with
				// the document's.
				var line = GetLine(connection, tx, lineId) ?? throw new InvalidOperationException("Bank statement line not found.");
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					cmd.CommandText =
@"SELECT d.organization_id,d.status
FROM accounting_documents d
WHERE d.id=@document
LIMIT 1;";
					cmd.Parameters.AddWithValue("@document", accountingDocumentId);
					using (var reader = cmd.ExecuteReader())
					{
						if (!reader.Read())
							throw new InvalidOperationException("Accounting document for bank match not found.");
						// The organization comes from the line's import, so a document of another
						// organization is refused.
						if (reader.GetInt64(0) != line.OrganizationId)
							throw new InvalidOperationException("Bank statement and accounting document belong to different Organizations.");
						var status = reader.GetString(1);
						// Only Draft, Posted and Reversed documents can be matched; any other
						// status is refused.
						if (status != "Draft" && status != "Posted" && status != "Reversed")
							throw new InvalidOperationException("Cancelled AccountingDocument cannot be matched to bank statement.");
					}
				}
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// This is a compare-and-set: only Imported or NeedsReview lines become
					// Matched. An already Matched or Posted line updates zero rows and throws, so
					// a match cannot be replaced this way.
					cmd.CommandText =
@"UPDATE bank_statement_lines
SET state='Matched',
    accounting_document_id=@document,
    last_error=NULL,
    updated_at_utc=@now
WHERE id=@id
  AND state IN ('Imported','NeedsReview');";
					cmd.Parameters.AddWithValue("@document", accountingDocumentId);
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					cmd.Parameters.AddWithValue("@id", lineId);
					if (cmd.ExecuteNonQuery() != 1)
						throw new InvalidOperationException("BankStatementLine -> Matched compare-and-set failed.");
				}
				tx.Commit();
			}
		}

		/// <summary>Caller must call this only after AccountingDocument became Posted.</summary>
		public void ConfirmPosted(long lineId, DateTime utcNow)
		{
			using (var connection = _connections.Open())
			using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
			{
				var line = GetLine(connection, tx, lineId) ?? throw new InvalidOperationException("Bank statement line not found.");
				// A line that was never matched has no document id and stops here.
				if (!line.AccountingDocumentId.HasValue)
					throw new InvalidOperationException("Matched bank statement line has no AccountingDocument.");
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					cmd.CommandText =
@"SELECT status
FROM accounting_documents
WHERE id=@document
LIMIT 1;";
					cmd.Parameters.AddWithValue("@document", line.AccountingDocumentId.Value);
					// If the document row is missing, Convert.ToString yields an empty string,
					// which fails the status check below.
					var status = Convert.ToString(cmd.ExecuteScalar());
					// A Reversed document counts as posted for this transition.
					if (status != "Posted" && status != "Reversed")
						throw new InvalidOperationException("Bank statement line cannot become Posted before its AccountingDocument.");
				}
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// Only Matched lines move to Posted, so both the document status and the line
					// state must agree.
					cmd.CommandText =
@"UPDATE bank_statement_lines
SET state='Posted',
    last_error=NULL,
    updated_at_utc=@now
WHERE id=@id
  AND state='Matched';";
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					cmd.Parameters.AddWithValue("@id", lineId);
					if (cmd.ExecuteNonQuery() != 1)
						throw new InvalidOperationException("BankStatementLine Matched -> Posted compare-and-set failed.");
				}
				tx.Commit();
			}
		}

		public void MarkNeedsReview(long lineId, string reason, DateTime utcNow)
		{
			// A blank reason is refused before a connection is opened.
			if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Bank review reason is required.");
			using (var connection = _connections.Open())
			using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
			{
				using (var cmd = connection.CreateCommand())
				{
					cmd.Transaction = tx;
					// Only Imported or Matched lines can go to review, so Posted lines or lines
					// already in review throw. A Matched line keeps its accounting_document_id
					// until a later match overwrites it.
					cmd.CommandText =
@"UPDATE bank_statement_lines
SET state='NeedsReview',
    last_error=@reason,
    updated_at_utc=@now
WHERE id=@id
  AND state IN ('Imported','Matched');";
					// The reason is stored on one line and capped in length by Sanitize.
					cmd.Parameters.AddWithValue("@reason", Sanitize(reason));
					cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
					cmd.Parameters.AddWithValue("@id", lineId);
					if (cmd.ExecuteNonQuery() != 1)
						throw new InvalidOperationException("BankStatementLine -> NeedsReview compare-and-set failed.");
				}
				tx.Commit();
			}
		}

		/// <summary>
		/// Takes an optional transaction so callers can read inside their own. Organization and
		/// account come through the import, and the inner joins mean a line with no import or bank
		/// account row reads as not found.
		/// </summary>
		private static BankStatementLineSnapshot GetLine(SqliteConnection connection, SqliteTransaction tx, long lineId)
		{
			using (var cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText =
@"SELECT
l.id,l.import_id,i.organization_id,i.bank_account_id,b.stable_uid,
l.row_no,l.external_transaction_id,l.transaction_date_local,l.direction,
l.amount_minor,l.currency_code,l.counterparty_name,l.counterparty_iban,l.purpose,
l.exact_source_sha256,l.state,l.accounting_document_id,l.last_error
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id=l.import_id
JOIN bank_accounts b ON b.id=i.bank_account_id
WHERE l.id=@id
LIMIT 1;";
				cmd.Parameters.AddWithValue("@id", lineId);
				using (var reader = cmd.ExecuteReader())
				{
					// A missing line returns null; callers decide whether that is an error.
					if (!reader.Read()) return null;
					return new BankStatementLineSnapshot
					{
						Id = reader.GetInt64(0), ImportId = reader.GetInt64(1), OrganizationId = reader.GetInt64(2),
						BankAccountId = reader.GetInt64(3), BankAccountStableUid = reader.GetString(4), RowNo = reader.GetInt32(5),
						ExternalTransactionId = reader.IsDBNull(6) ? null : reader.GetString(6),
						TransactionDateLocal = ParseLocal(reader.GetString(7)), Direction = reader.GetString(8),
						AmountMinor = reader.GetInt64(9), CurrencyCode = reader.GetString(10),
						CounterpartyName = reader.IsDBNull(11) ? null : reader.GetString(11),
						CounterpartyIban = reader.IsDBNull(12) ? null : reader.GetString(12),
						Purpose = reader.IsDBNull(13) ? null : reader.GetString(13), ExactSourceSha256 = reader.GetString(14),
						State = reader.GetString(15), AccountingDocumentId = reader.IsDBNull(16) ? (long?)null : reader.GetInt64(16),
						LastError = reader.IsDBNull(17) ? null : reader.GetString(17)
					};
				}
			}
		}

		/// <summary>
		/// Null, empty or whitespace text becomes SQL NULL; other text is stored trimmed.
		/// </summary>
		private static object Db(string value) => string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();

		/// <summary>
		/// Keeps only the date part and drops the kind, so "yyyy-MM-dd" is written for any input
		/// kind.
		/// </summary>
		private static string NormalizeDate(DateTime value)
		{
			return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Ticks below one millisecond are lost, so a round trip through ParseLocal can differ by a
		/// fraction of a millisecond.
		/// </summary>
		private static string NormalizeLocal(DateTime value)
		{
			return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws FormatException if a stored value does not follow the exact pattern written by
		/// NormalizeLocal.
		/// </summary>
		private static DateTime ParseLocal(string value)
		{
			return DateTime.SpecifyKind(DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
		}

		/// <summary>
		/// Each CR and LF becomes a space before trimming, so "a\r\nb" becomes "a  b" with two
		/// spaces. Text longer than 1000 characters keeps only its first 1000.
		/// </summary>
		private static string Sanitize(string value)
		{
			var clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
			return clean.Length <= 1000 ? clean : clean.Substring(0, 1000);
		}
	}
}
