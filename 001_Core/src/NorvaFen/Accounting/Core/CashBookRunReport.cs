/*
 * Holds a cash book run for one session: opening, receipt, expense and closing totals, plus
 * per-evidence lines that carry a running balance. The book is fingerprinted by hashing the
 * session, the opening balance and every line into uppercase SHA-256 hex.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashBookLineRow
    {
        public long EvidenceId { get; set; }
        public string Direction { get; set; }
        public long AmountMinor { get; set; }
        public long RunningBalanceMinor { get; set; }
    }

    public sealed class CashBookRunReport
    {
        public long RunId { get; set; }
        public long SessionId { get; set; }
        public long OpeningMinor { get; set; }
        public long ReceiptMinor { get; set; }
        public long ExpenseMinor { get; set; }
        public long ClosingMinor { get; set; }
        public long SourceMaxEvidenceId { get; set; }
        public string BookSha256 { get; set; }
        public List<CashBookLineRow> Lines { get; } = new List<CashBookLineRow>();
    }

    public static class CashBookFingerprint
    {
        public static string Compute(long session, long opening, IEnumerable<CashBookLineRow> lines)
        {
            // The text depends on order. Session 5, opening 1000 and one row (11, Receipt, 200,
            // 1200) give '5|1000|11|Receipt|200|1200', so reordering the lines changes the hash.
            StringBuilder sb = new StringBuilder().Append(session).Append('|').Append(opening);
            foreach (CashBookLineRow r in lines)
            {
                // A null Direction appends nothing, which leaves two separators next to each
                // other.
                sb.Append('|').Append(r.EvidenceId).Append('|').Append(r.Direction).Append('|').Append(r.AmountMinor).Append('|').Append(r.RunningBalanceMinor);
            }
            using (SHA256 h = SHA256.Create())
            {
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", string.Empty);
            }
        }
    }
}
