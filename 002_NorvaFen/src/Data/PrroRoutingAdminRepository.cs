/*
 * Provides the store-scoped data access behind the fiscal routing admin screen, all through
 * SQLite. It reads routing rules joined to their product or category, fiscal profile and legal
 * entity, and offers product and category lookups for pickers. It also edits legal entities and
 * native profiles, soft-disables rules, checks for unfinished fiscal jobs and counts queued jobs
 * by status. Each public method opens and disposes its own connection through
 * Database.OpenConnection, so calls share no state. The check methods return a snapshot taken in a
 * separate connection from any later update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Stateless; every update method stamps updated_at with the current UTC time in round-trip
    /// ("o") ISO 8601 form and throws InvalidOperationException unless exactly one row changed.
    /// </summary>
    public sealed class PrroRoutingAdminRepository
    {
        /// <summary>
        /// Returns every rule of the store, active or not, since the query has no is_active filter.
        /// Inner joins to fiscal_profiles and legal_entities leave out rules whose profile or
        /// entity row is missing. Left joins to products and categories keep rules whose target was
        /// deleted and give them fixed placeholder text as the name.
        /// </summary>
        public List<PrroRoutingAssignmentRow> GetAssignments(long storeId)
        {
            var result = new List<PrroRoutingAssignmentRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // TargetId comes from COALESCE, so product_id wins when set and category_id is
                // used otherwise. "ORDER BY ... 5" sorts by the fifth selected column, the target
                // name, so rows group by scope type, then name, then rule id.
                command.CommandText = @"
SELECT r.id,r.store_id,r.scope_type,
       COALESCE(r.product_id,r.category_id),
       CASE WHEN r.scope_type='Product' THEN COALESCE(p.name,'Товар видалено') ELSE COALESCE(pc.name,'Категорію видалено') END,
       fp.id,fp.name,le.name,fp.provider_type,fp.is_enabled,le.is_active,r.is_active
FROM fiscal_routing_rules r
LEFT JOIN products p ON p.id=r.product_id
LEFT JOIN product_categories pc ON pc.id=r.category_id
JOIN fiscal_profiles fp ON fp.id=r.fiscal_profile_id
JOIN legal_entities le ON le.id=fp.legal_entity_id
WHERE r.store_id=@store
ORDER BY r.scope_type,5,r.id;";
                command.Parameters.AddWithValue("@store", storeId);
                // Flag columns are read as integers and any nonzero value counts as true.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new PrroRoutingAssignmentRow
                        {
                            RuleId = reader.GetInt64(0),
                            StoreId = reader.GetInt64(1),
                            ScopeType = reader.GetString(2),
                            TargetId = reader.GetInt64(3),
                            TargetName = reader.GetString(4),
                            FiscalProfileId = reader.GetInt64(5),
                            FiscalProfileName = reader.GetString(6),
                            LegalEntityName = reader.GetString(7),
                            ProviderType = reader.GetString(8),
                            ProfileEnabled = reader.GetInt64(9) != 0,
                            LegalEntityActive = reader.GetInt64(10) != 0,
                            IsActive = reader.GetInt64(11) != 0
                        });
            }
            return result;
        }

        /// <summary>
        /// Throws for a non-positive storeId, then searches only active products (activeFilter
        /// true).
        /// </summary>
        public List<PrroRoutingLookupItem> FindProducts(long storeId, string query, int limit = 80)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            return FindLookup("products", query, limit, true);
        }

        /// <summary>
        /// Passes activeFilter false, so inactive categories are listed as well.
        /// </summary>
        public List<PrroRoutingLookupItem> FindCategories(long storeId, string query, int limit = 80)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            return FindLookup("product_categories", query, limit, false);
        }

        /// <summary>
        /// A blank or whitespace tax id is stored as NULL. Because store_id is part of the WHERE
        /// clause, an entity belonging to another store counts as not found.
        /// </summary>
        public void UpdateLegalEntity(long storeId, long legalEntityId, string name, string entityType, string taxId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE legal_entities
SET name=@name,entity_type=@type,tax_id=@tax,updated_at=@now
WHERE id=@id AND store_id=@store;";
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@type", entityType);
                command.Parameters.AddWithValue("@tax", string.IsNullOrWhiteSpace(taxId) ? (object)DBNull.Value : taxId);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", legalEntityId);
                command.Parameters.AddWithValue("@store", storeId);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Суб'єкт господарювання не знайдено.");
            }
        }

        /// <summary>
        /// Only profiles whose provider_type is the native value are updated, and only when the
        /// chosen legal entity belongs to the same store. Either failure leaves zero rows changed
        /// and raises the exception below. A blank fiscal number becomes NULL, while
        /// providerConfigKey is stored as given.
        /// </summary>
        public void UpdateNativeProfile(long storeId, long profileId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE fiscal_profiles
SET legal_entity_id=@entity,name=@name,fiscal_number=@fiscal,provider_config_key=@config,updated_at=@now
WHERE id=@id AND store_id=@store AND provider_type=@native
  AND EXISTS(SELECT 1 FROM legal_entities le WHERE le.id=@entity AND le.store_id=@store);";
                command.Parameters.AddWithValue("@entity", legalEntityId);
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(fiscalNumber) ? (object)DBNull.Value : fiscalNumber);
                command.Parameters.AddWithValue("@config", providerConfigKey);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", profileId);
                command.Parameters.AddWithValue("@store", storeId);
                command.Parameters.AddWithValue("@native", "NorvaFenPRRO");
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Native ПРРО профіль не знайдено або вибраний суб'єкт належить іншому магазину.");
            }
        }

        /// <summary>
        /// Soft delete: the row stays and only is_active drops to 0. Disabling an already inactive
        /// rule still matches one row, so it succeeds and refreshes updated_at.
        /// </summary>
        public void DisableRule(long storeId, long ruleId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE fiscal_routing_rules
SET is_active=0,updated_at=@now
WHERE id=@id AND store_id=@store;";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", ruleId);
                command.Parameters.AddWithValue("@store", storeId);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Правило маршрутизації не знайдено.");
            }
        }

        /// <summary>
        /// A job blocks when its status is anything other than Done or Cancelled, for example
        /// Pending, Error or NeedsReview. The count is not limited to a store.
        /// </summary>
        public bool HasBlockingJobsForProfile(long fiscalProfileId)
        {
            return CountScalar(@"
SELECT COUNT(*) FROM prro_fiscal_jobs
WHERE fiscal_profile_id=@id AND status NOT IN ('Done','Cancelled');", "@id", fiscalProfileId) > 0;
        }

        /// <summary>
        /// Same blocking rule, keyed by the legal_entity_id stored on the job row itself.
        /// </summary>
        public bool HasBlockingJobsForLegalEntity(long legalEntityId)
        {
            return CountScalar(@"
SELECT COUNT(*) FROM prro_fiscal_jobs
WHERE legal_entity_id=@id AND status NOT IN ('Done','Cancelled');", "@id", legalEntityId) > 0;
        }

        /// <summary>
        /// True when the store has at least one profile for this entity whose provider type differs
        /// from the native one.
        /// </summary>
        public bool LegalEntityHasNonNativeProfiles(long storeId, long legalEntityId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(*)
FROM fiscal_profiles
WHERE store_id=@store AND legal_entity_id=@entity AND provider_type<>@native;";
                command.Parameters.AddWithValue("@store", storeId);
                command.Parameters.AddWithValue("@entity", legalEntityId);
                command.Parameters.AddWithValue("@native", "NorvaFenPRRO");
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Stores the flag as 1 or 0. An entity of another store is reported as not found, the same
        /// as in UpdateLegalEntity.
        /// </summary>
        public void SetLegalEntityActive(long storeId, long legalEntityId, bool active)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE legal_entities
SET is_active=@active,updated_at=@now
WHERE id=@id AND store_id=@store;";
                command.Parameters.AddWithValue("@active", active ? 1 : 0);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", legalEntityId);
                command.Parameters.AddWithValue("@store", storeId);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Суб'єкт господарювання не знайдено.");
            }
        }

        /// <summary>
        /// Jobs are tied to a store only through their fiscal profile, so the join restricts counts
        /// to native-provider profiles of this store. A status with no jobs keeps the summary's
        /// default value, and a status not listed in the switch is ignored.
        /// </summary>
        public PrroRoutingQueueSummary GetQueueSummary(long storeId)
        {
            var summary = new PrroRoutingQueueSummary();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT j.status,COUNT(*)
FROM prro_fiscal_jobs j
JOIN fiscal_profiles fp ON fp.id=j.fiscal_profile_id
WHERE fp.store_id=@store AND fp.provider_type=@provider
GROUP BY j.status;";
                command.Parameters.AddWithValue("@store", storeId);
                command.Parameters.AddWithValue("@provider", "NorvaFenPRRO");
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var status = reader.GetString(0);
                        // The checked cast throws OverflowException if a count exceeds
                        // int.MaxValue instead of wrapping to a negative number.
                        var count = checked((int)reader.GetInt64(1));
                        switch (status)
                        {
                            case "Pending": summary.Pending = count; break;
                            case "Preparing": summary.Preparing = count; break;
                            case "Sending": summary.Sending = count; break;
                            case "Done": summary.Done = count; break;
                            case "Error": summary.Error = count; break;
                            case "NeedsReview": summary.NeedsReview = count; break;
                            case "Cancelled": summary.Cancelled = count; break;
                        }
                    }
            }
            return summary;
        }

        /// <summary>
        /// The table name is concatenated into the SQL, so it is limited to these two names, while
        /// the search text and limit go in as parameters.
        /// </summary>
        private static List<PrroRoutingLookupItem> FindLookup(string table, string query, int limit, bool activeFilter)
        {
            if (table != "products" && table != "product_categories") throw new InvalidOperationException("Invalid lookup table.");
            // Clamps the limit to the range 1..200; for example 0 becomes 1 and 500 becomes 200.
            if (limit < 1) limit = 1;
            if (limit > 200) limit = 200;
            var result = new List<PrroRoutingLookupItem>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A blank query adds no text filter and returns the first rows by name. Otherwise
                // a row matches on a substring of its name or on its exact id as text. For
                // example, " 42 " gives @q "%42%" and @exact "42", so id 42 and any name
                // containing 42 both match.
                var textFilter = string.IsNullOrWhiteSpace(query) ? string.Empty : " AND (name LIKE @q OR CAST(id AS TEXT)=@exact)";
                command.CommandText = "SELECT id,name FROM " + table + " WHERE 1=1" +
                    (activeFilter ? " AND is_active=1" : string.Empty) + textFilter +
                    " ORDER BY name,id LIMIT @limit;";
                if (!string.IsNullOrWhiteSpace(query))
                {
                    command.Parameters.AddWithValue("@q", "%" + query.Trim() + "%");
                    command.Parameters.AddWithValue("@exact", query.Trim());
                }
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new PrroRoutingLookupItem { Id = reader.GetInt64(0), Name = reader.IsDBNull(1) ? "" : reader.GetString(1) });
            }
            return result;
        }

        /// <summary>
        /// Runs a single-parameter COUNT query on a fresh connection and converts the scalar result
        /// to long using the invariant culture.
        /// </summary>
        private static long CountScalar(string sql, string parameterName, long value)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue(parameterName, value);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
    }
}
