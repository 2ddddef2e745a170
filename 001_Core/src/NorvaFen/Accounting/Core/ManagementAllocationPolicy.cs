/*
 * Holds allocation driver, weight and reconciliation shapes. It also provides small guards that
 * normalize or reject codes, currencies, periods and positive amounts by throwing
 * InvalidOperationException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class ManagementAllocationDriverDraft
    {
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string TargetDimensionTypeCode { get; set; }
    }

    public sealed class ManagementAllocationWeight
    {
        public string TargetStableUid { get; set; }
        public long WeightUnits { get; set; }
    }

    public sealed class ManagementAllocationReconciliation
    {
        public long RunId { get; set; }
        public long SourceMinor { get; set; }
        public long AllocatedMinor { get; set; }
        /// <summary>
        /// A positive value means more was allocated than the source held; a negative value means
        /// less.
        /// </summary>
        public long DifferenceMinor { get { return AllocatedMinor - SourceMinor; } }
        public string Status { get; set; }
        public bool IsFresh { get; set; }
    }

    public static class ManagementAllocationPolicy
    {
        public static string Code(string x)
        {
            var v = (x ?? "").Trim();
            // The trimmed code must be 1..40 characters, and the trimmed form is returned.
            if (v.Length == 0 || v.Length > 40) throw new InvalidOperationException("Allocation code is required and <=40 chars.");
            return v;
        }

        public static string Currency(string x)
        {
            // Input is trimmed and upper-cased, then only its length is tested; for example, ' uah
            // ' returns 'UAH'.
            var v = (x ?? "").Trim().ToUpperInvariant();
            if (v.Length != 3) throw new InvalidOperationException("Allocation currency must be 3 letters.");
            return v;
        }

        public static string Period(int y, int m)
        {
            if (y < 2000 || y > 2200 || m < 1 || m > 12) throw new InvalidOperationException("Allocation period invalid.");
            // The key is a four-digit year, a hyphen and a two-digit month, so month 3 is written
            // as '03'.
            return y.ToString("0000") + "-" + m.ToString("00");
        }

        public static long Positive(long x, string name)
        {
            if (x <= 0) throw new InvalidOperationException(name + " must be positive.");
            return x;
        }
    }
}
