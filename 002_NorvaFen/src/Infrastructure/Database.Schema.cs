/*
 * Builds the core tables, triggers and indexes of the shop database and seeds its first rows, then
 * has the repositories add their own tables. One connection does all of it. WAL mode is set first.
 * A single write transaction then runs the Schema batch and then the Seed batch, and commits.
 * After the commit, each EnsureSchema call runs on the same connection. Every statement is CREATE
 * ... IF NOT EXISTS or INSERT OR IGNORE, so Initialize can run again on the same file. A table
 * that already exists keeps its columns as they are, so a column added to this text does not reach
 * existing files.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    public static partial class Database
    {
        /// <summary>
        /// Stored as schema_version only while app_meta has no such row, so a file created earlier
        /// keeps the version it was created with.
        /// </summary>
        public const string SchemaVersion = "0.24.4";

        /// <summary>
        /// Creates the shop's base tables, indexes and first rows on a new file and leaves an
        /// existing file's data as it is. Repositories add their own tables through EnsureSchema.
        /// </summary>
        public static void Initialize()
        {
            using (SqliteConnection connection = OpenUnguarded(EffectiveDatabasePath))
            {
                using (var pragma = connection.CreateCommand())
                {
                    // SQLite keeps WAL mode in the database file and cannot switch into it inside
                    // a transaction, so it is set before the write transaction opens.
                    pragma.CommandText = "PRAGMA journal_mode=WAL;";
                    pragma.ExecuteNonQuery();
                }
                // Schema and seed commit together or not at all: an exception in either batch
                // skips Commit, and the disposed transaction rolls back.
                using (SqliteTransaction tx = BeginWriteTransaction(connection))
                {
                    // The schema batch fixes several one-per rules through UNIQUE keys. There is
                    // one permission row per user and key, and one group per customer in
                    // customer_group_members. There is one receipt row per sale_id or return_id in
                    // the receipt tables, one fiscal default per store and one job per
                    // idempotency_key. There is one inbox and one outbox row per event_id, so a
                    // repeated event insert fails instead of duplicating. SQLite treats NULLs as
                    // distinct in these keys, so rows whose key is NULL never collide.
                    using (var command = connection.CreateCommand())
                    {
                        // Microsoft.Data.Sqlite requires a command on a connection with an open
                        // transaction to carry that transaction, or execution throws.
                        command.Transaction = tx;
                        // ExecuteNonQuery runs each statement of the batch in order, so triggers
                        // and indexes come after the tables they name. After an insert into
                        // cash_shifts, a trigger gives the shift a random lowercase hex id in
                        // 8-4-4-4-12 groups at revision 1, plus a Created outbox row. Each update
                        // raises the revision by one and adds an Updated row, so a shift inserted
                        // then closed has revision 2 and two events. A shift with no identity row
                        // gets neither from the update trigger, since both statements match no
                        // row.
                        command.CommandText = Schema;
                        // debt_payment_allocations_immutable aborts every UPDATE of an allocation;
                        // inserts and deletes pass. The two deferred-debt guards fire on any
                        // UPDATE naming their columns in SET, even with the same value. sale_id,
                        // the totals and the fingerprint can never be updated. cash_kopecks,
                        // card_kopecks and payment_snapshot_hash change only in the update that
                        // moves status from Deferred to Ready: setting Ready and cash 500 on a
                        // Deferred row passes, and a later change of cash aborts.
                        // mini_debt_receipt_state sets only status, so neither guard stops it.
                        command.ExecuteNonQuery();
                    }
                    // The seed runs after the schema in the same transaction, so every table it
                    // fills exists. The seeded login lands in a NOCASE column, where SQLite folds
                    // only ASCII letters, so a Cyrillic login matches only in the same letter
                    // case.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Each parameter is bound once and serves every seed statement naming it,
                        // such as @now in each created_at.
                        command.CommandText = Seed;
                        // Local time in round-trip format; the cash shift triggers instead stamp
                        // UTC ending in Z.
                        command.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@version", SchemaVersion);
                        // A new GUID is drawn on every call but is stored only when the Company
                        // identity row for local id 1 is missing; otherwise the insert is ignored
                        // and the value is dropped.
                        command.Parameters.AddWithValue("@company", Guid.NewGuid().ToString("D"));
                        // A clean database signs in as Адмін / 0000, as the settings' reset notice tells.
                        command.Parameters.AddWithValue("@adminPin", NorvaFen.Security.PasswordHasher.Hash("0000"));
                        // Becomes the Store identity's global id only on a fresh file; the seed's
                        // last statement copies the stored value into app_meta, not this one.
                        command.Parameters.AddWithValue("@store", Guid.NewGuid().ToString("D"));
                        // Recorded once as the accounting source installation id; a GUID drawn on
                        // a later call is discarded by the ignored insert.
                        command.Parameters.AddWithValue("@accountingSource", Guid.NewGuid().ToString("D"));
                        // Rows whose keys already exist are skipped one by one, so a partly seeded
                        // file gets only its missing rows.
                        command.ExecuteNonQuery();
                    }
                    // Committed before the repository calls, so a failure in any of them leaves
                    // the base schema and seed already stored.
                    tx.Commit();
                }
                // The tables the batch, payroll, loyalty, eExcise and MINI-T400 queue repositories own.
                NorvaFen.Data.BatchExpiryRepository.EnsureSchema(connection);
                // Each call gets the connection with no transaction of this method open.
                NorvaFen.Data.BatchFlowRepository.EnsureSchema(connection);
                NorvaFen.Data.BatchTransferRepository.EnsureSchema(connection);
                NorvaFen.Data.PayrollRepository.EnsureSchema(connection);
                NorvaFen.Data.LoyaltyProgramRepository.EnsureSchema(connection);
                NorvaFen.Data.EExciseSchema.EnsureSchema(connection);
                MiniT400ProductQueueSchema.EnsureSchema(connection);
                NorvaFen.Data.InventoryRepository.EnsureSchema(connection);
                NorvaFen.Data.ReplenishmentRepository.EnsureSchema(connection);
            }
        }

        private const string Seed = @"
INSERT OR IGNORE INTO app_meta(key,value) VALUES('schema_version',@version);
INSERT OR IGNORE INTO app_meta(key,value) VALUES('created_at',@now);
INSERT OR IGNORE INTO companies(id,name,created_at) VALUES(1,'Моя компанія',@now);
INSERT OR IGNORE INTO stores(id,company_id,name,created_at) VALUES(1,1,'Мій магазин',@now);
INSERT OR IGNORE INTO warehouses(id,store_id,name,is_active,created_at) VALUES(1,1,'Основний склад',1,@now);
INSERT OR IGNORE INTO cash_registers(id,store_id,name,is_active,created_at) VALUES(1,1,'Каса 1',1,@now);
INSERT OR IGNORE INTO roles(id,name,code) VALUES(1,'Адміністратор','Admin');
INSERT OR IGNORE INTO roles(id,name,code) VALUES(2,'Касир','Cashier');
INSERT OR IGNORE INTO roles(id,name,code) VALUES(3,'Гість','Guest');
INSERT OR IGNORE INTO roles(id,name,code) VALUES(4,'Власні права','Custom');
INSERT OR IGNORE INTO users(id,login,password_hash,display_name,role_id,is_active,is_super_admin,created_at)
VALUES(1,'Адмін',@adminPin,'Адмін',1,1,1,@now);
INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,updated_at) VALUES('Company',1,@company,1,@now);
INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,updated_at) VALUES('Store',1,@store,1,@now);
INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_outbox_contract','norvafen.accounting-event');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_source_installation_id',@accountingSource);
INSERT OR IGNORE INTO app_meta(key,value) SELECT 'accounting_store_global_id',global_id FROM sync_entity_identity WHERE entity_type='Store' AND local_id=1;
";

        private const string Schema = @"
CREATE TABLE IF NOT EXISTS app_meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS companies(id INTEGER PRIMARY KEY, name TEXT NOT NULL, tax_id TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS stores(id INTEGER PRIMARY KEY, company_id INTEGER REFERENCES companies(id), name TEXT NOT NULL, address TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS warehouses(id INTEGER PRIMARY KEY, store_id INTEGER REFERENCES stores(id), name TEXT NOT NULL, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT);
CREATE TABLE IF NOT EXISTS cash_registers(id INTEGER PRIMARY KEY, store_id INTEGER REFERENCES stores(id), name TEXT NOT NULL, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT);
CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY, name TEXT NOT NULL, code TEXT NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY, login TEXT NOT NULL COLLATE NOCASE UNIQUE, password_hash TEXT NOT NULL DEFAULT '', display_name TEXT NOT NULL, role_id INTEGER NOT NULL REFERENCES roles(id), is_active INTEGER NOT NULL DEFAULT 1, is_super_admin INTEGER NOT NULL DEFAULT 0, created_at TEXT, last_login_at TEXT);
CREATE TABLE IF NOT EXISTS user_permissions(id INTEGER PRIMARY KEY, user_id INTEGER NOT NULL REFERENCES users(id), permission_key TEXT NOT NULL, is_allowed INTEGER NOT NULL DEFAULT 1, UNIQUE(user_id, permission_key));
CREATE TABLE IF NOT EXISTS product_categories(id INTEGER PRIMARY KEY, name TEXT NOT NULL, mini_t400_tax_number INTEGER, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT, parent_id INTEGER);
CREATE TABLE IF NOT EXISTS products(id INTEGER PRIMARY KEY, internal_code TEXT, sku TEXT, name TEXT NOT NULL, category_id INTEGER REFERENCES product_categories(id), unit_name TEXT NOT NULL DEFAULT 'шт', purchase_price NUMERIC NOT NULL DEFAULT 0, retail_price NUMERIC NOT NULL DEFAULT 0, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT, updated_at TEXT, minimum_price NUMERIC NOT NULL DEFAULT 0, minimum_stock NUMERIC NOT NULL DEFAULT 0, mini_t400_tax_number INTEGER NOT NULL DEFAULT 2, is_weighted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS product_price_history(id INTEGER PRIMARY KEY, product_id INTEGER NOT NULL REFERENCES products(id), purchase_price NUMERIC NOT NULL, retail_price NUMERIC NOT NULL, source_type TEXT NOT NULL, reference_id INTEGER, user_id INTEGER, changed_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS product_barcodes(id INTEGER PRIMARY KEY, product_id INTEGER NOT NULL REFERENCES products(id), barcode TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS suppliers(id INTEGER PRIMARY KEY, name TEXT NOT NULL, tax_id TEXT, phone TEXT, comment TEXT, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT);
CREATE TABLE IF NOT EXISTS customers(id INTEGER PRIMARY KEY, name TEXT NOT NULL, phone TEXT, email TEXT, credit_allowed INTEGER NOT NULL DEFAULT 0, credit_limit NUMERIC NOT NULL DEFAULT 0, is_active INTEGER NOT NULL DEFAULT 1, is_deleted INTEGER NOT NULL DEFAULT 0, created_at TEXT);
CREATE TABLE IF NOT EXISTS cash_shifts(id INTEGER PRIMARY KEY, cash_register_id INTEGER NOT NULL REFERENCES cash_registers(id), status TEXT NOT NULL, opening_balance NUMERIC NOT NULL DEFAULT 0, expected_closing_balance NUMERIC, actual_closing_balance NUMERIC, difference NUMERIC, opened_by INTEGER, opened_at TEXT NOT NULL, closed_by INTEGER, closed_at TEXT);
CREATE TABLE IF NOT EXISTS sales(id INTEGER PRIMARY KEY, number TEXT NOT NULL, warehouse_id INTEGER NOT NULL REFERENCES warehouses(id), cash_register_id INTEGER NOT NULL REFERENCES cash_registers(id), cash_shift_id INTEGER REFERENCES cash_shifts(id), customer_id INTEGER REFERENCES customers(id), status TEXT NOT NULL, subtotal NUMERIC NOT NULL DEFAULT 0, discount_amount NUMERIC NOT NULL DEFAULT 0, total_amount NUMERIC NOT NULL DEFAULT 0, created_by INTEGER, created_at TEXT NOT NULL, posted_at TEXT);
CREATE TABLE IF NOT EXISTS sale_items(id INTEGER PRIMARY KEY, sale_id INTEGER NOT NULL REFERENCES sales(id), product_id INTEGER NOT NULL REFERENCES products(id), product_name TEXT NOT NULL, sku TEXT, unit_name TEXT, quantity NUMERIC NOT NULL, unit_price NUMERIC NOT NULL, discount_amount NUMERIC NOT NULL DEFAULT 0, line_total NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL DEFAULT 0, product_code TEXT, barcode TEXT);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY, sale_id INTEGER NOT NULL REFERENCES sales(id), payment_type TEXT NOT NULL, amount NUMERIC NOT NULL, created_at TEXT);
CREATE TABLE IF NOT EXISTS sale_returns(id INTEGER PRIMARY KEY, number TEXT NOT NULL, sale_id INTEGER NOT NULL REFERENCES sales(id), warehouse_id INTEGER REFERENCES warehouses(id), cash_register_id INTEGER REFERENCES cash_registers(id), cash_shift_id INTEGER REFERENCES cash_shifts(id), customer_id INTEGER REFERENCES customers(id), status TEXT NOT NULL, total_amount NUMERIC NOT NULL DEFAULT 0, created_by INTEGER, created_at TEXT NOT NULL, posted_at TEXT);
CREATE TABLE IF NOT EXISTS sale_return_items(id INTEGER PRIMARY KEY, return_id INTEGER NOT NULL REFERENCES sale_returns(id), sale_item_id INTEGER REFERENCES sale_items(id), product_id INTEGER NOT NULL REFERENCES products(id), product_name TEXT, sku TEXT, unit_name TEXT, quantity NUMERIC NOT NULL, unit_price NUMERIC NOT NULL, discount_amount NUMERIC NOT NULL DEFAULT 0, line_total NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sale_return_payments(id INTEGER PRIMARY KEY, return_id INTEGER NOT NULL REFERENCES sale_returns(id), payment_type TEXT NOT NULL, amount NUMERIC NOT NULL, created_at TEXT);
CREATE TABLE IF NOT EXISTS purchases(id INTEGER PRIMARY KEY, number TEXT NOT NULL, supplier_id INTEGER REFERENCES suppliers(id), warehouse_id INTEGER NOT NULL REFERENCES warehouses(id), document_number TEXT, document_date TEXT NOT NULL, comment TEXT, created_by INTEGER, created_at TEXT, supplier_name TEXT);
CREATE TABLE IF NOT EXISTS purchase_sessions(id INTEGER PRIMARY KEY, purchase_id INTEGER NOT NULL REFERENCES purchases(id), number TEXT NOT NULL, session_date TEXT NOT NULL, status TEXT NOT NULL, total_cost NUMERIC NOT NULL DEFAULT 0, total_retail NUMERIC NOT NULL DEFAULT 0, created_by INTEGER, created_at TEXT, posted_by INTEGER, posted_at TEXT);
CREATE TABLE IF NOT EXISTS purchase_items(id INTEGER PRIMARY KEY, session_id INTEGER NOT NULL REFERENCES purchase_sessions(id), product_id INTEGER NOT NULL REFERENCES products(id), quantity NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL, retail_price NUMERIC NOT NULL DEFAULT 0, line_total NUMERIC NOT NULL DEFAULT 0, current_retail_price NUMERIC NOT NULL DEFAULT 0, book_stock_quantity NUMERIC, actual_stock_quantity NUMERIC, mini_t400_tax_number INTEGER, markup_percent NUMERIC);
CREATE TABLE IF NOT EXISTS supplier_payments(id INTEGER PRIMARY KEY, supplier_id INTEGER NOT NULL REFERENCES suppliers(id), purchase_session_id INTEGER REFERENCES purchase_sessions(id), amount NUMERIC NOT NULL, payment_method TEXT NOT NULL, cash_movement_id INTEGER, comment TEXT, user_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS supplier_payment_allocations(id INTEGER PRIMARY KEY, supplier_id INTEGER NOT NULL REFERENCES suppliers(id), purchase_session_id INTEGER NOT NULL REFERENCES purchase_sessions(id), amount NUMERIC NOT NULL, user_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS customer_debt_transactions(id INTEGER PRIMARY KEY, customer_id INTEGER NOT NULL REFERENCES customers(id), sale_id INTEGER REFERENCES sales(id), transaction_type TEXT NOT NULL, amount NUMERIC NOT NULL, payment_type TEXT, comment TEXT, created_by INTEGER, created_at TEXT, due_date TEXT, user_id INTEGER);
CREATE TABLE IF NOT EXISTS cash_movements(id INTEGER PRIMARY KEY, cash_shift_id INTEGER REFERENCES cash_shifts(id), cash_register_id INTEGER REFERENCES cash_registers(id), movement_type TEXT NOT NULL, amount NUMERIC NOT NULL, reference_type TEXT, reference_id INTEGER, supplier_id INTEGER, comment TEXT, created_by INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS stock_movements(id INTEGER PRIMARY KEY, product_id INTEGER NOT NULL REFERENCES products(id), warehouse_id INTEGER NOT NULL REFERENCES warehouses(id), movement_type TEXT NOT NULL, quantity NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL DEFAULT 0, reference_type TEXT, reference_id INTEGER, comment TEXT, created_by INTEGER, created_at TEXT NOT NULL, user_id INTEGER);
CREATE TABLE IF NOT EXISTS audit_log(id INTEGER PRIMARY KEY, user_id INTEGER, action TEXT NOT NULL, entity_type TEXT, entity_id INTEGER, details TEXT, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sync_entity_identity(entity_type TEXT NOT NULL, local_id INTEGER NOT NULL, global_id TEXT NOT NULL UNIQUE, revision INTEGER NOT NULL DEFAULT 1, updated_at TEXT, deleted_at TEXT, PRIMARY KEY(entity_type, local_id));
CREATE TABLE IF NOT EXISTS sync_outbox(id INTEGER PRIMARY KEY, event_id TEXT NOT NULL UNIQUE, device_id TEXT, entity_type TEXT NOT NULL, entity_global_id TEXT NOT NULL, operation TEXT NOT NULL, revision INTEGER NOT NULL, payload_json TEXT, occurred_at TEXT NOT NULL, business_date TEXT, store_global_id TEXT, payload_sha256 TEXT, status TEXT NOT NULL DEFAULT 'Pending', attempt_count INTEGER NOT NULL DEFAULT 0, last_error TEXT, event_type TEXT, contract_name TEXT, source_entity_type TEXT, contract_version INTEGER, source_entity_id INTEGER, source_installation_id TEXT, source_entity_version INTEGER, document_local_time TEXT);
CREATE TABLE IF NOT EXISTS prro_category_fiscal_settings(id INTEGER PRIMARY KEY, store_id INTEGER, category_id INTEGER, tax_group_id INTEGER, uktzed TEXT, marking_mode TEXT, inherit_tax_group TEXT, inherit_uktzed TEXT, inherit_marking_mode TEXT, updated_at TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS prro_store_fiscal_defaults(id INTEGER PRIMARY KEY, store_id INTEGER UNIQUE, tax_group_id INTEGER, marking_mode TEXT, updated_at TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS prro_fiscal_jobs(id INTEGER PRIMARY KEY, operation_type TEXT, fiscal_profile_id INTEGER, status TEXT, last_error TEXT, external_request_id INTEGER, legal_entity_id INTEGER, sale_leg_id INTEGER, fiscal_number TEXT, fiscal_code TEXT, last_transition_note TEXT, provider_type TEXT, preparing_at TEXT, send_started_at TEXT, updated_at TEXT, attempt_count INTEGER, return_leg_id INTEGER, idempotency_key TEXT UNIQUE, fiscal_receipt_number TEXT, created_at TEXT, provider_config_key TEXT, completed_at TEXT);
CREATE TABLE IF NOT EXISTS fiscal_sale_legs(id INTEGER PRIMARY KEY, sale_id INTEGER, legal_entity_id_snapshot INTEGER, status TEXT, fiscal_profile_id INTEGER, provider_type_snapshot TEXT, updated_at TEXT, amount NUMERIC, fiscal_number_snapshot TEXT, provider_config_key_snapshot TEXT, ordinal INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS fiscal_sale_leg_items(id INTEGER PRIMARY KEY, sale_item_id INTEGER, leg_id INTEGER, product_id INTEGER, quantity NUMERIC, unit_price NUMERIC, discount_amount NUMERIC, line_total NUMERIC, route_source TEXT, route_rule_id INTEGER);
CREATE TABLE IF NOT EXISTS fiscal_sale_leg_payments(id INTEGER PRIMARY KEY, payment_type TEXT, leg_id INTEGER, amount NUMERIC);
CREATE TABLE IF NOT EXISTS fiscal_return_legs(id INTEGER PRIMARY KEY, return_id INTEGER, status TEXT, fiscal_profile_id INTEGER, original_sale_leg_id INTEGER, updated_at TEXT, legal_entity_id_snapshot INTEGER, amount NUMERIC, fiscal_number_snapshot TEXT, provider_type_snapshot TEXT, ordinal INTEGER, provider_config_key_snapshot TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS fiscal_return_leg_items(id INTEGER PRIMARY KEY, sale_return_item_id INTEGER, sale_item_id INTEGER, return_leg_id INTEGER, product_id INTEGER, original_sale_leg_item_id INTEGER, quantity NUMERIC, unit_price NUMERIC, discount_amount NUMERIC, line_total NUMERIC);
CREATE TABLE IF NOT EXISTS fiscal_return_leg_payments(id INTEGER PRIMARY KEY, payment_type TEXT, return_leg_id INTEGER, amount NUMERIC);
CREATE TABLE IF NOT EXISTS sale_promotions(id INTEGER PRIMARY KEY, sale_id INTEGER, promotion_id INTEGER, discount_amount NUMERIC);
CREATE TABLE IF NOT EXISTS fiscal_receipts(id INTEGER PRIMARY KEY, status TEXT, request_json TEXT, sale_id INTEGER, provider TEXT, request_id TEXT, created_at TEXT, fiscal_code TEXT, updated_at TEXT, provider_receipt_id TEXT, attempt_count INTEGER NOT NULL DEFAULT 0, document_type TEXT, last_error TEXT, return_id INTEGER, response_json TEXT, fiscalized_at TEXT, next_attempt_at TEXT, provider_shift_id TEXT, local_cash_shift_id INTEGER, fiscal_date TEXT);
CREATE TABLE IF NOT EXISTS fiscal_profiles(id INTEGER PRIMARY KEY, store_id INTEGER, name TEXT, is_default INTEGER NOT NULL DEFAULT 0, is_enabled INTEGER NOT NULL DEFAULT 1, legal_entity_id INTEGER, fiscal_number TEXT, provider_type TEXT, updated_at TEXT, provider_config_key TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS inventory_batches(id INTEGER PRIMARY KEY, product_id INTEGER, quantity NUMERIC, batch_number TEXT, warehouse_id INTEGER, updated_at TEXT, expiry_date TEXT, unit_cost NUMERIC, supplier_id INTEGER, created_by INTEGER, purchase_session_id INTEGER, comment TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS legal_entities(id INTEGER PRIMARY KEY, store_id INTEGER, name TEXT, is_active INTEGER NOT NULL DEFAULT 1, entity_type TEXT, updated_at TEXT, tax_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS fiscal_routing_rules(id INTEGER PRIMARY KEY, store_id INTEGER, is_active INTEGER NOT NULL DEFAULT 1, scope_type TEXT, updated_at TEXT, product_id INTEGER, category_id INTEGER, fiscal_profile_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS promotions(id INTEGER PRIMARY KEY, name TEXT, is_active INTEGER NOT NULL DEFAULT 1, scope_type TEXT, scope_id INTEGER, discount_type TEXT, discount_value NUMERIC, minimum_quantity NUMERIC, customer_group_id INTEGER, promo_code TEXT, starts_at TEXT, ends_at TEXT, created_by INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS customer_group_members(id INTEGER PRIMARY KEY, customer_group_id INTEGER NOT NULL, customer_id INTEGER NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS customer_groups(id INTEGER PRIMARY KEY, is_active INTEGER NOT NULL DEFAULT 1, name TEXT);
CREATE TABLE IF NOT EXISTS mini_t400_product_map(id INTEGER PRIMARY KEY, rro_code TEXT, product_id INTEGER UNIQUE, match_source TEXT, updated_at TEXT);
CREATE TABLE IF NOT EXISTS mini_t400_receipts(id INTEGER PRIMARY KEY, sale_id INTEGER UNIQUE, status TEXT, receipt_before TEXT, receipt_after TEXT, last_error TEXT, created_at TEXT, updated_at TEXT);
CREATE TABLE IF NOT EXISTS mini_t400_return_receipts(id INTEGER PRIMARY KEY, return_id INTEGER UNIQUE, sale_id INTEGER, status TEXT, receipt_before TEXT, receipt_after TEXT, last_error TEXT, created_at TEXT, updated_at TEXT);
CREATE TABLE IF NOT EXISTS mini_t400_deferred_debt_sales(id INTEGER PRIMARY KEY, sale_id INTEGER UNIQUE, status TEXT, original_debt_kopecks INTEGER, original_fingerprint TEXT, last_error TEXT, created_at TEXT, total_kopecks INTEGER, cash_kopecks INTEGER, payment_snapshot_hash TEXT, settled_at TEXT, card_kopecks INTEGER);
CREATE TABLE IF NOT EXISTS mini_t400_sync_log(id INTEGER PRIMARY KEY, product_id INTEGER, rro_code TEXT, direction TEXT, old_price NUMERIC, new_price NUMERIC, status TEXT, details TEXT, user_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS stock_transfer_items(id INTEGER PRIMARY KEY, stock_transfer_id INTEGER, sent_quantity NUMERIC, unit_cost NUMERIC);
CREATE TABLE IF NOT EXISTS loyalty_accounts(id INTEGER PRIMARY KEY, balance NUMERIC, customer_id INTEGER UNIQUE, updated_at TEXT);
CREATE TABLE IF NOT EXISTS loyalty_transactions(id INTEGER PRIMARY KEY, customer_id INTEGER, created_at TEXT, transaction_type TEXT, amount NUMERIC, sale_id INTEGER, comment TEXT, user_id INTEGER);
CREATE TABLE IF NOT EXISTS prro_dps_profile_state(id INTEGER PRIMARY KEY, fiscal_profile_id INTEGER UNIQUE, shift_open INTEGER, next_local_number INTEGER, signer_public_key_id INTEGER, last_check_hash TEXT, environment TEXT, last_status_sync_at TEXT, last_dps_document_id INTEGER, updated_at TEXT, endpoint_host TEXT, endpoint_port TEXT);
CREATE TABLE IF NOT EXISTS prro_dps_exchanges(id INTEGER PRIMARY KEY, job_id INTEGER, delivery_state TEXT, fiscal_profile_id INTEGER, dps_id INTEGER, attempt_number INTEGER, dps_status_code INTEGER, operation_name TEXT, dps_error TEXT, local_number INTEGER, updated_at TEXT, request_sha256 TEXT, response_at TEXT, signed_sha256 TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS debt_payment_allocations(id INTEGER PRIMARY KEY, debt_payment_transaction_id INTEGER, payment_type TEXT, allocation_kind TEXT, credit_debt_transaction_id INTEGER, amount_kopecks INTEGER, source_sale_id INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS supplier_orders(id INTEGER PRIMARY KEY, number TEXT, supplier_id INTEGER, warehouse_id INTEGER, status TEXT, order_date TEXT, created_by INTEGER, created_at TEXT);
CREATE TABLE IF NOT EXISTS supplier_order_items(id INTEGER PRIMARY KEY, supplier_order_id INTEGER, product_id INTEGER, ordered_quantity NUMERIC, unit_cost NUMERIC);
CREATE TABLE IF NOT EXISTS fiscal_shifts(id INTEGER PRIMARY KEY, provider TEXT, local_cash_shift_id INTEGER, provider_shift_id TEXT, status TEXT, created_at TEXT, updated_at TEXT, cash_register_fiscal_number TEXT, opened_at TEXT, closed_at TEXT);
CREATE TABLE IF NOT EXISTS accounting_history_backfill_runs(id INTEGER PRIMARY KEY, preview_id INTEGER, state TEXT, source_installation_id INTEGER, result_sha256 TEXT, error_message TEXT, store_global_id INTEGER, completed_at TEXT, from_date_local TEXT, sale_count INTEGER, return_count INTEGER, purchase_count INTEGER, supplier_payment_count INTEGER, debt_payment_count INTEGER, cash_movement_count INTEGER, max_sale_id INTEGER, max_return_id INTEGER, max_purchase_session_id INTEGER, max_supplier_payment_id INTEGER, max_debt_transaction_id INTEGER, max_cash_movement_id INTEGER, preview_sha256 TEXT, backup_path TEXT, started_by INTEGER, started_at TEXT);
CREATE TABLE IF NOT EXISTS stock_transfers(id INTEGER PRIMARY KEY, number TEXT);
CREATE TABLE IF NOT EXISTS sync_inbox(id INTEGER PRIMARY KEY, event_id TEXT NOT NULL UNIQUE, entity_type TEXT, payload_json TEXT, status TEXT NOT NULL DEFAULT 'Received', received_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS negative_stock_exceptions(id INTEGER PRIMARY KEY, scope_type TEXT NOT NULL, scope_id INTEGER NOT NULL, created_by INTEGER, created_at TEXT, UNIQUE(scope_type, scope_id));
CREATE TABLE IF NOT EXISTS write_offs(id INTEGER PRIMARY KEY, number TEXT NOT NULL, warehouse_id INTEGER NOT NULL REFERENCES warehouses(id), reason TEXT NOT NULL, comment TEXT, status TEXT NOT NULL, revision INTEGER NOT NULL DEFAULT 1, total_cost NUMERIC NOT NULL DEFAULT 0, created_by INTEGER, created_at TEXT NOT NULL, cancelled_at TEXT);
CREATE TABLE IF NOT EXISTS batch_writeoff_allocations(id INTEGER PRIMARY KEY, write_off_id INTEGER NOT NULL REFERENCES write_offs(id), product_id INTEGER NOT NULL REFERENCES products(id), batch_id INTEGER NOT NULL, quantity NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS label_print_log(id INTEGER PRIMARY KEY, product_id INTEGER NOT NULL, copies INTEGER NOT NULL, price NUMERIC NOT NULL, layout TEXT, user_id INTEGER, printed_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS purchase_session_draft_items(id INTEGER PRIMARY KEY, session_id INTEGER NOT NULL REFERENCES purchase_sessions(id), product_id INTEGER NOT NULL REFERENCES products(id), quantity NUMERIC NOT NULL, unit_cost NUMERIC NOT NULL, retail_price NUMERIC NOT NULL DEFAULT 0, line_total NUMERIC NOT NULL DEFAULT 0, current_retail_price NUMERIC NOT NULL DEFAULT 0, markup_percent NUMERIC, mini_t400_tax_number INTEGER, book_stock_quantity NUMERIC, actual_stock_quantity NUMERIC);
CREATE TRIGGER IF NOT EXISTS debt_payment_allocations_immutable BEFORE UPDATE ON debt_payment_allocations BEGIN SELECT RAISE(ABORT,'debt payment allocations are immutable'); END;
CREATE TRIGGER IF NOT EXISTS mini_debt_amounts_immutable BEFORE UPDATE OF sale_id,total_kopecks,original_debt_kopecks,original_fingerprint ON mini_t400_deferred_debt_sales
BEGIN SELECT RAISE(ABORT,'deferred debt receipt amounts are immutable'); END;
CREATE TRIGGER IF NOT EXISTS mini_debt_tenders_once BEFORE UPDATE OF cash_kopecks,card_kopecks,payment_snapshot_hash ON mini_t400_deferred_debt_sales
WHEN NOT (OLD.status='Deferred' AND NEW.status='Ready') BEGIN SELECT RAISE(ABORT,'deferred debt tenders are set once, when the debt is paid'); END;
CREATE TRIGGER IF NOT EXISTS sync_identity_cash_shifts_ai AFTER INSERT ON cash_shifts
BEGIN INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,updated_at) VALUES('CashShift',NEW.id,lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6))),1,strftime('%Y-%m-%dT%H:%M:%fZ','now'));
INSERT INTO sync_outbox(event_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,store_global_id,event_type,contract_name,contract_version,source_entity_type,source_entity_id)
SELECT lower(hex(randomblob(16))),'CashShift',i.global_id,'Created',i.revision,json_object('contract','norvafen.entity-change','version',1,'eventType','CashShiftCreated','entityType','CashShift','entityGlobalId',i.global_id,'operation','Created','revision',i.revision,'storeGlobalId',m.value,'deviceId',NULL,'authority','StoreTransactional','snapshotMode','DeferredAggregate'),
strftime('%Y-%m-%dT%H:%M:%fZ','now'),m.value,'CashShiftCreated','norvafen.entity-change',1,'CashShift',NEW.id FROM sync_entity_identity i LEFT JOIN app_meta m ON m.key='accounting_store_global_id' WHERE i.entity_type='CashShift' AND i.local_id=NEW.id; END;
CREATE TRIGGER IF NOT EXISTS sync_identity_cash_shifts_au AFTER UPDATE ON cash_shifts
BEGIN UPDATE sync_entity_identity SET revision=revision+1,updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE entity_type='CashShift' AND local_id=NEW.id;
INSERT INTO sync_outbox(event_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,store_global_id,event_type,contract_name,contract_version,source_entity_type,source_entity_id)
SELECT lower(hex(randomblob(16))),'CashShift',i.global_id,'Updated',i.revision,json_object('contract','norvafen.entity-change','version',1,'eventType','CashShiftUpdated','entityType','CashShift','entityGlobalId',i.global_id,'operation','Updated','revision',i.revision,'storeGlobalId',m.value,'deviceId',NULL,'authority','StoreTransactional','snapshotMode','DeferredAggregate'),
strftime('%Y-%m-%dT%H:%M:%fZ','now'),m.value,'CashShiftUpdated','norvafen.entity-change',1,'CashShift',NEW.id FROM sync_entity_identity i LEFT JOIN app_meta m ON m.key='accounting_store_global_id' WHERE i.entity_type='CashShift' AND i.local_id=NEW.id; END;
CREATE TRIGGER IF NOT EXISTS mini_debt_receipt_state AFTER UPDATE OF status ON mini_t400_receipts WHEN NEW.status='Done'
BEGIN UPDATE mini_t400_deferred_debt_sales SET status='Done' WHERE sale_id=NEW.sale_id AND status<>'Done'; END;
CREATE INDEX IF NOT EXISTS ix_sale_items_sale ON sale_items(sale_id);
CREATE INDEX IF NOT EXISTS ix_payments_sale ON payments(sale_id);
CREATE INDEX IF NOT EXISTS ix_stock_movements_product ON stock_movements(product_id, warehouse_id);
CREATE INDEX IF NOT EXISTS ix_product_barcodes_barcode ON product_barcodes(barcode);
CREATE INDEX IF NOT EXISTS ix_products_internal_code ON products(internal_code);
CREATE INDEX IF NOT EXISTS ix_purchase_items_session ON purchase_items(session_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_category_fiscal_settings ON prro_category_fiscal_settings(store_id, category_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_routing_rules_product ON fiscal_routing_rules(store_id, product_id) WHERE product_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_routing_rules_category ON fiscal_routing_rules(store_id, category_id) WHERE category_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_inventory_batches_product ON inventory_batches(product_id, warehouse_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_sale_legs_sale ON fiscal_sale_legs(sale_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_sale ON fiscal_receipts(sale_id);
CREATE INDEX IF NOT EXISTS ix_customer_debt_customer ON customer_debt_transactions(customer_id);
CREATE INDEX IF NOT EXISTS ix_cash_movements_shift ON cash_movements(cash_shift_id);
";
    }
}
