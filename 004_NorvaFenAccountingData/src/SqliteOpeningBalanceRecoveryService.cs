/*
 * Retries opening balance batches that were left in Creating, PartiallyPosted or NeedsReview.
 * RecoverPending picks at most max of them in id order and resumes each one through the batch
 * service. It applies a batch when the resume leaves it PartiallyPosted or Applied, then re-reads
 * the status for the report. A failure in one batch is caught and reported as NeedsReview, and
 * processing continues with the next batch.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteOpeningBalanceRecoveryService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteOpeningBalanceBatchService _batches;
        private readonly SqliteOpeningBalanceApplicationService _application;
        public SqliteOpeningBalanceRecoveryService(IAccountingConnectionFactory connections, SqliteOpeningBalanceBatchService batches, SqliteOpeningBalanceApplicationService application)
        {
            _connections = connections ?? throw new ArgumentNullException("connections");
            _batches = batches ?? throw new ArgumentNullException("batches");
            _application = application ?? throw new ArgumentNullException("application");
        }
        public OpeningBalanceRecoveryReport RecoverPending(int max, long? userId, DateTime utcNow)
        {
            // Each run handles between 1 and 500 batches inclusive; any other value throws before
            // the query runs.
            if (max < 1 || max > 500) throw new ArgumentOutOfRangeException("max");
            var ids = new List<long>();
            using (var conn = _connections.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM opening_balance_batches WHERE status IN('Creating','PartiallyPosted','NeedsReview') ORDER BY id LIMIT @max;";
                cmd.Parameters.AddWithValue("@max", max);
                using (var rd = cmd.ExecuteReader()) while (rd.Read()) ids.Add(rd.GetInt64(0));
            }
            var report = new OpeningBalanceRecoveryReport();
            foreach (var id in ids)
            {
                try
                {
                    var b = _batches.Resume(id, userId, utcNow);
                    if (b.Status == "PartiallyPosted" || b.Status == "Applied") _application.Apply(id, userId, utcNow);
                    b = _batches.Get(id);
                    // Recovered is true only when the re-read status is Prepared or Applied. Any
                    // other status is reported with Recovered false.
                    report.Items.Add(new OpeningBalanceRecoveryItem { BatchId = id, Recovered = b.Status == "Prepared" || b.Status == "Applied", Status = b.Status, Message = "Recovered to " + b.Status + "." });
                }
                catch (Exception ex) { report.Items.Add(new OpeningBalanceRecoveryItem { BatchId = id, Recovered = false, Status = "NeedsReview", Message = ex.Message }); }
            }
            return report;
        }
    }
}
