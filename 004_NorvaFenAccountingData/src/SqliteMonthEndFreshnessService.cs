/*
 * Reads the freshness record of one month-end checklist run. It pairs the document, journal entry
 * and journal line watermarks recorded for the run with the current watermarks stored beside them.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMonthEndFreshnessService
    {
    private readonly IAccountingConnectionFactory _c;
    public SqliteMonthEndFreshnessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
    /// <summary>
    /// Throws when the run has no freshness row. NULL source watermarks read as 0, and IsFresh
    /// comes from the stored flag rather than being recomputed from the watermarks.
    /// </summary>
    public MonthEndFreshnessSnapshot Get(long run){using(var c=_c.Open())using(var q=c.CreateCommand()){q.CommandText="SELECT run_id,is_fresh,COALESCE(source_max_document_id,0),current_max_document_id,COALESCE(source_max_journal_entry_id,0),current_max_journal_entry_id,COALESCE(source_max_journal_line_id,0),current_max_journal_line_id FROM month_end_checklist_freshness WHERE run_id=@r;";q.Parameters.AddWithValue("@r",run);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Month-end checklist freshness not found.");return new MonthEndFreshnessSnapshot{RunId=r.GetInt64(0),IsFresh=r.GetInt32(1)==1,SourceDocumentWatermark=r.GetInt64(2),CurrentDocumentWatermark=r.GetInt64(3),SourceJournalWatermark=r.GetInt64(4),CurrentJournalWatermark=r.GetInt64(5),SourceJournalLineWatermark=r.GetInt64(6),CurrentJournalLineWatermark=r.GetInt64(7)};}}}
    }
}
