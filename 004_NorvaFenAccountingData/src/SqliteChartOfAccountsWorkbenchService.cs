/*
 * Creates and edits chart-of-accounts records in SQLite: accounts, account role bindings, analytic
 * dimension types and analytic dimension values. Each public method checks its arguments before
 * opening a connection, then does its checks, its write and an audit-log insert inside one
 * transaction, and commits only at the end. If any step throws, the transaction is disposed
 * without a commit, so neither the change nor its audit row is kept. The private helpers take the
 * caller's connection and transaction, so their checks see the same state as the write that
 * follows.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Every mutating method needs a non-empty reason, which is checked through
    /// AccountingConfigurationChangePolicy.DemandReason and stored with the audit row.
    /// </summary>
    public sealed class SqliteChartOfAccountsWorkbenchService
    {
        /// <summary>
        /// Opens a new connection for each call; no connection is kept between calls.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        public SqliteChartOfAccountsWorkbenchService(IAccountingConnectionFactory connections){_connections=connections??throw new ArgumentNullException("connections");}

        /// <summary>
        /// Returns the new account's row id. All argument validation runs before the database is
        /// touched, so bad input never opens a transaction.
        /// </summary>
        public long CreateAccount(string code,string name,string accountType,string normalBalance,long? parentAccountId,bool allowManualPosting,string reason,long? userId,DateTime utcNow)
        {
            code=AccountMasterPolicy.DemandCode(code);
            accountType=AccountMasterPolicy.DemandType(accountType);
            normalBalance=AccountMasterPolicy.DemandNormalBalance(normalBalance);
            name=(name??string.Empty).Trim();if(name.Length==0)throw new InvalidOperationException("Account name is required.");
            string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            // The stable UID is generated here for every call, so callers cannot supply or reuse
            // one. It is an upper-case hyphenated GUID.
            string uid=Guid.NewGuid().ToString("D").ToUpperInvariant();
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // The parent, when given, must exist and be active. A null parent makes the
                // account top-level.
                if(parentAccountId.HasValue)DemandActiveAccount(c,tx,parentAccountId.Value);
                long id;using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;
                // New accounts are always non-system and active. The trailing SELECT returns the
                // inserted row id in the same command, so ExecuteScalar yields the id.
                cmd.CommandText="INSERT INTO accounts(stable_uid,code,name,parent_account_id,account_type,normal_balance,is_system,allow_manual_posting,is_active,created_at_utc,updated_at_utc)\nVALUES(@uid,@code,@name,@parent,@type,@normal,0,@manual,1,@now,@now);SELECT last_insert_rowid();";
                // @now fills both created_at_utc and updated_at_utc. ToUniversalTime treats an
                // Unspecified-kind value as local time, so callers should pass UTC-kind values.
                cmd.Parameters.AddWithValue("@uid",uid);cmd.Parameters.AddWithValue("@code",code);cmd.Parameters.AddWithValue("@name",name);cmd.Parameters.AddWithValue("@parent",parentAccountId.HasValue?(object)parentAccountId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@type",accountType);cmd.Parameters.AddWithValue("@normal",normalBalance);cmd.Parameters.AddWithValue("@manual",allowManualPosting?1:0);cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
                id=Convert.ToInt64(cmd.ExecuteScalar());}
                // Account changes carry no organization id. The details JSON is built by hand, and
                // Escape keeps the code from breaking the string literal.
                Audit(c,tx,null,userId,"ACCOUNT_CREATE","Account",id.ToString(CultureInfo.InvariantCulture),why,"{\"code\":\""+Escape(code)+"\"}",utcNow);
                tx.Commit();return id;
            }}
        }

        /// <summary>
        /// Changes only name, parent, manual-posting flag and active flag. Code, type and normal
        /// balance are left as they were at creation.
        /// </summary>
        public void UpdateAccountPresentation(long accountId,string name,long? parentAccountId,bool allowManualPosting,bool isActive,string reason,long? userId,DateTime utcNow)
        {
            if(accountId<=0)throw new ArgumentOutOfRangeException("accountId");name=(name??string.Empty).Trim();if(name.Length==0)throw new InvalidOperationException("Account name is required.");string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // The account itself may be inactive, which lets this call reactivate it, but a
                // new parent must exist and be active. The new parent may be neither the account
                // itself nor one of its descendants.
                DemandActiveOrExistingAccount(c,tx,accountId);if(parentAccountId.HasValue){if(parentAccountId.Value==accountId)throw new InvalidOperationException("Account cannot be its own parent.");DemandActiveAccount(c,tx,parentAccountId.Value);
                // Walks upward from the proposed parent through parent_account_id and counts
                // whether the account being moved appears among those ancestors. Example: with 3
                // under 2 and 2 under 1, moving 1 under 3 yields ancestors {3,2,1}; the count for
                // id 1 is 1, so it throws. UNION drops repeated ids, so the walk ends even if a
                // loop already exists.
                using(SqliteCommand q=c.CreateCommand()){q.Transaction=tx;q.CommandText="WITH RECURSIVE anc(aid) AS (SELECT @parent UNION SELECT a.parent_account_id FROM accounts a JOIN anc ON a.id=anc.aid WHERE a.parent_account_id IS NOT NULL) SELECT COUNT(*) FROM anc WHERE aid=@id;";q.Parameters.AddWithValue("@parent",parentAccountId.Value);q.Parameters.AddWithValue("@id",accountId);if(Convert.ToInt64(q.ExecuteScalar())!=0)throw new InvalidOperationException("Account cannot be placed under its own descendant.");}}
                // A null parentAccountId writes NULL, so omitting the parent moves the account to
                // the top level rather than keeping its old parent.
                using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE accounts SET name=@name,parent_account_id=@parent,allow_manual_posting=@manual,is_active=@active,updated_at_utc=@now WHERE id=@id;";
                cmd.Parameters.AddWithValue("@name",name);cmd.Parameters.AddWithValue("@parent",parentAccountId.HasValue?(object)parentAccountId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@manual",allowManualPosting?1:0);cmd.Parameters.AddWithValue("@active",isActive?1:0);cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@id",accountId);
                // The existence check above already ran in this transaction; the row count check
                // rejects the update if it touched anything other than exactly one row.
                if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Account not found.");}
                // Only the new active flag is recorded in the details, not the other changed
                // fields.
                Audit(c,tx,null,userId,"ACCOUNT_UPDATE","Account",accountId.ToString(CultureInfo.InvariantCulture),why,"{\"isActive\":"+(isActive?"true":"false")+"}",utcNow);
                tx.Commit();
            }}
        }

        /// <summary>
        /// Returns the new binding's row id. The role code must be known to AccountRoleCatalog, and
        /// the organization and account must both be active.
        /// </summary>
        public long AddRoleBinding(long organizationId,string roleCode,long accountId,DateTime effectiveFrom,DateTime? effectiveTo,string reason,long? userId,DateTime utcNow)
        {
            if(organizationId<=0||accountId<=0)throw new InvalidOperationException("Role binding identity is incomplete.");roleCode=AccountRoleCatalog.DemandKnown(roleCode);string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            // Dates are reduced to yyyy-MM-dd text, so ordinal string order matches calendar
            // order. An end date equal to the start date is accepted; only an earlier one is
            // rejected.
            string from=Date(effectiveFrom);string to=effectiveTo.HasValue?Date(effectiveTo.Value):null;if(to!=null&&string.CompareOrdinal(to,from)<0)throw new InvalidOperationException("Role binding date range is invalid.");
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                DemandOrganization(c,tx,organizationId);DemandActiveAccount(c,tx,accountId);
                // A missing end date is stored as NULL, and a missing user id is stored as NULL in
                // created_by_user_id.
                long id;using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO account_role_bindings(organization_id,role_code,account_id,effective_from,effective_to,created_at_utc,created_by_user_id)\nVALUES(@org,@role,@account,@from,@to,@now,@user);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@org",organizationId);cmd.Parameters.AddWithValue("@role",roleCode);cmd.Parameters.AddWithValue("@account",accountId);cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",(object)to??DBNull.Value);cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);id=Convert.ToInt64(cmd.ExecuteScalar());}
                Audit(c,tx,organizationId,userId,"ACCOUNT_ROLE_BIND","AccountRoleBinding",id.ToString(CultureInfo.InvariantCulture),why,"{\"role\":\""+Escape(roleCode)+"\",\"accountId\":"+accountId+"}",utcNow);
                tx.Commit();return id;
            }}
        }

        /// <summary>
        /// Sets the end date of an existing binding. The organization id for the audit row is taken
        /// from the binding itself.
        /// </summary>
        public void CloseRoleBinding(long bindingId,DateTime effectiveTo,string reason,long? userId,DateTime utcNow)
        {
            if(bindingId<=0)throw new ArgumentOutOfRangeException("bindingId");string why=AccountingConfigurationChangePolicy.DemandReason(reason);string to=Date(effectiveTo);
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // The stored effective_from is read back as text and compared ordinally. That
                // comparison holds because AddRoleBinding writes dates in the same yyyy-MM-dd
                // form.
                long org;string from;using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT organization_id,effective_from FROM account_role_bindings WHERE id=@id LIMIT 1;";cmd.Parameters.AddWithValue("@id",bindingId);using(SqliteDataReader r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Role binding not found.");org=r.GetInt64(0);from=r.GetString(1);}}
                if(string.CompareOrdinal(to,from)<0)throw new InvalidOperationException("Role binding end date is before start date.");
                // Any earlier end date is overwritten, so this call can also move an end date
                // later or earlier, as long as it is not before the start.
                using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE account_role_bindings SET effective_to=@to WHERE id=@id;";cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@id",bindingId);cmd.ExecuteNonQuery();}
                Audit(c,tx,org,userId,"ACCOUNT_ROLE_CLOSE","AccountRoleBinding",bindingId.ToString(CultureInfo.InvariantCulture),why,"{\"effectiveTo\":\""+to+"\"}",utcNow);tx.Commit();
            }}
        }

        /// <summary>
        /// Looks up a type by code and returns its id, inserting the type first if no row has that
        /// code.
        /// </summary>
        public long EnsureDimensionType(string code,string name,string valueKind,string reason,long? userId,DateTime utcNow)
        {
            // The value kind must match one of the listed names exactly after trimming, with case
            // significant.
            code=(code??string.Empty).Trim();name=(name??string.Empty).Trim();valueKind=(valueKind??string.Empty).Trim();if(code.Length==0||name.Length==0)throw new InvalidOperationException("Analytic dimension code/name required.");if(!(valueKind=="Counterparty"||valueKind=="Contract"||valueKind=="Product"||valueKind=="Warehouse"||valueKind=="CashAccount"||valueKind=="BankAccount"||valueKind=="Employee"||valueKind=="Project"||valueKind=="Custom"))throw new InvalidOperationException("Invalid analytic dimension value kind.");string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // When the code already exists, the existing id is returned unchanged: name and
                // value kind are not compared or updated, and no audit row is written. The commit
                // only closes the read-only transaction.
                object existing;using(SqliteCommand q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id FROM analytic_dimension_types WHERE code=@code LIMIT 1;";q.Parameters.AddWithValue("@code",code);existing=q.ExecuteScalar();}if(existing!=null&&existing!=DBNull.Value){tx.Commit();return Convert.ToInt64(existing);}
                long id;using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO analytic_dimension_types(code,name,value_kind,is_active) VALUES(@code,@name,@kind,1);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@code",code);cmd.Parameters.AddWithValue("@name",name);cmd.Parameters.AddWithValue("@kind",valueKind);id=Convert.ToInt64(cmd.ExecuteScalar());}
                Audit(c,tx,null,userId,"DIMENSION_TYPE_CREATE","AnalyticDimensionType",id.ToString(CultureInfo.InvariantCulture),why,"{\"code\":\""+Escape(code)+"\"}",utcNow);tx.Commit();return id;
            }}
        }

        /// <summary>
        /// Returns the new value's row id. The stable UID comes from the caller here, unlike
        /// accounts, and is stored trimmed.
        /// </summary>
        public long CreateDimensionValue(long dimensionTypeId,string stableUid,string displayName,string externalSystem,string externalKey,string reason,long? userId,DateTime utcNow)
        {
            if(dimensionTypeId<=0)throw new ArgumentOutOfRangeException("dimensionTypeId");stableUid=(stableUid??string.Empty).Trim();displayName=(displayName??string.Empty).Trim();if(stableUid.Length==0||displayName.Length==0)throw new InvalidOperationException("Analytic value stable UID/display name required.");string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // The type must exist and be active; values cannot be added under an inactive
                // type.
                using(SqliteCommand q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COUNT(*) FROM analytic_dimension_types WHERE id=@id AND is_active=1;";q.Parameters.AddWithValue("@id",dimensionTypeId);if(Convert.ToInt64(q.ExecuteScalar())!=1)throw new InvalidOperationException("Analytic dimension type not found/inactive.");}
                // Blank or whitespace external system and key are stored as NULL through Db, and
                // other values are trimmed.
                long id;using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,external_system,external_key,is_active)\nVALUES(@type,@uid,@name,@system,@key,1);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@type",dimensionTypeId);cmd.Parameters.AddWithValue("@uid",stableUid);cmd.Parameters.AddWithValue("@name",displayName);cmd.Parameters.AddWithValue("@system",Db(externalSystem));cmd.Parameters.AddWithValue("@key",Db(externalKey));id=Convert.ToInt64(cmd.ExecuteScalar());}
                Audit(c,tx,null,userId,"DIMENSION_VALUE_CREATE","AnalyticDimensionValue",id.ToString(CultureInfo.InvariantCulture),why,"{\"stableUid\":\""+Escape(stableUid)+"\"}",utcNow);tx.Commit();return id;
            }}
        }

        /// <summary>
        /// Changes only the display name and active flag; the type, stable UID and external keys
        /// stay as they are.
        /// </summary>
        public void UpdateDimensionValue(long valueId,string displayName,bool isActive,string reason,long? userId,DateTime utcNow)
        {
            if(valueId<=0)throw new ArgumentOutOfRangeException("valueId");displayName=(displayName??string.Empty).Trim();if(displayName.Length==0)throw new InvalidOperationException("Analytic display name required.");string why=AccountingConfigurationChangePolicy.DemandReason(reason);
            using(SqliteConnection c=_connections.Open()){using(SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                // A zero row count means no value has this id, and the throw aborts the
                // transaction before any audit row is written.
                using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE analytic_dimension_values SET display_name=@name,is_active=@active WHERE id=@id;";cmd.Parameters.AddWithValue("@name",displayName);cmd.Parameters.AddWithValue("@active",isActive?1:0);cmd.Parameters.AddWithValue("@id",valueId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Analytic value not found.");}
                Audit(c,tx,null,userId,"DIMENSION_VALUE_UPDATE","AnalyticDimensionValue",valueId.ToString(CultureInfo.InvariantCulture),why,"{\"isActive\":"+(isActive?"true":"false")+"}",utcNow);tx.Commit();
            }}
        }

        /// <summary>
        /// The count must be exactly 1, so a missing or inactive organization both fail with the
        /// same message.
        /// </summary>
        private static void DemandOrganization(SqliteConnection c,SqliteTransaction tx,long id){using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM organizations WHERE id=@id AND is_active=1;";cmd.Parameters.AddWithValue("@id",id);if(Convert.ToInt64(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Organization not found/inactive.");}}
        private static void DemandActiveAccount(SqliteConnection c,SqliteTransaction tx,long id){using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM accounts WHERE id=@id AND is_active=1;";cmd.Parameters.AddWithValue("@id",id);if(Convert.ToInt64(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Active account not found.");}}
        /// <summary>
        /// Accepts an account in any active state, so UpdateAccountPresentation can reach inactive
        /// accounts in order to reactivate them.
        /// </summary>
        private static void DemandActiveOrExistingAccount(SqliteConnection c,SqliteTransaction tx,long id){using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM accounts WHERE id=@id;";cmd.Parameters.AddWithValue("@id",id);if(Convert.ToInt64(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Account not found.");}}
        /// <summary>
        /// Keeps only the calendar date as given and drops the time. SpecifyKind does not shift the
        /// clock value, so no time-zone conversion happens, unlike the UTC timestamps.
        /// </summary>
        private static string Date(DateTime v){return DateTime.SpecifyKind(v,DateTimeKind.Unspecified).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Maps null, empty and whitespace to DBNull.Value, so such inputs are stored as SQL NULL
        /// rather than an empty string.
        /// </summary>
        private static object Db(string v){return string.IsNullOrWhiteSpace(v)?(object)DBNull.Value:v.Trim();}
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. Example: a"b\ becomes a\"b\\. Only these two characters are
        /// escaped.
        /// </summary>
        private static string Escape(string v){return (v??string.Empty).Replace("\\","\\\\").Replace("\"","\\\"");}
        /// <summary>
        /// Writes through the caller's transaction, so the audit row commits or rolls back together
        /// with the change it records. Null organization or user ids are stored as NULL.
        /// </summary>
        private static void Audit(SqliteConnection c,SqliteTransaction tx,long? org,long? user,string action,string type,string id,string reason,string details,DateTime now)
        {
            using(SqliteCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc) VALUES(@org,@user,@action,@type,@id,@reason,@details,@now);";cmd.Parameters.AddWithValue("@org",org.HasValue?(object)org.Value:DBNull.Value);cmd.Parameters.AddWithValue("@user",user.HasValue?(object)user.Value:DBNull.Value);cmd.Parameters.AddWithValue("@action",action);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@reason",reason);cmd.Parameters.AddWithValue("@details",details);cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.ExecuteNonQuery();}
        }
    }
}
