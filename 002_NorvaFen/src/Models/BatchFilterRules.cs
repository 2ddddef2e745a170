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

namespace NorvaFen.Models
{
    public sealed partial class BatchGroup
    {
        /// <summary>The lots that are not archived.</summary>
        public List<BatchEntry> Active => Entries.Where(x => !x.IsArchived).ToList();

        /// <summary>The quantity registered in active lots.</summary>
        public decimal Registered => Active.Sum(x => x.Quantity);

        /// <summary>Stock not yet distributed over lots.</summary>
        public decimal Unassigned => Stock - Registered;

        /// <summary>Every active lot was checked against the current stock proof.</summary>
        public bool IsReconciled => Active.Count > 0 && !string.IsNullOrEmpty(StockRevision) && Active.All(x => x.VerifiedRevision == StockRevision);

        /// <summary>The lot first-expiry-first sells next, as a hint for the register.</summary>
        public string FefoHint(DateTime today)
        {
            BatchEntry next = Active.Where(x => x.Quantity > 0 && (!x.ExpiryDate.HasValue && AllowUnknown || x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date >= today.Date))
                .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.Id).FirstOrDefault();
            return next == null ? LocalizationService.T("Немає придатної партії для продажу.") : LocalizationService.T("Наступна за FEFO") + ": " + next.BatchNumber + " · " + next.ExpiryDisplay;
        }
    }

    public sealed partial class BatchEntry
    {
        /// <summary>A row standing for stock that has no lot yet.</summary>
        public bool IsVirtual => Id == 0;

        public decimal Stock => Group?.Stock ?? 0m;

        public string ExpiryDisplay => ExpiryDate.HasValue ? ExpiryDate.Value.ToString("dd.MM.yyyy") : "Невідомий";

        public string QuantityDisplay => Quantity.ToString("0.###");

        public string ControlDisplay => Group != null && !string.IsNullOrEmpty(VerifiedRevision) && VerifiedRevision == Group.StockRevision ? "Звірено" : "Потребує звірки";
    }
}
