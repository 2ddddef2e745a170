/*
 * Builds a deterministic SHA-256 fingerprint of a fiscal payload snapshot and checks that snapshot
 * for problems that stop fiscalization. BuildCanonicalSha256 flattens the header, each item with
 * its marks and each payment into strings, length-prefixes and joins them, and hashes the UTF-8
 * bytes; the lowercase 64-character result is the form PrroFiscalChainPolicy.IsSha256 accepts.
 * Validate collects every issue it finds rather than stopping at the first, with Error severity
 * for blocking ones and a Warning for an unverified XML schema. The Normalize helpers map free
 * text onto fixed spellings that other checks compare exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Pure policy for immutable PRRO fiscal payloads. It is intentionally independent
    /// from WPF/database classes so it can be covered by isolated policy tests.
    /// </summary>
    public static class PrroFiscalDocumentPolicy
    {
        public const string ProtocolRevision = "SZZD_RRO_2.1.7";
        public const string FrozenStatus = "Frozen";

        /// <summary>
        /// Case-insensitive match onto the canonical spelling: "includedinprice" gives
        /// "IncludedInPrice", while null, empty or any unknown value gives "None".
        /// </summary>
        public static string NormalizeTaxMode(string value)
        {
            if (string.Equals(value, "IncludedInPrice", StringComparison.OrdinalIgnoreCase))
                return "IncludedInPrice";
            if (string.Equals(value, "External", StringComparison.OrdinalIgnoreCase))
                return "External";
            return "None";
        }

        /// <summary>
        /// Same mapping rule as NormalizeTaxMode; the exact "RequiredPerUnit" it returns is what
        /// Validate's ordinal comparison looks for.
        /// </summary>
        public static string NormalizeMarkingMode(string value)
        {
            if (string.Equals(value, "Optional", StringComparison.OrdinalIgnoreCase))
                return "Optional";
            if (string.Equals(value, "RequiredPerUnit", StringComparison.OrdinalIgnoreCase))
                return "RequiredPerUnit";
            return "None";
        }

        /// <summary>
        /// True for 1, 3 or 3.000; false for 2.5, zero and any negative value, so a marked line
        /// with quantity 0 fails the whole-quantity check.
        /// </summary>
        public static bool IsWholeQuantity(decimal quantity)
        {
            return quantity > 0m && decimal.Truncate(quantity) == quantity;
        }

        /// <summary>
        /// Deterministic payload hash for immutable protocol snapshot.
        /// </summary>
        public static string BuildCanonicalSha256(PrroFiscalPayloadSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            // The fixed leading tag sets this hash apart from other hash inputs; a null
            // ProtocolRevision falls back to the constant, so null and the current revision hash
            // the same.
            var parts = new List<string>
            {
                "norvafen-prro-fiscal-payload-v1",
                snapshot.OperationType,
                snapshot.SourceDocumentId.ToString(CultureInfo.InvariantCulture),
                snapshot.FiscalLegId.ToString(CultureInfo.InvariantCulture),
                snapshot.FiscalProfileId.ToString(CultureInfo.InvariantCulture),
                snapshot.LegalEntityId.ToString(CultureInfo.InvariantCulture),
                snapshot.FiscalNumber ?? string.Empty,
                Money(snapshot.TotalAmount),
                snapshot.ProtocolRevision ?? ProtocolRevision
            };

            // Items, marks and payments are sorted before hashing, so the same content in a
            // different list order gives the same hash; Items and Payments must not be null, since
            // OrderBy throws on a null source.
            foreach (var item in snapshot.Items.OrderBy(x => x.Ordinal))
            {
                parts.Add("item");
                parts.Add(item.Ordinal.ToString(CultureInfo.InvariantCulture));
                parts.Add(item.SourceLineId.ToString(CultureInfo.InvariantCulture));
                parts.Add(item.OriginalSaleLineId.ToString(CultureInfo.InvariantCulture));
                parts.Add(item.ProductId.ToString(CultureInfo.InvariantCulture));
                parts.Add(item.ProductName ?? string.Empty);
                parts.Add(item.ProductBarcode ?? string.Empty);
                parts.Add(item.UnitName ?? string.Empty);
                parts.Add(Number(item.Quantity));
                parts.Add(Number(item.UnitPrice));
                parts.Add(Number(item.DiscountAmount));
                parts.Add(Number(item.LineTotal));
                parts.Add(item.TaxGroupCode ?? string.Empty);
                parts.Add(Rate(item.VatRate));
                parts.Add(item.VatMode ?? string.Empty);
                parts.Add(Rate(item.ExciseRate));
                parts.Add(item.ExciseMode ?? string.Empty);
                parts.Add(item.ProtocolGroupCode ?? string.Empty);
                parts.Add(item.ProtocolTaxMappingVerified ? "1" : "0");
                parts.Add(item.Uktzed ?? string.Empty);
                parts.Add(item.RequiresUktzed ? "1" : "0");
                parts.Add(item.RequiresProductBarcode ? "1" : "0");
                parts.Add(item.RequiresExciseMark ? "1" : "0");
                parts.Add(item.MarkingMode ?? string.Empty);
                // A null mark list counts as empty, and marks are sorted ordinally so the order
                // they were captured in does not matter.
                foreach (var mark in (item.ExciseMarks ?? new List<string>()).OrderBy(x => x, StringComparer.Ordinal))
                {
                    parts.Add("mark");
                    parts.Add(mark ?? string.Empty);
                }
            }

            foreach (var payment in snapshot.Payments.OrderBy(x => x.Ordinal))
            {
                parts.Add("payment");
                parts.Add(payment.Ordinal.ToString(CultureInfo.InvariantCulture));
                parts.Add(payment.PaymentType ?? string.Empty);
                parts.Add(Money(payment.Amount));
                parts.Add(payment.ProtocolCode ?? string.Empty);
                parts.Add(payment.ProtocolName ?? string.Empty);
                parts.Add(payment.ProtocolMappingVerified ? "1" : "0");
            }

            using (var sha = SHA256.Create())
            {
                // Each part becomes its length, a colon and its text, which keeps boundaries
                // unambiguous: parts "a","bc" give "1:a2:bc" while "ab","c" give "2:ab1:c", so the
                // two hashes differ.
                var payload = string.Join(string.Empty, parts.Select(LengthPrefix));
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                byte[] hash = sha.ComputeHash(bytes);
                // BitConverter gives uppercase byte pairs joined by dashes; removing dashes and
                // lowering yields 64 lowercase hex characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public static List<PrroFiscalPreparationIssue> Validate(
            PrroFiscalPayloadSnapshot snapshot,
            IDictionary<long, PrroFiscalTaxGroup> groups)
        {
            var issues = new List<PrroFiscalPreparationIssue>();
            // A null snapshot returns a single error at once because every later check reads its
            // fields.
            if (snapshot == null)
            {
                issues.Add(Error("PAYLOAD_NULL", "Fiscal payload відсутній."));
                return issues;
            }

            if (snapshot.Items == null || snapshot.Items.Count == 0)
                issues.Add(Error("ITEMS_EMPTY", "У фіскальній частині немає позицій."));

            if (snapshot.Payments == null || snapshot.Payments.Count == 0)
                issues.Add(Error("PAYMENTS_EMPTY", "У фіскальній частині немає оплат."));

            if (string.IsNullOrWhiteSpace(snapshot.FiscalNumber))
                issues.Add(Error("FISCAL_NUMBER_EMPTY", "Не зафіксовано фіскальний номер ПРРО."));

            // Totals are compared after rounding each side to two decimals: items summing to
            // 100.004 pass against a total of 100.00, while 100.01 fails. A null list counts as 0,
            // so it mismatches any non-zero total.
            decimal itemTotal = snapshot.Items == null ? 0m : decimal.Round(snapshot.Items.Sum(x => x.LineTotal), 2);
            decimal paymentTotal = snapshot.Payments == null ? 0m : decimal.Round(snapshot.Payments.Sum(x => x.Amount), 2);
            decimal totalAmount = decimal.Round(snapshot.TotalAmount, 2);
            if (itemTotal != totalAmount)
                issues.Add(Error("ITEM_TOTAL_MISMATCH", "Сума позицій не збігається із сумою fiscal leg."));
            if (paymentTotal != totalAmount)
                issues.Add(Error("PAYMENT_TOTAL_MISMATCH", "Сума оплат не збігається із сумою fiscal leg."));

            foreach (var item in snapshot.Items ?? new List<PrroFiscalPayloadItem>())
            {
                // Without a tax group the item's other checks are skipped by continue, so that
                // line reports only this error even if it also lacks UKTZED or marks.
                if (string.IsNullOrWhiteSpace(item.TaxGroupCode))
                {
                    issues.Add(Error("TAX_GROUP_MISSING", $"Для товару «{item.ProductName}» не налаштована податкова група.", item.SourceLineId));
                    continue;
                }

                if (!item.ProtocolTaxMappingVerified)
                {
                    issues.Add(Error("TAX_PROTOCOL_UNVERIFIED", $"Податкова група «{item.TaxGroupCode}» не має підтвердженого protocol mapping.", item.SourceLineId));
                }

                if (item.RequiresUktzed && string.IsNullOrWhiteSpace(item.Uktzed))
                {
                    issues.Add(Error("UKTZED_REQUIRED", $"Для товару «{item.ProductName}» обов'язковий УКТ ЗЕД.", item.SourceLineId));
                }

                if (item.RequiresProductBarcode && string.IsNullOrWhiteSpace(item.ProductBarcode))
                {
                    issues.Add(Error("PRODUCT_BARCODE_REQUIRED", $"Для товару «{item.ProductName}» обов'язковий штрихкод товару.", item.SourceLineId));
                }

                // Either the excise flag or a per-unit marking mode makes marks mandatory. The
                // quantity must be whole first, and only then is the mark count compared: quantity
                // 3 with 2 stored marks reports EXCISE_MARK_COUNT, while 2.5 reports only
                // MARKED_QTY_NOT_WHOLE.
                if (item.RequiresExciseMark || string.Equals(item.MarkingMode, "RequiredPerUnit", StringComparison.Ordinal))
                {
                    if (!IsWholeQuantity(item.Quantity))
                    {
                        issues.Add(Error("MARKED_QTY_NOT_WHOLE", $"Для поштучно маркованого товару «{item.ProductName}» кількість повинна бути цілою.", item.SourceLineId));
                    }
                    else if ((item.ExciseMarks?.Count ?? 0) != (int)item.Quantity)
                    {
                        issues.Add(Error("EXCISE_MARK_COUNT", $"Для товару «{item.ProductName}» потрібно {(int)item.Quantity} акцизних марок, збережено {item.ExciseMarks?.Count ?? 0}.", item.SourceLineId));
                    }
                }
            }

            foreach (var payment in snapshot.Payments ?? new List<PrroFiscalPayloadPayment>())
            {
                // A payment fails when its protocol code is blank or its mapping flag is false;
                // either one alone is enough.
                if (string.IsNullOrWhiteSpace(payment.ProtocolCode) || !payment.ProtocolMappingVerified)
                {
                    issues.Add(Error("PAYMENT_PROTOCOL_UNVERIFIED", $"Тип оплати «{payment.PaymentType ?? "?"}» не має підтвердженого protocol mapping."));
                }
            }

            // Anything other than exactly "Verified" adds a Warning rather than an Error, so it is
            // not counted among Error-severity issues.
            if (!string.Equals(snapshot.XmlSchemaStatus, "Verified", StringComparison.Ordinal))
            {
                issues.Add(new PrroFiscalPreparationIssue
                {
                    Severity = "Warning",
                    Code = "XML_SCHEMA_UNVERIFIED",
                    Message = "SZZD RRO 2.1.7 XML emitter ще не верифікований. Payload можна готувати, але відправка заборонена."
                });
            }

            return issues;
        }

        /// <summary>
        /// Public so callers can build issues in the same Error shape; sourceLineId links the issue
        /// to a line when given.
        /// </summary>
        public static PrroFiscalPreparationIssue Error(string code, string message, long? sourceLineId = null)
        {
            return new PrroFiscalPreparationIssue
            {
                Severity = "Error",
                Code = code,
                Message = message,
                SourceLineId = sourceLineId
            };
        }

        private static string LengthPrefix(string value)
        {
            value = value ?? string.Empty;
            return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value;
        }

        /// <summary>
        /// Rounds to two places with decimal.Round's default to-even rule, so 12.345 gives "12.34"
        /// and 12.355 gives "12.36", always with two decimals and a dot.
        /// </summary>
        private static string Money(decimal value)
        {
            return decimal.Round(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prints every significant digit without trailing zeros: 1.500 gives "1.5" and 2 gives
        /// "2", so a difference in scale alone does not change the hash.
        /// </summary>
        private static string Number(decimal value)
        {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to six decimals, e.g. 20 gives "20"; a null rate becomes empty, which still hashes
        /// differently from "0".
        /// </summary>
        private static string Rate(decimal? value)
        {
            return value.HasValue
                ? value.Value.ToString("0.######", CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }
}
