/*
 * Works out payroll amounts from a gross figure and a set of rules. Each rule is validated by
 * PayrollPolicyRulePolicy.Demand and yields either its fixed amount or a rounded fraction of
 * gross. That amount is added to the employee-deduction or the employer-contribution total. Net
 * pay is gross less deductions only; employer contributions never reduce it.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollRuleResult
    {
        public string RuleCode { get; set; }
        public string RuleKind { get; set; }
        public long AmountMinor { get; set; }
    }

    public sealed class PayrollCalculationResult
    {
        public long GrossMinor { get; set; }
        public long EmployeeDeductionsMinor { get; set; }
        public long EmployerContributionsMinor { get; set; }
        public long NetPayMinor { get; set; }
        public List<PayrollRuleResult> Rules { get; } = new List<PayrollRuleResult>();
    }

    public static class PayrollCalculationPolicy
    {
        /// <summary>
        /// Rounds half up on whole minor units. For basis 12345 and rate 22/100 the product is
        /// 271590, the quotient 2715 and the remainder 90; since 180 &gt;= 100 the result is 2716.
        /// Overflow in any checked step throws OverflowException.
        /// </summary>
        public static long ApplyFraction(long basis, long numerator, long denominator)
        {
            if (basis < 0 || numerator < 0 || denominator <= 0) throw new InvalidOperationException("Payroll fraction invalid.");
            var product = checked(basis * numerator);
            var quotient = product / denominator;
            var remainder = product % denominator;
            if (checked(remainder * 2) >= denominator) quotient = checked(quotient + 1);
            return quotient;
        }

        public static PayrollCalculationResult Calculate(long gross, System.Collections.Generic.IEnumerable<PayrollRuleSnapshot> rules)
        {
            if (gross < 0) throw new InvalidOperationException("Payroll gross cannot be negative.");
            var result = new PayrollCalculationResult { GrossMinor = gross };
            // A null rule list is treated as empty, giving zero deductions and net equal to gross.
            // Rules are applied in the order the enumeration yields them.
            foreach (var r in rules ?? new PayrollRuleSnapshot[0])
            {
                PayrollPolicyRulePolicy.Demand(r);
                // Demand has already limited BasisKind to Gross or Fixed, so any non-Fixed rule
                // here is gross-based.
                var amount = r.BasisKind == "Fixed" ? r.FixedMinor : ApplyFraction(gross, r.RateNumerator, r.RateDenominator);
                result.Rules.Add(new PayrollRuleResult { RuleCode = r.RuleCode, RuleKind = r.RuleKind, AmountMinor = amount });
                if (r.RuleKind == "EmployeeDeduction") result.EmployeeDeductionsMinor = checked(result.EmployeeDeductionsMinor + amount);
                else result.EmployerContributionsMinor = checked(result.EmployerContributionsMinor + amount);
            }
            // Checked after all rules are summed, so deductions exactly equal to gross pass with
            // net pay zero.
            if (result.EmployeeDeductionsMinor > gross) throw new InvalidOperationException("Payroll deductions exceed gross.");
            result.NetPayMinor = checked(gross - result.EmployeeDeductionsMinor);
            return result;
        }
    }
}
