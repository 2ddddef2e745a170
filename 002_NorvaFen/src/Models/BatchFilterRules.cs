using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed partial class BatchFilter
    {
        public BatchFilter()
        {
            SoonDays = 30;
            State = "All";
        }

        /// <summary>
        /// The lots of the register that pass every filter. Category 0 means "no category";
        /// ActiveState 1/2 keeps active/inactive products; State is All, Expired (before today),
        /// Soon (today up to SoonDays ahead, inclusive) or Unknown (no expiry); archived lots only
        /// on request.
        /// </summary>
        public List<BatchEntry> Apply(BatchSnapshot snapshot, DateTime today)
        {
            var result = new List<BatchEntry>();
            if (snapshot == null) return result;
            foreach (BatchGroup group in snapshot.Groups)
            {
                if (WarehouseId.HasValue && WarehouseId.Value > 0 && group.WarehouseId != WarehouseId.Value) continue;
                if (CategoryId.HasValue && (CategoryId.Value == 0 ? group.CategoryId.HasValue && group.CategoryId.Value > 0 : group.CategoryId != CategoryId.Value)) continue;
                if (TaxGroup.HasValue && TaxGroup.Value > 0 && group.TaxGroup != TaxGroup.Value) continue;
                if ((ActiveState == 1 && !group.ProductActive) || (ActiveState == 2 && group.ProductActive)) continue;
                foreach (BatchEntry entry in group.Entries)
                {
                    if (entry.IsArchived && !IncludeArchive) continue;
                    if (SupplierId.HasValue && SupplierId.Value > 0 && entry.SupplierId != SupplierId.Value) continue;
                    if (!SearchTextMatcher.NormalizedContains(group.ProductName + " " + group.InternalCode + " " + group.Sku + " " + group.Barcodes + " " + entry.BatchNumber, Search)) continue;
                    DateTime? expiry = entry.ExpiryDate?.Date;
                    switch (State ?? "All")
                    {
                        case "Expired": if (!expiry.HasValue || expiry.Value >= today.Date) continue; break;
                        case "Soon": if (!expiry.HasValue || expiry.Value < today.Date || expiry.Value > today.Date.AddDays(SoonDays)) continue; break;
                        case "Unknown": if (expiry.HasValue) continue; break;
                    }
                    result.Add(entry);
                }
            }
            return result;
        }
    }
}
