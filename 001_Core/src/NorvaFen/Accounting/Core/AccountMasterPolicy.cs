/*
 * Checks and normalizes account master fields. Each Demand method treats null as empty and trims
 * surrounding whitespace, then either returns the trimmed value or throws
 * InvalidOperationException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountMasterPolicy
    {
        public static string DemandCode(string value)
        {
            var code = (value ?? string.Empty).Trim();
            // Whitespace-only input trims to empty and is rejected. A trimmed code of exactly 32
            // characters passes, and 33 fails.
            if (code.Length == 0 || code.Length > 32)
                throw new InvalidOperationException("Account code is required and must not exceed 32 characters.");
            return code;
        }

        public static string DemandType(string value)
        {
            string type = (value ?? string.Empty).Trim();
            // The comparisons are ordinal and case-sensitive, so " Asset " passes after trimming
            // but "asset" is rejected.
            if (type != "Asset" && type != "Liability" && type != "Equity" &&
                type != "Revenue" && type != "Expense" && type != "OffBalance")
                throw new InvalidOperationException("Invalid account type.");
            return type;
        }

        public static string DemandNormalBalance(string value)
        {
            string balance = (value ?? string.Empty).Trim();
            if (balance != "Debit" && balance != "Credit" && balance != "Both")
                throw new InvalidOperationException("Invalid normal balance.");
            return balance;
        }
    }
}
