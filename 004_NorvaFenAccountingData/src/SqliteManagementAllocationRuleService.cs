/*
 * Manages allocation rule revisions. CreateRevision validates a draft and inserts it as a numbered
 * Draft, AddTarget attaches target dimension values, and Approve moves a Draft to Approved.
 * Approve requires at least one target row, so AddTarget has to be called between the other two.
 * Revisions are keyed by organization and normalized rule code.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationRuleService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationRuleService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public long CreateRevision(ManagementAllocationRuleDraft x,long? user,DateTime utc)
 {
  ManagementAllocationRulePolicy.Demand(x);
  using var c=_c.Open();using var t=SqliteAccountingConnectionFactory.BeginImmediate(c);
  // Revision numbers run per organization and rule code: the first is 1, and with revisions 1 and
  // 2 present the next is 3. The number is read inside the same transaction as the insert that
  // uses it.
  long rev;using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT COALESCE(MAX(revision_no),0)+1 FROM management_allocation_rule_revisions WHERE organization_id=@o AND rule_code=@c;";q.Parameters.AddWithValue("@o",x.OrganizationId);q.Parameters.AddWithValue("@c",ManagementAllocationPolicy.Code(x.RuleCode));rev=Convert.ToInt64(q.ExecuteScalar());}
  // The INSERT selects from the driver table, so a row is written only when the driver id belongs
  // to the same organization, and the target dimension type is copied from that driver. The
  // trailing SELECT returns the new row id when exactly one row changed, else 0.
  using var cmd=c.CreateCommand();cmd.Transaction=t;cmd.CommandText=@"INSERT INTO management_allocation_rule_revisions(stable_uid,organization_id,rule_code,revision_no,name,source_account_id,currency_code,target_dimension_type_id,driver_id,effective_from,effective_to,state,created_at_utc,created_by_user_id) SELECT @u,@o,@c,@r,@n,@a,@cur,d.target_dimension_type_id,@d,@f,@t,'Draft',@now,@by FROM management_allocation_drivers d WHERE d.id=@d AND d.organization_id=@o;SELECT CASE WHEN changes()=1 THEN last_insert_rowid() ELSE 0 END;";
  // Effective dates are stored as date-only strings with the time dropped. A missing EffectiveTo
  // is stored as NULL, which the effective-range queries treat as open-ended. An id of 0 means the
  // driver lookup matched nothing; the method then throws before committing.
  cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",x.OrganizationId);cmd.Parameters.AddWithValue("@c",ManagementAllocationPolicy.Code(x.RuleCode));cmd.Parameters.AddWithValue("@r",rev);cmd.Parameters.AddWithValue("@n",x.Name.Trim());cmd.Parameters.AddWithValue("@a",x.SourceAccountId);cmd.Parameters.AddWithValue("@cur",ManagementAllocationPolicy.Currency(x.CurrencyCode));cmd.Parameters.AddWithValue("@d",x.DriverId);cmd.Parameters.AddWithValue("@f",x.EffectiveFrom.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@t",x.EffectiveTo.HasValue?x.EffectiveTo.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);var id=Convert.ToInt64(cmd.ExecuteScalar());if(id<=0)throw new InvalidOperationException("Allocation driver not found.");t.Commit();return id;
 }
 public void AddTarget(long revision,long dimensionValue,int sequence)
 {
  // Zero or negative ids or sequence numbers fail before any database work. The insert runs
  // without a transaction and does not look at the revision's state.
  if(revision<=0||dimensionValue<=0||sequence<=0)throw new InvalidOperationException("Allocation target invalid.");
  using var c=_c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO management_allocation_rule_targets(rule_revision_id,sequence_no,target_dimension_value_id)VALUES(@r,@s,@v);";cmd.Parameters.AddWithValue("@r",revision);cmd.Parameters.AddWithValue("@s",sequence);cmd.Parameters.AddWithValue("@v",dimensionValue);cmd.ExecuteNonQuery();
 }
 public void Approve(long revision,long? user,DateTime utc)
 {
  // Only a Draft with at least one target is updated, and only when no other Approved revision
  // with the same organization and rule code has an overlapping range. A NULL end counts as
  // '9999-12-31'. Ranges overlap when each starts on or before the other ends, so a revision
  // ending on the 10th conflicts with one starting on the 10th. Any result other than one changed
  // row throws.
  using var c=_c.Open();using var t=SqliteAccountingConnectionFactory.BeginImmediate(c);using var cmd=c.CreateCommand();cmd.Transaction=t;cmd.CommandText=@"UPDATE management_allocation_rule_revisions SET state='Approved',approved_at_utc=@n,approved_by_user_id=@by WHERE id=@i AND state='Draft' AND EXISTS(SELECT 1 FROM management_allocation_rule_targets t WHERE t.rule_revision_id=id) AND NOT EXISTS(SELECT 1 FROM management_allocation_rule_revisions x WHERE x.organization_id=management_allocation_rule_revisions.organization_id AND x.rule_code=management_allocation_rule_revisions.rule_code AND x.id<>management_allocation_rule_revisions.id AND x.state='Approved' AND date(x.effective_from)<=COALESCE(date(management_allocation_rule_revisions.effective_to),'9999-12-31') AND date(management_allocation_rule_revisions.effective_from)<=COALESCE(date(x.effective_to),'9999-12-31'));";cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);cmd.Parameters.AddWithValue("@i",revision);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Allocation rule is not approvable or overlaps an approved revision.");t.Commit();
 }
}
