/*
 * Loads accrual and allocation schedule rows for one organization as of a date from the runtime's
 * workbench service. It then sets the status to a fixed message when there are no rows, or
 * otherwise to the schedule count.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccrualWorkbenchViewModel
    {
        public List<AccrualWorkbenchRow> Rows { get; set; } = new List<AccrualWorkbenchRow>();
        public string StatusText { get; set; }
        public void Load(AccountingRuntimeComposition runtime, long org, DateTime asOf)
        {
            Rows = runtime.AccrualWorkbench.Load(org, asOf); StatusText = Rows.Count == 0 ? "Нарахувань/розподілів ще немає." : "Графіків: " + Rows.Count;
        }
    }
}
