/*
 * Reports whether each of CustomerReceivable and SupplierPayable resolves to exactly one active
 * account on a given date. It adds one readiness item per role, in that order.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementReadinessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteCounterpartySettlementReadinessService(IAccountingConnectionFactory c) => _c = c ?? throw new ArgumentNullException(nameof(c));
        public CounterpartySettlementReadinessReport Check(long org, DateTime date)
        { var r = new CounterpartySettlementReadinessReport(); Role(r, org, date, "CustomerReceivable"); Role(r, org, date, "SupplierPayable"); return r; }
        /// <summary>
        /// Opens its own connection and counts bindings effective on the date whose account is
        /// active. Only a count of exactly 1 passes, so a missing binding and an overlap of two
        /// both fail with the same message.
        /// </summary>
        private void Role(CounterpartySettlementReadinessReport r, long org, DateTime d, string role)
        { using var connection=_c.Open();using var q=connection.CreateCommand(); q.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@o AND b.role_code=@r AND b.effective_from<=@d AND (b.effective_to IS NULL OR b.effective_to>=@d) AND a.is_active=1;"; q.Parameters.AddWithValue("@o",org); q.Parameters.AddWithValue("@r",role); q.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd")); var c=Convert.ToInt64(q.ExecuteScalar()); r.Items.Add(new CounterpartySettlementReadinessItem{Code="ROLE:"+role,Passed=c==1L,Message=c==1L?"Role binding ready.":"Settlement role must resolve exactly once."}); }
    }
}
