/*
 * Checks whether one organization is ready for accrual posting on a given date by testing six
 * account roles and six posting rules, and returns a report with one pass/fail item for each
 * check. Check runs all role checks first, then all rule checks. Each check opens its own
 * connection from the factory and runs a single COUNT query. Dates are passed as yyyy-MM-dd text,
 * so the effective ranges include both their start and end days.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{public sealed class SqliteAccrualReadinessService{private readonly IAccountingConnectionFactory _c;public SqliteAccrualReadinessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}public AccrualReadinessReport Check(long org,DateTime d){var r=new AccrualReadinessReport();foreach(var role in new[]{"PrepaidExpense","AccruedExpenseLiability","DeferredRevenue","AccruedRevenueReceivable","AccrualExpenseRecognition","AccrualRevenueRecognition"})Role(r,org,d,role);foreach(var x in new[]{new[]{"PrepaidExpenseRecognition","PrepaidExpenseRecognitionV1"},new[]{"AccruedExpenseRecognition","AccruedExpenseRecognitionV1"},new[]{"DeferredRevenueRecognition","DeferredRevenueRecognitionV1"},new[]{"AccruedRevenueRecognition","AccruedRevenueRecognitionV1"},new[]{"AccruedExpenseSettlement","AccruedExpenseSettlementV1"},new[]{"AccruedRevenueSettlement","AccruedRevenueSettlementV1"}})Rule(r,d,x[0],x[1]);return r;}
/// <summary>
/// Counts active accounts bound to the role on date d, where a null effective_to means the binding
/// has no end. Only a count of exactly one passes: no binding gives 0, and two overlapping bindings
/// that both cover d give 2, and both fail.
/// </summary>
private void Role(AccrualReadinessReport r,long o,DateTime d,string role){using(var k=_c.Open())using(var c=k.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@o AND b.role_code=@r AND b.effective_from<=@d AND (b.effective_to IS NULL OR b.effective_to>=@d) AND a.is_active=1;";c.Parameters.AddWithValue("@o",o);c.Parameters.AddWithValue("@r",role);c.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));var count=Convert.ToInt64(c.ExecuteScalar());r.Items.Add(new AccrualReadinessItem{Code="ROLE:"+role,Passed=count==1,Message=count==1?"Role binding ready.":"Account role must resolve exactly once."});}}
/// <summary>
/// Counts approved revisions of active rules for the document type whose handler key equals the
/// paired key, such as PrepaidExpenseRecognitionV1. Revisions with a different key are not counted.
/// Only exactly one match passes.
/// </summary>
private void Rule(AccrualReadinessReport r,DateTime d,string type,string key){using(var k=_c.Open())using(var c=k.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM posting_rules p JOIN posting_rule_revisions x ON x.posting_rule_id=p.id WHERE p.document_type=@t AND p.is_active=1 AND x.is_approved=1 AND x.handler_key=@k AND x.effective_from<=@d AND (x.effective_to IS NULL OR x.effective_to>=@d);";c.Parameters.AddWithValue("@t",type);c.Parameters.AddWithValue("@k",key);c.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));var count=Convert.ToInt64(c.ExecuteScalar());r.Items.Add(new AccrualReadinessItem{Code="RULE:"+type,Passed=count==1,Message=count==1?"Posting rule ready.":"Approved posting rule must resolve exactly once."});}}}}
