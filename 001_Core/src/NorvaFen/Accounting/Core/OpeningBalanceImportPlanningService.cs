/*
 * Turns an opening-balance import request into a validated plan of accounting document drafts,
 * plus a SHA-256 fingerprint of that plan. Prepare first checks the header. It then normalizes and
 * de-duplicates the financial and stock lines while summing their totals. Next it builds one
 * financial document per counterparty or general group and one stock document per warehouse. Only
 * after that does it compute the fingerprint, which reads those documents. A financial group that
 * does not net to zero gets a line on the supplied opening-balance account, and those amounts add
 * up in the plan's balancing totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Core
{
    public sealed class OpeningBalanceImportPlanningService
    {
        /// <summary>
        /// Throws InvalidOperationException at the first failing rule and returns no partial plan.
        /// The counterparty map turns upper-cased counterparty stable UIDs into ids and is read
        /// only for counterparty groups.
        /// </summary>
        public OpeningBalanceImportPlan Prepare(
            OpeningBalanceImportRequest request,
            long openingBalanceAccountId,
            IDictionary<string, long> counterpartyIdByStableUid)
        {
            if (request == null) throw new ArgumentNullException("request");
            // default(DateTime) means the caller left the date unset. Only the date part is kept
            // later, so any time of day is accepted here.
            if (request.OrganizationId <= 0 || request.AsOfDateLocal == default(DateTime)) throw new InvalidOperationException("Opening-balance organization/date is required.");
            // A null currency becomes empty and fails the next check. Surrounding spaces and
            // letter case are forgiven, so " uah" passes and is stored as UAH.
            string currency = (request.CurrencyCode ?? string.Empty).Trim().ToUpperInvariant();
            if (currency != "UAH") throw new InvalidOperationException("This opening-balance profile currently supports UAH only.");
            if (openingBalanceAccountId <= 0) throw new InvalidOperationException("OpeningBalance account role is not configured.");
            if (request.FinancialLines.Count == 0 && request.StockLines.Count == 0) throw new InvalidOperationException("At least one financial or stock opening-balance line is required.");

            var plan = new OpeningBalanceImportPlan
            {
                OrganizationId = request.OrganizationId,
                AsOfDateLocal = DateTime.SpecifyKind(request.AsOfDateLocal.Date, DateTimeKind.Unspecified),
                CurrencyCode = currency,
                Memo = (request.Memo ?? string.Empty).Trim()
            };
            // The duplicate key is account id, side, dimension type and upper-cased dimension UID.
            // For example, account 41 on the debit side without a dimension gives "41|Debit||".
            // The same account may appear once as Debit and once as Credit. UIDs that differ only
            // in case collide, but the type code is only trimmed, so its case still tells lines
            // apart.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in request.FinancialLines)
            {
                // Amounts are positive magnitudes. The direction comes only from Side, which must
                // equal Debit or Credit exactly after trimming, so the match is case-sensitive.
                if (raw == null || raw.AccountId <= 0 || raw.AmountMinor <= 0) throw new InvalidOperationException("Financial opening-balance line is incomplete.");
                string side = (raw.Side ?? string.Empty).Trim();
                if (side != "Debit" && side != "Credit") throw new InvalidOperationException("Financial opening-balance side must be Debit or Credit.");
                // The dimension type code and value UID must be both present or both blank. Blank
                // ones become null through TrimOrNull and UpperOrNull.
                if (string.IsNullOrWhiteSpace(raw.DimensionTypeCode) != string.IsNullOrWhiteSpace(raw.DimensionValueStableUid))
                    throw new InvalidOperationException("Financial opening-balance analytic dimension is incomplete.");
                var line = new OpeningBalanceFinancialInput
                {
                    AccountId = raw.AccountId,
                    AccountCodeSnapshot = (raw.AccountCodeSnapshot ?? string.Empty).Trim(),
                    AccountNameSnapshot = (raw.AccountNameSnapshot ?? string.Empty).Trim(),
                    Side = side,
                    AmountMinor = raw.AmountMinor,
                    DimensionTypeCode = TrimOrNull(raw.DimensionTypeCode),
                    DimensionValueStableUid = UpperOrNull(raw.DimensionValueStableUid),
                    DimensionValueNameSnapshot = TrimOrNull(raw.DimensionValueNameSnapshot)
                };
                string sourceKey = line.AccountId.ToString(CultureInfo.InvariantCulture) + "|" + line.Side + "|" + (line.DimensionTypeCode ?? string.Empty) + "|" + (line.DimensionValueStableUid ?? string.Empty);
                if (!seen.Add(sourceKey)) throw new InvalidOperationException("Duplicate financial opening-balance line: " + line.AccountCodeSnapshot + ".");
                plan.FinancialLines.Add(line);
                // checked makes an overflowing total throw OverflowException instead of wrapping,
                // as do the other checked sums below.
                if (side == "Debit") plan.EnteredDebitMinor = checked(plan.EnteredDebitMinor + line.AmountMinor);
                else plan.EnteredCreditMinor = checked(plan.EnteredCreditMinor + line.AmountMinor);
            }

            var stockSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in request.StockLines)
            {
                if (raw == null || string.IsNullOrWhiteSpace(raw.WarehouseStableUid) || string.IsNullOrWhiteSpace(raw.ProductStableUid) || raw.CostTotalMinor <= 0)
                    throw new InvalidOperationException("Stock opening-balance line is incomplete.");
                // The quantity goes to microunits and back through InventoryQuantityPolicy. The
                // stored QuantityDecimal, and so the fingerprint, therefore uses the policy's
                // formatted text rather than the caller's spelling.
                long micros = InventoryQuantityPolicy.ParsePositiveMicrounits(raw.QuantityDecimal);
                var line = new OpeningBalanceStockInput
                {
                    WarehouseStableUid = raw.WarehouseStableUid.Trim().ToUpperInvariant(),
                    WarehouseNameSnapshot = (raw.WarehouseNameSnapshot ?? raw.WarehouseStableUid).Trim(),
                    ProductStableUid = raw.ProductStableUid.Trim().ToUpperInvariant(),
                    ProductNameSnapshot = (raw.ProductNameSnapshot ?? raw.ProductStableUid).Trim(),
                    UnitCode = string.IsNullOrWhiteSpace(raw.UnitCode) ? "unit" : raw.UnitCode.Trim(),
                    QuantityDecimal = InventoryQuantityPolicy.FormatMicrounits(micros),
                    CostTotalMinor = raw.CostTotalMinor
                };
                // One line is allowed per warehouse and product after upper-casing, so UIDs that
                // differ only in case count as duplicates.
                if (!stockSeen.Add(line.WarehouseStableUid + "|" + line.ProductStableUid)) throw new InvalidOperationException("Duplicate product/warehouse stock opening-balance line.");
                plan.StockLines.Add(line);
                plan.InventoryTotalMinor = checked(plan.InventoryTotalMinor + line.CostTotalMinor);
            }

            // A null map is replaced by an empty one, and any counterparty group then fails
            // resolution with an exception. Financial documents are added before stock documents.
            BuildFinancialDocuments(plan, openingBalanceAccountId, counterpartyIdByStableUid ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
            BuildStockDocuments(plan);
            // Must run last because Fingerprint reads plan.Documents.
            plan.PlanSha256 = Fingerprint(plan);
            return plan;
        }

        private static void BuildFinancialDocuments(OpeningBalanceImportPlan plan, long openingAccount, IDictionary<string, long> counterparties)
        {
            // Only lines whose dimension type is exactly "Counterparty" (ordinal) split off per
            // counterparty UID. Every other line, with or without a dimension, lands in a single
            // GENERAL group. Ordinal ordering puts every "CP:" key before "GENERAL".
            var groups = plan.FinancialLines
                .GroupBy(line => line.DimensionTypeCode == "Counterparty" ? "CP:" + line.DimensionValueStableUid : "GENERAL", StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal);
            foreach (var group in groups)
            {
                // Running sums of this group's entered lines, used to size the balancing line.
                long debit = 0L;
                long credit = 0L;
                var document = new AccountingDocumentDraft
                {
                    OrganizationId = plan.OrganizationId,
                    DocumentType = "OpeningBalance",
                    DocumentDateLocal = plan.AsOfDateLocal,
                    AccountingDateLocal = plan.AsOfDateLocal,
                    CurrencyCode = plan.CurrencyCode,
                    SourceKind = "System",
                    TotalMinor = 0L
                };
                long? counterpartyId = null;
                if (group.Key.StartsWith("CP:", StringComparison.Ordinal))
                {
                    string stableUid = group.Key.Substring(3);
                    long id;
                    // The key is the upper-cased UID, so the caller's map must find it under its
                    // own comparer. A missing or non-positive id stops the whole plan.
                    if (!counterparties.TryGetValue(stableUid, out id) || id <= 0)
                        throw new InvalidOperationException("Counterparty identity cannot be resolved for opening balance: " + stableUid + ".");
                    counterpartyId = id;
                    document.CounterpartyId = id;
                }
                // Lines are emitted in account code, UID and side order, so the document's line
                // order does not depend on request order.
                foreach (var line in group.OrderBy(x => x.AccountCodeSnapshot, StringComparer.Ordinal).ThenBy(x => x.DimensionValueStableUid, StringComparer.Ordinal).ThenBy(x => x.Side, StringComparer.Ordinal))
                {
                    var direct = new AccountingDirectPostingLineDraft
                    {
                        AccountId = line.AccountId,
                        DebitMinor = line.Side == "Debit" ? line.AmountMinor : 0L,
                        CreditMinor = line.Side == "Credit" ? line.AmountMinor : 0L,
                        Memo = "Opening balance: " + line.AccountCodeSnapshot
                    };
                    // Non-counterparty dimensions on GENERAL lines are kept on the posting line
                    // too.
                    if (line.DimensionTypeCode != null) direct.Dimensions.Add(line.DimensionTypeCode, line.DimensionValueStableUid);
                    document.DirectLines.Add(direct);
                    debit = checked(debit + direct.DebitMinor);
                    credit = checked(credit + direct.CreditMinor);
                }
                // The opening account takes the difference on the lighter side. For example,
                // entered debits of 1500 and credits of 1000 give a 500 credit on it and add 500
                // to BalancingCreditMinor. A group that already balances gets no extra line.
                if (debit < credit)
                {
                    long amount = credit - debit;
                    document.DirectLines.Add(new AccountingDirectPostingLineDraft { AccountId = openingAccount, DebitMinor = amount, Memo = "Opening balance automatic balancing line" });
                    plan.BalancingDebitMinor = checked(plan.BalancingDebitMinor + amount);
                }
                else if (credit < debit)
                {
                    long amount = debit - credit;
                    document.DirectLines.Add(new AccountingDirectPostingLineDraft { AccountId = openingAccount, CreditMinor = amount, Memo = "Opening balance automatic balancing line" });
                    plan.BalancingCreditMinor = checked(plan.BalancingCreditMinor + amount);
                }
                // A single entered line always leaves a difference, so it always gains a balancing
                // line. This guard rejects any group still holding fewer than two lines.
                if (document.DirectLines.Count < 2) throw new InvalidOperationException("Opening-balance group cannot produce a balanced document.");
                AccountingDocumentPolicy.DemandValidDraft(document);
                // The direct lines are projected to journal lines in the plan currency, so the
                // balance rule for journal entries runs before the draft is accepted.
                AccountingInvariantPolicy.DemandBalanced(document.DirectLines.Select(x => new JournalEntryLineDraft
                {
                    AccountId = x.AccountId,
                    DebitMinor = x.DebitMinor,
                    CreditMinor = x.CreditMinor,
                    CurrencyCode = plan.CurrencyCode
                }).ToList());
                plan.Documents.Add(new OpeningBalancePlannedDocument
                {
                    Role = counterpartyId.HasValue ? "Counterparty" : "General",
                    GroupKey = group.Key,
                    DisplayName = counterpartyId.HasValue ? "Контрагент: " + group.First().DimensionValueNameSnapshot : "Загальні фінансові залишки",
                    CounterpartyId = counterpartyId,
                    Draft = document
                });
            }
        }

        private static void BuildStockDocuments(OpeningBalanceImportPlan plan)
        {
            // One stock document per warehouse, with warehouses and their products both in ordinal
            // UID order.
            foreach (var group in plan.StockLines.GroupBy(x => x.WarehouseStableUid, StringComparer.Ordinal).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                var lines = group.OrderBy(x => x.ProductStableUid, StringComparer.Ordinal).Select(x => new StockOpeningBalanceLineInput
                {
                    ProductStableUid = x.ProductStableUid,
                    ProductName = x.ProductNameSnapshot,
                    UnitCode = x.UnitCode,
                    QuantityDecimal = x.QuantityDecimal,
                    CostTotalMinor = x.CostTotalMinor
                }).ToList();
                // Building the stock draft is delegated. Its SourceKind is then overwritten to
                // System, the same value the financial drafts carry.
                var prepared = new StockOpeningBalancePreparationService()
                    .Prepare(plan.OrganizationId, group.Key, plan.AsOfDateLocal, lines, "Opening balance stock group");
                prepared.SourceKind = "System";
                plan.Documents.Add(new OpeningBalancePlannedDocument
                {
                    Role = "Stock",
                    GroupKey = "WH:" + group.Key,
                    DisplayName = "Склад: " + group.First().WarehouseNameSnapshot,
                    WarehouseStableUid = group.Key,
                    Draft = prepared
                });
            }
        }

        /// <summary>
        /// Builds a canonical text from the header, the lines and the documents, sorting each list
        /// so request order does not matter. It returns the SHA-256 of that text's UTF-8 bytes as
        /// 64 lowercase hex characters. The leading tag and "1" head the layout, and any change to
        /// what is appended, or to its order, changes every fingerprint.
        /// </summary>
        public static string Fingerprint(OpeningBalanceImportPlan plan)
        {
            var material = new StringBuilder();
            material.Append("OPENING-BALANCE-PLAN|1|")
                .Append(plan.OrganizationId.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(plan.AsOfDateLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('|')
                .Append(plan.CurrencyCode).Append('|').Append(plan.Memo ?? string.Empty);
            // Financial lines sort here by numeric account id, not by account code as in the
            // documents. Name snapshots are included, so renaming an account or dimension value
            // changes the hash.
            foreach (var line in plan.FinancialLines.OrderBy(x => x.AccountId).ThenBy(x => x.DimensionTypeCode, StringComparer.Ordinal).ThenBy(x => x.DimensionValueStableUid, StringComparer.Ordinal).ThenBy(x => x.Side, StringComparer.Ordinal))
                material.Append("|F:").Append(line.AccountId.ToString(CultureInfo.InvariantCulture)).Append(':').Append(line.AccountCodeSnapshot).Append(':').Append(line.Side).Append(':')
                    .Append(line.AmountMinor.ToString(CultureInfo.InvariantCulture)).Append(':').Append(line.DimensionTypeCode ?? string.Empty).Append(':')
                    .Append(line.DimensionValueStableUid ?? string.Empty).Append(':').Append(line.DimensionValueNameSnapshot ?? string.Empty);
            foreach (var line in plan.StockLines.OrderBy(x => x.WarehouseStableUid, StringComparer.Ordinal).ThenBy(x => x.ProductStableUid, StringComparer.Ordinal))
                material.Append("|S:").Append(line.WarehouseStableUid).Append(':').Append(line.WarehouseNameSnapshot).Append(':').Append(line.ProductStableUid).Append(':')
                    .Append(line.ProductNameSnapshot).Append(':').Append(line.UnitCode).Append(':').Append(line.QuantityDecimal).Append(':')
                    .Append(line.CostTotalMinor.ToString(CultureInfo.InvariantCulture));
            // Documents add only role, group key, type and counterparty id. Their amounts reach
            // the hash through the line sections above.
            foreach (var document in plan.Documents.OrderBy(x => x.Role, StringComparer.Ordinal).ThenBy(x => x.GroupKey, StringComparer.Ordinal))
                material.Append("|D:").Append(document.Role).Append(':').Append(document.GroupKey).Append(':').Append(document.Draft.DocumentType).Append(':')
                    .Append(document.CounterpartyId.HasValue ? document.CounterpartyId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material.ToString()));
                var result = new StringBuilder(hash.Length * 2);
                // "x2" writes two lowercase hex digits per byte, so 10 becomes "0a".
                foreach (byte value in hash) result.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return result.ToString();
            }
        }

        /// <summary>
        /// Null and whitespace-only both become null, so blank dimension fields never reach keys or
        /// dimensions as empty strings.
        /// </summary>
        private static string TrimOrNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string UpperOrNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        }
    }
}
