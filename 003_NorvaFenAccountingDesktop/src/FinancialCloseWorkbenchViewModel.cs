/*
 * Loads financial close package rows for one organization from the runtime service and sets a
 * status line. The line is a fixed message when there are no rows, otherwise the package count.
 */
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class FinancialCloseWorkbenchViewModel
    {
        public List<FinancialCloseWorkbenchRow> Rows { get; set; } = new List<FinancialCloseWorkbenchRow>();
        public string StatusText { get; set; }
        public void Load(AccountingRuntimeComposition runtime, long organizationId)
        {
            Rows = runtime.FinancialCloseWorkbench.Load(organizationId); StatusText = Rows.Count == 0 ? "Фінансові пакети ще не сформовані." : "Фінансових пакетів: " + Rows.Count;
        }
    }
}
