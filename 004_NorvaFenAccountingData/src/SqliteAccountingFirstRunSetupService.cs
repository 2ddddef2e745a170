/*
 * Checks whether an accounting organization is ready for daily work and can store the outcome.
 * Assess opens a connection, runs count queries for the organization, its open period, core
 * account roles and posting rules, cash and bank accounts and an optional integration mapping,
 * then checks opening balances on a second connection. Each check becomes a step through Add or
 * AddSkipped, and the steps together set CanStartDailyWork. Record reruns Assess and writes one
 * run row plus one row per step inside a single immediate transaction.
 */
using System;

using Microsoft.Data.Sqlite;

using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingFirstRunSetupService
    {
        /// <summary>
        /// Source of SQLite connections; every query here opens its own connection through it and
        /// disposes it when done.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingFirstRunSetupService(IAccountingConnectionFactory c) => _connections = c ?? throw new ArgumentNullException(nameof(c));

        /// <summary>
        /// Always returns the same step codes in the same order: ORGANIZATION, then PERIOD,
        /// POSTING, CASH, BANK, NORVAFEN (evaluated or skipped), then OPENING.
        /// </summary>
        public AccountingFirstRunReport Assess(AccountingFirstRunRequest req)
        {
            // A missing request or an unset (default) accounting date is rejected before any
            // database work.
            if (req == null) throw new ArgumentNullException(nameof(req));
            if (req.AccountingDateLocal == default) throw new InvalidOperationException("Setup accounting date is required.");
            var r = new AccountingFirstRunReport();
            // This connection covers the organization-dependent checks only; the opening-balance
            // check below runs after it is disposed.
            using (var c = _connections.Open())
            {
                // With a null OrganizationId the lifted comparison `> 0` is false, so the query is
                // skipped and hasOrg is false. The organization must match exactly one active row.
                bool hasOrg = req.OrganizationId > 0 && Count(c,"SELECT COUNT(*) FROM organizations WHERE id=@id AND is_active=1;","@id",req.OrganizationId.Value)==1;
                Add(r,"ORGANIZATION","Організація / ФОП","Required",hasOrg,"Активна організація створена.","Створіть активну організацію / ФОП.");
                // Dependent steps are still listed as Skipped so the report keeps its full shape.
                // BANK and NORVAFEN take their severity from the request flags, just as they do
                // when evaluated.
                if(!hasOrg){ AddSkipped(r,"PERIOD","Відкритий період","Required","Спочатку потрібна організація.");AddSkipped(r,"POSTING","Базові правила проводок","Required","Спочатку потрібна організація.");AddSkipped(r,"CASH","Каса","Required","Спочатку потрібна організація.");AddSkipped(r,"BANK","Банк",req.RequireBankAccount?"Required":"Optional","Спочатку потрібна організація.");AddSkipped(r,"NORVAFEN","Зв'язок з NorvaFen",req.UseNorvafenIntegration?"Required":"Optional","Спочатку потрібна організація."); }
                else
                {
                // The kind is reset to Unspecified so the date's own calendar fields are used
                // unchanged; only its Year and Month feed the period query.
                long org=req.OrganizationId.Value; var date=DateTime.SpecifyKind(req.AccountingDateLocal,DateTimeKind.Unspecified);
                // Passes only when exactly one Open period row exists for that organization, year
                // and month; a date in month 3 looks up month=3 of the same year.
                bool period=CountInPeriod(c,"SELECT COUNT(*) FROM accounting_periods WHERE organization_id=@org AND year=@year AND month=@month AND status='Open';",org,date.Year,date.Month)==1;
                Add(r,"PERIOD","Відкритий період","Required",period,"Період відкритий.","Створіть/відкрийте бухгалтерський період.");
                // Roles are checked first and the && skips the rule queries when any role is
                // missing. The rule check is not narrowed by organization.
                bool posting=HasCoreRoles(c,org,date)&&HasCoreRules(c,date);
                Add(r,"POSTING","Базові правила проводок","Required",posting,"Ролі рахунків і базові правила готові.","Налаштуйте ролі рахунків та approved posting rules.");
                // Cash and bank pass with at least one active account, unlike the other checks,
                // which need exactly one match.
                bool cash=Count(c,"SELECT COUNT(*) FROM cash_accounts WHERE organization_id=@id AND is_active=1;","@id",org)>0;
                Add(r,"CASH","Каса","Required",cash,"Каса налаштована.","Створіть хоча б одну активну касу.");
                bool bank=Count(c,"SELECT COUNT(*) FROM bank_accounts WHERE organization_id=@id AND is_active=1;","@id",org)>0;
                // A missing bank still records Fail even when the request does not require one;
                // only the severity differs, and that severity is what RequiredPassed later
                // receives.
                Add(r,"BANK","Банк",req.RequireBankAccount?"Required":"Optional",bank,bank?"Банківський рахунок налаштований.":"Банк можна додати пізніше.","Додайте банківський рахунок.");
                if(req.UseNorvafenIntegration)
                {
                    // The mapping is queried only when a connection id and a non-blank source key
                    // are both given; otherwise the step fails without a query.
                    bool map = req.IntegrationConnectionId.HasValue && !string.IsNullOrWhiteSpace(req.SourceOrganizationKey) && CountMap(c,req.IntegrationConnectionId.Value,req.SourceOrganizationKey,org,date)==1;
                    Add(r,"NORVAFEN","Зв'язок з NorvaFen","Required",map,"NorvaFen прив'язаний до організації.","Налаштуйте connection та Organization/FOP mapping.");
                }
                else AddSkipped(r,"NORVAFEN","Зв'язок з NorvaFen","Optional","Робота без NorvaFen обрана свідомо.");
                }
            }

            // Passes on an explicit confirmation, or, when an organization id is present, on at
            // least one Applied batch. This runs even when the organization check failed.
            bool opening = req.OpeningBalanceConfirmed || (req.OrganizationId is long orgValue && HasAppliedOpening(orgValue));
            Add(r,"OPENING","Початкові залишки","Required",opening,req.OpeningBalanceConfirmed?"Нульові початкові залишки підтверджено.":"Пакет початкових залишків повністю проведено.","Підтвердьте нульові залишки або завершіть пакет у майстрі «Початкові залишки».");
            // The overall verdict is derived only from the collected steps, so every step must be
            // added before this line.
            r.CanStartDailyWork=AccountingFirstRunPolicy.RequiredPassed(r.Steps);
            return r;
        }

        /// <summary>
        /// Returns the row id of the new setup run. The assessment runs first on its own
        /// connections, then the run and its step rows are inserted in one transaction.
        /// </summary>
        public long Record(AccountingFirstRunRequest req,long? user,DateTime now)
        {
            var report=Assess(req);
            using(var c=_connections.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Each run gets a fresh upper-case GUID in the hyphenated D format as its stable
                // identifier.
                var uid=Guid.NewGuid().ToString("D").ToUpperInvariant(); long id;
                using(var cmd=c.CreateCommand()){
                    cmd.Transaction=tx;cmd.CommandText="INSERT INTO accounting_setup_runs(stable_uid,organization_id,accounting_date_local,use_norvafen_integration,require_bank_account,opening_balance_confirmed,result,created_at_utc,created_by_user_id) VALUES(@uid,@org,@date,@norvafen,@bank,@opening,@result,@now,@user);SELECT last_insert_rowid();";
                    // The accounting date is stored with millisecond precision and no offset; the
                    // creation time is converted to UTC in round-trip format. A missing
                    // organization or user is written as DBNull.
                    cmd.Parameters.AddWithValue("@uid",uid);cmd.Parameters.AddWithValue("@org",(object)req.OrganizationId??DBNull.Value);cmd.Parameters.AddWithValue("@date",DateTime.SpecifyKind(req.AccountingDateLocal,DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff"));cmd.Parameters.AddWithValue("@norvafen",req.UseNorvafenIntegration?1:0);cmd.Parameters.AddWithValue("@bank",req.RequireBankAccount?1:0);cmd.Parameters.AddWithValue("@opening",req.OpeningBalanceConfirmed?1:0);cmd.Parameters.AddWithValue("@result",report.CanStartDailyWork?"Ready":"Blocked");cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@user",(object)user??DBNull.Value);
                    // The trailing SELECT last_insert_rowid() in the same command returns the id
                    // of the row just inserted, which the step rows reference.
                    id=Convert.ToInt64(cmd.ExecuteScalar());
                }
                // One row per step, in the report's order, all stamped with the same creation
                // time.
                foreach(var step in report.Steps) using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accounting_setup_check_items(run_id,step_code,severity,result,message,created_at_utc) VALUES(@run,@code,@severity,@result,@message,@now);";cmd.Parameters.AddWithValue("@run",id);cmd.Parameters.AddWithValue("@code",step.Code);cmd.Parameters.AddWithValue("@severity",step.Severity);cmd.Parameters.AddWithValue("@result",step.Result);cmd.Parameters.AddWithValue("@message",step.Message);cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.ExecuteNonQuery();}
                // If any insert throws, the transaction is disposed without Commit, so no partial
                // run remains.
                tx.Commit();return id;
            }
        }
        /// <summary>
        /// Each of the six roles must have exactly one binding to an active account that is
        /// effective on the date, compared as yyyy-MM-dd text with an inclusive end. The first role
        /// without exactly one match returns false.
        /// </summary>
        private static bool HasCoreRoles(SqliteConnection c,long org,DateTime date){string[] roles={"RetailCash","RetailRevenue","RetailInventory","CostOfGoodsSold","SupplierPayable","CustomerReceivable"};var d=date.ToString("yyyy-MM-dd");foreach(var role in roles){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id WHERE b.organization_id=@org AND b.role_code=@role AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) AND a.is_active=1;";cmd.Parameters.AddWithValue("@org",org);cmd.Parameters.AddWithValue("@role",role);cmd.Parameters.AddWithValue("@date",d);if(Convert.ToInt64(cmd.ExecuteScalar())!=1)return false;}}return true;}
        /// <summary>
        /// Each of the six document types must have exactly one approved revision of an active rule
        /// that is effective on the date. Two overlapping approved revisions fail the check just
        /// like none.
        /// </summary>
        private static bool HasCoreRules(SqliteConnection c,DateTime date){string[] types={"RetailSale","CustomerReturn","GoodsReceipt","SupplierPayment","OpeningBalance","ManualOperation"};var d=date.ToString("yyyy-MM-dd");foreach(var t in types){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM posting_rules p JOIN posting_rule_revisions r ON r.posting_rule_id=p.id WHERE p.document_type=@type AND p.is_active=1 AND r.is_approved=1 AND r.effective_from<=@date AND (r.effective_to IS NULL OR r.effective_to>=@date);";cmd.Parameters.AddWithValue("@type",t);cmd.Parameters.AddWithValue("@date",d);if(Convert.ToInt64(cmd.ExecuteScalar())!=1)return false;}}return true;}
        /// <summary>
        /// Runs a COUNT query that takes a single integer parameter and returns the count as a
        /// long.
        /// </summary>
        private static long Count(SqliteConnection c,string sql,string p,long v){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.Parameters.AddWithValue(p,v);return Convert.ToInt64(cmd.ExecuteScalar());}}
        /// <summary>
        /// Opens its own connection because the assessment's main connection is already closed when
        /// this is called.
        /// </summary>
        private bool HasAppliedOpening(long org) { using(var c=_connections.Open()){ return Count(c,"SELECT COUNT(*) FROM opening_balance_batches WHERE organization_id=@id AND status='Applied';","@id",org)>0; } }
        private static long CountInPeriod(SqliteConnection c,string sql,long org,int year,int month){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.Parameters.AddWithValue("@org",org);cmd.Parameters.AddWithValue("@year",year);cmd.Parameters.AddWithValue("@month",month);return Convert.ToInt64(cmd.ExecuteScalar());}}
        /// <summary>
        /// The source key is trimmed before matching; the mapping must be active and effective on
        /// the date, with an inclusive end.
        /// </summary>
        private static long CountMap(SqliteConnection c,long connection,string key,long org,DateTime date){using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM integration_organization_map WHERE connection_id=@c AND source_organization_key=@k AND organization_id=@org AND is_active=1 AND effective_from<=@d AND (effective_to IS NULL OR effective_to>=@d);";cmd.Parameters.AddWithValue("@c",connection);cmd.Parameters.AddWithValue("@k",key.Trim());cmd.Parameters.AddWithValue("@org",org);cmd.Parameters.AddWithValue("@d",date.ToString("yyyy-MM-dd"));return Convert.ToInt64(cmd.ExecuteScalar());}}
        /// <summary>
        /// Pass or Fail is decided only by the flag; the message is picked the same way from the
        /// two texts.
        /// </summary>
        private static void Add(AccountingFirstRunReport r,string code,string title,string sev,bool pass,string yes,string no){r.Steps.Add(new AccountingFirstRunStep{Code=code,Title=title,Severity=sev,Result=pass?"Pass":"Fail",Message=pass?yes:no});}
        private static void AddSkipped(AccountingFirstRunReport r,string code,string title,string sev,string msg){r.Steps.Add(new AccountingFirstRunStep{Code=code,Title=title,Severity=sev,Result="Skipped",Message=msg});}
    }
}
