/*
 * Creates indirect-tax code revisions in Draft state with a SHA-256 fingerprint of their
 * configuration, and moves a Draft revision to Approved. Create validates the contra role, the
 * amount mode and the numeric inputs before any database work.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
public sealed class SqliteIndirectTaxRevisionService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteIndirectTaxRevisionService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 /// <summary>
 /// The rate is in basis points and must lie between 0 and 10000 inclusive. The fingerprint hashes
 /// the fields joined by "|", with dates as yyyy-MM-dd and an empty segment for an open-ended
 /// revision. Code 7, revision 2 with no end date gives "7|2|", then the start date, then "||"
 /// before the rate, mode and contra role.
 /// </summary>
 public long Create(long code,int revisionNo,DateTime from,DateTime?to,int rate,string mode,string contra,long?user,DateTime utc){AccountRoleCatalog.DemandKnown(contra);IndirectTaxAmountModes.Demand(mode);if(code<=0||revisionNo<=0||rate<0||rate>10000)throw new InvalidOperationException("Indirect-tax revision input invalid.");var sha=Sha(code+"|"+revisionNo+"|"+from.ToString("yyyy-MM-dd")+"|"+(to.HasValue?to.Value.ToString("yyyy-MM-dd"):"")+"|"+rate+"|"+mode+"|"+contra);using(var c=_c.Open()){using(var q=c.CreateCommand()){q.CommandText=@"INSERT INTO indirect_tax_code_revisions(stable_uid,tax_code_id,revision_no,effective_from,effective_to,rate_bps,amount_mode,contra_role_code,state,configuration_sha256,created_at_utc,created_by_user_id)VALUES(@u,@c,@r,@f,@t,@bps,@m,@cr,'Draft',@s,@n,@by);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@c",code);q.Parameters.AddWithValue("@r",revisionNo);q.Parameters.AddWithValue("@f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@t",to.HasValue?(object)to.Value.ToString("yyyy-MM-dd"):DBNull.Value);q.Parameters.AddWithValue("@bps",rate);q.Parameters.AddWithValue("@m",mode);q.Parameters.AddWithValue("@cr",contra);q.Parameters.AddWithValue("@s",sha);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);return Convert.ToInt64(q.ExecuteScalar());}}}
 /// <summary>
 /// Exactly one row must change. A missing id and a revision that is not Draft both throw, so
 /// approving the same revision twice fails the second time.
 /// </summary>
 public void Approve(long revisionId,long?user,DateTime utc){using(var c=_c.Open()){using(var q=c.CreateCommand()){q.CommandText="UPDATE indirect_tax_code_revisions SET state='Approved',approved_at_utc=@n,approved_by_user_id=@by WHERE id=@id AND state='Draft';";q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);q.Parameters.AddWithValue("@id",revisionId);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Indirect-tax revision must be Draft before approval.");}}}
 /// <summary>
 /// Produces lowercase hex with BitConverter's dashes removed, which is 64 characters for a SHA-256
 /// digest.
 /// </summary>
 private static string Sha(string x){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(x))).Replace("-","").ToLowerInvariant();}
}
}
