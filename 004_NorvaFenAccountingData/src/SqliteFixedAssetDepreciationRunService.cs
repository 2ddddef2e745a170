/*
 * Prepares a monthly straight-line depreciation run for an organization inside one immediate
 * transaction. Prepare checks that the accounting period is open and that exactly one approved
 * policy revision covers the first day of the month. It then inserts the run header in Prepared
 * state. Next it reads each eligible asset's register balances as of the month start and writes
 * one numbered line per asset with a positive charge. Nothing persists if any step throws, since
 * the commit comes last.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFixedAssetDepreciationRunService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFixedAssetDepreciationRunService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        public long Prepare(long organizationId,int year,int month,long? userId,DateTime utcNow)
        {
            // Rejects organization ids below 1, years before 2000 and months outside 1 to 12
            // before any database work.
            if(organizationId<=0||year<2000||month<1||month>12)throw new ArgumentOutOfRangeException();
            using(var conn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(conn)){
                DemandOpen(conn,tx,organizationId,year,month);
                long policy=ResolvePolicy(conn,tx,organizationId,new DateTime(year,month,1));
                // The stable uid is a new upper-cased GUID in D format. last_insert_rowid() in the
                // same batch returns the new run id.
                long run;using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO fixed_asset_depreciation_runs(stable_uid,organization_id,year,month,policy_revision_id,state,prepared_at_utc,created_by_user_id) VALUES(@uid,@o,@y,@m,@p,'Prepared',@now,@u);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@o",organizationId);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);c.Parameters.AddWithValue("@p",policy);c.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@u",userId.HasValue?(object)userId.Value:DBNull.Value);run=Convert.ToInt64(c.ExecuteScalar());}
                // Gross cost and accumulated depreciation are sums of movements dated before the
                // first of the target month, compared as yyyy-MM-dd text, so movements inside the
                // month are excluded. Assets with non-positive gross, or whose calculated charge
                // is not positive, get no line. Line numbers advance only for written lines, so
                // they run consecutively from 1 in inventory-number order.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT a.id,a.stable_uid,a.acquisition_cost_minor,a.residual_value_minor,a.useful_life_months,a.commissioning_date_local,COALESCE((SELECT SUM(m.accumulated_depreciation_delta_minor) FROM fixed_asset_movements m WHERE m.fixed_asset_id=a.id AND m.movement_date_local<@period),0),COALESCE((SELECT SUM(m.gross_cost_delta_minor) FROM fixed_asset_movements m WHERE m.fixed_asset_id=a.id AND m.movement_date_local<@period),0) FROM fixed_assets a WHERE a.organization_id=@o AND a.status IN('Active','Suspended') AND a.commissioning_date_local IS NOT NULL AND a.useful_life_months IS NOT NULL ORDER BY a.inventory_number,a.id;";c.Parameters.AddWithValue("@o",organizationId);c.Parameters.AddWithValue("@period",new DateTime(year,month,1).ToString("yyyy-MM-dd"));using(var r=c.ExecuteReader()){int line=0;while(r.Read()){long gross=r.GetInt64(7);if(gross<=0)continue;var basis=new FixedAssetDepreciationBasis{GrossCostMinor=gross,ResidualValueMinor=r.GetInt64(3),AccumulatedBeforeMinor=r.GetInt64(6),UsefulLifeMonths=r.GetInt32(4),CommissioningDateLocal=DateTime.Parse(r.GetString(5)),TargetYear=year,TargetMonth=month};long amt=StraightLineNextMonthDepreciation.Calculate(basis);if(amt<=0)continue;line++;InsertLine(conn,tx,run,r.GetInt64(0),line,basis,amt,r.GetString(1),utcNow);}}}
                tx.Commit();return run;
            }
        }
        private static void InsertLine(SqliteConnection c,SqliteTransaction tx,long run,long asset,int no,FixedAssetDepreciationBasis b,long amount,string uid,DateTime now)
        {
            // The fingerprint joins the asset uid and each basis input with '|' and hashes the
            // UTF-8 bytes with SHA-256, stored as 64 upper-case hex characters. The month is not
            // zero-padded, so March 2024 appears as 2024-3. The commissioning date is not part of
            // the string.
            string basis=uid+"|"+b.GrossCostMinor+"|"+b.ResidualValueMinor+"|"+b.AccumulatedBeforeMinor+"|"+b.UsefulLifeMonths+"|"+b.TargetYear+"-"+b.TargetMonth+"|"+amount;string sha;using(var h=SHA256.Create())sha=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(basis))).Replace("-","");
            using(var x=c.CreateCommand()){x.Transaction=tx;x.CommandText="INSERT INTO fixed_asset_depreciation_run_lines(run_id,fixed_asset_id,line_no,gross_cost_minor,residual_value_minor,accumulated_before_minor,useful_life_months,depreciation_minor,basis_sha256,created_at_utc) VALUES(@r,@a,@n,@g,@res,@acc,@life,@d,@sha,@now);";x.Parameters.AddWithValue("@r",run);x.Parameters.AddWithValue("@a",asset);x.Parameters.AddWithValue("@n",no);x.Parameters.AddWithValue("@g",b.GrossCostMinor);x.Parameters.AddWithValue("@res",b.ResidualValueMinor);x.Parameters.AddWithValue("@acc",b.AccumulatedBeforeMinor);x.Parameters.AddWithValue("@life",b.UsefulLifeMonths);x.Parameters.AddWithValue("@d",amount);x.Parameters.AddWithValue("@sha",sha);x.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));x.ExecuteNonQuery();}
        }
        /// <summary>
        /// Hands the period status to AccountingPeriodPolicy.DemandOpen; when no period row exists,
        /// Convert.ToString turns the null scalar into an empty string.
        /// </summary>
        private static void DemandOpen(SqliteConnection c,SqliteTransaction tx,long o,int y,int m){using(var x=c.CreateCommand()){x.Transaction=tx;x.CommandText="SELECT status FROM accounting_periods WHERE organization_id=@o AND year=@y AND month=@m;";x.Parameters.AddWithValue("@o",o);x.Parameters.AddWithValue("@y",y);x.Parameters.AddWithValue("@m",m);AccountingPeriodPolicy.DemandOpen(Convert.ToString(x.ExecuteScalar()));}}
        /// <summary>
        /// Reading at most two rows is enough to tell none, one or overlapping revisions apart. A
        /// second match means more than one approved revision covers the date, and the method
        /// throws rather than choosing one.
        /// </summary>
        private static long ResolvePolicy(SqliteConnection c,SqliteTransaction tx,long o,DateTime date){using(var x=c.CreateCommand()){x.Transaction=tx;x.CommandText="SELECT id FROM fixed_asset_policy_revisions WHERE organization_id=@o AND is_approved=1 AND effective_from<=@d AND (effective_to IS NULL OR effective_to>=@d) ORDER BY effective_from DESC,revision_no DESC LIMIT 2;";x.Parameters.AddWithValue("@o",o);x.Parameters.AddWithValue("@d",date.ToString("yyyy-MM-dd"));using(var r=x.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Approved FixedAsset policy is required.");long id=r.GetInt64(0);if(r.Read())throw new InvalidOperationException("Overlapping FixedAsset policies detected.");return id;}}}
    }
}
