/*
 * Maintains an organization's cash and bank account directories. Each create or update validates
 * its input before opening a connection. Then, in one immediate transaction, it writes the account
 * row, keeps a matching analytic dimension value in step (same stable uid, display name and active
 * flag) and appends an audit record. The transaction commits only after all three succeed. Creates
 * also require an active organization and make sure the analytic dimension type for the account
 * kind exists.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMoneyDirectoryService
    {
        readonly IAccountingConnectionFactory _connections;
        public SqliteMoneyDirectoryService(IAccountingConnectionFactory c){_connections=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// A null draft or a non-positive organization fails first, and name, currency and reason
        /// go through their policies. The account and its analytic value share one new upper-case
        /// GUID. The value's external key is the new row id in invariant culture, so id 42 becomes
        /// '42'. created_at_utc and updated_at_utc get the same round-trip UTC string, and blank
        /// store and desk keys are stored as NULL.
        /// </summary>
        public long CreateCash(CashAccountDirectoryDraft d,string reason,long? user,DateTime now){if(d==null)throw new ArgumentNullException("d");if(d.OrganizationId<=0)throw new InvalidOperationException("Organization required.");string name=MoneyDirectoryPolicy.DemandName(d.Name),currency=BusinessDirectoryPolicy.DemandCurrency(d.CurrencyCode),why=AccountingConfigurationChangePolicy.DemandReason(reason),uid=Guid.NewGuid().ToString("D").ToUpperInvariant();using(var c=_connections.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){DemandOrg(c,tx,d.OrganizationId);long type=EnsureType(c,tx,"CashAccount","Каса","CashAccount");long id;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_accounts(stable_uid,organization_id,name,external_store_key,external_cash_desk_key,currency_code,is_active,created_at_utc,updated_at_utc) VALUES(@uid,@org,@name,@store,@desk,@cur,1,@now,@now);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@org",d.OrganizationId);q.Parameters.AddWithValue("@name",name);q.Parameters.AddWithValue("@store",Db(d.ExternalStoreKey));q.Parameters.AddWithValue("@desk",Db(d.ExternalCashDeskKey));q.Parameters.AddWithValue("@cur",currency);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));id=Convert.ToInt64(q.ExecuteScalar());}InsertAnalytic(c,tx,type,uid,name,"Accounting",id.ToString(CultureInfo.InvariantCulture));Audit(c,tx,d.OrganizationId,user,"CASH_ACCOUNT_CREATE","CashAccount",id,why,now);tx.Commit();return id;}}
        /// <summary>
        /// The organization and stable uid are read from the existing row: the audit entry needs
        /// the organization, and the analytic value is found by uid. The organization's active
        /// state is not rechecked here. An unknown id throws before any write. The update
        /// overwrites every editable field, so a null store or desk clears it.
        /// </summary>
        public void UpdateCash(long id,string name,string store,string desk,bool active,string reason,long? user,DateTime now){if(id<=0)throw new ArgumentOutOfRangeException("id");name=MoneyDirectoryPolicy.DemandName(name);string why=AccountingConfigurationChangePolicy.DemandReason(reason);using(var c=_connections.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long org;string uid;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT organization_id,stable_uid FROM cash_accounts WHERE id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Cash account not found.");org=r.GetInt64(0);uid=r.GetString(1);}}using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE cash_accounts SET name=@name,external_store_key=@store,external_cash_desk_key=@desk,is_active=@active,updated_at_utc=@now WHERE id=@id;";q.Parameters.AddWithValue("@name",name);q.Parameters.AddWithValue("@store",Db(store));q.Parameters.AddWithValue("@desk",Db(desk));q.Parameters.AddWithValue("@active",active?1:0);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@id",id);q.ExecuteNonQuery();}UpdateAnalytic(c,tx,"CashAccount",uid,name,active);Audit(c,tx,org,user,"CASH_ACCOUNT_UPDATE","CashAccount",id,why,now);tx.Commit();}}
        /// <summary>
        /// The IBAN is checked by policy, while the bank name is only trimmed and may be empty. The
        /// analytic display name is 'bank · IBAN', or the IBAN alone when no bank name is given.
        /// </summary>
        public long CreateBank(BankAccountDirectoryDraft d,string reason,long? user,DateTime now){if(d==null)throw new ArgumentNullException("d");if(d.OrganizationId<=0)throw new InvalidOperationException("Organization required.");string iban=MoneyDirectoryPolicy.DemandIban(d.Iban),currency=BusinessDirectoryPolicy.DemandCurrency(d.CurrencyCode),bank=(d.BankName??"").Trim(),why=AccountingConfigurationChangePolicy.DemandReason(reason),uid=Guid.NewGuid().ToString("D").ToUpperInvariant();using(var c=_connections.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){DemandOrg(c,tx,d.OrganizationId);long type=EnsureType(c,tx,"BankAccount","Банківський рахунок","BankAccount");long id;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO bank_accounts(stable_uid,organization_id,iban,bank_name,currency_code,is_active,created_at_utc,updated_at_utc) VALUES(@uid,@org,@iban,@bank,@cur,1,@now,@now);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@org",d.OrganizationId);q.Parameters.AddWithValue("@iban",iban);q.Parameters.AddWithValue("@bank",Db(bank));q.Parameters.AddWithValue("@cur",currency);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));id=Convert.ToInt64(q.ExecuteScalar());}InsertAnalytic(c,tx,type,uid,(bank.Length>0?bank+" · ":"")+iban,"Accounting",id.ToString(CultureInfo.InvariantCulture));Audit(c,tx,d.OrganizationId,user,"BANK_ACCOUNT_CREATE","BankAccount",id,why,now);tx.Commit();return id;}}
        /// <summary>
        /// Only the bank name and active flag change. The IBAN is read back solely to rebuild the
        /// display name in the same format CreateBank uses, so both stay consistent.
        /// </summary>
        public void UpdateBank(long id,string bankName,bool active,string reason,long? user,DateTime now){if(id<=0)throw new ArgumentOutOfRangeException("id");string why=AccountingConfigurationChangePolicy.DemandReason(reason);bankName=(bankName??"").Trim();using(var c=_connections.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){long org;string uid,iban;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT organization_id,stable_uid,iban FROM bank_accounts WHERE id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Bank account not found.");org=r.GetInt64(0);uid=r.GetString(1);iban=r.GetString(2);}}using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE bank_accounts SET bank_name=@bank,is_active=@active,updated_at_utc=@now WHERE id=@id;";q.Parameters.AddWithValue("@bank",Db(bankName));q.Parameters.AddWithValue("@active",active?1:0);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@id",id);q.ExecuteNonQuery();}UpdateAnalytic(c,tx,"BankAccount",uid,(bankName.Length>0?bankName+" · ":"")+iban,active);Audit(c,tx,org,user,"BANK_ACCOUNT_UPDATE","BankAccount",id,why,now);tx.Commit();}}
        /// <summary>
        /// Returns the id of the type with this code, creating it as active when absent. An
        /// existing type whose value_kind differs from kind throws instead of being reused. The
        /// reader is closed before the insert runs.
        /// </summary>
        static long EnsureType(SqliteConnection c,SqliteTransaction tx,string code,string name,string kind){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id,value_kind FROM analytic_dimension_types WHERE code=@code LIMIT 1;";q.Parameters.AddWithValue("@code",code);using(var r=q.ExecuteReader()){if(r.Read()){if(r.GetString(1)!=kind)throw new InvalidOperationException("Analytic dimension type kind mismatch for "+code+".");return r.GetInt64(0);}}}using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO analytic_dimension_types(code,name,value_kind,is_active) VALUES(@code,@name,@kind,1);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@code",code);q.Parameters.AddWithValue("@name",name);q.Parameters.AddWithValue("@kind",kind);return Convert.ToInt64(q.ExecuteScalar());}}
        /// <summary>
        /// Inserts an active value; the caller supplies the account's stable uid so UpdateAnalytic
        /// can find it later.
        /// </summary>
        static void InsertAnalytic(SqliteConnection c,SqliteTransaction tx,long type,string uid,string name,string system,string key){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,external_system,external_key,is_active) VALUES(@type,@uid,@name,@system,@key,1);";q.Parameters.AddWithValue("@type",type);q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@name",name);q.Parameters.AddWithValue("@system",system);q.Parameters.AddWithValue("@key",key);q.ExecuteNonQuery();}}
        /// <summary>
        /// Finds the value by stable uid within the type looked up by code. Anything other than
        /// exactly one updated row throws, which rolls back the account update in the caller's
        /// transaction.
        /// </summary>
        static void UpdateAnalytic(SqliteConnection c,SqliteTransaction tx,string type,string uid,string name,bool active){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE analytic_dimension_values SET display_name=@name,is_active=@active WHERE stable_uid=@uid AND dimension_type_id=(SELECT id FROM analytic_dimension_types WHERE code=@type);";q.Parameters.AddWithValue("@name",name);q.Parameters.AddWithValue("@active",active?1:0);q.Parameters.AddWithValue("@uid",uid);q.Parameters.AddWithValue("@type",type);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Money-account analytic value missing.");}}
        /// <summary>
        /// Requires exactly one active organization with this id; a missing or inactive one throws
        /// before any insert.
        /// </summary>
        static void DemandOrg(SqliteConnection c,SqliteTransaction tx,long id){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COUNT(*) FROM organizations WHERE id=@id AND is_active=1;";q.Parameters.AddWithValue("@id",id);if(Convert.ToInt64(q.ExecuteScalar())!=1)throw new InvalidOperationException("Organization not found/inactive.");}}
        /// <summary>
        /// Null, empty or whitespace-only text becomes DBNull; other text is trimmed.
        /// </summary>
        static object Db(string v){return string.IsNullOrWhiteSpace(v)?(object)DBNull.Value:v.Trim();}
        /// <summary>
        /// details_json is always the empty object '{}'. The entity id is stored as invariant text,
        /// and a missing user becomes NULL.
        /// </summary>
        static void Audit(SqliteConnection c,SqliteTransaction tx,long org,long? user,string action,string type,long id,string reason,DateTime now){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc) VALUES(@org,@user,@action,@type,@id,@reason,'{}',@now);";q.Parameters.AddWithValue("@org",org);q.Parameters.AddWithValue("@user",user.HasValue?(object)user.Value:DBNull.Value);q.Parameters.AddWithValue("@action",action);q.Parameters.AddWithValue("@type",type);q.Parameters.AddWithValue("@id",id.ToString(CultureInfo.InvariantCulture));q.Parameters.AddWithValue("@reason",reason);q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));q.ExecuteNonQuery();}}
    }
}
