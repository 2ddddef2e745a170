/*
 * Rebuilds settlement evidence for one organization. It collects every Posted document with a
 * counterparty and runs both projections on each, adding up the rows they report. Reversed
 * documents with a counterparty are only counted, not projected.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementRecoveryService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteCounterpartySettlementProjectionService _p;
        public SqliteCounterpartySettlementRecoveryService(IAccountingConnectionFactory c,SqliteCounterpartySettlementProjectionService p){_c=c??throw new ArgumentNullException(nameof(c));_p=p??throw new ArgumentNullException(nameof(p));}
        /// <summary>
        /// Ids are read and that connection closed before projecting, because each projection opens
        /// its own connection and transaction. A document that fails stops the loop, while earlier
        /// documents stay committed.
        /// </summary>
        public CounterpartySettlementRecoveryResult Backfill(long org,DateTime now)
        { var ids=new List<long>(); using(var connection=_c.Open()) using(var q=connection.CreateCommand()){ q.CommandText="SELECT id FROM accounting_documents WHERE organization_id=@o AND status='Posted' AND counterparty_id IS NOT NULL ORDER BY id;"; q.Parameters.AddWithValue("@o",org); using var r=q.ExecuteReader(); while(r.Read())ids.Add(r.GetInt64(0)); } var result=new CounterpartySettlementRecoveryResult{DocumentsScanned=ids.Count}; foreach(var id in ids){result.ObligationsCreated+=_p.ProjectObligations(id,now);result.SourcesCreated+=_p.ProjectSources(id,now);} using(var connection=_c.Open()) using(var rq=connection.CreateCommand()){ rq.CommandText="SELECT COUNT(*) FROM accounting_documents WHERE organization_id=@o AND status='Reversed' AND counterparty_id IS NOT NULL;"; rq.Parameters.AddWithValue("@o",org); result.ReversedDocumentsObserved=Convert.ToInt32(rq.ExecuteScalar()); } return result; }
    }
}
