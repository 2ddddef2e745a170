/*
 * Reduces an accounting document draft to a lowercase hex SHA-256 string, so two drafts with the
 * same content give the same 64-character value. Compute first requires the draft to pass
 * DemandValidDraft. It then writes header fields, lines, payments, components and direct lines
 * into one text buffer through Append, in a fixed order. Each field is written as length-prefixed
 * name and value, so no value can imitate a field boundary. Lines, payments and direct lines are
 * keyed by index, so reordering them changes the hash. Components and dimension entries are sorted
 * ordinally, so their input order does not matter.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// Стабильный fingerprint проекции.
    /// </summary>
    public static class AccountingDocumentDraftFingerprint
    {
        public static string Compute(NorvaFen.Accounting.Core.AccountingDocumentDraft draft)
        {
            // Validation runs before any hashing, so an invalid draft never produces a
            // fingerprint.
            if (draft == null) throw new ArgumentNullException("draft");
            NorvaFen.Accounting.Core.AccountingDocumentPolicy.DemandValidDraft(draft);
            var b = new StringBuilder();
            Append(b, "OrganizationId", draft.OrganizationId.ToString(CultureInfo.InvariantCulture));
            Append(b, "DocumentType", draft.DocumentType);
            // Dates go through NormalizeLocal, so only the wall-clock value to the millisecond
            // counts. DateTimeKind and finer ticks are ignored.
            Append(b, "DocumentDateLocal", NormalizeLocal(draft.DocumentDateLocal));
            Append(b, "AccountingDateLocal", NormalizeLocal(draft.AccountingDateLocal));
            Append(b, "CurrencyCode", draft.CurrencyCode);
            Append(b, "TotalMinor", draft.TotalMinor.ToString(CultureInfo.InvariantCulture));
            // An absent optional id writes an empty value, which the length prefix records as 0. A
            // missing id and a present id therefore always give different text.
            Append(b, "CounterpartyId", draft.CounterpartyId.HasValue ? draft.CounterpartyId.Value.ToString(CultureInfo.InvariantCulture) : "");
            Append(b, "ContractId", draft.ContractId.HasValue ? draft.ContractId.Value.ToString(CultureInfo.InvariantCulture) : "");
            Append(b, "SourceKind", draft.SourceKind);
            Append(b, "WarehouseDimension", draft.WarehouseDimensionStableUid);
            Append(b, "Memo", draft.Memo);
            // Field names carry the position, for example "L0.Quantity". Swapping two lines
            // changes the text and the hash.
            for (int i = 0; i < draft.Lines.Count; i++)
            {
                var l = draft.Lines[i];
                Append(b, "L" + i + ".ExternalProductKey", l.ExternalProductKey);
                Append(b, "L" + i + ".ProductName", l.ProductNameSnapshot);
                Append(b, "L" + i + ".Unit", l.UnitCodeSnapshot);
                // Quantity is hashed as its text, so "1" and "1.000" give different fingerprints.
                Append(b, "L" + i + ".Quantity", l.QuantityDecimal);
                Append(b, "L" + i + ".UnitPriceMinor", l.UnitPriceMinor.HasValue ? l.UnitPriceMinor.Value.ToString(CultureInfo.InvariantCulture) : "");
                Append(b, "L" + i + ".LineTotalMinor", l.LineTotalMinor.ToString(CultureInfo.InvariantCulture));
                Append(b, "L" + i + ".CostTotalMinor", l.CostTotalMinor.HasValue ? l.CostTotalMinor.Value.ToString(CultureInfo.InvariantCulture) : "");
                Append(b, "L" + i + ".Memo", l.Memo);
            }
            for (int i = 0; i < draft.Payments.Count; i++)
            {
                var p = draft.Payments[i];
                Append(b, "P" + i + ".Type", p.PaymentType);
                Append(b, "P" + i + ".AmountMinor", p.AmountMinor.ToString(CultureInfo.InvariantCulture));
                Append(b, "P" + i + ".DimensionType", p.DimensionTypeCode);
                Append(b, "P" + i + ".DimensionValue", p.DimensionValueStableUid);
                Append(b, "P" + i + ".Memo", p.Memo);
            }
            // Components are ordered by ComponentCode, so any input order gives the same text. Two
            // components with the same code would both be appended under the same names.
            foreach (var c in draft.Components.OrderBy(x => x.ComponentCode, StringComparer.Ordinal))
            {
                Append(b, "C." + c.ComponentCode + ".AmountMinor", c.AmountMinor.ToString(CultureInfo.InvariantCulture));
                Append(b, "C." + c.ComponentCode + ".DimensionType", c.DimensionTypeCode);
                Append(b, "C." + c.ComponentCode + ".DimensionValue", c.DimensionValueStableUid);
                Append(b, "C." + c.ComponentCode + ".Memo", c.Memo);
            }
            for (int i = 0; i < draft.DirectLines.Count; i++)
            {
                var d = draft.DirectLines[i];
                Append(b, "D" + i + ".AccountId", d.AccountId.ToString(CultureInfo.InvariantCulture));
                Append(b, "D" + i + ".DebitMinor", d.DebitMinor.ToString(CultureInfo.InvariantCulture));
                Append(b, "D" + i + ".CreditMinor", d.CreditMinor.ToString(CultureInfo.InvariantCulture));
                Append(b, "D" + i + ".Memo", d.Memo);
                // Dimension entries are sorted by key so that the dictionary's enumeration order
                // cannot change the hash.
                foreach (var kv in d.Dimensions.OrderBy(x => x.Key, StringComparer.Ordinal))
                    Append(b, "D" + i + ".Dimension." + kv.Key, kv.Value);
            }
            // UTF-8 encoding means name and value lengths count UTF-16 characters, while the hash
            // covers the encoded bytes. Both are deterministic for the same strings.
            byte[] bytes = Encoding.UTF8.GetBytes(b.ToString());
            try
            {
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(bytes);
                    try
                    {
                        var sb = new StringBuilder(hash.Length * 2);
                        // Each byte becomes two lowercase hex digits, giving 64 characters for the
                        // 32-byte digest.
                        foreach (var x in hash) sb.Append(x.ToString("x2"));
                        return sb.ToString();
                    }
                    finally { Array.Clear(hash, 0, hash.Length); }
                }
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Writes one record as length:name=length:value followed by a newline. For example, name
        /// "Memo" with value "ab" gives "4:Memo=2:ab". A null value is written the same way as an
        /// empty one, as "0:".
        /// </summary>
        static void Append(StringBuilder b, string name, string value)
        {
            string item = value ?? string.Empty;
            b.Append(name.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(name).Append('=')
                .Append(item.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                .Append(item).Append('\n');
        }

        static string NormalizeLocal(DateTime value)
        {
            // The default DateTime means unset and becomes an empty value instead of the minimum
            // date text.
            if (value == default(DateTime)) return string.Empty;
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
