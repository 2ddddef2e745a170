/*
 * Reads directory lists for a desktop client from SQLite: organizations, counterparties, accounts,
 * analytic values and cash or bank accounts. Each method opens its own connection from the
 * injected factory, runs parameterized SELECTs and maps rows by column position into row objects.
 * It holds no other state. An includeInactive flag becomes the @all parameter, so the SQL skips
 * the is_active filter when it is 1.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingDesktopDirectoryReadService
    {
        /// <summary>
        /// Supplies a fresh connection to every query, and each using block disposes it.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingDesktopDirectoryReadService(IAccountingConnectionFactory connections) { _connections = connections ?? throw new ArgumentNullException("connections"); }

        public List<BusinessDirectoryRow> ListOrganizations(bool includeInactive)
        {
            var result = new List<BusinessDirectoryRow>();
            using (var conn = _connections.Open()) using (var cmd = conn.CreateCommand())
            {
                // Sorting on is_active DESC puts active rows first, and id breaks ties between
                // equal display names so the order stays stable.
                cmd.CommandText = @"SELECT id,stable_uid,display_name,legal_name,legal_form,tax_id,vat_number,is_active
FROM organizations
WHERE @all=1 OR is_active=1
ORDER BY is_active DESC,display_name,id;";
                cmd.Parameters.AddWithValue("@all", includeInactive ? 1 : 0);
                // Nullable text columns become null. A flag counts as true only when its stored
                // integer is exactly 1.
                using (var r = cmd.ExecuteReader()) while (r.Read()) result.Add(new BusinessDirectoryRow { Id=r.GetInt64(0), StableUid=r.GetString(1), DisplayName=r.GetString(2), LegalName=r.IsDBNull(3)?null:r.GetString(3), TypeOrLegalForm=r.IsDBNull(4)?null:r.GetString(4), TaxId=r.IsDBNull(5)?null:r.GetString(5), VatNumber=r.IsDBNull(6)?null:r.GetString(6), IsActive=r.GetInt64(7)==1 });
            }
            return result;
        }

        public List<BusinessDirectoryRow> ListCounterparties(bool includeInactive, string searchText, int limit)
        {
            // The limit is clamped to 1..2000, so 0 becomes 1 and 5000 becomes 2000.
            if (limit<1) limit=1;
            if (limit>2000) limit=2000;
            // A null search is treated as empty and surrounding spaces are dropped.
            var search=(searchText??String.Empty).Trim();
            // Escapes % and _ so they match literally under ESCAPE '\'. For example, "50%" becomes
            // "%50\%%", which matches names that contain "50%".
            var like="%"+search.Replace("%","\\%").Replace("_","\\_")+"%";
            var result=new List<BusinessDirectoryRow>();
            using (var conn=_connections.Open()) using (var cmd=conn.CreateCommand())
            {
                // When @empty is 1, the text filter is bypassed and only the active filter and the
                // limit apply. Otherwise the search matches a substring of the display name, legal
                // name or tax id.
                cmd.CommandText=@"SELECT id,stable_uid,display_name,legal_name,counterparty_type,tax_id,vat_number,is_active
FROM counterparties
WHERE (@all=1 OR is_active=1)
  AND (@empty=1 OR display_name LIKE @search ESCAPE '\' OR legal_name LIKE @search ESCAPE '\' OR tax_id LIKE @search ESCAPE '\')
ORDER BY is_active DESC,display_name,id
LIMIT @limit;";
                cmd.Parameters.AddWithValue("@all",includeInactive?1:0);
                cmd.Parameters.AddWithValue("@empty",search.Length==0?1:0);
                cmd.Parameters.AddWithValue("@search",like);
                cmd.Parameters.AddWithValue("@limit",limit);
                // counterparty_type is read without a null check, unlike the other optional
                // columns.
                using (var r=cmd.ExecuteReader()) while(r.Read()) result.Add(new BusinessDirectoryRow { Id=r.GetInt64(0), StableUid=r.GetString(1), DisplayName=r.GetString(2), LegalName=r.IsDBNull(3)?null:r.GetString(3), TypeOrLegalForm=r.GetString(4), TaxId=r.IsDBNull(5)?null:r.GetString(5), VatNumber=r.IsDBNull(6)?null:r.GetString(6), IsActive=r.GetInt64(7)==1 });
            }
            return result;
        }

        public List<AccountingAccountDirectoryRow> ListAccounts(bool includeInactive)
        {
            var result=new List<AccountingAccountDirectoryRow>();
            using(var conn=_connections.Open()) using(var cmd=conn.CreateCommand())
            {
                // Accounts are ordered by code, with id as a tie-breaker, and are not grouped by
                // active state.
                cmd.CommandText=@"SELECT id,stable_uid,code,name,account_type,normal_balance,allow_manual_posting,is_active
FROM accounts
WHERE @all=1 OR is_active=1
ORDER BY code,id;";
                cmd.Parameters.AddWithValue("@all",includeInactive?1:0);
                using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(new AccountingAccountDirectoryRow{Id=r.GetInt64(0),StableUid=r.GetString(1),Code=r.GetString(2),Name=r.GetString(3),AccountType=r.GetString(4),NormalBalance=r.GetString(5),AllowManualPosting=r.GetInt64(6)==1,IsActive=r.GetInt64(7)==1});
            }
            return result;
        }

        public List<AnalyticDirectoryRow> ListAnalyticValues(string typeCode,bool includeInactive,int limit)
        {
            var type=(typeCode??String.Empty).Trim();
            // A blank or null type code throws before any connection is opened.
            if(type.Length==0) throw new System.InvalidOperationException("Analytic dimension type is required.");
            // The limit is clamped to 1..10000.
            if(limit<1) limit=1; if(limit>10000) limit=10000;
            var result=new List<AnalyticDirectoryRow>();
            using(var conn=_connections.Open()) using(var cmd=conn.CreateCommand())
            {
                // The dimension type itself must be active. For an inactive type the list is
                // empty, even when includeInactive is true.
                cmd.CommandText=@"SELECT v.id,t.code,v.stable_uid,v.display_name,v.is_active
FROM analytic_dimension_types t
JOIN analytic_dimension_values v ON v.dimension_type_id=t.id
WHERE t.code=@type AND t.is_active=1 AND (@all=1 OR v.is_active=1)
ORDER BY v.is_active DESC,v.display_name,v.id
LIMIT @limit;";
                cmd.Parameters.AddWithValue("@type",type);
                cmd.Parameters.AddWithValue("@all",includeInactive?1:0);
                cmd.Parameters.AddWithValue("@limit",limit);
                using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(new AnalyticDirectoryRow{Id=r.GetInt64(0),TypeCode=r.GetString(1),StableUid=r.GetString(2),DisplayName=r.GetString(3),IsActive=r.GetInt64(4)==1});
            }
            return result;
        }

        public List<MoneyAccountDirectoryRow> ListMoneyAccounts(long organizationId,bool includeInactive)
        {
            // Zero and negative organization ids are rejected before querying.
            if(organizationId<=0) throw new ArgumentOutOfRangeException("organizationId");
            var result=new List<MoneyAccountDirectoryRow>();
            // Both queries share one connection and run in turn. Cash rows come first, each group
            // sorted on its own, so the combined list is not sorted as a whole.
            using(var conn=_connections.Open())
            {
                using(var cmd=conn.CreateCommand())
                {
                    // Cash rows carry the literal kind 'Cash' and a NULL IBAN column, so Iban is
                    // always null for them.
                    cmd.CommandText=@"SELECT ca.id,ca.stable_uid,ca.organization_id,'Cash',ca.name,NULL,ca.currency_code,ca.is_active,v.stable_uid
FROM cash_accounts ca
LEFT JOIN analytic_dimension_values v ON v.stable_uid=ca.stable_uid
WHERE ca.organization_id=@org AND (@all=1 OR ca.is_active=1)
ORDER BY ca.name,ca.id;";
                    cmd.Parameters.AddWithValue("@org",organizationId);
                    cmd.Parameters.AddWithValue("@all",includeInactive?1:0);
                    using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(ReadMoney(r));
                }
                using(var cmd=conn.CreateCommand())
                {
                    // The display name falls back to the IBAN when bank_name is NULL or empty. For
                    // example, bank_name '' with IBAN "X" gives "X".
                    cmd.CommandText=@"SELECT ba.id,ba.stable_uid,ba.organization_id,'Bank',COALESCE(NULLIF(ba.bank_name,''),ba.iban),ba.iban,ba.currency_code,ba.is_active,v.stable_uid
FROM bank_accounts ba
LEFT JOIN analytic_dimension_values v ON v.stable_uid=ba.stable_uid
WHERE ba.organization_id=@org AND (@all=1 OR ba.is_active=1)
ORDER BY ba.bank_name,ba.iban,ba.id;";
                    cmd.Parameters.AddWithValue("@org",organizationId);
                    cmd.Parameters.AddWithValue("@all",includeInactive?1:0);
                    using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(ReadMoney(r));
                }
            }
            return result;
        }

        /// <summary>
        /// Both money queries must keep this column order: id, uid, organization, kind, name, IBAN,
        /// currency, active, analytic uid.
        /// </summary>
        private static MoneyAccountDirectoryRow ReadMoney(SqliteDataReader r)
        { return new MoneyAccountDirectoryRow{Id=r.GetInt64(0),StableUid=r.GetString(1),OrganizationId=r.GetInt64(2),Kind=r.GetString(3),DisplayName=r.GetString(4),Iban=r.IsDBNull(5)?null:r.GetString(5),CurrencyCode=r.GetString(6),IsActive=r.GetInt64(7)==1,AnalyticStableUid=r.IsDBNull(8)?null:r.GetString(8)}; }
    }
}
