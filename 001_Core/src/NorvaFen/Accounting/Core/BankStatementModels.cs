/*
 * Carries a bank statement through import: header and line drafts are checked by
 * BankStatementPolicy, stored lines come back as snapshots, a batch import reports its id and line
 * count, and the workbench snapshot gathers one account's month with its imports and latest
 * reconciliation figures. Amounts are whole minor units in long fields, and a line's Direction
 * text, not the sign of its amount, says whether money came in or went out. The workbench totals
 * are recomputed from Lines on every read, so they follow whatever the list holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Header of one import: DemandImport requires positive organization and bank account ids, a
    /// source name and a 64-hex file hash, while both period ends are optional.
    /// </summary>
    public sealed class BankStatementImportDraft
    {
        public long OrganizationId { get; set; }
        public long BankAccountId { get; set; }
        public string SourceName { get; set; }
        public string SourceFileName { get; set; }
        public string SourceFileSha256 { get; set; }
        public DateTime? StatementFromLocal { get; set; }
        public DateTime? StatementToLocal { get; set; }
    }

    public sealed class BankStatementLineDraft
    {
        public int RowNo { get; set; }
        public string ExternalTransactionId { get; set; }
        public DateTime TransactionDateLocal { get; set; }
        /// <summary>Income or Expense.</summary>
        public string Direction { get; set; }
        /// <summary>
        /// Always positive once DemandLine has passed; whether it adds or takes away is given by
        /// Direction.
        /// </summary>
        public long AmountMinor { get; set; }
        public string CurrencyCode { get; set; }
        public string CounterpartyName { get; set; }
        public string CounterpartyIban { get; set; }
        public string Purpose { get; set; }
        public string ExactSourceSha256 { get; set; }
    }

    public sealed class BankStatementLineSnapshot
    {
        public long Id { get; set; }
        public long ImportId { get; set; }
        public long OrganizationId { get; set; }
        public long BankAccountId { get; set; }
        public string BankAccountStableUid { get; set; }
        public int RowNo { get; set; }
        public string ExternalTransactionId { get; set; }
        public DateTime TransactionDateLocal { get; set; }
        public string Direction { get; set; }
        public long AmountMinor { get; set; }
        public string CurrencyCode { get; set; }
        public string CounterpartyName { get; set; }
        public string CounterpartyIban { get; set; }
        public string Purpose { get; set; }
        public string ExactSourceSha256 { get; set; }
        public string State { get; set; }
        public long? AccountingDocumentId { get; set; }
        public string LastError { get; set; }
    }

    public sealed class BankStatementBatchImportResult
    {
        public long ImportId { get; set; }
        public int LineCount { get; set; }
        public bool AlreadyImported { get; set; }
    }

    public sealed class BankWorkbenchSnapshot
    {
        public long BankAccountId { get; set; }
        public string BankName { get; set; }
        public string Iban { get; set; }
        public string CurrencyCode { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public List<BankWorkbenchLine> Lines { get; } = new List<BankWorkbenchLine>();
        public List<BankWorkbenchImport> Imports { get; } = new List<BankWorkbenchImport>();
        public long? LatestReconciliationRunId { get; set; }
        public string LatestReconciliationStatus { get; set; }
        public int LatestReconciliationLineCount { get; set; }
        public int LatestReconciliationUnresolvedCount { get; set; }
        public long LatestStatementSignedMinor { get; set; }
        public long LatestVerifiedSignedMinor { get; set; }
        public long LatestLedgerSignedMinor { get; set; }
        public long LatestDifferenceMinor { get; set; }
        public DateTime? LatestReconciliationAtUtc { get; set; }
        public bool LatestReconciliationIsCurrent { get; set; }
        /// <summary>
        /// Each of these totals scans Lines on every get. PostedCount leaves out Posted lines that
        /// still need attention, so no line is counted by both AttentionCount and PostedCount.
        /// </summary>
        public int AttentionCount { get { return Lines.Count(x => x.NeedsAttention); } }
        public int PostedCount { get { return Lines.Count(x => x.LineState == "Posted" && !x.NeedsAttention); } }
        /// <summary>
        /// Income and expense are summed separately by matching Direction text; a line with any
        /// other direction falls into neither total.
        /// </summary>
        public long IncomeMinor { get { return Lines.Where(x => x.Direction == "Income").Sum(x => x.AmountMinor); } }
        public long ExpenseMinor { get { return Lines.Where(x => x.Direction == "Expense").Sum(x => x.AmountMinor); } }
    }

    /// <summary>
    /// Checks an import header and each statement line before anything is stored or hashed.
    /// </summary>
    public static class BankStatementPolicy
    {
        /// <summary>
        /// Throws on the first rule that fails, so a caller sees one message at a time; a null
        /// draft fails the identity check before any field is read.
        /// </summary>
        public static void DemandImport(BankStatementImportDraft x)
        {
            if (x == null || x.OrganizationId <= 0 || x.BankAccountId <= 0)
                throw new InvalidOperationException("Bank statement import identity is invalid.");
            if (string.IsNullOrWhiteSpace(x.SourceName))
                throw new InvalidOperationException("Bank statement source is required.");
            if (!IsSha256(x.SourceFileSha256))
                throw new InvalidOperationException("Bank statement file SHA-256 is invalid.");
            // Only calendar dates are compared, so a period from 10 March 18:00 to 10 March 09:00
            // still passes; the check runs only when both ends are set.
            if (x.StatementFromLocal.HasValue && x.StatementToLocal.HasValue && x.StatementFromLocal.Value.Date > x.StatementToLocal.Value.Date)
                throw new InvalidOperationException("Bank statement period is invalid.");
        }

        public static void DemandLine(BankStatementLineDraft x)
        {
            if (x == null || x.RowNo <= 0)
                throw new InvalidOperationException("Bank statement line row is invalid.");
            if (x.Direction != "Income" && x.Direction != "Expense")
                throw new InvalidOperationException("Bank statement line direction must be Income or Expense.");
            if (x.AmountMinor <= 0)
                throw new InvalidOperationException("Bank statement line amount must be positive.");
            // The code is trimmed only for the length test: " UAH " passes, and the draft keeps
            // its spaces.
            if (string.IsNullOrWhiteSpace(x.CurrencyCode) || x.CurrencyCode.Trim().Length != 3)
                throw new InvalidOperationException("Bank statement line currency is invalid.");
            if (!IsSha256(x.ExactSourceSha256))
                throw new InvalidOperationException("Bank statement line source SHA-256 is invalid.");
        }

        private static bool IsSha256(string value)
        {
            // Null becomes empty and fails. After trimming, the value must be exactly 64
            // characters, each 0-9, a-f or A-F, so a hash in either letter case passes.
            var v = (value ?? string.Empty).Trim();
            return v.Length == 64 && v.All(Uri.IsHexDigit);
        }
    }
}
