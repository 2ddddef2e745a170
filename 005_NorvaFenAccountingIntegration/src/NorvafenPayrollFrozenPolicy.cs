/*
 * Checks that a payroll snapshot's flat fields agree with the frozen calculation stored in its
 * SnapshotJson. It throws InvalidOperationException at the first problem it finds. Demand first
 * checks the organization key, the payload size, the order of timestamps and that the action
 * fields fit the status. It then parses the snapshot and compares the employee, amounts, time
 * facts, explanation, rule and breakdown against it. The helpers parse strict UTC times, demand
 * objects and keys, convert numbers, and build key-sorted canonical JSON for comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace NorvaFen.Accounting.Integration
{
    internal static class NorvafenPayrollFrozenPolicy
    {
        internal static void Demand(IntegrationEventEnvelope e, NorvafenPayrollSnapshot p)
        {
            Guid organizationId;
            // The organization key must be a non-empty GUID, and the payload limit is counted in
            // UTF-8 bytes (4 MiB), not characters.
            if (p == null || !Guid.TryParse(e.OrganizationExternalKey, out organizationId) || organizationId == Guid.Empty
                || Encoding.UTF8.GetByteCount(e.PayloadJson) > 4 * 1024 * 1024)
                throw new InvalidOperationException("Invalid payroll source or payload size.");
            // CreatedAtUtc is parsed for every status, so even a Saved snapshot needs an exact UTC
            // creation time; the paid and cancelled times are parsed only for their own status.
            var created = Utc(p.CreatedAtUtc);
            if ((p.Status == "Paid" && Utc(p.PaidAtUtc) < created)
                || (p.Status == "Cancelled" && Utc(p.CancelledAtUtc) < created))
                throw new InvalidOperationException("Payroll action precedes creation.");
            // Payment fields may appear only when Paid and cancellation fields only when
            // Cancelled, so a Saved snapshot carries neither set.
            if ((p.Status != "Paid" && (p.CashShiftId != null || p.CashRegisterId != null || !string.IsNullOrEmpty(p.PaidAtUtc) || !string.IsNullOrEmpty(p.AdjustmentReason)))
                || (p.Status != "Cancelled" && (p.CancelledBy != null || !string.IsNullOrEmpty(p.CancelledAtUtc) || !string.IsNullOrEmpty(p.CancelReason))))
                throw new InvalidOperationException("Payroll status contains incompatible action fields.");
            var serial = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 64 };
            // DeserializeObject gives JSON objects as string-keyed dictionaries and arrays as
            // object arrays, which is what Obj and Canonical expect.
            var snap = Obj(serial.DeserializeObject(p.SnapshotJson));
            var input = Obj(Get(snap, "Input"));
            var facts = Obj(Get(snap, "Facts"));
            // Amounts go through Minor, so a frozen Accrued of 1234.5 must equal AccruedMinor
            // 123450. Hours are compared as decimals, so "7.50" matches 7.5.
            if (Convert.ToInt64(Get(input, "EmployeeId"), CultureInfo.InvariantCulture) != p.EmployeeId
                || Convert.ToString(Get(snap, "Employee"), CultureInfo.InvariantCulture) != p.EmployeeName
                || Minor(Get(snap, "Accrued")) != p.AccruedMinor || Minor(Get(snap, "Payable")) != p.PayableMinor
                || Number(Get(facts, "Hours")) != Number(p.HoursDecimal) || Convert.ToInt32(Get(facts, "Days")) != p.Days
                || Convert.ToInt32(Get(facts, "Shifts")) != p.Shifts || Convert.ToInt32(Get(facts, "OpenShifts")) != p.OpenShifts
                || Convert.ToString(Get(snap, "Explanation")) != (p.Explanation ?? ""))
                throw new InvalidOperationException("Payroll facts differ from the immutable calculation.");
            if (string.IsNullOrWhiteSpace(p.RuleJson) || p.RuleJson.Length > 256 * 1024
                || Canonical(serial, Get(snap, "Rule")) != Canonical(serial, serial.DeserializeObject(p.RuleJson)))
                throw new InvalidOperationException("Payroll rule differs from the immutable calculation.");
            if (string.IsNullOrWhiteSpace(p.BreakdownJson) || p.BreakdownJson.Length > 256 * 1024)
                throw new InvalidOperationException("Payroll breakdown is missing.");
            var b = Obj(serial.DeserializeObject(p.BreakdownJson));
            // Computed components are checked against the snapshot's top level, and manual ones
            // (bonus, deduction, advance) against its Input object.
            foreach (var k in new[] { "Fixed", "Base", "Commission", "PlanBonus", "StepBonus" })
                if (Number(Get(b, k)) != Number(Get(snap, k))) throw new InvalidOperationException("Payroll breakdown mismatch: " + k);
            foreach (var k in new[] { "Bonus", "Deduction", "Advance" })
                if (Number(Get(b, k)) != Number(Get(input, k))) throw new InvalidOperationException("Payroll breakdown mismatch: " + k);
            if ((p.AdjustmentReason ?? "").Length > 4000 || (p.CancelReason ?? "").Length > 4000)
                throw new InvalidOperationException("Payroll reason is too long.");
        }
        private static DateTimeOffset Utc(string text)
        {
            DateTimeOffset value;
            // The "o" format with a zero offset is required: a time ending in Z or +00:00 passes,
            // +02:00 throws, and so does null or empty text.
            if (!DateTimeOffset.TryParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                || value.Offset != TimeSpan.Zero)
                throw new InvalidOperationException("Payroll action must have an exact UTC timestamp.");
            return value;
        }
        private static IDictionary<string, object> Obj(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            if (dictionary == null) throw new InvalidOperationException("Invalid frozen payroll structure.");
            return dictionary;
        }
        private static object Get(IDictionary<string, object> d, string key)
        {
            object value;
            if (!d.TryGetValue(key, out value)) throw new InvalidOperationException("Missing payroll field: " + key);
            return value;
        }
        private static decimal Number(object v) { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        private static long Minor(object v)
        {
            // Converts to hundredths and rejects any fraction that remains: 12.34 gives 1234,
            // while 12.345 gives 1234.5 and throws.
            var minor = Number(v) * 100m;
            if (minor != decimal.Truncate(minor)) throw new InvalidOperationException("Payroll amount has fractional minor units.");
            return (long)minor;
        }
        private static string Canonical(JavaScriptSerializer s, object v)
        {
            // Object keys are sorted ordinally, array order is kept, and scalars are serialized as
            // they are, so equal data always gives the same string.
            var d = v as IDictionary<string, object>;
            if (d != null)
                return "{" + string.Join(",", d.OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => s.Serialize(x.Key) + ":" + Canonical(s, x.Value))) + "}";
            var a = v as object[];
            if (a != null) return "[" + string.Join(",", a.Select(x => Canonical(s, x))) + "]";
            return s.Serialize(v);
        }
    }
}
