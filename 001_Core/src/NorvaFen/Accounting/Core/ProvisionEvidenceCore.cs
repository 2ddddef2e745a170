/*
 * Primitives for measuring provisions and checking their health. The health report stays healthy
 * until a blocker issue is added. The measurement math turns an exposure and a basis-point rate
 * into a rounded provision and sums line targets. ProvisionPolicy trims and checks codes, kinds,
 * currencies and periods, and returns the cleaned value.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class ProvisionHealthIssue
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public bool Blocker { get; set; }
    }

    public sealed class ProvisionHealthReport
    {
        public List<ProvisionHealthIssue> Issues { get; private set; }
        /// <summary>
        /// True when no issue is marked Blocker. An empty report, or one with only non-blocking
        /// issues, is healthy.
        /// </summary>
        public bool Healthy
        {
            get
            {
                foreach (var item in Issues) if (item.Blocker) return false;
                return true;
            }
        }

        public ProvisionHealthReport()
        {
            this.Issues = new List<ProvisionHealthIssue>();
        }
    }

    public sealed class ProvisionMeasurementLine
    {
        public long? CounterpartyId { get; set; }
        public long? ObligationId { get; set; }
        public long? AgingBucketId { get; set; }
        public long ExposureMinor { get; set; }
        public int RateBps { get; set; }
        public long ProvisionMinor { get; set; }
        public DateTime? DueDateLocal { get; set; }
    }

    public static class ProvisionMeasurementMath
    {
        /// <summary>
        /// Rejects negative exposure. The rate is checked against 0..10000 by
        /// ProvisionRevisionPolicy.Rate. The result is exposure × rate / 10,000, rounded half away
        /// from zero. Example: 123,457 at 250 bps gives 3,086.425, which becomes 3,086. An exposure
        /// of 1 at 5,000 bps gives 0.5, which becomes 1.
        /// </summary>
        public static long AtRate(long exposure, int rateBps)
        {
            if (exposure < 0) throw new InvalidOperationException("Provision exposure cannot be negative.");
            ProvisionRevisionPolicy.Rate(rateBps);
            return decimal.ToInt64(decimal.Round((decimal)exposure * rateBps / 10000m, 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// A null list sums to 0. The sum uses checked addition, so an overflowing total throws
        /// instead of wrapping.
        /// </summary>
        public static long SumTarget(IList<ProvisionMeasurementLine> lines)
        {
            long total = 0;
            if (lines != null) foreach (var line in lines) total = checked(total + line.ProvisionMinor);
            return total;
        }
    }

    public static class ProvisionPolicy
    {
        public static string Code(string x)
        {
            var v = (x ?? "").Trim();
            // After trimming, the code must be 1 to 40 characters long.
            if (v.Length == 0 || v.Length > 40) throw new InvalidOperationException("Provision code is required and <=40 chars.");
            return v;
        }

        public static string Kind(string x)
        {
            var v = (x ?? "").Trim();
            if (v != "ExpenseProvision" && v != "ReceivableAllowance") throw new InvalidOperationException("Unknown provision kind.");
            return v;
        }

        public static string Currency(string x)
        {
            // Trimmed and uppercased, then required to be exactly three characters.
            var v = (x ?? "").Trim().ToUpperInvariant();
            if (v.Length != 3) throw new InvalidOperationException("Provision currency must be 3 letters.");
            return v;
        }

        /// <summary>
        /// Accepts years 2000–2200 and months 1–12, and formats them zero-padded: year 2024, month
        /// 3 gives "2024-03".
        /// </summary>
        public static string Period(int y, int m)
        {
            if (y < 2000 || y > 2200 || m < 1 || m > 12) throw new InvalidOperationException("Provision period is invalid.");
            return y.ToString("0000") + "-" + m.ToString("00");
        }
    }
}
