/*
 * Plain data holders: a stored NorvaFen payroll record that links a snapshot to an optional
 * matched employee, and an employee choice for selection lists.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    public sealed class NorvafenPayrollRecord
    {
        public long Id { get; set; }
        public NorvafenPayrollSnapshot Snapshot { get; set; }
        public long? EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string CashState { get; set; }
        public string ReceivedAt { get; set; }
    }

    public sealed class NorvafenPayrollEmployeeOption
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Returns Name, so list controls show the employee's name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
