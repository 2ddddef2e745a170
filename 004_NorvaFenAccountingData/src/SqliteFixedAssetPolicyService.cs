/*
 * Stores a fixed-asset policy revision already marked as approved. CreateApproved validates the
 * draft and takes its configuration hash from FixedAssetPolicyRevisionPolicy.DemandAndHash. It
 * then inserts the revision with its six account role codes, the hash and an approval stamp, and
 * returns the new row id.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteFixedAssetPolicyService
{
    private readonly IAccountingConnectionFactory _c;
    public SqliteFixedAssetPolicyService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
    /// <summary>
    /// Method and start policy are written as the literals StraightLine and NextMonth, not read
    /// from the draft. Dates go in as yyyy-MM-dd, and a missing EffectiveTo or user id becomes
    /// NULL. One UTC timestamp serves as both the approval time and the creation time. Validation
    /// runs before a connection is opened.
    /// </summary>
    public long CreateApproved(FixedAssetPolicyRevisionDraft x, long? userId, DateTime utcNow) { var sha = FixedAssetPolicyRevisionPolicy.DemandAndHash(x); using var cn=_c.Open(); using var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn); using var cmd=cn.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO fixed_asset_policy_revisions(organization_id,revision_no,effective_from,effective_to,depreciation_method,depreciation_start_policy,capital_investment_role_code,cost_role_code,accumulated_depreciation_role_code,depreciation_expense_role_code,disposal_gain_role_code,disposal_loss_role_code,configuration_sha256,is_approved,approved_at_utc,approved_by_user_id,created_at_utc) VALUES(@o,@r,@f,@t,'StraightLine','NextMonth',@ci,@cost,@ad,@de,@gain,@loss,@sha,1,@now,@u,@now); SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@o",x.OrganizationId); cmd.Parameters.AddWithValue("@r",x.RevisionNo); cmd.Parameters.AddWithValue("@f",x.EffectiveFrom.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@t",x.EffectiveTo.HasValue?x.EffectiveTo.Value.ToString("yyyy-MM-dd"):(object)DBNull.Value); cmd.Parameters.AddWithValue("@ci",x.CapitalInvestmentRoleCode); cmd.Parameters.AddWithValue("@cost",x.CostRoleCode); cmd.Parameters.AddWithValue("@ad",x.AccumulatedDepreciationRoleCode); cmd.Parameters.AddWithValue("@de",x.DepreciationExpenseRoleCode); cmd.Parameters.AddWithValue("@gain",x.DisposalGainRoleCode); cmd.Parameters.AddWithValue("@loss",x.DisposalLossRoleCode); cmd.Parameters.AddWithValue("@sha",sha); cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o")); cmd.Parameters.AddWithValue("@u",userId.HasValue?userId.Value:(object)DBNull.Value); var id=Convert.ToInt64(cmd.ExecuteScalar()); tx.Commit(); return id; }
}
