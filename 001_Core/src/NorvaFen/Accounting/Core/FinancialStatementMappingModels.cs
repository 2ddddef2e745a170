/*
 * Describes statement lines and the accounts mapped onto them for a date range, with guard methods
 * that reject unsupported statement codes and signs by throwing InvalidOperationException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Defines a single line of a statement. NormalSide, IsTotal and IsActive are stored as given,
    /// without validation here.
    /// </summary>
    public sealed class FinancialStatementLineDefinition
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public long OrganizationId { get; set; }
        public string StatementCode { get; set; }
        public string LineCode { get; set; }
        public string Name { get; set; }
        public string SectionCode { get; set; }
        public string NormalSide { get; set; }
        public int SortOrder { get; set; }
        public bool IsTotal { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Links one account to one statement line from EffectiveFrom on; EffectiveTo is optional.
    /// </summary>
    public sealed class FinancialStatementAccountMapping
    {
        public long Id { get; set; }
        public long StatementLineId { get; set; }
        public long AccountId { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public int SignMultiplier { get; set; }       // must be 1 or -1
    }

    public static class FinancialStatementMappingPolicy
    {
        /// <summary>
        /// The match is exact and case-sensitive against three codes. Null matches none of them and
        /// throws.
        /// </summary>
        public static void DemandStatementCode(string v)
        {
            if (v != "BalanceSheet" &&
                v != "ProfitLoss" &&
                v != "Equity")
            {
                throw new InvalidOperationException("Unsupported management statement code.");
            }
        }

        /// <summary>
        /// Only -1 and 1 pass; zero and any other value throw.
        /// </summary>
        public static void DemandSign(int v)
        {
            if (v != -1 && v != 1)
            {
                throw new InvalidOperationException("Mapping sign must be +1 or -1.");
            }
        }
    }
}
