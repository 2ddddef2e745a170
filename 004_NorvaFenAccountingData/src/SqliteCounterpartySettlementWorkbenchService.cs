/*
 * Builds a settlement workbench from the outstanding-balance rows of
 * SqliteCounterpartyOutstandingService. It attaches to each row the status of the latest
 * reconciliation run for that counterparty and currency dated on or before the as-of date. Open
 * amounts, unapplied credits and prepayments are copied across, and overdue is the sum of the four
 * aging buckets.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteCounterpartyOutstandingService _o;
        public SqliteCounterpartySettlementWorkbenchService(IAccountingConnectionFactory c,SqliteCounterpartyOutstandingService o){_c=c??throw new ArgumentNullException(nameof(c));_o=o??throw new ArgumentNullException(nameof(o));}
        /// <summary>
        /// A fresh connection and query run for each outstanding row. The latest run is chosen by
        /// as_of_date_local, then by id. When no run matches, or its status is NULL, the row shows
        /// "NotRun". For example, buckets of 100, 0, 50 and 0 give OverdueMinor 150.
        /// </summary>
        public CounterpartySettlementWorkbench Build(long org,DateTime asOf)
        { var rows=new CounterpartySettlementWorkbench(); foreach(var row in _o.Build(org,asOf).Rows){ string status="NotRun"; using var connection=_c.Open();using var q=connection.CreateCommand(); q.CommandText="SELECT status FROM counterparty_settlement_reconciliation_runs WHERE organization_id=@o AND counterparty_id=@cp AND currency_code=@cur AND date(as_of_date_local)<=date(@d) ORDER BY as_of_date_local DESC,id DESC LIMIT 1;"; q.Parameters.AddWithValue("@o",org); q.Parameters.AddWithValue("@cp",row.CounterpartyId); q.Parameters.AddWithValue("@cur",row.CurrencyCode); q.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd")); var value=q.ExecuteScalar(); if(value is not null && value is not DBNull) status=Convert.ToString(value)!; rows.Rows.Add(new CounterpartySettlementWorkbenchRow{CounterpartyId=row.CounterpartyId,Name=row.CounterpartyName,CurrencyCode=row.CurrencyCode,OpenReceivableMinor=row.ReceivableOpenMinor,OpenPayableMinor=row.PayableOpenMinor,UnappliedCustomerCreditMinor=row.CustomerCreditsMinor,UnappliedSupplierPaymentMinor=row.SupplierPrepaymentsMinor,OverdueMinor=row.Days1To30Minor+row.Days31To60Minor+row.Days61To90Minor+row.DaysOver90Minor,ReconciliationStatus=status}); } return rows; }
    }
}
