/*
 * Builds inventory variance policy revisions and fingerprints their configuration. Create
 * validates its inputs and fills a revision whose shortage and surplus role codes are fixed. It
 * normalizes the effective date and approval time, then stores the Fingerprint of that revision in
 * ConfigurationSha256. Fingerprint can also be called on its own to recompute the hash for
 * comparison with a stored value.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public sealed class InventoryVariancePolicyRevision
    {
        public long Id { get; set; }
        public Guid StableUid { get; set; }
        public long OrganizationId { get; set; }
        public int RevisionNo { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public string ShortageExpenseRoleCode { get; set; }
        public string SurplusIncomeRoleCode { get; set; }
        public string ValuationMode { get; set; }
        public string ConfigurationSha256 { get; set; }
        public DateTime ApprovedAtUtc { get; set; }
        public long? ApprovedByUserId { get; set; }
    }

    public static class InventoryVariancePolicy
    {
        public static InventoryVariancePolicyRevision Create(long organizationId, int revisionNo,
            DateTime effectiveFrom, string valuationMode, DateTime approvedAtUtc, long? approvedByUserId)
        {
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));
            if (revisionNo <= 0) throw new ArgumentOutOfRangeException(nameof(revisionNo));
            if (effectiveFrom == default(DateTime)) throw new InvalidOperationException("Variance policy effective date is required.");
            // Only the single mode string shown here is accepted, and the comparison is
            // case-sensitive.
            if (valuationMode != "BookAverageOrManual")
                throw new InvalidOperationException("Unsupported inventory variance valuation mode.");

            // EffectiveFrom keeps only the calendar date, with Unspecified kind. ApprovedAtUtc
            // goes through ToUniversalTime, which treats an Unspecified value as local time.
            var value = new InventoryVariancePolicyRevision
            {
                StableUid = Guid.NewGuid(),
                OrganizationId = organizationId,
                RevisionNo = revisionNo,
                EffectiveFrom = DateTime.SpecifyKind(effectiveFrom.Date, DateTimeKind.Unspecified),
                ShortageExpenseRoleCode = "InventoryShortageExpense",
                SurplusIncomeRoleCode = "InventorySurplusIncome",
                ValuationMode = valuationMode,
                ApprovedAtUtc = approvedAtUtc.ToUniversalTime(),
                ApprovedByUserId = approvedByUserId
            };
            value.ConfigurationSha256 = Fingerprint(value);
            return value;
        }

        public static string Fingerprint(InventoryVariancePolicyRevision value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Only these enter the hash: organization, revision number, effective date, the two
            // role codes and the mode. The date is written as year-month-day, so any time part is
            // ignored. Id, StableUid and the approval fields are left out, so two revisions with
            // the same configuration share a fingerprint. Null role codes hash as empty. For
            // example, the material is
            // 'INVENTORY-VARIANCE-POLICY|1|7|2|<date>|InventoryShortageExpense|InventorySurplusIncome|BookAverageOrManual'.
            var material = "INVENTORY-VARIANCE-POLICY|1|"
                + value.OrganizationId.ToString(CultureInfo.InvariantCulture) + "|"
                + value.RevisionNo.ToString(CultureInfo.InvariantCulture) + "|"
                + DateTime.SpecifyKind(value.EffectiveFrom, DateTimeKind.Unspecified)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|"
                + (value.ShortageExpenseRoleCode ?? string.Empty).Trim() + "|"
                + (value.SurplusIncomeRoleCode ?? string.Empty).Trim() + "|"
                + (value.ValuationMode ?? string.Empty).Trim();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }
    }
}
