/*
 * Checks whether an organization has the basics for management allocation: at least one Active
 * driver and at least one Approved rule revision, reported as text problems.
 */
using System;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data;
public sealed class SqliteManagementAllocationReadinessService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteManagementAllocationReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public ManagementAllocationReadinessReport Check(long org)
 {
  var r=new ManagementAllocationReadinessReport();
  using var c=_c.Open();
  // Each check runs on its own command and adds a problem only when its count is zero, so an empty
  // Problems list means both exist.
  using(var d=c.CreateCommand()){d.CommandText="SELECT COUNT(*) FROM management_allocation_drivers WHERE organization_id=@o AND state='Active';";d.Parameters.AddWithValue("@o",org);if(Convert.ToInt64(d.ExecuteScalar())==0)r.Problems.Add("No active management allocation driver.");}
  using(var d=c.CreateCommand()){d.CommandText="SELECT COUNT(*) FROM management_allocation_rule_revisions WHERE organization_id=@o AND state='Approved';";d.Parameters.AddWithValue("@o",org);if(Convert.ToInt64(d.ExecuteScalar())==0)r.Problems.Add("No approved management allocation rule.");}
  return r;
 }
}
