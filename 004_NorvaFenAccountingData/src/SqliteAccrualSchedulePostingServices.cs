/*
 * Manages accrual schedules in SQLite. Create stores a schedule in Draft state together with an
 * analytic dimension value that shares its stable uid. Activate expands a draft into one
 * installment row per period and marks it Active. Backfill links posted settlement documents to
 * schedules through that shared uid, and Load summarizes every schedule of an organization. Create
 * must run before Activate, since activation only finds rows still in Draft. Each method opens its
 * own connection from the injected factory, and the two write steps of Create and of Activate
 * share one transaction, so a failure in the second step discards the first.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccrualScheduleService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualScheduleService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        public long Create(AccrualScheduleDraft d,long? user,DateTime utc){
            // Validation runs before any connection opens, so a rejected draft touches nothing in
            // the database.
            AccrualSchedulePolicy.DemandDraft(d);
            using(var k=_c.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(k)){
                long id;using(var cmd=k.CreateCommand()){cmd.Transaction=t;
                    // Text fields are trimmed and the currency is upper-cased before storage, e.g.
                    // " eur " is stored as EUR. State is fixed to Draft, and the new row id comes
                    // back from last_insert_rowid in the same command.
                    cmd.CommandText="INSERT INTO accrual_schedules(stable_uid,organization_id,code,name,kind,currency_code,total_minor,start_year,start_month,period_count,state,counterparty_id,source_document_id,memo,created_at_utc,created_by_user_id)VALUES(@u,@o,@code,@n,@k,@cur,@total,@y,@m,@pc,'Draft',@cp,@sd,@memo,@now,@by);SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@u",d.StableUid.Trim());cmd.Parameters.AddWithValue("@o",d.OrganizationId);
                    cmd.Parameters.AddWithValue("@code",d.Code.Trim());cmd.Parameters.AddWithValue("@n",d.Name.Trim());
                    cmd.Parameters.AddWithValue("@k",AccrualScheduleKinds.Demand(d.Kind));cmd.Parameters.AddWithValue("@cur",d.CurrencyCode.Trim().ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@total",d.TotalMinor);cmd.Parameters.AddWithValue("@y",d.StartYear);cmd.Parameters.AddWithValue("@m",d.StartMonth);
                    cmd.Parameters.AddWithValue("@pc",d.PeriodCount);
                    cmd.Parameters.AddWithValue("@cp",(object)d.CounterpartyId??DBNull.Value);
                    cmd.Parameters.AddWithValue("@sd",(object)d.SourceDocumentId??DBNull.Value);
                    cmd.Parameters.AddWithValue("@memo",!string.IsNullOrWhiteSpace(d.Memo)?d.Memo.Trim():(object)DBNull.Value);
                    // Timestamps are stored as round-trip ISO 8601 text in UTC, and an absent user
                    // is stored as NULL.
                    cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);
                    id=Convert.ToInt64(cmd.ExecuteScalar());
                }
                using(var link=k.CreateCommand()){link.Transaction=t;
                    // The INSERT…SELECT adds one value row per type row coded AccrualSchedule. It
                    // reuses the schedule's stable uid, which is what Backfill later joins
                    // document components on to find this schedule.
                    link.CommandText="INSERT INTO analytic_dimension_values(dimension_type_id,stable_uid,display_name) SELECT id,@u,@n FROM analytic_dimension_types WHERE code='AccrualSchedule';";
                    link.Parameters.AddWithValue("@u",d.StableUid.Trim());link.Parameters.AddWithValue("@n",d.Name.Trim());
                    // Zero rows means the type is absent, and more than one means duplicated type
                    // codes. Throwing before Commit leaves the transaction uncommitted, so the
                    // schedule row inserted above is rolled back with it.
                    if(link.ExecuteNonQuery()!=1)throw new InvalidOperationException("AccrualSchedule analytic dimension type is missing.");
                }
                t.Commit();return id;
            }
        }
        /// <summary>
        /// Installments are written before the state changes, all inside one transaction. If the
        /// row is no longer Draft at update time, the throw also discards the installments already
        /// inserted.
        /// </summary>
        public void Activate(long id,long? user,DateTime utc){
            using(var k=_c.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(k)){
                long total;int y,m,n;
                using(var cmd=k.CreateCommand()){cmd.Transaction=t;
                    cmd.CommandText="SELECT total_minor,start_year,start_month,period_count FROM accrual_schedules WHERE id=@id AND state='Draft';";
                    cmd.Parameters.AddWithValue("@id",id);
                    using(var r=cmd.ExecuteReader()){
                        if(!r.Read())throw new InvalidOperationException("Draft accrual schedule not found.");
                        total=r.GetInt64(0);y=r.GetInt32(1);m=r.GetInt32(2);n=r.GetInt32(3);
                    }
                }
                // With a period count of 0 the loop adds nothing and the schedule still becomes
                // Active. Installment numbers are 1-based: i=0 is stored as installment 1 for the
                // start period. The period and the planned amount both come from the policy, given
                // the same index.
                for(int i=0;i<n;i++){
                    var p=AccrualSchedulePolicy.PeriodAt(y,m,i);
                    using(var cmd=k.CreateCommand()){cmd.Transaction=t;
                        cmd.CommandText="INSERT INTO accrual_schedule_installments(schedule_id,installment_no,year,month,planned_minor,created_at_utc)VALUES(@s,@n,@y,@m,@a,@now);";
                        cmd.Parameters.AddWithValue("@s",id);cmd.Parameters.AddWithValue("@n",i+1);cmd.Parameters.AddWithValue("@y",p.Year);cmd.Parameters.AddWithValue("@m",p.Month);
                        cmd.Parameters.AddWithValue("@a",AccrualSchedulePolicy.PlannedAmount(total,n,i));cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));
                        cmd.ExecuteNonQuery();
                    }
                }
                using(var cmd=k.CreateCommand()){cmd.Transaction=t;
                    // The repeated state='Draft' guard makes the update touch exactly one row only
                    // if nothing has changed the schedule since it was read.
                    cmd.CommandText="UPDATE accrual_schedules SET state='Active',activated_at_utc=@now WHERE id=@id AND state='Draft';";
                    cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));
                    if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Schedule activation race.");
                }
                t.Commit();
            }
        }
    }

    public sealed class SqliteAccrualSettlementEvidenceService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualSettlementEvidenceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// Returns the number of evidence rows inserted by this call. The insert runs as a single
        /// statement with no explicit transaction.
        /// </summary>
        public int Backfill(long org,DateTime utc){
            using(var k=_c.Open())using(var cmd=k.CreateCommand()){
                // Only posted documents of the two settlement types qualify. A schedule matches
                // only when it belongs to the same organization, its stable uid equals the
                // component's dimension value uid, and its kind matches the document type:
                // AccruedExpenseSettlement pairs with AccruedExpense, and the other type pairs
                // with AccruedRevenue. The whole document total becomes the evidence amount, and
                // each new row gets a random 32-hex-digit uid. OR IGNORE skips rows that conflict
                // with a table constraint instead of failing the statement.
                cmd.CommandText="INSERT OR IGNORE INTO accrual_settlement_evidence(stable_uid,organization_id,schedule_id,accounting_document_id,amount_minor,settlement_kind,currency_code,created_at_utc) SELECT upper(hex(randomblob(16))),d.organization_id,s.id,d.id,d.total_minor,CASE d.document_type WHEN 'AccruedExpenseSettlement' THEN 'AccruedExpense' ELSE 'AccruedRevenue' END,d.currency_code,@now FROM accounting_documents d JOIN accounting_document_components x ON x.accounting_document_id=d.id AND x.component_code='AccrualSchedule' AND x.dimension_type_code='AccrualSchedule' JOIN accrual_schedules s ON s.organization_id=d.organization_id AND s.stable_uid=x.dimension_value_stable_uid WHERE d.organization_id=@o AND d.status='Posted' AND d.document_type IN('AccruedExpenseSettlement','AccruedRevenueSettlement') AND s.kind=CASE d.document_type WHEN 'AccruedExpenseSettlement' THEN 'AccruedExpense' ELSE 'AccruedRevenue' END;";
                cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));
                return cmd.ExecuteNonQuery();
            }
        }
    }

    public sealed class SqliteAccrualWorkbenchService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        /// <summary>
        /// Returns one row per schedule of the organization, ordered by state text and then by
        /// code. An organization without schedules yields an empty list.
        /// </summary>
        public System.Collections.Generic.List<AccrualWorkbenchRow> Load(long org,DateTime asOf){
            var rows=new System.Collections.Generic.List<AccrualWorkbenchRow>();
            using(var k=_c.Open())using(var cmd=k.CreateCommand()){
                // Recognized sums only evidence without a reversal event. Overdue counts
                // installments whose month ended before the as-of date and whose unreversed
                // evidence is below plan, leaving out those from a future cancellation's month on.
                // For 2024/02 with as-of 2024-03-01, the month end is 2024-02-29, so the
                // installment counts if underrecognized.
                cmd.CommandText=
                "SELECT s.id,s.code,s.name,s.kind,s.currency_code,s.state,s.total_minor,COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.schedule_id=s.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0),COALESCE((SELECT COUNT(*) FROM accrual_schedule_installments i WHERE i.schedule_id=s.id AND date(printf('%04d-%02d-01',i.year,i.month),'start of month','+1 month','-1 day')<date(@asof) AND i.planned_minor>COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0) AND NOT EXISTS(SELECT 1 FROM accrual_schedule_revision_events ev WHERE ev.schedule_id=s.id AND ev.event_kind='CancelFuture' AND (i.year>ev.effective_year OR (i.year=ev.effective_year AND i.month>=ev.effective_month)))),0) FROM accrual_schedules s WHERE s.organization_id=@o ORDER BY s.state,s.code;";
                // Only the calendar date of asOf is passed, formatted with the invariant culture,
                // so its time of day and DateTime kind play no part in the overdue test.
                cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@asof",asOf.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
                using(var r=cmd.ExecuteReader())while(r.Read()){
                    var row=new AccrualWorkbenchRow{ScheduleId=r.GetInt64(0),Code=r.GetString(1),Name=r.GetString(2),Kind=r.GetString(3),CurrencyCode=r.GetString(4),State=r.GetString(5),TotalMinor=r.GetInt64(6),RecognizedMinor=r.GetInt64(7),OverdueInstallments=r.GetInt32(8)};
                    // Outstanding is the total minus unreversed recognition, e.g. a total of 1200
                    // with 700 recognized leaves 500. The query's COALESCE gives 0 recognized for
                    // a schedule with no evidence, so its outstanding amount equals its total.
                    row.OutstandingMinor=row.TotalMinor-row.RecognizedMinor;rows.Add(row);
                }
            }
            return rows;
        }
    }
}
