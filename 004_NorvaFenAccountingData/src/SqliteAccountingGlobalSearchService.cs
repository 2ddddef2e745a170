/*
 * Runs one text query across organizations, counterparties, accounting documents, accounts and
 * cash and bank accounts, and returns a single merged result list. Search validates and clamps the
 * request, builds escaped LIKE patterns, and calls each Add* method on one shared connection; each
 * method appends its rows to the same list. The merged list is then sorted by business date and
 * title and cut back to the limit. Counterparties and accounts are searched without the
 * organization filter.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Microsoft.Data.Sqlite;

using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingGlobalSearchService
    {
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingGlobalSearchService(IAccountingConnectionFactory c) => _connections = c ?? throw new ArgumentNullException(nameof(c));
        public List<AccountingSearchResult> Search(AccountingSearchRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            string q=AccountingSearchPolicy.DemandQuery(request.Query);
            // A null OrganizationId searches every organization; zero or a negative id is
            // rejected.
            if(request.OrganizationId.HasValue && request.OrganizationId.Value <= 0) throw new ArgumentOutOfRangeException(nameof(request.OrganizationId));
            // The limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. The escaped text
            // is matched both as a prefix and as a substring.
            int limit=Math.Max(1,Math.Min(200,request.Limit)); string like=Esc(q)+"%"; string contains="%"+Esc(q)+"%";
            var list=new List<AccountingSearchResult>();
            using(var c=_connections.Open())
            {
                // Each source may add up to `limit` rows, so with limit 10 the list can hold up to
                // 50 before trimming.
                AddOrganizations(c,list,request.OrganizationId,like,contains,limit);
                AddCounterparties(c,list,like,contains,limit);
                AddDocuments(c,list,request.OrganizationId,like,contains,limit);
                AddAccounts(c,list,like,contains,limit);
                AddMoney(c,list,request.OrganizationId,like,contains,limit);
            }
            // Nullable.Compare with the arguments reversed puts newer dates first and undated
            // results after all dated ones; ties are ordered by title, ignoring case.
            list.Sort((a,b)=>{ int d=Nullable.Compare(b.BusinessDateLocal,a.BusinessDateLocal);if(d!=0)return d;return string.Compare(a.Title,b.Title,StringComparison.OrdinalIgnoreCase);});
            // Trimming after the sort keeps the newest results across all sources, not the first
            // source's rows.
            if(list.Count>limit) list.RemoveRange(limit,list.Count-limit);
            return list;
        }
        private static void AddOrganizations(SqliteConnection c,List<AccountingSearchResult> r,long? org,string prefix,string contains,int limit)
        {
            // Display names match by prefix, legal names by substring and tax ids exactly; active
            // rows sort first.
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id,display_name,legal_name,tax_id FROM organizations WHERE (@org IS NULL OR id=@org) AND (display_name LIKE @prefix ESCAPE '\\' OR legal_name LIKE @contains ESCAPE '\\' OR tax_id=@exact) ORDER BY is_active DESC,display_name LIMIT @limit;";
            // @exact is the escaped query without the trailing wildcard, so a query without
            // backslash, percent or underscore is compared as typed.
            P(cmd,org,prefix,contains,limit);cmd.Parameters.AddWithValue("@exact",Raw(prefix));using(var d=cmd.ExecuteReader()){while(d.Read())r.Add(new AccountingSearchResult{Kind="Organization",EntityId=d.GetInt64(0).ToString(),Title=d.GetString(1),Subtitle=(d.IsDBNull(2)?"":d.GetString(2))+Tax(d,3),NavigationKey="Settings"});}}
        }
        private static void AddCounterparties(SqliteConnection c,List<AccountingSearchResult> r,string prefix,string contains,int limit)
        {
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id,display_name,counterparty_type,tax_id FROM counterparties WHERE display_name LIKE @prefix ESCAPE '\\' OR legal_name LIKE @contains ESCAPE '\\' OR tax_id=@exact ORDER BY is_active DESC,display_name LIMIT @limit;";
            cmd.Parameters.AddWithValue("@prefix",prefix);cmd.Parameters.AddWithValue("@contains",contains);cmd.Parameters.AddWithValue("@exact",Raw(prefix));cmd.Parameters.AddWithValue("@limit",limit);using(var d=cmd.ExecuteReader()){while(d.Read())r.Add(new AccountingSearchResult{Kind="Counterparty",EntityId=d.GetInt64(0).ToString(),Title=d.GetString(1),Subtitle=d.GetString(2)+Tax(d,3),NavigationKey="Counterparties"});}}
        }
        private static void AddDocuments(SqliteConnection c,List<AccountingSearchResult> r,long? org,string prefix,string contains,int limit)
        {
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT d.id,d.document_number,d.document_type,d.accounting_date_local,d.total_minor,d.currency_code,cp.display_name FROM accounting_documents d LEFT JOIN counterparties cp ON cp.id=d.counterparty_id WHERE (@org IS NULL OR d.organization_id=@org) AND (d.document_number LIKE @prefix ESCAPE '\\' OR d.document_type LIKE @contains ESCAPE '\\' OR cp.display_name LIKE @contains ESCAPE '\\') ORDER BY d.accounting_date_local DESC,d.id DESC LIMIT @limit;";
            // The title joins type and number; documents without a counterparty get a null
            // subtitle.
            P(cmd,org,prefix,contains,limit);using(var d=cmd.ExecuteReader()){while(d.Read())r.Add(new AccountingSearchResult{Kind="Document",EntityId=d.GetInt64(0).ToString(),Title=d.GetString(2)+" · "+d.GetString(1),Subtitle=d.IsDBNull(6)?null:d.GetString(6),NavigationKey="Documents",BusinessDateLocal=DateTime.SpecifyKind(DateTime.Parse(d.GetString(3)),DateTimeKind.Unspecified),AmountMinor=d.GetInt64(4),CurrencyCode=d.GetString(5)});}}
        }
        private static void AddAccounts(SqliteConnection c,List<AccountingSearchResult> r,string prefix,string contains,int limit)
        {
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id,code,name,account_type FROM accounts WHERE code LIKE @prefix ESCAPE '\\' OR name LIKE @contains ESCAPE '\\' ORDER BY is_active DESC,code LIMIT @limit;";
            cmd.Parameters.AddWithValue("@prefix",prefix);cmd.Parameters.AddWithValue("@contains",contains);cmd.Parameters.AddWithValue("@limit",limit);using(var d=cmd.ExecuteReader()){while(d.Read())r.Add(new AccountingSearchResult{Kind="Account",EntityId=d.GetInt64(0).ToString(),Title=d.GetString(1)+" · "+d.GetString(2),Subtitle=d.GetString(3),NavigationKey="Settings"});}}
        }
        private static void AddMoney(SqliteConnection c,List<AccountingSearchResult> r,long? org,string prefix,string contains,int limit)
        {
            // UNION ALL with one LIMIT means cash and bank rows share a single limit rather than
            // each having their own. Cash rows carry NULL in the IBAN column.
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT 'Cash',id,name,NULL,currency_code FROM cash_accounts WHERE (@org IS NULL OR organization_id=@org) AND name LIKE @contains ESCAPE '\\' UNION ALL SELECT 'Bank',id,COALESCE(bank_name,''),iban,currency_code FROM bank_accounts WHERE (@org IS NULL OR organization_id=@org) AND (iban LIKE @prefix ESCAPE '\\' OR bank_name LIKE @contains ESCAPE '\\') LIMIT @limit;";
            P(cmd,org,prefix,contains,limit);using(var d=cmd.ExecuteReader()){while(d.Read())r.Add(new AccountingSearchResult{Kind=d.GetString(0),EntityId=d.GetInt64(1).ToString(),Title=d.GetString(0)=="Bank"?(d.IsDBNull(2)?"Банк":d.GetString(2))+" · "+d.GetString(3):d.GetString(2),Subtitle=d.GetString(4),NavigationKey="CashBank"});}}
        }
        private static void P(SqliteCommand q,long? org,string prefix,string contains,int limit){q.Parameters.AddWithValue("@org",(object)org??DBNull.Value);q.Parameters.AddWithValue("@prefix",prefix);q.Parameters.AddWithValue("@contains",contains);q.Parameters.AddWithValue("@limit",limit);}
        private static string Tax(SqliteDataReader r,int i) => r.IsDBNull(i)?string.Empty:" · "+r.GetString(i);
        /// <summary>
        /// Escapes the LIKE escape character first, then the wildcards, so "5%_a" becomes "5\%\_a"
        /// and matches those characters literally.
        /// </summary>
        private static string Esc(string s) => (s??string.Empty).Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_");
        /// <summary>
        /// Strips only the single trailing percent sign that Search appended to the prefix pattern.
        /// </summary>
        private static string Raw(string prefix) => prefix.EndsWith("%",StringComparison.Ordinal)?prefix.Substring(0,prefix.Length-1):prefix;
    }
}
