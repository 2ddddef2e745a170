/*
 * Creates and upgrades the SQLite tables for the E-excise sandbox integration on an open
 * connection. EnsureSchema runs one batch of CREATE ... IF NOT EXISTS statements, seeds the single
 * settings row and records the schema version in app_meta. It then adds settings columns that an
 * older table may lack, and realigns the settings row with the contract hash constant. The batch
 * expects an app_meta table to exist already.
 */
using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Data
{
    /// <summary>
    /// Интеграционная БД E-excise.
    /// </summary>
    public static class EExciseSchema
    {
        /// <summary>
        /// Same text the batch writes to app_meta under eexcise_schema_version.
        /// </summary>
        public const string Version = "0.2-read-sandbox-acceptance";
        /// <summary>
        /// This and ReadSandboxPass are the only values the read_sandbox_status CHECK accepts, and
        /// this one is also the column default.
        /// </summary>
        public const string BlockedByFreshToken = "BLOCKED_BY_FRESH_SANDBOX_TOKEN";
        public const string ReadSandboxPass = "EEXCISE_READ_SANDBOX_PASS";

        /// <summary>
        /// Throws ArgumentNullException for a null connection, and the connection must already be
        /// open.
        /// </summary>
        public static void EnsureSchema(SqliteConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                // Runs as one multi-statement command. CHECK constraints allow environment to be
                // only 'Sandbox' and allow remote_writes_enabled and remote_write_allowed to be
                // only 0, so storing anything else fails in the database. INSERT OR IGNORE leaves
                // an existing singleton row and its updated_at untouched. Top-level remote
                // entities keep parent_remote_id as '' so the three-part key still identifies
                // them. In bindings, Store or Warehouse may pair only with Object, so
                // ('Store','EconomicOperator') is rejected.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS eexcise_settings(
    singleton_id INTEGER PRIMARY KEY CHECK(singleton_id=1),
    environment TEXT NOT NULL DEFAULT 'Sandbox' CHECK(environment='Sandbox'),
    selected_economic_operator_xtrace_id TEXT NULL,
    selected_object_xtrace_id TEXT NULL,
    contract_sha256 TEXT NOT NULL,
    last_api_version TEXT NULL,
    last_successful_read_at TEXT NULL,
    last_error_code TEXT NULL,
    read_sandbox_status TEXT NOT NULL DEFAULT 'BLOCKED_BY_FRESH_SANDBOX_TOKEN'
        CHECK(read_sandbox_status IN ('BLOCKED_BY_FRESH_SANDBOX_TOKEN','EEXCISE_READ_SANDBOX_PASS')),
    accepted_token_fingerprint TEXT NULL,
    remote_writes_enabled INTEGER NOT NULL DEFAULT 0 CHECK(remote_writes_enabled=0),
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS eexcise_remote_entities(
    family TEXT NOT NULL,
    parent_remote_id TEXT NOT NULL DEFAULT '',
    remote_key TEXT NOT NULL,
    code TEXT NULL,
    display_name TEXT NULL,
    status TEXT NULL,
    source_sha256 TEXT NOT NULL,
    last_seen_at TEXT NOT NULL,
    PRIMARY KEY(family,parent_remote_id,remote_key),
    CHECK(family IN ('EconomicOperator','Object','EoDictionary','AedType','AedStatus','ObjectType','Counterparty'))
);

CREATE TABLE IF NOT EXISTS eexcise_entity_bindings(
    binding_type TEXT NOT NULL,
    local_id INTEGER NOT NULL,
    remote_entity_type TEXT NOT NULL,
    xtrace_id TEXT NOT NULL,
    updated_by INTEGER NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(binding_type,local_id),
    FOREIGN KEY(updated_by) REFERENCES users(id),
    CHECK(binding_type IN ('LegalEntity','FiscalProfile','Store','Warehouse')),
    CHECK(remote_entity_type IN ('EconomicOperator','Object')),
    CHECK((binding_type IN ('LegalEntity','FiscalProfile') AND remote_entity_type='EconomicOperator') OR
          (binding_type IN ('Store','Warehouse') AND remote_entity_type='Object'))
);

CREATE TABLE IF NOT EXISTS eexcise_sync_runs(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    run_uid TEXT NOT NULL UNIQUE,
    environment TEXT NOT NULL CHECK(environment='Sandbox'),
    contract_sha256 TEXT NOT NULL,
    economic_operator_xtrace_id TEXT NULL,
    state TEXT NOT NULL,
    operators_count INTEGER NOT NULL DEFAULT 0,
    objects_count INTEGER NOT NULL DEFAULT 0,
    directories_count INTEGER NOT NULL DEFAULT 0,
    counterparties_count INTEGER NOT NULL DEFAULT 0,
    permissions_count INTEGER NOT NULL DEFAULT 0,
    api_version TEXT NULL,
    error_code TEXT NULL,
    started_at TEXT NOT NULL,
    finished_at TEXT NULL,
    CHECK(state IN ('Running','Done','Failed','Cancelled'))
);

CREATE TABLE IF NOT EXISTS eexcise_outbox(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    external_id TEXT NOT NULL UNIQUE,
    operation_type TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_local_id TEXT NOT NULL,
    state TEXT NOT NULL DEFAULT 'Disabled',
    payload_sha256 TEXT NULL,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    remote_write_allowed INTEGER NOT NULL DEFAULT 0 CHECK(remote_write_allowed=0),
    last_error_code TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    CHECK(state IN ('Disabled','Pending','Sending','Done','Failed','NeedsReview'))
);

CREATE INDEX IF NOT EXISTS ix_eexcise_remote_family_seen ON eexcise_remote_entities(family,parent_remote_id,last_seen_at);
CREATE INDEX IF NOT EXISTS ix_eexcise_remote_code ON eexcise_remote_entities(family,code);
CREATE INDEX IF NOT EXISTS ix_eexcise_bindings_remote ON eexcise_entity_bindings(remote_entity_type,xtrace_id);
CREATE INDEX IF NOT EXISTS ix_eexcise_sync_runs_state_time ON eexcise_sync_runs(state,started_at);
CREATE INDEX IF NOT EXISTS ix_eexcise_outbox_state_time ON eexcise_outbox(state,updated_at);

INSERT OR IGNORE INTO eexcise_settings(singleton_id,environment,contract_sha256,remote_writes_enabled,updated_at)
VALUES(1,'Sandbox','ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed',0,@now);
INSERT OR REPLACE INTO app_meta(key,value) VALUES('eexcise_schema_version','0.2-read-sandbox-acceptance');";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }

            // CREATE TABLE IF NOT EXISTS leaves an existing older table unchanged, so these
            // columns are added here. This must run before the UPDATE below, which reads and
            // writes both columns.
            EnsureColumn(connection, "read_sandbox_status", "TEXT NOT NULL DEFAULT 'BLOCKED_BY_FRESH_SANDBOX_TOKEN' CHECK(read_sandbox_status IN ('BLOCKED_BY_FRESH_SANDBOX_TOKEN','EEXCISE_READ_SANDBOX_PASS'))");
            EnsureColumn(connection, "accepted_token_fingerprint", "TEXT NULL");
            // SQLite evaluates every SET expression against the row as it was before the update,
            // so the CASE tests see the old stored hash even though contract_sha256 is reassigned
            // in the same statement. If the stored hash differs, the status falls back to blocked
            // and the token fingerprint is cleared.
            using (SqliteCommand upgrade = connection.CreateCommand())
            {
                upgrade.CommandText = @"UPDATE eexcise_settings SET environment='Sandbox',
read_sandbox_status=CASE WHEN contract_sha256<>@contract THEN 'BLOCKED_BY_FRESH_SANDBOX_TOKEN' ELSE read_sandbox_status END,
accepted_token_fingerprint=CASE WHEN contract_sha256<>@contract THEN NULL ELSE accepted_token_fingerprint END,
contract_sha256=@contract,remote_writes_enabled=0 WHERE singleton_id=1;";
                // Same literal as the seeded row, so a freshly seeded row passes the CASE tests
                // unchanged.
                upgrade.Parameters.AddWithValue("@contract", "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed");
                upgrade.ExecuteNonQuery();
            }
        }

        private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
        {
            bool exists = false;
            using (SqliteCommand verify = connection.CreateCommand())
            {
                // Each result row describes one column, and ordinal 1 holds its name.
                verify.CommandText = "PRAGMA table_info(eexcise_settings);";
                using (SqliteDataReader reader = verify.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Case-insensitive, matching SQLite, where names that differ only in case
                        // refer to the same column.
                        if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                }
            }

            if (exists)
            {
                return;
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                // Existing rows receive the definition's default, which SQLite requires for an
                // added NOT NULL column.
                command.CommandText = "ALTER TABLE eexcise_settings ADD COLUMN " + columnName + " " + definition + ";";
                command.ExecuteNonQuery();
            }
        }
    }
}
