/*
 * Checks a fixed asset policy revision and returns a SHA-256 fingerprint of its configuration. The
 * snapshot type extends the draft with an id, the stored hash and an approval flag. DemandAndHash
 * rejects an incomplete identity and unsupported methods and requires every role code to be known
 * to AccountRoleCatalog. It then hashes a pipe-joined string of the identity fields and role
 * codes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public class FixedAssetPolicyRevisionDraft
    {
        public long OrganizationId { get; set; }
        public int RevisionNo { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        /// <summary>
        /// These defaults match the only method and start policy that DemandAndHash accepts.
        /// </summary>
        public string DepreciationMethod { get; set; } = "StraightLine";
        public string DepreciationStartPolicy { get; set; } = "NextMonth";
        public string CapitalInvestmentRoleCode { get; set; } = "FixedAssetCapitalInvestment";
        public string CostRoleCode { get; set; } = "FixedAssetCost";
        public string AccumulatedDepreciationRoleCode { get; set; } = "FixedAssetAccumulatedDepreciation";
        public string DepreciationExpenseRoleCode { get; set; } = "FixedAssetDepreciationExpense";
        public string DisposalGainRoleCode { get; set; } = "FixedAssetDisposalGain";
        public string DisposalLossRoleCode { get; set; } = "FixedAssetDisposalLoss";
    }

    public sealed class FixedAssetPolicyRevisionSnapshot : FixedAssetPolicyRevisionDraft
    {
        public long Id { get; set; }
        public string ConfigurationSha256 { get; set; }
        public bool IsApproved { get; set; }
    }

    public static class FixedAssetPolicyRevisionPolicy
    {
        public static string DemandAndHash(FixedAssetPolicyRevisionDraft x)
        {
            if (x == null || x.OrganizationId <= 0 || x.RevisionNo <= 0 || x.EffectiveFrom == default(DateTime))
            {
                throw new InvalidOperationException("FixedAsset policy identity is invalid.");
            }
            // The method and start policy are checked but are not part of the hashed string.
            if (x.DepreciationMethod != "StraightLine" || x.DepreciationStartPolicy != "NextMonth")
            {
                throw new InvalidOperationException("Only deterministic StraightLine/NextMonth policy is supported.");
            }
            // The order of this array fixes the order of the role codes in the hashed string.
            string[] roles =
            {
                x.CapitalInvestmentRoleCode, x.CostRoleCode, x.AccumulatedDepreciationRoleCode,
                x.DepreciationExpenseRoleCode, x.DisposalGainRoleCode, x.DisposalLossRoleCode
            };
            foreach (string r in roles) { AccountRoleCatalog.DemandKnown(r); }
            // Dates use invariant yyyy-MM-dd, so the string does not depend on culture or time of
            // day, and a missing end date becomes an empty field. For example, organization 7 and
            // revision 2 give a string starting 7|2|, followed by the start date, the end field
            // and the six role codes.
            string s = string.Concat(
                x.OrganizationId.ToString(), "|",
                x.RevisionNo.ToString(), "|",
                x.EffectiveFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "|",
                x.EffectiveTo.HasValue ? x.EffectiveTo.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "", "|",
                string.Join("|", roles));
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte digest is written as hex with the dashes removed: 64 uppercase
                // characters.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
            }
        }
    }
}
