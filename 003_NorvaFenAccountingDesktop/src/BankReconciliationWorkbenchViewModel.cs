/*
 * Wraps a bank reconciliation snapshot for display, substituting an empty snapshot for null so the
 * header and attention text never dereference null.
 */
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class BankReconciliationWorkbenchViewModel
    {
        public BankWorkbenchSnapshot Snapshot { get; }
        public BankReconciliationWorkbenchViewModel(BankWorkbenchSnapshot x) { Snapshot = x ?? new BankWorkbenchSnapshot(); }
        /// <summary>
        /// D4 and D2 pad the values, so year 2024 and month 3 give "Банк — 2024-03".
        /// </summary>
        public string Header { get { return "Банк — " + Snapshot.Year.ToString("D4") + "-" + Snapshot.Month.ToString("D2"); } }
        public string AttentionText { get { return Snapshot.AttentionCount == 0 ? "Звірка без проблем" : "Потребує уваги: " + Snapshot.AttentionCount; } }
    }
}
