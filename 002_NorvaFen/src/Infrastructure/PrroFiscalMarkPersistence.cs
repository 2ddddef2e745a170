/*
 * Copies excise marks buffered on an in-memory sale or return line into the fiscal data store,
 * keyed by source kind and the saved line id. The caller's connection and transaction are used, so
 * the marks commit or roll back together with the line itself.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroFiscalMarkPersistence
    {
        public static void PersistSaleItem(SqliteConnection connection, SqliteTransaction tx, long saleItemId, SaleItem item)
        {
            // A missing item or an id that is not yet positive, meaning the line is unsaved, is
            // ignored silently.
            if (item == null || saleItemId <= 0) return;
            var marks = PrroExciseMarkBuffer.Get(item);
            // With no buffered marks the replace call is skipped, so any marks already stored for
            // this line stay untouched.
            if (marks.Count == 0) return;
            PrroFiscalDataRepository.ReplaceSourceMarksInTransaction(connection, tx, "Sale", saleItemId, marks);
        }
        public static void PersistReturnItem(SqliteConnection connection, SqliteTransaction tx, long returnItemId, SaleReturnItem item)
        {
            if (item == null || returnItemId <= 0) return;
            var marks = PrroExciseMarkBuffer.Get(item);
            if (marks.Count == 0) return;
            PrroFiscalDataRepository.ReplaceSourceMarksInTransaction(connection, tx, "Return", returnItemId, marks);
        }
    }
}
