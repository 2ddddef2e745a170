/*
 * Validates a fixed asset draft, throwing on the first rule it breaks.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class FixedAssetDraft
    {
        public long OrganizationId { get; set; }
        public string StableUid { get; set; }
        public string InventoryNumber { get; set; }
        public string Name { get; set; }
        public long? CategoryId { get; set; }
        public long? LocationId { get; set; }
        public long AcquisitionCostMinor { get; set; }
        public long ResidualValueMinor { get; set; }
        public int? UsefulLifeMonths { get; set; }
        /// <summary>
        /// Defaults to UAH; DemandValid only checks that the trimmed code has three characters.
        /// </summary>
        public string CurrencyCode { get; set; } = "UAH";
        public string Memo { get; set; }
    }

    public static class FixedAssetPolicy
    {
        public static void DemandValid(FixedAssetDraft x)
        {
            // A null argument throws ArgumentNullException, while the other rules throw
            // InvalidOperationException.
            if (x == null) { throw new ArgumentNullException("x"); }
            if (x.OrganizationId <= 0) { throw new InvalidOperationException("FixedAsset organization is required."); }
            if (string.IsNullOrWhiteSpace(x.StableUid)
                || string.IsNullOrWhiteSpace(x.InventoryNumber)
                || string.IsNullOrWhiteSpace(x.Name))
            {
                throw new InvalidOperationException("FixedAsset identity is incomplete.");
            }
            // Guid.Parse throws FormatException for a uid that is not a GUID; the parsed value is
            // discarded.
            Guid.Parse(x.StableUid);
            if (string.IsNullOrWhiteSpace(x.CurrencyCode) || x.CurrencyCode.Trim().Length != 3)
            {
                throw new InvalidOperationException("FixedAsset currency is invalid.");
            }
            // A zero cost is allowed, as is a residual equal to cost, which leaves nothing to
            // depreciate.
            if (x.AcquisitionCostMinor < 0
                || x.ResidualValueMinor < 0
                || x.ResidualValueMinor > x.AcquisitionCostMinor)
            {
                throw new InvalidOperationException("FixedAsset monetary terms are invalid.");
            }
            // Useful life may be unset; only a set value of zero or less is rejected.
            if (x.UsefulLifeMonths.HasValue && x.UsefulLifeMonths.Value <= 0)
            {
                throw new InvalidOperationException("Useful life must be positive.");
            }
        }
    }
}
