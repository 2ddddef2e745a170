using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;

namespace NorvaFen.Data
{
    /// <summary>
    /// Write-offs as the lot (batch) flow sees them: quantities taken from lots by posted,
    /// uncancelled write-offs, and the guard that keeps a purchase session posted while a
    /// write-off still holds its lots.
    /// </summary>
    public sealed partial class InventoryRepository
    {
        /// <summary>Adds what posted write-offs took from each lot to the consumed quantities.</summary>
        internal static void AddWrittenOff(SqliteConnection connection, SqliteTransaction tx, Dictionary<long, decimal> consumed, BatchReadScope scope)
        {
            using (var command = Sql.Command(connection, tx, @"SELECT a.batch_id,a.quantity FROM batch_writeoff_allocations a JOIN write_offs w ON w.id=a.write_off_id
JOIN inventory_batches b ON b.id=a.batch_id" + (scope?.Where("b.") ?? " WHERE 1=1") + " AND w.status='Posted';"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    long batch = reader.GetInt64(0);
                    consumed[batch] = (consumed.TryGetValue(batch, out decimal old) ? old : 0m) + Sql.Dec(reader, 1);
                }
        }

        /// <summary>A session whose lots a posted write-off took from cannot be unposted on its own.</summary>
        internal static void DemandWriteOffUnpostSafe(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            long uses = Convert.ToInt64(Sql.Scalar(connection, tx, @"SELECT COUNT(*) FROM batch_writeoff_allocations a JOIN write_offs w ON w.id=a.write_off_id
JOIN inventory_batches b ON b.id=a.batch_id WHERE w.status='Posted' AND b.purchase_session_id=@s;", "@s", sessionId));
            if (uses > 0) throw new InvalidOperationException(LocalizationService.T("Партії цієї сесії вже списано; спершу скасуйте списання."));
        }
    }
}
