/*
 * Creates, extends and reads business-month acceptance runs in SQLite. Prepare opens a Draft run
 * that snapshots the period status, the newest completed period-close run and the highest
 * document, journal entry and journal line ids dated up to month end, then copies that close run's
 * check items in as the first check lines. CaptureCanonical and Capture each reopen the run in
 * their own transaction, require it still to be Draft, and append artifact rows and nine
 * cross-domain check rows respectively. Build, Get and Inspect only read: Build hashes a Finalized
 * run's artifacts into a manifest, Get reads its freshness flag, and Inspect counts runs by state.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Writes the run header and the check lines; InsertCheck is shared with the cross-domain
    /// service so that both number and hash check lines the same way.
    /// </summary>
    public sealed class SqliteBusinessMonthAcceptanceRunService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthAcceptanceRunService(IAccountingConnectionFactory c) { _c=c??throw new ArgumentNullException(nameof(c)); }
        /// <summary>
        /// Returns the new run id. DemandPeriod runs before any connection is opened, so a rejected
        /// organization, year or month never starts a transaction.
        /// </summary>
        public long Prepare(long org,int year,int month,long?user,DateTime utc)
        {
            BusinessMonthAcceptancePolicy.DemandPeriod(org,year,month);
            // All reads and the insert share one transaction that is committed only at the end; an
            // exception disposes it uncommitted, so no half-built run or partial check list is
            // left behind.
            using(var conn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                string st;
                // Convert.ToString turns both a missing row (null) and DBNull into an empty
                // string, which the next line rejects.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT status FROM accounting_periods WHERE organization_id=@o AND year=@y AND month=@m;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);st=Convert.ToString(c.ExecuteScalar());}
                if(string.IsNullOrWhiteSpace(st))throw new InvalidOperationException("Accounting period is missing.");
                // Takes the newest Completed close run by id; run stays null when the month has
                // none, and then no check items are copied below.
                long?run=null;using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT id FROM period_close_runs WHERE organization_id=@o AND year=@y AND month=@m AND state='Completed' ORDER BY id DESC LIMIT 1;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);var v=c.ExecuteScalar();if(v!=null&&v!=DBNull.Value)run=Convert.ToInt64(v);}
                // These maxima have no lower date bound, so they cover every row dated on or
                // before the last day of the month, not just the month itself; COALESCE yields 0
                // when there are no rows.
                var docMax=Scalar(conn,tx,"SELECT COALESCE(MAX(id),0) FROM accounting_documents WHERE organization_id=@o AND date(accounting_date_local)<=date(@end);",org,year,month);
                var entryMax=Scalar(conn,tx,"SELECT COALESCE(MAX(id),0) FROM journal_entries WHERE organization_id=@o AND date(entry_date_local)<=date(@end);",org,year,month);
                var lineMax=Scalar(conn,tx,"SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=@o AND date(e.entry_date_local)<=date(@end);",org,year,month);
                // The stable uid is an upper-case hyphenated GUID; the timestamp goes through
                // ToUniversalTime, which treats a DateTimeKind.Unspecified value as local, then
                // the round-trip "o" format. A null close run or user is stored as NULL.
                long id;using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO business_month_acceptance_runs(stable_uid,organization_id,year,month,state,source_period_close_run_id,source_period_state,source_max_document_id,source_max_journal_entry_id,source_max_journal_line_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@y,@m,'Draft',@r,@s,@d,@e,@l,@n,@by);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);c.Parameters.AddWithValue("@r",(object?)run??DBNull.Value);c.Parameters.AddWithValue("@s",st);c.Parameters.AddWithValue("@d",docMax);c.Parameters.AddWithValue("@e",entryMax);c.Parameters.AddWithValue("@l",lineMax);c.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);id=Convert.ToInt64(c.ExecuteScalar());}
                if(run!=null)
                {
                    // Check lines are numbered from 1 in the close run's item id order; Capture
                    // later continues after the highest number written here.
                    int line=1;
                    // Each copied item gets category PeriodClose, source kind PeriodCloseCheck,
                    // and the original item id as text for its source ref.
                    using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT check_code,severity,result,message,id FROM period_close_check_items WHERE run_id=@r ORDER BY id;";c.Parameters.AddWithValue("@r",run.Value);using(var r=c.ExecuteReader())while(r.Read())InsertCheck(conn,tx,id,line++,r.GetString(0),"PeriodClose",r.GetString(1),r.GetString(2),r.GetString(3),"PeriodCloseCheck",r.GetInt64(4).ToString());}
                }
                tx.Commit();return id;
            }
        }
        private static long Scalar(SqliteConnection c,SqliteTransaction tx,string sql,long org,int year,int month)
        {using var cm=c.CreateCommand();cm.Transaction=tx;cm.CommandText=sql;cm.Parameters.AddWithValue("@o",org);cm.Parameters.AddWithValue("@end",new DateTime(year,month,1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));return Convert.ToInt64(cm.ExecuteScalar());}
        /// <summary>
        /// Stores one check line with a SHA-256 over its fields joined by '|' in a fixed order. A
        /// null sourceRef adds nothing to the joined text, so it hashes like an empty string.
        /// </summary>
        internal static void InsertCheck(SqliteConnection c,SqliteTransaction tx,long run,int line,string code,string category,string severity,string result,string message,string sourceKind,string? sourceRef)
        {
            var payload=line+"|"+code+"|"+category+"|"+severity+"|"+result+"|"+message+"|"+sourceKind+"|"+sourceRef;
            // Produces 64 lower-case hex characters. The hash uses the code as passed in, before
            // DemandCode is applied for storage.
            string sha;using(var h=SHA256.Create())sha=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-","").ToLowerInvariant();
            using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="INSERT INTO business_month_acceptance_checks(run_id,line_no,check_code,category,severity,result,message,source_kind,source_ref,line_sha256)VALUES(@r,@l,@c,@g,@s,@x,@m,@k,@f,@h);";cm.Parameters.AddWithValue("@r",run);cm.Parameters.AddWithValue("@l",line);cm.Parameters.AddWithValue("@c",BusinessMonthAcceptancePolicy.DemandCode(code));cm.Parameters.AddWithValue("@g",category);cm.Parameters.AddWithValue("@s",severity);cm.Parameters.AddWithValue("@x",result);cm.Parameters.AddWithValue("@m",message);cm.Parameters.AddWithValue("@k",sourceKind);cm.Parameters.AddWithValue("@f",(object?)sourceRef??DBNull.Value);cm.Parameters.AddWithValue("@h",sha);cm.ExecuteNonQuery();}
        }
    }
    /// <summary>
    /// Records hashed references to the month's close pack, financial statement pack and export
    /// manifest against a Draft run.
    /// </summary>
    public sealed class SqliteBusinessMonthArtifactService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthArtifactService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Returns how many artifacts were found and inserted, from 0 to 3. Numbering starts at 1
        /// whatever artifact rows the run already holds.
        /// </summary>
        public int CaptureCanonical(long runId)
        {
            using(var conn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                long org;int year,month;
                // Only a run still in Draft is accepted; any other id or state throws before
                // anything is written.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT organization_id,year,month FROM business_month_acceptance_runs WHERE id=@r AND state='Draft';";c.Parameters.AddWithValue("@r",runId);using(var r=c.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Draft acceptance run not found.");org=r.GetInt64(0);year=r.GetInt32(1);month=r.GetInt32(2);}}
                int line=1;
                // Newest close pack whose status is CurrentCloseEvidence; when none exists no row
                // is written and the line number does not advance.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT p.id,p.pack_sha256 FROM month_end_close_packs p JOIN month_end_close_pack_status s ON s.pack_id=p.id WHERE p.organization_id=@o AND p.year=@y AND p.month=@m AND s.evidence_state='CurrentCloseEvidence' ORDER BY p.id DESC LIMIT 1;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);using(var r=c.ExecuteReader())if(r.Read())Insert(conn,tx,runId,line++,"MonthEndClosePack",r.GetInt64(0).ToString(),r.GetString(1));}
                // Sealed statement pack tied to the newest Finalized financial close run for the
                // month, with the seal's content hash as the artifact hash.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT p.id,s.content_sha256 FROM financial_statement_packs p JOIN financial_statement_seals s ON s.pack_id=p.id JOIN financial_close_runs r ON r.pack_id=p.id WHERE r.organization_id=@o AND r.year=@y AND r.month=@m AND r.state='Finalized' AND p.state='Sealed' ORDER BY r.id DESC LIMIT 1;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);using(var r=c.ExecuteReader())if(r.Read())Insert(conn,tx,runId,line++,"FinancialStatementPack",r.GetInt64(0).ToString(),r.GetString(1));}
                // Newest export manifest over all of the month's close packs, whatever their
                // evidence state.
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT m.id,m.manifest_sha256 FROM month_end_export_manifests m JOIN month_end_close_packs p ON p.id=m.pack_id WHERE p.organization_id=@o AND p.year=@y AND p.month=@m ORDER BY m.id DESC LIMIT 1;";c.Parameters.AddWithValue("@o",org);c.Parameters.AddWithValue("@y",year);c.Parameters.AddWithValue("@m",month);using(var r=c.ExecuteReader())if(r.Read())Insert(conn,tx,runId,line++,"MonthEndExportManifest",r.GetInt64(0).ToString(),r.GetString(1));}
                // line started at 1 and grew once per insert, so line-1 is the count; e.g. finding
                // two artifacts leaves line at 3 and returns 2.
                tx.Commit();return line-1;
            }
        }
        /// <summary>
        /// Writes one artifact in its own transaction with a caller-chosen line number, without
        /// checking that the run is still Draft.
        /// </summary>
        public void Add(long runId,int line,string kind,string reference,string sha){using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){Insert(c,tx,runId,line,kind,reference,sha);tx.Commit();}}
        /// <summary>
        /// The hash passes through DemandSha before it is stored; kind and reference are stored as
        /// given.
        /// </summary>
        private static void Insert(SqliteConnection c,SqliteTransaction tx,long run,int line,string kind,string reference,string sha){using(var cm=c.CreateCommand()){cm.Transaction=tx;cm.CommandText="INSERT INTO business_month_acceptance_artifacts(run_id,line_no,artifact_kind,artifact_ref,artifact_sha256)VALUES(@r,@l,@k,@f,@s);";cm.Parameters.AddWithValue("@r",run);cm.Parameters.AddWithValue("@l",line);cm.Parameters.AddWithValue("@k",kind);cm.Parameters.AddWithValue("@f",reference);cm.Parameters.AddWithValue("@s",BusinessMonthAcceptancePolicy.DemandSha(sha));cm.ExecuteNonQuery();}}
    }
    /// <summary>
    /// Appends nine pass/fail checks spanning period, close, ledger, document, integration,
    /// provision and indirect-tax data to a Draft run.
    /// </summary>
    public sealed class SqliteBusinessMonthCrossDomainService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthCrossDomainService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Each check is stored as Pass or Fail rather than aborting, so one failed condition does
        /// not stop the others from being recorded; everything commits together.
        /// </summary>
        public int Capture(long runId)
        {
            using(var conn=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                long org;int year,month;
                using(var c=conn.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT organization_id,year,month FROM business_month_acceptance_runs WHERE id=@r AND state='Draft';";c.Parameters.AddWithValue("@r",runId);using(var r=c.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Draft acceptance run not found.");org=r.GetInt64(0);year=r.GetInt32(1);month=r.GetInt32(2);}}
                var end=new DateTime(year,month,1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
                // Continues numbering after the run's highest check line, e.g. five lines copied
                // by Prepare make this start at 6; with none, COALESCE gives 0 and numbering
                // starts at 1.
                int line=Convert.ToInt32(Scalar(conn,tx,"SELECT COALESCE(MAX(line_no),0) FROM business_month_acceptance_checks WHERE run_id=@r;",runId))+1;
                // Passes only when exactly one Closed period row matches.
                Add(conn,tx,runId,ref line,"E2E_PERIOD_CLOSED","Core","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM accounting_periods WHERE organization_id=@o AND year=@y AND month=@m AND status='Closed';",org,year,month,end)==1,"Accounting period is Closed.","AccountingPeriod");
                Add(conn,tx,runId,ref line,"E2E_CLOSE_PACK_CURRENT","MonthEnd","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM month_end_close_packs p JOIN month_end_close_pack_status s ON s.pack_id=p.id WHERE p.organization_id=@o AND p.year=@y AND p.month=@m AND s.evidence_state='CurrentCloseEvidence';",org,year,month,end)>0,"Current immutable month-end close pack exists.","MonthEndClosePack");
                Add(conn,tx,runId,ref line,"E2E_FINANCIAL_CLOSE_FINALIZED","FinancialClose","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM financial_close_runs WHERE organization_id=@o AND year=@y AND month=@m AND state='Finalized';",org,year,month,end)>0,"Finalized financial close exists.","FinancialClose");
                // The month filter compares the first seven characters of the local date with the
                // year and month formatted as a four-digit and two-digit zero-padded pair.
                Add(conn,tx,runId,ref line,"E2E_DRAFT_DOCUMENTS","Documents","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM accounting_documents WHERE organization_id=@o AND substr(accounting_date_local,1,7)=printf('%04d-%02d',@y,@m) AND status='Draft';",org,year,month,end)==0,"No Draft accounting documents remain in the month.","AccountingDocument");
                // Counts Posted or Reversed entries that have fewer than two lines or whose debits
                // differ from their credits; e.g. an entry with debits 100 and credits 90 counts 1
                // and the check fails.
                Add(conn,tx,runId,ref line,"E2E_LEDGER_BALANCE","Ledger","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM (SELECT e.id FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=@o AND substr(e.entry_date_local,1,7)=printf('%04d-%02d',@y,@m) AND e.state IN('Posted','Reversed') GROUP BY e.id HAVING COUNT(*)<2 OR SUM(l.debit_minor)<>SUM(l.credit_minor));",org,year,month,end)==0,"All effective journal entries are balanced.","JournalEntry");
                // Counts Posted or Reversed documents with no Posted or Reversed journal entry
                // pointing at them.
                Add(conn,tx,runId,ref line,"E2E_POSTED_DOCUMENT_LEDGER","Ledger","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM accounting_documents d WHERE d.organization_id=@o AND substr(d.accounting_date_local,1,7)=printf('%04d-%02d',@y,@m) AND d.status IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM journal_entries e WHERE e.accounting_document_id=d.id AND e.state IN('Posted','Reversed'));",org,year,month,end)==0,"Every Posted/Reversed accounting document has ledger evidence.","AccountingDocument");
                // Not limited to the month: counts open inbox items reached through the
                // organization's active source mappings only.
                Add(conn,tx,runId,ref line,"E2E_INTEGRATION_PENDING","Integration","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM integration_inbox i JOIN integration_organization_map m ON m.connection_id=i.connection_id AND m.source_organization_key=i.organization_external_key WHERE m.organization_id=@o AND m.is_active=1 AND i.state IN('Received','Processing','NeedsReview');",org,year,month,end)==0,"No unresolved integration inbox items remain.","IntegrationInbox");
                // Like the next check, counts evidence gaps for the whole organization regardless
                // of period.
                Add(conn,tx,runId,ref line,"E2E_PROVISION_EVIDENCE_GAPS","Provisions","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM provision_document_evidence_gaps WHERE organization_id=@o;",org,year,month,end)==0,"No provision document evidence gaps remain.","ProvisionEvidence");
                Add(conn,tx,runId,ref line,"E2E_INDIRECT_TAX_EVIDENCE_GAPS","IndirectTax","Blocker",Count(conn,tx,"SELECT COUNT(*) FROM indirect_tax_evidence_gaps WHERE organization_id=@o;",org,year,month,end)==0,"No indirect-tax evidence gaps remain.","IndirectTaxEvidence");
                // Returns the highest line number written, not a count; e.g. starting after five
                // lines, nine checks end with line at 15 and return 14.
                tx.Commit();return line-1;
            }
        }
        private static object Scalar(SqliteConnection c,SqliteTransaction tx,string sql,long run)
        {using var cm=c.CreateCommand();cm.Transaction=tx;cm.CommandText=sql;cm.Parameters.AddWithValue("@r",run);return cm.ExecuteScalar()!;}
        private static long Count(SqliteConnection c,SqliteTransaction tx,string sql,long org,int year,int month,string end)
        {using var cm=c.CreateCommand();cm.Transaction=tx;cm.CommandText=sql;cm.Parameters.AddWithValue("@o",org);cm.Parameters.AddWithValue("@y",year);cm.Parameters.AddWithValue("@m",month);cm.Parameters.AddWithValue("@end",end);return Convert.ToInt64(cm.ExecuteScalar());}
        /// <summary>
        /// Increments line through ref so successive calls number consecutively; a failed check
        /// stores Fail with "FAILED: " prefixed to its message, and the source ref is always null.
        /// </summary>
        private static void Add(SqliteConnection c,SqliteTransaction tx,long run,ref int line,string code,string category,string severity,bool pass,string message,string source){SqliteBusinessMonthAcceptanceRunService.InsertCheck(c,tx,run,line++,code,category,severity,pass?"Pass":"Fail",pass?message:"FAILED: "+message,source,null);}
    }
    /// <summary>
    /// Builds an export manifest whose hash covers the finalized run hash and every artifact line.
    /// </summary>
    public sealed class SqliteBusinessMonthExportService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthExportService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Reads without a transaction; the hash is computed only after the connection is closed.
        /// </summary>
        public BusinessMonthExportManifest Build(long run)
        {
            var m=new BusinessMonthExportManifest{RunId=run};
            using(var conn=_c.Open())
            {
                // A missing run, a run in another state or a blank run hash all throw here.
                using(var c=conn.CreateCommand()){c.CommandText="SELECT run_sha256 FROM business_month_acceptance_runs WHERE id=@r AND state='Finalized';";c.Parameters.AddWithValue("@r",run);m.RunSha256=Convert.ToString(c.ExecuteScalar());if(string.IsNullOrWhiteSpace(m.RunSha256))throw new InvalidOperationException("Finalized acceptance run not found.");}
                // Each artifact becomes kind|ref|sha, in line number order, so the manifest hash
                // depends on that order.
                using(var c=conn.CreateCommand()){c.CommandText="SELECT artifact_kind,artifact_ref,artifact_sha256 FROM business_month_acceptance_artifacts WHERE run_id=@r ORDER BY line_no;";c.Parameters.AddWithValue("@r",run);using var r=c.ExecuteReader();while(r.Read())m.Lines.Add(r.GetString(0)+"|"+r.GetString(1)+"|"+r.GetString(2));}
            }
            // Every element, including the last, is followed by '|'; a run with no artifacts
            // hashes its run hash plus a single '|'.
            var sb=new StringBuilder();sb.Append(m.RunSha256).Append('|');foreach(var l in m.Lines)sb.Append(l).Append('|');
            // Same lower-case hex form as the check line hashes.
            using(var sha=SHA256.Create())m.ManifestSha256=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-","").ToLowerInvariant();
            return m;
        }
    }
    /// <summary>
    /// Reports whether a run's freshness row marks it fresh.
    /// </summary>
    public sealed class SqliteBusinessMonthFreshnessService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthFreshnessService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Throws when the run has no freshness row; only an is_fresh value of exactly 1 counts as
        /// fresh.
        /// </summary>
        public BusinessMonthFreshness Get(long run)
        {using(var conn=_c.Open()){using var c=conn.CreateCommand();c.CommandText="SELECT run_id,is_fresh FROM business_month_acceptance_freshness WHERE run_id=@r;";c.Parameters.AddWithValue("@r",run);using var r=c.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Acceptance freshness row not found.");return new BusinessMonthFreshness{RunId=r.GetInt64(0),IsFresh=r.GetInt32(1)==1};}}
    }
    /// <summary>
    /// Summarizes acceptance runs needing attention for one organization.
    /// </summary>
    public sealed class SqliteBusinessMonthRecoveryService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBusinessMonthRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
        /// <summary>
        /// Three separate counts on one connection without a transaction; stale runs are counted
        /// only when they have a freshness row, since the freshness table is inner-joined.
        /// </summary>
        public BusinessMonthRecoveryReport Inspect(long org){using(var conn=_c.Open())return new BusinessMonthRecoveryReport{DraftRuns=Count(conn,"SELECT COUNT(*) FROM business_month_acceptance_runs WHERE organization_id=@o AND state='Draft';",org),FinalizedWithoutArtifacts=Count(conn,"SELECT COUNT(*) FROM business_month_acceptance_runs a WHERE a.organization_id=@o AND a.state='Finalized' AND NOT EXISTS(SELECT 1 FROM business_month_acceptance_artifacts x WHERE x.run_id=a.id);",org),StaleFinalizedRuns=Count(conn,"SELECT COUNT(*) FROM business_month_acceptance_runs a JOIN business_month_acceptance_freshness f ON f.run_id=a.id WHERE a.organization_id=@o AND a.state='Finalized' AND f.is_fresh=0;",org)};}
        private static long Count(SqliteConnection c,string sql,long org){using var cm=c.CreateCommand();cm.CommandText=sql;cm.Parameters.AddWithValue("@o",org);return Convert.ToInt64(cm.ExecuteScalar());}
    }
}
