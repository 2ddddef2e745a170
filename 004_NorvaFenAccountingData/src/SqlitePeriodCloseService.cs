/*
 * Closes one monthly accounting period for an organization inside a single SQLite transaction, or
 * records why the period cannot be closed. Close validates the period identity and the optional
 * user permission, moves the period row from Open to Closing, and inserts a run row. It then runs
 * a fixed series of readiness queries through the AddCountCheck overloads and
 * AddGlobalBalanceCheck. Each check is appended to the shared PeriodCloseResult and written as a
 * check-item row tied to the run id. If any check blocks, the run is marked Blocked, the period
 * returns to Open and the transaction is committed, so the failed checks stay recorded; otherwise
 * the period becomes Closed, close evidence is captured and an audit row is written before commit.
 */
#nullable disable

using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Apart from its two readonly dependencies the class holds no state. Each Close call opens its
    /// own connection and transaction, so one instance can serve repeated calls.
    /// </summary>
    public sealed class SqlitePeriodCloseService
    {
        /// <summary>
        /// This field is required; every Close call opens its connection through it.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// This field is optional. When it is null, or when it reports no users, Close skips the
        /// login and ClosePeriod permission requirement entirely.
        /// </summary>
        private readonly SqliteAccountingUserAccessService _access;

        /// <summary>
        /// Only the connection factory is mandatory. Passing no access service gives a close that
        /// needs no login, and userId is then stored as NULL wherever it is absent.
        /// </summary>
        public SqlitePeriodCloseService(
            IAccountingConnectionFactory connections,
            SqliteAccountingUserAccessService access = null)
        {
            // The factory is checked here so that a missing one fails at construction, not on the
            // first Close.
            _connections = connections
                ?? throw new ArgumentNullException(nameof(connections));
            // A null value is kept as is; Close tests for null before each use.
            _access = access;
        }

        /// <summary>
        /// Returns a result describing either a completed close or a blocked attempt. Both outcomes
        /// commit their writes. It throws, and writes nothing, when the identity is invalid, a
        /// required login or permission is missing, the period is not Open, or one of the
        /// compare-and-set updates matches no row.
        /// </summary>
        public PeriodCloseResult Close(
            long organizationId,
            int year,
            int month,
            long? userId,
            DateTime utcNow)
        {
            // Validation runs before the permission lookup and before any connection is opened.
            // Out-of-range input therefore never touches the database, and later code can rely on
            // a four-digit year and a month from 1 to 12.
            DemandIdentity(
                organizationId,
                year,
                month);
            // The gate applies only when an access service exists and already has users. With no
            // users configured, anyone may close, and userId may be null.
            if (_access != null && _access.HasUsers())
            {
                // The message text is passed to the exception unchanged; a missing user id is
                // rejected before the permission check is attempted.
                if (!userId.HasValue)
                {
                    throw new InvalidOperationException(
                        "Закриття періоду потребує входу користувача.");
                }

                // The check is keyed by organization, so a user permitted in one organization gets
                // no close right in another through this call.
                _access.DemandPermission(
                    organizationId,
                    userId.Value,
                    "ClosePeriod");
            }

            // Only the identity is known at this point. RunId is set after the run row exists,
            // Checks fills as each check runs, and State, Closed and Message are set on one of the
            // two exit paths.
            var result = new PeriodCloseResult
            {
                OrganizationId = organizationId,
                Year = year,
                Month = month
            };

            // Disposing the transaction without Commit rolls it back. Any exception thrown inside
            // this block therefore undoes the Closing status, the run row, the check items and the
            // audit row together.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory
                .BeginImmediate(connection))
            {
                using (var command = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite rejects a command whose Transaction does not match the
                    // connection's active transaction. Every command in this class therefore sets
                    // it to tx before executing.
                    command.Transaction = tx;
                    // This is a compare-and-set from Open to Closing. A period that is missing,
                    // already Closing or already Closed matches zero rows. Only one close can hold
                    // the period in Closing at a time.
                    command.CommandText = @"
UPDATE accounting_periods
SET status='Closing'
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status='Open';";
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@year", year);
                    command.Parameters.AddWithValue("@month", month);
                    // A count other than one means the row was absent or not Open. The exception
                    // rolls back before any run or check row is written.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Accounting period must exist and be Open before close.");
                    }
                }

                // The run row has to exist before any check runs, because AddCheck stores
                // result.RunId on each check-item row it inserts.
                result.RunId = BeginRun(
                    connection,
                    tx,
                    organizationId,
                    year,
                    month,
                    userId,
                    utcNow);
                // The prefix is zero-padded, so year 2024 and month 3 give "2024-03". It works
                // with substr(date,1,7)=@prefix to select a month. Zero-padded printf('%04d-%02d')
                // strings compare correctly as text. date(@prefix||'-01','start of month','+1
                // month','-1 day') yields the month's last day, for example "2024-02-01" →
                // "2024-03-01" → "2024-02-29".
                string periodPrefix = year.ToString("D4") + "-" + month.ToString("D2");

                // The query returns 1 or 0, so a failure reports Count=1. It blocks when a
                // recognition run for exactly this month is still Prepared, Applying,
                // PartiallyApplied or NeedsReview. It also blocks when any installment of an
                // Active schedule dated at or before the month has planned_minor above its
                // unreversed evidence. Example: planned 1000, evidence 600 and 400 with the 400
                // reversed gives 600, so it blocks.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "ACCRUAL_DEFERRAL_CLOSE",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM accrual_recognition_runs r WHERE r.organization_id=@organization AND r.year=CAST(substr(@prefix,1,4) AS INTEGER) AND r.month=CAST(substr(@prefix,6,2) AS INTEGER) AND r.state IN('Prepared','Applying','PartiallyApplied','NeedsReview')) OR EXISTS(SELECT 1 FROM accrual_schedule_installments i JOIN accrual_schedules s ON s.id=i.schedule_id WHERE s.organization_id=@organization AND s.state='Active' AND (printf('%04d-%02d',i.year,i.month)<=@prefix) AND i.planned_minor>COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0)) THEN 1 ELSE 0 END;",
                    organizationId,
                    periodPrefix,
                    "Accrual/deferral recognition through the closing month is complete.",
                    "Unresolved accrual/deferral recognition remains through the closing month.",
                    utcNow);
                // Interest runs at or before the month in an unfinished state block. For each kind
                // and currency held by Active or Closed instruments, only the highest-id
                // reconciliation run dated exactly on month end counts, and it must be Match with
                // a fresh freshness row. An older Match run does not help once a newer non-Match
                // run exists for that date.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "FINANCING_CLOSE",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM financing_interest_runs r WHERE r.organization_id=@organization AND (printf('%04d-%02d',r.year,r.month)<=@prefix) AND r.state IN('Prepared','Applying','PartiallyApplied','NeedsReview')) OR EXISTS(SELECT 1 FROM (SELECT f.kind,f.currency_code FROM financing_instruments f WHERE f.organization_id=@organization AND f.state IN('Active','Closed') GROUP BY f.kind,f.currency_code) x WHERE NOT EXISTS(SELECT 1 FROM financing_reconciliation_runs rr WHERE rr.id=(SELECT MAX(z.id) FROM financing_reconciliation_runs z WHERE z.organization_id=@organization AND z.kind=x.kind AND z.currency_code=x.currency_code AND date(z.as_of_date_local)=date(@prefix||'-01','start of month','+1 month','-1 day')) AND rr.status='Match' AND EXISTS(SELECT 1 FROM financing_reconciliation_freshness fr WHERE fr.run_id=rr.id AND fr.is_fresh=1))) THEN 1 ELSE 0 END;",
                    organizationId,
                    periodPrefix,
                    "Financing interest runs and month-end reconciliations are resolved.",
                    "Unresolved financing interest run or missing/different financing reconciliation blocks period close.",
                    utcNow);
                // The organization may be the source or the target of a transfer pair. Pairs dated
                // through month end that are still Draft, Prepared or NeedsReview block. Every
                // partner and currency seen in posting or opening-balance evidence needs its
                // highest-id month-end reconciliation run to be Match and fresh.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INTERCOMPANY_CLOSE",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM intercompany_transfer_pairs p WHERE (p.source_organization_id=@organization OR p.target_organization_id=@organization) AND date(p.transfer_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day') AND p.state IN('Draft','Prepared','NeedsReview')) OR EXISTS(SELECT 1 FROM (SELECT p.id partner_id,e.currency_code FROM intercompany_partners p JOIN (SELECT organization_id,partner_id,currency_code FROM intercompany_posting_evidence UNION SELECT organization_id,partner_id,currency_code FROM intercompany_opening_balance_evidence) e ON e.organization_id=p.organization_id AND e.partner_id=p.id WHERE p.organization_id=@organization GROUP BY p.id,e.currency_code) x WHERE NOT EXISTS(SELECT 1 FROM intercompany_reconciliation_runs rr JOIN intercompany_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.id=(SELECT MAX(z.id) FROM intercompany_reconciliation_runs z WHERE z.organization_id=@organization AND z.partner_id=x.partner_id AND z.currency_code=x.currency_code AND date(z.as_of_date_local)=date(@prefix||'-01','start of month','+1 month','-1 day')) AND rr.organization_id=@organization AND rr.partner_id=x.partner_id AND rr.currency_code=x.currency_code AND date(rr.as_of_date_local)=date(@prefix||'-01','start of month','+1 month','-1 day') AND rr.status='Match' AND f.is_fresh=1)) THEN 1 ELSE 0 END;",
                    organizationId,
                    periodPrefix,
                    "Intercompany pairs and month-end reconciliations are resolved.",
                    "Unresolved intercompany pair or missing/stale reconciliation blocks period close.",
                    utcNow);
                // Provision runs compare period_ym as text against the prefix, which includes
                // earlier months. An Active policy with any movement through month end needs its
                // highest-id reconciliation run dated on month end to be Match and fresh. Policies
                // without movements are not checked.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "PROVISION_CLOSE",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM provision_runs r WHERE r.organization_id=@organization AND r.period_ym<=@prefix AND r.state IN('Prepared','Applying','NeedsReview')) OR EXISTS(SELECT 1 FROM provision_policies p WHERE p.organization_id=@organization AND p.state='Active' AND EXISTS(SELECT 1 FROM provision_movements m WHERE m.policy_id=p.id AND date(m.movement_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day')) AND NOT EXISTS(SELECT 1 FROM provision_reconciliation_runs rr JOIN provision_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.id=(SELECT MAX(x.id) FROM provision_reconciliation_runs x WHERE x.policy_id=p.id AND date(x.as_of_date_local)=date(@prefix||'-01','start of month','+1 month','-1 day')) AND rr.status='Match' AND f.is_fresh=1)) THEN 1 ELSE 0 END;",
                    organizationId,
                    periodPrefix,
                    "Provision runs and month-end reconciliations are resolved.",
                    "Unresolved provision run or missing/stale provision reconciliation blocks period close.",
                    utcNow);
                // Any evidence-gap row for the organization blocks, whatever its date. For each
                // currency with movements through month end, any month-end reconciliation run that
                // is Match and fresh satisfies the check; unlike the checks above, it need not be
                // the latest run.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INDIRECT_TAX_CLOSE",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM indirect_tax_evidence_gaps g WHERE g.organization_id=@organization) OR EXISTS(SELECT 1 FROM (SELECT m.currency_code FROM indirect_tax_movements m WHERE m.organization_id=@organization AND date(m.movement_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day') GROUP BY m.currency_code HAVING NOT EXISTS(SELECT 1 FROM indirect_tax_reconciliation_runs rr JOIN indirect_tax_reconciliation_freshness f ON f.run_id=rr.id WHERE rr.organization_id=@organization AND rr.currency_code=m.currency_code AND date(rr.as_of_date_local)=date(@prefix||'-01','start of month','+1 month','-1 day') AND rr.status='Match' AND f.is_fresh=1))) THEN 1 ELSE 0 END;",
                    organizationId,
                    periodPrefix,
                    "Indirect-tax evidence and month-end reconciliations are resolved.",
                    "Indirect-tax evidence gap or missing/stale reconciliation blocks period close.",
                    utcNow);
                // When no Active template has an Approved revision effective on month end, the
                // query returns 0 and the check passes. Otherwise a Finalized, fresh checklist run
                // for exactly this month must point to the effective revision with the highest
                // revision_no, ties broken by id. That run must also have no required task outside
                // Completed.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "MONTH_END_MANUAL_CHECKLIST",
                    "Blocker",
                    @"SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM month_end_checklist_revisions r JOIN month_end_checklist_templates t ON t.id=r.template_id WHERE t.organization_id=@organization AND t.state='Active' AND r.state='Approved' AND date(r.effective_from)<=date(@prefix||'-01','start of month','+1 month','-1 day') AND (r.effective_to IS NULL OR date(r.effective_to)>=date(@prefix||'-01','start of month','+1 month','-1 day'))) THEN 0 WHEN EXISTS(SELECT 1 FROM month_end_checklist_runs x JOIN month_end_checklist_freshness f ON f.run_id=x.id WHERE x.organization_id=@organization AND printf('%04d-%02d',x.year,x.month)=@prefix AND x.state='Finalized' AND f.is_fresh=1 AND x.revision_id=(SELECT r.id FROM month_end_checklist_revisions r JOIN month_end_checklist_templates t ON t.id=r.template_id WHERE t.organization_id=@organization AND t.state='Active' AND r.state='Approved' AND date(r.effective_from)<=date(@prefix||'-01','start of month','+1 month','-1 day') AND (r.effective_to IS NULL OR date(r.effective_to)>=date(@prefix||'-01','start of month','+1 month','-1 day')) ORDER BY r.revision_no DESC,r.id DESC LIMIT 1) AND NOT EXISTS(SELECT 1 FROM month_end_checklist_run_tasks rt WHERE rt.run_id=x.id AND rt.is_required=1 AND rt.state<>'Completed') ORDER BY x.id DESC LIMIT 1) THEN 0 ELSE 1 END;",
                    organizationId,
                    periodPrefix,
                    "Configured month-end manual checklist is finalized and fresh.",
                    "Configured month-end manual checklist is missing, incomplete or stale.",
                    utcNow);
                // Only requests still Submitted count. The period is taken from the document's
                // accounting date, not from the request, so a request on a document dated in
                // another month does not block this one.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "DOCUMENT_APPROVAL_PENDING",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_document_approval_requests r
JOIN accounting_documents d ON d.id=r.accounting_document_id
WHERE r.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND r.state='Submitted';",
                    organizationId,
                    periodPrefix,
                    "No document approval requests remain undecided in the closing period.",
                    "Document approval requests await a decision in the closing period.",
                    utcNow);
                // The pack is fresh only if its recorded maximum journal entry id and line id
                // equal the current maxima among entries dated through month end, where COALESCE
                // makes an empty ledger 0. Example: a pack sealed at entry 500 goes stale once
                // entry 501, dated in the month, is added. Entries dated after month end do not
                // affect it.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "FINANCIAL_CLOSE_PACK",
                    "Blocker",
                    @"SELECT CASE WHEN EXISTS(SELECT 1 FROM financial_close_runs r JOIN financial_statement_packs p ON p.id=r.pack_id WHERE r.organization_id=@organization AND printf('%04d-%02d',r.year,r.month)=@prefix AND r.state='Finalized' AND p.state='Sealed' AND p.source_max_journal_entry_id=(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=@organization AND date(e.entry_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day')) AND p.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=@organization AND date(e.entry_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day'))) THEN 0 ELSE 1 END;",
                    organizationId,
                    periodPrefix,
                    "A finalized, fresh management financial close pack exists.",
                    "A finalized, fresh management financial close pack is required before period close.",
                    utcNow);
                // This check counts only documents dated within the closing month; Draft documents
                // of earlier months are not counted here.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "DRAFT_DOCUMENTS",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_documents
WHERE organization_id=@organization
  AND substr(accounting_date_local,1,7)=@prefix
  AND status='Draft';",
                    organizationId,
                    periodPrefix,
                    "No Draft accounting documents remain in the closing period.",
                    "Draft accounting documents remain in the closing period.",
                    utcNow);

                // A Posted or Reversed document counts when no journal entry of the same
                // organization in Posted or Reversed state references it. A journal entry in any
                // other state does not satisfy the check.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "DOCUMENT_LEDGER_LINK",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_documents d
WHERE d.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND d.status IN ('Posted','Reversed')
  AND NOT EXISTS(
      SELECT 1
      FROM journal_entries e
      WHERE e.accounting_document_id=d.id
        AND e.organization_id=d.organization_id
        AND e.state IN ('Posted','Reversed')
  );",
                    organizationId,
                    periodPrefix,
                    "Every Posted/Reversed accounting document has durable ledger evidence.",
                    "A Posted/Reversed accounting document has no effective ledger evidence.",
                    utcNow);

                // Only the latest verification run per attachment, by highest id, decides. An
                // attachment with no verification run yields NULL, the comparison with 'Match' is
                // then not true, and that attachment is not counted.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "DOCUMENT_ATTACHMENT_INTEGRITY",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_document_attachments a
JOIN accounting_documents d ON d.id=a.accounting_document_id
WHERE d.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND (SELECT v.status FROM accounting_document_attachment_verification_runs v WHERE v.attachment_id=a.id ORDER BY v.id DESC LIMIT 1)<>'Match';",
                    organizationId,
                    periodPrefix,
                    "All primary-document attachments have a latest Match verification.",
                    "A primary-document attachment has a latest integrity mismatch. Verify all attachments and restore damaged evidence before close.",
                    utcNow);

                // This uses the same latest-run rule as the attachment check. An artifact with no
                // verification run compares as NULL and is not counted.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "DOCUMENT_PRINT_ARTIFACT_INTEGRITY",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_document_print_artifacts a
JOIN accounting_documents d ON d.id=a.accounting_document_id
WHERE d.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND (SELECT v.status FROM accounting_document_print_verification_runs v WHERE v.artifact_id=a.id ORDER BY v.id DESC LIMIT 1)<>'Match';",
                    organizationId,
                    periodPrefix,
                    "All archived document PDF artifacts have a latest Match verification.",
                    "An archived document PDF has a latest integrity mismatch. Verify the PDF archive and restore Accounting.db from a verified backup before close.",
                    utcNow);

                // The inner join means only entries with at least one line appear. An entry counts
                // when it has a single line or unequal debit and credit totals. Example: one line
                // of 100 debit fails on the line count even though no second line exists to
                // compare against.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "LEDGER_ENTRY_BALANCE",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM (
  SELECT e.id
  FROM journal_entries e
  JOIN journal_entry_lines l ON l.journal_entry_id=e.id
  WHERE e.organization_id=@organization
    AND substr(e.entry_date_local,1,7)=@prefix
    AND e.state IN ('Posted','Reversed')
  GROUP BY e.id
  HAVING COUNT(*)<2 OR SUM(l.debit_minor)<>SUM(l.credit_minor)
);",
                    organizationId,
                    periodPrefix,
                    "Every effective JournalEntry in the period is balanced.",
                    "Unbalanced or incomplete JournalEntry detected.",
                    utcNow);

                // Rows still Imported, Matched or NeedsReview are unresolved. Every other state,
                // such as Posted or Ignored, passes.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "BANK_RECONCILIATION",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id=l.import_id
WHERE i.organization_id=@organization
  AND substr(l.transaction_date_local,1,7)=@prefix
  AND l.state IN ('Imported','Matched','NeedsReview');",
                    organizationId,
                    periodPrefix,
                    "All imported bank rows in the period are Posted or explicitly Ignored.",
                    "Unresolved bank statement rows remain in the closing period.",
                    utcNow);

                // Posted rows need at least one bank_application_evidence row; the check requires
                // existence only and does not compare amounts.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "BANK_POSTED_EVIDENCE",
                    "Blocker",
                    @"SELECT COUNT(*) FROM bank_statement_lines l JOIN bank_statement_imports i ON i.id=l.import_id WHERE i.organization_id=@organization AND substr(l.transaction_date_local,1,7)=@prefix AND l.state='Posted' AND NOT EXISTS(SELECT 1 FROM bank_application_evidence e WHERE e.bank_statement_line_id=l.id);",
                    organizationId,
                    periodPrefix,
                    "Every Posted bank row has independently verified bank-ledger evidence.",
                    "A Posted bank row lacks verified bank-ledger evidence.",
                    utcNow);
                // This is evaluated per bank account used in the month. The highest-id run whose
                // statement range covers the whole month must be Match with zero unresolved lines.
                // Its line_count must equal the current number of lines in its range. Every
                // current line in that range needs an item with the same state and the same
                // evidence flag. Importing a line, changing a line's state or adding evidence
                // after the run makes it stale.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "BANK_RECONCILIATION_RUN",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM (
 SELECT i.bank_account_id
 FROM bank_statement_lines l
 JOIN bank_statement_imports i ON i.id=l.import_id
 WHERE i.organization_id=@organization AND substr(l.transaction_date_local,1,7)=@prefix
 GROUP BY i.bank_account_id
 HAVING NOT EXISTS(
  SELECT 1
  FROM bank_reconciliation_runs r
  WHERE r.id=(
   SELECT MAX(x.id) FROM bank_reconciliation_runs x
   WHERE x.organization_id=@organization AND x.bank_account_id=i.bank_account_id
     AND date(x.statement_from_local)<=date(@prefix||'-01')
     AND date(x.statement_to_local)>=date(@prefix||'-01','start of month','+1 month','-1 day'))
    AND r.status='Match' AND r.unresolved_line_count=0
    AND r.line_count=(
     SELECT COUNT(*) FROM bank_statement_lines current_line
     JOIN bank_statement_imports current_import ON current_import.id=current_line.import_id
     WHERE current_import.organization_id=@organization AND current_import.bank_account_id=i.bank_account_id
       AND date(current_line.transaction_date_local) BETWEEN date(r.statement_from_local) AND date(r.statement_to_local))
    AND NOT EXISTS(
     SELECT 1 FROM bank_statement_lines current_line
     JOIN bank_statement_imports current_import ON current_import.id=current_line.import_id
     LEFT JOIN bank_reconciliation_items item
       ON item.bank_reconciliation_run_id=r.id AND item.bank_statement_line_id=current_line.id
     WHERE current_import.organization_id=@organization AND current_import.bank_account_id=i.bank_account_id
       AND date(current_line.transaction_date_local) BETWEEN date(r.statement_from_local) AND date(r.statement_to_local)
       AND (item.id IS NULL OR item.line_state<>current_line.state
            OR item.evidence_present<>CASE WHEN EXISTS(
                SELECT 1 FROM bank_application_evidence evidence
                WHERE evidence.bank_statement_line_id=current_line.id) THEN 1 ELSE 0 END))
  )
);",
                    organizationId,
                    periodPrefix,
                    "Each bank account used in the month has a current covering Match reconciliation run.",
                    "A bank account in the closing month has no current covering successful reconciliation run.",
                    utcNow);

                // Only lines carrying a dimension of type code CashAccount are considered. Lines
                // of effective entries dated in the month need a cash_ledger_evidence row.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "CASH_LEDGER_EVIDENCE",
                    "Blocker",
                    @"SELECT COUNT(*) FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='CashAccount' WHERE j.organization_id=@organization AND substr(j.entry_date_local,1,7)=@prefix AND j.state IN('Posted','Reversed') AND NOT EXISTS(SELECT 1 FROM cash_ledger_evidence e WHERE e.journal_entry_line_id=l.id);",
                    organizationId,
                    periodPrefix,
                    "Every CashAccount journal line in the month has immutable cash evidence.",
                    "A CashAccount journal line in the closing month lacks cash evidence.",
                    utcNow);
                // A cash-day session in any of these three states blocks. Sessions in the month
                // that were never started have no row and are not counted.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "CASH_DAY_REVIEW",
                    "Blocker",
                    @"SELECT COUNT(*) FROM cash_day_sessions WHERE organization_id=@organization AND substr(cash_date_local,1,7)=@prefix AND state IN('Open','Frozen','NeedsReview');",
                    organizationId,
                    periodPrefix,
                    "All started cash-day sessions in the month are reconciled.",
                    "An Open/Frozen/NeedsReview cash day remains in the closing month.",
                    utcNow);
                // For each cash account with evidence in the month, the last movement date is
                // found first. A Reconciled session dated between that date and month end must
                // exist whose highest-id run is Match. No evidence for that account dated through
                // month end may have an id above the run's source_max_evidence_id, so
                // later-entered movements make the reconciliation stale.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "CASH_RECONCILIATION",
                    "Blocker",
                    @"SELECT COUNT(*) FROM (SELECT e.cash_account_id,MAX(date(e.entry_date_local)) last_date FROM cash_ledger_evidence e WHERE e.organization_id=@organization AND substr(e.entry_date_local,1,7)=@prefix GROUP BY e.cash_account_id HAVING NOT EXISTS(SELECT 1 FROM cash_day_sessions s JOIN cash_reconciliation_runs r ON r.id=(SELECT MAX(x.id) FROM cash_reconciliation_runs x WHERE x.cash_day_session_id=s.id) WHERE s.organization_id=@organization AND s.cash_account_id=e.cash_account_id AND s.state='Reconciled' AND r.status='Match' AND date(s.cash_date_local)>=last_date AND date(s.cash_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day') AND NOT EXISTS(SELECT 1 FROM cash_ledger_evidence later WHERE later.organization_id=@organization AND later.cash_account_id=e.cash_account_id AND date(later.entry_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day') AND later.id>r.source_max_evidence_id)) );",
                    organizationId,
                    periodPrefix,
                    "Each cash account used in the month has a covering successful reconciliation after its last movement.",
                    "A cash account used in the closing month has no current covering Match reconciliation.",
                    utcNow);
                // Only Posted documents of the three accountable types are checked. Their total
                // must equal the sum of their unreversed allocations. Example: total 500,
                // allocations 300 and 200 with the 200 reversed gives 300, which differs from 500
                // and is counted; no allocations gives 0.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "ACCOUNTABLE_SETTLEMENT_TARGET",
                    "Blocker",
                    @"SELECT COUNT(*) FROM accounting_documents d WHERE d.organization_id=@organization AND substr(d.accounting_date_local,1,7)=@prefix AND d.status='Posted' AND d.document_type IN('AccountableExpenseReport','AccountableAdvanceReturn','AccountableReimbursementPayment') AND d.total_minor<>COALESCE((SELECT SUM(a.amount_minor) FROM accountable_settlement_allocations a WHERE a.settlement_document_id=d.id AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events x WHERE x.allocation_id=a.id)),0);",
                    organizationId,
                    periodPrefix,
                    "Every accountable settlement document in the month is fully allocated.",
                    "A Posted accountable settlement document is not fully allocated.",
                    utcNow);
                // Allocations count when they are unreversed and either the source document or the
                // settlement document is not Posted. The month is taken from the settlement
                // document's date.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "ACCOUNTABLE_ALLOCATION_STATE",
                    "Blocker",
                    @"SELECT COUNT(*) FROM accountable_settlement_allocations a JOIN accounting_documents t ON t.id=a.settlement_document_id WHERE a.organization_id=@organization AND substr(t.accounting_date_local,1,7)=@prefix AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events x WHERE x.allocation_id=a.id) AND ((SELECT status FROM accounting_documents WHERE id=a.source_document_id)<>'Posted' OR t.status<>'Posted');",
                    organizationId,
                    periodPrefix,
                    "Active accountable allocations reference only Posted source/settlement documents.",
                    "An active accountable allocation references a non-Posted document.",
                    utcNow);
                // This query has no date filter and no @prefix, so null is passed for the prefix.
                // Every unresolved inbox row mapped to the organization through an active mapping
                // blocks any month's close.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INTEGRATION_PENDING",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM integration_inbox i
JOIN integration_organization_map m
  ON m.connection_id=i.connection_id
 AND m.source_organization_key=i.organization_external_key
 AND m.organization_id=@organization
 AND m.is_active=1
WHERE i.state IN ('Received','Processing','NeedsReview');",
                    organizationId,
                    null,
                    "No unresolved integration events remain for the Organization.",
                    "Unresolved integration events remain. This v0.12 gate is intentionally conservative because generic Inbox rows do not yet carry an authoritative accounting-local date.",
                    utcNow);

                // The type list is repeated verbatim in the next check; changing which documents
                // are stock-bearing means editing both lists.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INVENTORY_EVIDENCE",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_documents d
WHERE d.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND d.status IN ('Posted','Reversed')
  AND d.document_type IN ('RetailSale','CustomerReturn','GoodsReceipt','StockOpeningBalance','StocktakeShortage','StocktakeSurplus','InventoryTransfer','InventoryWriteOff')
  AND NOT EXISTS(
      SELECT 1 FROM inventory_application_evidence e
      WHERE e.accounting_document_id=d.id AND e.is_stock_bearing=1
  );",
                    organizationId,
                    periodPrefix,
                    "Every stock-bearing document has Inventory Register evidence.",
                    "A stock-bearing document has no Inventory Register evidence.",
                    utcNow);

                // For each stock-bearing document, exactly one active RetailInventory binding must
                // be effective on its date. The net debit minus credit on that account from the
                // document's effective entries must equal the net In minus Out movement cost.
                // Example: receipt In cost 1200 with a 1200 debit passes, a 1000 debit is counted,
                // and two effective bindings are counted regardless of amounts.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INVENTORY_LEDGER_RECONCILIATION",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_documents d
WHERE d.organization_id=@organization
  AND substr(d.accounting_date_local,1,7)=@prefix
  AND d.status IN ('Posted','Reversed')
  AND d.document_type IN ('RetailSale','CustomerReturn','GoodsReceipt','StockOpeningBalance','StocktakeShortage','StocktakeSurplus','InventoryTransfer','InventoryWriteOff')
  AND (
    (
      SELECT COUNT(*)
      FROM account_role_bindings b
      JOIN accounts a ON a.id=b.account_id
      WHERE b.organization_id=d.organization_id
        AND b.role_code='RetailInventory'
        AND b.effective_from<=substr(d.accounting_date_local,1,10)
        AND (b.effective_to IS NULL OR b.effective_to>=substr(d.accounting_date_local,1,10))
        AND a.is_active=1
    )<>1
    OR
    COALESCE((
      SELECT SUM(l.debit_minor-l.credit_minor)
      FROM journal_entries j
      JOIN journal_entry_lines l ON l.journal_entry_id=j.id
      WHERE j.accounting_document_id=d.id
        AND j.state IN ('Posted','Reversed')
        AND l.account_id=(
          SELECT b.account_id
          FROM account_role_bindings b
          JOIN accounts a ON a.id=b.account_id
          WHERE b.organization_id=d.organization_id
            AND b.role_code='RetailInventory'
            AND b.effective_from<=substr(d.accounting_date_local,1,10)
            AND (b.effective_to IS NULL OR b.effective_to>=substr(d.accounting_date_local,1,10))
            AND a.is_active=1
          ORDER BY b.id
          LIMIT 1
        )
    ),0)
    <>
    COALESCE((
      SELECT SUM(CASE WHEN m.direction='In' THEN m.cost_total_minor ELSE -m.cost_total_minor END)
      FROM inventory_movements m
      WHERE m.accounting_document_id=d.id
    ),0)
  );",
                    organizationId,
                    periodPrefix,
                    "Inventory Register value agrees with the financial inventory account.",
                    "Inventory Register and financial inventory account disagree.",
                    utcNow);

                // The sums are cumulative over every movement through the closing month, not just
                // this month. Example: 5 units in at 100 and 5 units out at 90 leaves quantity 0
                // and value 10, so that product and warehouse are counted.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INVENTORY_VALUE_WITHOUT_QUANTITY",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM (
  SELECT
    product_dimension_value_id,
    warehouse_dimension_value_id,
    SUM(CASE WHEN direction='In' THEN quantity_microunits ELSE -quantity_microunits END) qty,
    SUM(CASE WHEN direction='In' THEN cost_total_minor ELSE -cost_total_minor END) value
  FROM inventory_movements
  WHERE organization_id=@organization
    AND substr(movement_date_local,1,7)<=@prefix
  GROUP BY product_dimension_value_id,warehouse_dimension_value_id
  HAVING qty=0 AND value<>0
);",
                    organizationId,
                    periodPrefix,
                    "No zero-quantity Product/Warehouse retains a non-zero inventory value.",
                    "A zero-quantity Product/Warehouse retains a non-zero inventory value.",
                    utcNow);

                // Sessions dated through the month block while Draft, Counting or Frozen. A
                // Reviewed session with a counted line differing from expected blocks unless some
                // adjustment batch exists in which every Shortage line's and every Surplus line's
                // document is Posted. Lines with no counted quantity never create a variance.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INVENTORY_STOCKTAKE",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM inventory_count_sessions s
WHERE s.organization_id=@organization
  AND substr(s.count_date_local,1,7)<=@prefix
  AND (
    s.status IN ('Draft','Counting','Frozen')
    OR (
      s.status='Reviewed'
      AND EXISTS(
        SELECT 1 FROM inventory_count_lines l
        WHERE l.session_id=s.id
          AND l.counted_quantity_microunits IS NOT NULL
          AND l.counted_quantity_microunits<>l.expected_quantity_microunits
      )
      AND NOT EXISTS(
        SELECT 1
        FROM inventory_count_adjustment_batches b
        WHERE b.inventory_count_session_id=s.id
          AND NOT EXISTS(
            SELECT 1
            FROM inventory_count_adjustment_lines al
            WHERE al.batch_id=b.id
              AND (
                (al.variance_kind='Shortage' AND NOT EXISTS(
                  SELECT 1 FROM accounting_documents ad
                  WHERE ad.id=b.shortage_document_id AND ad.status='Posted'
                ))
                OR
                (al.variance_kind='Surplus' AND NOT EXISTS(
                  SELECT 1 FROM accounting_documents ad
                  WHERE ad.id=b.surplus_document_id AND ad.status='Posted'
                ))
              )
          )
      )
    )
  );",
                    organizationId,
                    periodPrefix,
                    "No unfinished stocktake or unadjusted reviewed variance remains.",
                    "An unfinished stocktake or reviewed variance remains unresolved.",
                    utcNow);

                // The year and month overload is used because the table stores separate columns.
                // The condition covers all earlier years, plus earlier and equal months of this
                // year, so a stuck run from any past period also blocks.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "FIXED_ASSET_DEPRECIATION_RUNS",
                    "Blocker",
                    @"SELECT COUNT(*) FROM fixed_asset_depreciation_runs WHERE organization_id=@organization AND (year<@year OR (year=@year AND month<=@month)) AND state IN('Prepared','Applying','PartiallyApplied','NeedsReview');",
                    organizationId,
                    year,
                    month,
                    "No unresolved FixedAsset depreciation run remains through this period.",
                    "An unresolved FixedAsset depreciation run blocks period close.",
                    utcNow);
                // The left join keeps assets with no movements; they sum to zero and pass. An
                // asset counts when cumulative gross cost or accumulated depreciation is negative,
                // when depreciation exceeds cost, or when it is Disposed with either total
                // non-zero. Example: cost 1000 with depreciation 1200 is counted, as is a Disposed
                // asset at 1000 and 1000.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "FIXED_ASSET_BALANCES",
                    "Blocker",
                    @"SELECT COUNT(*) FROM (SELECT a.id,a.status,SUM(COALESCE(m.gross_cost_delta_minor,0)) g,SUM(COALESCE(m.accumulated_depreciation_delta_minor,0)) acc FROM fixed_assets a LEFT JOIN fixed_asset_movements m ON m.fixed_asset_id=a.id AND substr(m.movement_date_local,1,7)<=@prefix WHERE a.organization_id=@organization GROUP BY a.id,a.status HAVING g<0 OR acc<0 OR acc>g OR (a.status='Disposed' AND (g<>0 OR acc<>0)) );",
                    organizationId,
                    periodPrefix,
                    "FixedAsset register balances are valid through the closing period.",
                    "Invalid or non-zero disposed FixedAsset balance blocks period close.",
                    utcNow);

                // This is the only check registered with severity Warning. Whether it can stop a
                // close depends on PeriodClosePolicy.HasBlockers, but its row and result entry are
                // written like any other check.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "INVENTORY_NEGATIVE_STOCK",
                    "Warning",
                    @"SELECT COUNT(*)
FROM (
  SELECT
    product_dimension_value_id,
    warehouse_dimension_value_id,
    SUM(CASE WHEN direction='In' THEN quantity_microunits ELSE -quantity_microunits END) qty
  FROM inventory_movements
  WHERE organization_id=@organization
    AND substr(movement_date_local,1,7)<=@prefix
  GROUP BY product_dimension_value_id,warehouse_dimension_value_id
  HAVING qty<0
);",
                    organizationId,
                    periodPrefix,
                    "No negative inventory balances exist.",
                    "Negative inventory balances exist. They are allowed but require attention.",
                    utcNow);


                // This check is cumulative through the month. Posted lines on any account bound to
                // CustomerReceivable or SupplierPayable, with no regard to binding dates, whose
                // document has a counterparty need either an obligation or a source row
                // referencing the line.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "COUNTERPARTY_SETTLEMENT_EVIDENCE",
                    "Blocker",
                    @"SELECT COUNT(*) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN accounting_documents d ON d.id=e.accounting_document_id WHERE e.organization_id=@organization AND substr(e.entry_date_local,1,7)<=@prefix AND e.state='Posted' AND d.counterparty_id IS NOT NULL AND l.account_id IN(SELECT account_id FROM account_role_bindings WHERE organization_id=@organization AND role_code IN('CustomerReceivable','SupplierPayable')) AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligations o WHERE o.source_journal_entry_line_id=l.id) AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_sources s WHERE s.source_journal_entry_line_id=l.id);",
                    organizationId,
                    periodPrefix,
                    "Every receivable/payable ledger line through the period has settlement evidence.",
                    "A receivable/payable ledger line lacks counterparty settlement evidence.",
                    utcNow);
                // Pairs come from all obligations and sources of the organization, with no date
                // limit. Each pair needs a Match run dated at or after month end whose six
                // recorded maxima equal the current organization-wide maximum ids. A new
                // obligation, source, allocation or reversal for any counterparty therefore makes
                // every pair's run stale.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "COUNTERPARTY_SETTLEMENT_RECONCILIATION",
                    "Blocker",
                    @"WITH pairs AS(SELECT counterparty_id,currency_code FROM counterparty_settlement_obligations WHERE organization_id=@organization UNION SELECT counterparty_id,currency_code FROM counterparty_settlement_sources WHERE organization_id=@organization) SELECT COUNT(*) FROM pairs p WHERE NOT EXISTS(SELECT 1 FROM counterparty_settlement_reconciliation_runs r WHERE r.organization_id=@organization AND r.counterparty_id=p.counterparty_id AND r.currency_code=p.currency_code AND r.status='Match' AND date(r.as_of_date_local)>=date(@prefix||'-01','start of month','+1 month','-1 day') AND r.source_max_obligation_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_obligations WHERE organization_id=@organization) AND r.source_max_source_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_sources WHERE organization_id=@organization) AND r.source_max_allocation_id=(SELECT COALESCE(MAX(id),0) FROM counterparty_settlement_allocations WHERE organization_id=@organization) AND r.source_max_obligation_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_obligation_reversals x JOIN counterparty_settlement_obligations o ON o.id=x.obligation_id WHERE o.organization_id=@organization) AND r.source_max_source_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_source_reversals x JOIN counterparty_settlement_sources s ON s.id=x.source_id WHERE s.organization_id=@organization) AND r.source_max_allocation_reversal_id=(SELECT COALESCE(MAX(x.id),0) FROM counterparty_settlement_allocation_reversals x JOIN counterparty_settlement_allocations a ON a.id=x.allocation_id WHERE a.organization_id=@organization));",
                    organizationId,
                    periodPrefix,
                    "Every counterparty with settlement activity has a covering Match reconciliation.",
                    "Counterparty AR/AP reconciliation is missing or different.",
                    utcNow);
                // Runs in Draft, Calculated, Applying or NeedsReview through the closing month
                // block, including runs from earlier periods.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "PAYROLL_RUNS",
                    "Blocker",
                    @"SELECT COUNT(*) FROM payroll_runs WHERE organization_id=@organization AND (year<@year OR (year=@year AND month<=@month)) AND state IN('Draft','Calculated','Applying','NeedsReview');",
                    organizationId,
                    year,
                    month,
                    "No unresolved payroll run remains through this period.",
                    "An unresolved payroll run blocks period close.",
                    utcNow);
                // Every calculation row of a run through this period needs a posting-evidence row
                // that references it.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "PAYROLL_POSTING_EVIDENCE",
                    "Blocker",
                    @"SELECT COUNT(*) FROM payroll_calculation_evidence e JOIN payroll_runs r ON r.id=e.run_id WHERE r.organization_id=@organization AND (r.year<@year OR (r.year=@year AND r.month<=@month)) AND NOT EXISTS(SELECT 1 FROM payroll_posting_evidence p WHERE p.calculation_id=e.id);",
                    organizationId,
                    year,
                    month,
                    "Every payroll calculation through the period has posting evidence.",
                    "A payroll calculation lacks posting evidence.",
                    utcNow);
                // This is the only query needing year, month and the prefix, hence the four-value
                // overload. Currencies come from payroll runs through the month and from
                // opening-balance evidence through month end. Each needs a fresh Match
                // reconciliation dated on or after month end.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "PAYROLL_RECONCILIATION",
                    "Blocker",
                    @"SELECT COUNT(*) FROM (SELECT DISTINCT currency_code FROM payroll_runs WHERE organization_id=@organization AND (year<@year OR (year=@year AND month<=@month)) UNION SELECT DISTINCT currency_code FROM payroll_opening_balance_evidence WHERE organization_id=@organization AND date(as_of_date_local)<=date(@prefix||'-01','start of month','+1 month','-1 day')) c WHERE NOT EXISTS(SELECT 1 FROM payroll_reconciliation_runs r JOIN payroll_reconciliation_freshness f ON f.run_id=r.id WHERE r.organization_id=@organization AND r.currency_code=c.currency_code AND r.status='Match' AND f.is_fresh=1 AND date(r.as_of_date_local)>=date(@prefix||'-01','start of month','+1 month','-1 day'));",
                    organizationId,
                    year,
                    month,
                    periodPrefix,
                    "Payroll liabilities have a current Match reconciliation.",
                    "Payroll reconciliation is missing, stale or different.",
                    utcNow);

                // Only period rows that exist are checked, and the strict month<@month excludes
                // the period being closed. A month with no row at all does not block.
                AddCountCheck(
                    connection,
                    tx,
                    result,
                    "EARLIER_PERIODS",
                    "Blocker",
                    @"SELECT COUNT(*)
FROM accounting_periods
WHERE organization_id=@organization
  AND (year<@year OR (year=@year AND month<@month))
  AND status<>'Closed';",
                    organizationId,
                    year,
                    month,
                    "All existing earlier accounting periods are Closed.",
                    "An earlier accounting period exists but is not Closed.",
                    utcNow);

                // PeriodEnd gives the last millisecond of the month, so this cumulative check
                // includes every effective entry dated through the closing month.
                AddGlobalBalanceCheck(
                    connection,
                    tx,
                    result,
                    organizationId,
                    PeriodEnd(year, month),
                    utcNow);

                // All checks have been written to the run by now. The policy looks only at the
                // collected result.Checks to decide which branch runs.
                if (PeriodClosePolicy.HasBlockers(result.Checks))
                {
                    // The run is finished before the period is reopened. Its compare-and-set on
                    // Started throws if the run was already finished, which rolls back the whole
                    // blocked attempt.
                    FinishRun(
                        connection,
                        tx,
                        result.RunId,
                        "Blocked",
                        "Period close blocked by readiness checks.",
                        utcNow);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // This compare-and-set reverses the earlier Open to Closing step; it
                        // requires the row to still be Closing.
                        command.CommandText = @"
UPDATE accounting_periods
SET status='Open'
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status='Closing';";
                        command.Parameters.AddWithValue("@organization", organizationId);
                        command.Parameters.AddWithValue("@year", year);
                        command.Parameters.AddWithValue("@month", month);
                        // Zero rows means the period was no longer Closing. The exception rolls
                        // back the transaction, including the Closing update itself.
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException(
                                "Blocked period close could not safely restore Open state.");
                        }
                    }

                    // The audit row records the blocked attempt under the same "YYYY-MM" entity id
                    // format as a successful close.
                    InsertAudit(
                        connection,
                        tx,
                        organizationId,
                        userId,
                        "PERIOD_CLOSE_BLOCKED",
                        year,
                        month,
                        "Readiness blockers exist.",
                        utcNow);

                    result.State = "Blocked";
                    result.Closed = false;
                    result.Message = "Period remains Open. Resolve blockers and run close again.";
                    // The blocked outcome is committed rather than rolled back, so the Blocked
                    // run, its failed check items and the audit entry stay in the database for
                    // review while the period is Open again.
                    tx.Commit();
                    return result;
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // This is the compare-and-set from Closing to Closed for the successful path.
                    // The close time and user are written in the same update.
                    command.CommandText = @"
UPDATE accounting_periods
SET status='Closed',
    closed_at_utc=@now,
    closed_by_user_id=@user
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status='Closing';";
                    // ToUniversalTime leaves a Utc value unchanged but converts a Local or
                    // Unspecified value from the machine's local zone. Callers should therefore
                    // pass a UTC DateTime.
                    command.Parameters.AddWithValue(
                        "@now",
                        utcNow.ToUniversalTime().ToString("o"));
                    // When no user is supplied, the close is stored with a NULL closer.
                    command.Parameters.AddWithValue(
                        "@user",
                        userId.HasValue ? (object)userId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@year", year);
                    command.Parameters.AddWithValue("@month", month);
                    // Zero rows means the period left Closing during this transaction; throwing
                    // rolls back the whole close.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Accounting period Closing -> Closed compare-and-set failed.");
                    }
                }

                // The run is marked Completed before evidence capture, and that capture receives
                // the same run id within the same transaction.
                FinishRun(
                    connection,
                    tx,
                    result.RunId,
                    "Completed",
                    "Accounting period closed.",
                    utcNow);
                // Evidence is captured inside this transaction, so a failure there rolls back the
                // Closed status as well.
                SqliteMonthEndCloseEvidenceService.CaptureWithin(
                    connection,
                    tx,
                    result.RunId,
                    organizationId,
                    year,
                    month,
                    userId,
                    utcNow);
                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    "PERIOD_CLOSED",
                    year,
                    month,
                    "All v0.12 close checks passed.",
                    utcNow);

                result.State = "Completed";
                result.Closed = true;
                result.Message = "Accounting period closed after all blocker checks passed.";
                // A single commit makes the Closed period, the completed run, its check items, the
                // captured evidence and the audit row visible together.
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// This overload serves queries filtered by organization and, optionally, by the "YYYY-MM"
        /// prefix. The scalar is treated as a count: zero passes, anything else fails with the
        /// count appended to the message. CASE queries return 1 or 0, so their failures read
        /// Count=1.
        /// </summary>
        private static void AddCountCheck(
            SqliteConnection connection,
            SqliteTransaction tx,
            PeriodCloseResult result,
            string code,
            string severity,
            string sql,
            long organizationId,
            string prefix,
            string passMessage,
            string failMessage,
            DateTime utcNow)
        {
            long count;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@organization", organizationId);
                // The prefix is bound only when the SQL text mentions it. This lets a caller pass
                // null for a query with no period filter, as the integration check does.
                if (sql.Contains("@prefix"))
                {
                    command.Parameters.AddWithValue("@prefix", prefix);
                }

                // Convert.ToInt64 accepts the integer SQLite returns for COUNT and for CASE
                // results.
                count = Convert.ToInt64(command.ExecuteScalar());
            }

            // The pass message is used unchanged, while a failure gets " Count=N." appended.
            // Example: two draft documents give the message followed by " Count=2.".
            AddCheck(
                connection,
                tx,
                result,
                code,
                severity,
                count == 0,
                count == 0
                    ? passMessage
                    : failMessage + " Count=" + count + ".",
                utcNow);
        }

        private static void AddCountCheck(
            SqliteConnection connection,
            SqliteTransaction tx,
            PeriodCloseResult result,
            string code,
            string severity,
            string sql,
            long organizationId,
            int year,
            int month,
            string passMessage,
            string failMessage,
            DateTime utcNow)
        {
            long count;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                count = Convert.ToInt64(command.ExecuteScalar());
            }

            AddCheck(
                connection,
                tx,
                result,
                code,
                severity,
                count == 0,
                count == 0
                    ? passMessage
                    : failMessage + " Count=" + count + ".",
                utcNow);
        }

        /// <summary>
        /// This overload binds the organization, year, month and prefix unconditionally. It is for
        /// queries that filter by both column pairs and text dates.
        /// </summary>
        private static void AddCountCheck(
            SqliteConnection connection,
            SqliteTransaction tx,
            PeriodCloseResult result,
            string code,
            string severity,
            string sql,
            long organizationId,
            int year,
            int month,
            string prefix,
            string passMessage,
            string failMessage,
            DateTime utcNow)
        {
            long count;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                // Unlike the first overload, the prefix is bound even if the SQL does not
                // reference it.
                command.Parameters.AddWithValue("@prefix", prefix);
                count = Convert.ToInt64(command.ExecuteScalar());
            }

            AddCheck(
                connection,
                tx,
                result,
                code,
                severity,
                count == 0,
                count == 0
                    ? passMessage
                    : failMessage + " Count=" + count + ".",
                utcNow);
        }

        /// <summary>
        /// Sums every line of effective entries dated through periodEnd, across all months, and
        /// passes only when total debit equals total credit. The result is written as the
        /// GLOBAL_TRIAL_BALANCE check.
        /// </summary>
        private static void AddGlobalBalanceCheck(
            SqliteConnection connection,
            SqliteTransaction tx,
            PeriodCloseResult result,
            long organizationId,
            DateTime periodEnd,
            DateTime utcNow)
        {
            long debit = 0;
            long credit = 0;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // COALESCE makes an organization with no entries return 0 and 0, which passes as
                // balanced.
                command.CommandText = @"SELECT
COALESCE(SUM(l.debit_minor),0),
COALESCE(SUM(l.credit_minor),0)
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
WHERE e.organization_id=@organization
  AND e.state IN ('Posted','Reversed')
  AND e.entry_date_local<=@end;";
                command.Parameters.AddWithValue("@organization", organizationId);
                // The bound value is a millisecond text timestamp, and the <= comparison is
                // textual against entry_date_local.
                command.Parameters.AddWithValue("@end", NormalizeLocal(periodEnd));
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate query always yields one row. If it did not, both totals would
                    // stay 0 and the check would pass.
                    if (reader.Read())
                    {
                        debit = reader.GetInt64(0);
                        credit = reader.GetInt64(1);
                    }
                }
            }

            // A failure reports both totals. Example: debit 1500 and credit 1400 gives
            // "Debit=1500, Credit=1400."
            AddCheck(
                connection,
                tx,
                result,
                "GLOBAL_TRIAL_BALANCE",
                "Blocker",
                debit == credit,
                debit == credit
                    ? "Cumulative effective ledger is globally balanced through period end."
                    : "Cumulative ledger imbalance through period end. " +
                      "Debit=" + debit + ", Credit=" + credit + ".",
                utcNow);
        }

        /// <summary>
        /// Records one check in two places: the in-memory result list returned to the caller, and a
        /// period_close_check_items row under result.RunId. RunId must already be set, which Close
        /// ensures by calling BeginRun first.
        /// </summary>
        private static void AddCheck(
            SqliteConnection connection,
            SqliteTransaction tx,
            PeriodCloseResult result,
            string code,
            string severity,
            bool passed,
            string message,
            DateTime utcNow)
        {
            var item = new PeriodCloseCheckItem
            {
                Code = code,
                Severity = severity,
                Passed = passed,
                Message = message
            };
            // The list entry is added before the insert. If the insert throws, the result object
            // is never returned, because the exception leaves Close.
            result.Checks.Add(item);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO period_close_check_items(
run_id,check_code,severity,result,message,created_at_utc)
VALUES(@run,@code,@severity,@result,@message,@now);";
                command.Parameters.AddWithValue("@run", result.RunId);
                command.Parameters.AddWithValue("@code", code);
                command.Parameters.AddWithValue("@severity", severity);
                // Stored outcomes are the strings Pass and Fail, while the severity string is
                // stored exactly as passed.
                command.Parameters.AddWithValue("@result", passed ? "Pass" : "Fail");
                command.Parameters.AddWithValue("@message", message);
                command.Parameters.AddWithValue(
                    "@now",
                    utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a run in state Started with a fresh identifier and returns the new row id. The
        /// id comes from last_insert_rowid() in the same command batch on the same connection.
        /// </summary>
        private static long BeginRun(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            int year,
            int month,
            long? userId,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO period_close_runs(
stable_uid,organization_id,year,month,state,started_at_utc,started_by_user_id)
VALUES(@uid,@organization,@year,@month,'Started',@now,@user);
SELECT last_insert_rowid();";
                // The format-D GUID is upper-cased, which gives a 36-character hyphenated
                // identifier.
                command.Parameters.AddWithValue(
                    "@uid",
                    Guid.NewGuid().ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue(
                    "@user",
                    userId.HasValue ? (object)userId.Value : DBNull.Value);
                // The INSERT returns no rows, so the scalar comes from the following SELECT of the
                // inserted row id.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Moves a run from Started to a final state with a completion time and message. The
        /// state='Started' condition makes a second finish on the same run fail.
        /// </summary>
        private static void FinishRun(
            SqliteConnection connection,
            SqliteTransaction tx,
            long runId,
            string state,
            string message,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"UPDATE period_close_runs
SET state=@state,
    completed_at_utc=@now,
    message=@message
WHERE id=@id
  AND state='Started';";
                command.Parameters.AddWithValue("@state", state);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@message", message);
                command.Parameters.AddWithValue("@id", runId);
                // Zero rows means the run was missing or already finished. Throwing rolls back the
                // caller's transaction.
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Period-close run completion compare-and-set failed.");
                }
            }
        }

        /// <summary>
        /// Writes one audit row with entity type AccountingPeriod. The entity id is the period as
        /// "YYYY-MM", built the same way as the close prefix.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            long? userId,
            string action,
            int year,
            int month,
            string reason,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,reason,created_at_utc)
VALUES(@organization,@user,@action,'AccountingPeriod',@entity,@reason,@now);";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue(
                    "@user",
                    userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                // Example: year 2024 and month 3 give "2024-03", which matches the periodPrefix
                // format used by the checks.
                command.Parameters.AddWithValue(
                    "@entity",
                    year.ToString("D4") + "-" + month.ToString("D2"));
                command.Parameters.AddWithValue("@reason", reason);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the last millisecond of the month by stepping to the first of the next month and
        /// subtracting one millisecond. Example: year 2024, month 12 gives the first of the
        /// following January, minus 1 ms, which is 2024-12-31 23:59:59.999.
        /// </summary>
        private static DateTime PeriodEnd(int year, int month)
        {
            // AddMonths handles the December rollover into the next year. DemandIdentity keeps
            // year and month in range, so this constructor does not throw.
            var nextMonth = new DateTime(year, month, 1).AddMonths(1);
            return nextMonth.AddMilliseconds(-1);
        }

        /// <summary>
        /// Drops the DateTime kind so formatting applies no zone conversion, and prints with the
        /// invariant culture so digits and separators stay fixed. Example: the February 2024 period
        /// end prints as 2024-02-29T23:59:59.999.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects a non-positive organization id, a year outside 2000 to 2200, or a month outside
        /// 1 to 12. Keeping these ranges guarantees a four-digit year for the "D4" text prefix and
        /// a valid month for the DateTime constructor.
        /// </summary>
        private static void DemandIdentity(
            long organizationId,
            int year,
            int month)
        {
            // Both bounds are inclusive, so 2000, 2200, 1 and 12 are accepted.
            if (organizationId <= 0 ||
                year < 2000 ||
                year > 2200 ||
                month < 1 ||
                month > 12)
            {
                throw new InvalidOperationException(
                    "Accounting period close identity is invalid.");
            }
        }
    }
}
