/*
 * Records and resolves counterparty bank identities by normalized IBAN, and builds counterparty
 * settlement reports from SQLite: credit exposure, open-item aging, ledger-versus-subledger
 * reconciliation runs and a close-health checklist. Every service holds only an injected
 * connection factory and opens a fresh connection per call, so no state is shared between calls.
 * Remaining amounts are computed throughout as an obligation or source amount minus its
 * allocations that have no reversal row, and reversed obligations and sources are left out.
 * Reconciliation runs store the highest settlement and reversal ids seen, and the health check
 * treats a run as current only while those ids equal the organization's present maxima.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Stores IBAN-to-counterparty links per organization and finds the counterparty again from an
    /// IBAN; both directions pass through the same normalization, so stored and queried forms
    /// agree.
    /// </summary>
    public sealed class SqliteCounterpartyBankIdentityService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteCounterpartyBankIdentityService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Validates the draft, confirms the counterparty row exists, then inserts an active
        /// identity and returns its new row id. The check and the insert share one transaction, and
        /// a throw before Commit leaves nothing written.
        /// </summary>
        public long Add(CounterpartyBankIdentityDraft x, long? userId, DateTime utcNow)
        {
            // Policy validation runs before any connection is opened, so a rejected draft costs no
            // database work.
            CounterpartyBankIdentityPolicy.Demand(x);
            // The normalized form is what gets stored, and Resolve normalizes its input the same
            // way, so differently formatted inputs of one IBAN meet on the same value.
            var iban = CounterpartyBankIdentityPolicy.NormalizeIban(x.Iban);

            using (var con = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(con))
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only the counterparty id is checked here, and the count must be exactly 1,
                    // so a missing counterparty throws before the insert runs.
                    cmd.CommandText = "SELECT COUNT(*) FROM counterparties WHERE id=@cp;";
                    cmd.Parameters.AddWithValue("@cp", x.CounterpartyId);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 1)
                        throw new InvalidOperationException("Counterparty not found.");
                }

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO counterparty_bank_identities(
stable_uid,organization_id,counterparty_id,iban_normalized,source_kind,is_active,created_at_utc,created_by_user_id)
VALUES(@uid,@o,@cp,@iban,@src,1,@now,@u);
SELECT last_insert_rowid();";
                    // A new upper-case, hyphenated GUID serves as the stable uid, independent of
                    // the row id.
                    cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@o", x.OrganizationId);
                    cmd.Parameters.AddWithValue("@cp", x.CounterpartyId);
                    cmd.Parameters.AddWithValue("@iban", iban);
                    cmd.Parameters.AddWithValue("@src", x.SourceKind);
                    // ToUniversalTime treats an Unspecified-kind value as local time; the
                    // round-trip "o" format keeps the stored text sortable and parseable.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    // A missing user is written as SQL NULL, not as zero.
                    cmd.Parameters.AddWithValue("@u", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    // The trailing last_insert_rowid() in the same batch returns the id of the row
                    // just inserted on this connection.
                    long id = Convert.ToInt64(cmd.ExecuteScalar());
                    tx.Commit();
                    return id;
                }
            }
        }

        /// <summary>
        /// Returns the active identity for the organization and IBAN, joined with its
        /// counterparty's uid and type, or null when nothing matches.
        /// </summary>
        public CounterpartyBankIdentitySnapshot Resolve(long organizationId, string iban)
        {
            var n = CounterpartyBankIdentityPolicy.NormalizeIban(iban);
            using (var con = _c.Open())
            using (var cmd = con.CreateCommand())
            {
                // Only rows with is_active=1 can match, so IsActive on a returned snapshot is
                // always true. Because of LIMIT 1, if several active rows share the IBAN, one of
                // them is returned with no defined order.
                cmd.CommandText =
                    @"SELECT i.id,i.stable_uid,i.organization_id,i.counterparty_id,c.stable_uid,c.counterparty_type,i.iban_normalized,i.is_active
FROM counterparty_bank_identities i
JOIN counterparties c ON c.id=i.counterparty_id
WHERE i.organization_id=@o AND i.iban_normalized=@iban AND i.is_active=1
LIMIT 1;";
                cmd.Parameters.AddWithValue("@o", organizationId);
                cmd.Parameters.AddWithValue("@iban", n);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new CounterpartyBankIdentitySnapshot
                    {
                        Id = r.GetInt64(0),
                        StableUid = r.GetString(1),
                        OrganizationId = r.GetInt64(2),
                        CounterpartyId = r.GetInt64(3),
                        CounterpartyStableUid = r.GetString(4),
                        CounterpartyType = r.GetString(5),
                        IbanNormalized = r.GetString(6),
                        IsActive = r.GetInt64(7) == 1
                    };
                }
            }
        }
    }

    /// <summary>
    /// Reports, per counterparty and currency, the net open receivable against the active credit
    /// limit and the part of it that is already overdue.
    /// </summary>
    public sealed class SqliteCounterpartyCreditExposureService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteCounterpartyCreditExposureService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// One query produces every row. The reader maps each row to an item and derives OverLimit
        /// and HasOverdue in code.
        /// </summary>
        public CounterpartyCreditExposureReport Build(long org, DateTime asOf)
        {
            var report = new CounterpartyCreditExposureReport();
            using (var con = _c.Open())
            using (var cmd = con.CreateCommand())
            {
                // oa holds each unreversed receivable obligation with its remaining amount, sc
                // sums the unapplied remainder of unreversed customer credits per counterparty and
                // currency, and curr is the union of pairs found in either. Net exposure is
                // remaining receivables minus remaining credits; overdue is remaining receivables
                // due strictly before the as-of date. Example: remainders 1000 and 500 with a
                // credit of 200 give net 1300, and if only the 500 item is past due, overdue is
                // 500. The profile join is LEFT, so a pair without an active profile gets a null
                // limit.
                cmd.CommandText =
                    @"WITH oa AS(
SELECT o.counterparty_id,o.currency_code,o.due_date_local,
o.amount_minor-COALESCE((SELECT SUM(a.amount_minor) FROM counterparty_settlement_allocations a WHERE a.obligation_id=o.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals x WHERE x.allocation_id=a.id)),0) rem
FROM counterparty_settlement_obligations o
WHERE o.organization_id=@o AND o.obligation_kind='Receivable'
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals rv WHERE rv.obligation_id=o.id)
),sc AS(
SELECT s.counterparty_id,s.currency_code,
SUM(s.amount_minor-COALESCE((SELECT SUM(a.amount_minor) FROM counterparty_settlement_allocations a WHERE a.source_id=s.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals x WHERE x.allocation_id=a.id)),0)) credit
FROM counterparty_settlement_sources s
WHERE s.organization_id=@o AND s.source_kind='ReceivableCredit'
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals rv WHERE rv.source_id=s.id)
GROUP BY s.counterparty_id,s.currency_code
),curr AS(
SELECT counterparty_id,currency_code FROM oa UNION SELECT counterparty_id,currency_code FROM sc
)
SELECT cp.id,cp.display_name,x.currency_code,
COALESCE((SELECT SUM(rem) FROM oa WHERE counterparty_id=cp.id AND currency_code=x.currency_code),0)
-COALESCE((SELECT credit FROM sc WHERE counterparty_id=cp.id AND currency_code=x.currency_code),0),
p.credit_limit_minor,
COALESCE((SELECT SUM(rem) FROM oa WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND date(due_date_local)<date(@d)),0)
FROM curr x
JOIN counterparties cp ON cp.id=x.counterparty_id
LEFT JOIN counterparty_settlement_profiles p ON p.organization_id=@o AND p.counterparty_id=cp.id AND p.currency_code=x.currency_code AND p.is_active=1
ORDER BY cp.display_name,x.currency_code;";
                cmd.Parameters.AddWithValue("@o", org);
                // Dates are passed as invariant yyyy-MM-dd text, so SQLite's date() comparisons
                // work on ISO strings whatever the current culture.
                cmd.Parameters.AddWithValue("@d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        long net = r.GetInt64(3);
                        // A null limit means no active profile, and such rows are never flagged.
                        // OverLimit needs net strictly above the limit: net 1300 against a limit
                        // of 1300 is not over.
                        long? limit = r.IsDBNull(4) ? (long?)null : r.GetInt64(4);
                        long overdue = r.GetInt64(5);
                        report.Items.Add(new CounterpartyCreditExposureItem
                        {
                            CounterpartyId = r.GetInt64(0),
                            CounterpartyName = r.GetString(1),
                            CurrencyCode = r.GetString(2),
                            NetReceivableMinor = net,
                            CreditLimitMinor = limit,
                            OverdueReceivableMinor = overdue,
                            OverLimit = limit.HasValue && net > limit.Value,
                            HasOverdue = overdue > 0
                        });
                    }
            }
            return report;
        }
    }

    /// <summary>
    /// Builds an aging report of open receivables and payables per counterparty and currency as of
    /// a date.
    /// </summary>
    public sealed class SqliteCounterpartyOutstandingService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteCounterpartyOutstandingService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Keeps obligations whose source document's accounting date is on or before asOf, and
        /// sources whose own date is on or before asOf. It then sums remainders per kind and sorts
        /// receivables into aging buckets.
        /// </summary>
        public CounterpartyAgingReport Build(long org, DateTime asOf)
        {
            var report = new CounterpartyAgingReport();
            using (var con = _c.Open())
            using (var cmd = con.CreateCommand())
            {
                // alloc and srcalloc pre-sum unreversed allocations per obligation and per source,
                // so each remainder is the amount minus that sum, or the full amount when there is
                // none. Only receivable obligations are aged. Days overdue is julianday(asof)
                // minus julianday(due date): zero or negative counts as current, then 1–30, 31–60,
                // 61–90 and over 90. Example: an item due 45 days before asOf gives 45 and lands
                // in 31–60. Payables, credits and prepayments appear only as totals.
                cmd.CommandText =
                    @"WITH alloc AS(SELECT obligation_id,SUM(a.amount_minor) v FROM counterparty_settlement_allocations a WHERE NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals r WHERE r.allocation_id=a.id) GROUP BY obligation_id),
srcalloc AS(SELECT source_id,SUM(a.amount_minor) v FROM counterparty_settlement_allocations a WHERE NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals r WHERE r.allocation_id=a.id) GROUP BY source_id),
ob AS(
SELECT o.counterparty_id,o.currency_code,o.obligation_kind,o.due_date_local,o.amount_minor-COALESCE(a.v,0) rem
FROM counterparty_settlement_obligations o LEFT JOIN alloc a ON a.obligation_id=o.id
WHERE o.organization_id=@o AND date((SELECT accounting_date_local FROM accounting_documents WHERE id=o.source_document_id))<=date(@asof)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals rv WHERE rv.obligation_id=o.id)
),sr AS(
SELECT s.counterparty_id,s.currency_code,s.source_kind,s.amount_minor-COALESCE(a.v,0) rem
FROM counterparty_settlement_sources s LEFT JOIN srcalloc a ON a.source_id=s.id
WHERE s.organization_id=@o AND date(s.source_date_local)<=date(@asof) AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals rv WHERE rv.source_id=s.id)
),curr AS(SELECT counterparty_id,currency_code FROM ob UNION SELECT counterparty_id,currency_code FROM sr)
SELECT cp.id,cp.display_name,x.currency_code,
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable'),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Payable'),0),
COALESCE((SELECT SUM(rem) FROM sr WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND source_kind='ReceivableCredit'),0),
COALESCE((SELECT SUM(rem) FROM sr WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND source_kind='PayableDebit'),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable' AND julianday(@asof)-julianday(due_date_local)<=0),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable' AND julianday(@asof)-julianday(due_date_local) BETWEEN 1 AND 30),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable' AND julianday(@asof)-julianday(due_date_local) BETWEEN 31 AND 60),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable' AND julianday(@asof)-julianday(due_date_local) BETWEEN 61 AND 90),0),
COALESCE((SELECT SUM(rem) FROM ob WHERE counterparty_id=cp.id AND currency_code=x.currency_code AND obligation_kind='Receivable' AND julianday(@asof)-julianday(due_date_local)>90),0)
FROM curr x JOIN counterparties cp ON cp.id=x.counterparty_id
ORDER BY cp.display_name,x.currency_code;";
                cmd.Parameters.AddWithValue("@o", org);
                // Formatted invariantly so that julianday and date() parse it as an ISO date.
                cmd.Parameters.AddWithValue("@asof", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        report.Rows.Add(new CounterpartyAgingRow
                        {
                            CounterpartyId = r.GetInt64(0),
                            CounterpartyName = r.GetString(1),
                            CurrencyCode = r.GetString(2),
                            ReceivableOpenMinor = r.GetInt64(3),
                            PayableOpenMinor = r.GetInt64(4),
                            CustomerCreditsMinor = r.GetInt64(5),
                            SupplierPrepaymentsMinor = r.GetInt64(6),
                            CurrentMinor = r.GetInt64(7),
                            Days1To30Minor = r.GetInt64(8),
                            Days31To60Minor = r.GetInt64(9),
                            Days61To90Minor = r.GetInt64(10),
                            DaysOver90Minor = r.GetInt64(11)
                        });
            }
            return report;
        }
    }

    /// <summary>
    /// Compares general-ledger balances with settlement subledger balances for one counterparty and
    /// currency, and records each comparison as a run row.
    /// </summary>
    public sealed class SqliteCounterpartyReconciliationService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteCounterpartyReconciliationService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Validates the currency, computes four balances and decides Match or Difference. It then
        /// inserts the run with a snapshot of the organization's highest settlement ids, all inside
        /// one transaction that is committed only after the insert.
        /// </summary>
        public CounterpartyReconciliationResult Run(long org, long cp, string currencyCode, DateTime asOf, long? user, DateTime now)
        {
            // The returned value, not the raw argument, is used in every query and in the result,
            // so all comparisons see the policy's form of the code.
            var cur = CounterpartySettlementTermsPolicy.DemandCurrency(currencyCode);
            using (var con = _c.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(con))
            {
                // Receivables are read debit-normal and payables credit-normal, so both ledger
                // figures are positive for ordinary open balances and compare directly with the
                // subledger sums.
                var lr = Ledger(con, tx, org, cp, cur, asOf, "CustomerReceivable", true);
                var lp = Ledger(con, tx, org, cp, cur, asOf, "SupplierPayable", false);
                var sr = Sub(con, tx, org, cp, cur, asOf, "Receivable", "ReceivableCredit");
                var sp = Sub(con, tx, org, cp, cur, asOf, "Payable", "PayableDebit");
                // Match needs both pairs exactly equal; a difference in either receivables or
                // payables gives Difference.
                var st = (lr == sr && lp == sp) ? "Match" : "Difference";

                long id;
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The six subqueries capture the largest obligation, source and allocation ids
                    // within the organization, plus the largest reversal id of each kind, with 0
                    // when a table has none. The health check treats the run as current only while
                    // these still equal the live maxima, so any new settlement row or reversal in
                    // the organization makes it stale.
                    cmd.CommandText =
                        @"INSERT INTO counterparty_settlement_reconciliation_runs(stable_uid,organization_id,counterparty_id,currency_code,as_of_date_local,ledger_receivable_minor,subledger_receivable_minor,ledger_payable_minor,subledger_payable_minor,status,source_max_obligation_id,source_max_source_id,source_max_allocation_id,source_max_obligation_reversal_id,source_max_source_reversal_id,source_max_allocation_reversal_id,created_at_utc,created_by_user_id)
VALUES(@uid,@o,@cp,@cur,@d,@lr,@sr,@lp,@sp,@st,
(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_obligations WHERE organization_id=@o),
(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_sources WHERE organization_id=@o),
(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_allocations WHERE organization_id=@o),
(SELECT COALESCE(MAX(r.id),0) FROM counterparty_settlement_obligation_reversals r JOIN counterparty_settlement_obligations o ON o.id=r.obligation_id WHERE o.organization_id=@o),
(SELECT COALESCE(MAX(r.id),0) FROM counterparty_settlement_source_reversals r JOIN counterparty_settlement_sources s ON s.id=r.source_id WHERE s.organization_id=@o),
(SELECT COALESCE(MAX(r.id),0) FROM counterparty_settlement_allocation_reversals r JOIN counterparty_settlement_allocations a ON a.id=r.allocation_id WHERE a.organization_id=@o),
@now,@u);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@o", org);
                    cmd.Parameters.AddWithValue("@cp", cp);
                    cmd.Parameters.AddWithValue("@cur", cur);
                    cmd.Parameters.AddWithValue("@d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@lr", lr);
                    cmd.Parameters.AddWithValue("@sr", sr);
                    cmd.Parameters.AddWithValue("@lp", lp);
                    cmd.Parameters.AddWithValue("@sp", sp);
                    cmd.Parameters.AddWithValue("@st", st);
                    cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                    cmd.Parameters.AddWithValue("@u", user.HasValue ? (object)user.Value : DBNull.Value);
                    id = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // Commit happens only after the run row is written; an exception before this point
                // leaves no run recorded.
                tx.Commit();
                return new CounterpartyReconciliationResult { RunId = id, CounterpartyId = cp, CurrencyCode = cur, LedgerReceivableMinor = lr, SubledgerReceivableMinor = sr, LedgerPayableMinor = lp, SubledgerPayableMinor = sp, Status = st };
            }
        }

        /// <summary>
        /// Sums posted journal lines up to asOf on the account bound to the given role. Only lines
        /// tagged with a Counterparty dimension value whose stable uid equals the counterparty's
        /// are counted.
        /// </summary>
        private static long Ledger(SqliteConnection c, SqliteTransaction tx, long org, long cp, string cur, DateTime asOf, string role, bool debitNormal)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The account comes from the binding in force on asOf with the latest
                // effective_from. If no binding is in force, the subquery yields NULL, no line
                // matches and the sum is 0. The sign follows debitNormal: debit 500 and credit 200
                // give 300 when debit-normal, and credit 800 and debit 300 give 500 when
                // credit-normal.
                cmd.CommandText =
                    @"SELECT COALESCE(SUM(CASE WHEN @debit=1 THEN l.debit_minor-l.credit_minor ELSE l.credit_minor-l.debit_minor END),0)
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id
JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='Counterparty'
JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id
JOIN counterparties cp ON cp.stable_uid=dv.stable_uid
WHERE e.organization_id=@o AND e.state='Posted' AND date(e.entry_date_local)<=date(@d) AND cp.id=@cp AND l.currency_code=@cur
AND l.account_id=(SELECT b.account_id FROM account_role_bindings b WHERE b.organization_id=@o AND b.role_code=@role AND b.effective_from<=@d AND (b.effective_to IS NULL OR b.effective_to>=@d) ORDER BY b.effective_from DESC LIMIT 1);";
                cmd.Parameters.AddWithValue("@debit", debitNormal ? 1 : 0);
                cmd.Parameters.AddWithValue("@o", org);
                cmd.Parameters.AddWithValue("@d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@cp", cp);
                cmd.Parameters.AddWithValue("@cur", cur);
                cmd.Parameters.AddWithValue("@role", role);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Subledger balance: remaining unreversed obligations of one kind minus remaining
        /// unreversed sources of the matching offset kind, each limited to asOf. Example: a
        /// receivable of 1000 with 400 allocated leaves 600, and a credit of 250 with 100 allocated
        /// leaves 150, so the result is 450. Either side defaults to 0 when empty.
        /// </summary>
        private static long Sub(SqliteConnection c, SqliteTransaction tx, long org, long cp, string cur, DateTime asOf, string obligationKind, string sourceKind)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT COALESCE((SELECT SUM(o.amount_minor-COALESCE((SELECT SUM(a.amount_minor) FROM counterparty_settlement_allocations a WHERE a.obligation_id=o.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals ar WHERE ar.allocation_id=a.id)),0))
FROM counterparty_settlement_obligations o WHERE o.organization_id=@o AND o.counterparty_id=@cp AND o.currency_code=@cur AND o.obligation_kind=@ok
AND date((SELECT accounting_date_local FROM accounting_documents WHERE id=o.source_document_id))<=date(@d)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals r WHERE r.obligation_id=o.id)),0)
-
COALESCE((SELECT SUM(s.amount_minor-COALESCE((SELECT SUM(a.amount_minor) FROM counterparty_settlement_allocations a WHERE a.source_id=s.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals ar WHERE ar.allocation_id=a.id)),0))
FROM counterparty_settlement_sources s WHERE s.organization_id=@o AND s.counterparty_id=@cp AND s.currency_code=@cur AND s.source_kind=@sk AND date(s.source_date_local)<=date(@d)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals r WHERE r.source_id=s.id)),0);";
                cmd.Parameters.AddWithValue("@o", org);
                cmd.Parameters.AddWithValue("@cp", cp);
                cmd.Parameters.AddWithValue("@cur", cur);
                cmd.Parameters.AddWithValue("@ok", obligationKind);
                cmd.Parameters.AddWithValue("@sk", sourceKind);
                cmd.Parameters.AddWithValue("@d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Runs a fixed list of settlement checks for an organization and returns a count per check
    /// with its severity. The three Blocker items and then the Warning item are added in order.
    /// </summary>
    public sealed class SqliteCounterpartySettlementHealthService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteCounterpartySettlementHealthService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Each Count call opens its own connection, so the four counts are not read inside one
        /// shared transaction.
        /// </summary>
        public CounterpartySettlementHealthReport Check(long org, DateTime asOf)
        {
            var report = new CounterpartySettlementHealthReport();

            // Counts posted lines up to asOf on accounts bound to a receivable or payable role,
            // under any binding period. It only counts lines in entries whose document names a
            // counterparty and that no obligation or source references as its source line.
            Add(report, "EVIDENCE", "Blocker",
                Count(@"SELECT COUNT(*) FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
JOIN accounting_documents d ON d.id=e.accounting_document_id
WHERE e.organization_id=@o AND e.state='Posted' AND d.counterparty_id IS NOT NULL
AND date(e.entry_date_local)<=date(@d)
AND (l.account_id IN(SELECT account_id FROM account_role_bindings WHERE organization_id=@o AND role_code IN('CustomerReceivable','SupplierPayable')))
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligations o WHERE o.source_journal_entry_line_id=l.id)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_sources s WHERE s.source_journal_entry_line_id=l.id);", org, asOf),
                "A receivable/payable ledger line lacks settlement evidence.");

            // An allocation still in force whose source or obligation has been reversed. This
            // check is limited to the organization.
            Add(report, "ACTIVE_ALLOCATION", "Blocker",
                Count(@"SELECT COUNT(*) FROM counterparty_settlement_allocations a
WHERE a.organization_id=@o AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals r WHERE r.allocation_id=a.id)
AND (EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals x WHERE x.source_id=a.source_id)
 OR EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals x WHERE x.obligation_id=a.obligation_id));", org, asOf),
                "An active allocation references reversed evidence.");

            // Takes every counterparty/currency pair that has any obligation or source, reversed
            // or not. For each pair it looks for a Match run dated on or after asOf whose six
            // recorded max ids equal the organization's current ones. Example: a run recorded with
            // max allocation id 40 stops counting once allocation 41 is created anywhere in the
            // organization, even for another counterparty.
            Add(report, "RECONCILIATION", "Blocker",
                Count(@"WITH pairs AS(
SELECT counterparty_id,currency_code FROM counterparty_settlement_obligations WHERE organization_id=@o
UNION
SELECT counterparty_id,currency_code FROM counterparty_settlement_sources WHERE organization_id=@o
)
SELECT COUNT(*) FROM pairs p
WHERE NOT EXISTS(
SELECT 1 FROM counterparty_settlement_reconciliation_runs r
WHERE r.organization_id=@o AND r.counterparty_id=p.counterparty_id AND r.currency_code=p.currency_code
AND r.status='Match' AND date(r.as_of_date_local)>=date(@d)
AND r.source_max_obligation_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_obligations WHERE organization_id=@o)
AND r.source_max_source_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_sources WHERE organization_id=@o)
AND r.source_max_allocation_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_allocations WHERE organization_id=@o)
AND r.source_max_obligation_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_obligation_reversals x JOIN counterparty_settlement_obligations o ON o.id=x.obligation_id WHERE o.organization_id=@o)
AND r.source_max_source_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_source_reversals x JOIN counterparty_settlement_sources s ON s.id=x.source_id WHERE s.organization_id=@o)
AND r.source_max_allocation_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_allocation_reversals x JOIN counterparty_settlement_allocations a ON a.id=x.allocation_id WHERE a.organization_id=@o));", org, asOf),
                "A counterparty/currency settlement pair lacks a current Match reconciliation.");

            // Counts unreversed obligations of either kind that are due strictly before asOf and
            // still have a positive remainder. It is a Warning, so it reports without blocking.
            Add(report, "OVERDUE", "Warning",
                Count(@"SELECT COUNT(*) FROM counterparty_settlement_obligations o
WHERE o.organization_id=@o AND date(o.due_date_local)<date(@d)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals rv WHERE rv.obligation_id=o.id)
AND o.amount_minor>COALESCE((SELECT SUM(a.amount_minor) FROM counterparty_settlement_allocations a WHERE a.obligation_id=o.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals ar WHERE ar.allocation_id=a.id)),0);", org, asOf),
                "Overdue receivable/payable obligations exist; overdue itself does not block close.");

            return report;
        }

        private long Count(string sql, long o, DateTime d)
        {
            using (var con = _c.Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@o", o);
                cmd.Parameters.AddWithValue("@d", d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Appends one item even when the count is zero, so every check always appears in the
        /// report.
        /// </summary>
        private static void Add(CounterpartySettlementHealthReport r, string c, string s, long n, string m)
        {
            r.Items.Add(new CounterpartySettlementHealthItem { Code = c, Severity = s, Count = n, Message = m });
        }
    }
}
