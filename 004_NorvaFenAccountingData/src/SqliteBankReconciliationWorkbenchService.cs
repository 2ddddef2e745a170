/*
 * Reads a one-month view of a single bank account for a workbench: the account header, and each
 * statement line dated in that month with its latest match decision, latest application batch and
 * evidence flag. It also reads the imports touching the month and the newest reconciliation run
 * covering the whole month. Load checks the input and derives the month prefix and the first and
 * last day. It then calls four loaders on one connection without a transaction, all filling one
 * snapshot. Order matters: LoadBank throws for an unknown account before any other query runs, and
 * LoadLatestReconciliation compares against snapshot.Lines, so LoadLines must run before it.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBankReconciliationWorkbenchService
    {
        /// <summary>
        /// Source of the single connection each Load call opens and disposes; nothing else is held
        /// between calls.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteBankReconciliationWorkbenchService(
            IAccountingConnectionFactory connections)
        {
            // A null factory is rejected here, so Load never has to check for it.
            _connections = connections ??
                throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Nothing is written. Each call builds a new snapshot from whatever the tables hold at
        /// that moment.
        /// </summary>
        public BankWorkbenchSnapshot Load(
            long organizationId,
            long bankAccountId,
            int year,
            int month)
        {
            // Keeping year between 2000 and 9999 keeps it four digits, which the D4 prefix and the
            // seven-character date matching in the queries depend on.
            if (organizationId <= 0 || bankAccountId <= 0 || year < 2000 ||
                year > 9999 || month < 1 || month > 12)
            {
                throw new InvalidOperationException(
                    "Bank workbench identity is invalid.");
            }

            var snapshot = new BankWorkbenchSnapshot
            {
                BankAccountId = bankAccountId,
                Year = year,
                Month = month
            };
            // Month 2 of a leap year gives prefix YYYY-02 and from YYYY-02-01. Stepping to the
            // first of the next month and back one day gives to YYYY-02-29. Lines and imports
            // match on the prefix, while only the reconciliation lookup uses from and to.
            string prefix = year.ToString("D4") + "-" + month.ToString("D2");
            string from = prefix + "-01";
            string to = new DateTime(year, month, 1)
                .AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");

            using SqliteConnection connection = _connections.Open();
            // Throws when the account is absent or belongs to another organization, so the
            // remaining loads never run.
            LoadBank(connection, snapshot, organizationId, bankAccountId);
            LoadLines(connection, snapshot, organizationId, bankAccountId, prefix);
            LoadImports(connection, snapshot, organizationId, bankAccountId, prefix);
            LoadLatestReconciliation(
                connection,
                snapshot,
                organizationId,
                bankAccountId,
                from,
                to);
            return snapshot;
        }

        private static void LoadBank(
            SqliteConnection connection,
            BankWorkbenchSnapshot snapshot,
            long organizationId,
            long bankAccountId)
        {
            using var command = connection.CreateCommand();
            // The display name falls back to the IBAN when bank_name is null or empty.
            command.CommandText = @"
SELECT COALESCE(NULLIF(bank_name,''),iban),iban,currency_code
FROM bank_accounts WHERE id=@bank AND organization_id=@organization LIMIT 1;";
            command.Parameters.AddWithValue("@bank", bankAccountId);
            command.Parameters.AddWithValue("@organization", organizationId);
            using SqliteDataReader reader = command.ExecuteReader();
            // Reading first turns a missing row into a clear error instead of a failing GetString.
            if (!reader.Read()) throw new InvalidOperationException(
                "Bank account not found for workbench.");
            snapshot.BankName = reader.GetString(0);
            snapshot.Iban = reader.GetString(1);
            snapshot.CurrencyCode = reader.GetString(2);
        }

        private static void LoadLines(
            SqliteConnection connection,
            BankWorkbenchSnapshot snapshot,
            long organizationId,
            long bankAccountId,
            string prefix)
        {
            using var command = connection.CreateCommand();
            // Each line comes with only its most recent decision, chosen by highest sequence_no,
            // and its most recent batch, chosen by highest id. The evidence join is reduced to 1
            // or 0. Lines are kept to the month by comparing the first seven characters of
            // transaction_date_local with the prefix, which expects those values to begin with
            // year and month.
            command.CommandText = @"
SELECT l.id,l.transaction_date_local,l.direction,l.amount_minor,l.currency_code,
l.counterparty_name,l.counterparty_iban,l.purpose,l.state,d.id,d.decision_kind,d.classification,
b.id,b.state,b.accounting_document_id,CASE WHEN e.id IS NULL THEN 0 ELSE 1 END,l.last_error
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id=l.import_id
LEFT JOIN bank_match_decisions d ON d.id=(SELECT x.id FROM bank_match_decisions x WHERE x.bank_statement_line_id=l.id ORDER BY x.sequence_no DESC LIMIT 1)
LEFT JOIN bank_application_batches b ON b.id=(SELECT y.id FROM bank_application_batches y WHERE y.bank_statement_line_id=l.id ORDER BY y.id DESC LIMIT 1)
LEFT JOIN bank_application_evidence e ON e.bank_statement_line_id=l.id
WHERE i.organization_id=@organization AND i.bank_account_id=@bank AND substr(l.transaction_date_local,1,7)=@prefix
ORDER BY l.transaction_date_local,l.id;";
            command.Parameters.AddWithValue("@organization", organizationId);
            command.Parameters.AddWithValue("@bank", bankAccountId);
            command.Parameters.AddWithValue("@prefix", prefix);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The date is marked Unspecified because it is a local statement date with no
                // zone. Nullable columns map to null rather than empty strings.
                snapshot.Lines.Add(new BankWorkbenchLine
                {
                    LineId = reader.GetInt64(0),
                    DateLocal = DateTime.SpecifyKind(
                        DateTime.Parse(reader.GetString(1)),
                        DateTimeKind.Unspecified),
                    Direction = reader.GetString(2),
                    AmountMinor = reader.GetInt64(3),
                    CurrencyCode = reader.GetString(4),
                    CounterpartyName = reader.IsDBNull(5)
                        ? null
                        : reader.GetString(5),
                    CounterpartyIban = reader.IsDBNull(6)
                        ? null
                        : reader.GetString(6),
                    Purpose = reader.IsDBNull(7) ? null : reader.GetString(7),
                    LineState = reader.GetString(8),
                    LatestDecisionId = reader.IsDBNull(9)
                        ? (long?)null
                        : reader.GetInt64(9),
                    LatestDecision = reader.IsDBNull(10)
                        ? null
                        : reader.GetString(10),
                    Classification = reader.IsDBNull(11)
                        ? null
                        : reader.GetString(11),
                    BatchId = reader.IsDBNull(12)
                        ? (long?)null
                        : reader.GetInt64(12),
                    BatchState = reader.IsDBNull(13)
                        ? null
                        : reader.GetString(13),
                    AccountingDocumentId = reader.IsDBNull(14)
                        ? (long?)null
                        : reader.GetInt64(14),
                    HasVerifiedEvidence = reader.GetInt64(15) == 1,
                    LastError = reader.IsDBNull(16)
                        ? null
                        : reader.GetString(16)
                });
            }
        }

        private static void LoadImports(
            SqliteConnection connection,
            BankWorkbenchSnapshot snapshot,
            long organizationId,
            long bankAccountId,
            string prefix)
        {
            using var command = connection.CreateCommand();
            // An import is listed when its statement start or end falls in the month, or when any
            // of its lines does. Null bounds become empty strings, so they never match the prefix.
            // COUNT covers every line of the import, not only this month's, and the newest import
            // comes first.
            command.CommandText = @"
SELECT i.id,i.source_name,i.source_file_name,i.source_file_sha256,
i.statement_from_local,i.statement_to_local,i.imported_at_utc,COUNT(l.id)
FROM bank_statement_imports i
LEFT JOIN bank_statement_lines l ON l.import_id=i.id
WHERE i.organization_id=@organization AND i.bank_account_id=@bank
  AND (substr(COALESCE(i.statement_from_local,''),1,7)=@prefix
       OR substr(COALESCE(i.statement_to_local,''),1,7)=@prefix
       OR EXISTS(SELECT 1 FROM bank_statement_lines x WHERE x.import_id=i.id AND substr(x.transaction_date_local,1,7)=@prefix))
GROUP BY i.id ORDER BY i.imported_at_utc DESC,i.id DESC;";
            command.Parameters.AddWithValue("@organization", organizationId);
            command.Parameters.AddWithValue("@bank", bankAccountId);
            command.Parameters.AddWithValue("@prefix", prefix);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The import time is parsed and converted to UTC; the statement bounds are kept as
                // parsed.
                snapshot.Imports.Add(new BankWorkbenchImport
                {
                    ImportId = reader.GetInt64(0),
                    SourceName = reader.GetString(1),
                    SourceFileName = reader.IsDBNull(2)
                        ? null
                        : reader.GetString(2),
                    SourceFileSha256 = reader.GetString(3),
                    StatementFromLocal = reader.IsDBNull(4)
                        ? (DateTime?)null
                        : DateTime.Parse(reader.GetString(4)),
                    StatementToLocal = reader.IsDBNull(5)
                        ? (DateTime?)null
                        : DateTime.Parse(reader.GetString(5)),
                    ImportedAtUtc = DateTime.Parse(
                        reader.GetString(6)).ToUniversalTime(),
                    LineCount = reader.GetInt32(7)
                });
            }
        }

        private static void LoadLatestReconciliation(
            SqliteConnection connection,
            BankWorkbenchSnapshot snapshot,
            long organizationId,
            long bankAccountId,
            string from,
            string to)
        {
            using var command = connection.CreateCommand();
            // Only runs whose range fully covers the month are considered, and the highest id
            // wins, so a broader later run can supersede a month-specific one. The line count is
            // taken from the run's items for this month's lines, as a broader run's stored count
            // spans all its months.
            command.CommandText = @"
SELECT id,status,(SELECT COUNT(*) FROM bank_reconciliation_items it JOIN bank_statement_lines sl ON sl.id=it.bank_statement_line_id
WHERE it.bank_reconciliation_run_id=bank_reconciliation_runs.id AND date(sl.transaction_date_local) BETWEEN date(@from) AND date(@to)),unresolved_line_count,statement_signed_minor,
verified_signed_minor,ledger_signed_minor,difference_minor,created_at_utc
FROM bank_reconciliation_runs
WHERE organization_id=@organization AND bank_account_id=@bank
  AND date(statement_from_local)<=date(@from) AND date(statement_to_local)>=date(@to)
ORDER BY id DESC LIMIT 1;";
            command.Parameters.AddWithValue("@organization", organizationId);
            command.Parameters.AddWithValue("@bank", bankAccountId);
            command.Parameters.AddWithValue("@from", from);
            command.Parameters.AddWithValue("@to", to);
            using SqliteDataReader reader = command.ExecuteReader();
            // When no run covers the whole month, the Latest fields keep their defaults and
            // LatestReconciliationIsCurrent is left unset.
            if (!reader.Read()) return;

            snapshot.LatestReconciliationRunId = reader.GetInt64(0);
            snapshot.LatestReconciliationStatus = reader.GetString(1);
            // Only the line count is scoped to the month. The unresolved count and the four totals
            // are the values stored for the run's full range.
            snapshot.LatestReconciliationLineCount = reader.GetInt32(2);
            snapshot.LatestReconciliationUnresolvedCount = reader.GetInt32(3);
            snapshot.LatestStatementSignedMinor = reader.GetInt64(4);
            snapshot.LatestVerifiedSignedMinor = reader.GetInt64(5);
            snapshot.LatestLedgerSignedMinor = reader.GetInt64(6);
            snapshot.LatestDifferenceMinor = reader.GetInt64(7);
            snapshot.LatestReconciliationAtUtc = DateTime.Parse(
                reader.GetString(8)).ToUniversalTime();
            // The run counts as current only if it matched, had no unresolved lines, has exactly
            // as many items dated this month as lines loaded now, and the snapshot reports no
            // attention items. A line imported after the run raises Lines.Count and so marks the
            // run stale.
            snapshot.LatestReconciliationIsCurrent =
                snapshot.LatestReconciliationStatus == "Match" &&
                snapshot.LatestReconciliationUnresolvedCount == 0 &&
                snapshot.LatestReconciliationLineCount == snapshot.Lines.Count &&
                snapshot.AttentionCount == 0;
        }
    }
}
