/*
 * Decides whether a SQLite file can serve as a read-only NorvaFen accounting source, and reports
 * the outcome as a state string plus a Ukrainian message rather than by throwing. Probe runs its
 * checks in a fixed order: it normalizes the path, checks that the file exists and opens it
 * read-only. It then requires every table in RequiredTables, demands specific columns per table,
 * and requires one consistent Store GUID. It also validates the optional native contract metadata
 * and the schema version, counts outbox events, companies and stores, and fills the result. Each
 * helper runs its own command on the one connection that Probe opens and disposes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Inspects an NorvaFen SQLite file without writing to it and returns a state of Ready, Invalid,
    /// Ambiguous or Unavailable. Probe never throws; every error becomes a result.
    /// </summary>
    public sealed class NorvafenDatabaseProbeService
    {
        /// <summary>
        /// Every name here must appear among the non-internal tables. ReadTables compares names
        /// ignoring case, and all missing names are listed together in one Invalid message.
        /// </summary>
        private static readonly string[] RequiredTables = {
            "app_meta", "companies", "stores", "warehouses", "cash_registers", "cash_shifts", "products",
            "product_barcodes", "sales", "sale_items", "payments", "sale_returns", "sale_return_items",
            "sale_return_payments", "purchases", "purchase_sessions", "purchase_items", "suppliers",
            "supplier_payments", "customers", "customer_debt_transactions", "cash_movements",
            "sync_entity_identity", "sync_outbox"
        };

        /// <summary>
        /// The first failed check returns at once, so the message names only that problem. Later
        /// checks assume the earlier ones passed, for example the ReadMeta calls rely on app_meta
        /// having been confirmed.
        /// </summary>
        public NorvafenDatabaseProbeResult Probe(string databasePath)
        {
            string normalized;
            try
            {
                // NormalizePath throws on a blank path and Path.GetFullPath may throw on malformed
                // input. Catching here keeps the caller's raw string in the result, because no
                // normalized path exists yet.
                normalized = NormalizePath(databasePath);
            }
            catch (Exception exception)
            {
                return Failure(databasePath, "Invalid", "Некоректний шлях до бази NorvaFen: " + exception.Message);
            }

            // Without this check a missing file would reach the read-only open, which cannot
            // create a file. The resulting SqliteException would then be reported as Invalid
            // instead of Unavailable.
            if (!File.Exists(normalized))
                return Failure(normalized, "Unavailable", "Файл бази NorvaFen не знайдено.");

            try
            {
                using (var connection = OpenReadOnly(normalized))
                {
                    var tables = ReadTables(connection);
                    var missingTables = RequiredTables.Where(t => !tables.Contains(t)).ToList();
                    if (missingTables.Count > 0)
                        return Failure(normalized, "Invalid", "Це не підтримувана база NorvaFen. Відсутні таблиці: " + string.Join(", ", missingTables) + ".");

                    // DemandColumns throws InvalidOperationException, and the final general catch
                    // turns its message into an Invalid result.
                    DemandColumns(connection, "sync_outbox", "id", "event_id", "device_id", "entity_type", "entity_global_id",
                        "operation", "revision", "store_global_id", "occurred_at", "payload_sha256");
                    DemandColumns(connection, "sync_entity_identity", "entity_type", "local_id", "global_id", "revision");
                    DemandColumns(connection, "sales", "id", "status", "total_amount", "posted_at");
                    DemandColumns(connection, "sale_items", "sale_id", "product_id", "product_name", "quantity", "unit_price",
                        "discount_amount", "line_total", "unit_cost");
                    DemandColumns(connection, "payments", "sale_id", "payment_type", "amount", "created_at");
                    DemandColumns(connection, "sale_returns", "id", "number", "sale_id", "warehouse_id", "cash_register_id", "status",
                        "total_amount", "created_at", "posted_at");
                    DemandColumns(connection, "sale_return_items", "return_id", "product_id", "product_name", "quantity",
                        "unit_price", "discount_amount", "line_total", "unit_cost");
                    DemandColumns(connection, "sale_return_payments", "return_id", "payment_type", "amount", "created_at");
                    DemandColumns(connection, "purchases", "id", "number", "supplier_id", "warehouse_id", "document_date");
                    DemandColumns(connection, "purchase_sessions", "id", "purchase_id", "number", "session_date", "status",
                        "total_cost", "created_at", "posted_at");
                    DemandColumns(connection, "purchase_items", "session_id", "product_id", "quantity", "unit_cost", "line_total");
                    DemandColumns(connection, "products", "id", "sku", "name", "unit_name", "internal_code");
                    DemandColumns(connection, "supplier_payments", "id", "supplier_id", "purchase_session_id", "amount", "payment_method",
                        "cash_movement_id", "comment", "created_at");
                    DemandColumns(connection, "suppliers", "id", "name", "tax_id", "is_active");
                    DemandColumns(connection, "customers", "id", "name", "is_active", "is_deleted");
                    DemandColumns(connection, "customer_debt_transactions", "id", "customer_id", "transaction_type", "amount",
                        "payment_type", "comment", "created_at");
                    DemandColumns(connection, "cash_movements", "id", "cash_shift_id", "cash_register_id", "movement_type", "amount",
                        "reference_type", "reference_id", "comment", "created_at", "supplier_id");

                    // ReadDistinct returns at most three values, which is enough to tell zero, one
                    // and several apart.
                    var storeIdentities = ReadDistinct(connection, "global_id", "sync_entity_identity", "entity_type='Store'");
                    if (storeIdentities.Count == 0)
                        return Failure(normalized, "Invalid", "У sync_entity_identity немає стабільної ідентичності Store. Неможливо безпечно ідентифікувати джерело.");
                    if (storeIdentities.Count != 1)
                        return Failure(normalized, "Ambiguous", "База містить кілька глобальних ідентичностей Store. Одне підключення повинно представляти одне джерело NorvaFen.");

                    // An empty predicate adds no extra condition. An empty outbox yields zero
                    // values and is accepted, so the identity table alone then decides the store.
                    var eventStores = ReadDistinct(connection, "store_global_id", "sync_outbox", string.Empty);
                    if (eventStores.Count > 1)
                        return Failure(normalized, "Ambiguous", "База містить події кількох store_global_id. Одне підключення повинно представляти одне джерело NorvaFen.");
                    // The comparison ignores case, so the same GUID written once in lowercase hex
                    // and once in uppercase still matches.
                    if (eventStores.Count == 1 && !string.Equals(storeIdentities[0], eventStores[0], StringComparison.OrdinalIgnoreCase))
                        return Failure(normalized, "Invalid", "Ідентичність Store не збігається зі store_global_id у журналі подій.");
                    // A value that parses as the all-zero GUID is refused, the same as an
                    // unparsable one.
                    if (!Guid.TryParse(storeIdentities[0], out var storeGlobalId) || storeGlobalId == Guid.Empty)
                        return Failure(normalized, "Invalid", "store_global_id бази NorvaFen не є коректним GUID.");

                    // ReadMeta yields an empty string for an absent key. A database without this
                    // key therefore takes the legacy path and is not rejected.
                    var nativeContract = string.Equals(ReadMeta(connection, "accounting_outbox_contract"), "norvafen.accounting-event", StringComparison.Ordinal);
                    // In legacy mode no separate installation id is stored, so the store GUID is
                    // used for it.
                    var sourceInstallationId = storeGlobalId;
                    if (nativeContract)
                    {
                        // Both metadata GUIDs are required only in native mode, and the stored
                        // store GUID must equal the identity found in sync_entity_identity.
                        if (!Guid.TryParse(ReadMeta(connection, "accounting_source_installation_id"), out sourceInstallationId) || sourceInstallationId == Guid.Empty)
                            return Failure(normalized, "Invalid", "Accounting SourceInstallationId відсутній або некоректний.");
                        if (!Guid.TryParse(ReadMeta(connection, "accounting_store_global_id"), out var accountingStoreGlobalId) || accountingStoreGlobalId != storeGlobalId)
                            return Failure(normalized, "Invalid", "Accounting StoreGlobalId не збігається зі стабільною ідентичністю магазину.");
                        // These outbox columns are demanded only when the native contract is
                        // declared. Legacy databases may lack them.
                        DemandColumns(connection, "sync_outbox", "event_type", "contract_name", "contract_version",
                            "payload_json", "source_installation_id", "source_entity_type", "source_entity_id",
                            "source_entity_version", "document_local_time");
                    }

                    // A blank or whitespace-only version fails here. The value is trimmed before
                    // it goes into the result.
                    var schemaVersion = ReadMeta(connection, "schema_version");
                    if (string.IsNullOrWhiteSpace(schemaVersion))
                        return Failure(normalized, "Invalid", "У базі NorvaFen не знайдено app_meta.schema_version.");

                    var count = ScalarLong(connection, "SELECT COUNT(*) FROM sync_outbox;");
                    // COALESCE makes an empty outbox report 0 instead of NULL.
                    var maxId = ScalarLong(connection, "SELECT COALESCE(MAX(id),0) FROM sync_outbox;");
                    // The checked casts throw OverflowException above int.MaxValue. That exception
                    // falls to the general catch and becomes Invalid.
                    var companyCount = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM companies;"));
                    var storeCount = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM stores;"));
                    // Rows whose device_id is NULL or only whitespace are not counted as devices.
                    var deviceCount = checked((int)ScalarLong(connection, "SELECT COUNT(DISTINCT device_id)\nFROM sync_outbox\nWHERE device_id IS NOT NULL AND trim(device_id)<>'';"));
                    // The counts are computed before this test so that the Ambiguous message can
                    // report both numbers, for example two companies and one store.
                    if (companyCount != 1 || storeCount != 1)
                        return Failure(normalized, "Ambiguous", "Очікується одна компанія та один магазин у кожній базі NorvaFen. Знайдено компаній: " + companyCount + ", магазинів: " + storeCount + ".");

                    // StoreGlobalId is the 36-character hyphenated form in uppercase. Company and
                    // store names come from the lowest id row and are null when that name is SQL
                    // NULL.
                    return new NorvafenDatabaseProbeResult
                    {
                        DatabasePath = normalized,
                        State = "Ready",
                        Message = "База NorvaFen доступна лише для читання; схема та стабільна ідентичність джерела підтверджені" + (nativeContract ? "; native Accounting outbox v1 активний." : "; використовується сумісний legacy-адаптер."),
                        SourceInstallationId = sourceInstallationId,
                        StoreGlobalId = storeGlobalId.ToString("D").ToUpperInvariant(),
                        SchemaVersion = schemaVersion.Trim(),
                        TableCount = tables.Count,
                        OutboxEventCount = count,
                        OutboxMaxId = maxId,
                        CompanyCount = companyCount,
                        StoreCount = storeCount,
                        DeviceCount = deviceCount,
                        CompanyName = ReadSingleText(connection, "SELECT name FROM companies ORDER BY id LIMIT 1;"),
                        StoreName = ReadSingleText(connection, "SELECT name FROM stores ORDER BY id LIMIT 1;"),
                        SourceLastWriteAtUtc = File.GetLastWriteTimeUtc(normalized)
                    };
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // Catch order matters. The specific file and SQLite exceptions must come before
                // the final Exception catch, or they would all be reported as Invalid.
                return Failure(normalized, "Unavailable", "Немає доступу до бази NorvaFen: " + exception.Message);
            }
            catch (IOException exception)
            {
                return Failure(normalized, "Unavailable", "Не вдалося прочитати базу NorvaFen: " + exception.Message);
            }
            catch (SqliteException exception)
            {
                // Typically raised when the file opens but is not a readable SQLite database, or
                // when read-only access is refused.
                return Failure(normalized, "Invalid", "SQLite не відкрив базу NorvaFen у read-only режимі: " + exception.Message);
            }
            catch (Exception exception)
            {
                // Catches the column-contract exceptions from DemandColumns, the overflow from the
                // checked casts and any other error, all as Invalid.
                return Failure(normalized, "Invalid", exception.Message);
            }
        }

        /// <summary>
        /// The path is trimmed, environment variables such as %TEMP% are expanded, and the result
        /// is resolved against the current directory. For example, " %TEMP%\r.db " becomes an
        /// absolute path under the temp folder.
        /// </summary>
        internal static string NormalizePath(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new InvalidOperationException("Вкажіть файл retailpos.db.");
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(databasePath.Trim()));
        }

        /// <summary>
        /// The caller owns the returned connection and must dispose it. Pooling is off so that
        /// disposing releases the file. query_only rejects writes on this connection, and
        /// busy_timeout waits up to 2500 ms for a lock held by another writer before failing.
        /// </summary>
        internal static SqliteConnection OpenReadOnly(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
                Pooling = false
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA query_only=ON;" + "\n" + "PRAGMA busy_timeout=2500;";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Skips SQLite's internal sqlite_ tables. The case-insensitive set lets RequiredTables
        /// match regardless of how the table names are cased.
        /// </summary>
        private static HashSet<string> ReadTables(SqliteConnection connection)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name\nFROM sqlite_master\nWHERE type='table' AND name NOT LIKE 'sqlite_%'\nORDER BY name;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(reader.GetString(0));
            }
            return result;
        }

        private static void DemandColumns(SqliteConnection connection, string table, params string[] required)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");";
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) columns.Add(reader.GetString(1));
            }
            var missing = new List<string>();
            foreach (var requiredColumn in required)
                if (!columns.Contains(requiredColumn)) missing.Add(requiredColumn);
            if (missing.Count > 0)
                throw new InvalidOperationException("Таблиця " + table + " не відповідає підтримуваному контракту NorvaFen. Відсутні колонки: " + string.Join(", ", missing) + ".");
        }

        /// <summary>
        /// Column, table and predicate are inserted into the SQL text as written, so callers pass
        /// fixed literals. Blank values are skipped, results are sorted, and LIMIT 3 caps the list.
        /// </summary>
        private static List<string> ReadDistinct(SqliteConnection connection, string column, string table, string predicate)
        {
            var result = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT DISTINCT " + column + " FROM " + table +
                    " WHERE " + column + " IS NOT NULL AND trim(" + column + ")<>''" +
                    (string.IsNullOrWhiteSpace(predicate) ? string.Empty : " AND (" + predicate + ")") +
                    " ORDER BY " + column + " LIMIT 3;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(reader.GetString(0));
            }
            return result;
        }

        /// <summary>
        /// The key is bound as a parameter. When no row matches, ExecuteScalar returns null and
        /// Convert.ToString turns it into an empty string.
        /// </summary>
        private static string ReadMeta(SqliteConnection connection, string key)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM app_meta WHERE key=@key LIMIT 1;";
                command.Parameters.AddWithValue("@key", key);
                var value = command.ExecuteScalar();
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A null scalar converts to 0 through Convert.ToInt64. The counting queries here always
        /// return a row anyway.
        /// </summary>
        internal static long ScalarLong(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns null both when the query yields no row and when the value is SQL NULL.
        /// </summary>
        private static string ReadSingleText(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only the path, state and message are set. Every other field keeps its default, so
        /// callers should read identity and counts only from Ready results.
        /// </summary>
        private static NorvafenDatabaseProbeResult Failure(string path, string state, string message)
        {
            return new NorvafenDatabaseProbeResult { DatabasePath = path, State = state, Message = message };
        }
    }
}
