/*
 * Runs four independent register consistency checks for an organization and returns them as a
 * report of Blocker issues. Each check is a single COUNT query on its own connection. Every check
 * is added to the report even when its count is 0, so callers must read Count to know whether an
 * issue applies.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFixedAssetHealthService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFixedAssetHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        public FixedAssetHealthReport Check(long organizationId)
        {
            var r=new FixedAssetHealthReport();
            // Counts Posted or Reversed fixed-asset documents of the listed types that have no
            // evidence row with is_fixed_asset_bearing=1.
            Add(r,"FA_EVIDENCE","Blocker",Count("SELECT COUNT(*) FROM accounting_documents d WHERE d.organization_id=@o AND d.status IN('Posted','Reversed') AND d.document_type IN('FixedAssetAcquisition','FixedAssetCommissioning','FixedAssetDepreciation','FixedAssetOpeningBalance','FixedAssetImprovement','FixedAssetDisposal') AND NOT EXISTS(SELECT 1 FROM fixed_asset_application_evidence e WHERE e.accounting_document_id=d.id AND e.is_fixed_asset_bearing=1);",organizationId),"FixedAsset accounting document lacks immutable application evidence.");
            // The LEFT JOIN keeps assets without movements; their sums come out 0 and pass. An
            // asset fails when net gross or accumulated is negative, or accumulated exceeds gross,
            // for example gross 1000 with accumulated 1200.
            Add(r,"FA_BALANCE","Blocker",Count("SELECT COUNT(*) FROM (SELECT a.id,SUM(COALESCE(m.gross_cost_delta_minor,0)) g,SUM(COALESCE(m.accumulated_depreciation_delta_minor,0)) acc FROM fixed_assets a LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=a.id WHERE a.organization_id=@o GROUP BY a.id HAVING g<0 OR acc<0 OR acc>g);",organizationId),"FixedAsset register contains impossible gross/accumulated balances.");
            // Counts runs left in the states that Apply sets while working or after a failure.
            Add(r,"FA_RUN","Blocker",Count("SELECT COUNT(*) FROM fixed_asset_depreciation_runs WHERE organization_id=@o AND state IN('Applying','PartiallyApplied','NeedsReview');",organizationId),"FixedAsset depreciation run needs completion/review.");
            // A disposed asset must net to zero on both gross cost and accumulated depreciation;
            // any remainder counts.
            Add(r,"FA_DISPOSED_BALANCE","Blocker",Count("SELECT COUNT(*) FROM (SELECT a.id,SUM(COALESCE(m.gross_cost_delta_minor,0)) g,SUM(COALESCE(m.accumulated_depreciation_delta_minor,0)) acc FROM fixed_assets a LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=a.id WHERE a.organization_id=@o AND a.status='Disposed' GROUP BY a.id HAVING g<>0 OR acc<>0);",organizationId),"Disposed FixedAsset retains non-zero register balance.");
            return r;
        }
        private long Count(string sql,long o){using(var c=_c.Open())using(var x=c.CreateCommand()){x.CommandText=sql;x.Parameters.AddWithValue("@o",o);return Convert.ToInt64(x.ExecuteScalar());}}
        private static void Add(FixedAssetHealthReport r,string c,string s,long n,string m){r.Issues.Add(new FixedAssetHealthIssue{Code=c,Severity=s,Count=n,Message=m});}
    }
}
