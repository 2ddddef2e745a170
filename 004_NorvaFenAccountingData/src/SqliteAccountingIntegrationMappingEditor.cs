/*
 * Maintains per-connection mappings in SQLite from external source keys to accounting records.
 * Organization keys map to organizations over dated intervals, customer or supplier source
 * entities map to counterparties, and cash register or bank account source entities map to
 * analytic dimension values. Each write opens its own connection and transaction, checks that the
 * integration connection is enabled and the target is active, inserts or reactivates the mapping
 * row, and appends an audit row before committing, so a failed check leaves nothing written. Dates
 * are kept as yyyy-MM-dd text and compared as strings, which preserves chronological order.
 * Organization mappings can also be previewed and moved to an earlier start, counting inbox events
 * held in NeedsReview for lack of a mapping.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds no state beyond the connection factory. Every public method opens and disposes its own
    /// connection, so calls share no open connection or transaction.
    /// </summary>
    public sealed class SqliteAccountingIntegrationMappingEditor
    {
        /// <summary>
        /// Source of SQLite connections. Each public method calls Open once and disposes the
        /// connection before returning.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingIntegrationMappingEditor(
            IAccountingConnectionFactory connections)
        {
            // A null factory fails here at construction rather than on the first call.
            if (connections == null)
                throw new ArgumentNullException("connections");

            _connections = connections;
        }

        /// <summary>
        /// Returns the mappings of all three kinds for one connection, inactive ones included.
        /// Reads run with no explicit transaction, as three separate queries filling the three
        /// collections of one snapshot.
        /// </summary>
        public AccountingIntegrationMappingSnapshot List(long connectionId)
        {
            // Non-positive ids are rejected before any connection is opened.
            if (connectionId <= 0L)
                throw new ArgumentOutOfRangeException("connectionId");

            var result = new AccountingIntegrationMappingSnapshot();
            using (SqliteConnection connection = _connections.Open())
            {
                // A null transaction runs the check outside any transaction. An unknown or
                // disabled connection throws, and no list is read.
                DemandConnection(connection, null, connectionId);
                ListOrganizations(connection, connectionId, result);
                ListCounterparties(connection, connectionId, result);
                ListMoneyAccounts(connection, connectionId, result);
            }
            return result;
        }

        /// <summary>
        /// Adds a new dated organization mapping and returns its row id. The interval includes both
        /// ends, and an absent end means open-ended. The insert is refused when it overlaps any
        /// active interval for the same connection and trimmed source key.
        /// </summary>
        public long AddOrganizationMapping(
            long connectionId,
            string sourceOrganizationKey,
            long organizationId,
            DateTime effectiveFrom,
            DateTime? effectiveTo,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            // The reason is validated first, so a bad reason is reported before any identity or
            // date error. The normalized form is what the audit row stores.
            string normalizedReason =
                AccountingConfigurationChangePolicy.DemandReason(reason);
            // The key is tested with IsNullOrWhiteSpace here but trimmed at each later use, so
            // stored and compared keys never carry outer whitespace.
            if (connectionId <= 0L || organizationId <= 0L ||
                string.IsNullOrWhiteSpace(sourceOrganizationKey))
                throw new InvalidOperationException(
                    "Organization mapping identity is incomplete.");

            // Only the calendar date is kept. The time of day is dropped, and no time-zone
            // conversion is applied.
            string fromKey = NormalizeDate(effectiveFrom);
            string toKey = effectiveTo.HasValue
                ? NormalizeDate(effectiveTo.Value)
                : null;
            // For four-digit years, ordinal comparison of yyyy-MM-dd strings matches date order.
            // An end equal to the start is allowed and gives a one-day interval.
            if (toKey != null && string.CompareOrdinal(toKey, fromKey) < 0)
                throw new InvalidOperationException(
                    "Organization mapping effective date range is invalid.");

            // The checks, overlap query, insert and audit share one transaction. If any step
            // throws, disposing the uncommitted transaction rolls all of them back.
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                DemandConnection(connection, tx, connectionId);
                // Only an active organization may become the target of a new mapping.
                DemandActiveOrganization(connection, tx, organizationId);

                long overlapCount;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Two inclusive intervals overlap when each starts on or before the other's
                    // end; a null end on either side is replaced by the far-future sentinel.
                    // Example: an existing interval from day 1 to day 31 and a new one starting on
                    // day 31 overlap because both include day 31, while a new start on day 32 does
                    // not. Inactive rows are ignored, so they never block an insert.
                    cmd.CommandText =
                        "SELECT COUNT(*)\n" +
                        "FROM integration_organization_map\n" +
                        "WHERE connection_id=@connection\n" +
                        "  AND source_organization_key=@key\n" +
                        "  AND is_active=1\n" +
                        "  AND effective_from<=COALESCE(@to,'9999-12-31')\n" +
                        "  AND COALESCE(effective_to,'9999-12-31')>=@from;";
                    cmd.Parameters.AddWithValue("@connection", connectionId);
                    cmd.Parameters.AddWithValue(
                        "@key", sourceOrganizationKey.Trim());
                    cmd.Parameters.AddWithValue("@from", fromKey);
                    // An open end binds as SQL NULL, so COALESCE in the query substitutes the
                    // sentinel for it.
                    cmd.Parameters.AddWithValue(
                        "@to", toKey != null ? (object)toKey : DBNull.Value);
                    overlapCount = Convert.ToInt64(cmd.ExecuteScalar());
                }
                if (overlapCount != 0L)
                    throw new InvalidOperationException(
                        "Organization mapping overlaps an existing active interval.");

                long mapId;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The SELECT runs in the same command right after the insert, so ExecuteScalar
                    // returns the new row id from this connection.
                    cmd.CommandText =
                        "INSERT INTO integration_organization_map(\n" +
                        "connection_id,source_organization_key,organization_id,\n" +
                        "effective_from,effective_to,is_active,created_at_utc)\n" +
                        "VALUES(\n" +
                        "@connection,@key,@organization,@from,@to,1,@now);\n" +
                        "SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@connection", connectionId);
                    cmd.Parameters.AddWithValue(
                        "@key", sourceOrganizationKey.Trim());
                    cmd.Parameters.AddWithValue(
                        "@organization", organizationId);
                    cmd.Parameters.AddWithValue("@from", fromKey);
                    cmd.Parameters.AddWithValue(
                        "@to", toKey != null ? (object)toKey : DBNull.Value);
                    // Creation time is stored as an ISO 8601 round-trip string in UTC.
                    // ToUniversalTime treats a value whose Kind is Unspecified as local time and
                    // shifts it.
                    cmd.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    mapId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // The audit row carries the target organization id and hand-built JSON details.
                // The source key passes through Json for escaping, while the dates are already
                // plain yyyy-MM-dd text. An open end is written as JSON null.
                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    "INTEGRATION_ORG_MAP_ADD",
                    "IntegrationOrganizationMap",
                    mapId.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"connectionId\":" +
                    connectionId.ToString(CultureInfo.InvariantCulture) +
                    ",\"sourceOrganizationKey\":\"" +
                    Json(sourceOrganizationKey.Trim()) +
                    "\",\"effectiveFrom\":\"" + fromKey + "\",\"effectiveTo\":" +
                    (toKey == null ? "null" : "\"" + toKey + "\"") + "}",
                    utcNow);
                // Committing last makes the mapping and its audit row visible together.
                tx.Commit();
                return mapId;
            }
        }

        /// <summary>
        /// Creates or updates the mapping for one customer or supplier source entity and returns
        /// its row id. An existing row for the same connection, type and source id is repointed and
        /// reactivated instead of duplicated.
        /// </summary>
        public long SetCounterpartyMapping(
            long connectionId,
            string sourceEntityType,
            string sourceEntityId,
            long counterpartyId,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            string normalizedReason =
                AccountingConfigurationChangePolicy.DemandReason(reason);
            // Null inputs become empty strings, so the checks below reject them with the identity
            // error.
            string type = (sourceEntityType ?? string.Empty).Trim();
            string sourceId = (sourceEntityId ?? string.Empty).Trim();
            // The type must match exactly and case-sensitively after trimming; only Customer and
            // Supplier pass.
            if (connectionId <= 0L || counterpartyId <= 0L ||
                sourceId.Length == 0 ||
                (type != "Customer" && type != "Supplier"))
                throw new InvalidOperationException(
                    "Counterparty mapping identity is invalid.");

            long resultId;
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                DemandConnection(connection, tx, connectionId);
                // The counterparty must exist, be active and have a compatible type before any
                // mapping row is touched.
                DemandCounterpartyType(connection, tx, counterpartyId, type);

                long? existingId = null;
                long? previousCounterpartyId = null;
                bool wasActive = false;
                // LIMIT 1 reads at most one matching row. If none matches, existingId and
                // previousCounterpartyId stay null, which later selects the insert path and the
                // add audit action.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "SELECT id,counterparty_id,is_active\n" +
                        "FROM integration_counterparty_map\n" +
                        "WHERE connection_id=@connection\n" +
                        "  AND source_entity_type=@type\n" +
                        "  AND source_entity_id=@sourceId\n" +
                        "LIMIT 1;";
                    cmd.Parameters.AddWithValue("@connection", connectionId);
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@sourceId", sourceId);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        if (reader.Read())
                        {
                            existingId = reader.GetInt64(0);
                            previousCounterpartyId = reader.GetInt64(1);
                            wasActive = reader.GetInt32(2) != 0;
                        }
                }

                // The row is already active and points at the requested counterparty. The
                // transaction commits with no write and no audit row, so repeating the same call
                // returns the same id and changes nothing.
                if (existingId.HasValue &&
                    previousCounterpartyId.GetValueOrDefault() ==
                        counterpartyId &&
                    previousCounterpartyId.HasValue &&
                    wasActive)
                {
                    tx.Commit();
                    return existingId.Value;
                }

                // A row that is inactive, or points at another counterparty, is updated in place.
                // Its id and created_at_utc are kept.
                if (existingId.HasValue)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "UPDATE integration_counterparty_map\n" +
                            "SET counterparty_id=@counterparty,\n" +
                            "    is_active=1\n" +
                            "WHERE id=@id;";
                        cmd.Parameters.AddWithValue(
                            "@counterparty", counterpartyId);
                        cmd.Parameters.AddWithValue(
                            "@id", existingId.Value);
                        // Exactly one row must change. Any other count throws, and the transaction
                        // is rolled back on dispose.
                        if (cmd.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Counterparty mapping update failed.");
                    }
                }
                else
                {
                    // No row existed, so a new active row is inserted and its id is read back with
                    // last_insert_rowid.
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "INSERT INTO integration_counterparty_map(\n" +
                            "connection_id,source_entity_type,source_entity_id,\n" +
                            "counterparty_id,is_active,created_at_utc)\n" +
                            "VALUES(\n" +
                            "@connection,@type,@sourceId,@counterparty,1,@now);\n" +
                            "SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@connection", connectionId);
                        cmd.Parameters.AddWithValue("@type", type);
                        cmd.Parameters.AddWithValue("@sourceId", sourceId);
                        cmd.Parameters.AddWithValue(
                            "@counterparty", counterpartyId);
                        cmd.Parameters.AddWithValue(
                            "@now",
                            utcNow.ToUniversalTime().ToString("o"));
                        existingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }

                // No organization id is recorded. The action is REMAP whenever a row already
                // existed, including reactivation of a row that already pointed at this
                // counterparty; the details then show equal previous and new ids. MAP_ADD appears
                // only for a freshly inserted row, whose previous id is JSON null.
                InsertAudit(
                    connection,
                    tx,
                    null,
                    userId,
                    previousCounterpartyId.HasValue
                        ? "INTEGRATION_COUNTERPARTY_REMAP"
                        : "INTEGRATION_COUNTERPARTY_MAP_ADD",
                    "IntegrationCounterpartyMap",
                    existingId.Value.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"connectionId\":" +
                    connectionId.ToString(CultureInfo.InvariantCulture) +
                    ",\"sourceType\":\"" + Json(type) +
                    "\",\"sourceId\":\"" + Json(sourceId) +
                    "\",\"previousCounterpartyId\":" +
                    (previousCounterpartyId.HasValue
                        ? previousCounterpartyId.Value.ToString(
                            CultureInfo.InvariantCulture)
                        : "null") +
                    ",\"newCounterpartyId\":" +
                    counterpartyId.ToString(CultureInfo.InvariantCulture) +
                    "}",
                    utcNow);
                tx.Commit();
                // The id is copied out so it can be returned after the using blocks dispose the
                // transaction and connection.
                resultId = existingId.Value;
            }
            return resultId;
        }

        /// <summary>
        /// Creates or updates the mapping from a cash register or bank account source entity to an
        /// analytic dimension value identified by stable UID, and returns the mapping row id.
        /// </summary>
        public long SetMoneyAccountMapping(
            long connectionId,
            string sourceEntityType,
            string sourceEntityId,
            string dimensionValueStableUid,
            string reason,
            long? userId,
            DateTime utcNow)
        {
            string normalizedReason =
                AccountingConfigurationChangePolicy.DemandReason(reason);
            string sourceType = (sourceEntityType ?? string.Empty).Trim();
            string sourceId = (sourceEntityId ?? string.Empty).Trim();
            string stableUid =
                (dimensionValueStableUid ?? string.Empty).Trim();
            // The source type fixes the dimension type code: CashRegister becomes CashAccount and
            // BankAccount stays BankAccount. Any other value, including an empty one, yields null.
            string dimensionType =
                sourceType == "CashRegister"
                    ? "CashAccount"
                    : sourceType == "BankAccount"
                        ? "BankAccount"
                        : null;
            // This check runs before the identity check, so an unknown source type is reported
            // even when other inputs are also missing.
            if (dimensionType == null)
                throw new InvalidOperationException(
                    "Money mapping source type must be CashRegister or BankAccount.");
            if (connectionId <= 0L || sourceId.Length == 0 ||
                stableUid.Length == 0)
                throw new InvalidOperationException(
                    "Money-account mapping identity is incomplete.");

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx =
                SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                DemandConnection(connection, tx, connectionId);
                // Requires exactly one active value with this UID under an active dimension type
                // of the derived code.
                DemandActiveDimensionValue(
                    connection, tx, dimensionType, stableUid);

                long? existingId = null;
                string previousType = null;
                string previousUid = null;
                bool wasActive = false;
                // Looks up the existing mapping by connection, source type and source id. The
                // previous type and UID feed both the no-op test and the audit details.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "SELECT id,dimension_type_code,dimension_value_stable_uid,is_active\n" +
                        "FROM integration_money_account_map\n" +
                        "WHERE connection_id=@connection\n" +
                        "  AND source_entity_type=@sourceType\n" +
                        "  AND source_entity_id=@sourceId\n" +
                        "LIMIT 1;";
                    cmd.Parameters.AddWithValue("@connection", connectionId);
                    cmd.Parameters.AddWithValue("@sourceType", sourceType);
                    cmd.Parameters.AddWithValue("@sourceId", sourceId);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                        if (reader.Read())
                        {
                            existingId = reader.GetInt64(0);
                            previousType = reader.GetString(1);
                            previousUid = reader.GetString(2);
                            wasActive = reader.GetInt32(3) != 0;
                        }
                }

                // The stored row already has this dimension type and UID and is active. The
                // transaction commits with no write and no audit row.
                if (existingId.HasValue && previousType == dimensionType &&
                    previousUid == stableUid && wasActive)
                {
                    tx.Commit();
                    return existingId.Value;
                }

                // An existing row is overwritten with the new type and UID and reactivated. Its id
                // and creation time are kept.
                if (existingId.HasValue)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "UPDATE integration_money_account_map\n" +
                            "SET dimension_type_code=@dimensionType,\n" +
                            "    dimension_value_stable_uid=@stableUid,\n" +
                            "    is_active=1\n" +
                            "WHERE id=@id;";
                        cmd.Parameters.AddWithValue(
                            "@dimensionType", dimensionType);
                        cmd.Parameters.AddWithValue("@stableUid", stableUid);
                        cmd.Parameters.AddWithValue(
                            "@id", existingId.Value);
                        // Exactly one row must change; otherwise the exception aborts the
                        // transaction.
                        if (cmd.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Money-account mapping update failed.");
                    }
                }
                else
                {
                    // First mapping for this source entity: a new active row is inserted and its
                    // id is returned by the trailing SELECT.
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "INSERT INTO integration_money_account_map(\n" +
                            "connection_id,source_entity_type,source_entity_id,\n" +
                            "dimension_type_code,dimension_value_stable_uid,is_active,created_at_utc)\n" +
                            "VALUES(\n" +
                            "@connection,@sourceType,@sourceId,@dimensionType,@stableUid,1,@now);\n" +
                            "SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@connection", connectionId);
                        cmd.Parameters.AddWithValue(
                            "@sourceType", sourceType);
                        cmd.Parameters.AddWithValue("@sourceId", sourceId);
                        cmd.Parameters.AddWithValue(
                            "@dimensionType", dimensionType);
                        cmd.Parameters.AddWithValue(
                            "@stableUid", stableUid);
                        cmd.Parameters.AddWithValue(
                            "@now",
                            utcNow.ToUniversalTime().ToString("o"));
                        existingId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }

                // previousType is null only when no row was found, giving MAP_ADD; otherwise the
                // action is REMAP. previousStableUid is JSON null for a new row and the old UID
                // for an updated one.
                InsertAudit(
                    connection,
                    tx,
                    null,
                    userId,
                    previousType == null
                        ? "INTEGRATION_MONEY_MAP_ADD"
                        : "INTEGRATION_MONEY_REMAP",
                    "IntegrationMoneyAccountMap",
                    existingId.Value.ToString(CultureInfo.InvariantCulture),
                    normalizedReason,
                    "{\"connectionId\":" +
                    connectionId.ToString(CultureInfo.InvariantCulture) +
                    ",\"sourceType\":\"" + Json(sourceType) +
                    "\",\"sourceId\":\"" + Json(sourceId) +
                    "\",\"dimensionType\":\"" + Json(dimensionType) +
                    "\",\"previousStableUid\":" +
                    (previousUid == null
                        ? "null"
                        : "\"" + Json(previousUid) + "\"") +
                    ",\"newStableUid\":\"" + Json(stableUid) + "\"}",
                    utcNow);
                tx.Commit();
                return existingId.Value;
            }
        }

        /// <summary>
        /// Earliest local date of a NeedsReview event that failed only for want of this mapping
        /// and falls before its current start; null when there is none.
        /// </summary>
        public DateTime? FindEarliestNeedsReviewOrganizationDate(long mappingId)
        {
            // Reads on its own connection with no transaction. The mapping is loaded whatever its
            // active flag.
            using (SqliteConnection connection = _connections.Open())
            {
                NorvafenOrganizationMappingRow mapping = LoadOrganizationMapping(connection, null, mappingId);
                using (var cmd = connection.CreateCommand())
                {
                    // The first ten characters of document_local_time are taken as its yyyy-MM-dd
                    // date. The error-prefix and state filters match the impact query in
                    // BuildBackdatePreview, so using the returned date as the new start puts the
                    // earliest such event inside the preview's counted range. MIN over no rows
                    // yields NULL.
                    cmd.CommandText =
                        "SELECT MIN(substr(document_local_time,1,10)) FROM integration_inbox\n" +
                        "WHERE connection_id=@connection AND organization_external_key=@key\n" +
                        "  AND state='NeedsReview' AND last_error LIKE 'No active Accounting organization mapping%'\n" +
                        "  AND substr(document_local_time,1,10)<@from;";
                    cmd.Parameters.AddWithValue("@connection", mapping.ConnectionId);
                    cmd.Parameters.AddWithValue("@key", mapping.SourceOrganizationKey);
                    cmd.Parameters.AddWithValue("@from", NormalizeDate(mapping.EffectiveFrom));
                    object value = cmd.ExecuteScalar();
                    // ParseDate requires exactly yyyy-MM-dd, so a stored prefix in any other form
                    // throws FormatException.
                    return value == null || value is DBNull ? (DateTime?)null : ParseDate(Convert.ToString(value));
                }
            }
        }

        /// <summary>
        /// Shows which NeedsReview events an earlier start would cover; nothing is written. The new
        /// start must be earlier than the current one and must not reach another active interval.
        /// </summary>
        public NorvafenOrganizationMappingBackdatePreview PreviewOrganizationMappingBackdate(long mappingId, DateTime effectiveFrom)
        {
            // Runs the same checks and counting as the write path, but with no transaction and no
            // update. Its result can therefore differ from a later BackdateOrganizationMapping
            // call if data changes in between.
            using (SqliteConnection connection = _connections.Open())
                return BuildBackdatePreview(connection, null, mappingId, effectiveFrom);
        }

        /// <summary>
        /// Moves the mapping's start to the earlier date with an audit row in one transaction.
        /// Inbox events stay NeedsReview for manual handling.
        /// </summary>
        public NorvafenOrganizationMappingBackdatePreview BackdateOrganizationMapping(
            long mappingId, DateTime effectiveFrom, string reason, long? userId, DateTime utcNow)
        {
            // The reason is validated before any connection is opened.
            string normalizedReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The preview is rebuilt inside the write transaction, so the active,
                // earlier-start and overlap checks and the impact counts reflect the data at write
                // time, not any earlier preview.
                NorvafenOrganizationMappingBackdatePreview preview = BuildBackdatePreview(connection, tx, mappingId, effectiveFrom);
                string fromKey = NormalizeDate(preview.RequestedEffectiveFrom);
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Requiring is_active=1 again means exactly one row changes only for an active
                    // mapping. A zero count throws, and nothing is committed.
                    cmd.CommandText = "UPDATE integration_organization_map SET effective_from=@from WHERE id=@id AND is_active=1;";
                    cmd.Parameters.AddWithValue("@from", fromKey);
                    cmd.Parameters.AddWithValue("@id", mappingId);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Organization mapping backdate failed.");
                }
                // The audit takes the old start from the mapping loaded before the update,
                // together with the preview's affected NeedsReview count. The returned preview
                // still holds that loaded mapping, so its EffectiveFrom is the pre-update start.
                InsertAudit(connection, tx, preview.Mapping.OrganizationId, userId,
                    "INTEGRATION_ORG_MAP_BACKDATE", "IntegrationOrganizationMap",
                    mappingId.ToString(CultureInfo.InvariantCulture), normalizedReason,
                    "{\"previousEffectiveFrom\":\"" + NormalizeDate(preview.Mapping.EffectiveFrom) +
                    "\",\"effectiveFrom\":\"" + fromKey + "\",\"affectedNeedsReview\":" +
                    preview.AffectedNeedsReviewCount.ToString(CultureInfo.InvariantCulture) + "}",
                    utcNow);
                tx.Commit();
                return preview;
            }
        }

        /// <summary>
        /// Validates a backdate request and counts the inbox events it would cover. The preview and
        /// the write path share it, with tx null for the preview.
        /// </summary>
        private static NorvafenOrganizationMappingBackdatePreview BuildBackdatePreview(
            SqliteConnection connection, SqliteTransaction tx, long mappingId, DateTime effectiveFrom)
        {
            NorvafenOrganizationMappingRow mapping = LoadOrganizationMapping(connection, tx, mappingId);
            // An inactive mapping throws before any date is compared.
            if (!mapping.IsActive)
                throw new InvalidOperationException("Only an active organization mapping can be backdated.");
            string fromKey = NormalizeDate(effectiveFrom);
            string currentKey = NormalizeDate(mapping.EffectiveFrom);
            // The new start must be strictly earlier. An equal or later date throws, so this path
            // never moves a start forward.
            if (string.CompareOrdinal(fromKey, currentKey) >= 0)
                throw new InvalidOperationException("The new organization mapping start must be earlier than the current one.");
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Blocks the move when another active interval for the same connection and key
                // starts before the current start and ends on or after the new start. Example:
                // current start day 20, requested start day 5. Another interval from day 1 to day
                // 4 passes; one from day 1 to day 10 is rejected. Intervals starting on or after
                // the current start are not examined.
                cmd.CommandText =
                    "SELECT COUNT(*) FROM integration_organization_map\n" +
                    "WHERE connection_id=@connection AND source_organization_key=@key AND id<>@id AND is_active=1\n" +
                    "  AND effective_from<@current AND COALESCE(effective_to,'9999-12-31')>=@from;";
                cmd.Parameters.AddWithValue("@connection", mapping.ConnectionId);
                cmd.Parameters.AddWithValue("@key", mapping.SourceOrganizationKey);
                cmd.Parameters.AddWithValue("@id", mappingId);
                cmd.Parameters.AddWithValue("@current", currentKey);
                cmd.Parameters.AddWithValue("@from", fromKey);
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 0L)
                    throw new InvalidOperationException("Organization mapping backdate overlaps an existing active interval.");
            }
            // Parsing the normalized key drops any time of day from the requested start.
            var preview = new NorvafenOrganizationMappingBackdatePreview { Mapping = mapping, RequestedEffectiveFrom = ParseDate(fromKey) };
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Counts NeedsReview events whose last error starts with the missing-mapping
                // message and whose date falls from the new start up to, but not including, the
                // current start. Events already inside the current interval are excluded. Results
                // are grouped and ordered by event type.
                cmd.CommandText =
                    "SELECT event_type,COUNT(*) FROM integration_inbox\n" +
                    "WHERE connection_id=@connection AND organization_external_key=@key\n" +
                    "  AND state='NeedsReview' AND last_error LIKE 'No active Accounting organization mapping%'\n" +
                    "  AND substr(document_local_time,1,10)>=@from AND substr(document_local_time,1,10)<@current\n" +
                    "GROUP BY event_type ORDER BY event_type;";
                cmd.Parameters.AddWithValue("@connection", mapping.ConnectionId);
                cmd.Parameters.AddWithValue("@key", mapping.SourceOrganizationKey);
                cmd.Parameters.AddWithValue("@from", fromKey);
                cmd.Parameters.AddWithValue("@current", currentKey);
                // No matching events leaves Impact empty, and the request is still valid.
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        preview.Impact.Add(new NorvafenOrganizationMappingBackdateImpactRow { EventType = reader.GetString(0), Count = reader.GetInt32(1) });
            }
            return preview;
        }

        /// <summary>
        /// Loads one mapping with its organization's display name. Because the join is inner, a
        /// mapping whose organization row is missing is reported as not found.
        /// </summary>
        private static NorvafenOrganizationMappingRow LoadOrganizationMapping(
            SqliteConnection connection, SqliteTransaction tx, long mappingId)
        {
            // Non-positive ids throw before any query runs.
            if (mappingId <= 0L)
                throw new ArgumentOutOfRangeException("mappingId");
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT m.id,m.connection_id,m.source_organization_key,m.organization_id,o.display_name,\n" +
                    "m.effective_from,m.effective_to,m.is_active\n" +
                    "FROM integration_organization_map m JOIN organizations o ON o.id=m.organization_id\n" +
                    "WHERE m.id=@id;";
                cmd.Parameters.AddWithValue("@id", mappingId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Organization mapping not found.");
                    return new NorvafenOrganizationMappingRow
                    {
                        MappingId = reader.GetInt64(0),
                        ConnectionId = reader.GetInt64(1),
                        SourceOrganizationKey = reader.GetString(2),
                        OrganizationId = reader.GetInt64(3),
                        OrganizationName = reader.GetString(4),
                        EffectiveFrom = ParseDate(reader.GetString(5)),
                        EffectiveTo = reader.IsDBNull(6) ? (DateTime?)null : ParseDate(reader.GetString(6)),
                        IsActive = reader.GetInt32(7) != 0
                    };
                }
            }
        }

        /// <summary>
        /// Lists every organization mapping for the connection, inactive ones included, ordered by
        /// key, then start, then id, so each key's intervals appear in chronological order. The
        /// inner join drops mappings whose organization row is missing.
        /// </summary>
        private static void ListOrganizations(
            SqliteConnection connection,
            long connectionId,
            AccountingIntegrationMappingSnapshot result)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT\n" +
                    "m.id,m.connection_id,m.source_organization_key,\n" +
                    "m.organization_id,o.display_name,m.effective_from,m.effective_to,m.is_active\n" +
                    "FROM integration_organization_map m\n" +
                    "JOIN organizations o ON o.id=m.organization_id\n" +
                    "WHERE m.connection_id=@connection\n" +
                    "ORDER BY m.source_organization_key,m.effective_from,m.id;";
                cmd.Parameters.AddWithValue("@connection", connectionId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Organizations.Add(
                            new NorvafenOrganizationMappingRow
                            {
                                MappingId = reader.GetInt64(0),
                                ConnectionId = reader.GetInt64(1),
                                SourceOrganizationKey = reader.GetString(2),
                                OrganizationId = reader.GetInt64(3),
                                OrganizationName = reader.GetString(4),
                                EffectiveFrom = ParseDate(
                                    reader.GetString(5)),
                                EffectiveTo = reader.IsDBNull(6)
                                    ? (DateTime?)null
                                    : ParseDate(reader.GetString(6)),
                                IsActive = reader.GetInt32(7) != 0
                            });
            }
        }

        /// <summary>
        /// Follows the same pattern for counterparty mappings, grouped by source type and id. The
        /// inner join omits any mapping whose counterparty row is missing.
        /// </summary>
        private static void ListCounterparties(
            SqliteConnection connection,
            long connectionId,
            AccountingIntegrationMappingSnapshot result)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT\n" +
                    "m.id,m.connection_id,m.source_entity_type,m.source_entity_id,\n" +
                    "m.counterparty_id,c.display_name,m.is_active\n" +
                    "FROM integration_counterparty_map m\n" +
                    "JOIN counterparties c ON c.id=m.counterparty_id\n" +
                    "WHERE m.connection_id=@connection\n" +
                    "ORDER BY m.source_entity_type,m.source_entity_id,m.id;";
                cmd.Parameters.AddWithValue("@connection", connectionId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Counterparties.Add(
                            new NorvafenCounterpartyMappingRow
                            {
                                MappingId = reader.GetInt64(0),
                                ConnectionId = reader.GetInt64(1),
                                SourceEntityType = reader.GetString(2),
                                SourceEntityId = reader.GetString(3),
                                CounterpartyId = reader.GetInt64(4),
                                CounterpartyName = reader.GetString(5),
                                IsActive = reader.GetInt32(6) != 0
                            });
            }
        }

        /// <summary>
        /// Left joins keep a money-account mapping in the list when its dimension type code or
        /// stable UID no longer resolves; DimensionValueName is then null. The value is matched
        /// through the type's id, so the same UID under a different type does not supply the name.
        /// </summary>
        private static void ListMoneyAccounts(
            SqliteConnection connection,
            long connectionId,
            AccountingIntegrationMappingSnapshot result)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT\n" +
                    "m.id,m.connection_id,m.source_entity_type,m.source_entity_id,\n" +
                    "m.dimension_type_code,m.dimension_value_stable_uid,\n" +
                    "v.display_name,m.is_active\n" +
                    "FROM integration_money_account_map m\n" +
                    "LEFT JOIN analytic_dimension_types t ON t.code=m.dimension_type_code\n" +
                    "LEFT JOIN analytic_dimension_values v\n" +
                    "  ON v.dimension_type_id=t.id\n" +
                    " AND v.stable_uid=m.dimension_value_stable_uid\n" +
                    "WHERE m.connection_id=@connection\n" +
                    "ORDER BY m.source_entity_type,m.source_entity_id,m.id;";
                cmd.Parameters.AddWithValue("@connection", connectionId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.MoneyAccounts.Add(
                            new NorvafenMoneyAccountMappingRow
                            {
                                MappingId = reader.GetInt64(0),
                                ConnectionId = reader.GetInt64(1),
                                SourceEntityType = reader.GetString(2),
                                SourceEntityId = reader.GetString(3),
                                DimensionTypeCode = reader.GetString(4),
                                DimensionValueStableUid =
                                    reader.GetString(5),
                                DimensionValueName =
                                    reader.IsDBNull(6)
                                        ? null
                                        : reader.GetString(6),
                                IsActive = reader.GetInt32(7) != 0
                            });
            }
        }

        /// <summary>
        /// Throws unless exactly one enabled connection has this id. tx may be null when the check
        /// runs outside a transaction.
        /// </summary>
        private static void DemandConnection(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT COUNT(*)\n" +
                    "FROM integration_connections\n" +
                    "WHERE id=@id\n" +
                    "  AND is_enabled=1;";
                cmd.Parameters.AddWithValue("@id", connectionId);
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 1L)
                    throw new InvalidOperationException(
                        "Integration connection not found or disabled.");
            }
        }

        /// <summary>
        /// Uses the same exact-count test for an active organization row.
        /// </summary>
        private static void DemandActiveOrganization(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT COUNT(*)\n" +
                    "FROM organizations\n" +
                    "WHERE id=@id\n" +
                    "  AND is_active=1;";
                cmd.Parameters.AddWithValue("@id", organizationId);
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 1L)
                    throw new InvalidOperationException(
                        "Accounting Organization not found or inactive.");
            }
        }

        /// <summary>
        /// A counterparty typed Both accepts either source type. Customer sources need Customer or
        /// Both, and Supplier sources need Supplier or Both.
        /// </summary>
        private static void DemandCounterpartyType(
            SqliteConnection connection,
            SqliteTransaction tx,
            long counterpartyId,
            string sourceType)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT counterparty_type,is_active\n" +
                    "FROM counterparties\n" +
                    "WHERE id=@id\n" +
                    "LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", counterpartyId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // The Read test comes first, so the flag is never read from an absent row. A
                    // missing row and an inactive row give the same error.
                    if (!reader.Read() || reader.GetInt32(1) == 0)
                        throw new InvalidOperationException(
                            "Accounting Counterparty not found or inactive.");
                    string type = reader.GetString(0);
                    if (sourceType == "Customer" &&
                        type != "Customer" && type != "Both")
                        throw new InvalidOperationException(
                            "Customer source cannot map to Supplier-only Counterparty.");
                    if (sourceType == "Supplier" &&
                        type != "Supplier" && type != "Both")
                        throw new InvalidOperationException(
                            "Supplier source cannot map to Customer-only Counterparty.");
                }
            }
        }

        /// <summary>
        /// Counts active values with this UID under an active type with this code. Any count other
        /// than one, zero or more, throws.
        /// </summary>
        private static void DemandActiveDimensionValue(
            SqliteConnection connection,
            SqliteTransaction tx,
            string dimensionType,
            string stableUid)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT COUNT(*)\n" +
                    "FROM analytic_dimension_types t\n" +
                    "JOIN analytic_dimension_values v ON v.dimension_type_id=t.id\n" +
                    "WHERE t.code=@type\n" +
                    "  AND t.is_active=1\n" +
                    "  AND v.stable_uid=@uid\n" +
                    "  AND v.is_active=1;";
                cmd.Parameters.AddWithValue("@type", dimensionType);
                cmd.Parameters.AddWithValue("@uid", stableUid);
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 1L)
                    throw new InvalidOperationException(
                        "Required active Accounting analytic value not found.");
            }
        }

        /// <summary>
        /// Appends one audit row inside the caller's transaction, so it commits or rolls back with
        /// the change it records. Null organization or user ids bind as SQL NULL.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long? organizationId,
            long? userId,
            string action,
            string entityType,
            string entityId,
            string reason,
            string detailsJson,
            DateTime utcNow)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO accounting_audit_log(\n" +
                    "organization_id,user_id,action_code,entity_type,entity_id,\n" +
                    "reason,details_json,created_at_utc)\n" +
                    "VALUES(\n" +
                    "@organization,@user,@action,@entityType,@entityId,\n" +
                    "@reason,@details,@now);";
                cmd.Parameters.AddWithValue(
                    "@organization",
                    organizationId.HasValue
                        ? (object)organizationId.Value
                        : DBNull.Value);
                cmd.Parameters.AddWithValue(
                    "@user",
                    userId.HasValue ? (object)userId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@action", action);
                cmd.Parameters.AddWithValue("@entityType", entityType);
                cmd.Parameters.AddWithValue("@entityId", entityId);
                cmd.Parameters.AddWithValue("@reason", reason);
                cmd.Parameters.AddWithValue("@details", detailsJson);
                cmd.Parameters.AddWithValue(
                    "@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Formats only the calendar date with the invariant culture. SpecifyKind changes the Kind
        /// flag without shifting ticks, so no time-zone conversion happens; a late-evening value
        /// keeps its own day.
        /// </summary>
        private static string NormalizeDate(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses exactly what NormalizeDate writes. Text in any other form, such as a value with a
        /// time part, throws FormatException. The result is at midnight with Kind Unspecified.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            return DateTime.ParseExact(
                value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None);
        }

        /// <summary>
        /// Escapes text for placement inside a JSON string literal; callers supply the surrounding
        /// quotes. A null value yields an empty string.
        /// </summary>
        private static string Json(string value)
        {
            var builder = new StringBuilder();
            foreach (char character in value ?? string.Empty)
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < 0x20)
                            builder.Append("\\u").Append(
                                ((int)character).ToString(
                                    "x4", CultureInfo.InvariantCulture));
                        else
                            builder.Append(character);
                        break;
                }
            return builder.ToString();
        }
    }
}
