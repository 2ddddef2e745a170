/*
 * Builds a pass/fail readiness report for posting stocktake variances for one organization on one
 * date. Check opens a single connection and appends one Blocker item for each prerequisite in a
 * fixed order: an Open accounting period, a resolvable variance policy revision, one active
 * account for each of three roles, and one approved posting rule per variance document type whose
 * handler key matches and resolves in the handler registry. A failed check adds a failing item
 * rather than throwing, so the report lists every gap at once.
 */
using System; using System.Data.Common; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
 public sealed class SqliteInventoryVarianceReadinessService
 {
  private readonly IAccountingConnectionFactory _connections; private readonly IPostingRuleHandlerRegistry _handlers;
  public SqliteInventoryVarianceReadinessService(IAccountingConnectionFactory c,IPostingRuleHandlerRegistry h){_connections=c??throw new ArgumentNullException(nameof(c));_handlers=h??throw new ArgumentNullException(nameof(h));}
  /// <summary>
  /// A non-positive organization id or a default date throws before any query runs.
  /// </summary>
  public InventoryVarianceReadinessReport Check(long organizationId,DateTime date){if(organizationId<=0||date==default)throw new InvalidOperationException("Organization/date is required.");var r=new InventoryVarianceReadinessReport();
   // Passes only when exactly one Open period row exists for the date's year and month.
   using(var c=_connections.Open()){Add(r,"OPEN_PERIOD",Scalar(c,"SELECT COUNT(*) FROM accounting_periods WHERE organization_id=@org AND year=@year AND month=@month AND status='Open';",organizationId,date)==1,"Accounting period is Open.","Accounting period is not Open.");
    // LIMIT 1 inside the subquery caps the count at 1. It uses the same selection order as the
    // policy lookup, so 1 means some revision is effective on or before the date.
    Add(r,"VARIANCE_POLICY",Scalar(c,"SELECT COUNT(*) FROM (SELECT id FROM inventory_variance_policy_revisions WHERE organization_id=@org AND effective_from<=@date ORDER BY effective_from DESC,revision_no DESC LIMIT 1);",organizationId,date)==1,"Latest approved variance policy revision resolves.","Effective inventory variance policy is missing.");
    CheckRole(c,r,organizationId,date,"RetailInventory");CheckRole(c,r,organizationId,date,"InventoryShortageExpense");CheckRole(c,r,organizationId,date,"InventorySurplusIncome");
    CheckRule(c,r,date,"StocktakeShortage","StocktakeShortageV1");CheckRule(c,r,date,"StocktakeSurplus","StocktakeSurplusV1");}
   return r;}
  /// <summary>
  /// All approved revisions of active rules for the document type that cover the date are read. The
  /// check passes only if there is exactly one and its handler_key equals the expected key. Two
  /// covering revisions fail even when the newest one is correct. The registry must then return a
  /// non-null handler, and any exception from Resolve counts as a failure.
  /// </summary>
  private void CheckRule(SqliteConnection c,InventoryVarianceReadinessReport r,DateTime date,string type,string expectedHandler){using(var m=c.CreateCommand()){m.CommandText="SELECT pr.handler_key FROM posting_rule_revisions pr JOIN posting_rules p ON p.id=pr.posting_rule_id WHERE p.document_type=@type AND p.is_active=1 AND pr.is_approved=1 AND pr.effective_from<=@date AND (pr.effective_to IS NULL OR pr.effective_to>=@date) ORDER BY pr.revision_no DESC;";m.Parameters.AddWithValue("@type",type);m.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));string? handler=null;int count=0;using(var x=m.ExecuteReader()){while(x.Read()){count++;if(count==1)handler=x.GetString(0);}}bool pass=count==1&&handler==expectedHandler;if(pass){try{pass=_handlers.Resolve(handler!)!=null;}catch{pass=false;}}Add(r,"RULE_"+type.ToUpperInvariant(),pass,expectedHandler+" posting rule/handler is ready.",type+" requires exactly one approved "+expectedHandler+" rule and registered handler.");}}
  /// <summary>
  /// effective_to is inclusive and NULL means open-ended. Zero bindings, or two or more active ones
  /// on the date, fail the check.
  /// </summary>
  private static void CheckRole(SqliteConnection c,InventoryVarianceReadinessReport r,long org,DateTime date,string role){using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@org AND b.role_code=@role AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) AND a.is_active=1;";m.Parameters.AddWithValue("@org",org);m.Parameters.AddWithValue("@role",role);m.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));long count=Convert.ToInt64(m.ExecuteScalar());Add(r,"ROLE_"+role.ToUpperInvariant(),count==1,"One active "+role+" account binding resolves.",role+" must resolve to exactly one active account.");}}
  /// <summary>
  /// All four parameters are bound for every query. Each SQL text uses only the ones it names.
  /// </summary>
  private static long Scalar(SqliteConnection c,string sql,long org,DateTime date){using(var m=c.CreateCommand()){m.CommandText=sql;m.Parameters.AddWithValue("@org",org);m.Parameters.AddWithValue("@year",date.Year);m.Parameters.AddWithValue("@month",date.Month);m.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));return Convert.ToInt64(m.ExecuteScalar());}}
  /// <summary>
  /// Every item is recorded as a Blocker. The message is chosen by the pass flag.
  /// </summary>
  private static void Add(InventoryVarianceReadinessReport r,string code,bool pass,string ok,string fail){r.Items.Add(new InventoryVarianceReadinessItem{Code=code,Severity="Blocker",Pass=pass,Message=pass?ok:fail});}
 }
}
