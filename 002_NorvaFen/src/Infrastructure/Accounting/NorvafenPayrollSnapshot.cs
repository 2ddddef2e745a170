/*
 * Holds one payroll document as a plain record: the employee, a period given as a start and an
 * exclusive end string, the status, amounts as long values, the JSON snapshot with its
 * SnapshotSha256 string, optional cash links, and who created, paid or cancelled it and when. It
 * has no behavior, and every member is an auto-property.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    public sealed class NorvafenPayrollSnapshot
    {
        public long PayrollDocumentId { get; set; }
        public long EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string PeriodFrom { get; set; }
        public string PeriodToExclusive { get; set; }
        public string Status { get; set; }
        public string SnapshotJson { get; set; }
        public string SnapshotSha256 { get; set; }
        public long AccruedMinor { get; set; }
        public long PayableMinor { get; set; }
        /// <summary>
        /// The paid amount and the other payment and cancellation fields are nullable, unlike
        /// AccruedMinor and PayableMinor.
        /// </summary>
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
}
