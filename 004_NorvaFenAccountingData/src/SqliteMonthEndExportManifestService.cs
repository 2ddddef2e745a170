/*
 * Builds and stores a hashed export manifest for a month-end close pack. The manifest lists the
 * pack itself, its linked financial statement pack when sealed, and each close check, each with
 * its SHA-256 value. Create works inside one transaction: it gathers the items, hashes a canonical
 * text of them, then inserts the header and item rows before committing. Load rebuilds a manifest
 * and its items from the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMonthEndExportManifestService
    {
    private readonly IAccountingConnectionFactory _c;
    public SqliteMonthEndExportManifestService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
    /// <summary>
    /// There is one manifest per pack: when a row for the pack already exists, the transaction is
    /// rolled back and the stored manifest is returned through Load. A missing close pack throws
    /// before anything is written.
    /// </summary>
    public MonthEndExportManifest Create(long pack,long? user,DateTime utc)
    {using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
    using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id FROM month_end_export_manifests WHERE pack_id=@p;";q.Parameters.AddWithValue("@p",pack);var x=q.ExecuteScalar();if(x!=null){tx.Rollback();return Load(Convert.ToInt64(x));}}
    var items=new System.Collections.Generic.List<MonthEndManifestItem>();string packUid,packSha;long? fs;
    using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT stable_uid,pack_sha256,financial_statement_pack_id FROM month_end_close_packs WHERE id=@p;";q.Parameters.AddWithValue("@p",pack);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Month-end close pack not found.");packUid=r.GetString(0);packSha=r.GetString(1);fs=r.IsDBNull(2)?(long?)null:r.GetInt64(2);}}
    items.Add(new MonthEndManifestItem{LineNo=1,ArtifactKind="MonthEndClosePack",ArtifactRef=packUid,ArtifactSha256=packSha});
    // A financial statement item is added only when the pack links one and its seal has a
    // non-blank content hash. Convert.ToString turns a missing or NULL seal into an empty string,
    // so the item is skipped rather than failing.
    if(fs.HasValue){string fsSha;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT content_sha256 FROM financial_statement_seals WHERE pack_id=@p;";q.Parameters.AddWithValue("@p",fs.Value);fsSha=Convert.ToString(q.ExecuteScalar());}if(!String.IsNullOrWhiteSpace(fsSha))items.Add(new MonthEndManifestItem{LineNo=items.Count+1,ArtifactKind="FinancialStatementPack",ArtifactRef=fs.Value.ToString(),ArtifactSha256=fsSha});}
    // Check lines follow their stored line_no order but are renumbered from items.Count+1, so
    // manifest numbering stays 1, 2, 3 without gaps whether or not a statement item was added.
    using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT check_code,line_sha256 FROM month_end_close_pack_checks WHERE pack_id=@p ORDER BY line_no;";q.Parameters.AddWithValue("@p",pack);using(var r=q.ExecuteReader())while(r.Read())items.Add(new MonthEndManifestItem{LineNo=items.Count+1,ArtifactKind="CloseCheck",ArtifactRef=r.GetString(0),ArtifactSha256=r.GetString(1)});}
    // Each item becomes one newline-terminated line of the form LineNo|Kind|Ref|Sha. A pack with
    // two checks and no statement gives three lines, starting 1|MonthEndClosePack, 2|CloseCheck
    // and 3|CloseCheck. Changing this format or the item order changes every new manifest hash.
    var sb=new StringBuilder();foreach(var i in items)sb.Append(i.LineNo).Append('|').Append(i.ArtifactKind).Append('|').Append(i.ArtifactRef).Append('|').Append(i.ArtifactSha256).Append('\n');
    string msha=Sha(sb.ToString());long id;
    using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO month_end_export_manifests(stable_uid,pack_id,manifest_sha256,item_count,created_at_utc,created_by_user_id)VALUES(@u,@p,@s,@n,@t,@b);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@p",pack);q.Parameters.AddWithValue("@s",msha);q.Parameters.AddWithValue("@n",items.Count);q.Parameters.AddWithValue("@t",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@b",(object)user??DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}
    // Each item hash passes through MonthEndControlPolicy.DemandSha before it is inserted; if that
    // throws, Commit is never reached.
    foreach(var i in items)using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO month_end_export_manifest_items(manifest_id,line_no,artifact_kind,artifact_ref,artifact_sha256)VALUES(@m,@n,@k,@r,@s);";q.Parameters.AddWithValue("@m",id);q.Parameters.AddWithValue("@n",i.LineNo);q.Parameters.AddWithValue("@k",i.ArtifactKind);q.Parameters.AddWithValue("@r",i.ArtifactRef);q.Parameters.AddWithValue("@s",MonthEndControlPolicy.DemandSha(i.ArtifactSha256));q.ExecuteNonQuery();}
    tx.Commit();return new MonthEndExportManifest{Id=id,PackId=pack,ManifestSha256=msha,Items=items};}}
    public MonthEndExportManifest Load(long id){using(var c=_c.Open()){var x=new MonthEndExportManifest();using(var q=c.CreateCommand()){q.CommandText="SELECT id,pack_id,manifest_sha256 FROM month_end_export_manifests WHERE id=@i;";q.Parameters.AddWithValue("@i",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Month-end manifest not found.");x.Id=r.GetInt64(0);x.PackId=r.GetInt64(1);x.ManifestSha256=r.GetString(2);}}
    using(var q=c.CreateCommand()){q.CommandText="SELECT line_no,artifact_kind,artifact_ref,artifact_sha256 FROM month_end_export_manifest_items WHERE manifest_id=@i ORDER BY line_no;";q.Parameters.AddWithValue("@i",id);using(var r=q.ExecuteReader())while(r.Read())x.Items.Add(new MonthEndManifestItem{LineNo=r.GetInt32(0),ArtifactKind=r.GetString(1),ArtifactRef=r.GetString(2),ArtifactSha256=r.GetString(3)});}
    return x;}}
    /// <summary>
    /// Yields 64 lowercase hex characters by stripping the dashes BitConverter puts between bytes.
    /// </summary>
    static string Sha(string x){using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(Encoding.UTF8.GetBytes(x))).Replace("-","").ToLowerInvariant();}
    }
}
