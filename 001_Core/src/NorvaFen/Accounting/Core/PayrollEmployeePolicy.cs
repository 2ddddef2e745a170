/*
 * Validates a payroll employee draft before it is used, throwing InvalidOperationException on the
 * first broken rule. Demand only checks; it never writes the trimmed or upper-cased values back to
 * the draft.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollEmployeeDraft
    {
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartDateLocal { get; set; }
        public DateTime? EndDateLocal { get; set; }
        public string CurrencyCode { get; set; } = "UAH";
        public long? DefaultCostCenterId { get; set; }
        public long? DefaultProjectId { get; set; }
    }

    public static class PayrollEmployeePolicy
    {
        public static void Demand(PayrollEmployeeDraft x)
        {
            // The 32-character limit applies to the trimmed code, so surrounding spaces do not
            // count against it. An unset start date, which equals default(DateTime), is rejected.
            if (x == null || x.OrganizationId <= 0 || string.IsNullOrWhiteSpace(x.Code) || x.Code.Trim().Length > 32 || string.IsNullOrWhiteSpace(x.DisplayName) || x.StartDateLocal == default(DateTime))
                throw new InvalidOperationException("Payroll employee is invalid.");
            // A null currency counts as empty and fails. Case is ignored for the length test, so
            // any three letters pass.
            if ((x.CurrencyCode ?? "").Trim().ToUpperInvariant().Length != 3) throw new InvalidOperationException("Payroll currency is invalid.");
            // Only the date parts are compared, so an end date on the start day is accepted.
            if (x.EndDateLocal.HasValue && x.EndDateLocal.Value.Date < x.StartDateLocal.Date) throw new InvalidOperationException("Payroll employee end date precedes start date.");
        }
    }
}
