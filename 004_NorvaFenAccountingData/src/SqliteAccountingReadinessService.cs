/*
 * Builds a read-only readiness report saying whether one organization can post each kind of
 * accounting flow on a given local date, and a separate snapshot of recovery blockers. Assess
 * opens one connection, runs a series of check queries that each add an item to the report and,
 * for most checks, set a named pass flag. It then combines those flags into per-flow capability
 * booleans. The private helpers share no state except the report and flag dictionary passed in.
 * The recovery service simply runs fixed count queries over one connection.
 */
using System; using System.Collections.Generic; using System.Data.Common; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
    /// <summary>Read-only accounting readiness for NorvaFen flows and honest operational state.</summary>
    public sealed class SqliteAccountingReadinessService
    {
        /// <summary>
        /// Opened once per Assess call; the service holds no connection between calls.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingReadinessService(IAccountingConnectionFactory connections) { _connections = connections ?? throw new ArgumentNullException("connections"); }
        public AccountingReadinessReport Assess(AccountingReadinessRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Rejects a zero or negative organization id and an unset date before any database
            // work, so every later query has a usable key and period.
            if (request.OrganizationId <= 0 || request.AccountingDateLocal == default(DateTime)) throw new InvalidOperationException("Accounting readiness identity/date is invalid.");
            // Only relabels the kind, with no time-zone shift. The queries use just the year,
            // month and day parts, so a time component never moves the result to another day.
            DateTime d = DateTime.SpecifyKind(request.AccountingDateLocal, DateTimeKind.Unspecified);
            var r = new AccountingReadinessReport { OrganizationId = request.OrganizationId, AccountingDateLocal = d };
            // Keys are matched exactly, case included. The names written by the checks must equal
            // the names listed in the capability arrays below.
            var flags = new Dictionary<string, bool>(StringComparer.Ordinal);
            // All checks run on this single connection. It is disposed before the capability flags
            // are combined, and that combining step works only in memory.
            using (var c = _connections.Open())
            {
                // Each check appends its own report item, so the item order in the report follows
                // this call order.
                flags["Organization"] = CheckOrganization(c, r, request.OrganizationId);
                flags["PeriodOpen"] = CheckPeriod(c, r, request.OrganizationId, d);
                CheckRoles(c, r, flags, request.OrganizationId, d);
                CheckDimensions(c, r, flags);
                CheckPostingRules(c, r, flags, d);
                flags["CashAccount"] = CheckMoneyAccountCount(c, r, request.OrganizationId, "cash_accounts", "CASH_ACCOUNT", "Cash", "At least one active accounting cash account is configured.");
                flags["BankAccount"] = CheckMoneyAccountCount(c, r, request.OrganizationId, "bank_accounts", "BANK_ACCOUNT", "Bank", "At least one active accounting bank account is configured.");
                // This flag is false when no mapping was requested, so CanApplyNorvafenIntegration
                // is false in that case too, even though the item is only Info.
                flags["IntegrationMapping"] = CheckIntegrationMapping(c, r, request, d);
                // The three counts are stored on the report first, because AddOperationalCounts
                // reads them back from the report.
                r.DraftDocumentCountInPeriod = CountDraftDocuments(c, request.OrganizationId, d);
                r.UnresolvedBankLineCount = CountUnresolvedBankLines(c, request.OrganizationId, d);
                r.UnresolvedIntegrationCount = CountUnresolvedIntegration(c, request.OrganizationId);
                AddOperationalCounts(r);
            }
            // Each capability lists the flag keys it depends on. Roles OperatingExpense and
            // AcquiringFeeExpense, and rule types such as CustomerReturn or OpeningBalance, are
            // checked and reported but appear in no list here.
            r.CanPostRetailSale = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.RetailCash", "Role.AcquiringReceivable", "Role.CustomerReceivable", "Role.RetailRevenue", "Role.CostOfGoodsSold", "Role.RetailInventory", "Dimension.Product", "Dimension.Warehouse", "Dimension.CashAccount", "Dimension.Counterparty", "Rule.RetailSale" });
            r.CanPostGoodsReceipt = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.RetailInventory", "Role.SupplierPayable", "Dimension.Product", "Dimension.Warehouse", "Dimension.Counterparty", "Rule.GoodsReceipt" });
            r.CanPostSupplierPayment = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.SupplierPayable", "Role.RetailCash", "Dimension.Counterparty", "Dimension.CashAccount", "Rule.SupplierPayment" });
            r.CanPostCustomerPayment = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.CustomerReceivable", "Role.RetailCash", "Dimension.Counterparty", "Dimension.CashAccount", "Rule.CustomerPayment" });
            r.CanPostOtherIncomeExpense = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.OtherIncome", "Role.OtherExpense", "Role.RetailCash", "Dimension.CashAccount", "Rule.OtherIncome", "Rule.OtherExpense" });
            r.CanReconcileBank = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "Role.BankCurrent", "Dimension.BankAccount", "BankAccount" });
            r.CanApplyNorvafenIntegration = AccountingReadinessPolicy.AllPassed(flags, new[] { "Organization", "PeriodOpen", "IntegrationMapping" });
            // Period close ignores role, dimension and rule flags. It needs the organization and
            // open period plus zero drafts, zero unresolved bank lines and zero unresolved
            // integration events.
            r.CanAttemptPeriodClose = flags["Organization"] && flags["PeriodOpen"] && r.DraftDocumentCountInPeriod == 0 && r.UnresolvedBankLineCount == 0 && r.UnresolvedIntegrationCount == 0;
            return r;
        }
        /// <summary>
        /// Passes only when exactly one active row matches the id. A missing or inactive
        /// organization gives a count of 0 and fails with an Error item.
        /// </summary>
        private static bool CheckOrganization(SqliteConnection c, AccountingReadinessReport r, long organizationId) { long n; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM organizations\nWHERE id=@id\n  AND is_active=1;"; cmd.Parameters.AddWithValue("@id", organizationId); n = Convert.ToInt64(cmd.ExecuteScalar()); } bool p = n == 1; Add(r, "ORGANIZATION", "Core", "Error", p, p ? "Organization exists and is active." : "Organization is missing/inactive."); return p; }
        private static bool CheckPeriod(SqliteConnection c, AccountingReadinessReport r, long organizationId, DateTime d)
        {
            string state = null;
            // Looks up the period by calendar year and month; a date in March queries month=3. A
            // NULL or absent status leaves state null, which the message shows as <missing>.
            using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT status\nFROM accounting_periods\nWHERE organization_id=@organization\n  AND year=@year\n  AND month=@month\nLIMIT 1;"; cmd.Parameters.AddWithValue("@organization", organizationId); cmd.Parameters.AddWithValue("@year", d.Year); cmd.Parameters.AddWithValue("@month", d.Month); object v = cmd.ExecuteScalar(); if (v != null && v != DBNull.Value) state = Convert.ToString(v); }
            // Only the exact, case-sensitive status "Open" passes; any other status fails the
            // check.
            bool p = state == "Open"; Add(r, "PERIOD_OPEN", "Core", "Error", p, p ? "Accounting period is Open." : "Accounting period is missing or not Open. State=" + (state ?? "<missing>") + "."); return p;
        }
        /// <summary>
        /// For each of the twelve roles, counts bindings valid on the date whose account is active.
        /// The date is formatted as yyyy-MM-dd so text comparison against the effective range
        /// matches date order. Exactly one binding passes: 0 fails as missing, and 2 fails as
        /// ambiguous with "found 2" in the message.
        /// </summary>
        private static void CheckRoles(SqliteConnection c, AccountingReadinessReport r, IDictionary<string, bool> f, long organizationId, DateTime d) { string[] roles = { "RetailCash", "BankCurrent", "AcquiringReceivable", "RetailInventory", "SupplierPayable", "CustomerReceivable", "RetailRevenue", "CostOfGoodsSold", "OperatingExpense", "AcquiringFeeExpense", "OtherIncome", "OtherExpense" }; string date = d.ToString("yyyy-MM-dd"); foreach (string role in roles) { long n; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM account_role_bindings b\nJOIN accounts a ON a.id=b.account_id\nWHERE b.organization_id=@organization\n  AND b.role_code=@role\n  AND b.effective_from<=@date\n  AND (b.effective_to IS NULL OR b.effective_to>=@date)\n  AND a.is_active=1;"; cmd.Parameters.AddWithValue("@organization", organizationId); cmd.Parameters.AddWithValue("@role", role); cmd.Parameters.AddWithValue("@date", date); n = Convert.ToInt64(cmd.ExecuteScalar()); } bool p = n == 1; f["Role." + role] = p; Add(r, "ROLE_" + role, "Accounts", "Error", p, p ? "Exactly one active account binding for " + role + "." : "Expected exactly one active account binding for " + role + ", found " + n + "."); } }
        /// <summary>
        /// Dimension types are checked without an organization filter. A code with no active row,
        /// or with two active rows, fails as missing or ambiguous.
        /// </summary>
        private static void CheckDimensions(SqliteConnection c, AccountingReadinessReport r, IDictionary<string, bool> f) { foreach (string code in new[] { "Product", "Warehouse", "CashAccount", "BankAccount", "Counterparty" }) { long n; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM analytic_dimension_types\nWHERE code=@code\n  AND is_active=1;"; cmd.Parameters.AddWithValue("@code", code); n = Convert.ToInt64(cmd.ExecuteScalar()); } bool p = n == 1; f["Dimension." + code] = p; Add(r, "DIMENSION_" + code, "Analytics", "Error", p, p ? "Analytic dimension type " + code + " is active." : "Analytic dimension type " + code + " is missing/ambiguous."); } }
        /// <summary>
        /// LIMIT 2 is enough to tell one match from an overlap. A second row raises count to 2 and
        /// fails the type, while only the first, newest-ordered row is read into activeRevision.
        /// When exactly one row is found, DemandIntegrity is called on it, and any exception it
        /// throws turns the flag false instead of escaping. A NULL configuration_json is read as an
        /// empty string before that check.
        /// </summary>
        private static void CheckPostingRules(SqliteConnection c, AccountingReadinessReport r, IDictionary<string, bool> f, DateTime d) { string[] types = { "RetailSale", "CustomerReturn", "GoodsReceipt", "SupplierPayment", "CustomerPayment", "OtherIncome", "OtherExpense", "AcquiringSettlement", "OpeningBalance", "ManualOperation" }; string date = d.ToString("yyyy-MM-dd"); foreach (string type in types) { ApprovedPostingRuleRevision activeRevision = null; int count = 0; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT\nr.id,r.posting_rule_id,r.revision_no,r.handler_key,\nr.configuration_json,r.configuration_sha256\nFROM posting_rules p\nJOIN posting_rule_revisions r\n  ON r.posting_rule_id=p.id\nWHERE p.document_type=@type\n  AND p.is_active=1\n  AND r.is_approved=1\n  AND r.effective_from<=@date\n  AND (r.effective_to IS NULL OR r.effective_to>=@date)\nORDER BY r.effective_from DESC,r.revision_no DESC,r.id DESC\nLIMIT 2;"; cmd.Parameters.AddWithValue("@type", type); cmd.Parameters.AddWithValue("@date", date); using (DbDataReader q = cmd.ExecuteReader()) { while (q.Read()) { count++; if (count == 1) { activeRevision = new ApprovedPostingRuleRevision { Id = q.GetInt64(0), PostingRuleId = q.GetInt64(1), RevisionNo = q.GetInt32(2), HandlerKey = q.GetString(3), ConfigurationJson = q.IsDBNull(4) ? string.Empty : q.GetString(4), ConfigurationSha256 = q.GetString(5) }; } } } } bool p = count == 1; if (p) { try { PostingRuleRevisionPolicy.DemandIntegrity(activeRevision); } catch { p = false; } } f["Rule." + type] = p; Add(r, "RULE_" + type, "Posting", "Error", p, p ? "Exactly one approved/integrity-valid posting rule for " + type + "." : "Posting rule for " + type + " is missing, overlapping or failed SHA integrity."); } }
        /// <summary>
        /// The table name is joined into the SQL text, and both callers pass fixed names. The check
        /// passes on any positive count, so several active accounts still pass. It reports with
        /// Warning severity, while the role and rule checks use Error.
        /// </summary>
        private static bool CheckMoneyAccountCount(SqliteConnection c, AccountingReadinessReport r, long organizationId, string table, string code, string area, string passMessage) { long n; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE organization_id=@organization AND is_active=1;"; cmd.Parameters.AddWithValue("@organization", organizationId); n = Convert.ToInt64(cmd.ExecuteScalar()); } bool p = n > 0; Add(r, code, area, "Warning", p, p ? passMessage + " Count=" + n + "." : "No active " + area.ToLowerInvariant() + " account configured."); return p; }
        /// <summary>
        /// A missing connection id, or a blank or whitespace-only source key, adds an Info item
        /// marked not passed and skips the query. Otherwise the key is trimmed before matching. The
        /// mapped organization must also be active and effective on the date, and exactly one
        /// mapping row passes.
        /// </summary>
        private static bool CheckIntegrationMapping(SqliteConnection c, AccountingReadinessReport r, AccountingReadinessRequest request, DateTime d) { if (!request.IntegrationConnectionId.HasValue || string.IsNullOrWhiteSpace(request.SourceOrganizationKey)) { Add(r, "INTEGRATION_MAPPING", "Integration", "Info", false, "Integration mapping was not requested for this readiness assessment."); return false; } long n; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM integration_organization_map m\nJOIN organizations o ON o.id=m.organization_id\nWHERE m.connection_id=@connection\n  AND m.source_organization_key=@key\n  AND m.organization_id=@organization\n  AND m.is_active=1\n  AND o.is_active=1\n  AND m.effective_from<=@date\n  AND (m.effective_to IS NULL OR m.effective_to>=@date);"; cmd.Parameters.AddWithValue("@connection", request.IntegrationConnectionId.Value); cmd.Parameters.AddWithValue("@key", request.SourceOrganizationKey.Trim()); cmd.Parameters.AddWithValue("@organization", request.OrganizationId); cmd.Parameters.AddWithValue("@date", d.ToString("yyyy-MM-dd")); n = Convert.ToInt64(cmd.ExecuteScalar()); } bool p = n == 1; Add(r, "INTEGRATION_MAPPING", "Integration", "Error", p, p ? "Exactly one active NorvaFen -> Accounting Organization mapping." : "NorvaFen Organization mapping missing/overlapping. Count=" + n + "."); return p; }
        /// <summary>
        /// Matches the period by the first seven characters of the stored date, yyyy-MM. This
        /// relies on accounting_date_local being stored as text that starts with the year and
        /// month.
        /// </summary>
        private static int CountDraftDocuments(SqliteConnection c, long organizationId, DateTime d) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM accounting_documents\nWHERE organization_id=@organization\n  AND substr(accounting_date_local,1,7)=@period\n  AND status='Draft';"; cmd.Parameters.AddWithValue("@organization", organizationId); cmd.Parameters.AddWithValue("@period", d.ToString("yyyy-MM")); return Convert.ToInt32(cmd.ExecuteScalar()); } }
        /// <summary>
        /// Bank lines are tied to the organization through their import row. A line counts as
        /// unresolved while in Imported, Matched or NeedsReview, for transaction dates in the same
        /// yyyy-MM period.
        /// </summary>
        private static int CountUnresolvedBankLines(SqliteConnection c, long organizationId, DateTime d) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM bank_statement_lines l\nJOIN bank_statement_imports i ON i.id=l.import_id\nWHERE i.organization_id=@organization\n  AND substr(l.transaction_date_local,1,7)=@period\n  AND l.state IN ('Imported','Matched','NeedsReview');"; cmd.Parameters.AddWithValue("@organization", organizationId); cmd.Parameters.AddWithValue("@period", d.ToString("yyyy-MM")); return Convert.ToInt32(cmd.ExecuteScalar()); } }
        /// <summary>
        /// There is no date filter here, so unresolved inbox events from any period count. Events
        /// are linked to the organization only through active mapping rows on the same connection
        /// and external key.
        /// </summary>
        private static int CountUnresolvedIntegration(SqliteConnection c, long organizationId) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*)\nFROM integration_inbox i\nJOIN integration_organization_map m\n  ON m.connection_id=i.connection_id\n AND m.source_organization_key=i.organization_external_key\n AND m.organization_id=@organization\n AND m.is_active=1\nWHERE i.state IN ('Received','Processing','NeedsReview');"; cmd.Parameters.AddWithValue("@organization", organizationId); return Convert.ToInt32(cmd.ExecuteScalar()); } }
        /// <summary>
        /// These items are pass/fail on a zero count and carry Warning severity. They add no
        /// capability flags; the counts drive period close directly.
        /// </summary>
        private static void AddOperationalCounts(AccountingReadinessReport r) { Add(r, "DRAFT_DOCUMENT_COUNT", "Close", "Warning", r.DraftDocumentCountInPeriod == 0, "Draft documents in period: " + r.DraftDocumentCountInPeriod + "."); Add(r, "UNRESOLVED_BANK_COUNT", "Close", "Warning", r.UnresolvedBankLineCount == 0, "Unresolved bank rows in period: " + r.UnresolvedBankLineCount + "."); Add(r, "UNRESOLVED_INTEGRATION_COUNT", "Close", "Warning", r.UnresolvedIntegrationCount == 0, "Unresolved integration events for Organization: " + r.UnresolvedIntegrationCount + "."); }
        /// <summary>
        /// Appends one item to the report's Items collection; every check records its result
        /// through this helper.
        /// </summary>
        private static void Add(AccountingReadinessReport report, string code, string area, string severity, bool passed, string message) { report.Items.Add(new AccountingReadinessItem { Code = code, Area = area, Severity = severity, Passed = passed, Message = message }); }
    }
    /// <summary>Read-only blockers requiring operator recovery clarity.</summary>
    public sealed class SqliteAccountingRecoveryInspectionService
    {
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingRecoveryInspectionService(IAccountingConnectionFactory connections) { _connections = connections ?? throw new ArgumentNullException("connections"); }
        /// <summary>
        /// Runs nine independent counts on one connection with no organization or date filter, so
        /// the figures cover the whole database. Integration events in NeedsReview are counted
        /// apart from those in Received or Processing. The readiness service, by contrast, counts
        /// all three states together for one organization.
        /// </summary>
        public AccountingRecoverySnapshot Inspect() { using (var c = _connections.Open()) return new AccountingRecoverySnapshot { StocktakeCreating = Count(c, "SELECT COUNT(*) FROM inventory_count_adjustment_batches WHERE status='Creating';"), StocktakePartiallyPosted = Count(c, "SELECT COUNT(*) FROM inventory_count_adjustment_batches WHERE status='PartiallyPosted';"), StocktakeNeedsReview = Count(c, "SELECT COUNT(*) FROM inventory_count_adjustment_batches WHERE status='NeedsReview';"), OpeningBalanceCreating = Count(c, "SELECT COUNT(*) FROM opening_balance_batches WHERE status='Creating';"), OpeningBalancePartiallyPosted = Count(c, "SELECT COUNT(*) FROM opening_balance_batches WHERE status='PartiallyPosted';"), OpeningBalanceNeedsReview = Count(c, "SELECT COUNT(*) FROM opening_balance_batches WHERE status='NeedsReview';"), IntegrationUnresolved = Count(c, "SELECT COUNT(*) FROM integration_inbox WHERE state IN ('Received','Processing');"), IntegrationNeedsReview = Count(c, "SELECT COUNT(*) FROM integration_inbox WHERE state='NeedsReview';"), ProvisionEvidenceMissing = Count(c, "SELECT COUNT(*) FROM provision_document_evidence_gaps;") }; }
        /// <summary>
        /// COUNT(*) comes back as a 64-bit integer and is narrowed to int here.
        /// </summary>
        private static int Count(SqliteConnection c, string sql) { using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; return Convert.ToInt32(cmd.ExecuteScalar()); } }
    }
}
