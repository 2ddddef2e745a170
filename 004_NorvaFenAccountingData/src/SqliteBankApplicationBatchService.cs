/*
 * Creates the application batch for an accepted bank match decision and returns its id. A second
 * call for the same decision returns the stored id instead of inserting again. All reads and the
 * insert run in one immediate transaction from the connection factory. The method reads the
 * organization, statement line and decision kind, rejects any kind other than "Accept", then
 * inserts a 'Prepared' row with a new uppercase GUID and one UTC timestamp.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data{public sealed class SqliteBankApplicationBatchService{private readonly IAccountingConnectionFactory _c;public SqliteBankApplicationBatchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}public long Prepare(long decisionId,DateTime utcNow){if(decisionId<=0)throw new ArgumentOutOfRangeException(nameof(decisionId));using(var connection=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
// Committing before the early return closes the transaction cleanly, so calling Prepare(42) twice
// yields the same batch id both times.
using(var existing=connection.CreateCommand()){existing.Transaction=tx;existing.CommandText="SELECT id FROM bank_application_batches WHERE bank_match_decision_id=@d LIMIT 1;";existing.Parameters.AddWithValue("@d",decisionId);var id=existing.ExecuteScalar();if(id!=null){tx.Commit();return Convert.ToInt64(id);}}
long org,line;string kind;
// Because the decision is inner-joined to its statement line and import, a decision whose line or
// import row is missing is also reported as not found.
using(var read=connection.CreateCommand()){read.Transaction=tx;read.CommandText="SELECT i.organization_id,d.bank_statement_line_id,d.decision_kind FROM bank_match_decisions d JOIN bank_statement_lines l ON l.id=d.bank_statement_line_id JOIN bank_statement_imports i ON i.id=l.import_id WHERE d.id=@d LIMIT 1;";read.Parameters.AddWithValue("@d",decisionId);using(var r=read.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Bank match decision not found.");org=r.GetInt64(0);line=r.GetInt64(1);kind=r.GetString(2);}}
// The comparison is ordinal and case-sensitive, so "accept" is rejected; the transaction is then
// disposed without a commit.
if(kind!="Accept")throw new InvalidOperationException("Only accepted bank decision can be prepared for application.");
// The GUID uses the hyphenated "D" form in upper case, and the "o" format gives a round-trip ISO
// 8601 string used for both timestamps. last_insert_rowid() in the same command text returns the
// id of the row just inserted.
using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO bank_application_batches(stable_uid,organization_id,bank_statement_line_id,bank_match_decision_id,state,created_at_utc,updated_at_utc) VALUES(@uid,@o,@line,@d,'Prepared',@now,@now);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@line",line);cmd.Parameters.AddWithValue("@d",decisionId);cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));var created=Convert.ToInt64(cmd.ExecuteScalar());tx.Commit();return created;}}}}}
