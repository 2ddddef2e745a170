/*
 * Reads and writes the SQLite tables behind fiscal routing for a store: legal entities, the fiscal
 * profiles tied to them, product- and category-scoped routing rules, and the per-sale legs with
 * their items and payments. Each public method opens its own connection. Writes that need several
 * statements share one write transaction, so an ownership check or the clearing of the old default
 * profile commits or fails together with the insert or update that follows it. GetSnapshot gathers
 * profiles, active rules and product-to-category mappings into one object, and SavePlannedSale
 * stores a plan's legs only while none of that sale's legs has left the Planned status. Text is
 * trimmed and blank optional text becomes NULL on the way in, decimals are stored as
 * invariant-culture strings and timestamps as round-trip strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Data access for the fiscal-routing foundation: legal entities, fiscal profiles,
    /// routing rules and the persisted per-sale plan.
    /// </summary>
    public sealed class FiscalRoutingRepository
    {
        // ------------------------------------------------------------------
        // Directory operations
        // ------------------------------------------------------------------

        public long CreateLegalEntity(LegalEntityRecord entity)
        {
            // All input checks run before a connection is opened, so invalid input never touches
            // the database.
            if (entity == null) throw new ArgumentNullException("entity");
            if (entity.StoreId <= 0) throw new InvalidOperationException("Не вказано магазин для суб'єкта господарювання.");
            if (string.IsNullOrWhiteSpace(entity.Name)) throw new InvalidOperationException("Не вказано назву суб'єкта господарювання.");
            // Throws for any type other than the two accepted spellings, so an unknown entity type
            // is rejected before the insert.
            var type = NormalizeEntityType(entity.EntityType);
            // The "o" round-trip format is the one ParseDate reads back with RoundtripKind, so
            // stored UTC times keep their kind when loaded.
            var now = DateTime.UtcNow.ToString("o");
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The INSERT and the trailing SELECT share one command, so the scalar that is read
                // back is the new row id produced on this same connection.
                cmd.CommandText = @"
INSERT INTO legal_entities(store_id,name,entity_type,tax_id,is_active,created_at,updated_at)
VALUES(@store,@name,@type,@tax,@active,@now,@now);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@store", entity.StoreId);
                cmd.Parameters.AddWithValue("@name", entity.Name.Trim());
                cmd.Parameters.AddWithValue("@type", type);
                // A blank tax ID is stored as NULL. GetLegalEntities turns it back into an empty
                // string through COALESCE.
                cmd.Parameters.AddWithValue("@tax", string.IsNullOrWhiteSpace(entity.TaxId) ? (object)DBNull.Value : entity.TaxId.Trim());
                cmd.Parameters.AddWithValue("@active", entity.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue("@now", now);
                entity.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                tx.Commit();
            }
            // The caller's object receives the normalized type, e.g. "fop" comes back as "FOP".
            // Its timestamps come from a fresh UtcNow, not from the stored string.
            entity.EntityType = type;
            entity.CreatedAt = entity.UpdatedAt = DateTime.UtcNow;
            return entity.Id;
        }

        /// <summary>
        /// The ownership check, the default clearing and the insert share one transaction. If the
        /// check throws, Commit is never reached and the disposed transaction leaves no change
        /// behind.
        /// </summary>
        public long CreateFiscalProfile(FiscalProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (profile.StoreId <= 0) throw new InvalidOperationException("Не вказано магазин для фіскального профілю.");
            if (profile.LegalEntityId <= 0) throw new InvalidOperationException("Не вибрано суб'єкта господарювання.");
            if (string.IsNullOrWhiteSpace(profile.Name)) throw new InvalidOperationException("Не вказано назву фіскального профілю.");
            // A blank provider becomes "NorvaFenPRRO", and a name longer than 40 characters
            // throws.
            var provider = NormalizeProvider(profile.ProviderType);
            var now = DateTime.UtcNow.ToString("o");
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The legal entity must exist under the same store; the count has to be exactly 1.
                EnsureLegalEntityBelongsToStore(c, tx, profile.LegalEntityId, profile.StoreId);
                // Clearing every existing default first means that, after commit, the new profile
                // is the store's only row with is_default=1.
                if (profile.IsDefault) ClearDefaultProfile(c, tx, profile.StoreId);
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
INSERT INTO fiscal_profiles(store_id,legal_entity_id,name,provider_type,provider_config_key,fiscal_number,is_enabled,is_default,created_at,updated_at)
VALUES(@store,@entity,@name,@provider,@config,@fiscal,@enabled,@default,@now,@now);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@store", profile.StoreId);
                    cmd.Parameters.AddWithValue("@entity", profile.LegalEntityId);
                    cmd.Parameters.AddWithValue("@name", profile.Name.Trim());
                    cmd.Parameters.AddWithValue("@provider", provider);
                    cmd.Parameters.AddWithValue("@config", string.IsNullOrWhiteSpace(profile.ProviderConfigKey) ? (object)DBNull.Value : profile.ProviderConfigKey.Trim());
                    cmd.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(profile.FiscalNumber) ? (object)DBNull.Value : profile.FiscalNumber.Trim());
                    cmd.Parameters.AddWithValue("@enabled", profile.IsEnabled ? 1 : 0);
                    cmd.Parameters.AddWithValue("@default", profile.IsDefault ? 1 : 0);
                    cmd.Parameters.AddWithValue("@now", now);
                    profile.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                tx.Commit();
            }
            // The normalized provider is written back, so a caller that passed blank sees
            // "NorvaFenPRRO".
            profile.ProviderType = provider;
            profile.CreatedAt = profile.UpdatedAt = DateTime.UtcNow;
            return profile.Id;
        }

        public void SetDefaultProfile(long storeId, long fiscalProfileId)
        {
            // Zero or negative ids throw before any database work.
            if (storeId <= 0 || fiscalProfileId <= 0) throw new ArgumentOutOfRangeException();
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Ownership is checked before the clear, so a profile id from another store throws
                // without removing the current default.
                EnsureProfileBelongsToStore(c, tx, fiscalProfileId, storeId);
                // Clear-then-set inside one transaction leaves exactly one default for the store.
                // The UPDATE below can match by id alone because ownership was already verified.
                ClearDefaultProfile(c, tx, storeId);
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE fiscal_profiles SET is_default=1,updated_at=@now WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@id", fiscalProfileId);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// A single UPDATE matched by id alone, with no transaction and no store check.
        /// </summary>
        public void SetProfileEnabled(long fiscalProfileId, bool enabled)
        {
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE fiscal_profiles SET is_enabled=@enabled,updated_at=@now WHERE id=@id;";
                cmd.Parameters.AddWithValue("@enabled", enabled ? 1 : 0);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", fiscalProfileId);
                // An affected-row count other than 1 means no profile has this id, so the call
                // throws instead of silently doing nothing.
                if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Фіскальний профіль не знайдено.");
            }
        }

        // ------------------------------------------------------------------
        // Rules
        // ------------------------------------------------------------------

        public void UpsertProductRule(long storeId, long productId, long fiscalProfileId)
        {
            // The product id is set and the category id is null. UpsertRule selects its SQL from
            // the scope string.
            UpsertRule(storeId, "Product", productId, null, fiscalProfileId);
        }

        public void UpsertCategoryRule(long storeId, long categoryId, long fiscalProfileId)
        {
            // Mirror of the product case: the category id is set and the product id is null.
            UpsertRule(storeId, "Category", null, categoryId, fiscalProfileId);
        }

        public List<LegalEntityRecord> GetLegalEntities(long storeId, bool activeOnly = false)
        {
            var result = new List<LegalEntityRecord>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // activeOnly only appends a fixed SQL fragment; the store id is always a
                // parameter. Rows are sorted by name, with the id breaking ties.
                cmd.CommandText = @"
SELECT id,store_id,name,entity_type,COALESCE(tax_id,''),is_active,created_at,updated_at
FROM legal_entities
WHERE store_id=@store" + (activeOnly ? " AND is_active=1" : string.Empty) + " ORDER BY name,id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (var r = cmd.ExecuteReader())
                {
                    // The reader indexes follow the SELECT column order. tax_id is already
                    // COALESCEd, so GetString never meets NULL.
                    while (r.Read()) result.Add(new LegalEntityRecord
                    {
                        Id = r.GetInt64(0), StoreId = r.GetInt64(1), Name = r.GetString(2), EntityType = r.GetString(3),
                        TaxId = r.GetString(4), IsActive = r.GetInt64(5) != 0, CreatedAt = ParseDate(r.GetString(6)), UpdatedAt = ParseDate(r.GetString(7))
                    });
                }
            }
            return result;
        }

        public List<FiscalProfile> GetFiscalProfiles(long storeId, bool enabledOnly = false)
        {
            var result = new List<FiscalProfile>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // The inner join drops profiles whose legal entity row is missing. enabledOnly
                // requires both an enabled profile and an active entity. The default profile sorts
                // first, then rows follow by name and id.
                cmd.CommandText = @"
SELECT fp.id,fp.store_id,fp.legal_entity_id,le.name,fp.name,fp.provider_type,
       COALESCE(fp.provider_config_key,''),COALESCE(fp.fiscal_number,''),fp.is_enabled,fp.is_default,
       le.is_active,fp.created_at,fp.updated_at
FROM fiscal_profiles fp
JOIN legal_entities le ON le.id=fp.legal_entity_id
WHERE fp.store_id=@store" + (enabledOnly ? " AND fp.is_enabled=1 AND le.is_active=1" : string.Empty) + @"
ORDER BY fp.is_default DESC,fp.name,fp.id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) result.Add(ReadProfile(r));
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike the other getters, activeOnly defaults to true here.
        /// </summary>
        public List<FiscalRoutingRule> GetRules(long storeId, bool activeOnly = true)
        {
            var result = new List<FiscalRoutingRule>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // Sorting by scope_type as text places "Category" rules before "Product" rules,
                // each group in id order.
                cmd.CommandText = @"
SELECT id,store_id,scope_type,product_id,category_id,fiscal_profile_id,is_active,created_at,updated_at
FROM fiscal_routing_rules
WHERE store_id=@store" + (activeOnly ? " AND is_active=1" : string.Empty) + " ORDER BY scope_type,id;";
                cmd.Parameters.AddWithValue("@store", storeId);
                using (var r = cmd.ExecuteReader())
                {
                    // Exactly one of ProductId and CategoryId is expected to be set, matching how
                    // UpsertRule writes them. Both are read as nullable.
                    while (r.Read()) result.Add(new FiscalRoutingRule
                    {
                        Id = r.GetInt64(0), StoreId = r.GetInt64(1), ScopeType = r.GetString(2),
                        ProductId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                        CategoryId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                        FiscalProfileId = r.GetInt64(5), IsActive = r.GetInt64(6) != 0,
                        CreatedAt = ParseDate(r.GetString(7)), UpdatedAt = ParseDate(r.GetString(8))
                    });
                }
            }
            return result;
        }

        public long GetStoreIdForCashRegister(long cashRegisterId)
        {
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT store_id FROM cash_registers WHERE id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", cashRegisterId);
                var value = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no register has this id and DBNull when store_id
                // is NULL. Both cases throw the same error.
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Каса не прив'язана до магазину.");
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        public Dictionary<long, long?> GetProductCategories(IEnumerable<long> productIds)
        {
            // A null input is treated as empty. Non-positive ids and duplicates are removed, so
            // each id is queried once.
            var ids = (productIds ?? Enumerable.Empty<long>()).Where(x => x > 0).Distinct().ToList();
            var result = new Dictionary<long, long?>();
            // Returning early skips opening a connection and avoids building an empty "IN ()"
            // list.
            if (ids.Count == 0) return result;
            using (var c = Database.OpenConnection())
            {
                // Chunking caps the number of bound parameters per statement well under SQLite's
                // host-parameter limit. For example, 1000 ids run as three queries at offsets 0,
                // 400 and 800, with 400, 400 and 200 ids.
                const int chunkSize = 400;
                for (int offset = 0; offset < ids.Count; offset += chunkSize)
                {
                    var chunk = ids.Skip(offset).Take(chunkSize).ToList();
                    using (var cmd = c.CreateCommand())
                    {
                        var names = new List<string>();
                        for (int i = 0; i < chunk.Count; i++)
                        {
                            // Each chunk uses a new command, so names restart at @p0. The SQL text
                            // contains only these generated names, and every id is bound as a
                            // value.
                            var name = "@p" + i;
                            names.Add(name);
                            cmd.Parameters.AddWithValue(name, chunk[i]);
                        }
                        cmd.CommandText = "SELECT id,category_id FROM products WHERE id IN (" + string.Join(",", names) + ");";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read()) result[r.GetInt64(0)] = r.IsDBNull(1) ? (long?)null : r.GetInt64(1);
                        }
                    }
                }
            }
            return result;
        }

        public FiscalRoutingSnapshot GetSnapshot(long storeId, IEnumerable<long> productIds)
        {
            // Each getter opens its own connection, so the parts are read one after another rather
            // than in one transaction. Profiles include disabled ones and entities that are not
            // active, while rules are active only.
            return new FiscalRoutingSnapshot
            {
                StoreId = storeId,
                Profiles = GetFiscalProfiles(storeId),
                Rules = GetRules(storeId, true),
                ProductCategories = GetProductCategories(productIds)
            };
        }

        // ------------------------------------------------------------------
        // Plan persistence
        // ------------------------------------------------------------------

        /// <summary>
        /// Persist one plan for a saved sale. Existing "Planned" rows for the same sale
        /// are replaced inside one transaction. Once a leg has moved to any other status
        /// the plan is not rebuilt.
        /// </summary>
        public void SavePlannedSale(FiscalRoutingPlan plan)
        {
            // The checks on the plan itself run before any connection is opened.
            if (plan == null) throw new ArgumentNullException("plan");
            if (!plan.IsValid) throw new InvalidOperationException("Не можна зберегти невалідний фіскальний план.");
            if (plan.SaleId <= 0) throw new InvalidOperationException("Фіскальний план не має sale_id.");

            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Counts legs of this sale whose status is anything but Planned.
                long existingNonPlanned = 0;
                using (var check = c.CreateCommand())
                {
                    check.Transaction = tx;
                    check.CommandText = "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale AND status<>'Planned';";
                    check.Parameters.AddWithValue("@sale", plan.SaleId);
                    existingNonPlanned = Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Any such leg blocks the save entirely, so a plan that has started executing is
                // never replaced.
                if (existingNonPlanned > 0) throw new InvalidOperationException("Фіскальний план уже почав виконуватися. Автоматична перебудова заборонена.");

                using (var del = c.CreateCommand())
                {
                    del.Transaction = tx;
                    // Past the check, every leg of this sale is still Planned, so deleting by
                    // sale_id removes only the unstarted plan.
                    del.CommandText = "DELETE FROM fiscal_sale_legs WHERE sale_id=@sale;";
                    del.Parameters.AddWithValue("@sale", plan.SaleId);
                    del.ExecuteNonQuery();
                }

                // One timestamp is shared by all legs written in this save.
                var now = DateTime.UtcNow.ToString("o");
                // Legs are inserted by ascending Ordinal, so their row ids rise in the same order.
                foreach (var leg in plan.Legs.OrderBy(x => x.Ordinal))
                {
                    long legId;
                    using (var ins = c.CreateCommand())
                    {
                        ins.Transaction = tx;
                        ins.CommandText = @"
INSERT INTO fiscal_sale_legs(
 sale_id,fiscal_profile_id,legal_entity_id_snapshot,provider_type_snapshot,provider_config_key_snapshot,fiscal_number_snapshot,
 ordinal,amount,status,created_at,updated_at)
VALUES(@sale,@profile,@entity,@provider,@config,@fiscal,@ordinal,@amount,'Planned',@now,@now);
SELECT last_insert_rowid();";
                        ins.Parameters.AddWithValue("@sale", plan.SaleId);
                        ins.Parameters.AddWithValue("@profile", leg.FiscalProfileId);
                        ins.Parameters.AddWithValue("@entity", leg.LegalEntityId);
                        // A null provider falls back to the same default that NormalizeProvider
                        // uses for profiles.
                        ins.Parameters.AddWithValue("@provider", leg.ProviderType ?? "NorvaFenPRRO");
                        // The leg stores its own copy of the entity, provider, config key and
                        // fiscal number. The profile-editing methods here never update these
                        // columns, so later profile changes leave saved legs as they were.
                        ins.Parameters.AddWithValue("@config", string.IsNullOrWhiteSpace(leg.ProviderConfigKey) ? (object)DBNull.Value : leg.ProviderConfigKey);
                        ins.Parameters.AddWithValue("@fiscal", string.IsNullOrWhiteSpace(leg.FiscalNumber) ? (object)DBNull.Value : leg.FiscalNumber);
                        ins.Parameters.AddWithValue("@ordinal", leg.Ordinal);
                        // Amounts go in as invariant-culture text; for example, 12.50m is stored
                        // as "12.50" even under a culture that uses a decimal comma.
                        ins.Parameters.AddWithValue("@amount", ToDb(leg.TotalAmount));
                        ins.Parameters.AddWithValue("@now", now);
                        // This id links the item and payment rows inserted below to their leg.
                        legId = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }

                    foreach (var item in leg.Items)
                    {
                        using (var ins = c.CreateCommand())
                        {
                            ins.Transaction = tx;
                            ins.CommandText = @"
INSERT INTO fiscal_sale_leg_items(leg_id,sale_item_id,product_id,quantity,unit_price,discount_amount,line_total,route_source,route_rule_id)
VALUES(@leg,@saleItem,@product,@qty,@price,@discount,@total,@source,@rule);";
                            ins.Parameters.AddWithValue("@leg", legId);
                            ins.Parameters.AddWithValue("@saleItem", item.SaleItemId);
                            ins.Parameters.AddWithValue("@product", item.ProductId);
                            ins.Parameters.AddWithValue("@qty", ToDb(item.Quantity));
                            ins.Parameters.AddWithValue("@price", ToDb(item.UnitPrice));
                            ins.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                            ins.Parameters.AddWithValue("@total", ToDb(item.LineTotal));
                            // An item with no rule source is stored as "Default", and a missing
                            // rule id becomes NULL.
                            ins.Parameters.AddWithValue("@source", item.RuleSource ?? "Default");
                            ins.Parameters.AddWithValue("@rule", item.RuleId.HasValue ? (object)item.RuleId.Value : DBNull.Value);
                            ins.ExecuteNonQuery();
                        }
                    }
                    foreach (var payment in leg.Payments)
                    {
                        using (var ins = c.CreateCommand())
                        {
                            ins.Transaction = tx;
                            ins.CommandText = @"
INSERT INTO fiscal_sale_leg_payments(leg_id,payment_type,amount)
VALUES(@leg,@type,@amount);";
                            ins.Parameters.AddWithValue("@leg", legId);
                            // A null payment type is stored as an empty string rather than NULL.
                            ins.Parameters.AddWithValue("@type", payment.PaymentType ?? string.Empty);
                            ins.Parameters.AddWithValue("@amount", ToDb(payment.Amount));
                            ins.ExecuteNonQuery();
                        }
                    }
                }
                // The only commit comes after every leg, item and payment is written. An exception
                // anywhere leaves the earlier plan rows as they were.
                tx.Commit();
            }
        }

        // ------------------------------------------------------------------
        // Internal helpers
        // ------------------------------------------------------------------

        private void UpsertRule(long storeId, string scopeType, long? productId, long? categoryId, long fiscalProfileId)
        {
            // Only the two public wrappers call this method, each passing "Product" or "Category"
            // with the matching id set.
            if (storeId <= 0 || fiscalProfileId <= 0) throw new ArgumentOutOfRangeException();
            if (scopeType == "Product" && (!productId.HasValue || productId.Value <= 0)) throw new InvalidOperationException("Не вказано товар для правила маршрутизації.");
            if (scopeType == "Category" && (!categoryId.HasValue || categoryId.Value <= 0)) throw new InvalidOperationException("Не вказано категорію для правила маршрутизації.");
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The target profile must belong to the same store before any rule is written.
                EnsureProfileBelongsToStore(c, tx, fiscalProfileId, storeId);
                var now = DateTime.UtcNow.ToString("o");
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    if (scopeType == "Product")
                    {
                        // The WHERE on the conflict target matches a partial unique index on
                        // (store_id, product_id). Re-upserting the same product repoints it to the
                        // new profile and reactivates it, keeping the original created_at.
                        cmd.CommandText = @"
INSERT INTO fiscal_routing_rules(store_id,scope_type,product_id,category_id,fiscal_profile_id,is_active,created_at,updated_at)
VALUES(@store,'Product',@product,NULL,@profile,1,@now,@now)
ON CONFLICT(store_id,product_id) WHERE product_id IS NOT NULL DO UPDATE SET
 fiscal_profile_id=excluded.fiscal_profile_id,is_active=1,updated_at=excluded.updated_at;";
                        cmd.Parameters.AddWithValue("@product", productId.Value);
                    }
                    else
                    {
                        // Same upsert keyed on (store_id, category_id). A deactivated category
                        // rule is switched back on by this write.
                        cmd.CommandText = @"
INSERT INTO fiscal_routing_rules(store_id,scope_type,product_id,category_id,fiscal_profile_id,is_active,created_at,updated_at)
VALUES(@store,'Category',NULL,@category,@profile,1,@now,@now)
ON CONFLICT(store_id,category_id) WHERE category_id IS NOT NULL DO UPDATE SET
 fiscal_profile_id=excluded.fiscal_profile_id,is_active=1,updated_at=excluded.updated_at;";
                        cmd.Parameters.AddWithValue("@category", categoryId.Value);
                    }
                    cmd.Parameters.AddWithValue("@store", storeId);
                    cmd.Parameters.AddWithValue("@profile", fiscalProfileId);
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction. A count of anything but exactly 1 throws, which
        /// aborts that caller before its commit.
        /// </summary>
        private static void EnsureLegalEntityBelongsToStore(SqliteConnection connection, SqliteTransaction tx, long legalEntityId, long storeId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM legal_entities WHERE id=@id AND store_id=@store;";
                cmd.Parameters.AddWithValue("@id", legalEntityId);
                cmd.Parameters.AddWithValue("@store", storeId);
                if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) throw new InvalidOperationException("Суб'єкт господарювання не належить цьому магазину.");
            }
        }

        /// <summary>
        /// Same pattern for profiles: the id must exist with this store id, or the enclosing write
        /// is abandoned.
        /// </summary>
        private static void EnsureProfileBelongsToStore(SqliteConnection connection, SqliteTransaction tx, long profileId, long storeId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM fiscal_profiles WHERE id=@id AND store_id=@store;";
                cmd.Parameters.AddWithValue("@id", profileId);
                cmd.Parameters.AddWithValue("@store", storeId);
                if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) throw new InvalidOperationException("Фіскальний профіль не належить цьому магазину.");
            }
        }

        /// <summary>
        /// Touches only rows that are currently default, so updated_at changes on the old default
        /// alone. It must run before the row that becomes the new default is set.
        /// </summary>
        private static void ClearDefaultProfile(SqliteConnection connection, SqliteTransaction tx, long storeId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE fiscal_profiles SET is_default=0,updated_at=@now WHERE store_id=@store AND is_default=1;";
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@store", storeId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Column positions match GetFiscalProfiles' SELECT. Config key and fiscal number arrive
        /// COALESCEd, so GetString never reads NULL.
        /// </summary>
        private static FiscalProfile ReadProfile(SqliteDataReader reader)
        {
            return new FiscalProfile
            {
                Id = reader.GetInt64(0),
                StoreId = reader.GetInt64(1),
                LegalEntityId = reader.GetInt64(2),
                LegalEntityName = reader.GetString(3),
                Name = reader.GetString(4),
                ProviderType = reader.GetString(5),
                ProviderConfigKey = reader.GetString(6),
                FiscalNumber = reader.GetString(7),
                IsEnabled = reader.GetInt64(8) != 0,
                IsDefault = reader.GetInt64(9) != 0,
                LegalEntityIsActive = reader.GetInt64(10) != 0,
                CreatedAt = ParseDate(reader.GetString(11)),
                UpdatedAt = ParseDate(reader.GetString(12))
            };
        }

        private static string NormalizeProvider(string value)
        {
            // Null and whitespace-only input both trim to empty and take the default provider.
            // Otherwise the trimmed value is kept as given if it has at most 40 characters.
            var v = (value ?? string.Empty).Trim();
            if (v.Length == 0) return "NorvaFenPRRO";
            if (v.Length > 40) throw new InvalidOperationException("Назва типу фіскального провайдера занадто довга.");
            return v;
        }

        private static string NormalizeEntityType(string value)
        {
            // Matching ignores case and returns the fixed spelling, e.g. " legalentity " becomes
            // "LegalEntity". Blank or any other text throws.
            var v = (value ?? string.Empty).Trim();
            if (string.Equals(v, "FOP", StringComparison.OrdinalIgnoreCase)) return "FOP";
            if (string.Equals(v, "LegalEntity", StringComparison.OrdinalIgnoreCase)) return "LegalEntity";
            throw new InvalidOperationException("Невідомий тип суб'єкта господарювання.");
        }

        private static DateTime ParseDate(string value)
        {
            DateTime result;
            // Unparseable text yields DateTime.MinValue instead of throwing. RoundtripKind keeps
            // the UTC kind of strings written with the "o" format.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue;
        }

        private static string ToDb(decimal value)
        {
            // Invariant culture keeps the decimal point fixed no matter which culture the process
            // runs under.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
