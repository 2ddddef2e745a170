/*
 * Registers a new fixed asset, and a matching analytic dimension value, in one transaction. Create
 * validates the draft through FixedAssetPolicy. It inserts the asset with status Draft and fixed
 * StraightLine and NextMonth settings. It then adds a dimension value of the FixedAsset type that
 * carries the same upper-cased stable UID, which is the key the reconciliation query uses to tie
 * journal lines to the asset.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;
public sealed class SqliteFixedAssetMasterService
{
    private readonly IAccountingConnectionFactory _c;
    public SqliteFixedAssetMasterService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
    public long Create(FixedAssetDraft x, DateTime utcNow)
    {
        FixedAssetPolicy.DemandValid(x);
        using var cn=_c.Open(); using var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn);
        // Text fields are trimmed, and the UID and currency are upper-cased. Missing category,
        // location and useful life become NULL, and so does a blank memo. last_insert_rowid in the
        // same batch returns the new asset id.
        long id; using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO fixed_assets(stable_uid,organization_id,inventory_number,name,category_id,location_id,status,currency_code,acquisition_cost_minor,residual_value_minor,useful_life_months,depreciation_method,depreciation_start_policy,memo,created_at_utc,updated_at_utc) VALUES(@uid,@o,@no,@name,@cat,@loc,'Draft',@cur,@cost,@res,@life,'StraightLine','NextMonth',@memo,@now,@now);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",x.StableUid.ToUpperInvariant());cmd.Parameters.AddWithValue("@o",x.OrganizationId);cmd.Parameters.AddWithValue("@no",x.InventoryNumber.Trim());cmd.Parameters.AddWithValue("@name",x.Name.Trim());cmd.Parameters.AddWithValue("@cat",x.CategoryId.HasValue?x.CategoryId.Value:(object)DBNull.Value);cmd.Parameters.AddWithValue("@loc",x.LocationId.HasValue?x.LocationId.Value:(object)DBNull.Value);cmd.Parameters.AddWithValue("@cur",x.CurrencyCode.Trim().ToUpperInvariant());cmd.Parameters.AddWithValue("@cost",x.AcquisitionCostMinor);cmd.Parameters.AddWithValue("@res",x.ResidualValueMinor);cmd.Parameters.AddWithValue("@life",x.UsefulLifeMonths.HasValue?x.UsefulLifeMonths.Value:(object)DBNull.Value);cmd.Parameters.AddWithValue("@memo",string.IsNullOrWhiteSpace(x.Memo)?(object)DBNull.Value:x.Memo.Trim());cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));id=Convert.ToInt64(cmd.ExecuteScalar());}
        // One row is inserted per dimension type coded FixedAsset, so any count other than 1
        // throws, and Commit is never reached. The display name joins inventory number and name,
        // e.g. "INV-7 — Lathe".
        using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,is_active) SELECT id,@uid,@name,1 FROM analytic_dimension_types WHERE code='FixedAsset';";cmd.Parameters.AddWithValue("@uid",x.StableUid.ToUpperInvariant());cmd.Parameters.AddWithValue("@name",x.InventoryNumber.Trim()+" — "+x.Name.Trim());if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("FixedAsset dimension type is missing.");}
        tx.Commit(); return id;
    }
}
