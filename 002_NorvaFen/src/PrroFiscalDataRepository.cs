/*
 * Stores PRRO fiscal data in SQLite and reads it back: per-store tax groups, fiscal settings for
 * stores, categories and products with inheritance flags, payment-type mappings, excise marks on
 * sale and return lines, and payload snapshots per fiscal job. The constructor creates the schema,
 * so the tables exist before any other member runs. For one fiscal job the order is:
 * LoadSourceForJob reads the durable leg, SaveSnapshot writes a header plus items, marks and
 * payments, and FreezeSnapshot moves a Prepared snapshot to Frozen. After that, SaveSnapshot
 * accepts only a payload with the same hash. ResolveProductSettings gathers product, category and
 * store settings plus all tax groups and passes them to PrroFiscalInheritancePolicy.Resolve. Each
 * public method opens its own connection through Database.OpenConnection, and only
 * ReplaceSourceMarks and SaveSnapshot wrap their writes in a write transaction.
 */
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite; namespace NorvaFen.Data { public sealed class PrroFiscalDataRepository { private void EnsureCatalogInheritanceSchema(SqliteConnection connection) { EnsureColumn(connection, "prro_product_fiscal_settings", "inherit_tax_group", "INTEGER NOT NULL DEFAULT 0"); EnsureColumn(connection, "prro_product_fiscal_settings", "inherit_uktzed", "INTEGER NOT NULL DEFAULT 0"); EnsureColumn(connection, "prro_product_fiscal_settings", "inherit_marking_mode", "INTEGER NOT NULL DEFAULT 0"); using var c = connection.CreateCommand(); c.CommandText = @" UPDATE prro_product_fiscal_settings SET inherit_tax_group=1 WHERE tax_group_id IS NULL AND inherit_tax_group=0; UPDATE prro_product_fiscal_settings SET inherit_uktzed=1 WHERE (uktzed IS NULL OR TRIM(uktzed)='') AND inherit_uktzed=0; CREATE TABLE IF NOT EXISTS prro_category_fiscal_settings( store_id INTEGER NOT NULL, category_id INTEGER NOT NULL, tax_group_id INTEGER NULL, uktzed TEXT NULL, marking_mode TEXT NOT NULL DEFAULT 'None', inherit_tax_group INTEGER NOT NULL DEFAULT 1, inherit_uktzed INTEGER NOT NULL DEFAULT 1, inherit_marking_mode INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL, updated_at TEXT NOT NULL, PRIMARY KEY(store_id,category_id), CHECK(marking_mode IN ('None','Optional','RequiredPerUnit')) ); CREATE INDEX IF NOT EXISTS ix_prro_category_fiscal_tax_group ON prro_category_fiscal_settings(store_id,tax_group_id); CREATE TABLE IF NOT EXISTS prro_store_fiscal_defaults( store_id INTEGER PRIMARY KEY, tax_group_id INTEGER NULL, marking_mode TEXT NOT NULL DEFAULT 'None', created_at TEXT NOT NULL, updated_at TEXT NOT NULL, CHECK(marking_mode IN ('None','Optional','RequiredPerUnit')) );"; c.ExecuteNonQuery(); }
private static void EnsureColumn(SqliteConnection connection,string table,string column,string declaration){ using(var cinfo=connection.CreateCommand()){ cinfo.CommandText="PRAGMA table_info("+table+");"; using(var r=cinfo.ExecuteReader()){ while(r.Read()){ if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return; } } } using var c=connection.CreateCommand(); c.CommandText="ALTER TABLE "+table+" ADD COLUMN "+column+" "+declaration+";"; c.ExecuteNonQuery(); }
/// <summary>
/// COALESCE turns a NULL uktzed into '' so the reader can call GetString on column 3 without a null
/// check.
/// </summary>
public PrroCategoryFiscalSettings GetCategorySettings(long storeId,long categoryId){ using var connection=Database.OpenConnection(); using var c=connection.CreateCommand(); c.CommandText="SELECT store_id,category_id,tax_group_id,COALESCE(uktzed,''),marking_mode,inherit_tax_group,inherit_uktzed,inherit_marking_mode,updated_at FROM prro_category_fiscal_settings WHERE store_id=@store AND category_id=@category;";
// No stored row is not an error: the caller gets a placeholder that inherits all three values, has
// Exists=false, a null TaxGroupId and no UpdatedAt, so the edit screen can show "inherit" for a
// new category.
c.Parameters.AddWithValue("@store",storeId); c.Parameters.AddWithValue("@category",categoryId); using var r=c.ExecuteReader(); if(!r.Read()) return new PrroCategoryFiscalSettings{StoreId=storeId,CategoryId=categoryId,InheritTaxGroup=true,InheritUktzed=true,InheritMarkingMode=true,Exists=false};
// The inherit_* columns are integers, and any non-zero value counts as true. updated_at goes
// through ParseDate, which yields DateTime.MinValue instead of throwing on text it cannot parse.
return new PrroCategoryFiscalSettings{StoreId=r.GetInt64(0),CategoryId=r.GetInt64(1),TaxGroupId=r.IsDBNull(2)?null:(long?)r.GetInt64(2),Uktzed=r.GetString(3),MarkingMode=r.GetString(4),InheritTaxGroup=r.GetInt64(5)!=0,InheritUktzed=r.GetInt64(6)!=0,InheritMarkingMode=r.GetInt64(7)!=0,Exists=true,UpdatedAt=ParseDate(r.GetString(8))}; }
/// <summary>
/// Checks run before any write: both ids must be positive and the marking mode is normalised so it
/// fits the table's CHECK list. An explicit (non-inherited) tax group needs an id, and an explicit
/// UKTZED must not be blank. Any tax group id that is set, even while inheriting, must belong to
/// the same store through DemandTaxGroup. The timestamp uses the "o" round-trip format that
/// ParseDate reads back.
/// </summary>
public void SaveCategorySettings(PrroCategoryFiscalSettings value){ if(value==null) throw new ArgumentNullException(nameof(value)); if(value.StoreId<=0 || value.CategoryId<=0) throw new InvalidOperationException("Некоректний магазин/категорія."); value.MarkingMode=PrroFiscalDocumentPolicy.NormalizeMarkingMode(value.MarkingMode); if(!value.InheritTaxGroup && !value.TaxGroupId.HasValue) throw new InvalidOperationException("Для явного правила категорії виберіть податкову групу або увімкніть успадкування."); if(!value.InheritUktzed && string.IsNullOrWhiteSpace(value.Uktzed)) throw new InvalidOperationException("Явний УКТ ЗЕД категорії не може бути порожнім. Або введіть код, або увімкніть «Не задавати»."); if(value.TaxGroupId.HasValue) DemandTaxGroup(value.StoreId,value.TaxGroupId.Value); var now=DateTime.UtcNow.ToString("o");
// This is an upsert on (store_id, category_id). created_at is written only on the first insert
// because the conflict branch never touches it, while the other columns and updated_at are
// replaced. A blank UKTZED is stored as NULL and a non-blank one is trimmed. TaxGroupId is stored
// as given even when InheritTaxGroup is true.
using var connection=Database.OpenConnection(); using var c=connection.CreateCommand(); c.CommandText=@"INSERT INTO prro_category_fiscal_settings(store_id,category_id,tax_group_id,uktzed,marking_mode,inherit_tax_group,inherit_uktzed,inherit_marking_mode,created_at,updated_at)
VALUES(@store,@category,@group,@uktzed,@mark,@inheritTax,@inheritUktzed,@inheritMark,@now,@now)
ON CONFLICT(store_id,category_id) DO UPDATE SET tax_group_id=excluded.tax_group_id,uktzed=excluded.uktzed,marking_mode=excluded.marking_mode,inherit_tax_group=excluded.inherit_tax_group,inherit_uktzed=excluded.inherit_uktzed,inherit_marking_mode=excluded.inherit_marking_mode,updated_at=excluded.updated_at;"; c.Parameters.AddWithValue("@store",value.StoreId); c.Parameters.AddWithValue("@category",value.CategoryId); c.Parameters.AddWithValue("@group",(object)value.TaxGroupId??DBNull.Value); c.Parameters.AddWithValue("@uktzed",string.IsNullOrWhiteSpace(value.Uktzed)?(object)DBNull.Value:(object)value.Uktzed.Trim()); c.Parameters.AddWithValue("@mark",value.MarkingMode); c.Parameters.AddWithValue("@inheritTax",value.InheritTaxGroup?1:0); c.Parameters.AddWithValue("@inheritUktzed",value.InheritUktzed?1:0); c.Parameters.AddWithValue("@inheritMark",value.InheritMarkingMode?1:0); c.Parameters.AddWithValue("@now",now); c.ExecuteNonQuery(); }
/// <summary>
/// With no row for the store, this returns defaults of MarkingMode "None", no tax group and a
/// default UpdatedAt. Callers therefore always get an object and never null.
/// </summary>
public PrroStoreFiscalDefaults GetStoreDefaults(long storeId){ using var connection=Database.OpenConnection(); using var c=connection.CreateCommand(); c.CommandText="SELECT store_id,tax_group_id,marking_mode,updated_at FROM prro_store_fiscal_defaults WHERE store_id=@store;"; c.Parameters.AddWithValue("@store",storeId); using var r=c.ExecuteReader(); if(!r.Read()) return new PrroStoreFiscalDefaults{StoreId=storeId,MarkingMode="None"}; return new PrroStoreFiscalDefaults{StoreId=r.GetInt64(0),TaxGroupId=r.IsDBNull(1)?null:(long?)r.GetInt64(1),MarkingMode=r.GetString(2),UpdatedAt=ParseDate(r.GetString(3))}; }
/// <summary>
/// A null argument and a non-positive store id both raise InvalidOperationException here, not
/// ArgumentNullException. As with category settings, the mode is normalised and a set tax group
/// must belong to the store. The upsert keeps created_at and replaces the group, the mode and
/// updated_at.
/// </summary>
public void SaveStoreDefaults(PrroStoreFiscalDefaults value){ if(value==null || value.StoreId<=0) throw new InvalidOperationException("Некоректний store default."); value.MarkingMode=PrroFiscalDocumentPolicy.NormalizeMarkingMode(value.MarkingMode); if(value.TaxGroupId.HasValue) DemandTaxGroup(value.StoreId,value.TaxGroupId.Value); var now=DateTime.UtcNow.ToString("o"); using var connection=Database.OpenConnection(); using var c=connection.CreateCommand(); c.CommandText=@"INSERT INTO prro_store_fiscal_defaults(store_id,tax_group_id,marking_mode,created_at,updated_at) VALUES(@store,@group,@mark,@now,@now)
ON CONFLICT(store_id) DO UPDATE SET tax_group_id=excluded.tax_group_id,marking_mode=excluded.marking_mode,updated_at=excluded.updated_at;"; c.Parameters.AddWithValue("@store",value.StoreId); c.Parameters.AddWithValue("@group",(object)value.TaxGroupId??DBNull.Value); c.Parameters.AddWithValue("@mark",value.MarkingMode); c.Parameters.AddWithValue("@now",now); c.ExecuteNonQuery(); }
/// <summary>
/// The product's category is read first. It stays null when the product row is missing or has no
/// category, and in that case no category settings are loaded. Tax groups are fetched with
/// activeOnly=false, so a setting that points at a deactivated group still finds it in the id
/// dictionary. The product, category and store lookups each open their own connection, so the
/// combined result is not read from one consistent snapshot.
/// </summary>
public PrroResolvedProductFiscalSettings ResolveProductSettings(long storeId,long productId){ long? categoryId=null; using(var connection=Database.OpenConnection()){ using var c=connection.CreateCommand(); c.CommandText="SELECT category_id FROM products WHERE id=@id;"; c.Parameters.AddWithValue("@id",productId); var raw=c.ExecuteScalar(); if(raw!=null && raw!=DBNull.Value) categoryId=Convert.ToInt64(raw,CultureInfo.InvariantCulture); } var groups=GetTaxGroups(storeId,false); var byId=new Dictionary<long,PrroFiscalTaxGroup>(); foreach(var g in groups) byId[g.Id]=g; return PrroFiscalInheritancePolicy.Resolve(storeId,productId,categoryId,GetProductSettings(storeId,productId),categoryId==null?null:GetCategorySettings(storeId,categoryId.Value),GetStoreDefaults(storeId),byId); }
/// <summary>
/// The LEFT JOIN keeps products without a category; they get a null CategoryId and an empty
/// CategoryName. HasBarcode is 1 when at least one barcode row for the product is non-blank after
/// trimming. Sorting by name without case and then by id keeps the order stable when names are
/// equal.
/// </summary>
public List<PrroCatalogFiscalProductSource> GetActiveCatalogProducts(){ var list=new List<PrroCatalogFiscalProductSource>(); using(var connection=Database.OpenConnection()){ using var c=connection.CreateCommand(); c.CommandText="SELECT p.id,p.name,p.category_id,COALESCE(c.name,''),CASE WHEN EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND TRIM(b.barcode)<>'') THEN 1 ELSE 0 END FROM products p LEFT JOIN product_categories c ON c.id=p.category_id WHERE p.is_active=1 ORDER BY p.name COLLATE NOCASE,p.id;"; using var r=c.ExecuteReader(); while(r.Read()) list.Add(new PrroCatalogFiscalProductSource{ProductId=r.GetInt64(0),ProductName=r.GetString(1),CategoryId=r.IsDBNull(2)?null:(long?)r.GetInt64(2),CategoryName=r.GetString(3),HasBarcode=r.GetInt64(4)!=0}); }
return list; }
/// <summary>
/// The first entry is always the inherit choice with a null TaxGroupId, and its label falls back to
/// "Успадковувати" when none is passed. Inactive groups are left out, so a null or all-inactive
/// input yields a one-item list.
/// </summary>
public static List<PrroFiscalTaxGroupChoice> BuildTaxGroupChoices(IEnumerable<PrroFiscalTaxGroup> groups,string inheritLabel){ var list=new List<PrroFiscalTaxGroupChoice>{new PrroFiscalTaxGroupChoice{Inherit=true,TaxGroupId=null,Display=inheritLabel??"Успадковувати"}}; foreach(var g in groups??new PrroFiscalTaxGroup[0]) if(g.IsActive) list.Add(new PrroFiscalTaxGroupChoice{Inherit=false,TaxGroupId=g.Id,Display=g.Display}); return list; }
/// <summary>
/// Two entries carry Mode "None". Only the Inherit flag tells the "inherit" entry apart from the
/// explicit "no per-unit marking" entry, so consumers must check Inherit before Mode.
/// </summary>
public static List<PrroFiscalMarkingChoice> BuildMarkingChoices(string inheritLabel){ return new List<PrroFiscalMarkingChoice>{new PrroFiscalMarkingChoice{Inherit=true,Mode="None",Display=inheritLabel??"Успадковувати"},new PrroFiscalMarkingChoice{Mode="None",Display="Без поштучного маркування"},new PrroFiscalMarkingChoice{Mode="Optional",Display="Марка опційна"},new PrroFiscalMarkingChoice{Mode="RequiredPerUnit",Display="Марка обов'язкова для кожної одиниці"}}; }
public PrroFiscalDataRepository()
{
    EnsureSchema();
}

/// <summary>
/// Creates the base tables, and then adds the inheritance columns and tables. Every statement is
/// guarded with IF NOT EXISTS, so repeated calls leave existing data alone.
/// </summary>
public void EnsureSchema()
{
    using var connection=Database.OpenConnection();
    using var c=connection.CreateCommand();
    // Key rules kept by these tables: a tax group code is unique per store; each fiscal job has at
    // most one snapshot, and each (operation_type, fiscal_leg_id) pair has at most one; a source
    // line cannot hold the same mark twice, either by ordinal or by code. No child table declares
    // a foreign key, so SaveSnapshot deletes marks, items and payments itself.
    c.CommandText=@"
CREATE TABLE IF NOT EXISTS prro_fiscal_tax_groups(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 store_id INTEGER NOT NULL,
 code TEXT NOT NULL,
 name TEXT NOT NULL,
 vat_rate NUMERIC NULL,
 vat_mode TEXT NOT NULL DEFAULT 'None',
 excise_rate NUMERIC NULL,
 excise_mode TEXT NOT NULL DEFAULT 'None',
 protocol_group_code TEXT NULL,
 protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
 requires_uktzed INTEGER NOT NULL DEFAULT 0,
 requires_product_barcode INTEGER NOT NULL DEFAULT 0,
 requires_excise_mark INTEGER NOT NULL DEFAULT 0,
 is_active INTEGER NOT NULL DEFAULT 1,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 UNIQUE(store_id,code),
 CHECK(vat_mode IN ('None','IncludedInPrice','External')),
 CHECK(excise_mode IN ('None','IncludedInPrice','External'))
);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_tax_groups_store ON prro_fiscal_tax_groups(store_id,is_active,code);

CREATE TABLE IF NOT EXISTS prro_product_fiscal_settings(
 store_id INTEGER NOT NULL,
 product_id INTEGER NOT NULL,
 tax_group_id INTEGER NULL,
 uktzed TEXT NULL,
 marking_mode TEXT NOT NULL DEFAULT 'None',
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 PRIMARY KEY(store_id,product_id),
 CHECK(marking_mode IN ('None','Optional','RequiredPerUnit'))
);
CREATE INDEX IF NOT EXISTS ix_prro_product_fiscal_tax_group ON prro_product_fiscal_settings(store_id,tax_group_id);

CREATE TABLE IF NOT EXISTS prro_fiscal_payment_mappings(
 store_id INTEGER NOT NULL,
 payment_type TEXT NOT NULL,
 protocol_code TEXT NULL,
 protocol_name TEXT NULL,
 is_enabled INTEGER NOT NULL DEFAULT 1,
 protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 PRIMARY KEY(store_id,payment_type)
);

CREATE TABLE IF NOT EXISTS prro_source_fiscal_marks(
 operation_type TEXT NOT NULL,
 source_line_id INTEGER NOT NULL,
 ordinal INTEGER NOT NULL,
 mark_code TEXT NOT NULL,
 created_at TEXT NOT NULL,
 PRIMARY KEY(operation_type,source_line_id,ordinal),
 UNIQUE(operation_type,source_line_id,mark_code),
 CHECK(operation_type IN ('Sale','Return'))
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_snapshots(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 fiscal_job_id INTEGER NOT NULL UNIQUE,
 operation_type TEXT NOT NULL,
 source_document_id INTEGER NOT NULL,
 fiscal_leg_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 legal_entity_id INTEGER NOT NULL,
 fiscal_number TEXT NOT NULL,
 total_amount NUMERIC NOT NULL,
 status TEXT NOT NULL,
 canonical_sha256 TEXT NOT NULL,
 protocol_revision TEXT NOT NULL,
 xml_schema_status TEXT NOT NULL DEFAULT 'Unverified',
 last_error TEXT NULL,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 CHECK(operation_type IN ('Sale','Return')),
 CHECK(status IN ('Blocked','Prepared','Frozen')),
 CHECK(xml_schema_status IN ('Unverified','Verified'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_fiscal_payload_leg ON prro_fiscal_payload_snapshots(operation_type,fiscal_leg_id);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_items(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 snapshot_id INTEGER NOT NULL,
 ordinal INTEGER NOT NULL,
 source_line_id INTEGER NOT NULL,
 original_sale_line_id INTEGER NOT NULL DEFAULT 0,
 product_id INTEGER NOT NULL,
 product_name TEXT NOT NULL,
 product_barcode TEXT NULL,
 unit_name TEXT NOT NULL,
 quantity NUMERIC NOT NULL,
 unit_price NUMERIC NOT NULL,
 discount_amount NUMERIC NOT NULL,
 line_total NUMERIC NOT NULL,
 tax_group_code TEXT NULL,
 vat_rate NUMERIC NULL,
 vat_mode TEXT NOT NULL,
 excise_rate NUMERIC NULL,
 excise_mode TEXT NOT NULL,
 protocol_group_code TEXT NULL,
 protocol_tax_mapping_verified INTEGER NOT NULL DEFAULT 0,
 uktzed TEXT NULL,
 requires_uktzed INTEGER NOT NULL DEFAULT 0,
 requires_product_barcode INTEGER NOT NULL DEFAULT 0,
 requires_excise_mark INTEGER NOT NULL DEFAULT 0,
 marking_mode TEXT NOT NULL,
 UNIQUE(snapshot_id,ordinal)
);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_payload_items_snapshot ON prro_fiscal_payload_items(snapshot_id,ordinal);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_item_marks(
 snapshot_item_id INTEGER NOT NULL,
 ordinal INTEGER NOT NULL,
 mark_code TEXT NOT NULL,
 PRIMARY KEY(snapshot_item_id,ordinal),
 UNIQUE(snapshot_item_id,mark_code)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_payments(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 snapshot_id INTEGER NOT NULL,
 ordinal INTEGER NOT NULL,
 payment_type TEXT NOT NULL,
 amount NUMERIC NOT NULL,
 protocol_code TEXT NULL,
 protocol_name TEXT NULL,
 protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
 UNIQUE(snapshot_id,ordinal)
);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_payload_payments_snapshot ON prro_fiscal_payload_payments(snapshot_id,ordinal);";
    // The inheritance step has to follow the base script because it alters
    // prro_product_fiscal_settings. It adds three inherit_* columns that default to 0. It then
    // sets inherit_tax_group and inherit_uktzed to 1 on rows with no group or a blank UKTZED, so
    // existing rows with empty values keep inheriting, while inherit_marking_mode stays 0. It also
    // creates the category settings table and the store defaults table.
    c.ExecuteNonQuery(); EnsureCatalogInheritanceSchema(connection);
}

/// <summary>
/// Seeds one mapping row each for Cash, Card and Debt: enabled, unverified and without a protocol
/// code. INSERT OR IGNORE on the (store_id, payment_type) key leaves any row the user already
/// edited unchanged.
/// </summary>
public void EnsurePaymentRows(long storeId)
{
    // A non-positive store id returns without writing, so GetPaymentMappings can still call this
    // for such an id.
    if(storeId<=0)return;
    // Each payment type gets its own connection and command, so every insert commits on its own
    // rather than as a group.
    foreach(var type in new[]{"Cash","Card","Debt"})
    using(var connection=Database.OpenConnection())
    using(var c=connection.CreateCommand())
    {
        var now=DateTime.UtcNow.ToString("o");
        c.CommandText=@"INSERT OR IGNORE INTO prro_fiscal_payment_mappings(store_id,payment_type,protocol_code,protocol_name,is_enabled,protocol_mapping_verified,created_at,updated_at)
VALUES(@store,@type,NULL,NULL,1,0,@now,@now);";
        c.Parameters.AddWithValue("@store",storeId);
        c.Parameters.AddWithValue("@type",type);
        c.Parameters.AddWithValue("@now",now);
        c.ExecuteNonQuery();
    }
}

/// <summary>
/// Only a fixed filter fragment is appended to the SQL, and the store id stays a bound parameter.
/// Rows come back ordered by code and then id. The column order here must match the indices that
/// ReadTaxGroup reads.
/// </summary>
public List<PrroFiscalTaxGroup> GetTaxGroups(long storeId,bool activeOnly=false)
{
    var list=new List<PrroFiscalTaxGroup>();
    using(var connection=Database.OpenConnection())
    using(var c=connection.CreateCommand())
    {
        c.CommandText=@"SELECT id,store_id,code,name,vat_rate,vat_mode,excise_rate,excise_mode,COALESCE(protocol_group_code,''),protocol_mapping_verified,requires_uktzed,requires_product_barcode,requires_excise_mark,is_active,updated_at
FROM prro_fiscal_tax_groups WHERE store_id=@store"+(activeOnly?" AND is_active=1":string.Empty)+" ORDER BY code,id;";
        c.Parameters.AddWithValue("@store",storeId);
        using(var r=c.ExecuteReader()) while(r.Read()) list.Add(ReadTaxGroup(r));
    }
    return list;
}

/// <summary>
/// An Id of zero or less means insert and any other value means update within the same store. The
/// method returns the group's id and also writes it back into value.Id after an insert.
/// </summary>
public long SaveTaxGroup(PrroFiscalTaxGroup value)
{
    if(value==null)throw new ArgumentNullException(nameof(value));
    if(value.StoreId<=0)throw new InvalidOperationException("Не вказано магазин.");
    if(string.IsNullOrWhiteSpace(value.Code))throw new InvalidOperationException("Вкажіть код податкової групи.");
    if(string.IsNullOrWhiteSpace(value.Name))throw new InvalidOperationException("Вкажіть назву податкової групи.");
    // A null rate is allowed and means "no rate". A set rate must be between 0 and 100 inclusive,
    // so 20 passes and 120 throws with the given label in the message.
    ValidateRate(value.VatRate,"ПДВ"); ValidateRate(value.ExciseRate,"акцизу");
    // Both modes are normalised so they pass the table's CHECK, which allows only None,
    // IncludedInPrice and External.
    value.VatMode=PrroFiscalDocumentPolicy.NormalizeTaxMode(value.VatMode);
    value.ExciseMode=PrroFiscalDocumentPolicy.NormalizeTaxMode(value.ExciseMode);
    var now=DateTime.UtcNow.ToString("o");
    using var connection=Database.OpenConnection(); using var c=connection.CreateCommand();
    if(value.Id<=0)
    {
        // last_insert_rowid() runs in the same command, so ExecuteScalar returns the new id.
        // Reusing a code in the same store breaks UNIQUE(store_id, code), and the insert fails
        // with a SQLite error.
        c.CommandText=@"INSERT INTO prro_fiscal_tax_groups(store_id,code,name,vat_rate,vat_mode,excise_rate,excise_mode,protocol_group_code,protocol_mapping_verified,requires_uktzed,requires_product_barcode,requires_excise_mark,is_active,created_at,updated_at)
VALUES(@store,@code,@name,@vat,@vatMode,@excise,@exciseMode,@protocol,@verified,@uktzed,@barcode,@mark,@active,@now,@now); SELECT last_insert_rowid();";
    }
    else
    {
        // The WHERE clause also matches store_id, so an id from another store updates nothing.
        // changes() then returns 0, which the check below turns into "not found". store_id itself
        // is never changed by an update.
        c.CommandText=@"UPDATE prro_fiscal_tax_groups SET code=@code,name=@name,vat_rate=@vat,vat_mode=@vatMode,excise_rate=@excise,excise_mode=@exciseMode,
protocol_group_code=@protocol,protocol_mapping_verified=@verified,requires_uktzed=@uktzed,requires_product_barcode=@barcode,requires_excise_mark=@mark,is_active=@active,updated_at=@now
WHERE id=@id AND store_id=@store; SELECT changes();";
        c.Parameters.AddWithValue("@id",value.Id);
    }
    c.Parameters.AddWithValue("@store",value.StoreId);
    c.Parameters.AddWithValue("@code",value.Code.Trim());
    c.Parameters.AddWithValue("@name",value.Name.Trim());
    // Rates are written as invariant text through ToDb, so 20.00m is stored as "20".
    c.Parameters.AddWithValue("@vat",value.VatRate.HasValue?(object)ToDb(value.VatRate.Value):DBNull.Value);
    c.Parameters.AddWithValue("@vatMode",value.VatMode);
    c.Parameters.AddWithValue("@excise",value.ExciseRate.HasValue?(object)ToDb(value.ExciseRate.Value):DBNull.Value);
    c.Parameters.AddWithValue("@exciseMode",value.ExciseMode);
    c.Parameters.AddWithValue("@protocol",string.IsNullOrWhiteSpace(value.ProtocolGroupCode)?(object)DBNull.Value:value.ProtocolGroupCode.Trim());
    c.Parameters.AddWithValue("@verified",value.ProtocolMappingVerified?1:0);
    c.Parameters.AddWithValue("@uktzed",value.RequiresUktzed?1:0);
    c.Parameters.AddWithValue("@barcode",value.RequiresProductBarcode?1:0);
    c.Parameters.AddWithValue("@mark",value.RequiresExciseMark?1:0);
    c.Parameters.AddWithValue("@active",value.IsActive?1:0);
    c.Parameters.AddWithValue("@now",now);
    // The scalar has two meanings: the new rowid after an insert, and the number of rows touched
    // after an update.
    var changed=Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture);
    // An update must touch exactly one row. Anything else means the id is absent or owned by
    // another store.
    if(value.Id<=0) value.Id=changed; else if(changed!=1) throw new InvalidOperationException("Податкову групу не знайдено.");
    // UpdatedAt comes from a second clock read, so it can differ by a few ticks from the
    // updated_at text that was stored.
    value.UpdatedAt=DateTime.UtcNow;
    return value.Id;
}

/// <summary>
/// The LEFT JOIN adds the group's code for display and gives '' when the referenced group is gone.
/// Each inherit_* value that is NULL is derived from the data: a tax group flag of 1 when the group
/// is null, a UKTZED flag of 1 when UKTZED is blank, and 0 for the marking mode.
/// </summary>
public PrroProductFiscalSettings GetProductSettings(long storeId,long productId)
{
    using var connection=Database.OpenConnection(); using var c=connection.CreateCommand();
    c.CommandText=@"SELECT s.store_id,s.product_id,s.tax_group_id,COALESCE(g.code,''),COALESCE(s.uktzed,''),s.marking_mode,
       COALESCE(s.inherit_tax_group,CASE WHEN s.tax_group_id IS NULL THEN 1 ELSE 0 END),
       COALESCE(s.inherit_uktzed,CASE WHEN s.uktzed IS NULL OR TRIM(s.uktzed)='' THEN 1 ELSE 0 END),
       COALESCE(s.inherit_marking_mode,0),s.updated_at
FROM prro_product_fiscal_settings s LEFT JOIN prro_fiscal_tax_groups g ON g.id=s.tax_group_id
WHERE s.store_id=@store AND s.product_id=@product;";
    c.Parameters.AddWithValue("@store",storeId); c.Parameters.AddWithValue("@product",productId);
    // A product without a row behaves as "inherit everything" with Exists=false, like the category
    // placeholder.
    using var r=c.ExecuteReader(); if(!r.Read()) return new PrroProductFiscalSettings{StoreId=storeId,ProductId=productId,InheritTaxGroup=true,InheritUktzed=true,InheritMarkingMode=true,Exists=false};
    return new PrroProductFiscalSettings{StoreId=r.GetInt64(0),ProductId=r.GetInt64(1),TaxGroupId=r.IsDBNull(2)?null:(long?)r.GetInt64(2),TaxGroupCode=r.GetString(3),Uktzed=r.GetString(4),MarkingMode=r.GetString(5),InheritTaxGroup=r.GetInt64(6)!=0,InheritUktzed=r.GetInt64(7)!=0,InheritMarkingMode=r.GetInt64(8)!=0,Exists=true,UpdatedAt=ParseDate(r.GetString(9))};
}

/// <summary>
/// Same rules and upsert shape as SaveCategorySettings, keyed by (store_id, product_id) instead.
/// </summary>
public void SaveProductSettings(PrroProductFiscalSettings value)
{
    if(value==null)throw new ArgumentNullException(nameof(value));
    if(value.StoreId<=0||value.ProductId<=0)throw new InvalidOperationException("Некоректний магазин/товар.");
    // Normalising comes before the checks, so the stored marking mode always fits the table's
    // CHECK list.
    value.MarkingMode=PrroFiscalDocumentPolicy.NormalizeMarkingMode(value.MarkingMode);
    if(!value.InheritTaxGroup && !value.TaxGroupId.HasValue) throw new InvalidOperationException("Для явного fiscal override товару виберіть податкову групу або увімкніть успадкування.");
    if(!value.InheritUktzed && string.IsNullOrWhiteSpace(value.Uktzed)) throw new InvalidOperationException("Явний УКТ ЗЕД не може бути порожнім. Або введіть код, або увімкніть успадкування категорії.");
    // Any set group id must belong to the product's store, even when the tax group is inherited.
    if(value.TaxGroupId.HasValue) DemandTaxGroup(value.StoreId,value.TaxGroupId.Value);
    using var connection=Database.OpenConnection(); using var c=connection.CreateCommand();
    var now=DateTime.UtcNow.ToString("o");
    // The conflict branch leaves created_at alone and replaces every other column, inherit flags
    // included.
    c.CommandText=@"INSERT INTO prro_product_fiscal_settings(store_id,product_id,tax_group_id,uktzed,marking_mode,inherit_tax_group,inherit_uktzed,inherit_marking_mode,created_at,updated_at)
VALUES(@store,@product,@group,@uktzed,@mark,@inheritTax,@inheritUktzed,@inheritMark,@now,@now)
ON CONFLICT(store_id,product_id) DO UPDATE SET tax_group_id=excluded.tax_group_id,uktzed=excluded.uktzed,marking_mode=excluded.marking_mode,
 inherit_tax_group=excluded.inherit_tax_group,inherit_uktzed=excluded.inherit_uktzed,inherit_marking_mode=excluded.inherit_marking_mode,updated_at=excluded.updated_at;";
    c.Parameters.AddWithValue("@store",value.StoreId); c.Parameters.AddWithValue("@product",value.ProductId);
    c.Parameters.AddWithValue("@group",(object)value.TaxGroupId??DBNull.Value);
    c.Parameters.AddWithValue("@uktzed",string.IsNullOrWhiteSpace(value.Uktzed)?(object)DBNull.Value:value.Uktzed.Trim());
    c.Parameters.AddWithValue("@mark",value.MarkingMode);
    c.Parameters.AddWithValue("@inheritTax",value.InheritTaxGroup?1:0); c.Parameters.AddWithValue("@inheritUktzed",value.InheritUktzed?1:0); c.Parameters.AddWithValue("@inheritMark",value.InheritMarkingMode?1:0);
    c.Parameters.AddWithValue("@now",now);
    c.ExecuteNonQuery();
}

/// <summary>
/// Reading seeds the Cash, Card and Debt rows first, so a call for a positive store id can write.
/// Sorting by payment_type gives Card, Cash, Debt, followed by any other saved types in
/// alphabetical order.
/// </summary>
public List<PrroFiscalPaymentMapping> GetPaymentMappings(long storeId)
{
    EnsurePaymentRows(storeId);
    var list=new List<PrroFiscalPaymentMapping>();
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText=@"SELECT store_id,payment_type,COALESCE(protocol_code,''),COALESCE(protocol_name,''),is_enabled,protocol_mapping_verified,updated_at
FROM prro_fiscal_payment_mappings WHERE store_id=@store ORDER BY payment_type;";
        c.Parameters.AddWithValue("@store",storeId);
        using(var r=c.ExecuteReader()) while(r.Read()) list.Add(new PrroFiscalPaymentMapping{StoreId=r.GetInt64(0),PaymentType=r.GetString(1),ProtocolCode=r.GetString(2),ProtocolName=r.GetString(3),IsEnabled=r.GetInt64(4)!=0,ProtocolMappingVerified=r.GetInt64(5)!=0,UpdatedAt=ParseDate(r.GetString(6))});
    }
    return list;
}

/// <summary>
/// Any non-blank payment type is accepted, not only the three seeded ones. The type is trimmed
/// before the upsert, so " Cash " updates the seeded Cash row.
/// </summary>
public void SavePaymentMapping(PrroFiscalPaymentMapping value)
{
    if(value==null)throw new ArgumentNullException(nameof(value));
    // A blank PaymentType is rejected here, before the trim below could run on it.
    if(value.StoreId<=0||string.IsNullOrWhiteSpace(value.PaymentType))throw new InvalidOperationException("Некоректний mapping оплати.");
    var now=DateTime.UtcNow.ToString("o");
    using var connection=Database.OpenConnection(); using var c=connection.CreateCommand();
    c.CommandText=@"INSERT INTO prro_fiscal_payment_mappings(store_id,payment_type,protocol_code,protocol_name,is_enabled,protocol_mapping_verified,created_at,updated_at)
VALUES(@store,@type,@code,@name,@enabled,@verified,@now,@now)
ON CONFLICT(store_id,payment_type) DO UPDATE SET protocol_code=excluded.protocol_code,protocol_name=excluded.protocol_name,is_enabled=excluded.is_enabled,protocol_mapping_verified=excluded.protocol_mapping_verified,updated_at=excluded.updated_at;";
    c.Parameters.AddWithValue("@store",value.StoreId); c.Parameters.AddWithValue("@type",value.PaymentType.Trim());
    // Blank protocol code and name values are stored as NULL. GetPaymentMappings turns them back
    // into empty strings.
    c.Parameters.AddWithValue("@code",string.IsNullOrWhiteSpace(value.ProtocolCode)?(object)DBNull.Value:value.ProtocolCode.Trim());
    c.Parameters.AddWithValue("@name",string.IsNullOrWhiteSpace(value.ProtocolName)?(object)DBNull.Value:value.ProtocolName.Trim());
    c.Parameters.AddWithValue("@enabled",value.IsEnabled?1:0); c.Parameters.AddWithValue("@verified",value.ProtocolMappingVerified?1:0); c.Parameters.AddWithValue("@now",now);
    c.ExecuteNonQuery();
}

/// <summary>
/// The operation type is not checked here. An unknown value just matches no rows and returns an
/// empty list. Marks come back in their stored 1-based order.
/// </summary>
public List<string> GetSourceMarks(string operationType, long sourceLineId)
{
    var list=new List<string>();
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText="SELECT mark_code FROM prro_source_fiscal_marks WHERE operation_type=@op AND source_line_id=@line ORDER BY ordinal;";
        c.Parameters.AddWithValue("@op",operationType);
        c.Parameters.AddWithValue("@line",sourceLineId);
        using(var r=c.ExecuteReader())while(r.Read())list.Add(r.GetString(0));
    }
    return list;
}

/// <summary>
/// Wraps the replace in its own connection and write transaction. If the commit is never reached,
/// disposing the transaction discards the delete together with any partial inserts.
/// </summary>
public void ReplaceSourceMarks(string operationType,long sourceLineId,IEnumerable<string> marks)
{
    using var connection=Database.OpenConnection();
    using var tx=Database.BeginWriteTransaction(connection);
    ReplaceSourceMarksInTransaction(connection,tx,operationType,sourceLineId,marks);
    tx.Commit();
}
/// <summary>
/// Lets callers that already hold a transaction include the mark replace in it. Every command below
/// sets Transaction to tx so it runs inside that transaction.
/// </summary>
internal static void ReplaceSourceMarksInTransaction(SqliteConnection connection,SqliteTransaction tx,string operationType,long sourceLineId,IEnumerable<string> marks)
{
    if(connection==null)throw new ArgumentNullException(nameof(connection)); if(tx==null)throw new ArgumentNullException(nameof(tx));
    // The comparison is exact and case-sensitive and matches the table's CHECK, so "sale" is
    // rejected.
    if(operationType!="Sale" && operationType!="Return")throw new InvalidOperationException("Некоректний тип документа для марок.");
    if(sourceLineId<=0)throw new ArgumentOutOfRangeException(nameof(sourceLineId));
    var normalized=new List<string>();
    // Marks are trimmed, empty ones are dropped, and exact duplicates are dropped while the
    // first-seen order is kept. Example: [" A1 ", "A1", "", null, "B2"] becomes ["A1", "B2"].
    // Removing duplicates keeps UNIQUE(operation_type, source_line_id, mark_code) from failing.
    foreach(var raw in marks??new string[0]){var mark=(raw??string.Empty).Trim(); if(mark.Length>0 && !normalized.Contains(mark)) normalized.Add(mark);}
    // All existing marks for the line are removed first, so passing null or an empty list clears
    // the line.
    using(var d=connection.CreateCommand()){d.Transaction=tx;d.CommandText="DELETE FROM prro_source_fiscal_marks WHERE operation_type=@op AND source_line_id=@line;";d.Parameters.AddWithValue("@op",operationType);d.Parameters.AddWithValue("@line",sourceLineId);d.ExecuteNonQuery();}
    var now=DateTime.UtcNow.ToString("o");
    // Ordinals are rewritten as 1..n in list order, so the stored ordinals have no gaps after
    // every replace.
    for(int i=0;i<normalized.Count;i++)
        using(var c=connection.CreateCommand())
        {
            c.Transaction=tx;
            c.CommandText="INSERT INTO prro_source_fiscal_marks(operation_type,source_line_id,ordinal,mark_code,created_at) VALUES(@op,@line,@ordinal,@mark,@now);";
            c.Parameters.AddWithValue("@op",operationType); c.Parameters.AddWithValue("@line",sourceLineId); c.Parameters.AddWithValue("@ordinal",i+1); c.Parameters.AddWithValue("@mark",normalized[i]); c.Parameters.AddWithValue("@now",now);
            c.ExecuteNonQuery();
        }
}

/// <summary>
/// Collects the marks already recorded on return lines that point at this sale item, counting only
/// returns with status Posted. Each code appears once, sorted by code. A non-positive id returns an
/// empty list without a query.
/// </summary>
public List<string> GetAlreadyReturnedMarks(long saleItemId)
{
    var list=new List<string>(); if(saleItemId<=0)return list;
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText=@"
SELECT DISTINCT m.mark_code
FROM prro_source_fiscal_marks m
JOIN sale_return_items sri ON sri.id=m.source_line_id
JOIN sale_returns sr ON sr.id=sri.return_id
WHERE m.operation_type='Return' AND sri.sale_item_id=@saleItem AND sr.status='Posted'
ORDER BY m.mark_code;";
        c.Parameters.AddWithValue("@saleItem",saleItemId);
        using(var r=c.ExecuteReader())while(r.Read())list.Add(r.GetString(0));
    }
    return list;
}

/// <summary>
/// Dispatches on the job's operation type. A Sale job needs a sale leg id and a Return job needs a
/// return leg id; any other mix, or an unknown type, throws.
/// </summary>
internal PrroFiscalLegSource LoadSourceForJob(long fiscalJobId)
{
    string op; long? saleLeg=null,returnLeg=null;
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText="SELECT operation_type,sale_leg_id,return_leg_id FROM prro_fiscal_jobs WHERE id=@id;";
        c.Parameters.AddWithValue("@id",fiscalJobId);
        // A missing job throws with its id in the message. A NULL leg column is read as a null leg
        // id.
        using(var r=c.ExecuteReader()){ if(!r.Read()) throw new InvalidOperationException("Native fiscal job #"+fiscalJobId+" не знайдено."); op=r.GetString(0); saleLeg=r.IsDBNull(1)?(long?)null:r.GetInt64(1); returnLeg=r.IsDBNull(2)?(long?)null:r.GetInt64(2);}    
    }
    if(op=="Sale" && saleLeg.HasValue) return LoadSaleSource(fiscalJobId,saleLeg.Value);
    if(op=="Return" && returnLeg.HasValue) return LoadReturnSource(fiscalJobId,returnLeg.Value);
    throw new InvalidOperationException("Fiscal job не має коректної durable fiscal leg.");
}
/// <summary>
/// Returns null when the job has no snapshot yet. The header is mapped from the open reader, and
/// then the items, marks and payments load through separate connections opened inside this reader's
/// scope.
/// </summary>
public PrroFiscalPayloadSnapshot GetSnapshotForJob(long fiscalJobId)
{
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText=@"SELECT id,fiscal_job_id,operation_type,source_document_id,fiscal_leg_id,fiscal_profile_id,legal_entity_id,fiscal_number,total_amount,status,canonical_sha256,protocol_revision,xml_schema_status,COALESCE(last_error,''),created_at,updated_at
FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=@job;";
        c.Parameters.AddWithValue("@job",fiscalJobId);
        using(var r=c.ExecuteReader())
        {
            // No snapshot exists for this job yet.
            if(!r.Read()) return null;
            var snapshot=ReadSnapshotHeader(r);
            LoadSnapshotChildren(snapshot);
            return snapshot;
        }
    }
}
/// <summary>
/// Finds the snapshot item recorded for a sale line, so a return can reuse what was sent at sale
/// time. Only Sale snapshots that are Prepared or Frozen count, so Blocked ones are ignored.
/// Ordering puts Frozen rows first and then newer snapshot ids. Returns null for a non-positive id
/// or when no match exists.
/// </summary>
internal PrroFiscalPayloadItem GetOriginalSalePayloadItem(long saleItemId)
{
    if(saleItemId<=0)return null;
    long snapshotItemId=0;
    PrroFiscalPayloadItem item=null;
    using(var connection=Database.OpenConnection())
    using(var command=connection.CreateCommand())
    {
        // LIMIT 2 exists to detect ambiguity: the first row is the answer, and a second row means
        // the line sits in more than one snapshot.
        command.CommandText=@"SELECT i.id,i.ordinal,i.source_line_id,i.original_sale_line_id,i.product_id,i.product_name,COALESCE(i.product_barcode,''),i.unit_name,i.quantity,i.unit_price,i.discount_amount,i.line_total,
COALESCE(i.tax_group_code,''),i.vat_rate,i.vat_mode,i.excise_rate,i.excise_mode,COALESCE(i.protocol_group_code,''),i.protocol_tax_mapping_verified,COALESCE(i.uktzed,''),i.requires_uktzed,i.requires_product_barcode,i.requires_excise_mark,i.marking_mode
FROM prro_fiscal_payload_items i
JOIN prro_fiscal_payload_snapshots s ON s.id=i.snapshot_id
WHERE s.operation_type='Sale' AND i.source_line_id=@line AND s.status IN ('Prepared','Frozen')
ORDER BY CASE s.status WHEN 'Frozen' THEN 0 ELSE 1 END,s.id DESC LIMIT 2;";
        command.Parameters.AddWithValue("@line",saleItemId);
        using(var reader=command.ExecuteReader())
        {
            if(!reader.Read())return null;
            snapshotItemId=reader.GetInt64(0);
            item=new PrroFiscalPayloadItem{Ordinal=reader.GetInt32(1),SourceLineId=reader.GetInt64(2),OriginalSaleLineId=reader.GetInt64(3),ProductId=reader.GetInt64(4),ProductName=reader.GetString(5),ProductBarcode=reader.GetString(6),UnitName=reader.GetString(7),Quantity=ToDecimal(reader.GetValue(8)),UnitPrice=ToDecimal(reader.GetValue(9)),DiscountAmount=ToDecimal(reader.GetValue(10)),LineTotal=ToDecimal(reader.GetValue(11)),TaxGroupCode=reader.GetString(12),VatRate=reader.IsDBNull(13)?(decimal?)null:ToDecimal(reader.GetValue(13)),VatMode=reader.GetString(14),ExciseRate=reader.IsDBNull(15)?(decimal?)null:ToDecimal(reader.GetValue(15)),ExciseMode=reader.GetString(16),ProtocolGroupCode=reader.GetString(17),ProtocolTaxMappingVerified=reader.GetInt64(18)!=0,Uktzed=reader.GetString(19),RequiresUktzed=reader.GetInt64(20)!=0,RequiresProductBarcode=reader.GetInt64(21)!=0,RequiresExciseMark=reader.GetInt64(22)!=0,MarkingMode=reader.GetString(23)};
            // Two matches throw, even when one is Frozen and the other Prepared. A manual check is
            // required rather than a silent pick.
            if(reader.Read())throw new InvalidOperationException("Для sale_item #"+saleItemId+" знайдено більше одного підготовленого fiscal payload. Потрібна ручна перевірка.");
        }
    }
    // Marks load on a second connection after the reader above is closed, keyed by the snapshot
    // item's database id.
    using(var connection=Database.OpenConnection())
    using(var command=connection.CreateCommand())
    {
        command.CommandText="SELECT mark_code FROM prro_fiscal_payload_item_marks WHERE snapshot_item_id=@item ORDER BY ordinal;";
        command.Parameters.AddWithValue("@item",snapshotItemId);
        using(var reader=command.ExecuteReader())
            while(reader.Read())item.ExciseMarks.Add(reader.GetString(0));
    }
    return item;
}
/// <summary>
/// When the existing snapshot is Frozen, a payload with a different canonical hash is refused. A
/// Frozen snapshot with the same hash is returned as stored, and the argument is not written or
/// updated. Any other state is overwritten, header and children, inside one write transaction. The
/// Frozen check reads outside that transaction.
/// </summary>
internal PrroFiscalPayloadSnapshot SaveSnapshot(PrroFiscalPayloadSnapshot snapshot)
{
    if(snapshot==null) throw new ArgumentNullException(nameof(snapshot));
    var existing=GetSnapshotForJob(snapshot.FiscalJobId);
    var existingFrozen=existing != null && string.Equals(existing.Status,"Frozen",StringComparison.Ordinal);
    if(existingFrozen && !string.Equals(existing.CanonicalSha256,snapshot.CanonicalSha256,StringComparison.Ordinal))
        throw new InvalidOperationException("Frozen fiscal payload відрізняється від повторно підготовленого. Автоматична перебудова заборонена.");
    if(existingFrozen) return existing;

    using(var connection=Database.OpenConnection())
    using(var tx=Database.BeginWriteTransaction(connection))
    {
        var now=DateTime.UtcNow.ToString("o");
        long snapshotId;
        using(var c=connection.CreateCommand())
        {
            c.Transaction=tx;
            // The upsert is keyed on fiscal_job_id and keeps created_at. The trailing SELECT
            // returns the row id for both the insert and the update path. Writing the same leg
            // under a different job id breaks the unique (operation_type, fiscal_leg_id) index and
            // aborts the save.
            c.CommandText=@"INSERT INTO prro_fiscal_payload_snapshots(fiscal_job_id,operation_type,source_document_id,fiscal_leg_id,fiscal_profile_id,legal_entity_id,fiscal_number,total_amount,status,canonical_sha256,protocol_revision,xml_schema_status,last_error,created_at,updated_at)
VALUES(@job,@op,@source,@leg,@profile,@entity,@fiscal,@total,@status,@hash,@revision,@xml,@error,@now,@now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET operation_type=excluded.operation_type,source_document_id=excluded.source_document_id,fiscal_leg_id=excluded.fiscal_leg_id,fiscal_profile_id=excluded.fiscal_profile_id,legal_entity_id=excluded.legal_entity_id,fiscal_number=excluded.fiscal_number,total_amount=excluded.total_amount,status=excluded.status,canonical_sha256=excluded.canonical_sha256,protocol_revision=excluded.protocol_revision,xml_schema_status=excluded.xml_schema_status,last_error=excluded.last_error,updated_at=excluded.updated_at;
SELECT id FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=@job;";
            c.Parameters.AddWithValue("@job",snapshot.FiscalJobId);
            c.Parameters.AddWithValue("@op",snapshot.OperationType);
            c.Parameters.AddWithValue("@source",snapshot.SourceDocumentId);
            c.Parameters.AddWithValue("@leg",snapshot.FiscalLegId);
            c.Parameters.AddWithValue("@profile",snapshot.FiscalProfileId);
            c.Parameters.AddWithValue("@entity",snapshot.LegalEntityId);
            c.Parameters.AddWithValue("@fiscal",snapshot.FiscalNumber??string.Empty);
            c.Parameters.AddWithValue("@total",ToDb(snapshot.TotalAmount));
            c.Parameters.AddWithValue("@status",snapshot.Status);
            c.Parameters.AddWithValue("@hash",snapshot.CanonicalSha256??string.Empty);
            // A null protocol revision or XML schema status falls back to a fixed label. For the
            // schema status that is 'Unverified', which the table's CHECK allows.
            c.Parameters.AddWithValue("@revision",snapshot.ProtocolRevision??"SZZD_RRO_2.1.7");
            c.Parameters.AddWithValue("@xml",snapshot.XmlSchemaStatus??"Unverified");
            c.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(snapshot.LastError)?(object)DBNull.Value:snapshot.LastError);
            c.Parameters.AddWithValue("@now",now);
            snapshotId=Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture);
        }
        // Marks are deleted first because they can only be found through the item ids. Deleting
        // the items first would leave the marks with no way to reach them.
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM prro_fiscal_payload_item_marks WHERE snapshot_item_id IN (SELECT id FROM prro_fiscal_payload_items WHERE snapshot_id=@id);";c.Parameters.AddWithValue("@id",snapshotId);c.ExecuteNonQuery();}
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM prro_fiscal_payload_items WHERE snapshot_id=@id;";c.Parameters.AddWithValue("@id",snapshotId);c.ExecuteNonQuery();}
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM prro_fiscal_payload_payments WHERE snapshot_id=@id;";c.Parameters.AddWithValue("@id",snapshotId);c.ExecuteNonQuery();}
        // Items keep the Ordinal the caller set. Two items with the same ordinal break
        // UNIQUE(snapshot_id, ordinal), and the whole save rolls back.
        foreach(var item in snapshot.Items)
        {
            long itemId;
            using(var c=connection.CreateCommand())
            {
                c.Transaction=tx;
                c.CommandText=@"INSERT INTO prro_fiscal_payload_items(snapshot_id,ordinal,source_line_id,original_sale_line_id,product_id,product_name,product_barcode,unit_name,quantity,unit_price,discount_amount,line_total,tax_group_code,vat_rate,vat_mode,excise_rate,excise_mode,protocol_group_code,protocol_tax_mapping_verified,uktzed,requires_uktzed,requires_product_barcode,requires_excise_mark,marking_mode)
VALUES(@snapshot,@ordinal,@line,@originalSaleLine,@product,@name,@barcodeValue,@unit,@qty,@price,@discount,@total,@tax,@vat,@vatMode,@excise,@exciseMode,@protocol,@verified,@uktzed,@requiresUktzed,@requiresBarcode,@requiresMark,@mark); SELECT last_insert_rowid();";
                c.Parameters.AddWithValue("@snapshot",snapshotId);
                c.Parameters.AddWithValue("@ordinal",item.Ordinal);
                c.Parameters.AddWithValue("@line",item.SourceLineId);
                c.Parameters.AddWithValue("@originalSaleLine",item.OriginalSaleLineId);
                c.Parameters.AddWithValue("@product",item.ProductId);
                c.Parameters.AddWithValue("@name",item.ProductName??string.Empty);
                c.Parameters.AddWithValue("@barcodeValue",string.IsNullOrWhiteSpace(item.ProductBarcode)?(object)DBNull.Value:item.ProductBarcode);
                c.Parameters.AddWithValue("@unit",item.UnitName??string.Empty);
                c.Parameters.AddWithValue("@qty",ToDb(item.Quantity));
                c.Parameters.AddWithValue("@price",ToDb(item.UnitPrice));
                c.Parameters.AddWithValue("@discount",ToDb(item.DiscountAmount));
                c.Parameters.AddWithValue("@total",ToDb(item.LineTotal));
                c.Parameters.AddWithValue("@tax",string.IsNullOrWhiteSpace(item.TaxGroupCode)?(object)DBNull.Value:item.TaxGroupCode);
                c.Parameters.AddWithValue("@vat",item.VatRate.HasValue?(object)ToDb(item.VatRate.Value):DBNull.Value);
                c.Parameters.AddWithValue("@vatMode",item.VatMode??"None");
                c.Parameters.AddWithValue("@excise",item.ExciseRate.HasValue?(object)ToDb(item.ExciseRate.Value):DBNull.Value);
                c.Parameters.AddWithValue("@exciseMode",item.ExciseMode??"None");
                c.Parameters.AddWithValue("@protocol",string.IsNullOrWhiteSpace(item.ProtocolGroupCode)?(object)DBNull.Value:item.ProtocolGroupCode);
                c.Parameters.AddWithValue("@verified",item.ProtocolTaxMappingVerified?1:0);
                c.Parameters.AddWithValue("@uktzed",string.IsNullOrWhiteSpace(item.Uktzed)?(object)DBNull.Value:item.Uktzed);
                c.Parameters.AddWithValue("@requiresUktzed",item.RequiresUktzed?1:0);
                c.Parameters.AddWithValue("@requiresBarcode",item.RequiresProductBarcode?1:0);
                c.Parameters.AddWithValue("@requiresMark",item.RequiresExciseMark?1:0);
                c.Parameters.AddWithValue("@mark",item.MarkingMode??"None");
                itemId=Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture);
            }
            // A null ExciseMarks list counts as zero marks. Ordinals are 1-based in list order,
            // and a repeated code within one item breaks UNIQUE(snapshot_item_id, mark_code).
            for(int m=0;m<(item.ExciseMarks?.Count??0);m++)
                using(var c=connection.CreateCommand())
                {
                    c.Transaction=tx;
                    c.CommandText="INSERT INTO prro_fiscal_payload_item_marks(snapshot_item_id,ordinal,mark_code) VALUES(@item,@ordinal,@mark);";
                    c.Parameters.AddWithValue("@item",itemId);
                    c.Parameters.AddWithValue("@ordinal",m+1);
                    c.Parameters.AddWithValue("@mark",item.ExciseMarks[m]);
                    c.ExecuteNonQuery();
                }
        }
        // Payment ordinals also come from the caller and must be unique within the snapshot.
        foreach(var payment in snapshot.Payments)
        using(var c=connection.CreateCommand())
        {
            c.Transaction=tx;
            c.CommandText=@"INSERT INTO prro_fiscal_payload_payments(snapshot_id,ordinal,payment_type,amount,protocol_code,protocol_name,protocol_mapping_verified) VALUES(@snapshot,@ordinal,@type,@amount,@code,@name,@verified);";
            c.Parameters.AddWithValue("@snapshot",snapshotId);
            c.Parameters.AddWithValue("@ordinal",payment.Ordinal);
            c.Parameters.AddWithValue("@type",payment.PaymentType??string.Empty);
            c.Parameters.AddWithValue("@amount",ToDb(payment.Amount));
            c.Parameters.AddWithValue("@code",string.IsNullOrWhiteSpace(payment.ProtocolCode)?(object)DBNull.Value:payment.ProtocolCode);
            c.Parameters.AddWithValue("@name",string.IsNullOrWhiteSpace(payment.ProtocolName)?(object)DBNull.Value:payment.ProtocolName);
            c.Parameters.AddWithValue("@verified",payment.ProtocolMappingVerified?1:0);
            c.ExecuteNonQuery();
        }
        // The in-memory fields change only after the commit succeeds. CreatedAt comes from the
        // earlier stored copy when there was one, or from the current time otherwise.
        tx.Commit();
        snapshot.Id=snapshotId; snapshot.CreatedAt=existing?.CreatedAt??DateTime.UtcNow; snapshot.UpdatedAt=DateTime.UtcNow;
        return snapshot;
    }
}
/// <summary>
/// Requires a prepared snapshot that is not blocked. Freezing one that is already Frozen does
/// nothing.
/// </summary>
public void FreezeSnapshot(long fiscalJobId)
{
    var snapshot=GetSnapshotForJob(fiscalJobId)??throw new InvalidOperationException("Fiscal payload ще не підготовлено.");
    if(snapshot.IsBlocked) throw new InvalidOperationException("Blocked payload не можна freeze.");
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        // The status guard makes the move one-way: only a Prepared row becomes Frozen.
        c.CommandText="UPDATE prro_fiscal_payload_snapshots SET status='Frozen',updated_at=@now WHERE fiscal_job_id=@job AND status='Prepared';";
        c.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
        c.Parameters.AddWithValue("@job",fiscalJobId);
        // Zero rows updated is acceptable only when the snapshot read earlier was already Frozen.
        // If the status changed between that read and this update, the method throws.
        if(c.ExecuteNonQuery()!=1 && snapshot.Status!="Frozen") throw new InvalidOperationException("Payload не вдалося заморозити.");
    }
}

/// <summary>
/// Builds the source of a sale leg. The store comes from the fiscal profile. The legal entity and
/// fiscal number prefer the values stored on the leg and fall back to the profile's current ones.
/// </summary>
private PrroFiscalLegSource LoadSaleSource(long jobId,long legId)
{
    var s=new PrroFiscalLegSource{FiscalJobId=jobId,OperationType="Sale",FiscalLegId=legId};
    using(var connection=Database.OpenConnection())
    {
        using(var c=connection.CreateCommand())
        {
            c.CommandText=@"SELECT fp.store_id,l.sale_id,l.fiscal_profile_id,COALESCE(l.legal_entity_id_snapshot,fp.legal_entity_id),COALESCE(l.fiscal_number_snapshot,fp.fiscal_number,''),l.amount
FROM fiscal_sale_legs l JOIN fiscal_profiles fp ON fp.id=l.fiscal_profile_id WHERE l.id=@leg;";
            c.Parameters.AddWithValue("@leg",legId);
            // A missing leg throws. The amount goes through ToDecimal because NUMERIC columns can
            // come back as integer, real or text.
            using(var r=c.ExecuteReader()) { if(!r.Read()) throw new InvalidOperationException("Fiscal sale leg не знайдено."); s.StoreId=r.GetInt64(0);s.SourceDocumentId=r.GetInt64(1);s.FiscalProfileId=r.GetInt64(2);s.LegalEntityId=r.GetInt64(3);s.FiscalNumber=r.GetString(4);s.TotalAmount=ToDecimal(r.GetValue(5));}    
        }
        using(var c=connection.CreateCommand())
        {
            c.CommandText=@"SELECT li.sale_item_id,li.product_id,si.product_name,COALESCE(si.barcode,''),si.unit_name,li.quantity,li.unit_price,li.discount_amount,li.line_total
FROM fiscal_sale_leg_items li JOIN sale_items si ON si.id=li.sale_item_id WHERE li.leg_id=@leg ORDER BY li.id;";
            c.Parameters.AddWithValue("@leg",legId);
            // For a sale, SourceLineId and OriginalSaleLineId both hold sale_item_id, and items
            // keep the order of the leg item ids.
            using(var r=c.ExecuteReader()) while(r.Read()) s.Items.Add(new PrroFiscalLegSourceItem{SourceLineId=r.GetInt64(0),OriginalSaleLineId=r.GetInt64(0),ProductId=r.GetInt64(1),ProductName=r.GetString(2),ProductBarcode=r.GetString(3),UnitName=r.GetString(4),Quantity=ToDecimal(r.GetValue(5)),UnitPrice=ToDecimal(r.GetValue(6)),DiscountAmount=ToDecimal(r.GetValue(7)),LineTotal=ToDecimal(r.GetValue(8))});
        }
        using(var c=connection.CreateCommand())
        {
            c.CommandText="SELECT payment_type,amount FROM fiscal_sale_leg_payments WHERE leg_id=@leg ORDER BY id;";
            c.Parameters.AddWithValue("@leg",legId);
            using(var r=c.ExecuteReader()) while(r.Read()) s.Payments.Add(new PrroFiscalLegSourcePayment{PaymentType=r.GetString(0),Amount=ToDecimal(r.GetValue(1))});
        }
    }
    return s;
}
/// <summary>
/// Same structure as LoadSaleSource but for a return leg.
/// </summary>
private PrroFiscalLegSource LoadReturnSource(long jobId,long legId)
{
    var s=new PrroFiscalLegSource{FiscalJobId=jobId,OperationType="Return",FiscalLegId=legId};
    using(var connection=Database.OpenConnection())
    {
        using(var c=connection.CreateCommand())
        {
            c.CommandText=@"SELECT fp.store_id,l.return_id,l.fiscal_profile_id,COALESCE(l.legal_entity_id_snapshot,fp.legal_entity_id),COALESCE(l.fiscal_number_snapshot,fp.fiscal_number,''),l.amount
FROM fiscal_return_legs l JOIN fiscal_profiles fp ON fp.id=l.fiscal_profile_id WHERE l.id=@leg;";
            c.Parameters.AddWithValue("@leg",legId);
            using(var r=c.ExecuteReader()) { if(!r.Read()) throw new InvalidOperationException("Fiscal return leg не знайдено."); s.StoreId=r.GetInt64(0);s.SourceDocumentId=r.GetInt64(1);s.FiscalProfileId=r.GetInt64(2);s.LegalEntityId=r.GetInt64(3);s.FiscalNumber=r.GetString(4);s.TotalAmount=ToDecimal(r.GetValue(5));}    
        }
        using(var c=connection.CreateCommand())
        {
            c.CommandText=@"SELECT li.sale_return_item_id,li.sale_item_id,li.product_id,sri.product_name,sri.unit_name,li.quantity,li.unit_price,li.discount_amount,li.line_total
FROM fiscal_return_leg_items li JOIN sale_return_items sri ON sri.id=li.sale_return_item_id WHERE li.return_leg_id=@leg ORDER BY li.id;";
            c.Parameters.AddWithValue("@leg",legId);
            // For a return, SourceLineId is the return line and OriginalSaleLineId is the sale
            // line it refers to. No barcode is read, so ProductBarcode keeps its default.
            using(var r=c.ExecuteReader()) while(r.Read()) s.Items.Add(new PrroFiscalLegSourceItem{SourceLineId=r.GetInt64(0),OriginalSaleLineId=r.GetInt64(1),ProductId=r.GetInt64(2),ProductName=r.GetString(3),UnitName=r.GetString(4),Quantity=ToDecimal(r.GetValue(5)),UnitPrice=ToDecimal(r.GetValue(6)),DiscountAmount=ToDecimal(r.GetValue(7)),LineTotal=ToDecimal(r.GetValue(8))});
        }
        using(var c=connection.CreateCommand())
        {
            c.CommandText="SELECT payment_type,amount FROM fiscal_return_leg_payments WHERE return_leg_id=@leg ORDER BY id;";
            c.Parameters.AddWithValue("@leg",legId);
            using(var r=c.ExecuteReader()) while(r.Read()) s.Payments.Add(new PrroFiscalLegSourcePayment{PaymentType=r.GetString(0),Amount=ToDecimal(r.GetValue(1))});
        }
    }
    return s;
}
/// <summary>
/// Items are read first, recording their database ids. Marks are then queried once per item on a
/// new connection, and each item is appended to the snapshot in ordinal order after its marks. The
/// method appends to the existing Items and Payments lists and does not clear them.
/// </summary>
private void LoadSnapshotChildren(PrroFiscalPayloadSnapshot snapshot)
{
    var itemIds=new List<Tuple<long,PrroFiscalPayloadItem>>();
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText=@"SELECT id,ordinal,source_line_id,original_sale_line_id,product_id,product_name,COALESCE(product_barcode,''),unit_name,quantity,unit_price,discount_amount,line_total,COALESCE(tax_group_code,''),vat_rate,vat_mode,excise_rate,excise_mode,COALESCE(protocol_group_code,''),protocol_tax_mapping_verified,COALESCE(uktzed,''),requires_uktzed,requires_product_barcode,requires_excise_mark,marking_mode
FROM prro_fiscal_payload_items WHERE snapshot_id=@id ORDER BY ordinal;";
        c.Parameters.AddWithValue("@id",snapshot.Id);
        using(var r=c.ExecuteReader()) while(r.Read())
        {
            var id=r.GetInt64(0);
            var item=new PrroFiscalPayloadItem{Ordinal=r.GetInt32(1),SourceLineId=r.GetInt64(2),OriginalSaleLineId=r.GetInt64(3),ProductId=r.GetInt64(4),ProductName=r.GetString(5),ProductBarcode=r.GetString(6),UnitName=r.GetString(7),Quantity=ToDecimal(r.GetValue(8)),UnitPrice=ToDecimal(r.GetValue(9)),DiscountAmount=ToDecimal(r.GetValue(10)),LineTotal=ToDecimal(r.GetValue(11)),TaxGroupCode=r.GetString(12),VatRate=r.IsDBNull(13)?(decimal?)null:ToDecimal(r.GetValue(13)),VatMode=r.GetString(14),ExciseRate=r.IsDBNull(15)?(decimal?)null:ToDecimal(r.GetValue(15)),ExciseMode=r.GetString(16),ProtocolGroupCode=r.GetString(17),ProtocolTaxMappingVerified=r.GetInt64(18)!=0,Uktzed=r.GetString(19),RequiresUktzed=r.GetInt64(20)!=0,RequiresProductBarcode=r.GetInt64(21)!=0,RequiresExciseMark=r.GetInt64(22)!=0,MarkingMode=r.GetString(23)};
            itemIds.Add(Tuple.Create(id,item));
        }
    }
    foreach(var pair in itemIds)
    {
        using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
        {
            c.CommandText="SELECT mark_code FROM prro_fiscal_payload_item_marks WHERE snapshot_item_id=@item ORDER BY ordinal;";
            c.Parameters.AddWithValue("@item",pair.Item1);
            using(var r=c.ExecuteReader()) while(r.Read()) pair.Item2.ExciseMarks.Add(r.GetString(0));
        }
        snapshot.Items.Add(pair.Item2);
    }
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText="SELECT ordinal,payment_type,amount,COALESCE(protocol_code,''),COALESCE(protocol_name,''),protocol_mapping_verified FROM prro_fiscal_payload_payments WHERE snapshot_id=@id ORDER BY ordinal;";
        c.Parameters.AddWithValue("@id",snapshot.Id);
        using(var r=c.ExecuteReader()) while(r.Read()) snapshot.Payments.Add(new PrroFiscalPayloadPayment{Ordinal=r.GetInt32(0),PaymentType=r.GetString(1),Amount=ToDecimal(r.GetValue(2)),ProtocolCode=r.GetString(3),ProtocolName=r.GetString(4),ProtocolMappingVerified=r.GetInt64(5)!=0});
    }
}
/// <summary>
/// The group must exist with exactly this store id. Inactive groups pass, because is_active is not
/// checked.
/// </summary>
private void DemandTaxGroup(long storeId,long groupId)
{
    using(var connection=Database.OpenConnection()) using(var c=connection.CreateCommand())
    {
        c.CommandText="SELECT COUNT(*) FROM prro_fiscal_tax_groups WHERE id=@id AND store_id=@store;";
        c.Parameters.AddWithValue("@id",groupId); c.Parameters.AddWithValue("@store",storeId);
        if(Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture)!=1) throw new InvalidOperationException("Податкову групу не знайдено в цьому магазині.");
    }
}
/// <summary>
/// The column indices follow the SELECT in GetTaxGroups, and protocol_group_code arrives already
/// converted to '' when it is null.
/// </summary>
private static PrroFiscalTaxGroup ReadTaxGroup(SqliteDataReader r)=>new PrroFiscalTaxGroup{Id=r.GetInt64(0),StoreId=r.GetInt64(1),Code=r.GetString(2),Name=r.GetString(3),VatRate=r.IsDBNull(4)?(decimal?)null:ToDecimal(r.GetValue(4)),VatMode=r.GetString(5),ExciseRate=r.IsDBNull(6)?(decimal?)null:ToDecimal(r.GetValue(6)),ExciseMode=r.GetString(7),ProtocolGroupCode=r.GetString(8),ProtocolMappingVerified=r.GetInt64(9)!=0,RequiresUktzed=r.GetInt64(10)!=0,RequiresProductBarcode=r.GetInt64(11)!=0,RequiresExciseMark=r.GetInt64(12)!=0,IsActive=r.GetInt64(13)!=0,UpdatedAt=ParseDate(r.GetString(14))};
/// <summary>
/// The indices follow the SELECT in GetSnapshotForJob, where last_error is turned into '' so
/// GetString cannot fail on NULL.
/// </summary>
private static PrroFiscalPayloadSnapshot ReadSnapshotHeader(SqliteDataReader r)=>new PrroFiscalPayloadSnapshot{Id=r.GetInt64(0),FiscalJobId=r.GetInt64(1),OperationType=r.GetString(2),SourceDocumentId=r.GetInt64(3),FiscalLegId=r.GetInt64(4),FiscalProfileId=r.GetInt64(5),LegalEntityId=r.GetInt64(6),FiscalNumber=r.GetString(7),TotalAmount=ToDecimal(r.GetValue(8)),Status=r.GetString(9),CanonicalSha256=r.GetString(10),ProtocolRevision=r.GetString(11),XmlSchemaStatus=r.GetString(12),LastError=r.GetString(13),CreatedAt=ParseDate(r.GetString(14)),UpdatedAt=ParseDate(r.GetString(15))};
/// <summary>
/// The bounds are inclusive: 0 and 100 pass, and -0.01 or 100.01 throw.
/// </summary>
private static void ValidateRate(decimal? value,string label){ if(value.HasValue && (value.Value<0m || value.Value>100m)) throw new InvalidOperationException("Ставка "+label+" повинна бути від 0 до 100%."); }
/// <summary>
/// RoundtripKind keeps the "o" format's trailing Z, so stored values read back as UTC. Text that
/// cannot be parsed becomes DateTime.MinValue.
/// </summary>
private static DateTime ParseDate(string value){DateTime d;return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out d)?d:DateTime.MinValue;}
/// <summary>
/// Null or DBNull becomes 0m. Other values are converted to invariant text and parsed, so a long 20
/// becomes "20" and then 20m. When that parse fails, Convert.ToDecimal is the fallback.
/// </summary>
private static decimal ToDecimal(object value){if(value==null||value==DBNull.Value)return 0m;decimal d;if(decimal.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Any,CultureInfo.InvariantCulture,out d))return d;return Convert.ToDecimal(value,CultureInfo.InvariantCulture);}
/// <summary>
/// Writes up to 28 decimal places with no trailing zeros and no group separators: 12.500m becomes
/// "12.5" and 20m becomes "20". Under NUMERIC affinity SQLite may store this text as an integer or
/// a real, which is why reads go through ToDecimal.
/// </summary>
private static string ToDb(decimal value)=>value.ToString("0.############################",CultureInfo.InvariantCulture);
}
}
