/*
 * Records which financing evidence rows a posted reversal journal entry cancels, then reopens
 * closed instruments whose balance the reversal brings back. Capture wraps CaptureWithin in its
 * own transaction. CaptureWithin first writes reversal events for principal, interest and
 * interest-settlement evidence tied to the original document. It then re-checks the closed
 * instruments that document touches, which only works once those events exist, since balances
 * count only evidence without a reversal event.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFinancingReversalAwarenessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteFinancingReversalAwarenessService(IAccountingConnectionFactory c) { _c = c; }
        public int Capture(long originalDocumentId, long reversalJournalEntryId, string reason, long? user, DateTime utc)
        {
            // Commits only after both the event inserts and any reopening succeed, so a failure in
            // either leaves neither in place.
            using (var conn = _c.Open()) using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(conn)) { var n = CaptureWithin(conn, tx, originalDocumentId, reversalJournalEntryId, reason, user, utc); tx.Commit(); return n; }
        }
        /// <summary>
        /// Uses the caller's connection and transaction so the capture can join a larger unit of
        /// work, and the caller commits. Returns how many reversal event rows were inserted across
        /// the three tables, or 0 when nothing qualifies.
        /// </summary>
        internal static int CaptureWithin(SqliteConnection c, SqliteTransaction tx, long originalDocumentId, long reversalJournalEntryId, string reason, long? user, DateTime utc)
        {
            var total = 0 + Insert(c, tx, "financing_principal_reversal_events", "principal_evidence_id", "financing_principal_evidence", originalDocumentId, reversalJournalEntryId, reason, user, utc)
                        + Insert(c, tx, "financing_interest_reversal_events", "interest_evidence_id", "financing_interest_evidence", originalDocumentId, reversalJournalEntryId, reason, user, utc)
                        + Insert(c, tx, "financing_interest_settlement_reversal_events", "settlement_evidence_id", "financing_interest_settlement_evidence", originalDocumentId, reversalJournalEntryId, reason, user, utc);
            // Must follow the three inserts. The balance query skips evidence that has a reversal
            // event, so running it first would still see the old zero balance.
            ReopenClosedIfBalanceRestored(c, tx, originalDocumentId, reason, user, utc);
            return total;
        }

        private static void ReopenClosedIfBalanceRestored(SqliteConnection c, SqliteTransaction tx, long originalDocumentId, string reason, long? user, DateTime utc)
        {
            var ids = new System.Collections.Generic.List<long>();
            using (var x = c.CreateCommand()){
                // Picks Closed instruments linked to the document whose unreversed principal sum,
                // or unreversed interest minus unreversed settlements, is not zero. Example: a
                // draw of +1000 and a repayment of -1000 on document D sum to 0. Once the
                // repayment row has a reversal event, the remaining sum is 1000, so the instrument
                // is picked.
                x.Transaction=tx; x.CommandText=@"SELECT DISTINCT f.id FROM financing_instruments f WHERE f.state='Closed' AND f.id IN(SELECT instrument_id FROM financing_principal_evidence WHERE accounting_document_id=@d UNION SELECT instrument_id FROM financing_interest_evidence WHERE accounting_document_id=@d UNION SELECT instrument_id FROM financing_interest_settlement_evidence WHERE accounting_document_id=@d)
AND (COALESCE((SELECT SUM(e.delta_minor) FROM financing_principal_evidence e WHERE e.instrument_id=f.id AND NOT EXISTS(SELECT 1 FROM financing_principal_reversal_events rv WHERE rv.principal_evidence_id=e.id)),0)<>0 OR COALESCE((SELECT SUM(e.amount_minor) FROM financing_interest_evidence e WHERE e.instrument_id=f.id AND NOT EXISTS(SELECT 1 FROM financing_interest_reversal_events rv WHERE rv.interest_evidence_id=e.id)),0)-COALESCE((SELECT SUM(e.amount_minor) FROM financing_interest_settlement_evidence e WHERE e.instrument_id=f.id AND NOT EXISTS(SELECT 1 FROM financing_interest_settlement_reversal_events rv WHERE rv.settlement_evidence_id=e.id)),0)<>0);";
                x.Parameters.AddWithValue("@d",originalDocumentId); using(var r=x.ExecuteReader()) while(r.Read()) ids.Add(r.GetInt64(0));
            }
            foreach(var id in ids){
                // The state='Closed' guard makes the reopen conditional; when no row changes,
                // continue skips the state event for that instrument.
                using(var u=c.CreateCommand()){ u.Transaction=tx; u.CommandText="UPDATE financing_instruments SET state='Active',closed_at_utc=NULL WHERE id=@i AND state='Closed';"; u.Parameters.AddWithValue("@i",id); if(u.ExecuteNonQuery()!=1) continue; }
                // The stored reason is the fixed prefix plus the trimmed caller reason, with null
                // treated as empty.
                using(var e=c.CreateCommand()){ e.Transaction=tx; e.CommandText="INSERT INTO financing_instrument_state_events(instrument_id,from_state,to_state,reason,created_at_utc,created_by_user_id)VALUES(@i,'Closed','Active',@r,@n,@by);"; e.Parameters.AddWithValue("@i",id); e.Parameters.AddWithValue("@r","Exact reversal restored outstanding balance: "+(reason??string.Empty).Trim()); e.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o")); e.Parameters.AddWithValue("@by",(object)user??DBNull.Value); e.ExecuteNonQuery(); }
            }
        }
        /// <summary>
        /// Inserts a reversal row for every evidence row of the original document, but only when
        /// the reversal entry exists, is Posted and has reverses_entry_id set; otherwise nothing is
        /// inserted. INSERT OR IGNORE skips rows a constraint rejects instead of failing, and those
        /// rows are not counted. Table and column names are concatenated into the SQL, and
        /// CaptureWithin passes only fixed literals.
        /// </summary>
        private static int Insert(SqliteConnection c, SqliteTransaction tx, string table, string fk, string source, long orig, long rev, string reason, long? user, DateTime utc)
        { using(var x=c.CreateCommand()){ x.Transaction=tx; x.CommandText="INSERT OR IGNORE INTO "+table+"("+fk+",reversal_journal_entry_id,reason,created_at_utc,created_by_user_id) SELECT e.id,@r,@reason,@n,@by FROM "+source+" e JOIN journal_entries x ON x.id=@r WHERE e.accounting_document_id=@o AND x.state='Posted' AND x.reverses_entry_id IS NOT NULL;"; x.Parameters.AddWithValue("@o",orig); x.Parameters.AddWithValue("@r",rev); x.Parameters.AddWithValue("@reason",(object)reason??DBNull.Value); x.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o")); x.Parameters.AddWithValue("@by",(object)user??DBNull.Value); return x.ExecuteNonQuery(); }
        }
    }
}
