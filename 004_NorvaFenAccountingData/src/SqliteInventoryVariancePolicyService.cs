/*
 * Stores and looks up numbered, fingerprinted revisions of an organization's inventory variance
 * policy in SQLite. ApproveNewRevision opens a transaction, takes the next revision number for the
 * organization, builds the revision through InventoryVariancePolicy.Create, inserts it and
 * commits. Resolve picks the revision in force on a given date and recomputes its fingerprint with
 * InventoryVariancePolicy.Fingerprint before returning it, so a stored row whose fields no longer
 * match its hash is rejected.
 */
using System; using System.Collections.Generic; using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
 public sealed class SqliteInventoryVariancePolicyService
 {
  private readonly IAccountingConnectionFactory _connections;
  public SqliteInventoryVariancePolicyService(IAccountingConnectionFactory connections){_connections=connections??throw new ArgumentNullException(nameof(connections));}
  public InventoryVariancePolicyRevision ApproveNewRevision(long organizationId,DateTime effectiveFrom,string valuationMode,long? userId,DateTime utcNow){
   // The transaction is started before the next revision number is read, so the read and the
   // insert run in the same transaction.
   using(var c=_connections.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
    // Numbering is per organization. Existing revisions 1 and 2 give 3. With no rows, MAX is NULL,
    // COALESCE turns it into 0, and the first revision becomes 1.
    int rev;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT COALESCE(MAX(revision_no),0)+1 FROM inventory_variance_policy_revisions WHERE organization_id=@org;";m.Parameters.AddWithValue("@org",organizationId);rev=Convert.ToInt32(m.ExecuteScalar());}
    var policy=InventoryVariancePolicy.Create(organizationId,rev,effectiveFrom,valuationMode,utcNow,userId);
    // The UID is stored as uppercase D-format text, effective_from as a bare yyyy-MM-dd date, and
    // timestamps in round-trip "o" form. The same userId fills both approver and creator. The
    // trailing last_insert_rowid() in the same command returns the new row id, which is written
    // back to policy.Id.
    using(var i=c.CreateCommand()){i.Transaction=tx;i.CommandText="INSERT INTO inventory_variance_policy_revisions(\nstable_uid,organization_id,revision_no,effective_from,shortage_expense_role_code,\nsurplus_income_role_code,valuation_mode,configuration_sha256,approved_at_utc,\napproved_by_user_id,created_at_utc,created_by_user_id)\nVALUES(@uid,@org,@revision,@effective,@shortage,@surplus,@mode,@sha,@approved,@approvedBy,@created,@createdBy);\nSELECT last_insert_rowid();";i.Parameters.AddWithValue("@uid",policy.StableUid.ToString("D").ToUpperInvariant());i.Parameters.AddWithValue("@org",policy.OrganizationId);i.Parameters.AddWithValue("@revision",policy.RevisionNo);i.Parameters.AddWithValue("@effective",policy.EffectiveFrom.ToString("yyyy-MM-dd"));i.Parameters.AddWithValue("@shortage",policy.ShortageExpenseRoleCode);i.Parameters.AddWithValue("@surplus",policy.SurplusIncomeRoleCode);i.Parameters.AddWithValue("@mode",policy.ValuationMode);i.Parameters.AddWithValue("@sha",policy.ConfigurationSha256);i.Parameters.AddWithValue("@approved",policy.ApprovedAtUtc.ToString("o"));i.Parameters.AddWithValue("@approvedBy",(object?)userId??DBNull.Value);i.Parameters.AddWithValue("@created",utcNow.ToUniversalTime().ToString("o"));i.Parameters.AddWithValue("@createdBy",(object?)userId??DBNull.Value);policy.Id=Convert.ToInt64(i.ExecuteScalar());}
    // Commit runs only after the insert has succeeded. An exception earlier leaves the transaction
    // uncommitted when it is disposed.
    tx.Commit();return policy;}}
  public InventoryVariancePolicyRevision Resolve(long organizationId,DateTime accountingDateLocal){
   using(var c=_connections.Open())using(var cmd=c.CreateCommand()){
    // The yyyy-MM-dd text compares chronologically, so the query keeps revisions effective on or
    // before the date and takes the one with the latest effective_from. When two revisions share
    // that date, the higher revision_no wins. No matching row means the method throws instead of
    // returning null.
    cmd.CommandText="SELECT id,stable_uid,organization_id,revision_no,effective_from,\nshortage_expense_role_code,surplus_income_role_code,valuation_mode,configuration_sha256,\napproved_at_utc,approved_by_user_id\nFROM inventory_variance_policy_revisions\nWHERE organization_id=@org AND effective_from<=@date\nORDER BY effective_from DESC,revision_no DESC LIMIT 1;";cmd.Parameters.AddWithValue("@org",organizationId);cmd.Parameters.AddWithValue("@date",accountingDateLocal.ToString("yyyy-MM-dd"));using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("No approved inventory variance policy is effective for the stocktake date.");
     // EffectiveFrom is marked Unspecified because it is a calendar date. ApprovedAtUtc is parsed
     // and converted to UTC. A NULL approver becomes null.
     var p=new InventoryVariancePolicyRevision{Id=r.GetInt64(0),StableUid=Guid.Parse(r.GetString(1)),OrganizationId=r.GetInt64(2),RevisionNo=r.GetInt32(3),EffectiveFrom=DateTime.SpecifyKind(DateTime.Parse(r.GetString(4)),DateTimeKind.Unspecified),ShortageExpenseRoleCode=r.GetString(5),SurplusIncomeRoleCode=r.GetString(6),ValuationMode=r.GetString(7),ConfigurationSha256=r.GetString(8),ApprovedAtUtc=DateTime.Parse(r.GetString(9)).ToUniversalTime(),ApprovedByUserId=r.IsDBNull(10)?(long?)null:r.GetInt64(10)};
     // The fingerprint is recomputed from the loaded fields and compared without regard to case.
     // Any mismatch throws, so callers never receive a revision whose stored hash disagrees with
     // its contents.
     if(!string.Equals(p.ConfigurationSha256,InventoryVariancePolicy.Fingerprint(p),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Inventory variance policy fingerprint mismatch.");return p;}}}
 }
}
