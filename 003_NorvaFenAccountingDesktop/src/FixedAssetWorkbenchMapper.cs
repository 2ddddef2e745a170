/*
 * Copies fixed-asset register rows into flat view rows for the workbench, one for one in input
 * order.
 */
using System.Collections.Generic;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class FixedAssetWorkbenchRowViewModel
    {
        public long Id { get; set; }
        public string InventoryNumber { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Location { get; set; }
        public long GrossCostMinor { get; set; }
        public long AccumulatedDepreciationMinor { get; set; }
        public long NetBookValueMinor { get; set; }
    }

    public static class FixedAssetWorkbenchMapper
    {
        /// <summary>
        /// All amounts stay in minor units and net book value is copied, not recomputed from cost
        /// and depreciation. LocationName maps to Location. A null sequence or a null element
        /// throws during the loop.
        /// </summary>
        public static IList<FixedAssetWorkbenchRowViewModel> Map(IEnumerable<FixedAssetRegisterRow> rows)
        {
            var result = new List<FixedAssetWorkbenchRowViewModel>();
            foreach (var r in rows) result.Add(new FixedAssetWorkbenchRowViewModel {
                Id = r.Id, InventoryNumber = r.InventoryNumber, Name = r.Name, Status = r.Status,
                Location = r.LocationName, GrossCostMinor = r.GrossCostMinor,
                AccumulatedDepreciationMinor = r.AccumulatedDepreciationMinor,
                NetBookValueMinor = r.NetBookValueMinor });
            return result;
        }
    }
}
