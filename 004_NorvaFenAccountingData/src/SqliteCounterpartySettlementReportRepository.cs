/*
 * Builds per-counterparty receivable and payable balances as of a date. One SQL statement takes
 * Posted and Reversed journal lines on accounts bound to the two settlement roles, tagged with the
 * active Counterparty dimension. It sums them per counterparty stable_uid, and each row is then
 * split into net figures and added to the report totals.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementReportRepository
    {
        private readonly IAccountingConnectionFactory _connections;
        public SqliteCounterpartySettlementReportRepository(
            IAccountingConnectionFactory connections)=>
            _connections=connections??throw new ArgumentNullException(nameof(connections));
        public CounterpartySettlementReport Build(
            long organizationId,DateTime asOfLocal)
        {
            // Zero or negative organization ids are rejected before any connection is opened.
            if(organizationId<=0)throw new ArgumentOutOfRangeException(nameof(organizationId));
            var asOf=DateTime.SpecifyKind(asOfLocal,DateTimeKind.Unspecified);
            var report=new CounterpartySettlementReport{OrganizationId=organizationId,AsOfLocal=asOf};
            using var connection=_connections.Open();
            using var query=connection.CreateCommand();
            // A binding applies when it covers the first ten characters (the date part) of the
            // entry date. Receivable is debit minus credit and payable is credit minus debit; for
            // example, debits 900 and credits 400 on the receivable account give 500. The name
            // prefers the counterparty master record, then the analytic value, then the uid.
            // Counterparties whose two sums are both zero are left out.
            query.CommandText="WITH counterparty_dim AS (\n    SELECT id\n    FROM analytic_dimension_types\n    WHERE code='Counterparty'\n      AND is_active=1\n    LIMIT 1\n),\nmoves AS (\n    SELECT\n        v.stable_uid counterparty_uid,\n        v.display_name analytic_name,\n        cp.display_name master_name,\n        b.role_code,\n        l.debit_minor,\n        l.credit_minor\n    FROM journal_entries e\n    JOIN journal_entry_lines l ON l.journal_entry_id=e.id\n    JOIN account_role_bindings b\n      ON b.organization_id=e.organization_id\n     AND b.account_id=l.account_id\n     AND b.role_code IN ('CustomerReceivable','SupplierPayable')\n     AND b.effective_from<=substr(e.entry_date_local,1,10)\n     AND (b.effective_to IS NULL OR b.effective_to>=substr(e.entry_date_local,1,10))\n    JOIN journal_line_dimensions d\n      ON d.journal_entry_line_id=l.id\n     AND d.dimension_type_id=(SELECT id FROM counterparty_dim)\n    JOIN analytic_dimension_values v ON v.id=d.dimension_value_id\n    LEFT JOIN counterparties cp ON cp.stable_uid=v.stable_uid\n    WHERE e.organization_id=@organization\n      AND e.state IN ('Posted','Reversed')\n      AND e.entry_date_local<=@asOf\n),\nagg AS (\n    SELECT\n        counterparty_uid,\n        MAX(COALESCE(master_name,analytic_name,counterparty_uid)) counterparty_name,\n        SUM(CASE WHEN role_code='CustomerReceivable'\n                 THEN debit_minor-credit_minor ELSE 0 END) receivable,\n        SUM(CASE WHEN role_code='SupplierPayable'\n                 THEN credit_minor-debit_minor ELSE 0 END) payable\n    FROM moves\n    GROUP BY counterparty_uid\n)\nSELECT counterparty_uid,counterparty_name,receivable,payable\nFROM agg\nWHERE receivable<>0 OR payable<>0\nORDER BY counterparty_name,counterparty_uid;";
            query.Parameters.AddWithValue("@organization",organizationId);
            // Entry dates are compared as strings against the normalized end. A midnight as-of
            // becomes the last millisecond of that day, so entries anywhere in that day are
            // included. A non-midnight value is kept as given.
            query.Parameters.AddWithValue("@asOf",NormalizeEnd(asOf));
            using var reader=query.ExecuteReader();
            long net=0,netPayable=0;
            while(reader.Read())
            {
                var receivable=reader.GetInt64(2);
                var payable=reader.GetInt64(3);
                // CounterpartySettlementPolicy.SplitNet turns the two sums into the row's net
                // receivable and net payable.
                CounterpartySettlementPolicy.SplitNet(receivable,payable,
                    out net,out netPayable);
                var row=new CounterpartySettlementRow
                {
                    CounterpartyStableUid=reader.GetString(0),
                    CounterpartyName=reader.GetString(1),
                    ReceivableMinor=receivable,
                    PayableMinor=payable,
                    NetReceivableMinor=net,
                    NetPayableMinor=netPayable
                };
                report.Rows.Add(row);
                // Totals add the net figures, not the gross ones, and checked arithmetic throws on
                // long overflow.
                report.TotalReceivableMinor=checked(report.TotalReceivableMinor+net);
                report.TotalPayableMinor=checked(report.TotalPayableMinor+netPayable);
            }
            return report;
        }
        private static string NormalizeEnd(DateTime value)
        {
            var date=DateTime.SpecifyKind(value,DateTimeKind.Unspecified);
            if(date.TimeOfDay==TimeSpan.Zero)
                date=date.Date.AddDays(1).AddMilliseconds(-1);
            return date.ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
