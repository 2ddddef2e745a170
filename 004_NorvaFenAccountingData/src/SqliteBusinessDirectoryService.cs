/*
 * Writes the business directory to SQLite: organizations, counterparties and contracts, each
 * created or changed inside one transaction opened through the injected connection factory. Each
 * public method first validates its draft. It then writes the main row, then any dependent writes
 * (a details upsert, for counterparties an analytic dimension value, for contracts a prior check
 * that both parties are active), then one audit-log row, and commits last. Every statement is
 * bound to the same transaction, so an exception before Commit leaves none of those writes in
 * place. New rows get an uppercase GUID as stable_uid, which the audit details and the analytic
 * value reuse.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds no state besides the factory; each call opens and disposes its own connection and
    /// transaction.
    /// </summary>
    public sealed class SqliteBusinessDirectoryService
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteBusinessDirectoryService(IAccountingConnectionFactory connections)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            _connections = connections;
        }

        /// <summary>
        /// Returns the new organizations row id. A new organization always starts active, because
        /// is_active is written as the literal 1. created_at_utc and updated_at_utc receive the
        /// same timestamp text.
        /// </summary>
        public long CreateOrganization(OrganizationDirectoryDraft draft, string reason,
            long? userId, DateTime utcNow)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // Display name, currency and reason are resolved by the policy helpers before any
            // connection opens. The values stored and audited are what those helpers return, not
            // the raw draft fields.
            string displayName = BusinessDirectoryPolicy.DemandDisplayName(draft.DisplayName);
            string currency = BusinessDirectoryPolicy.DemandCurrency(draft.DefaultCurrencyCode);
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            // Format "D" gives 32 hex digits in 8-4-4-4-12 groups with hyphens. Upper-casing fixes
            // one spelling, so a GUID always yields the same stable_uid text.
            string uid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            // Connection and transaction are disposed on leaving the block. If anything throws
            // before Commit, the uncommitted transaction is rolled back on dispose, so the
            // organization row, its details and the audit row appear together or not at all.
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                long id;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Both statements run in one command. The INSERT returns no rows, so
                    // ExecuteScalar yields the SELECT's value: the rowid just assigned on this
                    // connection.
                    cmd.CommandText = @"INSERT INTO organizations(
stable_uid,display_name,legal_name,legal_form,tax_id,vat_number,
default_currency_code,is_active,created_at_utc,updated_at_utc)
VALUES(@uid,@display,@legal,@form,@tax,@vat,@currency,1,@now,@now);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@uid", uid);
                    cmd.Parameters.AddWithValue("@display", displayName);
                    // Optional text fields pass through Db, so blank values are stored as NULL and
                    // all others are trimmed.
                    cmd.Parameters.AddWithValue("@legal", Db(draft.LegalName));
                    cmd.Parameters.AddWithValue("@form", Db(draft.LegalForm));
                    cmd.Parameters.AddWithValue("@tax", Db(draft.TaxId));
                    cmd.Parameters.AddWithValue("@vat", Db(draft.VatNumber));
                    cmd.Parameters.AddWithValue("@currency", currency);
                    // ToUniversalTime converts a Local value and treats an Unspecified one as
                    // local time; only a Utc-kind input is kept as is. Format "o" writes
                    // round-trip ISO 8601 text.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Needs the id just read back, so it must follow the insert.
                UpsertOrganizationDetails(c, tx, id, draft, userId, utcNow);
                // The organization is its own scope, so its id fills both organization_id and
                // entity_id. The GUID holds only hex digits and hyphens, so concatenating it into
                // the JSON text needs no escaping.
                Audit(c, tx, id, userId, "ORGANIZATION_CREATE", "Organization",
                      id.ToString(CultureInfo.InvariantCulture), normalizedReason,
                      "{\"stableUid\":\"" + uid + "\"}", utcNow);
                // Commit comes last; leaving the block without it discards every write above.
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Rewrites every directory column from the draft, so fields left blank in the draft are
        /// cleared to NULL rather than kept. Unlike create, the active flag is chosen by the
        /// caller, and stable_uid and created_at_utc are left untouched.
        /// </summary>
        public void UpdateOrganization(long organizationId, OrganizationDirectoryDraft draft,
            bool isActive, string reason, long? userId, DateTime utcNow)
        {
            // Ids below 1 are rejected before any database work.
            if (organizationId <= 0) throw new ArgumentOutOfRangeException("organizationId");
            if (draft == null) throw new ArgumentNullException("draft");
            string displayName = BusinessDirectoryPolicy.DemandDisplayName(draft.DisplayName);
            string currency = BusinessDirectoryPolicy.DemandCurrency(draft.DefaultCurrencyCode);
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE organizations SET
display_name=@display,legal_name=@legal,legal_form=@form,tax_id=@tax,vat_number=@vat,
default_currency_code=@currency,is_active=@active,updated_at_utc=@now
WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@display", displayName);
                    cmd.Parameters.AddWithValue("@legal", Db(draft.LegalName));
                    cmd.Parameters.AddWithValue("@form", Db(draft.LegalForm));
                    cmd.Parameters.AddWithValue("@tax", Db(draft.TaxId));
                    cmd.Parameters.AddWithValue("@vat", Db(draft.VatNumber));
                    cmd.Parameters.AddWithValue("@currency", currency);
                    cmd.Parameters.AddWithValue("@active", isActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@id", organizationId);
                    // Zero affected rows means no organization has this id. Throwing here, before
                    // the details upsert and the audit, abandons the transaction, so nothing is
                    // written.
                    if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Organization not found.");
                }
                // Details are upserted even when only the active flag changed, so the details
                // row's updated_at_utc and updated_by_user_id move with every update.
                UpsertOrganizationDetails(c, tx, organizationId, draft, userId, utcNow);
                // The audit details record only the new active state, for example
                // {"isActive":false} for a deactivation; the other changed fields are not captured
                // here.
                Audit(c, tx, organizationId, userId, "ORGANIZATION_UPDATE", "Organization",
                      organizationId.ToString(CultureInfo.InvariantCulture), normalizedReason,
                      "{\"isActive\":" + (isActive ? "true" : "false") + "}", utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Same sequence as organization creation, plus an analytic dimension value that mirrors
        /// the counterparty. The type comes from the policy helper, and the residency flag is
        /// stored as 1 or 0.
        /// </summary>
        public long CreateCounterparty(CounterpartyDirectoryDraft draft, string reason,
            long? userId, DateTime utcNow)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            string displayName = BusinessDirectoryPolicy.DemandDisplayName(draft.DisplayName);
            string type = BusinessDirectoryPolicy.DemandCounterpartyType(draft.CounterpartyType);
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            string uid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                long id;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO counterparties(
stable_uid,display_name,legal_name,counterparty_type,tax_id,vat_number,
is_resident,is_active,created_at_utc,updated_at_utc)
VALUES(@uid,@display,@legal,@type,@tax,@vat,@resident,1,@now,@now);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@uid", uid);
                    cmd.Parameters.AddWithValue("@display", displayName);
                    cmd.Parameters.AddWithValue("@legal", Db(draft.LegalName));
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@tax", Db(draft.TaxId));
                    cmd.Parameters.AddWithValue("@vat", Db(draft.VatNumber));
                    cmd.Parameters.AddWithValue("@resident", draft.IsResident ? 1 : 0);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Must run after the insert, because the sync reads stable_uid back from the
                // counterparties row. A new counterparty is always mirrored as active.
                SyncCounterpartyAnalytic(c, tx, id, displayName, true);
                UpsertCounterpartyDetails(c, tx, id, draft, userId, utcNow);
                // Counterparties belong to no organization, so the audit row's organization_id is
                // NULL.
                Audit(c, tx, null, userId, "COUNTERPARTY_CREATE", "Counterparty",
                      id.ToString(CultureInfo.InvariantCulture), normalizedReason,
                      "{\"stableUid\":\"" + uid + "\"}", utcNow);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// As with organization updates, every column is overwritten from the draft, and blank
        /// fields become NULL.
        /// </summary>
        public void UpdateCounterparty(long counterpartyId, CounterpartyDirectoryDraft draft,
            bool isActive, string reason, long? userId, DateTime utcNow)
        {
            if (counterpartyId <= 0) throw new ArgumentOutOfRangeException("counterpartyId");
            if (draft == null) throw new ArgumentNullException("draft");
            string displayName = BusinessDirectoryPolicy.DemandDisplayName(draft.DisplayName);
            string type = BusinessDirectoryPolicy.DemandCounterpartyType(draft.CounterpartyType);
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE counterparties SET
display_name=@display,legal_name=@legal,counterparty_type=@type,tax_id=@tax,vat_number=@vat,
is_resident=@resident,is_active=@active,updated_at_utc=@now
WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@display", displayName);
                    cmd.Parameters.AddWithValue("@legal", Db(draft.LegalName));
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@tax", Db(draft.TaxId));
                    cmd.Parameters.AddWithValue("@vat", Db(draft.VatNumber));
                    cmd.Parameters.AddWithValue("@resident", draft.IsResident ? 1 : 0);
                    cmd.Parameters.AddWithValue("@active", isActive ? 1 : 0);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@id", counterpartyId);
                    // A missing id throws before the analytic sync, the details upsert and the
                    // audit run.
                    if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Counterparty not found.");
                }
                // Passes the new display name and active flag, so renaming or deactivating a
                // counterparty is reflected in its analytic value within the same transaction.
                SyncCounterpartyAnalytic(c, tx, counterpartyId, displayName, isActive);
                UpsertCounterpartyDetails(c, tx, counterpartyId, draft, userId, utcNow);
                Audit(c, tx, null, userId, "COUNTERPARTY_UPDATE", "Counterparty",
                      counterpartyId.ToString(CultureInfo.InvariantCulture), normalizedReason,
                      "{\"isActive\":" + (isActive ? "true" : "false") + "}", utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Contracts get no details row and no analytic value; the only writes are the contract row
        /// and its audit row. Both parties are checked for active status inside the transaction,
        /// just before the insert.
        /// </summary>
        public long CreateContract(ContractDirectoryDraft draft, string reason,
            long? userId, DateTime utcNow)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // Only presence is checked here: positive ids and a non-blank contract type. Whether
            // the ids exist and are active is checked later against the database.
            if (draft.OrganizationId <= 0 || draft.CounterpartyId <= 0 ||
                string.IsNullOrWhiteSpace(draft.ContractType))
                throw new InvalidOperationException("Contract identity is incomplete.");
            string currency = BusinessDirectoryPolicy.DemandCurrency(draft.CurrencyCode);
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            string uid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Reads both parties' status in the same transaction as the insert. A missing or
                // inactive party throws before anything is written.
                DemandOrganizationCounterparty(c, tx, draft.OrganizationId, draft.CounterpartyId);
                long id;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO contracts(
stable_uid,organization_id,counterparty_id,contract_type,number,contract_date,currency_code,
is_default,is_active,created_at_utc,updated_at_utc)
VALUES(@uid,@org,@cp,@type,@number,@date,@currency,@default,1,@now,@now);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@uid", uid);
                    cmd.Parameters.AddWithValue("@org", draft.OrganizationId);
                    cmd.Parameters.AddWithValue("@cp", draft.CounterpartyId);
                    // The type is trimmed but not passed through Db, since a blank type was
                    // already rejected above.
                    cmd.Parameters.AddWithValue("@type", draft.ContractType.Trim());
                    cmd.Parameters.AddWithValue("@number", Db(draft.Number));
                    // Only the calendar date is kept, as invariant yyyy-MM-dd text; the time of
                    // day is dropped, and an absent date becomes NULL.
                    cmd.Parameters.AddWithValue("@date", draft.ContractDate.HasValue ? (object)draft.ContractDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                    cmd.Parameters.AddWithValue("@currency", currency);
                    // The flag is written as given; this method changes no other contract's
                    // is_default value.
                    cmd.Parameters.AddWithValue("@default", draft.IsDefault ? 1 : 0);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Contract audit rows carry the owning organization's id, unlike counterparty
                // audit rows.
                Audit(c, tx, draft.OrganizationId, userId, "CONTRACT_CREATE", "Contract",
                      id.ToString(CultureInfo.InvariantCulture), normalizedReason,
                      "{\"stableUid\":\"" + uid + "\"}", utcNow);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Keeps one analytic dimension value per counterparty, keyed by the counterparty's
        /// stable_uid, under the dimension type with code 'Counterparty'. That type is looked up
        /// and inserted when missing, so the first counterparty write also creates the dimension
        /// type.
        /// </summary>
        private static void SyncCounterpartyAnalytic(SqliteConnection c, SqliteTransaction tx,
            long counterpartyId, string displayName, bool isActive)
        {
            long typeId;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // LIMIT 1 picks a single row if several share the code.
                cmd.CommandText = "SELECT id FROM analytic_dimension_types WHERE code='Counterparty' LIMIT 1;";
                object scalar = cmd.ExecuteScalar();
                if (scalar == null || scalar == DBNull.Value)
                {
                    using (var insert = c.CreateCommand())
                    {
                        insert.Transaction = tx;
                        // Code, name and value kind are all the literal 'Counterparty'. The new
                        // row's id is read back in the same command.
                        insert.CommandText = "INSERT INTO analytic_dimension_types(code,name,value_kind,is_active) VALUES('Counterparty','Counterparty','Counterparty',1); SELECT last_insert_rowid();";
                        typeId = Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                }
                else
                    typeId = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
            }
            string uid;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The uid is read from the stored row rather than passed in, which is why callers
                // must write the counterparty row first.
                cmd.CommandText = "SELECT stable_uid FROM counterparties WHERE id=@id;";
                cmd.Parameters.AddWithValue("@id", counterpartyId);
                uid = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The INSERT adds the value unless it conflicts with an existing row. The UPDATE
                // then sets the name and active flag on every row with this type and uid, so a new
                // or an existing value ends up with the current name and state.
                cmd.CommandText = @"INSERT OR IGNORE INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name,is_active)
VALUES(@type,@uid,@name,@active);
UPDATE analytic_dimension_values
SET display_name=@name,is_active=@active
WHERE dimension_type_id=@type AND stable_uid=@uid;";
                cmd.Parameters.AddWithValue("@type", typeId);
                cmd.Parameters.AddWithValue("@uid", uid);
                cmd.Parameters.AddWithValue("@name", displayName);
                cmd.Parameters.AddWithValue("@active", isActive ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws unless exactly one active organization has id org and exactly one active
        /// counterparty has id cp. Both counts come from one row of scalar subqueries. For example,
        /// an existing but deactivated counterparty counts as 0 and fails.
        /// </summary>
        private static void DemandOrganizationCounterparty(SqliteConnection c,
            SqliteTransaction tx, long org, long cp)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT
(SELECT COUNT(*) FROM organizations WHERE id=@org AND is_active=1),
(SELECT COUNT(*) FROM counterparties WHERE id=@cp AND is_active=1);";
                cmd.Parameters.AddWithValue("@org", org);
                cmd.Parameters.AddWithValue("@cp", cp);
                // A SELECT of only scalar subqueries always returns one row, so the count tests
                // are what decide.
                using (var reader = cmd.ExecuteReader())
                    if (!reader.Read() || reader.GetInt64(0) != 1 || reader.GetInt64(1) != 1)
                        throw new InvalidOperationException("Contract requires active Organization and Counterparty.");
            }
        }

        /// <summary>
        /// Writes the organization's single details row. It inserts the row, or, when one already
        /// exists for the id, overwrites all its columns with the draft values. Blank draft fields
        /// become NULL, so an update clears any value the caller left empty.
        /// </summary>
        private static void UpsertOrganizationDetails(SqliteConnection c, SqliteTransaction tx,
            long id, OrganizationDirectoryDraft d, long? user, DateTime now)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO organization_details(
organization_id,legal_address,actual_address,phone,email,director_name,accountant_name,notes,updated_at_utc,updated_by_user_id)
VALUES(@id,@legal,@actual,@phone,@email,@director,@accountant,@notes,@now,@user)
ON CONFLICT(organization_id) DO UPDATE SET
legal_address=excluded.legal_address,actual_address=excluded.actual_address,phone=excluded.phone,email=excluded.email,
director_name=excluded.director_name,accountant_name=excluded.accountant_name,notes=excluded.notes,
updated_at_utc=excluded.updated_at_utc,updated_by_user_id=excluded.updated_by_user_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@legal", Db(d.LegalAddress));
                cmd.Parameters.AddWithValue("@actual", Db(d.ActualAddress));
                cmd.Parameters.AddWithValue("@phone", Db(d.Phone));
                cmd.Parameters.AddWithValue("@email", Db(d.Email));
                cmd.Parameters.AddWithValue("@director", Db(d.DirectorName));
                cmd.Parameters.AddWithValue("@accountant", Db(d.AccountantName));
                cmd.Parameters.AddWithValue("@notes", Db(d.Notes));
                cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                // A missing user id is stored as NULL.
                cmd.Parameters.AddWithValue("@user", user.HasValue ? (object)user.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same upsert as the organization details, with a contact person in place of the director
        /// and accountant names.
        /// </summary>
        private static void UpsertCounterpartyDetails(SqliteConnection c, SqliteTransaction tx,
            long id, CounterpartyDirectoryDraft d, long? user, DateTime now)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO counterparty_details(
counterparty_id,legal_address,actual_address,phone,email,contact_person,notes,updated_at_utc,updated_by_user_id)
VALUES(@id,@legal,@actual,@phone,@email,@contact,@notes,@now,@user)
ON CONFLICT(counterparty_id) DO UPDATE SET
legal_address=excluded.legal_address,actual_address=excluded.actual_address,phone=excluded.phone,email=excluded.email,
contact_person=excluded.contact_person,notes=excluded.notes,updated_at_utc=excluded.updated_at_utc,updated_by_user_id=excluded.updated_by_user_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@legal", Db(d.LegalAddress));
                cmd.Parameters.AddWithValue("@actual", Db(d.ActualAddress));
                cmd.Parameters.AddWithValue("@phone", Db(d.Phone));
                cmd.Parameters.AddWithValue("@email", Db(d.Email));
                cmd.Parameters.AddWithValue("@contact", Db(d.ContactPerson));
                cmd.Parameters.AddWithValue("@notes", Db(d.Notes));
                cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", user.HasValue ? (object)user.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps optional text to a column value: null, empty or whitespace-only becomes NULL, and
        /// anything else is trimmed. For example, "  Notes  " is stored as "Notes".
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Appends one row to accounting_audit_log on the caller's connection and transaction, so
        /// the entry commits or rolls back with the change it describes. A null org or user is
        /// stored as NULL, and details must already be JSON text.
        /// </summary>
        private static void Audit(SqliteConnection c, SqliteTransaction tx, long? org,
            long? user, string action, string type, string id, string reason, string details,
            DateTime now)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(@org,@user,@action,@type,@id,@reason,@details,@now);";
                cmd.Parameters.AddWithValue("@org", org.HasValue ? (object)org.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@user", user.HasValue ? (object)user.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@action", action);
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@reason", reason);
                cmd.Parameters.AddWithValue("@details", details);
                cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
