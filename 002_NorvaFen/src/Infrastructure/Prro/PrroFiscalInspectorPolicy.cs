/*
 * Checks a frozen fiscal payload snapshot and its job status, collecting every finding as a
 * severity-tagged issue instead of throwing. A null snapshot gives a single PAYLOAD_MISSING error.
 * Otherwise the checks run in this order: hash, status, schema, item and payment totals, then
 * per-item and per-payment mappings, then the job state. The four public helpers set the severity
 * strings used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Contract-free inspector. It validates durable NorvaFen facts but never
    /// constructs DOCTYPE 0/1/2-10 or calls DPS sendChkV2.
    /// </summary>
    public static class PrroFiscalInspectorPolicy
    {
        /// <summary>
        /// For a non-null snapshot the hash step always adds exactly one issue, so the returned
        /// list is never empty.
        /// </summary>
        public static List<PrroFiscalInspectorIssue> Validate(PrroFiscalPayloadSnapshot snapshot, string recomputedSha256, string jobStatus)
        {
            List<PrroFiscalInspectorIssue> result = new List<PrroFiscalInspectorIssue>();
            if (snapshot == null)
            {
                result.Add(Error("PAYLOAD_MISSING", "Для durable fiscal job ще немає fiscal payload snapshot."));
                return result;
            }
            // Blank stored hash: HASH_MISSING. Otherwise the stored hash is compared with
            // recomputedSha256 without regard to case; a null recomputed value counts as a
            // mismatch.
            if (string.IsNullOrWhiteSpace(snapshot.CanonicalSha256)) result.Add(Error("HASH_MISSING", "Fiscal payload не має canonical SHA-256."));
            else if (!string.Equals(snapshot.CanonicalSha256, recomputedSha256, StringComparison.OrdinalIgnoreCase)) result.Add(Error("HASH_MISMATCH", "Canonical SHA-256 не збігається з повторно обчисленим hash. Автоматичне виконання заборонене."));
            else result.Add(Success("HASH_OK", "Canonical SHA-256 повторно обчислено без розбіжностей."));
            // A status other than Frozen is only a Warning, and an unverified schema is only Info;
            // neither is an Error.
            if (!string.Equals(snapshot.Status, "Frozen", StringComparison.Ordinal)) result.Add(Warning("PAYLOAD_NOT_FROZEN", "Payload має стан «" + (snapshot.Status ?? "?") + "». Для execution потрібен Frozen."));
            if (!string.Equals(snapshot.XmlSchemaStatus, "Verified", StringComparison.Ordinal)) result.Add(Info("XML_SCHEMA_UNVERIFIED", "Sale/Return XML schema ще не verified; preview не означає готовність до DPS execution."));
            // Line totals are summed and rounded away from zero, while the total uses the default
            // rounding. Example: lines summing to 10.005 round to 10.01; against a total of 10.00
            // the difference is 0.01, which is not over the tolerance, so no issue. With 10.02
            // against 10.00 the difference is 0.02, which is flagged.
            decimal itemsTotal = decimal.Round((snapshot.Items ?? new List<PrroFiscalPayloadItem>()).Sum(delegate(PrroFiscalPayloadItem x) { return x.LineTotal; }), 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(itemsTotal - decimal.Round(snapshot.TotalAmount, 2)) > 0.01m)
                result.Add(Error("ITEM_TOTAL_MISMATCH", "Сума рядків " + itemsTotal.ToString("N2") + " не збігається з total payload " + snapshot.TotalAmount.ToString("N2") + "."));
            // Same rounding and 0.01 tolerance for payments; a null payment list counts as a total
            // of 0.
            decimal paymentsTotal = decimal.Round((snapshot.Payments ?? new List<PrroFiscalPayloadPayment>()).Sum(delegate(PrroFiscalPayloadPayment x) { return x.Amount; }), 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(paymentsTotal - decimal.Round(snapshot.TotalAmount, 2)) > 0.01m)
                result.Add(Error("PAYMENT_TOTAL_MISMATCH", "Сума оплат " + paymentsTotal.ToString("N2") + " не збігається з total payload " + snapshot.TotalAmount.ToString("N2") + "."));
            // Checks on each line are independent, so one line can produce several errors.
            foreach (PrroFiscalPayloadItem item in snapshot.Items ?? new List<PrroFiscalPayloadItem>())
            {
                string label = "Рядок #" + item.Ordinal.ToString() + " «" + item.ProductName + "»: ";
                if (!item.ProtocolTaxMappingVerified) result.Add(Error("TAX_MAPPING_UNVERIFIED", label + "protocol tax mapping не verified."));
                if (item.RequiresUktzed && string.IsNullOrWhiteSpace(item.Uktzed)) result.Add(Error("UKTZED_MISSING", label + "потрібен УКТ ЗЕД."));
                if (item.RequiresProductBarcode && string.IsNullOrWhiteSpace(item.ProductBarcode)) result.Add(Error("BARCODE_MISSING", label + "потрібен штрихкод."));
                // Marked goods need a whole quantity equal to the mark count. Quantity 3 with 2
                // marks gives EXCISE_MARK_COUNT; quantity 2.5 gives only MARKED_FRACTIONAL_QTY,
                // and the count is not compared.
                if (item.RequiresExciseMark)
                {
                    int marks = item.ExciseMarks == null ? 0 : item.ExciseMarks.Count;
                    if (item.Quantity != decimal.Truncate(item.Quantity)) result.Add(Error("MARKED_FRACTIONAL_QTY", label + "поштучно маркований товар має дробову кількість."));
                    else if (marks != (int)decimal.Truncate(item.Quantity)) result.Add(Error("EXCISE_MARK_COUNT", label + "кількість марок " + marks.ToString() + " не дорівнює кількості товару " + item.Quantity.ToString("0.###") + "."));
                }
            }
            foreach (PrroFiscalPayloadPayment payment in snapshot.Payments ?? new List<PrroFiscalPayloadPayment>())
                if (!payment.ProtocolMappingVerified) result.Add(Error("PAYMENT_MAPPING_UNVERIFIED", "Оплата «" + (payment.PaymentType ?? "?") + "» не має verified protocol mapping."));
            // A job in Sending or NeedsReview gets an error whatever the payload holds.
            if (string.Equals(jobStatus, "Sending", StringComparison.Ordinal) || string.Equals(jobStatus, "NeedsReview", StringComparison.Ordinal))
                result.Add(Error("JOB_UNCERTAIN", "Fiscal job має стан «" + jobStatus + "». Повторна відправка без Recovery/reconcile заборонена."));
            return result;
        }

        public static PrroFiscalInspectorIssue Info(string code, string message) { return New("Info", code, message); }
        public static PrroFiscalInspectorIssue Warning(string code, string message) { return New("Warning", code, message); }
        public static PrroFiscalInspectorIssue Error(string code, string message) { return New("Error", code, message); }
        public static PrroFiscalInspectorIssue Success(string code, string message) { return New("Success", code, message); }
        /// <summary>
        /// Code and message are stored exactly as given.
        /// </summary>
        private static PrroFiscalInspectorIssue New(string severity, string code, string message) { return new PrroFiscalInspectorIssue { Severity = severity, Code = code, Message = message }; }
    }
}
