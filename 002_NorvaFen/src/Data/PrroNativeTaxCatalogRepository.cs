/*
 * Stores one tax definition per fiscal profile and letter in SQLite, with a full snapshot in an
 * audit table on every save. Reads go through GetByLetter. Save validates the input, then upserts
 * the row, reads it back and writes the audit entry, all in one write transaction. Read and Bind
 * fix the mapping between columns and definition properties for both directions.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Data;

public sealed class PrroNativeTaxCatalogRepository
{
    /// <summary>
    /// Each new instance runs the CREATE IF NOT EXISTS statements, so the tables exist before any
    /// query on it.
    /// </summary>
    public PrroNativeTaxCatalogRepository() => EnsureSchema();
    public void EnsureSchema()
    {
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        // The UNIQUE(fiscal_profile_id,letter) constraint is the conflict target of the upsert in
        // Save. Without it the ON CONFLICT clause has nothing to match.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS prro_native_tax_catalog(
 id INTEGER PRIMARY KEY AUTOINCREMENT, fiscal_profile_id INTEGER NOT NULL, letter TEXT NOT NULL,
 type INTEGER NOT NULL, name TEXT NOT NULL, rate_percent NUMERIC NOT NULL,
 sign_excluded_from_price INTEGER NOT NULL DEFAULT 0, calculation_mode TEXT NOT NULL, strategy_id TEXT NULL,
 is_enabled INTEGER NOT NULL DEFAULT 1, revision INTEGER NOT NULL DEFAULT 1, source TEXT NOT NULL, updated_at TEXT NOT NULL,
 UNIQUE(fiscal_profile_id,letter));
CREATE TABLE IF NOT EXISTS prro_native_tax_catalog_audit(
 id INTEGER PRIMARY KEY AUTOINCREMENT, tax_id INTEGER NOT NULL, fiscal_profile_id INTEGER NOT NULL, letter TEXT NOT NULL,
 type INTEGER NOT NULL, name TEXT NOT NULL, rate_percent NUMERIC NOT NULL, sign_excluded_from_price INTEGER NOT NULL,
 calculation_mode TEXT NOT NULL, strategy_id TEXT NULL, is_enabled INTEGER NOT NULL, revision INTEGER NOT NULL, source TEXT NOT NULL,
 changed_by_user_id INTEGER NULL, reason TEXT NOT NULL, changed_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_prro_native_tax_catalog_profile_enabled ON prro_native_tax_catalog(fiscal_profile_id,is_enabled,letter);";
        cmd.ExecuteNonQuery();
    }
    public PrroNativeTaxDefinition? GetByLetter(long profileId,string letter)
    {
        // The letter is normalized by the policy first and must come out as exactly one character.
        // Otherwise the method throws instead of querying.
        if(profileId<=0) throw new ArgumentOutOfRangeException(nameof(profileId)); var L=PrroNativeTaxDefinitionPolicy.NormalizeLetters(letter); if(L.Length!=1) throw new InvalidOperationException("Tax lookup requires one letter.");
        // Returns null when no row matches, rather than throwing.
        using var c=Database.OpenConnection(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,fiscal_profile_id,letter,type,name,rate_percent,sign_excluded_from_price,calculation_mode,COALESCE(strategy_id,''),is_enabled,revision,source,updated_at FROM prro_native_tax_catalog WHERE fiscal_profile_id=@p AND letter=@l LIMIT 1;"; cmd.Parameters.AddWithValue("@p",profileId); cmd.Parameters.AddWithValue("@l",L); using var r=cmd.ExecuteReader(); return r.Read()?Read(r):null;
    }
    public PrroNativeTaxDefinition Save(PrroNativeTaxDefinition value,long? userId,string reason)
    {
        // The reason is trimmed and must then be 1 to 256 characters long, so a null or
        // whitespace-only reason is rejected before any database work.
        var v=PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(value); var why=(reason??string.Empty).Trim(); if(why.Length==0||why.Length>256) throw new InvalidOperationException("Audit reason required.");
        // The existing row is read inside the same transaction to derive the revision. A new
        // letter gets 1, and a stored revision 3 becomes 4. Any Revision on the incoming value is
        // ignored. One ISO 8601 UTC timestamp is shared by the row and its audit entry.
        using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c); var old=GetForWrite(c,tx,v.FiscalProfileId,v.Letter); int rev=old==null?1:old.Revision+1; var now=DateTime.UtcNow.ToString("o");
        // On conflict the SET list leaves id untouched, so updating a letter keeps its row id.
        using(var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO prro_native_tax_catalog(fiscal_profile_id,letter,type,name,rate_percent,sign_excluded_from_price,calculation_mode,strategy_id,is_enabled,revision,source,updated_at) VALUES(@p,@l,@t,@n,@r,@s,@m,@sid,@e,@rev,@src,@now) ON CONFLICT(fiscal_profile_id,letter) DO UPDATE SET type=excluded.type,name=excluded.name,rate_percent=excluded.rate_percent,sign_excluded_from_price=excluded.sign_excluded_from_price,calculation_mode=excluded.calculation_mode,strategy_id=excluded.strategy_id,is_enabled=excluded.is_enabled,revision=excluded.revision,source=excluded.source,updated_at=excluded.updated_at;"; Bind(cmd,v); cmd.Parameters.AddWithValue("@rev",rev); cmd.Parameters.AddWithValue("@now",now); cmd.ExecuteNonQuery(); }
        // Reading the row back gives the id of a freshly inserted row. The audit snapshot is bound
        // from these stored values rather than from the input. A missing userId is written as
        // NULL.
        var saved=GetForWrite(c,tx,v.FiscalProfileId,v.Letter)!; using(var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO prro_native_tax_catalog_audit(tax_id,fiscal_profile_id,letter,type,name,rate_percent,sign_excluded_from_price,calculation_mode,strategy_id,is_enabled,revision,source,changed_by_user_id,reason,changed_at) VALUES(@tax,@p,@l,@t,@n,@r,@s,@m,@sid,@e,@rev,@src,@u,@why,@now);"; cmd.Parameters.AddWithValue("@tax",saved.Id); Bind(cmd,saved); cmd.Parameters.AddWithValue("@rev",saved.Revision); cmd.Parameters.AddWithValue("@u",userId.HasValue?(object)userId.Value:DBNull.Value); cmd.Parameters.AddWithValue("@why",why); cmd.Parameters.AddWithValue("@now",now); cmd.ExecuteNonQuery(); }
        // Commit is reached only after both inserts succeed.
        tx.Commit(); return saved;
    }
    /// <summary>
    /// Same query as GetByLetter, but run on the caller's transaction so it sees the uncommitted
    /// upsert. It skips validation because Save has already normalized the inputs.
    /// </summary>
    private static PrroNativeTaxDefinition? GetForWrite(SqliteConnection c,SqliteTransaction tx,long p,string l)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT id,fiscal_profile_id,letter,type,name,rate_percent,sign_excluded_from_price,calculation_mode,COALESCE(strategy_id,''),is_enabled,revision,source,updated_at FROM prro_native_tax_catalog WHERE fiscal_profile_id=@p AND letter=@l LIMIT 1;"; cmd.Parameters.AddWithValue("@p",p); cmd.Parameters.AddWithValue("@l",l); using var r=cmd.ExecuteReader(); return r.Read()?Read(r):null; }
    /// <summary>
    /// Ordinals follow both SELECT lists. Column 8 is COALESCEd, so it is never null, and an empty
    /// or blank value maps back to a null StrategyId. The NUMERIC rate is converted with the
    /// invariant culture because SQLite may return it as an integer, a real or text.
    /// </summary>
    private static PrroNativeTaxDefinition Read(SqliteDataReader r)=> new(){Id=r.GetInt64(0),FiscalProfileId=r.GetInt64(1),Letter=r.GetString(2),Type=r.GetInt32(3),Name=r.GetString(4),RatePercent=Convert.ToDecimal(r.GetValue(5),CultureInfo.InvariantCulture),SignExcludedFromPrice=r.GetInt32(6)!=0,CalculationMode=r.GetString(7),StrategyId=string.IsNullOrWhiteSpace(r.GetString(8))?null:r.GetString(8),IsEnabled=r.GetInt32(9)!=0,Revision=r.GetInt32(10),Source=r.GetString(11),UpdatedAtUtc=DateTime.Parse(r.GetString(12),null,DateTimeStyles.RoundtripKind).ToUniversalTime()};
    private static void Bind(SqliteCommand c,PrroNativeTaxDefinition v){c.Parameters.AddWithValue("@p",v.FiscalProfileId);c.Parameters.AddWithValue("@l",v.Letter);c.Parameters.AddWithValue("@t",v.Type);c.Parameters.AddWithValue("@n",v.Name);c.Parameters.AddWithValue("@r",v.RatePercent);c.Parameters.AddWithValue("@s",v.SignExcludedFromPrice?1:0);c.Parameters.AddWithValue("@m",v.CalculationMode);c.Parameters.AddWithValue("@sid",string.IsNullOrWhiteSpace(v.StrategyId)?DBNull.Value:(object)v.StrategyId!);c.Parameters.AddWithValue("@e",v.IsEnabled?1:0);c.Parameters.AddWithValue("@src",v.Source);}
}
