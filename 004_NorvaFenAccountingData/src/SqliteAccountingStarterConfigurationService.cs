/*
 * Seeds one organization with a retail starter setup inside a single SQLite transaction: a fixed
 * set of system accounts, role bindings to them, financial-statement lines and mappings, analytic
 * dimension types, approved posting-rule revisions, and a final audit row. Each Ensure helper
 * first looks for a matching row and reuses it, throws when a found row contradicts the wanted
 * definition, and inserts only when nothing is found, returning 1 or 0 so the caller can count
 * inserts. All helpers share the caller's connection and transaction, so any throw discards the
 * whole batch. After commit, the period repository opens the month of the accounting date and the
 * money directory supplies a cash account, each on its own connection.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Only ApplyRetailStarter is public; the helpers are static and take the open connection and
    /// transaction, except the cash lookup, which needs the instance's factory.
    /// </summary>
    public sealed class SqliteAccountingStarterConfigurationService
    {
        /// <summary>
        /// Opens the connection for the main transaction and, separately, the connection for the
        /// cash lookup that runs after commit.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteAccountingPeriodRepository _periods;
        private readonly SqliteMoneyDirectoryService _money;

        /// <summary>
        /// Throws on a null factory before the period and money services are built from it, so
        /// neither dependent ever holds a null factory.
        /// </summary>
        public SqliteAccountingStarterConfigurationService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            // The period and money services share this factory, so they reach the same database,
            // but each opens its own connection outside the starter transaction.
            _periods = new SqliteAccountingPeriodRepository(connections);
            _money = new SqliteMoneyDirectoryService(connections);
        }

        /// <summary>
        /// Returns counts of what this run inserted plus the cash account id; on a rerun against an
        /// already configured database the Ensure paths find existing rows and the counts come back
        /// as zero.
        /// </summary>
        public AccountingStarterConfigurationResult ApplyRetailStarter(
            long organizationId,
            DateTime accountingDateLocal,
            string? cashName,
            long? userId,
            DateTime utcNow)
        {
            // A non-positive id is rejected before any connection is opened.
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));
            // SpecifyKind drops the Kind and Date drops the time, so a value at 18:30 becomes
            // midnight of that day; this date is the effective-from for bindings, mappings and
            // revisions and selects the period to open.
            var accountingDate = DateTime.SpecifyKind(accountingDateLocal, DateTimeKind.Unspecified).Date;
            // Years 2000 through 2200 inclusive pass; anything else throws before the database is
            // touched.
            if (accountingDate.Year < 2000 || accountingDate.Year > 2200)
                throw new InvalidOperationException("Accounting date is outside the supported range.");

            var result = new AccountingStarterConfigurationResult { OrganizationId = organizationId };
            // Passed by ref into every EnsureAccount call and copied into the result only after
            // the commit succeeds.
            int created = 0;
            // If Commit is never reached, disposing the uncommitted transaction rolls back
            // everything written through it.
            using (var c = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Runs inside the transaction, so the active check and every later write see the
                // same database state.
                DemandOrganization(c, tx, organizationId);
                // Idempotent on reruns: existing system accounts and compatible revisions
                // are reused; conflicting definitions fail closed.
                var plan = new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    ["RetailCash"] = EnsureAccount(c, tx, "301", "Готівка в національній валюті", "Asset", "Debit", utcNow, ref created),
                    ["BankCurrent"] = EnsureAccount(c, tx, "311", "Поточні рахунки в національній валюті", "Asset", "Debit", utcNow, ref created),
                    ["AcquiringReceivable"] = EnsureAccount(c, tx, "333", "Грошові кошти в дорозі / еквайринг", "Asset", "Debit", utcNow, ref created),
                    ["RetailInventory"] = EnsureAccount(c, tx, "282", "Товари в торгівлі", "Asset", "Debit", utcNow, ref created),
                    ["CustomerReceivable"] = EnsureAccount(c, tx, "361", "Розрахунки з покупцями та замовниками", "Asset", "Debit", utcNow, ref created),
                    ["SupplierPayable"] = EnsureAccount(c, tx, "631", "Розрахунки з постачальниками та підрядниками", "Liability", "Credit", utcNow, ref created),
                    ["RetailRevenue"] = EnsureAccount(c, tx, "702", "Дохід від реалізації товарів", "Revenue", "Credit", utcNow, ref created),
                    ["CostOfGoodsSold"] = EnsureAccount(c, tx, "902", "Собівартість реалізованих товарів", "Expense", "Debit", utcNow, ref created),
                    ["OperatingExpense"] = EnsureAccount(c, tx, "92", "Адміністративні витрати", "Expense", "Debit", utcNow, ref created),
                    ["OpeningBalance"] = EnsureAccount(c, tx, "44", "Нерозподілений прибуток / непокритий збиток", "Equity", "Credit", utcNow, ref created),
                    ["SupplierPaymentClearing"] = EnsureAccount(c, tx, "685", "Інші поточні зобов'язання", "Liability", "Credit", utcNow, ref created),
                    ["AcquiringFeeExpense"] = EnsureAccount(c, tx, "949", "Інші витрати операційної діяльності", "Expense", "Debit", utcNow, ref created),
                    ["OtherIncome"] = EnsureAccount(c, tx, "719", "Інші доходи від операційної діяльності", "Revenue", "Credit", utcNow, ref created),
                    ["OtherExpense"] = EnsureAccount(c, tx, "949", "Інші витрати операційної діяльності", "Expense", "Debit", utcNow, ref created),
                    ["InventoryShortageExpense"] = EnsureAccount(c, tx, "947", "Нестачі і втрати від псування цінностей", "Expense", "Debit", utcNow, ref created),
                    ["InventorySurplusIncome"] = EnsureAccount(c, tx, "719", "Інші доходи від операційної діяльності", "Revenue", "Credit", utcNow, ref created)
                };
                // Codes 949 and 719 each appear twice in the plan; the second EnsureAccount call
                // finds the row the first one inserted in this transaction, so the 16 roles
                // resolve to 14 account ids and each code is counted once. Every role still gets
                // its own binding.
                foreach (var role in plan)
                    result.RoleBindingsCreated += EnsureRole(c, tx, organizationId, role.Key, role.Value, accountingDate, userId, utcNow);

                // The set lets each distinct account get its statement mapping once even when two
                // roles share it, since Add returns false for an id already seen.
                var mappedAccounts = new HashSet<long>();
                foreach (var role in plan)
                    if (mappedAccounts.Add(role.Value))
                        EnsureStarterStatementMapping(c, tx, organizationId, role.Value, accountingDate, userId, utcNow);

                // Dimension types are looked up by code alone; an existing type with a different
                // value kind makes EnsureDimension throw and the whole transaction roll back.
                result.DimensionTypesCreated += EnsureDimension(c, tx, "Product", "Товар", "Product");
                result.DimensionTypesCreated += EnsureDimension(c, tx, "Warehouse", "Склад", "Warehouse");
                result.DimensionTypesCreated += EnsureDimension(c, tx, "Counterparty", "Контрагент", "Counterparty");
                result.DimensionTypesCreated += EnsureDimension(c, tx, "CashAccount", "Каса", "CashAccount");
                result.DimensionTypesCreated += EnsureDimension(c, tx, "BankAccount", "Банківський рахунок", "BankAccount");

                // Each document type is paired with an exact handler key; an approved, currently
                // effective revision for that type with any other key, such as a different version
                // suffix, makes EnsureRule throw.
                result.PostingRulesCreated += EnsureRule(c, tx, "RetailSale", "RetailSaleV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "CustomerReturn", "CustomerReturnV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "GoodsReceipt", "GoodsReceiptV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "SupplierPayment", "SupplierPaymentV2", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "CustomerPayment", "CustomerPaymentV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "AcquiringSettlement", "AcquiringSettlementV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "OpeningBalance", "OpeningBalanceV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "ManualOperation", "ManualOperationV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "OtherIncome", "OtherIncomeV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "OtherExpense", "OtherExpenseV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "StockOpeningBalance", "StockOpeningBalanceV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "StocktakeShortage", "StocktakeShortageV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "StocktakeSurplus", "StocktakeSurplusV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "InventoryTransfer", "InventoryTransferV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "InventoryWriteOff", "InventoryWriteOffV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "BankTransfer", "BankTransferV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "CashTransfer", "CashTransferV1", accountingDate, userId, utcNow);
                result.PostingRulesCreated += EnsureRule(c, tx, "CashBankTransfer", "CashBankTransferV1", accountingDate, userId, utcNow);

                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Written in the same transaction, so the audit row exists only if the whole
                    // configuration commits.
                    cmd.CommandText = @"INSERT INTO accounting_audit_log(organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(@org,@user,'STARTER_CONFIGURATION','Organization',@id,@reason,@details,@now);";
                    cmd.Parameters.AddWithValue("@org", organizationId);
                    cmd.Parameters.AddWithValue("@user", (object?)userId ?? DBNull.Value);
                    // entity_id receives the organization id in its text form, while
                    // organization_id receives it as a number.
                    cmd.Parameters.AddWithValue("@id", organizationId.ToString());
                    cmd.Parameters.AddWithValue("@reason", "Початкове налаштування роздрібної бухгалтерії");
                    cmd.Parameters.AddWithValue("@details", "{\"profile\":\"Retail-UAH\"}");
                    // Round-trip ISO format; a utcNow whose Kind is Unspecified is treated as
                    // local time by ToUniversalTime, and the same conversion is used for every
                    // timestamp in this class.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    cmd.ExecuteNonQuery();
                }
                // Single commit point for accounts, bindings, mappings, dimensions, rules and the
                // audit row.
                tx.Commit();
            }
            // Set after commit, so the count matches what was actually persisted.
            result.AccountsCreated = created;

            // Runs after commit on its own connection; a failure here or in cash creation leaves
            // the committed configuration in place, and a rerun passes through the Ensure lookups
            // without re-inserting those rows.
            _periods.EnsureOpenPeriod(organizationId, accountingDate.Year, accountingDate.Month);
            result.PeriodOpen = true;
            // Reuses an existing active cash account rather than creating a second one on reruns.
            var cash = FindFirstActiveCash(organizationId);
            // A null or whitespace name falls back to the default name, otherwise the trimmed name
            // is used; the null-forgiving operator rests on IsNullOrWhiteSpace having excluded
            // null. The new cash account is created in UAH.
            if (cash.HasValue) result.CashAccountId = cash.Value;
            else result.CashAccountId = _money.CreateCash(new CashAccountDirectoryDraft { OrganizationId = organizationId, Name = string.IsNullOrWhiteSpace(cashName) ? "Основна каса" : cashName!.Trim(), CurrencyCode = "UAH" }, "Початкове налаштування каси", userId, utcNow);
            return result;
        }

        /// <summary>
        /// Returns the lowest-id active cash account of the organization, or null when it has none.
        /// </summary>
        private long? FindFirstActiveCash(long organizationId)
        {
            using (var c = _connections.Open())
            using (var cmd = c.CreateCommand())
            {
                // ORDER BY id with LIMIT 1 makes the choice deterministic when several active cash
                // accounts exist.
                cmd.CommandText = "SELECT id FROM cash_accounts WHERE organization_id=@org AND is_active=1 ORDER BY id LIMIT 1;";
                cmd.Parameters.AddWithValue("@org", organizationId);
                var v = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches; DBNull is also mapped to null.
                return v is null || v is DBNull ? (long?)null : Convert.ToInt64(v);
            }
        }

        /// <summary>
        /// Throws unless exactly one active organization has this id, which aborts the starter run
        /// before anything is written.
        /// </summary>
        private static void DemandOrganization(SqliteConnection c, SqliteTransaction tx, long organizationId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM organizations WHERE id=@id AND is_active=1;";
                cmd.Parameters.AddWithValue("@id", organizationId);
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 1) throw new InvalidOperationException("Organization not found or inactive.");
            }
        }

        /// <summary>
        /// Matches by code only, with no organization filter, so every organization reuses the same
        /// account row for a code. Returns the existing or new id and bumps created only on insert.
        /// </summary>
        private static long EnsureAccount(SqliteConnection c, SqliteTransaction tx, string code, string name, string type, string normal, DateTime utcNow, ref int created)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id,account_type,normal_balance FROM accounts WHERE code=@code LIMIT 1;";
                cmd.Parameters.AddWithValue("@code", code);
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        // Type and normal balance must both match; the name is not compared, so an
                        // existing account with a different name is reused as is.
                        if (r.GetString(1) != type || r.GetString(2) != normal)
                            throw new InvalidOperationException("Existing account " + code + " has an incompatible type/balance.");
                        return r.GetInt64(0);
                    }
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO accounts(stable_uid,code,name,account_type,normal_balance,is_system,allow_manual_posting,is_active,created_at_utc,updated_at_utc)
VALUES(@uid,@code,@name,@type,@normal,1,1,1,@now,@now);SELECT last_insert_rowid();";
                // Each inserted account gets a fresh GUID in upper-case D format as its stable
                // uid.
                cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@normal", normal);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                // Incremented before the insert runs; if the insert throws, the exception leaves
                // the transaction uncommitted and the count is never reported.
                created++;
                // last_insert_rowid in the same command returns the id of the row just inserted.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns 1 when a new open-ended binding is inserted, 0 when an active binding already
        /// points at the same account, and throws on any other existing state.
        /// </summary>
        private static int EnsureRole(SqliteConnection c, SqliteTransaction tx, long organizationId, string roleCode, long accountId, DateTime effectiveFrom, long? userId, DateTime utcNow)
        {
            AccountRoleCatalog.DemandKnown(roleCode);
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // A binding is active on the date when effective_from is on or before it and
                // effective_to is null or on or after it; the values are compared as yyyy-MM-dd
                // text.
                cmd.CommandText = @"SELECT id,account_id FROM account_role_bindings
WHERE organization_id=@org AND role_code=@role AND effective_from<=@date AND (effective_to IS NULL OR effective_to>=@date)
ORDER BY effective_from DESC,id DESC;";
                cmd.Parameters.AddWithValue("@org", organizationId);
                cmd.Parameters.AddWithValue("@role", roleCode);
                cmd.Parameters.AddWithValue("@date", effectiveFrom.ToString("yyyy-MM-dd"));
                long? existing; int count;
                existing = null; count = 0;
                // Counts every matching row but keeps the account of the first, which the ORDER BY
                // makes the newest.
                using (var r = cmd.ExecuteReader()) while (r.Read()) { count++; if (count == 1) existing = r.GetInt64(1); }
                // Two or more active bindings are treated as ambiguous; exactly one must point at
                // the planned account or the run fails.
                if (count > 1) throw new InvalidOperationException("Multiple active bindings already exist for role " + roleCode + ".");
                if (count == 1)
                {
                    if (existing!.Value != accountId) throw new InvalidOperationException("Role " + roleCode + " is already bound to another account.");
                    return 0;
                }
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The new binding has no end date, so it stays active for every later date until
                // closed elsewhere.
                cmd.CommandText = @"INSERT INTO account_role_bindings(organization_id,role_code,account_id,effective_from,effective_to,created_at_utc,created_by_user_id)
VALUES(@org,@role,@account,@from,NULL,@now,@user);";
                cmd.Parameters.AddWithValue("@org", organizationId);
                cmd.Parameters.AddWithValue("@role", roleCode);
                cmd.Parameters.AddWithValue("@account", accountId);
                cmd.Parameters.AddWithValue("@from", effectiveFrom.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                return 1;
            }
        }

        /// <summary>
        /// Returns 1 when a dimension type is inserted and 0 when one with this code already exists
        /// with the same value kind; the name is not compared.
        /// </summary>
        private static int EnsureDimension(SqliteConnection c, SqliteTransaction tx, string code, string name, string valueKind)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id,value_kind FROM analytic_dimension_types WHERE code=@code LIMIT 1;";
                cmd.Parameters.AddWithValue("@code", code);
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        if (r.GetString(1) != valueKind) throw new InvalidOperationException("Dimension kind mismatch for " + code + ".");
                        return 0;
                    }
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO analytic_dimension_types(code,name,value_kind,is_active) VALUES(@code,@name,@kind,1);";
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@kind", valueKind);
                cmd.ExecuteNonQuery();
                return 1;
            }
        }

        /// <summary>
        /// Ensures the account has exactly one effective mapping onto a line of the statement its
        /// type belongs to, creating an AUTO- line and a mapping when none exists.
        /// </summary>
        private static void EnsureStarterStatementMapping(SqliteConnection c, SqliteTransaction tx, long organizationId,
            long accountId, DateTime effectiveFrom, long? userId, DateTime utcNow)
        {
            string code, name, type, normal;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The account must still be active; an inactive account reused by EnsureAccount
                // makes this throw and rolls back the run.
                cmd.CommandText = "SELECT code,name,account_type,normal_balance FROM accounts WHERE id=@id AND is_active=1;";
                cmd.Parameters.AddWithValue("@id", accountId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("Starter statement account is missing.");
                    code = r.GetString(0); name = r.GetString(1); type = r.GetString(2); normal = r.GetString(3);
                }
            }
            // Asset, Liability and Equity go to BalanceSheet, Revenue and Expense to ProfitLoss;
            // any other type gets no mapping.
            var statement = type is "Asset" or "Liability" or "Equity" ? "BalanceSheet"
                : type is "Revenue" or "Expense" ? "ProfitLoss" : null;
            if (statement is null) return;

            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Counts mappings of this account on active lines of this organization's statement
                // that are effective on the date; date() lets stored values in other text forms
                // compare by calendar day.
                cmd.CommandText = @"SELECT COUNT(*)
FROM financial_statement_account_mappings m
JOIN financial_statement_lines l ON l.id=m.statement_line_id
WHERE l.organization_id=@organization
  AND l.statement_code=@statement
  AND l.is_active=1
  AND m.account_id=@account
  AND date(m.effective_from)<=date(@date)
  AND (m.effective_to IS NULL OR date(m.effective_to)>=date(@date));";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@statement", statement);
                cmd.Parameters.AddWithValue("@account", accountId);
                cmd.Parameters.AddWithValue("@date", effectiveFrom.ToString("yyyy-MM-dd"));
                long existing = Convert.ToInt64(cmd.ExecuteScalar());
                // Exactly one mapping means nothing to do, zero falls through to create one, and
                // more than one is rejected as ambiguous.
                if (existing == 1) return;
                if (existing > 1) throw new InvalidOperationException(
                    "Starter account has ambiguous financial-statement mappings: " + code + ".");
            }

            // For account code 361 the line code is AUTO-361.
            string lineCode = "AUTO-" + code;
            // The final branch yields Expenses, which is reached only for Expense because other
            // unknown types already returned.
            string section = type == "Asset" ? "Assets" : type == "Liability" ? "Liabilities"
                : type == "Equity" ? "Equity" : type == "Revenue" ? "Revenue" : "Expenses";
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR IGNORE skips the insert when a uniqueness constraint already blocks
                // it, and the lookup below then finds whichever line holds this line code.
                cmd.CommandText = @"INSERT OR IGNORE INTO financial_statement_lines(
stable_uid,organization_id,statement_code,line_code,name,section_code,normal_side,
sort_order,is_total,is_active,created_at_utc,created_by_user_id)
VALUES(@uid,@organization,@statement,@code,@name,@section,@side,@sort,0,1,@now,@user);";
                // For organization 5 and account 12 on the balance sheet the uid is
                // STARTER-FS-5-BalanceSheet-12, so reruns produce the same uid.
                cmd.Parameters.AddWithValue("@uid", "STARTER-FS-" + organizationId + "-" + statement + "-" + accountId);
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@statement", statement);
                cmd.Parameters.AddWithValue("@code", lineCode);
                cmd.Parameters.AddWithValue("@name", code + " — " + name);
                cmd.Parameters.AddWithValue("@section", section);
                cmd.Parameters.AddWithValue("@side", normal);
                // Account id 12 gives sort order 1012; checked covers the cast as well, so an id
                // beyond the int range throws OverflowException instead of wrapping.
                cmd.Parameters.AddWithValue("@sort", checked(1000 + (int)accountId));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            long lineId;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // LIMIT 2 is enough to tell one line from several; a line that exists only as
                // inactive is not found here and the method throws.
                cmd.CommandText = @"SELECT id FROM financial_statement_lines
WHERE organization_id=@organization AND statement_code=@statement AND line_code=@code AND is_active=1 LIMIT 2;";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@statement", statement);
                cmd.Parameters.AddWithValue("@code", lineCode);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("Starter financial-statement line was not created.");
                    lineId = r.GetInt64(0);
                    if (r.Read()) throw new InvalidOperationException("Starter financial-statement line is ambiguous.");
                }
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The mapping is open-ended with sign multiplier 1 and takes effect from the
                // accounting date.
                cmd.CommandText = @"INSERT INTO financial_statement_account_mappings(
statement_line_id,account_id,effective_from,effective_to,sign_multiplier,created_at_utc,created_by_user_id)
VALUES(@line,@account,@from,NULL,1,@now,@user);";
                cmd.Parameters.AddWithValue("@line", lineId);
                cmd.Parameters.AddWithValue("@account", accountId);
                cmd.Parameters.AddWithValue("@from", effectiveFrom.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns 1 when a new approved revision is added and 0 when the exact handler is already
        /// approved and effective for the document type.
        /// </summary>
        private static int EnsureRule(SqliteConnection c, SqliteTransaction tx, string documentType, string handlerKey, DateTime effectiveFrom, long? userId, DateTime utcNow)
        {
            // A GL revision is matched by document type. Exact handler reuse is safe; another
            // currently effective handler for the same document type is an operator conflict.
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // No organization filter: approved revisions of active rules effective on the date
                // are counted across the whole table.
                cmd.CommandText = @"SELECT r.handler_key FROM posting_rules p JOIN posting_rule_revisions r ON r.posting_rule_id=p.id
WHERE p.document_type=@type AND p.is_active=1 AND r.is_approved=1 AND r.effective_from<=@date AND (r.effective_to IS NULL OR r.effective_to>=@date);";
                cmd.Parameters.AddWithValue("@type", documentType);
                cmd.Parameters.AddWithValue("@date", effectiveFrom.ToString("yyyy-MM-dd"));
                string? existing = null; int count = 0;
                // Reads all rows to count them, keeping the handler key of the first.
                using (var r = cmd.ExecuteReader()) while (r.Read()) { count++; if (count == 1) existing = r.GetString(0); }
                if (count > 1) throw new InvalidOperationException("Multiple approved posting rules already exist for " + documentType + ".");
                if (count == 1)
                {
                    if (!string.Equals(existing, handlerKey, StringComparison.Ordinal)) throw new InvalidOperationException("Existing approved rule for " + documentType + " uses another handler.");
                    return 0;
                }
            }
            // RetailSale becomes NORVAFEN.RetailSale; this code is how a rule without an effective
            // revision is found again.
            var ruleCode = "NORVAFEN." + documentType;
            long rule;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id,document_type FROM posting_rules WHERE code=@code LIMIT 1;";
                cmd.Parameters.AddWithValue("@code", ruleCode);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // The same code already used for another document type is a collision and
                        // aborts the run.
                        if (!string.Equals(r.GetString(1), documentType, StringComparison.Ordinal)) throw new InvalidOperationException("Posting rule code collision for " + ruleCode + ".");
                        rule = r.GetInt64(0);
                    }
                    else rule = 0;
                }
            }
            // Zero marks "not found", which assumes rowids start above zero.
            if (rule == 0)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO posting_rules(code,name,document_type,is_active,created_at_utc)
VALUES(@code,@name,@type,1,@now);SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@code", ruleCode);
                    cmd.Parameters.AddWithValue("@name", "NorvaFen — " + documentType);
                    cmd.Parameters.AddWithValue("@type", documentType);
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    rule = Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            int revisionNo;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // With revisions 1 and 2 already present this yields 3; with none, COALESCE makes
                // it 1.
                cmd.CommandText = "SELECT COALESCE(MAX(revision_no),0)+1 FROM posting_rule_revisions WHERE posting_rule_id=@id;";
                cmd.Parameters.AddWithValue("@id", rule);
                revisionNo = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // Every starter revision carries an empty JSON object, and its hash is stored
            // alongside it.
            var config = "{}";
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The revision is inserted already approved, with the creating user and time also
                // recorded as approver and approval time.
                cmd.CommandText = @"INSERT INTO posting_rule_revisions(posting_rule_id,revision_no,handler_key,configuration_json,configuration_sha256,effective_from,effective_to,is_approved,approved_at_utc,approved_by_user_id,created_at_utc,created_by_user_id)
VALUES(@rule,@rev,@handler,@config,@sha,@from,NULL,1,@now,@user,@now,@user);";
                cmd.Parameters.AddWithValue("@rule", rule);
                cmd.Parameters.AddWithValue("@rev", revisionNo);
                cmd.Parameters.AddWithValue("@handler", handlerKey);
                cmd.Parameters.AddWithValue("@config", config);
                cmd.Parameters.AddWithValue("@sha", Sha256(config));
                cmd.Parameters.AddWithValue("@from", effectiveFrom.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                return 1;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and renders the 32-byte digest as 64 lower-case hex characters,
        /// two per byte via x2.
        /// </summary>
        private static string Sha256(string value) { using (var h = SHA256.Create()) { var b = h.ComputeHash(Encoding.UTF8.GetBytes(value)); var s = new StringBuilder(64); foreach (var x in b) s.Append(x.ToString("x2")); return s.ToString(); } }
    }
}
