/*
 * Builds a month view of one cash account for one organization from the ledger evidence. The view
 * includes an opening balance, one row per day with its receipts and expenses, and the closing
 * balance. Each day row carries that day's session state and latest count. The view also includes
 * the latest reconciliation result and the number of posted or reversed journal lines for the
 * account that have no evidence row. All queries run on one connection without a transaction.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using System;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCashWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteCashWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new System.ArgumentNullException("c");}
        public CashWorkbenchSnapshot Load(long org,long cash,int year,int month)
        {
            // The prefix is the year padded to four digits and the month padded to two, joined by
            // a hyphen. It is compared with the first seven characters of entry_date_local and
            // also extended with "-01" to give the first day of the month.
            string prefix=year.ToString("D4")+"-"+month.ToString("D2");var snap=new CashWorkbenchSnapshot{CashAccountId=cash,Year=year,Month=month};
            using(var cn=_c.Open()){
                // The opening balance adds 'In' amounts and subtracts every other direction, over
                // all evidence dated before the first of the month. It is 0 when there is no such
                // evidence.
                using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(SUM(CASE WHEN direction='In' THEN amount_minor ELSE -amount_minor END),0) FROM cash_ledger_evidence WHERE organization_id=@o AND cash_account_id=@c AND date(entry_date_local)<date(@prefix||'-01');";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@c",cash);cmd.Parameters.AddWithValue("@prefix",prefix);snap.OpeningMinor=System.Convert.ToInt64(cmd.ExecuteScalar());}
                // Days with no evidence produce no row. The left join gives null session fields
                // when a day has no session. The count comes from the highest sequence_no, and the
                // reconciliation comes from the highest run id. Directions other than 'In' or
                // 'Out' add to neither total. The month totals are accumulated with overflow
                // checks.
                using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT substr(e.entry_date_local,1,10),SUM(CASE WHEN e.direction='In' THEN e.amount_minor ELSE 0 END),SUM(CASE WHEN e.direction='Out' THEN e.amount_minor ELSE 0 END),s.state,(SELECT counted_total_minor FROM cash_count_snapshots cs WHERE cs.cash_day_session_id=s.id ORDER BY sequence_no DESC LIMIT 1),(SELECT difference_minor FROM cash_reconciliation_runs cr WHERE cr.cash_day_session_id=s.id ORDER BY id DESC LIMIT 1),(SELECT status FROM cash_reconciliation_runs cr WHERE cr.cash_day_session_id=s.id ORDER BY id DESC LIMIT 1) FROM cash_ledger_evidence e LEFT JOIN cash_day_sessions s ON s.organization_id=e.organization_id AND s.cash_account_id=e.cash_account_id AND s.cash_date_local=substr(e.entry_date_local,1,10) WHERE e.organization_id=@o AND e.cash_account_id=@c AND substr(e.entry_date_local,1,7)=@prefix GROUP BY substr(e.entry_date_local,1,10),s.id,s.state ORDER BY 1;";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@c",cash);cmd.Parameters.AddWithValue("@prefix",prefix);using(var r=cmd.ExecuteReader())while(r.Read()){var d=new CashWorkbenchDayRow{DateLocal=r.GetString(0),ReceiptMinor=r.GetInt64(1),ExpenseMinor=r.GetInt64(2),SessionState=r.IsDBNull(3)?null:r.GetString(3),CountedMinor=r.IsDBNull(4)?(long?)null:r.GetInt64(4),ReconciliationDifferenceMinor=r.IsDBNull(5)?(long?)null:r.GetInt64(5),ReconciliationStatus=r.IsDBNull(6)?null:r.GetString(6)};d.NetMinor=checked(d.ReceiptMinor-d.ExpenseMinor);snap.ReceiptMinor=checked(snap.ReceiptMinor+d.ReceiptMinor);snap.ExpenseMinor=checked(snap.ExpenseMinor+d.ExpenseMinor);snap.Days.Add(d);}}
                // For example, an opening of 5000 with receipts of 1200 and expenses of 700 gives
                // a closing of 5500.
                snap.ClosingMinor=checked(snap.OpeningMinor+snap.ReceiptMinor-snap.ExpenseMinor);
                // A line matches this account when its CashAccount dimension value has the same
                // stable_uid as the cash account row.
                using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount' JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id JOIN cash_accounts ca ON ca.stable_uid=dv.stable_uid WHERE j.organization_id=@o AND ca.id=@c AND substr(j.entry_date_local,1,7)=@prefix AND j.state IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM cash_ledger_evidence e WHERE e.journal_entry_line_id=l.id);";cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@c",cash);cmd.Parameters.AddWithValue("@prefix",prefix);snap.MissingEvidenceCount=System.Convert.ToInt64(cmd.ExecuteScalar());}return snap;
            }
        }
    }
}
