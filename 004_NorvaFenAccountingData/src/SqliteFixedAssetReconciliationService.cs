/*
 * Compares two sets of totals per fixed asset up to a given date: register totals from movements,
 * and ledger totals from journal lines. The reg CTE sums movement deltas dated on or before that
 * date. The led CTE sums Posted and Reversed journal lines tagged with the asset's FixedAsset
 * dimension value. It counts only lines on accounts bound to the cost or accumulated-depreciation
 * role on the entry date. The two sets are joined on stable UID.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;
public sealed class SqliteFixedAssetReconciliationService
{
 private readonly IAccountingConnectionFactory _c; public SqliteFixedAssetReconciliationService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public IList<FixedAssetReconciliationRow> Reconcile(long organizationId,DateTime throughDate){var rows=new List<FixedAssetReconciliationRow>();using var cn=_c.Open();using var cmd=cn.CreateCommand();cmd.CommandText="WITH reg AS(SELECT a.stable_uid,SUM(COALESCE(m.gross_cost_delta_minor,0)) gross,SUM(COALESCE(m.accumulated_depreciation_delta_minor,0)) acc FROM fixed_assets a LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=a.id AND m.movement_date_local<=@date WHERE a.organization_id=@o GROUP BY a.id,a.stable_uid), led AS(SELECT dv.stable_uid,SUM(CASE WHEN b.role_code='FixedAssetCost' THEN l.debit_minor-l.credit_minor ELSE 0 END) gross,SUM(CASE WHEN b.role_code='FixedAssetAccumulatedDepreciation' THEN l.credit_minor-l.debit_minor ELSE 0 END) acc FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions jd ON jd.journal_entry_line_id=l.id JOIN analytic_dimension_values dv ON dv.id=jd.dimension_value_id JOIN analytic_dimension_types dt ON dt.id=dv.dimension_type_id AND dt.code='FixedAsset' JOIN account_role_bindings b ON b.organization_id=j.organization_id AND b.account_id=l.account_id AND b.role_code IN('FixedAssetCost','FixedAssetAccumulatedDepreciation') AND b.effective_from<=substr(j.entry_date_local,1,10) AND (b.effective_to IS NULL OR b.effective_to>=substr(j.entry_date_local,1,10)) WHERE j.organization_id=@o AND j.entry_date_local<=@through AND j.state IN('Posted','Reversed') GROUP BY dv.stable_uid) SELECT r.stable_uid,r.gross,COALESCE(l.gross,0),r.acc,COALESCE(l.acc,0) FROM reg r LEFT JOIN led l ON l.stable_uid=r.stable_uid ORDER BY r.stable_uid;";cmd.Parameters.AddWithValue("@o",organizationId);cmd.Parameters.AddWithValue("@date",throughDate.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@through",throughDate.ToString("yyyy-MM-dd")+"T23:59:59.999");using var r=cmd.ExecuteReader();while(r.Read())rows.Add(new FixedAssetReconciliationRow{FixedAssetStableUid=r.GetString(0),RegisterGrossMinor=r.GetInt64(1),LedgerGrossMinor=r.GetInt64(2),RegisterAccumulatedMinor=r.GetInt64(3),LedgerAccumulatedMinor=r.GetInt64(4)});return rows;}
}
