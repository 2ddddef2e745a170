/*
 * Names the fixed asset document types and gives posting handlers shared checks on a document's
 * asset components. DemandSingleAssetComponent fetches and validates one component,
 * DemandSameAsset confirms that several components name one asset, and AddAssetDimension tags a
 * journal line with that asset. The health report flags blockers among its issues.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public static class FixedAssetDocumentTypes
    {
        public const string Acquisition = "FixedAssetAcquisition";
        public const string Commissioning = "FixedAssetCommissioning";
        public const string Depreciation = "FixedAssetDepreciation";
        public const string OpeningBalance = "FixedAssetOpeningBalance";
        public const string Improvement = "FixedAssetImprovement";
        public const string Disposal = "FixedAssetDisposal";

        /// <summary>
        /// An exact, case-sensitive match against the six type constants.
        /// </summary>
        public static bool IsFixedAsset(string x)
        {
            return x == Acquisition || x == Commissioning || x == Depreciation
                || x == OpeningBalance || x == Improvement || x == Disposal;
        }
    }

    public static class FixedAssetDocumentPolicy
    {
        public static AccountingDocumentComponentDraft DemandSingleAssetComponent(AccountingDocumentSnapshot d, string code, bool positive = true)
        {
            // SingleOrDefault throws InvalidOperationException if two components share the code.
            // No match yields null, which then fails with the invalid-component error.
            var c = d.Components.SingleOrDefault(x => x.ComponentCode == code);
            // When positive is set the amount must be above zero; when it is cleared, zero is
            // accepted and only negative amounts fail.
            if (c == null || (positive ? c.AmountMinor <= 0 : c.AmountMinor < 0)
                || c.DimensionTypeCode != "FixedAsset"
                || string.IsNullOrWhiteSpace(c.DimensionValueStableUid))
            {
                throw new InvalidOperationException("FixedAsset component " + code + " is invalid.");
            }
            return c;
        }

        /// <summary>
        /// Compares trimmed uids against the first one, so uids that differ only in surrounding
        /// spaces count as the same asset. An empty argument list throws on cs[0].
        /// </summary>
        public static string DemandSameAsset(params AccountingDocumentComponentDraft[] cs)
        {
            string uid = cs[0].DimensionValueStableUid.Trim();
            foreach (var c in cs)
            {
                if (c.DimensionValueStableUid.Trim() != uid)
                {
                    throw new InvalidOperationException("FixedAsset document components must reference one asset.");
                }
            }
            // Returns the trimmed uid.
            return uid;
        }

        public static void AddAssetDimension(JournalEntryLineDraft line, string uid)
        {
            line.Dimensions.Add("FixedAsset", uid);
        }
    }

    public sealed class FixedAssetHealthIssue
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long Count { get; set; }
        public string Message { get; set; }
    }

    public sealed class FixedAssetHealthReport
    {
        /// <summary>
        /// A Blocker issue with a Count of 0 is not counted as a blocker.
        /// </summary>
        public bool HasBlockers => Issues.Exists(x => x.Severity == "Blocker" && x.Count > 0);
        public List<FixedAssetHealthIssue> Issues { get; } = new List<FixedAssetHealthIssue>();
    }
}
