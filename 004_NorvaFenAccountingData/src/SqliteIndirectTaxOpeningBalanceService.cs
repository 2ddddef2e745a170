/*
 * Records an indirect-tax opening balance as two linked rows in one immediate transaction: an
 * evidence row and an 'Opening' movement, both tied to the same accounting document and journal
 * entry. Record normalizes direction and currency first, then rejects a non-positive organization,
 * amount, document or journal id. It commits only after both inserts and returns the evidence
 * row's id, not the movement's.
 */
using System;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data
{
    /// <summary>Immutable opening evidence linked to the originating accounting document/journal.</summary>
    public sealed class SqliteIndirectTaxOpeningBalanceService
    {
        readonly IAccountingConnectionFactory _c;
        public SqliteIndirectTaxOpeningBalanceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        public long Record(long org,string direction,DateTime date,long amount,string cur,long document,long journal,long? user,DateTime utc)
        {
            // Direction and currency pass through their helpers before the numeric checks, so
            // those helpers run even when the numbers are invalid.
            direction=IndirectTaxDirections.Demand(direction);cur=IndirectTaxPolicy.Currency(cur);if(org<=0||amount<=0||document<=0||journal<=0)throw new InvalidOperationException("Indirect-tax opening evidence invalid.");
            // The evidence insert and last_insert_rowid() share one command on this connection, so
            // id is the new evidence row.
            using(SqliteConnection x=_c.Open()){using(SqliteTransaction t=SqliteAccountingConnectionFactory.BeginImmediate(x)){long id;using(SqliteCommand q=x.CreateCommand()){q.Transaction=t;q.CommandText="INSERT INTO indirect_tax_opening_evidence(stable_uid,organization_id,direction,as_of_date_local,amount_minor,currency_code,accounting_document_id,journal_entry_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@d,@date,@a,@c,@doc,@j,@n,@by);SELECT last_insert_rowid();";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@d",direction);q.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@a",amount);q.Parameters.AddWithValue("@c",cur);q.Parameters.AddWithValue("@doc",document);q.Parameters.AddWithValue("@j",journal);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);id=Convert.ToInt64(q.ExecuteScalar());}
        // The amount goes into a column chosen by direction: Input with 500 gives input 500 and
        // output 0, Output swaps them, and any other value leaves both 0. This row gets its own
        // GUID but shares the date, timestamp and user with the evidence row.
        using(SqliteCommand q=x.CreateCommand()){q.Transaction=t;q.CommandText="INSERT INTO indirect_tax_movements(stable_uid,organization_id,movement_date_local,movement_kind,input_delta_minor,output_delta_minor,currency_code,accounting_document_id,journal_entry_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@date,'Opening',@i,@out,@c,@doc,@j,@n,@by);";q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@i",direction=="Input"?amount:0L);q.Parameters.AddWithValue("@out",direction=="Output"?amount:0L);q.Parameters.AddWithValue("@c",cur);q.Parameters.AddWithValue("@doc",document);q.Parameters.AddWithValue("@j",journal);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);q.ExecuteNonQuery();}
        // The commit comes only after both inserts, so an exception in either leaves neither row.
        t.Commit();return id;}}
        }
    }
}
