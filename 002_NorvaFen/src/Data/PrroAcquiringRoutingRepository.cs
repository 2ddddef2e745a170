/*
 * Keeps merchant acquiring profiles and payment routes in SQLite. A route maps one fiscal profile
 * and payment type in a store to one merchant profile. Each read or write method, except
 * TryResolveSingleStoreId, calls EnsureSchema first and then opens its own connection. Create,
 * update and upsert run their checks and the write in one write transaction, so they commit
 * together or not at all. Every query filters by store id, so an id that belongs to another store
 * is treated as not found. A route is accepted only when the fiscal profile and the merchant
 * profile share one legal entity.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace NorvaFen.Data
{
    public sealed class PrroAcquiringRoutingRepository
    {
        /// <summary>
        /// IF NOT EXISTS lets this run on every call without harm, but it never alters a table that
        /// already exists. The UNIQUE keys allow one merchant per store and provider key, and one
        /// route per store, fiscal profile and payment type. UpsertPaymentRoute's ON CONFLICT
        /// target relies on that second key.
        /// </summary>
        public void EnsureSchema()
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_merchant_profiles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    provider_key TEXT NOT NULL,
    merchant_label TEXT NULL,
    terminal_label TEXT NULL,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(legal_entity_id) REFERENCES legal_entities(id),
    UNIQUE(store_id,provider_key)
);
CREATE TABLE IF NOT EXISTS prro_payment_routes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    merchant_profile_id INTEGER NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    FOREIGN KEY(merchant_profile_id) REFERENCES prro_merchant_profiles(id),
    UNIQUE(store_id,fiscal_profile_id,payment_type)
);
CREATE INDEX IF NOT EXISTS ix_prro_merchant_profiles_entity ON prro_merchant_profiles(store_id,legal_entity_id,is_enabled);
CREATE INDEX IF NOT EXISTS ix_prro_payment_routes_profile ON prro_payment_routes(store_id,fiscal_profile_id,is_active);";
            command.ExecuteNonQuery();
        }

        public long CreateMerchantProfile(long storeId,long legalEntityId,string name,string providerKey,string merchantLabel,string terminalLabel)
        {
            EnsureSchema();
            // Timestamps are stored as UTC round-trip ("o") text, which ParseDate reads back with
            // RoundtripKind.
            var now=DateTime.UtcNow.ToString("o");
            using var connection=Database.OpenConnection();
            using var transaction=Database.BeginWriteTransaction(connection);
            // This throws unless the legal entity is active in this store. The transaction is then
            // disposed without Commit, so nothing is written.
            EnsureEntity(connection,transaction,storeId,legalEntityId);
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            // The insert and last_insert_rowid run as one command, and ExecuteScalar returns the
            // new id from the SELECT. A second profile with the same store and provider key breaks
            // the UNIQUE key and throws before commit.
            command.CommandText=@"
INSERT INTO prro_merchant_profiles(store_id,legal_entity_id,name,provider_key,merchant_label,terminal_label,is_enabled,created_at,updated_at)
VALUES(@store,@entity,@name,@key,@merchant,@terminal,1,@now,@now);
SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("@store",storeId);
            command.Parameters.AddWithValue("@entity",legalEntityId);
            command.Parameters.AddWithValue("@name",name);
            command.Parameters.AddWithValue("@key",providerKey);
            // Blank or whitespace labels are stored as NULL. GetMerchantProfiles turns NULL back
            // into an empty string, so both read back as "".
            command.Parameters.AddWithValue("@merchant",string.IsNullOrWhiteSpace(merchantLabel)?DBNull.Value:merchantLabel);
            command.Parameters.AddWithValue("@terminal",string.IsNullOrWhiteSpace(terminalLabel)?DBNull.Value:terminalLabel);
            command.Parameters.AddWithValue("@now",now);
            var id=Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture);
            transaction.Commit();
            return id;
        }

        /// <summary>
        /// The store id is only a filter here and never changes. A new provider key that is already
        /// used in the store breaks the UNIQUE key and throws.
        /// </summary>
        public void UpdateMerchantProfile(long storeId,long merchantProfileId,long legalEntityId,string name,string providerKey,string merchantLabel,string terminalLabel)
        {
            EnsureSchema();
            using var connection=Database.OpenConnection();
            using var transaction=Database.BeginWriteTransaction(connection);
            EnsureEntity(connection,transaction,storeId,legalEntityId);
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            command.CommandText=@"
UPDATE prro_merchant_profiles
SET legal_entity_id=@entity,name=@name,provider_key=@key,merchant_label=@merchant,terminal_label=@terminal,updated_at=@now
WHERE id=@id AND store_id=@store;";
            command.Parameters.AddWithValue("@entity",legalEntityId);
            command.Parameters.AddWithValue("@name",name);
            command.Parameters.AddWithValue("@key",providerKey);
            command.Parameters.AddWithValue("@merchant",string.IsNullOrWhiteSpace(merchantLabel)?DBNull.Value:merchantLabel);
            command.Parameters.AddWithValue("@terminal",string.IsNullOrWhiteSpace(terminalLabel)?DBNull.Value:terminalLabel);
            command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
            command.Parameters.AddWithValue("@id",merchantProfileId);
            command.Parameters.AddWithValue("@store",storeId);
            // Zero affected rows means the id is missing or belongs to another store. Throwing
            // before Commit leaves the row unchanged.
            if(command.ExecuteNonQuery()!=1)
                throw new InvalidOperationException("Merchant-профіль не знайдено.");
            transaction.Commit();
        }

        /// <summary>
        /// This is a single statement with no transaction. Existing routes are not touched.
        /// UpsertPaymentRoute rejects a disabled merchant, and GetPaymentRoutes reports the flag as
        /// MerchantEnabled.
        /// </summary>
        public void SetMerchantEnabled(long storeId,long merchantProfileId,bool enabled)
        {
            EnsureSchema();
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            command.CommandText="UPDATE prro_merchant_profiles SET is_enabled=@enabled,updated_at=@now WHERE id=@id AND store_id=@store;";
            command.Parameters.AddWithValue("@enabled",enabled?1:0);
            command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
            command.Parameters.AddWithValue("@id",merchantProfileId);
            command.Parameters.AddWithValue("@store",storeId);
            if(command.ExecuteNonQuery()!=1)
                throw new InvalidOperationException("Merchant-профіль не знайдено.");
        }

        public List<PrroMerchantProfileRecord> GetMerchantProfiles(long storeId)
        {
            EnsureSchema();
            var result=new List<PrroMerchantProfileRecord>();
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            // The inner join drops any profile whose legal entity row is missing. Enabled profiles
            // sort first, then by entity name, profile name and id. COALESCE keeps GetString from
            // meeting NULL labels.
            command.CommandText=@"
SELECT m.id,m.store_id,m.legal_entity_id,le.name,m.name,m.provider_key,COALESCE(m.merchant_label,''),COALESCE(m.terminal_label,''),m.is_enabled,m.created_at,m.updated_at
FROM prro_merchant_profiles m
JOIN legal_entities le ON le.id=m.legal_entity_id
WHERE m.store_id=@store
ORDER BY m.is_enabled DESC,le.name,m.name,m.id;";
            command.Parameters.AddWithValue("@store",storeId);
            using var reader=command.ExecuteReader();
            while(reader.Read())result.Add(new PrroMerchantProfileRecord
            {
                Id=reader.GetInt64(0),StoreId=reader.GetInt64(1),LegalEntityId=reader.GetInt64(2),LegalEntityName=reader.GetString(3),
                Name=reader.GetString(4),ProviderKey=reader.GetString(5),MerchantLabel=reader.GetString(6),TerminalLabel=reader.GetString(7),
                IsEnabled=reader.GetInt64(8)!=0,CreatedAt=ParseDate(reader.GetString(9)),UpdatedAt=ParseDate(reader.GetString(10))});
            return result;
        }

        /// <summary>
        /// Both lookups and the upsert share one transaction, so the checks and the write commit
        /// together.
        /// </summary>
        public void UpsertPaymentRoute(long storeId,long fiscalProfileId,string paymentType,long merchantProfileId)
        {
            EnsureSchema();
            using var connection=Database.OpenConnection();
            using var transaction=Database.BeginWriteTransaction(connection);
            // This holds the fiscal profile's legal entity, which the merchant profile's entity
            // must match.
            long profileEntity;
            using(var c=connection.CreateCommand())
            {
                c.Transaction=transaction;
                // Only fiscal profiles with provider type "NorvaFenPRRO" can take routes; any other
                // provider gives the same not-found error.
                c.CommandText="SELECT legal_entity_id FROM fiscal_profiles WHERE id=@id AND store_id=@store AND provider_type=@native AND is_enabled=1;";
                c.Parameters.AddWithValue("@id",fiscalProfileId);
                c.Parameters.AddWithValue("@store",storeId);
                c.Parameters.AddWithValue("@native","NorvaFenPRRO");
                var profileValue=c.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, for example when the profile is
                // disabled or belongs to another store.
                if(profileValue is null||profileValue==DBNull.Value)
                    throw new InvalidOperationException("Активний native ПРРО профіль не знайдено.");
                profileEntity=Convert.ToInt64(profileValue,CultureInfo.InvariantCulture);
            }
            using(var c=connection.CreateCommand())
            {
                c.Transaction=transaction;
                c.CommandText="SELECT legal_entity_id FROM prro_merchant_profiles WHERE id=@id AND store_id=@store AND is_enabled=1;";
                c.Parameters.AddWithValue("@id",merchantProfileId);
                c.Parameters.AddWithValue("@store",storeId);
                var merchantValue=c.ExecuteScalar();
                if(merchantValue is null||merchantValue==DBNull.Value)
                    throw new InvalidOperationException("Активний merchant-профіль не знайдено.");
                // For example, a fiscal profile of entity 5 with a merchant of entity 7 throws
                // here, and the route is not written.
                if(Convert.ToInt64(merchantValue,CultureInfo.InvariantCulture)!=profileEntity)
                    throw new InvalidOperationException("Merchant-профіль належить іншому ФОП/юр. особі. Cross-entity acquiring route заборонений.");
            }
            using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction;
                // On conflict the existing row keeps its id and created_at, gets the new merchant,
                // and is set active again. Calling this for a route that DisablePaymentRoute
                // turned off brings that route back.
                command.CommandText=@"
INSERT INTO prro_payment_routes(store_id,fiscal_profile_id,payment_type,merchant_profile_id,is_active,created_at,updated_at)
VALUES(@store,@profile,@type,@merchant,1,@now,@now)
ON CONFLICT(store_id,fiscal_profile_id,payment_type) DO UPDATE SET
 merchant_profile_id=excluded.merchant_profile_id,is_active=1,updated_at=excluded.updated_at;";
                command.Parameters.AddWithValue("@store",storeId);
                command.Parameters.AddWithValue("@profile",fiscalProfileId);
                command.Parameters.AddWithValue("@type",paymentType);
                command.Parameters.AddWithValue("@merchant",merchantProfileId);
                command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// This is a soft disable: the row stays, and UpsertPaymentRoute for the same store, fiscal
        /// profile and payment type reactivates it.
        /// </summary>
        public void DisablePaymentRoute(long storeId,long routeId)
        {
            EnsureSchema();
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            command.CommandText="UPDATE prro_payment_routes SET is_active=0,updated_at=@now WHERE id=@id AND store_id=@store;";
            command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
            command.Parameters.AddWithValue("@id",routeId);
            command.Parameters.AddWithValue("@store",storeId);
            if(command.ExecuteNonQuery()!=1)
                throw new InvalidOperationException("Маршрут оплати не знайдено.");
        }

        public List<PrroPaymentRouteRecord> GetPaymentRoutes(long storeId)
        {
            EnsureSchema();
            var result=new List<PrroPaymentRouteRecord>();
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            // Inner joins drop routes whose fiscal profile, legal entity or merchant row is
            // missing. Inactive routes and disabled merchants are included. The fiscal entity
            // (LegalEntityId) and MerchantLegalEntityId are both returned so callers can compare
            // them.
            command.CommandText=@"
SELECT r.id,r.store_id,r.fiscal_profile_id,fp.name,fp.legal_entity_id,le.name,m.legal_entity_id,r.payment_type,
       r.merchant_profile_id,m.name,m.provider_key,m.is_enabled,r.is_active
FROM prro_payment_routes r
JOIN fiscal_profiles fp ON fp.id=r.fiscal_profile_id
JOIN legal_entities le ON le.id=fp.legal_entity_id
JOIN prro_merchant_profiles m ON m.id=r.merchant_profile_id
WHERE r.store_id=@store
ORDER BY fp.name,r.payment_type,r.id;";
            command.Parameters.AddWithValue("@store",storeId);
            using var reader=command.ExecuteReader();
            while(reader.Read())result.Add(new PrroPaymentRouteRecord
            {
                Id=reader.GetInt64(0),StoreId=reader.GetInt64(1),FiscalProfileId=reader.GetInt64(2),FiscalProfileName=reader.GetString(3),
                LegalEntityId=reader.GetInt64(4),LegalEntityName=reader.GetString(5),MerchantLegalEntityId=reader.GetInt64(6),PaymentType=reader.GetString(7),
                MerchantProfileId=reader.GetInt64(8),MerchantProfileName=reader.GetString(9),ProviderKey=reader.GetString(10),
                MerchantEnabled=reader.GetInt64(11)!=0,IsActive=reader.GetInt64(12)!=0});
            return result;
        }

        /// <summary>
        /// Returns an id only when exactly one store exists. LIMIT 2 is enough to tell one from
        /// many: only store 3 gives 3, stores 3 and 8 give null, and no stores gives null. It reads
        /// only the stores table and skips EnsureSchema.
        /// </summary>
        public long? TryResolveSingleStoreId()
        {
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            command.CommandText="SELECT id FROM stores ORDER BY id LIMIT 2;";
            using var reader=command.ExecuteReader();
            if(!reader.Read())return null;
            var first=reader.GetInt64(0);
            return reader.Read()?null:first;
        }

        /// <summary>
        /// The count must be exactly 1, so a missing, inactive or other-store entity fails. Running
        /// on the caller's transaction lets the check and the write commit together.
        /// </summary>
        private static void EnsureEntity(SqliteConnection connection,SqliteTransaction tx,long storeId,long legalEntityId)
        {
            using var c=connection.CreateCommand();
            c.Transaction=tx;
            c.CommandText="SELECT COUNT(*) FROM legal_entities WHERE id=@id AND store_id=@store AND is_active=1;";
            c.Parameters.AddWithValue("@id",legalEntityId);
            c.Parameters.AddWithValue("@store",storeId);
            if(Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture)!=1)
                throw new InvalidOperationException("Активний ФОП/юр. особу не знайдено в цьому магазині.");
        }
        /// <summary>
        /// Text that cannot be parsed becomes DateTime.MinValue instead of throwing, so one bad row
        /// does not fail the whole list.
        /// </summary>
        private static DateTime ParseDate(string value)=>DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var d)?d:DateTime.MinValue;
    }
}
