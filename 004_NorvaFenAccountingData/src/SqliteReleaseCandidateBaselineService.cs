/*
 * Captures a release-candidate baseline, a sealed record of the database's schema objects and
 * applied migrations with their hashes. The schema and migration manifest services, built over the
 * same connection factory, supply the item lists and fingerprints. Capture writes a baseline
 * header, then one row per item, and finally marks the header Sealed, all in one transaction.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data {
  public sealed class SqliteReleaseCandidateBaselineService {
    private readonly IAccountingConnectionFactory _c; private readonly SqliteReleaseCandidateSchemaManifestService _s; private readonly SqliteReleaseCandidateMigrationManifestService _m;
    public SqliteReleaseCandidateBaselineService(IAccountingConnectionFactory c){ _c=c??throw new ArgumentNullException("c"); _s=new SqliteReleaseCandidateSchemaManifestService(c); _m=new SqliteReleaseCandidateMigrationManifestService(c); }
    /// <summary>
    /// The manifests and fingerprints are read before this method opens its connection and
    /// transaction. The header is inserted as Draft with counts taken from those lists. It moves to
    /// Sealed only after every schema and migration item row is written. If any insert throws,
    /// disposal without Commit rolls everything back, so no Draft header or partial item set is
    /// left. Schema items carry type, name and hash; migration items carry id and script hash.
    /// </summary>
    public ReleaseCandidateBaseline Capture(string checkpoint,long?user,DateTime utc){ checkpoint=ReleaseCandidatePolicy.DemandCheckpoint(checkpoint); var schema=_s.Read(); var migrations=_m.Read(); string sh=_s.Fingerprint(); string mh=_m.Fingerprint(); using(SqliteConnection k=_c.Open())using(SqliteTransaction t=SqliteAccountingConnectionFactory.BeginImmediate(k)){ long baseline; using(SqliteCommand c=k.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO release_candidate_baselines(stable_uid,checkpoint,schema_object_count,migration_count,schema_sha256,migration_sha256,state,created_at_utc,created_by_user_id)VALUES(@u,@p,@sc,@mc,@sh,@mh,'Draft',@n,@by);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@p",checkpoint);c.Parameters.AddWithValue("@sc",schema.Count);c.Parameters.AddWithValue("@mc",migrations.Count);c.Parameters.AddWithValue("@sh",sh);c.Parameters.AddWithValue("@mh",mh);c.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);baseline=Convert.ToInt64(c.ExecuteScalar());} foreach(var x in schema){using(SqliteCommand c=k.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO release_candidate_schema_items(baseline_id,object_type,object_name,object_sha256)VALUES(@i,@t,@n,@h);";c.Parameters.AddWithValue("@i",baseline);c.Parameters.AddWithValue("@t",x.Item1);c.Parameters.AddWithValue("@n",x.Item2);c.Parameters.AddWithValue("@h",x.Item3);c.ExecuteNonQuery();}} foreach(var x in migrations){using(SqliteCommand c=k.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO release_candidate_migration_items(baseline_id,migration_id,script_sha256)VALUES(@i,@m,@h);";c.Parameters.AddWithValue("@i",baseline);c.Parameters.AddWithValue("@m",x.Item1);c.Parameters.AddWithValue("@h",x.Item2);c.ExecuteNonQuery();}} using(SqliteCommand c=k.CreateCommand()){c.Transaction=t;c.CommandText="UPDATE release_candidate_baselines SET state='Sealed' WHERE id=@i;";c.Parameters.AddWithValue("@i",baseline);c.ExecuteNonQuery();}t.Commit();return new ReleaseCandidateBaseline{Id=baseline,Checkpoint=checkpoint,SchemaObjectCount=schema.Count,MigrationCount=migrations.Count,SchemaSha256=sh,MigrationSha256=mh,State="Sealed"};}}
  }
}
