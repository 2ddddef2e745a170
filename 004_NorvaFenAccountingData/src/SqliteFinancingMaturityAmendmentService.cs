/*
 * Changes the maturity date of an Active financing instrument. It first writes an amendment row
 * holding the old and new dates and the trimmed reason. It then updates the instrument only if its
 * state and stored maturity have not changed since they were read. Both writes share one
 * transaction, and the method returns the amendment row id.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data {
/// <summary>Performs the exceptional post-issuance maturity change with immutable history.</summary>
public sealed class SqliteFinancingMaturityAmendmentService {
 private readonly IAccountingConnectionFactory _c;
 public SqliteFinancingMaturityAmendmentService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public long Amend(long instrumentId,DateTime newMaturity,string reason,long? user,DateTime utc){
  // default(DateTime) serves as the "not given" value. Reasons follow the same rule as lifecycle
  // changes: at least three characters after trimming.
  if(newMaturity==default(DateTime)||string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<3)throw new InvalidOperationException("New maturity and amendment reason are required.");
  using(var connection=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
   string oldMaturity,start,state;
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT maturity_date_local,start_date_local,state FROM financing_instruments WHERE id=@i;";cmd.Parameters.AddWithValue("@i",instrumentId);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Financing instrument not found.");oldMaturity=r.GetString(0);start=r.GetString(1);state=r.GetString(2);}}
   if(state!="Active")throw new InvalidOperationException("Only Active financing instrument maturity may be amended.");
   var d=newMaturity.Date;
   // Only the date part is compared. The new maturity must fall strictly after the start date and
   // differ from the current maturity. It may move earlier as well as later.
   if(d<=DateTime.Parse(start).Date||d==DateTime.Parse(oldMaturity).Date)throw new InvalidOperationException("Amended maturity is invalid or unchanged.");
   long id;
   // The stored old value is the raw string that was read. The new value is written as yyyy-MM-dd.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO financing_maturity_amendments(stable_uid,instrument_id,old_maturity_date_local,new_maturity_date_local,reason,created_at_utc,created_by_user_id)VALUES(@u,@i,@old,@new,@r,@n,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@i",instrumentId);cmd.Parameters.AddWithValue("@old",oldMaturity);cmd.Parameters.AddWithValue("@new",d.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@r",reason.Trim());cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(cmd.ExecuteScalar());}
   // If another change has altered the state or maturity since the read, no row matches and this
   // throws. The uncommitted amendment row is then discarded with the transaction.
   using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE financing_instruments SET maturity_date_local=@d WHERE id=@i AND state='Active' AND maturity_date_local=@old;";cmd.Parameters.AddWithValue("@d",d.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@i",instrumentId);cmd.Parameters.AddWithValue("@old",oldMaturity);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Financing maturity compare-and-set failed.");}
   tx.Commit();return id;}
 }
}}
