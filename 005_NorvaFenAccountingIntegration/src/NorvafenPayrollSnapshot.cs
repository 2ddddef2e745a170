/*
 * Describes a payroll document snapshot carried by a NorvaFen integration event, and validates
 * such an event before it is accepted. Demand first checks the event payload's hash integrity,
 * then the frozen-calculation policy. It then checks identity: the source system, event type,
 * schema 1 and entity type, an entity id equal to the document id, and an entity version derived
 * from the status. Last come the period, hours, counts and amounts, and the payout or cancellation
 * evidence the status demands.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenPayrollSnapshot
    {
        public long PayrollDocumentId { get; set; }
        public long EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string PeriodFrom { get; set; }
        /// <summary>
        /// Both period bounds are yyyy-MM-dd dates, and this one is exclusive, so the period length
        /// is simply the end minus the start.
        /// </summary>
        public string PeriodToExclusive { get; set; }
        public string Status { get; set; }
        public string SnapshotJson { get; set; }
        public string SnapshotSha256 { get; set; }
        public long AccruedMinor { get; set; }
        public long PayableMinor { get; set; }
        public long? PaidMinor { get; set; }
        public long? CashMovementId { get; set; }
        public long? CashShiftId { get; set; }
        public long? CashRegisterId { get; set; }
        public string HoursDecimal { get; set; }
        public int Days { get; set; }
        public int Shifts { get; set; }
        public int OpenShifts { get; set; }
        public string RuleJson { get; set; }
        public string BreakdownJson { get; set; }
        public string Explanation { get; set; }
        public string AdjustmentReason { get; set; }
        public string CancelReason { get; set; }
        public long CreatedBy { get; set; }
        public string CreatedAtUtc { get; set; }
        public long? PaidBy { get; set; }
        public string PaidAtUtc { get; set; }
        public long? CancelledBy { get; set; }
        public string CancelledAtUtc { get; set; }
    }

    public static class NorvafenPayrollSnapshotPolicy
    {
        public const string EventType = "PAYROLL_DOCUMENT_SNAPSHOT";
        /// <summary>
        /// Saved maps to version 1, Paid to 2 and Cancelled to 3. Because this is called inside the
        /// identity check, an unknown status throws its own message there.
        /// </summary>
        public static int Version(string status)
        {
            if (status == "Saved") return 1; if (status == "Paid") return 2; if (status == "Cancelled") return 3;
            throw new InvalidOperationException("Unsupported payroll status.");
        }
        public static void Demand(IntegrationEventEnvelope e, NorvafenPayrollSnapshot p)
        {
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(e);
            NorvafenPayrollFrozenPolicy.Demand(e, p);
            if (p == null || e.SourceSystem != "NorvaFen" || e.EventType != EventType || e.SchemaVersion != 1
                || e.SourceEntityType != "PayrollDocument"
                || e.SourceEntityId != p.PayrollDocumentId.ToString(CultureInfo.InvariantCulture)
                || e.SourceEntityVersion != Version(p.Status) || p.PayrollDocumentId <= 0
                || p.EmployeeId <= 0 || string.IsNullOrWhiteSpace(p.EmployeeName) || p.EmployeeName.Length > 500
                || p.CreatedBy <= 0 || string.IsNullOrWhiteSpace(p.SnapshotJson) || p.SnapshotJson.Length > 3145728
                || !string.Equals(IntegrationEventHashPolicy.ComputePayloadSha256(p.SnapshotJson),
                    p.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid payroll snapshot identity or integrity.");
            DateTime from, to; decimal hours;
            if (!DateTime.TryParseExact(p.PeriodFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact(p.PeriodToExclusive, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)
                || to <= from || (to - from).TotalDays > 366 || !decimal.TryParse(p.HoursDecimal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out hours)
                || hours < 0 || hours > (decimal)(to - from).TotalHours + 2 || p.Days < 0 || p.Days > (to - from).Days
                || p.Shifts < 0 || p.OpenShifts < 0 || p.AccruedMinor < 0)
                throw new InvalidOperationException("Invalid payroll period, time or amount.");
            if (p.Status == "Paid")
            {
                // A payout needs positive payable and paid amounts, with paid at most 100000000000
                // minor units, plus positive cash movement, register, shift and payer ids and a
                // paid time. A paid amount that differs from the payable one also needs an
                // AdjustmentReason.
                if (p.PayableMinor <= 0 || p.PaidMinor == null || p.PaidMinor <= 0
                    || p.PaidMinor > 100000000000 || p.CashMovementId == null || p.CashMovementId <= 0
                    || p.CashRegisterId == null || p.CashRegisterId <= 0 || p.CashShiftId == null || p.CashShiftId <= 0
                    || p.PaidBy == null || p.PaidBy <= 0 || string.IsNullOrWhiteSpace(p.PaidAtUtc)
                    || (p.PaidMinor != p.PayableMinor && string.IsNullOrWhiteSpace(p.AdjustmentReason)))
                    throw new InvalidOperationException("Incomplete payroll payout evidence.");
            }
            else if (p.PaidMinor != null || p.CashMovementId != null || p.PaidBy != null)
                throw new InvalidOperationException("Unpaid payroll snapshot contains payout evidence.");
            // Cancellation needs a reason, a positive actor id and a cancellation time.
            if (p.Status == "Cancelled" && (string.IsNullOrWhiteSpace(p.CancelReason) || p.CancelledBy == null || p.CancelledBy <= 0 || string.IsNullOrWhiteSpace(p.CancelledAtUtc)))
                throw new InvalidOperationException("Payroll cancellation requires reason and actor.");
        }
    }
}
