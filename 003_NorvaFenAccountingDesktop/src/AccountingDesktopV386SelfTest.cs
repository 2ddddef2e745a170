/*
 * Exercises registering several NorvaFen source databases against one accounting database. It
 * builds two small source databases with CreateSource, then probes the first and checks its
 * identity and that its file length is unchanged. Next it migrates a fresh Accounting.db and
 * inserts an organization. It then registers both sources, lists them, re-registers the first to
 * test idempotence and mapping extension, summarizes it, and disables the second. Each failed
 * check throws InvalidOperationException with its reason, and the finally block clears SQLite
 * pools before deleting the temp folder so that pooled handles do not block the delete.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Data;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV386SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.386"))
            throw new InvalidOperationException("Current checkpoint must include v0.386 multi-NorvaFen database connections.");

        var root = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-V386SelfTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var firstNorvafen = Path.Combine(root, "store-a.db");
            var secondNorvafen = Path.Combine(root, "store-b.db");
            var accounting = Path.Combine(root, "Accounting.db");

            var firstInstallation = Guid.NewGuid();
            var secondInstallation = Guid.NewGuid();
            // Different outboxEvents values give the two sources different cursors: source A gets
            // one sync_outbox row with max id 1, and source B gets none. That is why the listed
            // pending counts are expected to sum to 1.
            CreateSource(firstNorvafen, firstInstallation, "Компанія А", "Магазин А", outboxEvents: 1);
            CreateSource(secondNorvafen, secondInstallation, "Компанія Б", "Магазин Б", outboxEvents: 0);
            // The length is captured before probing so that the probe's read-only behaviour can be
            // checked by comparing file sizes afterwards.
            var firstSourceSizeBefore = new FileInfo(firstNorvafen).Length;

            // The expected values are what CreateSource seeded: the Store row's global id in
            // sync_entity_identity, the company and store names, and one outbox row with id 1.
            var probe = new NorvafenDatabaseProbeService().Probe(firstNorvafen);
            if (!probe.IsReady || probe.SourceInstallationId != firstInstallation || probe.OutboxMaxId != 1
                || probe.CompanyName != "Компанія А" || probe.StoreName != "Магазин А")
            {
                throw new InvalidOperationException("NorvaFen source probe did not preserve the expected source identity and metadata.");
            }

            var sizeAfter = new FileInfo(firstNorvafen).Length;
            if (sizeAfter != firstSourceSizeBefore)
                throw new InvalidOperationException("Read-only NorvaFen probe changed the source database length.");

            var factory = new SqliteAccountingConnectionFactory(accounting);
            // An ordinal comparison works because migration ids begin with a zero-padded number.
            // Any later id such as one starting with 0314 sorts above "0313_v0.386.sql" and
            // passes, while an earlier latest id fails.
            var migrationResult = new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow);
            if (string.CompareOrdinal(migrationResult.LatestMigrationId, "0313_v0.386.sql") < 0)
                throw new InvalidOperationException("v0.386 multi-source migration is not the latest embedded migration.");

            long organizationId;
            using (var connection = factory.Open())
            using (var command = connection.CreateCommand())
            {
                // The organization is inserted directly because only its row id is needed for the
                // mappings. last_insert_rowid in the same batch returns that id on the same
                // connection.
                command.CommandText = """
                    INSERT INTO organizations(
                    stable_uid,display_name,legal_name,legal_form,tax_id,vat_number,
                    default_currency_code,is_active,created_at_utc,updated_at_utc)
                    VALUES(@uid,'Тестова організація',NULL,'FOP',NULL,NULL,'UAH',1,@now,@now);
                    SELECT last_insert_rowid();
                    """;
                command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D"));
                // Timestamps are stored as round-trip "o" strings.
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                organizationId = Convert.ToInt64(command.ExecuteScalar());
            }

            var service = new SqliteNorvafenDatabaseConnectionService(factory);
            // Source A is registered effective from 2026-08-15 and source B from 2026-08-01. The
            // later re-registration of A uses the earlier date to test how its mapping is
            // extended.
            var firstRegistration = service.Register(
                "Джерело А",
                firstNorvafen,
                organizationId,
                new DateTime(2026, 8, 15),
                "v0.386 self-test registration A",
                null,
                DateTime.UtcNow);
            var secondRegistration = service.Register(
                "Джерело Б",
                secondNorvafen,
                organizationId,
                new DateTime(2026, 8, 1),
                "v0.386 self-test registration B",
                null,
                DateTime.UtcNow);
            // Both calls must report fresh inserts with different connection ids, showing that the
            // two paths are treated as separate sources.
            if (!firstRegistration.Inserted || !secondRegistration.Inserted || firstRegistration.ConnectionId == secondRegistration.ConnectionId)
                throw new InvalidOperationException("Independent NorvaFen sources were not registered independently.");

            // The listing date 2026-08-28 is on or after both registration dates.
            var listed = service.List(new DateTime(2026, 8, 28));
            // Both entries must map to the single organization. The pending counts must add up to
            // 1, which is source A's one outbox event plus zero for source B.
            if (listed.Count != 2 || listed[0].OrganizationId != organizationId || listed[1].OrganizationId != organizationId
                || listed[0].PendingOutboxCount + listed[1].PendingOutboxCount != 1)
            {
                throw new InvalidOperationException("Multi-source catalog, organization mappings, or per-source cursors are incorrect.");
            }

            // The same path as source A, with a new display name and the earlier date 2026-08-01.
            // It must update the existing connection rather than insert one, so the id stays the
            // same and the list still holds two sources.
            var idempotentRegistration = service.Register(
                "Джерело А оновлене",
                firstNorvafen,
                organizationId,
                new DateTime(2026, 8, 1),
                "v0.386 self-test idempotent refresh",
                null,
                DateTime.UtcNow);
            if (idempotentRegistration.Inserted || idempotentRegistration.ConnectionId != firstRegistration.ConnectionId
                || service.List(new DateTime(2026, 8, 28)).Count != 2)
            {
                throw new InvalidOperationException("Repeated NorvaFen source registration is not idempotent.");
            }

            using (var connection = factory.Open())
            using (var command = connection.CreateCommand())
            {
                // Count and earliest start are joined into one string. For example, one open
                // active row starting 2026-08-01 gives "1|2026-08-01", while a second row or a
                // start kept at 2026-08-15 would fail the check. The expected text assumes
                // effective_from is stored as a yyyy-MM-dd string.
                command.CommandText = """
                    SELECT COUNT(*)||'|'||MIN(effective_from)
                    FROM integration_organization_map
                    WHERE connection_id=@connection AND is_active=1 AND effective_to IS NULL;
                    """;
                command.Parameters.AddWithValue("@connection", firstRegistration.ConnectionId);
                var mapping = Convert.ToString(command.ExecuteScalar());
                if (!string.Equals(mapping, "1|2026-08-01", StringComparison.Ordinal))
                    throw new InvalidOperationException("Repeated registration must extend the existing organization mapping without overlap.");
            }

            // CreateSource seeded exactly one Posted sale and, for source A, one outbox row, so
            // both figures should be 1.
            var summary = service.Summarize(firstRegistration.ConnectionId);
            if (summary.PostedSales != 1 || summary.OutboxMaxId != 1)
                throw new InvalidOperationException("Read-only NorvaFen source summary is incorrect.");

            // Only source B is disabled. The check below does not depend on list order, because it
            // only requires that the two listed sources are not both enabled.
            service.SetEnabled(secondRegistration.ConnectionId, false, "v0.386 self-test disable source", null, DateTime.UtcNow);
            var afterDisable = service.List(new DateTime(2026, 8, 28));
            if (afterDisable[0].IsEnabled && afterDisable[1].IsEnabled)
                throw new InvalidOperationException("A single NorvaFen source cannot be disabled independently.");
        }
        finally
        {
            // Clearing the pools releases pooled handles to all three databases before the folder
            // is deleted. Cleanup errors are swallowed so they cannot replace an earlier test
            // failure.
            try { SqliteConnection.ClearAllPools(); } catch { /* self-test cleanup only */ }
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { /* self-test cleanup only */ }
        }
    }

    /// <summary>
    /// Creates a NorvaFen-shaped source database at databasePath. It is seeded with one company,
    /// store, warehouse, cash register and product, one Posted sale of 100 with a cost of 60 paid
    /// fully in cash, and outboxEvents rows in sync_outbox. The tables are created without IF NOT
    /// EXISTS, so the file must not already contain them.
    /// </summary>
    internal static void CreateSource(string databasePath, Guid installationId, string companyName, string storeName, int outboxEvents)
    {
        // One sale global id is shared by the Sale identity row and every outbox event's
        // entity_global_id, so the events point at the seeded sale.
        var saleGlobal = Guid.NewGuid().ToString("D");
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // All statements run as a single multi-statement batch on one command. The Store
            // identity row carries the installation id that the probe is expected to report.
            command.CommandText = """
                CREATE TABLE app_meta(key TEXT PRIMARY KEY,value TEXT NOT NULL);
                CREATE TABLE companies(id INTEGER PRIMARY KEY,name TEXT NOT NULL);
                CREATE TABLE stores(id INTEGER PRIMARY KEY,name TEXT NOT NULL);
                CREATE TABLE warehouses(id INTEGER PRIMARY KEY,store_id INTEGER,name TEXT,is_active INTEGER,created_at TEXT);
                CREATE TABLE cash_registers(id INTEGER PRIMARY KEY,store_id INTEGER,name TEXT,is_active INTEGER,created_at TEXT);
                CREATE TABLE cash_shifts(id INTEGER PRIMARY KEY);
                CREATE TABLE products(id INTEGER PRIMARY KEY,sku TEXT,name TEXT,unit_name TEXT,internal_code TEXT);
                CREATE TABLE product_barcodes(id INTEGER PRIMARY KEY,product_id INTEGER,barcode TEXT);
                CREATE TABLE sales(id INTEGER PRIMARY KEY,number TEXT,warehouse_id INTEGER,cash_register_id INTEGER,status TEXT,total_amount NUMERIC,created_at TEXT,posted_at TEXT,customer_id INTEGER);
                CREATE TABLE sale_items(id INTEGER PRIMARY KEY,sale_id INTEGER,product_id INTEGER,product_name TEXT,sku TEXT,unit_name TEXT,quantity NUMERIC,unit_price NUMERIC,discount_amount NUMERIC,line_total NUMERIC,unit_cost NUMERIC,product_code TEXT,barcode TEXT);
                CREATE TABLE payments(id INTEGER PRIMARY KEY,sale_id INTEGER,payment_type TEXT,amount NUMERIC,created_at TEXT);
                CREATE TABLE sale_returns(id INTEGER PRIMARY KEY,number TEXT,sale_id INTEGER,warehouse_id INTEGER,cash_register_id INTEGER,customer_id INTEGER,status TEXT,total_amount NUMERIC,created_at TEXT,posted_at TEXT);
                CREATE TABLE sale_return_items(id INTEGER PRIMARY KEY,return_id INTEGER,product_id INTEGER,product_name TEXT,sku TEXT,unit_name TEXT,quantity NUMERIC,unit_price NUMERIC,discount_amount NUMERIC,line_total NUMERIC,unit_cost NUMERIC);
                CREATE TABLE sale_return_payments(id INTEGER PRIMARY KEY,return_id INTEGER,payment_type TEXT,amount NUMERIC,created_at TEXT);
                CREATE TABLE purchases(id INTEGER PRIMARY KEY,number TEXT,supplier_id INTEGER,warehouse_id INTEGER,document_date TEXT);
                CREATE TABLE purchase_sessions(id INTEGER PRIMARY KEY,purchase_id INTEGER,number TEXT,session_date TEXT,status TEXT,total_cost NUMERIC,created_at TEXT,posted_at TEXT);
                CREATE TABLE purchase_items(id INTEGER PRIMARY KEY,session_id INTEGER,product_id INTEGER,quantity NUMERIC,unit_cost NUMERIC,line_total NUMERIC);
                CREATE TABLE suppliers(id INTEGER PRIMARY KEY,name TEXT,tax_id TEXT,is_active INTEGER);
                CREATE TABLE supplier_payments(id INTEGER PRIMARY KEY,supplier_id INTEGER,purchase_session_id INTEGER,amount NUMERIC,payment_method TEXT,cash_movement_id INTEGER,comment TEXT,created_at TEXT);
                CREATE TABLE customers(id INTEGER PRIMARY KEY,name TEXT,is_active INTEGER,is_deleted INTEGER);
                CREATE TABLE customer_debt_transactions(id INTEGER PRIMARY KEY,customer_id INTEGER,transaction_type TEXT,amount NUMERIC,payment_type TEXT,comment TEXT,created_at TEXT);
                CREATE TABLE cash_movements(id INTEGER PRIMARY KEY,cash_shift_id INTEGER,cash_register_id INTEGER,movement_type TEXT,amount NUMERIC,reference_type TEXT,reference_id INTEGER,comment TEXT,created_at TEXT,supplier_id INTEGER);
                CREATE TABLE sync_entity_identity(entity_type TEXT,local_id INTEGER,global_id TEXT,revision INTEGER,deleted_at TEXT);
                CREATE TABLE sync_outbox(id INTEGER PRIMARY KEY,event_id TEXT,device_id TEXT,entity_type TEXT,entity_global_id TEXT,operation TEXT,revision INTEGER,payload_json TEXT,occurred_at TEXT,store_global_id TEXT,payload_sha256 TEXT);
                INSERT INTO app_meta(key,value) VALUES('schema_version','0.21.4');
                INSERT INTO companies(id,name) VALUES(1,@company);
                INSERT INTO stores(id,name) VALUES(1,@store);
                INSERT INTO warehouses(id,store_id,name,is_active,created_at) VALUES(1,1,'Склад',1,@now);
                INSERT INTO cash_registers(id,store_id,name,is_active,created_at) VALUES(1,1,'Каса',1,@now);
                INSERT INTO products(id,sku,name,unit_name,internal_code) VALUES(1,'SKU-1','Тестовий товар','шт','10001');
                INSERT INTO sync_entity_identity(entity_type,local_id,global_id,revision,deleted_at) VALUES('Store',1,@installation,1,NULL);
                INSERT INTO sync_entity_identity(entity_type,local_id,global_id,revision,deleted_at) VALUES('Sale',1,@saleGlobal,1,NULL);
                INSERT INTO sales(id,number,warehouse_id,cash_register_id,status,total_amount,created_at,posted_at,customer_id) VALUES(1,'SALE-000001',1,1,'Posted',100,@now,@now,NULL);
                INSERT INTO sale_items(id,sale_id,product_id,product_name,sku,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost,product_code,barcode) VALUES(1,1,1,'Тестовий товар','SKU-1','шт',1,100,0,100,60,'10001',NULL);
                INSERT INTO payments(id,sale_id,payment_type,amount,created_at) VALUES(1,1,'Cash',100,@now);
                """;
            command.Parameters.AddWithValue("@company", companyName);
            command.Parameters.AddWithValue("@store", storeName);
            command.Parameters.AddWithValue("@installation", installationId.ToString("D"));
            command.Parameters.AddWithValue("@saleGlobal", saleGlobal);
            // A fixed UTC timestamp keeps the seeded rows the same on every run. It is the same
            // value used for the outbox occurred_at.
            command.Parameters.AddWithValue("@now", new DateTime(2026, 8, 28, 10, 0, 0, DateTimeKind.Utc).ToString("o"));
            command.ExecuteNonQuery();
        }

        // Ids run from 1 to outboxEvents, so the max id equals the count. Zero leaves sync_outbox
        // empty.
        for (var outboxOrdinal = 1; outboxOrdinal <= outboxEvents; outboxOrdinal++)
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = """
                INSERT INTO sync_outbox(
                id,event_id,device_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,store_global_id,payload_sha256)
                VALUES(@id,@event,@device,'Sale',@entity,'Updated',1,'{}',@occurred,@store,@hash);
                """;
            insert.Parameters.AddWithValue("@id", outboxOrdinal);
            insert.Parameters.AddWithValue("@event", Guid.NewGuid().ToString("D"));
            insert.Parameters.AddWithValue("@device", Guid.NewGuid().ToString("D"));
            insert.Parameters.AddWithValue("@entity", saleGlobal);
            insert.Parameters.AddWithValue("@occurred", new DateTime(2026, 8, 28, 10, 0, 0, DateTimeKind.Utc).ToString("o"));
            // store_global_id repeats the installation id, matching the Store row in
            // sync_entity_identity.
            insert.Parameters.AddWithValue("@store", installationId.ToString("D"));
            // The value has the 64-character length of a hex SHA-256 digest. It is not computed
            // from the payload.
            insert.Parameters.AddWithValue("@hash", new string('a', 64));
            insert.ExecuteNonQuery();
        }
    }
}
