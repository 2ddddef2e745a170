/*
 * Reads accounting events and counterparties from a local NorvaFen SQLite database that is opened
 * read-only. Probe checks the path, the required tables and columns, the identity metadata, that
 * there is a single company and store, the schema version and the outbox contract marker. It
 * reports the outcome as a state string instead of throwing. ReadBatch and ReadCounterparties each
 * run Probe first and throw its message unless the state is ready. They then open a fresh
 * connection and re-check identity with DemandIdentity before reading. ReadBatch pages sync_outbox
 * by id after a cursor and validates each native row through ReadNativeEvent, while
 * ReadRelayCounterparties fetches only the suppliers and customers named in a batch's payloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Holds no state between calls, and each public method opens and disposes its own connection.
    /// </summary>
    internal sealed class AccountingConnectorDataSource
    {
        /// <summary>
        /// Seven fractional digits and no offset. The same pattern is used to parse
        /// document_local_time and to write it back, so the output keeps the stored shape.
        /// </summary>
        private const string LocalTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
        /// <summary>
        /// Probe checks these names case-insensitively and lists every missing one in a single
        /// failure message.
        /// </summary>
        private static readonly string[] RequiredTables = { "app_meta", "companies", "stores", "suppliers", "customers", "sync_entity_identity", "sync_outbox" };

        /// <summary>
        /// Receives only these two properties from each payload JSON. ReadRelayCounterparties
        /// treats a null or non-positive value as no reference.
        /// </summary>
        private sealed class CounterpartyReferences
        {
            public long? CustomerId { get; set; }
            public long? SupplierId { get; set; }
        }

        /// <summary>
        /// Every exception, including a bad path and missing columns from DemandColumns, is caught
        /// and turned into a failure probe with state Invalid or Unavailable, so callers test the
        /// state rather than catching.
        /// </summary>
        public AccountingConnectorProbe Probe(string databasePath)
        {
            string normalized;
            try { normalized = NormalizePath(databasePath); }
            catch (Exception ex) { return Failure(databasePath, "Invalid", "Некоректний шлях до бази NorvaFen: " + ex.Message); }
            // Checking existence first gives a missing file the Unavailable state instead of the
            // Invalid state that a failed SQLite open would produce.
            if (!File.Exists(normalized)) return Failure(normalized, "Unavailable", "Файл бази NorvaFen не знайдено.");
            try
            {
                using (var connection = OpenReadOnly(normalized))
                {
                    HashSet<string> tables = ReadTables(connection);
                    var missing = new List<string>();
                    foreach (var table in RequiredTables) if (!tables.Contains(table)) missing.Add(table);
                    if (missing.Count != 0) return Failure(normalized, "Invalid", "Це не підтримувана база NorvaFen. Відсутні таблиці: " + string.Join(", ", missing) + ".");
                    DemandColumns(connection, "sync_outbox", "id", "event_id", "device_id", "event_type", "contract_name", "contract_version", "store_global_id", "occurred_at", "payload_json", "payload_sha256", "source_installation_id", "source_entity_type", "source_entity_id", "source_entity_version", "document_local_time");
                    DemandColumns(connection, "sync_entity_identity", "entity_type", "local_id", "global_id", "deleted_at");
                    DemandColumns(connection, "suppliers", "id", "name", "tax_id", "is_active");
                    DemandColumns(connection, "customers", "id", "name", "is_active", "is_deleted");
                    Guid sourceId; Guid storeGuid; string identityError;
                    if (!TryReadIdentity(connection, out sourceId, out storeGuid, out identityError)) return Failure(normalized, "Invalid", identityError);
                    // The checked cast makes a count above int.MaxValue throw OverflowException,
                    // which the general catch reports as Invalid.
                    int companies = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM companies;"));
                    int stores = checked((int)ScalarLong(connection, "SELECT COUNT(*) FROM stores;"));
                    // Zero rows fails here just as two or more rows does.
                    if (companies != 1 || stores != 1) return Failure(normalized, "Ambiguous", "Очікується одна компанія та один магазин у кожній базі NorvaFen. Знайдено компаній: " + companies.ToString(CultureInfo.InvariantCulture) + ", магазинів: " + stores.ToString(CultureInfo.InvariantCulture) + ".");
                    string schemaVersion = ReadMeta(connection, "schema_version");
                    if (string.IsNullOrWhiteSpace(schemaVersion)) return Failure(normalized, "Invalid", "У базі NorvaFen немає app_meta.schema_version.");
                    // This marker must match ordinally. ReadBatch applies the same string to each
                    // outbox row's contract_name.
                    if (!string.Equals(ReadMeta(connection, "accounting_outbox_contract"), "norvafen.accounting-event", StringComparison.Ordinal)) return Failure(normalized, "Invalid", "Native Accounting outbox v1 у цій базі не активний.");
                    // The store id is the uppercase D form. ReadNativeEvent compares parsed GUIDs
                    // and DemandIdentity compares case-insensitively, so the casing does not
                    // affect later checks. OutboxMaxId is 0 for an empty outbox because of
                    // COALESCE. DeviceCount ignores null and blank device ids.
                    return new AccountingConnectorProbe {
                        DatabasePath = normalized,
                        State = "Ready",
                        Message = "База NorvaFen доступна лише для читання; native Accounting outbox v1 та стабільна ідентичність підтверджені.",
                        SourceInstallationId = sourceId,
                        StoreGlobalId = storeGuid.ToString("D").ToUpperInvariant(),
                        SchemaVersion = schemaVersion.Trim(),
                        TableCount = tables.Count,
                        OutboxEventCount = ScalarLong(connection, "SELECT COUNT(*) FROM sync_outbox;"),
                        OutboxMaxId = ScalarLong(connection, "SELECT COALESCE(MAX(id),0) FROM sync_outbox;"),
                        CompanyCount = companies,
                        StoreCount = stores,
                        DeviceCount = checked((int)ScalarLong(connection, "SELECT COUNT(DISTINCT device_id) FROM sync_outbox WHERE device_id IS NOT NULL AND trim(device_id)<>'';")),
                        CompanyName = ScalarText(connection, "SELECT name FROM companies ORDER BY id LIMIT 1;"),
                        StoreName = ScalarText(connection, "SELECT name FROM stores ORDER BY id LIMIT 1;"),
                        SourceLastWriteAtUtc = File.GetLastWriteTimeUtc(normalized)
                    };
                }
            }
            catch (UnauthorizedAccessException ex) { return Failure(normalized, "Unavailable", "Немає доступу до бази NorvaFen: " + ex.Message); }
            catch (IOException ex) { return Failure(normalized, "Unavailable", "Не вдалося прочитати базу NorvaFen: " + ex.Message); }
            catch (SqliteException ex) { return Failure(normalized, "Invalid", "SQLite не відкрив базу NorvaFen у read-only режимі: " + ex.Message); }
            catch (Exception ex) { return Failure(normalized, "Invalid", ex.Message); }
        }

        /// <summary>
        /// Returns up to limit outbox rows with id greater than cursor, in id order. CursorAfter is
        /// the last row consumed, and callers pass it back as the next cursor.
        /// </summary>
        public AccountingConnectorBatch ReadBatch(string databasePath, long cursor, int limit)
        {
            if (cursor < 0) throw new InvalidOperationException("Курсор джерела не може бути від’ємним.");
            if (limit < 1 || limit > 5000) throw new InvalidOperationException("Розмір пакета NorvaFen має бути від 1 до 5000 подій.");
            // Probe opens and closes its own connection. The connection opened below is new, so
            // DemandIdentity repeats the identity check against what Probe saw.
            AccountingConnectorProbe probe = Probe(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            // CursorAfter starts at cursor, so an empty read returns the caller's cursor
            // unchanged.
            var batch = new AccountingConnectorBatch { ProtocolVersion = "1", SourceInstallationId = probe.SourceInstallationId, StoreGlobalId = probe.StoreGlobalId, CursorBefore = cursor, CursorAfter = cursor, SourceOutboxMaxId = probe.OutboxMaxId };
            // Starts from a fixed 512-byte allowance, and each accepted event adds its
            // EstimateWireBytes value.
            int wire = 512;
            bool stoppedOnSize = false;
            using (var connection = OpenReadOnly(probe.DatabasePath))
            {
                DemandIdentity(connection, probe.SourceInstallationId, probe.StoreGlobalId);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT id,event_id,event_type,contract_name,contract_version,store_global_id,
       occurred_at,payload_json,payload_sha256,source_installation_id,
       source_entity_type,source_entity_id,source_entity_version,document_local_time
FROM sync_outbox
WHERE id>@cursor
ORDER BY id
LIMIT @limit;";
                    command.Parameters.AddWithValue("@cursor", cursor);
                    command.Parameters.AddWithValue("@limit", limit);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            long id = reader.GetInt64(0);
                            string contractName = Text(reader, 3);
                            // Rows with another contract are consumed but not returned. They count
                            // as read and skipped, and the cursor moves past them so they are not
                            // fetched again.
                            if (!string.Equals(contractName, "norvafen.accounting-event", StringComparison.Ordinal))
                            {
                                batch.ReadCount++;
                                batch.SkippedCount++;
                                batch.CursorAfter = id;
                                continue;
                            }
                            // Any invalid native row throws out of ReadBatch, so no batch is
                            // returned and the caller's cursor does not advance past that row.
                            AccountingConnectorEvent item = ReadNativeEvent(reader, probe.SourceInstallationId, probe.StoreGlobalId);
                            int itemWire = EstimateWireBytes(item);
                            // The cap applies only once an event is already held, so a single
                            // oversized event is still returned on its own. On a break the current
                            // row is not consumed, and the next call starts with it.
                            if (batch.Events.Count > 0 && wire + itemWire > 33488896) { stoppedOnSize = true; break; }
                            batch.ReadCount++; batch.CursorAfter = id; batch.Events.Add(item); wire += itemWire;
                        }
                    }
                }
            }
            // Rows inserted after Probe can have ids above the probed maximum, so the maximum is
            // raised to keep the ReachedEnd comparison meaningful.
            batch.SourceOutboxMaxId = Math.Max(batch.SourceOutboxMaxId, batch.CursorAfter);
            // A short read not caused by the size cap means the table ran out before the limit;
            // otherwise the end is reached once the cursor meets the known maximum id.
            batch.ReachedEnd = (!stoppedOnSize && batch.ReadCount < limit) || batch.CursorAfter >= batch.SourceOutboxMaxId;
            return batch;
        }

        /// <summary>
        /// Returns the whole supplier and customer directory, ordered by type text, then name, then
        /// id. Suppliers come first because "Customer" sorts before "Supplier"? No: ORDER BY 1 puts
        /// Customer rows before Supplier rows.
        /// </summary>
        public IList<AccountingConnectorCounterparty> ReadCounterparties(string databasePath)
        {
            AccountingConnectorProbe probe = Probe(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            var result = new List<AccountingConnectorCounterparty>();
            using (var connection = OpenReadOnly(probe.DatabasePath))
            {
                DemandIdentity(connection, probe.SourceInstallationId, probe.StoreGlobalId);
                using (var command = connection.CreateCommand())
                {
                    // Deleted customers are reported as inactive whatever is_active holds.
                    // Customers carry no tax id.
                    command.CommandText = @"
SELECT 'Supplier',id,name,tax_id,is_active FROM suppliers
UNION ALL
SELECT 'Customer',id,name,NULL,CASE WHEN is_deleted=0 THEN is_active ELSE 0 END FROM customers
ORDER BY 1,3,2;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) result.Add(new AccountingConnectorCounterparty { SourceEntityType = reader.GetString(0), SourceEntityId = reader.GetInt64(1), DisplayName = reader.GetString(2), TaxId = Text(reader,3), IsActive = reader.GetInt32(4) != 0 });
                }
            }
            return result;
        }

        // Opens the database read-only. It never asserts WAL, performs WAL
        // maintenance, or checkpoints NorvaFen; PRAGMA query_only forbids invisible writes.
        internal static SqliteConnection OpenReadOnly(string databasePath)
        {
            // Pooling is off so that disposing a connection releases the file. NormalizePath runs
            // again here, so direct callers also get the UNC rejection.
            var builder = new SqliteConnectionStringBuilder {
                DataSource = NormalizePath(databasePath),
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // query_only=ON makes any write statement on this connection fail. busy_timeout=3000
            // waits up to 3000 ms for a lock before an operation fails.
            using (var command = connection.CreateCommand()) { command.CommandText = "PRAGMA query_only=ON; PRAGMA busy_timeout=3000;"; command.ExecuteNonQuery(); }
            return connection;
        }

        // reads only the customers/suppliers referenced by the batch, not the whole local directory
        internal IList<AccountingConnectorCounterparty> ReadRelayCounterparties(string databasePath, AccountingConnectorBatch batch)
        {
            // HashSets collapse repeated references, so an id named by many events is queried
            // once.
            var supplierIds = new HashSet<long>(); var customerIds = new HashSet<long>();
            foreach (AccountingConnectorEvent item in batch.Events) {
                // A payload that fails to deserialize makes the whole call throw.
                CounterpartyReferences refs = AccountingConnectorJson.Deserialize<CounterpartyReferences>(item.PayloadJson);
                if (refs.SupplierId.GetValueOrDefault() > 0) supplierIds.Add(refs.SupplierId.Value);
                if (refs.CustomerId.GetValueOrDefault() > 0) customerIds.Add(refs.CustomerId.Value);
            }
            // The bound counts distinct ids across both types. Exceeding it throws rather than
            // splitting the lookup into several queries.
            if (supplierIds.Count + customerIds.Count > 400)
                throw new InvalidOperationException("Relay counterparty batch exceeds its safe bound.");
            var result = new List<AccountingConnectorCounterparty>();
            // No Probe runs here. Identity is checked against the batch's own source and store
            // ids, so a batch read from another database is refused.
            using (var connection = OpenReadOnly(databasePath))
            {
                DemandIdentity(connection, batch.SourceInstallationId, batch.StoreGlobalId);
                foreach (string type in new[]{"Supplier","Customer"})
                {
                    var ids = type == "Supplier" ? supplierIds : customerIds;
                    if (ids.Count == 0) continue;
                    using (var command = connection.CreateCommand())
                    {
                        var names = new List<string>();
                        // Each id becomes its own parameter (@p0, @p1, …), so the SQL text
                        // contains only parameter names.
                        foreach (long id in ids) { string name = "@p" + names.Count.ToString(CultureInfo.InvariantCulture); names.Add(name); command.Parameters.AddWithValue(name, id); }
                        // Ids with no matching row are simply absent from the result.
                        command.CommandText = type == "Supplier"
                            ? "SELECT id,name,tax_id,is_active FROM suppliers WHERE id IN (" + string.Join(",", names) + ");"
                            : "SELECT id,name,NULL,CASE WHEN is_deleted=0 THEN is_active ELSE 0 END FROM customers WHERE id IN (" + string.Join(",", names) + ");";
                        using (var reader = command.ExecuteReader())
                            while (reader.Read()) result.Add(new AccountingConnectorCounterparty { SourceEntityType = type, SourceEntityId = reader.GetInt64(0), DisplayName = reader.GetString(1), TaxId = Text(reader,2), IsActive = reader.GetInt32(3) != 0 });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Column ordinals follow the SELECT order in ReadBatch. Each rule breach throws
        /// InvalidOperationException, and only a row passing every check becomes an event.
        /// </summary>
        private static AccountingConnectorEvent ReadNativeEvent(SqliteDataReader reader, Guid expectedSourceId, string expectedStoreId)
        {
            string eventIdText = Text(reader, 1), eventType = Text(reader, 2);
            // A null contract_version becomes 0 and is then rejected by the version check.
            int schema = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
            string store = Text(reader, 5), occurred = Text(reader, 6), payload = Text(reader, 7), payloadHash = Text(reader, 8);
            string sourceRaw = Text(reader, 9), entityType = Text(reader, 10), entityIdText = Text(reader, 11);
            long entityVersion = reader.IsDBNull(12) ? 0 : reader.GetInt64(12); string documentLocalTime = Text(reader, 13);
            if (schema != 1) throw new InvalidOperationException("Accounting event має непідтримувану версію контракту.");
            Guid eventId;
            if (!Guid.TryParse(eventIdText, out eventId) || eventId == Guid.Empty) throw new InvalidOperationException("Accounting event має некоректний EventId.");
            Guid sourceId; Guid storeGuid; Guid expectedStoreGuid;
            if (!Guid.TryParse(sourceRaw, out sourceId) || sourceId != expectedSourceId) throw new InvalidOperationException("Accounting event належить іншій інсталяції NorvaFen.");
            // The store is compared as parsed GUIDs, so casing or brace differences between the
            // row and the probe's uppercase text do not matter.
            if (!Guid.TryParse(store, out storeGuid) || !Guid.TryParse(expectedStoreId, out expectedStoreGuid) || storeGuid != expectedStoreGuid) throw new InvalidOperationException("Accounting event належить іншому магазину.");
            // An unknown entity type throws inside ExpectedEventType before any comparison
            // happens.
            if (!string.Equals(eventType, ExpectedEventType(entityType), StringComparison.Ordinal)) throw new InvalidOperationException("Тип Accounting event не відповідає вихідному документу.");
            // The upper limit is int.MaxValue, so the later checked cast to int cannot overflow.
            if (entityVersion < 1 || entityVersion > 2147483647) throw new InvalidOperationException("Accounting event має некоректну версію документа.");
            long sourceEntityId;
            // NumberStyles.None accepts digits only. "42" passes, while "+42", " 42" and "0" are
            // rejected.
            if (!long.TryParse(entityIdText, NumberStyles.None, CultureInfo.InvariantCulture, out sourceEntityId) || sourceEntityId < 1) throw new InvalidOperationException("Accounting event має некоректний ID документа.");
            // Payloads over 4194304 UTF-8 bytes are rejected, as are null or blank payloads.
            if (string.IsNullOrWhiteSpace(payload) || Encoding.UTF8.GetByteCount(payload) > 4194304) throw new InvalidOperationException("Accounting event має порожній або завеликий payload.");
            // The stored hash is compared with the lowercase hex SHA-256 of the payload's UTF-8
            // bytes. FixedEquals trims and lowercases both sides, so an uppercase stored hash
            // still matches.
            if (!FixedEquals(payloadHash, Sha256(payload))) throw new InvalidOperationException("SHA-256 Accounting event не відповідає payload.");
            // Keep payload, local fiscal time and UTC creation as separate fields.
            // A row without a local timestamp is rejected; it is never reconstructed from UTC.
            if (!DateTime.TryParseExact(documentLocalTime, LocalTimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime localDocument)) throw new InvalidOperationException("Accounting event має некоректний локальний час документа.");
            DateTimeOffset utcCreated;
            // RoundtripKind keeps any offset or Z in the stored text. The value is converted to
            // UTC with the "o" format for output.
            if (!DateTimeOffset.TryParse(occurred, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utcCreated))
                throw new InvalidOperationException("Accounting event має некоректний UTC-час створення.");
            // Both "DebtTransaction" and "CustomerDebtTransaction" map to the same event type. The
            // output always uses the longer name. DocumentLocalTime is rewritten in
            // LocalTimestampFormat with an unspecified kind, so no time-zone conversion is
            // applied.
            return new AccountingConnectorEvent {
                EventId = eventId, EventType = eventType, SchemaVersion = schema,
                SourceSystem = "NorvaFen", SourceInstallationId = sourceId,
                SourceEntityType = entityType == "DebtTransaction" ? "CustomerDebtTransaction" : entityType,
                SourceEntityId = sourceEntityId.ToString(CultureInfo.InvariantCulture), SourceEntityVersion = checked((int)entityVersion),
                OrganizationExternalKey = expectedStoreGuid.ToString("D").ToUpperInvariant(),
                OccurredAtUtc = utcCreated.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                DocumentLocalTime = DateTime.SpecifyKind(localDocument, DateTimeKind.Unspecified).ToString(LocalTimestampFormat, CultureInfo.InvariantCulture),
                PayloadJson = payload, PayloadSha256 = payloadHash.ToLowerInvariant()
            };
        }

        /// <summary>
        /// Maps each supported source entity type to the only event type allowed for it. Any other
        /// type, including null, throws.
        /// </summary>
        private static string ExpectedEventType(string sourceEntityType)
        {
            switch (sourceEntityType)
            {
                case "Sale": return "SALE_POSTED";
                case "SaleReturn": return "SALE_RETURN_POSTED";
                case "PurchaseSession": return "PURCHASE_SESSION_POSTED";
                case "SupplierPayment": return "SUPPLIER_PAYMENT_POSTED";
                case "DebtTransaction":
                case "CustomerDebtTransaction": return "CUSTOMER_DEBT_PAYMENT_POSTED";
                case "CashMovement": return "CASH_MOVEMENT_POSTED";
                default: throw new InvalidOperationException("Accounting event має непідтримуваний тип документа: " + (sourceEntityType ?? "<null>") + ".");
            }
        }

        /// <summary>
        /// Throws with TryReadIdentity's message when identity cannot be read. Throws a generic
        /// changed-identity message when identity reads fine but differs from the expected source
        /// or store.
        /// </summary>
        private static void DemandIdentity(SqliteConnection connection, Guid expectedSourceId, string expectedStoreText)
        {
            Guid sourceId, storeId; string error;
            if (!TryReadIdentity(connection, out sourceId, out storeId, out error) || sourceId != expectedSourceId || !string.Equals(storeId.ToString("D"), expectedStoreText, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Ідентичність локальної бази змінилася; видачу даних заблоковано." : error);
        }

        /// <summary>
        /// Checks run in this order: exactly one live Store identity row, a non-empty source GUID,
        /// then a store GUID in app_meta equal to that row's GUID. The first failure sets error and
        /// returns false.
        /// </summary>
        private static bool TryReadIdentity(SqliteConnection connection, out Guid sourceId, out Guid storeId, out string error)
        {
            sourceId = Guid.Empty; storeId = Guid.Empty; error = null;
            string sourceText = ReadMeta(connection, "accounting_source_installation_id");
            string storeMetaText = ReadMeta(connection, "accounting_store_global_id");
            // LIMIT 2 is enough to tell one row from more than one.
            var stores = new List<string>(); using (var command = connection.CreateCommand()) { command.CommandText = "\nSELECT global_id FROM sync_entity_identity\nWHERE entity_type='Store' AND deleted_at IS NULL\nORDER BY local_id LIMIT 2;"; using (var reader = command.ExecuteReader()) while (reader.Read()) stores.Add(reader.GetString(0)); }
            if (stores.Count != 1) { error = "База повинна мати рівно одну стабільну ідентичність Store."; return false; }
            if (!Guid.TryParse(sourceText, out sourceId) || sourceId == Guid.Empty) { error = "Accounting SourceInstallationId відсутній або некоректний."; return false; }
            Guid identityGuid;
            if (!Guid.TryParse(storeMetaText, out storeId) || storeId == Guid.Empty || !Guid.TryParse(stores[0], out identityGuid) || identityGuid != storeId) { error = "Accounting StoreGlobalId не збігається зі стабільною ідентичністю магазину."; return false; }
            return true;
        }

        /// <summary>
        /// Trims, expands environment variables and makes the path absolute. A result starting with
        /// two backslashes (a UNC path such as \\server\share\retailpos.db) is rejected.
        /// </summary>
        private static string NormalizePath(string databasePath) { if (string.IsNullOrWhiteSpace(databasePath)) throw new InvalidOperationException("Не вказано файл retailpos.db."); string p = Path.GetFullPath(Environment.ExpandEnvironmentVariables(databasePath.Trim())); if (p.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidOperationException("SQLite через UNC/SMB заборонено; база має бути локальною."); return p; }
        private static HashSet<string> ReadTables(SqliteConnection connection) { var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase); using (var command = connection.CreateCommand()) { command.CommandText = "SELECT name FROM sqlite_master WHERE type='table';"; using (var reader = command.ExecuteReader()) while (reader.Read()) tables.Add(reader.GetString(0)); } return tables; }
        private static void DemandColumns(SqliteConnection connection, string table, params string[] required) { var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase); using (var command = connection.CreateCommand()) { command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");"; using (var reader = command.ExecuteReader()) while (reader.Read()) columns.Add(reader.GetString(1)); } var missing = new List<string>(); foreach (string column in required) if (!columns.Contains(column)) missing.Add(column); if (missing.Count != 0) throw new InvalidOperationException("Таблиця " + table + " не має полів: " + string.Join(", ", missing) + "."); }
        /// <summary>
        /// Convert.ToInt64 turns a null scalar into 0.
        /// </summary>
        private static long ScalarLong(SqliteConnection connection, string sql) { using (var command = connection.CreateCommand()) { command.CommandText = sql; return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        private static string ScalarText(SqliteConnection connection, string sql) { using (var command = connection.CreateCommand()) { command.CommandText = sql; return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// An absent key yields an empty string from Convert.ToString, which callers treat as
        /// missing.
        /// </summary>
        private static string ReadMeta(SqliteConnection connection, string key) { using (var command = connection.CreateCommand()) { command.CommandText = "SELECT value FROM app_meta WHERE key=@key LIMIT 1;"; command.Parameters.AddWithValue("@key", key); return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Only the path, state and message are set. All counts and ids keep their defaults.
        /// </summary>
        private static AccountingConnectorProbe Failure(string path,string state,string message){return new AccountingConnectorProbe{DatabasePath=path,State=state,Message=message??string.Empty};}
        private static string Text(SqliteDataReader reader,int index){return reader.IsDBNull(index)?null:reader.GetString(index);}
        /// <summary>
        /// Produces 64 lowercase hex characters without dashes. Null hashes as an empty string.
        /// </summary>
        private static string Sha256(string value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value??string.Empty))).Replace("-",string.Empty).ToLowerInvariant();}
        /// <summary>
        /// Blank input on either side returns false. For equal lengths, every byte difference is
        /// ORed together rather than stopping at the first mismatch.
        /// </summary>
        private static bool FixedEquals(string left,string right){if(string.IsNullOrWhiteSpace(left)||string.IsNullOrWhiteSpace(right))return false;byte[] a=Encoding.ASCII.GetBytes(left.Trim().ToLowerInvariant()),b=Encoding.ASCII.GetBytes(right.Trim().ToLowerInvariant());if(a.Length!=b.Length)return false;int x=0;for(int i=0;i<a.Length;i++)x|=a[i]^b[i];return x==0;}
        /// <summary>
        /// Estimates each event as a fixed 1024 bytes plus its payload's UTF-8 length.
        /// </summary>
        private static int EstimateWireBytes(AccountingConnectorEvent item){return 1024+Encoding.UTF8.GetByteCount(item.PayloadJson??string.Empty);}
    }
}
