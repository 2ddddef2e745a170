/*
 * Records pass-or-fail evidence that a backup or restore candidate was validated for a release
 * checkpoint. Record derives the verdict from the validation result, hashes a summary of it,
 * inserts one proof row and returns what was stored.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data {
  public sealed class SqliteReleaseCandidateBackupProofService {
    private readonly IAccountingConnectionFactory _c; public SqliteReleaseCandidateBackupProofService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
    /// <summary>
    /// Passing requires IntegrityOk and zero foreign key violations, so three violations fail the
    /// proof even when integrity holds. The evidence string joins checkpoint, kind, file hash,
    /// size, migration count, violation count and the 1 or 0 verdict with pipes. Its SHA-256 is
    /// stored as 64 lowercase hex digits. The message is stored as notes but is not hashed, and a
    /// null file hash adds an empty field to the string. The single insert runs without an explicit
    /// transaction.
    /// </summary>
    public ReleaseCandidateProof Record(string checkpoint,string kind,AccountingBackupValidation v,long?user,DateTime utc){ checkpoint=ReleaseCandidatePolicy.DemandCheckpoint(checkpoint); if(v==null)throw new ArgumentNullException("v"); if(kind!="Backup"&&kind!="RestoreCandidate")throw new InvalidOperationException("Unsupported backup proof kind."); bool pass=v.IntegrityOk&&v.ForeignKeyViolationCount==0; string ev=checkpoint+"|"+kind+"|"+v.Sha256+"|"+v.FileSizeBytes+"|"+v.MigrationCount+"|"+v.ForeignKeyViolationCount+"|"+(pass?"1":"0"); string h;using(SHA256 x=SHA256.Create())h=BitConverter.ToString(x.ComputeHash(Encoding.UTF8.GetBytes(ev))).Replace("-","").ToLowerInvariant(); using(SqliteConnection a=_c.Open())using(SqliteCommand c=a.CreateCommand()){c.CommandText="INSERT INTO release_candidate_proofs(stable_uid,checkpoint,proof_kind,passed,evidence_sha256,file_sha256,file_size_bytes,migration_count,foreign_key_violation_count,notes,created_at_utc,created_by_user_id)VALUES(@u,@p,@k,@ok,@h,@fh,@sz,@mc,@fk,@no,@n,@by);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@p",checkpoint);c.Parameters.AddWithValue("@k",kind);c.Parameters.AddWithValue("@ok",pass?1:0);c.Parameters.AddWithValue("@h",h);c.Parameters.AddWithValue("@fh",(object)v.Sha256??DBNull.Value);c.Parameters.AddWithValue("@sz",v.FileSizeBytes);c.Parameters.AddWithValue("@mc",v.MigrationCount);c.Parameters.AddWithValue("@fk",v.ForeignKeyViolationCount);c.Parameters.AddWithValue("@no",(object)v.Message??DBNull.Value);c.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);long id=Convert.ToInt64(c.ExecuteScalar());return new ReleaseCandidateProof{Id=id,Kind=kind,Passed=pass,EvidenceSha256=h,Notes=v.Message};}}
  }
}
