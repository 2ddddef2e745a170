/*
 * Row and summary shapes for provision reporting: a per-policy position with its balance and
 * latest measurement, a coverage report that collects those rows with a total, and a per-policy
 * reconciliation result that compares subledger and ledger amounts.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class ProvisionPositionRow
    {
        public long PolicyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string CurrencyCode { get; set; }
        public long BalanceMinor { get; set; }
        public long? LatestTargetMinor { get; set; }
        public long? LatestBasisMinor { get; set; }
        public DateTime? LatestMeasurementDate { get; set; }
    }

    public sealed class ProvisionCoverageReport
    {
        /// <summary>
        /// Created in the constructor and settable only inside the class, so callers always find a
        /// list to add to.
        /// </summary>
        public List<ProvisionPositionRow> Rows { get; private set; }
        public long TotalBalanceMinor { get; set; }
        public ProvisionCoverageReport() { Rows = new List<ProvisionPositionRow>(); }
    }

    public sealed class ProvisionReconciliationResult
    {
        public long RunId { get; set; }
        public long PolicyId { get; set; }
        public long SubledgerMinor { get; set; }
        /// <summary>
        /// The ledger amount and the difference are nullable, so a result can carry a subledger
        /// amount and a status without either of them.
        /// </summary>
        public long? LedgerMinor { get; set; }
        public long? DifferenceMinor { get; set; }
        public string Status { get; set; }
    }
}
