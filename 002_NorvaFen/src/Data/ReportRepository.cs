/*
 * Builds two report lists: supplier debts taken straight from the supplier list, and posted
 * write-offs whose creation time falls inside a period, each loaded in full by the inventory
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>Report reads: supplier debts in accounting kopecks, and posted write-offs (losses) of a period.</summary>
    public sealed class ReportRepository
    {
        public List<SupplierDebtRow> GetSupplierDebts()
        {
            // Each supplier returned by GetAll(true) becomes one row, and purchases, paid amount
            // and debt are copied as they are rather than recomputed.
            return new SupplierRepository().GetAll(true).Select(x => new SupplierDebtRow { SupplierId = x.Id, SupplierName = x.Name, Purchases = x.TotalPurchases, Paid = x.PaidAmount, Debt = x.Debt }).ToList();
        }

        /// <summary>Posted (not cancelled) write-offs created from <paramref name="from"/> up to <paramref name="to"/>, newest first.</summary>
        public List<WriteOffDocument> GetWriteOffs(DateTime from, DateTime to, int limit)
        {
            var ids = new List<long>();
            using (var c = Database.OpenConnection())
            {
                InventoryRepository.EnsureSchema(c);
                // The bounds and each stored time are all converted to UTC before comparing, so
                // the kind or offset they carry does not matter; the range includes from and
                // excludes to.
                DateTime start = from.ToUniversalTime(), end = to.ToUniversalTime();
                using (var command = Sql.Command(c, null, "SELECT id,created_at FROM write_offs WHERE status='Posted' ORDER BY id DESC"))
                using (var r = command.ExecuteReader())
                    while (r.Read() && ids.Count < limit)
                    {
                        DateTime at = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                        if (at >= start && at < end) ids.Add(r.GetInt64(0));
                    }
                return ids.Select(x => InventoryRepository.ReadWriteOff(c, null, x)).ToList();
            }
        }
    }
}
