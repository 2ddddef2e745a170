/*
 * Builds the financing workbench by enriching each outstanding row from
 * SqliteFinancingOutstandingService with the instrument's current state and its latest
 * reconciliation status.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFinancingWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteFinancingOutstandingService _out;
        public SqliteFinancingWorkbenchService(IAccountingConnectionFactory c,SqliteFinancingOutstandingService o){_c=c;_out=o;}
        /// <summary>
        /// Opens one connection per outstanding row and runs two lookups on it. The status comes
        /// from the newest reconciliation run for the organization, kind and currency dated on or
        /// before asOf. When two runs share a date, the highest id wins, and 'Missing' is used when
        /// there is none. Dates are compared as yyyy-MM-dd through SQLite date().
        /// </summary>
        public IList<FinancingWorkbenchRow> Build(long org,DateTime asOf)
        { var result=new List<FinancingWorkbenchRow>(); foreach(var r in _out.Build(org,asOf).Rows){ string state,rs; using(var conn=_c.Open()){ using(var s=conn.CreateCommand()){ s.CommandText="SELECT state FROM financing_instruments WHERE id=@i;"; s.Parameters.AddWithValue("@i",r.InstrumentId); state=Convert.ToString(s.ExecuteScalar());} using(var s=conn.CreateCommand()){ s.CommandText="SELECT COALESCE((SELECT status FROM financing_reconciliation_runs r WHERE r.organization_id=@o AND r.kind=@k AND r.currency_code=@cur AND date(r.as_of_date_local)<=date(@d) ORDER BY r.as_of_date_local DESC,r.id DESC LIMIT 1),'Missing');"; s.Parameters.AddWithValue("@o",org); s.Parameters.AddWithValue("@k",r.Kind); s.Parameters.AddWithValue("@cur",r.CurrencyCode); s.Parameters.AddWithValue("@d",asOf.ToString("yyyy-MM-dd")); rs=Convert.ToString(s.ExecuteScalar());} } result.Add(new FinancingWorkbenchRow{InstrumentId=r.InstrumentId,Code=r.Code,Name=r.Name,Kind=r.Kind,CurrencyCode=r.CurrencyCode,State=state,PrincipalOutstandingMinor=r.PrincipalOutstandingMinor,InterestOutstandingMinor=r.AccruedInterestOutstandingMinor,DaysToMaturity=r.DaysToMaturity,LatestReconciliationStatus=rs}); } return result; }
    }
}
