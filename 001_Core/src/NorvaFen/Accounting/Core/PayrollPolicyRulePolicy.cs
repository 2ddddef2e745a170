/*
 * Describes one payroll deduction or contribution rule and checks that its fields agree with its
 * basis. PayrollCalculationPolicy.Calculate calls Demand on every rule it applies.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollRuleSnapshot
    {
        public string RuleCode { get; set; }
        public string RuleKind { get; set; }
        public string BasisKind { get; set; }
        public long RateNumerator { get; set; }
        /// <summary>
        /// Defaults to 1 so a Fixed rule with no rate set still passes the positive-denominator
        /// check.
        /// </summary>
        public long RateDenominator { get; set; } = 1;
        public long FixedMinor { get; set; }
        public int SortOrder { get; set; }
    }

    public static class PayrollPolicyRulePolicy
    {
        public static void Demand(PayrollRuleSnapshot r)
        {
            // Kind and basis strings must match exactly. A Gross rule with numerator 0 is valid
            // and yields zero.
            if (r == null || string.IsNullOrWhiteSpace(r.RuleCode) || (r.RuleKind != "EmployeeDeduction" && r.RuleKind != "EmployerContribution") || (r.BasisKind != "Gross" && r.BasisKind != "Fixed") || r.RateNumerator < 0 || r.RateDenominator <= 0 || r.FixedMinor < 0)
                throw new InvalidOperationException("Payroll rule is invalid.");
            if (r.BasisKind == "Gross" && r.FixedMinor != 0) throw new InvalidOperationException("Gross-based payroll rule cannot have fixed amount.");
            if (r.BasisKind == "Fixed" && r.RateNumerator != 0) throw new InvalidOperationException("Fixed payroll rule cannot have rate.");
        }
    }
}
