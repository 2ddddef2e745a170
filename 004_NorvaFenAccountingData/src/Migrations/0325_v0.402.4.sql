CREATE TABLE account_role_bindings(
id INTEGER PRIMARY KEY,
account_id INTEGER NOT NULL REFERENCES accounts(id),
organization_id INTEGER,
effective_to TEXT,
role_code TEXT,
effective_from TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accountable_expense_categories(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
code TEXT,
organization_id INTEGER,
name TEXT,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE accountable_expense_category_revisions(
id INTEGER PRIMARY KEY,
category_id INTEGER,
revision_no INTEGER,
account_role_code TEXT,
effective_from TEXT,
is_approved INTEGER,
approved_at_utc TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER,
effective_to TEXT);
CREATE TABLE accountable_persons(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
display_name TEXT,
code TEXT,
default_settlement_days INTEGER,
is_active INTEGER,
tax_id TEXT,
memo TEXT,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE accountable_settlement_allocations(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
amount_minor INTEGER,
settlement_document_id INTEGER,
source_document_id INTEGER,
accountable_person_id INTEGER,
allocation_kind TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accountable_settlement_reversal_events(
id INTEGER PRIMARY KEY,
reversal_document_id INTEGER,
created_at_utc TEXT,
allocation_id INTEGER);
CREATE TABLE accounting_access_events(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
user_id INTEGER,
actor_user_id INTEGER,
event_type TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE accounting_audit_log(
id INTEGER PRIMARY KEY,
action_code TEXT,
organization_id INTEGER,
entity_type TEXT,
user_id INTEGER,
entity_id INTEGER,
details_json TEXT,
reason TEXT,
created_at_utc TEXT);
CREATE TABLE accounting_backup_history(
id INTEGER PRIMARY KEY,
created_at_utc TEXT,
created_by_user_id INTEGER,
stable_uid TEXT,
integrity_result TEXT,
file_name TEXT,
file_size_bytes INTEGER,
notes TEXT,
file_sha256 TEXT,
migration_count INTEGER);
CREATE TABLE accounting_document_approval_events(
id INTEGER PRIMARY KEY,
request_id INTEGER NOT NULL REFERENCES accounting_document_approval_requests(id),
event_kind TEXT,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_document_approval_requests(
id INTEGER PRIMARY KEY,
state TEXT,
stable_uid TEXT,
accounting_document_id INTEGER,
organization_id INTEGER,
source_sha256 TEXT,
decided_at_utc TEXT,
submitted_by_user_id INTEGER,
submitted_at_utc TEXT,
decided_by_user_id INTEGER,
decision_reason TEXT,
submission_reason TEXT);
CREATE TABLE accounting_document_attachment_events(
id INTEGER PRIMARY KEY,
attachment_id INTEGER,
event_kind TEXT,
event_no INTEGER,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_document_attachment_verification_runs(
id INTEGER PRIMARY KEY,
status TEXT,
stable_uid TEXT,
attachment_id INTEGER,
expected_sha256 TEXT,
actual_sha256 TEXT,
expected_size_bytes INTEGER,
actual_size_bytes INTEGER,
verification_source TEXT,
verified_at_utc TEXT,
verified_by_user_id INTEGER);
CREATE TABLE accounting_document_attachments(
id INTEGER PRIMARY KEY,
original_file_name TEXT,
accounting_document_id INTEGER,
stable_uid TEXT,
organization_id INTEGER,
state TEXT,
content_blob BLOB,
content_type TEXT,
withdrawn_at_utc TEXT,
content_size_bytes INTEGER,
withdrawn_by_user_id INTEGER,
content_sha256 TEXT,
withdrawal_reason TEXT,
memo TEXT,
retention_kind TEXT,
retain_until_date_local TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_document_components(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER NOT NULL REFERENCES accounting_documents(id),
component_code TEXT,
amount_minor INTEGER,
dimension_value_stable_uid TEXT,
dimension_type_code TEXT,
memo TEXT);
CREATE TABLE accounting_document_direct_line_dimensions(
id INTEGER PRIMARY KEY,
direct_line_id INTEGER NOT NULL REFERENCES accounting_document_direct_lines(id),
dimension_type_code TEXT,
dimension_value_stable_uid TEXT);
CREATE TABLE accounting_document_direct_lines(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER NOT NULL REFERENCES accounting_documents(id),
account_id INTEGER,
line_no INTEGER,
debit_minor INTEGER,
credit_minor INTEGER,
memo TEXT);
CREATE TABLE accounting_document_lines(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER NOT NULL REFERENCES accounting_documents(id),
external_product_key TEXT,
line_no INTEGER,
product_name_snapshot TEXT,
quantity_decimal TEXT,
unit_code_snapshot TEXT,
cost_total_minor INTEGER,
unit_price_minor INTEGER,
line_total_minor INTEGER,
memo TEXT);
CREATE TABLE accounting_document_payments(
id INTEGER PRIMARY KEY,
payment_type TEXT,
accounting_document_id INTEGER NOT NULL REFERENCES accounting_documents(id),
line_no INTEGER,
amount_minor INTEGER,
dimension_type_code TEXT,
dimension_value_stable_uid TEXT,
memo TEXT);
CREATE TABLE accounting_document_print_artifacts(
id INTEGER PRIMARY KEY,
output_file_name TEXT,
stable_uid TEXT,
accounting_document_id INTEGER,
organization_id INTEGER,
pdf_blob BLOB,
template_code TEXT,
template_version INTEGER,
source_sha256 TEXT,
source_document_status TEXT,
page_count INTEGER,
pdf_size_bytes INTEGER,
pdf_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_document_print_events(
id INTEGER PRIMARY KEY,
artifact_id INTEGER,
event_kind TEXT,
event_no INTEGER,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_document_print_verification_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
status TEXT,
artifact_id INTEGER,
expected_sha256 TEXT,
actual_sha256 TEXT,
expected_size_bytes INTEGER,
actual_size_bytes INTEGER,
verification_source TEXT,
verified_at_utc TEXT,
verified_by_user_id INTEGER);
CREATE TABLE accounting_documents(
id INTEGER PRIMARY KEY,
document_type TEXT,
organization_id INTEGER NOT NULL REFERENCES organizations(id),
status TEXT,
document_number TEXT,
stable_uid TEXT,
currency_code TEXT,
document_date_local TEXT,
accounting_date_local TEXT,
source_kind TEXT,
total_minor INTEGER,
reversed_at_utc TEXT,
posting_rule_revision_id INTEGER,
counterparty_id INTEGER,
memo TEXT,
reversed_by_user_id INTEGER,
contract_id INTEGER,
posted_at_utc TEXT,
warehouse_dimension_stable_uid TEXT,
created_at_utc TEXT,
posted_by_user_id INTEGER,
created_by_user_id INTEGER);
CREATE TABLE accounting_health_items(
id INTEGER PRIMARY KEY,
run_id INTEGER,
check_code TEXT,
severity TEXT,
result TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE accounting_health_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
created_by_user_id INTEGER,
result TEXT,
created_at_utc TEXT,
message TEXT);
CREATE TABLE accounting_internet_counterparties(
id INTEGER PRIMARY KEY,
source_entity_type TEXT,
connection_id INTEGER,
source_entity_id TEXT,
display_name TEXT,
tax_id TEXT,
is_active INTEGER,
cursor_after INTEGER);
CREATE TABLE accounting_internet_relay_ack_outbox(
id INTEGER PRIMARY KEY,
connection_id INTEGER,
batch_id TEXT,
state TEXT,
attempt_count INTEGER DEFAULT 0,
grant_id TEXT,
cursor_after INTEGER,
last_attempt_at_utc TEXT,
created_at_utc TEXT,
last_error TEXT,
acknowledged_at_utc TEXT);
CREATE TABLE accounting_norvafen_background_import_runs(
id INTEGER PRIMARY KEY,
state TEXT,
connection_id INTEGER,
finished_at_utc TEXT,
message TEXT,
started_at_utc TEXT,
cursor_after INTEGER,
cursor_before INTEGER,
source_maximum INTEGER,
batch_count INTEGER NOT NULL DEFAULT 0,
read_count INTEGER NOT NULL DEFAULT 0,
received_count INTEGER NOT NULL DEFAULT 0,
duplicate_count INTEGER NOT NULL DEFAULT 0,
skipped_count INTEGER NOT NULL DEFAULT 0);
CREATE TABLE accounting_norvafen_background_import_settings(
id INTEGER PRIMARY KEY,
next_run_at_utc TEXT,
connection_id INTEGER,
last_state TEXT,
is_enabled INTEGER,
interval_minutes INTEGER,
last_finished_at_utc TEXT,
last_started_at_utc TEXT,
updated_at_utc TEXT,
last_message TEXT,
last_cursor_before INTEGER,
consecutive_failure_count INTEGER NOT NULL DEFAULT 0,
last_cursor_after INTEGER,
updated_by_user_id INTEGER);
CREATE TABLE accounting_periods(
id INTEGER PRIMARY KEY,
status TEXT,
organization_id INTEGER,
closed_at_utc TEXT,
year INTEGER,
reopened_at_utc TEXT,
reopen_reason TEXT,
month INTEGER,
closed_by_user_id INTEGER,
reopened_by_user_id INTEGER);
CREATE TABLE accounting_release_readiness_snapshots(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
business_month_acceptance_run_id INTEGER,
prepared_checkpoint TEXT,
status TEXT,
acceptance_sha256 TEXT,
acceptance_was_fresh INTEGER,
consistency_blocker_count INTEGER,
snapshot_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accounting_review_actions(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
area TEXT,
user_id INTEGER,
entity_type TEXT,
action_code TEXT,
entity_id INTEGER,
previous_state TEXT,
reason TEXT,
new_state TEXT,
created_at_utc TEXT);
CREATE TABLE accounting_setup_check_items(
id INTEGER PRIMARY KEY,
run_id INTEGER,
step_code TEXT,
severity TEXT,
result TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE accounting_setup_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
accounting_date_local TEXT,
created_by_user_id INTEGER,
use_norvafen_integration INTEGER,
result TEXT,
require_bank_account INTEGER,
created_at_utc TEXT,
opening_balance_confirmed INTEGER);
CREATE TABLE accounting_users(
id INTEGER PRIMARY KEY,
failed_login_count INTEGER NOT NULL DEFAULT 0,
is_bootstrap_administrator INTEGER NOT NULL DEFAULT 0,
login TEXT NOT NULL COLLATE NOCASE UNIQUE,
password_hash TEXT,
is_active INTEGER NOT NULL DEFAULT 1,
locked_until_utc TEXT,
display_name TEXT NOT NULL,
password_salt TEXT,
last_login_utc TEXT,
created_at_utc TEXT);
CREATE TABLE accounts(
id INTEGER PRIMARY KEY,
is_active INTEGER,
code TEXT,
account_type TEXT,
stable_uid TEXT,
name TEXT,
allow_manual_posting INTEGER,
normal_balance TEXT,
parent_account_id INTEGER REFERENCES accounts(id),
is_system INTEGER,
updated_at_utc TEXT,
created_at_utc TEXT);
CREATE TABLE accrual_recognition_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
installment_id INTEGER,
organization_id INTEGER,
schedule_id INTEGER,
accounting_document_id INTEGER,
amount_minor INTEGER,
currency_code TEXT,
year INTEGER,
month INTEGER,
created_at_utc TEXT);
CREATE TABLE accrual_recognition_reversal_events(
id INTEGER PRIMARY KEY,
recognition_evidence_id INTEGER,
reversal_document_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accrual_recognition_run_items(
id INTEGER PRIMARY KEY,
installment_id INTEGER,
accounting_document_id INTEGER,
run_id INTEGER,
state TEXT,
amount_minor INTEGER,
error_text TEXT,
created_at_utc TEXT);
CREATE TABLE accrual_recognition_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
state TEXT,
year INTEGER,
month INTEGER,
source_max_installment_id INTEGER,
prepared_at_utc TEXT,
created_by_user_id INTEGER,
applied_at_utc TEXT);
CREATE TABLE accrual_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
currency_code TEXT,
as_of_year INTEGER,
as_of_month INTEGER,
kind TEXT,
subledger_minor INTEGER,
ledger_minor INTEGER,
difference_minor INTEGER,
status TEXT,
source_max_evidence_id INTEGER,
source_max_settlement_evidence_id INTEGER,
source_max_recognition_reversal_id INTEGER,
source_max_settlement_reversal_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accrual_schedule_installments(
id INTEGER PRIMARY KEY,
schedule_id INTEGER,
year INTEGER,
installment_no INTEGER,
planned_minor INTEGER,
month INTEGER,
created_at_utc TEXT);
CREATE TABLE accrual_schedule_revision_events(
id INTEGER PRIMARY KEY,
schedule_id INTEGER,
event_kind TEXT,
effective_year INTEGER,
reason TEXT,
effective_month INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accrual_schedules(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
kind TEXT,
code TEXT,
stable_uid TEXT,
total_minor INTEGER,
state TEXT,
name TEXT,
start_year INTEGER,
activated_at_utc TEXT,
cancelled_at_utc TEXT,
currency_code TEXT,
start_month INTEGER,
period_count INTEGER,
counterparty_id INTEGER,
source_document_id INTEGER,
memo TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE accrual_settlement_evidence(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
currency_code TEXT,
schedule_id INTEGER,
accounting_document_id INTEGER,
amount_minor INTEGER,
settlement_kind TEXT,
created_at_utc TEXT);
CREATE TABLE accrual_settlement_reversal_events(
id INTEGER PRIMARY KEY,
settlement_evidence_id INTEGER,
reversal_document_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE analytic_dimension_types(
id INTEGER PRIMARY KEY,
code TEXT,
value_kind TEXT,
is_active INTEGER,
name TEXT);
CREATE TABLE analytic_dimension_values(
id INTEGER PRIMARY KEY,
dimension_type_id INTEGER NOT NULL REFERENCES analytic_dimension_types(id),
display_name TEXT,
stable_uid TEXT,
is_active INTEGER DEFAULT 1,
external_system TEXT,
external_key TEXT);
CREATE TABLE bank_accounts(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
bank_name TEXT,
iban TEXT,
currency_code TEXT,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE bank_application_batches(
id INTEGER PRIMARY KEY,
bank_statement_line_id INTEGER,
state TEXT,
accounting_document_id INTEGER,
organization_id INTEGER,
bank_match_decision_id INTEGER,
stable_uid TEXT,
last_error TEXT,
attempt_count INTEGER DEFAULT 0,
created_at_utc TEXT,
updated_at_utc TEXT,
completed_at_utc TEXT,
application_token TEXT);
CREATE TABLE bank_application_events(
id INTEGER PRIMARY KEY,
bank_application_batch_id INTEGER,
event_no INTEGER,
event_kind TEXT,
accounting_document_id INTEGER,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE bank_application_evidence(
id INTEGER PRIMARY KEY,
bank_application_batch_id INTEGER,
bank_statement_line_id INTEGER,
accounting_document_id INTEGER,
bank_debit_minor INTEGER,
journal_entry_id INTEGER,
bank_credit_minor INTEGER,
expected_direction TEXT,
expected_amount_minor INTEGER,
bank_account_stable_uid TEXT,
verification_sha256 TEXT,
verified_at_utc TEXT);
CREATE TABLE bank_match_decisions(
id INTEGER PRIMARY KEY,
sequence_no INTEGER,
stable_uid TEXT,
bank_statement_line_id INTEGER,
classification TEXT,
decision_kind TEXT,
counterparty_id INTEGER,
proposal_fingerprint_sha256 TEXT,
target_bank_account_id INTEGER,
acquiring_gross_minor INTEGER,
acquiring_fee_minor INTEGER,
reason TEXT,
decided_at_utc TEXT,
decided_by_user_id INTEGER);
CREATE TABLE bank_reconciliation_items(
id INTEGER PRIMARY KEY,
bank_reconciliation_run_id INTEGER,
bank_statement_line_id INTEGER,
line_state TEXT,
expected_signed_minor INTEGER,
evidence_present INTEGER,
verified_signed_minor INTEGER,
difference_minor INTEGER);
CREATE TABLE bank_reconciliation_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
status TEXT,
bank_account_id INTEGER,
line_count INTEGER,
statement_from_local TEXT,
unresolved_line_count INTEGER,
statement_to_local TEXT,
statement_signed_minor INTEGER,
verified_signed_minor INTEGER,
ledger_signed_minor INTEGER,
difference_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE bank_statement_imports(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
bank_account_id INTEGER,
source_name TEXT,
stable_uid TEXT,
source_file_name TEXT,
source_file_sha256 TEXT,
statement_from_local TEXT,
statement_to_local TEXT,
imported_at_utc TEXT,
imported_by_user_id INTEGER);
CREATE TABLE bank_statement_lines(
id INTEGER PRIMARY KEY,
state TEXT,
transaction_date_local TEXT,
import_id INTEGER NOT NULL REFERENCES bank_statement_imports(id),
row_no INTEGER,
direction TEXT,
accounting_document_id INTEGER,
last_error TEXT,
amount_minor INTEGER,
external_transaction_id TEXT,
updated_at_utc TEXT,
currency_code TEXT,
counterparty_name TEXT,
purpose TEXT,
counterparty_iban TEXT,
created_at_utc TEXT,
exact_source_sha256 TEXT);
CREATE TABLE bank_transaction_evidence(
id INTEGER PRIMARY KEY,
bank_statement_line_id INTEGER,
stable_uid TEXT,
organization_id INTEGER,
identity_sha256 TEXT,
bank_account_id INTEGER,
exact_source_sha256 TEXT,
external_transaction_id TEXT,
transaction_date_local TEXT,
direction TEXT,
amount_minor INTEGER,
currency_code TEXT,
created_at_utc TEXT);
CREATE TABLE budget_approval_events(
id INTEGER PRIMARY KEY,
content_sha256 TEXT,
stable_uid TEXT,
line_count INTEGER,
scenario_id INTEGER,
cash_line_count INTEGER,
approved_at_utc TEXT,
approved_by_user_id INTEGER);
CREATE TABLE budget_change_events(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
source_scenario_id INTEGER,
target_scenario_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE budget_forecast_rows(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
budget_line_id INTEGER,
month INTEGER,
plan_minor INTEGER,
actual_minor INTEGER,
forecast_minor INTEGER);
CREATE TABLE budget_forecast_snapshots(
id INTEGER PRIMARY KEY,
state TEXT,
scenario_id INTEGER,
stable_uid TEXT,
actual_through_month INTEGER,
source_max_journal_entry_id INTEGER,
source_max_journal_line_id INTEGER,
scenario_content_sha256 TEXT,
content_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE budget_lines(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
account_id INTEGER,
scenario_id INTEGER,
plan_minor INTEGER,
month INTEGER,
cost_center_id INTEGER,
memo TEXT,
project_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE budget_month_review_runs(
id INTEGER PRIMARY KEY,
month INTEGER,
stable_uid TEXT,
state TEXT,
scenario_id INTEGER,
reviewed_at_utc TEXT,
warning_count INTEGER,
reviewed_by_user_id INTEGER,
prepared_at_utc TEXT,
prepared_by_user_id INTEGER);
CREATE TABLE budget_scenarios(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
fiscal_year INTEGER,
stable_uid TEXT,
state TEXT,
content_sha256 TEXT,
currency_code TEXT,
code TEXT,
approved_at_utc TEXT,
name TEXT,
dimension_mode TEXT,
approved_by_user_id INTEGER,
scenario_kind TEXT,
revision_no INTEGER,
parent_scenario_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE budget_staleness_events(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
forecast_snapshot_id INTEGER,
reason_code TEXT,
observed_max_journal_entry_id INTEGER,
observed_max_journal_line_id INTEGER,
detected_at_utc TEXT,
detected_by_user_id INTEGER);
CREATE TABLE business_month_acceptance_artifacts(
id INTEGER PRIMARY KEY,
run_id INTEGER,
line_no INTEGER,
artifact_kind TEXT,
artifact_ref TEXT,
artifact_sha256 TEXT);
CREATE TABLE business_month_acceptance_checks(
id INTEGER PRIMARY KEY,
run_id INTEGER,
line_no INTEGER,
severity TEXT,
line_sha256 TEXT,
check_code TEXT,
result TEXT,
category TEXT,
message TEXT,
source_kind TEXT,
source_ref TEXT);
CREATE TABLE business_month_acceptance_runs(
id INTEGER PRIMARY KEY,
state TEXT,
run_sha256 TEXT,
organization_id INTEGER,
stable_uid TEXT,
year INTEGER,
month INTEGER,
blocker_fail_count INTEGER DEFAULT 0,
warning_fail_count INTEGER DEFAULT 0,
source_period_state TEXT,
source_period_close_run_id INTEGER,
source_max_document_id INTEGER,
finalized_at_utc TEXT,
source_max_journal_entry_id INTEGER,
finalized_by_user_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_accounts(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
name TEXT,
is_active INTEGER,
external_store_key TEXT,
currency_code TEXT,
external_cash_desk_key TEXT,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE cash_book_lines(
id INTEGER PRIMARY KEY,
cash_book_run_id INTEGER,
line_no INTEGER,
cash_ledger_evidence_id INTEGER,
direction TEXT,
amount_minor INTEGER,
running_balance_minor INTEGER);
CREATE TABLE cash_book_runs(
id INTEGER PRIMARY KEY,
closing_minor INTEGER,
sequence_no INTEGER,
stable_uid TEXT,
source_max_evidence_id INTEGER,
cash_day_session_id INTEGER,
opening_minor INTEGER,
receipt_minor INTEGER,
expense_minor INTEGER,
line_count INTEGER,
book_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_budget_lines(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
month INTEGER,
scenario_id INTEGER,
planned_inflow_minor INTEGER,
cash_flow_category_id INTEGER,
planned_outflow_minor INTEGER,
memo TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_count_denominations(
id INTEGER PRIMARY KEY,
cash_count_snapshot_id INTEGER,
line_no INTEGER,
denomination_minor INTEGER,
quantity NUMERIC,
line_total_minor INTEGER);
CREATE TABLE cash_count_snapshots(
id INTEGER PRIMARY KEY,
counted_total_minor INTEGER,
sequence_no INTEGER,
stable_uid TEXT,
cash_day_session_id INTEGER,
note TEXT,
counted_at_utc TEXT,
counted_by_user_id INTEGER);
CREATE TABLE cash_day_events(
id INTEGER PRIMARY KEY,
cash_day_session_id INTEGER,
event_kind TEXT,
event_no INTEGER,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_day_sessions(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
cash_account_id INTEGER,
state TEXT,
cash_date_local TEXT,
updated_at_utc TEXT,
opening_ledger_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_evidence_recovery_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
missing_entry_count INTEGER,
inserted_evidence_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE cash_flow_categories(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
code TEXT,
organization_id INTEGER,
name TEXT,
activity_type TEXT,
sort_order INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER,
is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE cash_flow_document_type_mappings(
id INTEGER PRIMARY KEY,
document_type TEXT,
effective_from TEXT,
effective_to TEXT,
category_id INTEGER);
CREATE TABLE cash_ledger_evidence(
id INTEGER PRIMARY KEY,
direction TEXT,
entry_date_local TEXT,
organization_id INTEGER,
cash_account_id INTEGER,
verification_sha256 TEXT,
stable_uid TEXT,
journal_entry_line_id INTEGER,
amount_minor INTEGER,
journal_entry_id INTEGER,
cash_account_stable_uid TEXT,
accounting_document_id INTEGER,
currency_code TEXT,
created_at_utc TEXT);
CREATE TABLE cash_reconciliation_runs(
id INTEGER PRIMARY KEY,
status TEXT,
stable_uid TEXT,
cash_day_session_id INTEGER,
book_closing_minor INTEGER,
counted_minor INTEGER,
cash_book_run_id INTEGER,
source_max_evidence_id INTEGER,
difference_minor INTEGER,
cash_count_snapshot_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE consolidated_statement_snapshots(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
eliminate_due_from_minor INTEGER,
state TEXT,
group_id INTEGER,
eliminate_due_to_minor INTEGER,
sealed_at_utc TEXT,
year INTEGER,
sealed_by_user_id INTEGER,
month INTEGER,
currency_code TEXT,
gross_assets_minor INTEGER,
gross_liabilities_minor INTEGER,
gross_equity_minor INTEGER,
gross_result_minor INTEGER,
consolidated_assets_minor INTEGER,
consolidated_liabilities_minor INTEGER,
consolidated_equity_minor INTEGER,
consolidated_result_minor INTEGER,
content_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE consolidated_statement_sources(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
organization_id INTEGER,
financial_statement_pack_id INTEGER,
source_intercompany_reconciliation_max_id INTEGER);
CREATE TABLE consolidation_group_members(
id INTEGER PRIMARY KEY,
group_id INTEGER,
organization_id INTEGER,
effective_from TEXT,
state TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER,
effective_to TEXT);
CREATE TABLE consolidation_groups(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
currency_code TEXT,
code TEXT,
state TEXT,
name TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER,
updated_at_utc TEXT);
CREATE TABLE contracts(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
counterparty_id INTEGER,
contract_type TEXT,
number TEXT,
contract_date TEXT,
currency_code TEXT,
is_default INTEGER,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE counterparties(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
counterparty_type TEXT,
display_name TEXT,
is_active INTEGER,
tax_id TEXT,
legal_name TEXT,
vat_number TEXT,
is_resident INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE counterparty_bank_identities(
id INTEGER PRIMARY KEY,
counterparty_id INTEGER,
stable_uid TEXT,
organization_id INTEGER,
iban_normalized TEXT,
is_active INTEGER,
source_kind TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE counterparty_details(
id INTEGER PRIMARY KEY,
counterparty_id INTEGER,
legal_address TEXT,
actual_address TEXT,
phone TEXT,
email TEXT,
contact_person TEXT,
notes TEXT,
updated_at_utc TEXT,
updated_by_user_id INTEGER);
CREATE TABLE counterparty_document_terms(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER,
due_date_local TEXT,
terms_source TEXT,
created_at_utc TEXT);
CREATE TABLE counterparty_settlement_allocation_reversals(
id INTEGER PRIMARY KEY,
reason TEXT,
created_at_utc TEXT,
allocation_id INTEGER);
CREATE TABLE counterparty_settlement_allocations(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
amount_minor INTEGER,
counterparty_id INTEGER,
source_id INTEGER,
obligation_id INTEGER,
allocation_kind TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE counterparty_settlement_obligation_reversals(
id INTEGER PRIMARY KEY,
reversal_journal_entry_id INTEGER,
created_at_utc TEXT,
obligation_id INTEGER);
CREATE TABLE counterparty_settlement_obligations(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
counterparty_id INTEGER,
stable_uid TEXT,
amount_minor INTEGER,
due_date_local TEXT,
contract_id INTEGER,
source_journal_entry_line_id INTEGER,
obligation_kind TEXT,
currency_code TEXT,
source_document_id INTEGER,
created_at_utc TEXT);
CREATE TABLE counterparty_settlement_profiles(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
counterparty_id INTEGER,
currency_code TEXT,
receivable_due_days INTEGER,
payable_due_days INTEGER,
credit_limit_minor INTEGER,
overdue_warning_days INTEGER,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE counterparty_settlement_reconciliation_runs(
id INTEGER PRIMARY KEY,
status TEXT,
stable_uid TEXT,
organization_id INTEGER,
counterparty_id INTEGER,
currency_code TEXT,
as_of_date_local TEXT,
ledger_receivable_minor INTEGER,
source_max_obligation_id INTEGER,
subledger_receivable_minor INTEGER,
source_max_source_id INTEGER,
ledger_payable_minor INTEGER,
source_max_allocation_id INTEGER,
subledger_payable_minor INTEGER,
source_max_obligation_reversal_id INTEGER,
source_max_source_reversal_id INTEGER,
source_max_allocation_reversal_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE counterparty_settlement_source_reversals(
id INTEGER PRIMARY KEY,
reversal_journal_entry_id INTEGER,
created_at_utc TEXT,
source_id INTEGER);
CREATE TABLE counterparty_settlement_sources(
id INTEGER PRIMARY KEY,
source_kind TEXT,
organization_id INTEGER,
source_document_id INTEGER,
stable_uid TEXT,
amount_minor INTEGER,
counterparty_id INTEGER,
currency_code TEXT,
contract_id INTEGER,
source_journal_entry_line_id INTEGER,
source_date_local TEXT,
created_at_utc TEXT);
CREATE TABLE document_number_sequences(
id INTEGER PRIMARY KEY,
next_value INTEGER,
organization_id INTEGER,
document_type TEXT,
updated_at_utc TEXT,
year INTEGER);
CREATE TABLE financial_close_checks(
id INTEGER PRIMARY KEY,
run_id INTEGER,
code TEXT,
severity TEXT,
issue_count INTEGER,
message TEXT);
CREATE TABLE financial_close_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
state TEXT,
organization_id INTEGER,
pack_id INTEGER,
year INTEGER,
finalized_at_utc TEXT,
month INTEGER,
finalized_by_user_id INTEGER,
blocker_count INTEGER,
warning_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financial_statement_account_mappings(
id INTEGER PRIMARY KEY,
statement_line_id INTEGER,
account_id INTEGER,
effective_from TEXT,
effective_to TEXT,
sign_multiplier INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financial_statement_lines(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
statement_code TEXT,
is_active INTEGER DEFAULT 1,
line_code TEXT,
name TEXT,
section_code TEXT,
normal_side TEXT,
sort_order INTEGER,
is_total INTEGER DEFAULT 0,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financial_statement_pack_items(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
statement_code TEXT,
line_code TEXT,
line_name TEXT,
section_code TEXT,
sort_order INTEGER,
amount_minor INTEGER);
CREATE TABLE financial_statement_packs(
id INTEGER PRIMARY KEY,
state TEXT,
organization_id INTEGER,
assets_minor INTEGER,
stable_uid TEXT,
year INTEGER,
month INTEGER,
liabilities_minor INTEGER,
sealed_at_utc TEXT,
source_max_journal_entry_id INTEGER,
equity_minor INTEGER,
cash_unclassified_net_minor INTEGER,
trial_balance_snapshot_id INTEGER,
sealed_by_user_id INTEGER,
source_max_journal_line_id INTEGER,
cumulative_result_minor INTEGER,
period_result_minor INTEGER,
cash_opening_minor INTEGER,
cash_closing_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financial_statement_seals(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
content_sha256 TEXT,
source_max_journal_entry_id INTEGER,
source_max_journal_line_id INTEGER,
sealed_at_utc TEXT,
sealed_by_user_id INTEGER);
CREATE TABLE financial_statement_staleness_events(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
reason_code TEXT,
observed_max_journal_entry_id INTEGER,
observed_max_journal_line_id INTEGER,
detected_at_utc TEXT,
detected_by_user_id INTEGER);
CREATE TABLE financing_instrument_state_events(
id INTEGER PRIMARY KEY,
instrument_id INTEGER,
from_state TEXT,
to_state TEXT,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_instruments(
id INTEGER PRIMARY KEY,
state TEXT,
code TEXT,
maturity_date_local TEXT,
committed_principal_minor INTEGER,
kind TEXT,
stable_uid TEXT,
organization_id INTEGER,
currency_code TEXT,
closed_at_utc TEXT,
name TEXT,
start_date_local TEXT,
activated_at_utc TEXT,
counterparty_id INTEGER,
memo TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_interest_evidence(
id INTEGER PRIMARY KEY,
amount_minor INTEGER,
organization_id INTEGER,
stable_uid TEXT,
currency_code TEXT,
instrument_id INTEGER,
accounting_document_id INTEGER,
year INTEGER,
month INTEGER,
source_max_principal_evidence_id INTEGER,
evidence_kind TEXT,
source_max_terms_revision_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_interest_reversal_events(
id INTEGER PRIMARY KEY,
interest_evidence_id INTEGER,
reversal_journal_entry_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_interest_run_items(
id INTEGER PRIMARY KEY,
instrument_id INTEGER,
accounting_document_id INTEGER,
run_id INTEGER,
amount_minor INTEGER,
state TEXT,
planned_minor INTEGER,
error_text TEXT,
already_accrued_minor INTEGER,
created_at_utc TEXT);
CREATE TABLE financing_interest_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
state TEXT,
year INTEGER,
month INTEGER,
source_max_principal_evidence_id INTEGER,
source_max_terms_revision_id INTEGER,
prepared_at_utc TEXT,
created_by_user_id INTEGER,
applied_at_utc TEXT);
CREATE TABLE financing_interest_settlement_evidence(
id INTEGER PRIMARY KEY,
amount_minor INTEGER,
organization_id INTEGER,
stable_uid TEXT,
accounting_document_id INTEGER,
currency_code TEXT,
instrument_id INTEGER,
settlement_date_local TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_interest_settlement_reversal_events(
id INTEGER PRIMARY KEY,
settlement_evidence_id INTEGER,
reversal_journal_entry_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_maturity_amendments(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
instrument_id INTEGER,
old_maturity_date_local TEXT,
new_maturity_date_local TEXT,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_principal_evidence(
id INTEGER PRIMARY KEY,
delta_minor INTEGER,
organization_id INTEGER,
stable_uid TEXT,
accounting_document_id INTEGER,
movement_date_local TEXT,
currency_code TEXT,
instrument_id INTEGER,
evidence_kind TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_principal_reversal_events(
id INTEGER PRIMARY KEY,
principal_evidence_id INTEGER,
reversal_journal_entry_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
status TEXT,
organization_id INTEGER,
kind TEXT,
currency_code TEXT,
as_of_date_local TEXT,
principal_subledger_minor INTEGER,
principal_ledger_minor INTEGER,
principal_difference_minor INTEGER,
interest_subledger_minor INTEGER,
interest_ledger_minor INTEGER,
interest_difference_minor INTEGER,
source_max_principal_evidence_id INTEGER,
source_max_interest_evidence_id INTEGER,
source_max_settlement_evidence_id INTEGER,
source_max_principal_reversal_id INTEGER,
source_max_interest_reversal_id INTEGER,
source_max_settlement_reversal_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE financing_terms_revisions(
id INTEGER PRIMARY KEY,
revision_no INTEGER,
stable_uid TEXT,
effective_from_local TEXT,
instrument_id INTEGER,
effective_to_local TEXT,
annual_rate_bps INTEGER,
day_count_basis TEXT,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE fixed_asset_application_evidence(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER,
is_fixed_asset_bearing INTEGER,
projection_sha256 TEXT,
movement_count INTEGER,
gross_cost_delta_minor INTEGER,
accumulated_depreciation_delta_minor INTEGER,
created_at_utc TEXT);
CREATE TABLE fixed_asset_depreciation_run_lines(
id INTEGER PRIMARY KEY,
run_id INTEGER,
accounting_document_id INTEGER,
fixed_asset_id INTEGER,
line_no INTEGER,
gross_cost_minor INTEGER,
residual_value_minor INTEGER,
depreciation_minor INTEGER,
accumulated_before_minor INTEGER,
useful_life_months INTEGER,
basis_sha256 TEXT,
created_at_utc TEXT);
CREATE TABLE fixed_asset_depreciation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
state TEXT,
year INTEGER,
applying_at_utc TEXT,
month INTEGER,
applied_at_utc TEXT,
policy_revision_id INTEGER,
prepared_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE fixed_asset_location_events(
id INTEGER PRIMARY KEY,
fixed_asset_id INTEGER,
from_location_id INTEGER,
to_location_id INTEGER,
effective_date_local TEXT,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE fixed_asset_locations(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
is_active INTEGER,
name TEXT);
CREATE TABLE fixed_asset_movements(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
movement_date_local TEXT,
fixed_asset_id INTEGER,
gross_cost_delta_minor INTEGER,
organization_id INTEGER,
accumulated_depreciation_delta_minor INTEGER,
movement_kind TEXT,
accounting_document_id INTEGER,
projection_fingerprint TEXT,
reverses_movement_id INTEGER,
memo TEXT,
created_at_utc TEXT);
CREATE TABLE fixed_asset_policy_revisions(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
is_approved INTEGER,
revision_no INTEGER,
effective_from TEXT,
effective_to TEXT,
depreciation_method TEXT,
depreciation_start_policy TEXT,
capital_investment_role_code TEXT,
cost_role_code TEXT,
accumulated_depreciation_role_code TEXT,
depreciation_expense_role_code TEXT,
disposal_gain_role_code TEXT,
disposal_loss_role_code TEXT,
configuration_sha256 TEXT,
approved_at_utc TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT);
CREATE TABLE fixed_assets(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
status TEXT,
organization_id INTEGER,
location_id INTEGER,
acquisition_cost_minor INTEGER,
updated_at_utc TEXT,
inventory_number TEXT,
disposal_date_local TEXT,
residual_value_minor INTEGER,
acquisition_date_local TEXT,
name TEXT,
useful_life_months INTEGER,
commissioning_date_local TEXT,
category_id INTEGER,
currency_code TEXT,
depreciation_method TEXT,
depreciation_start_policy TEXT,
memo TEXT,
created_at_utc TEXT);
CREATE TABLE indirect_tax_assessments(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
source_document_id INTEGER,
stable_uid TEXT,
state TEXT,
assessment_date_local TEXT,
currency_code TEXT,
tax_code_revision_id INTEGER,
sealed_at_utc TEXT,
tax_minor INTEGER,
base_minor INTEGER,
gross_minor INTEGER,
source_document_total_minor INTEGER,
assessment_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_code_revisions(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
state TEXT,
tax_code_id INTEGER,
approved_at_utc TEXT,
revision_no INTEGER,
approved_by_user_id INTEGER,
rate_bps INTEGER,
contra_role_code TEXT,
effective_from TEXT,
amount_mode TEXT,
effective_to TEXT,
configuration_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_codes(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
tax_direction TEXT,
code TEXT,
organization_id INTEGER,
name TEXT,
currency_code TEXT,
state TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER,
updated_at_utc TEXT);
CREATE TABLE indirect_tax_movements(
id INTEGER PRIMARY KEY,
input_delta_minor INTEGER,
stable_uid TEXT,
organization_id INTEGER,
reverses_movement_id INTEGER,
output_delta_minor INTEGER,
movement_date_local TEXT,
currency_code TEXT,
movement_kind TEXT,
accounting_document_id INTEGER,
journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_opening_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
direction TEXT,
as_of_date_local TEXT,
amount_minor INTEGER,
currency_code TEXT,
accounting_document_id INTEGER,
journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_recognition_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
assessment_id INTEGER,
organization_id INTEGER,
accounting_document_id INTEGER,
tax_minor INTEGER,
journal_entry_id INTEGER,
direction TEXT,
currency_code TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
currency_code TEXT,
as_of_date_local TEXT,
input_subledger_minor INTEGER,
status TEXT,
input_ledger_minor INTEGER,
input_difference_minor INTEGER,
output_subledger_minor INTEGER,
output_ledger_minor INTEGER,
output_difference_minor INTEGER,
source_max_movement_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_reversal_evidence(
id INTEGER PRIMARY KEY,
original_movement_id INTEGER,
reversal_movement_id INTEGER,
reversal_journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE indirect_tax_settlement_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
currency_code TEXT,
period_ym TEXT,
input_open_minor INTEGER,
output_open_minor INTEGER,
netting_minor INTEGER,
payable_minor INTEGER,
recoverable_minor INTEGER,
state TEXT,
source_max_movement_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE integration_application_evidence(
id INTEGER PRIMARY KEY,
integration_inbox_id INTEGER,
accounting_document_id INTEGER,
projected_document_type TEXT,
connection_id INTEGER,
projected_document_sha256 TEXT,
source_event_id TEXT,
organization_id INTEGER,
posting_rule_revision_id INTEGER,
source_entity_type TEXT,
journal_entry_id INTEGER,
source_entity_id TEXT,
applied_at_utc TEXT,
source_entity_version INTEGER,
counterparty_id INTEGER);
CREATE TABLE integration_connection_internet_relay(
id INTEGER PRIMARY KEY,
connection_id INTEGER,
service_url TEXT,
grant_id TEXT,
source_installation_id TEXT,
store_global_id TEXT,
gateway_instance_id TEXT,
client_key_thumbprint TEXT,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE integration_connections(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
sync_cursor_outbox_id INTEGER,
display_name TEXT,
is_enabled INTEGER,
source_outbox_max_id INTEGER,
source_database_path TEXT,
last_sync_at_utc TEXT,
source_transport TEXT NOT NULL DEFAULT 'LocalFile',
source_store_global_id TEXT,
last_probe_at_utc TEXT,
source_installation_id TEXT,
connection_type TEXT,
last_probe_state TEXT,
last_success_at_utc TEXT,
last_sync_state TEXT NOT NULL DEFAULT 'Never',
source_schema_version INTEGER,
updated_at_utc TEXT,
created_at_utc TEXT,
source_endpoint_url TEXT,
last_sync_message TEXT,
source_table_count INTEGER,
last_probe_message TEXT,
source_api_token_protected TEXT,
last_sync_read_count INTEGER NOT NULL DEFAULT 0,
last_sync_received_count INTEGER NOT NULL DEFAULT 0,
last_sync_skipped_count INTEGER NOT NULL DEFAULT 0);
CREATE TABLE integration_counterparty_map(
id INTEGER PRIMARY KEY,
counterparty_id INTEGER,
connection_id INTEGER,
source_entity_type TEXT,
is_active INTEGER,
source_entity_id TEXT,
created_at_utc TEXT);
CREATE TABLE integration_failures(
id INTEGER PRIMARY KEY,
resolved_at_utc TEXT,
integration_inbox_id INTEGER,
resolved_by_user_id INTEGER,
error_code TEXT,
resolution_note TEXT,
error_message TEXT,
created_at_utc TEXT);
CREATE TABLE integration_inbox(
id INTEGER PRIMARY KEY,
state TEXT,
connection_id INTEGER,
document_local_time TEXT,
event_type TEXT,
event_id TEXT,
last_error TEXT,
source_entity_type TEXT,
organization_external_key TEXT,
applied_at_utc TEXT,
schema_version INTEGER,
source_entity_id TEXT,
occurred_at_utc TEXT,
source_installation_id TEXT,
received_at_utc TEXT,
source_system TEXT,
source_entity_version INTEGER,
payload_json TEXT,
payload_sha256 TEXT);
CREATE TABLE integration_money_account_map(
id INTEGER PRIMARY KEY,
dimension_type_code TEXT,
connection_id INTEGER,
dimension_value_stable_uid TEXT,
source_entity_type TEXT,
is_active INTEGER,
source_entity_id TEXT,
created_at_utc TEXT);
CREATE TABLE integration_organization_map(
id INTEGER PRIMARY KEY,
connection_id INTEGER,
effective_from TEXT,
organization_id INTEGER,
source_organization_key TEXT,
is_active INTEGER,
effective_to TEXT,
created_at_utc TEXT);
CREATE TABLE intercompany_opening_balance_evidence(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
partner_id INTEGER,
currency_code TEXT,
accounting_document_id INTEGER,
balance_kind TEXT,
journal_entry_id INTEGER,
as_of_date_local TEXT,
amount_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_partners(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
state TEXT,
organization_id INTEGER,
linked_organization_id INTEGER,
effective_to TEXT,
counterparty_id INTEGER,
updated_at_utc TEXT,
dimension_value_id INTEGER,
effective_from TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_posting_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
pair_id INTEGER,
due_from_delta_minor INTEGER,
due_to_delta_minor INTEGER,
organization_id INTEGER,
side TEXT,
partner_id INTEGER,
accounting_document_id INTEGER,
currency_code TEXT,
journal_entry_id INTEGER,
pair_kind TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
due_from_subledger_minor INTEGER,
organization_id INTEGER,
due_to_subledger_minor INTEGER,
status TEXT,
currency_code TEXT,
partner_id INTEGER,
as_of_date_local TEXT,
due_from_ledger_minor INTEGER,
due_from_difference_minor INTEGER,
due_to_ledger_minor INTEGER,
due_to_difference_minor INTEGER,
source_max_posting_evidence_id INTEGER,
source_max_opening_evidence_id INTEGER,
source_max_reversal_event_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_reversal_events(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
evidence_kind TEXT,
evidence_id INTEGER,
reversal_journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_transfer_events(
id INTEGER PRIMARY KEY,
pair_id INTEGER,
event_no INTEGER,
event_kind TEXT,
message TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE intercompany_transfer_pairs(
id INTEGER PRIMARY KEY,
source_document_id INTEGER,
state TEXT,
source_organization_id INTEGER,
stable_uid TEXT,
target_document_id INTEGER,
last_error TEXT,
target_organization_id INTEGER,
pair_kind TEXT,
source_partner_id INTEGER,
updated_at_utc TEXT,
transfer_date_local TEXT,
target_partner_id INTEGER,
currency_code TEXT,
amount_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE inventory_application_evidence(
id INTEGER PRIMARY KEY,
movement_count INTEGER,
accounting_document_id INTEGER,
signed_cost_minor INTEGER,
is_stock_bearing INTEGER,
inventory_projection_sha256 TEXT,
signed_quantity_microunits INTEGER,
created_at_utc TEXT);
CREATE TABLE inventory_count_adjustment_batches(
id INTEGER PRIMARY KEY,
status TEXT,
stable_uid TEXT,
inventory_count_session_id INTEGER,
shortage_document_id INTEGER,
surplus_document_id INTEGER,
last_error TEXT,
organization_id INTEGER,
updated_at_utc TEXT,
policy_revision_id INTEGER,
plan_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE inventory_count_adjustment_events(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
user_id INTEGER,
batch_id INTEGER,
event_type TEXT,
previous_state TEXT,
new_state TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE inventory_count_adjustment_lines(
id INTEGER PRIMARY KEY,
batch_id INTEGER,
inventory_count_line_id INTEGER,
line_no INTEGER,
variance_kind TEXT,
product_stable_uid TEXT,
cost_total_minor INTEGER,
product_name_snapshot TEXT,
valuation_source TEXT,
variance_quantity_microunits INTEGER,
expected_quantity_microunits INTEGER,
expected_value_minor INTEGER,
counted_quantity_microunits INTEGER,
created_at_utc TEXT);
CREATE TABLE inventory_count_events(
id INTEGER PRIMARY KEY,
created_at_utc TEXT,
event_type TEXT,
inventory_count_line_id INTEGER,
user_id INTEGER,
previous_state TEXT,
new_state TEXT,
message TEXT,
inventory_count_session_id INTEGER);
CREATE TABLE inventory_count_lines(
id INTEGER PRIMARY KEY,
session_id INTEGER NOT NULL REFERENCES inventory_count_sessions(id),
line_no INTEGER,
counted_quantity_microunits INTEGER,
expected_quantity_microunits INTEGER,
product_dimension_value_id INTEGER,
counted_at_utc TEXT,
expected_value_minor INTEGER,
counted_by_user_id INTEGER);
CREATE TABLE inventory_count_sessions(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
count_date_local TEXT,
stable_uid TEXT,
status TEXT,
warehouse_dimension_value_id INTEGER,
started_at_utc TEXT,
cancelled_at_utc TEXT,
frozen_at_utc TEXT,
reviewed_at_utc TEXT,
memo TEXT,
created_at_utc TEXT,
cancelled_by_user_id INTEGER,
reviewed_by_user_id INTEGER,
created_by_user_id INTEGER,
cancel_reason TEXT,
review_reason TEXT);
CREATE TABLE inventory_movements(
id INTEGER PRIMARY KEY,
quantity_microunits INTEGER,
accounting_document_id INTEGER,
direction TEXT,
product_dimension_value_id INTEGER,
accounting_document_line_id INTEGER,
organization_id INTEGER,
cost_total_minor INTEGER,
warehouse_dimension_value_id INTEGER,
reverses_inventory_movement_id INTEGER,
movement_date_local TEXT,
movement_fingerprint_sha256 TEXT,
movement_kind TEXT,
created_at_utc TEXT);
CREATE TABLE inventory_reconciliation_items(
id INTEGER PRIMARY KEY,
run_id INTEGER,
accounting_document_id INTEGER,
document_type TEXT,
document_number TEXT,
accounting_date_local TEXT,
inventory_signed_cost_minor INTEGER,
ledger_inventory_delta_minor INTEGER,
status TEXT,
message TEXT);
CREATE TABLE inventory_reconciliation_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
from_local TEXT,
to_local TEXT,
document_count INTEGER,
mismatch_count INTEGER,
status TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE inventory_variance_policy_revisions(
id INTEGER PRIMARY KEY,
revision_no INTEGER,
stable_uid TEXT,
organization_id INTEGER,
effective_from TEXT,
shortage_expense_role_code TEXT,
surplus_income_role_code TEXT,
valuation_mode TEXT,
configuration_sha256 TEXT,
approved_at_utc TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE journal_entries(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
state TEXT,
accounting_document_id INTEGER REFERENCES accounting_documents(id),
entry_date_local TEXT,
reverses_entry_id INTEGER REFERENCES journal_entries(id),
resolved_relational_date_utc TEXT GENERATED ALWAYS AS (datetime(entry_date_local)) VIRTUAL,
posted_at_utc TEXT,
reversed_at_utc TEXT,
created_at_utc TEXT);
CREATE TABLE journal_entry_lines(
id INTEGER PRIMARY KEY,
account_id INTEGER NOT NULL REFERENCES accounts(id),
debit_minor INTEGER,
credit_minor INTEGER,
journal_entry_id INTEGER NOT NULL REFERENCES journal_entries(id),
line_no INTEGER,
currency_code TEXT,
memo TEXT);
CREATE TABLE journal_line_dimensions(
id INTEGER PRIMARY KEY,
journal_entry_line_id INTEGER,
dimension_type_id INTEGER,
dimension_value_id INTEGER);
CREATE TABLE management_allocation_driver_snapshot_lines(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
line_no INTEGER,
weight_units INTEGER,
target_dimension_value_id INTEGER);
CREATE TABLE management_allocation_driver_snapshots(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
state TEXT,
rule_revision_id INTEGER,
period_ym TEXT,
total_weight_units INTEGER,
driver_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_allocation_drivers(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
code TEXT,
state TEXT,
name TEXT,
target_dimension_type_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER,
updated_at_utc TEXT);
CREATE TABLE management_allocation_reconciliation_runs(
id INTEGER PRIMARY KEY,
run_id INTEGER,
source_minor INTEGER,
allocated_minor INTEGER,
difference_minor INTEGER,
status TEXT,
journal_watermark_entry_id INTEGER,
checked_at_utc TEXT,
checked_by_user_id INTEGER);
CREATE TABLE management_allocation_rule_revisions(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
revision_no INTEGER,
stable_uid TEXT,
state TEXT,
rule_code TEXT,
approved_at_utc TEXT,
effective_from TEXT,
source_account_id INTEGER,
target_dimension_type_id INTEGER,
name TEXT,
approved_by_user_id INTEGER,
effective_to TEXT,
currency_code TEXT,
driver_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_allocation_rule_targets(
id INTEGER PRIMARY KEY,
rule_revision_id INTEGER,
sequence_no INTEGER,
target_dimension_value_id INTEGER);
CREATE TABLE management_allocation_source_snapshot_lines(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
line_no INTEGER,
journal_entry_line_id INTEGER,
signed_minor INTEGER);
CREATE TABLE management_allocation_source_snapshots(
id INTEGER PRIMARY KEY,
rule_revision_id INTEGER,
stable_uid TEXT,
state TEXT,
period_ym TEXT,
journal_watermark_entry_id INTEGER,
source_minor INTEGER,
currency_code TEXT,
source_line_count INTEGER,
source_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_cost_allocation_lines(
id INTEGER PRIMARY KEY,
target_dimension_value_id INTEGER,
run_id INTEGER,
allocated_minor INTEGER,
line_no INTEGER,
weight_units INTEGER,
remainder_rank INTEGER);
CREATE TABLE management_cost_allocation_runs(
id INTEGER PRIMARY KEY,
state TEXT,
source_minor INTEGER,
stable_uid TEXT,
rule_revision_id INTEGER,
finalized_at_utc TEXT,
period_ym TEXT,
finalized_by_user_id INTEGER,
source_snapshot_id INTEGER,
allocated_minor INTEGER,
driver_snapshot_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_cost_allocation_seals(
id INTEGER PRIMARY KEY,
run_id INTEGER,
seal_sha256 TEXT,
source_minor INTEGER,
allocated_minor INTEGER,
line_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_cost_allocation_supersession_events(
id INTEGER PRIMARY KEY,
old_run_id INTEGER,
new_run_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_cost_centers(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
code TEXT,
organization_id INTEGER,
name TEXT,
parent_cost_center_id INTEGER,
dimension_value_id INTEGER,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE management_profitability_snapshot_lines(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
line_no INTEGER,
target_dimension_value_id INTEGER,
revenue_minor INTEGER,
direct_expense_minor INTEGER,
allocated_expense_minor INTEGER,
margin_minor INTEGER);
CREATE TABLE management_profitability_snapshots(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
period_ym TEXT,
dimension_type_id INTEGER,
currency_code TEXT,
revenue_minor INTEGER,
expense_minor INTEGER,
margin_minor INTEGER,
journal_watermark_entry_id INTEGER,
allocation_watermark_run_id INTEGER,
seal_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE management_projects(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
code TEXT,
name TEXT,
status TEXT,
dimension_value_id INTEGER,
is_active INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE month_end_checklist_revision_tasks(
id INTEGER PRIMARY KEY,
revision_id INTEGER,
task_code TEXT,
title TEXT,
requirement_kind TEXT,
severity TEXT,
sort_order INTEGER,
is_required INTEGER,
instructions TEXT);
CREATE TABLE month_end_checklist_revisions(
id INTEGER PRIMARY KEY,
template_id INTEGER,
state TEXT,
stable_uid TEXT,
revision_no INTEGER,
configuration_sha256 TEXT,
effective_from TEXT,
approved_at_utc TEXT,
effective_to TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE month_end_checklist_run_tasks(
id INTEGER PRIMARY KEY,
run_id INTEGER,
requirement_kind TEXT,
state TEXT DEFAULT 'Pending',
task_code TEXT,
completed_at_utc TEXT,
title_snapshot TEXT,
is_required INTEGER,
completed_by_user_id INTEGER,
severity TEXT,
evidence_ref TEXT,
sort_order INTEGER,
evidence_sha256 TEXT,
instructions_snapshot TEXT,
notes TEXT);
CREATE TABLE month_end_checklist_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
state TEXT,
year INTEGER,
month INTEGER,
source_max_document_id INTEGER,
revision_id INTEGER,
source_max_journal_entry_id INTEGER,
created_at_utc TEXT,
source_max_journal_line_id INTEGER,
created_by_user_id INTEGER,
finalized_at_utc TEXT,
finalized_by_user_id INTEGER);
CREATE TABLE month_end_checklist_task_events(
id INTEGER PRIMARY KEY,
run_task_id INTEGER,
event_kind TEXT,
evidence_ref TEXT,
evidence_sha256 TEXT,
notes TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE month_end_checklist_templates(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
state TEXT,
code TEXT,
name TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER,
updated_at_utc TEXT);
CREATE TABLE month_end_close_pack_checks(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
check_code TEXT,
line_no INTEGER,
line_sha256 TEXT,
severity TEXT,
result TEXT,
message TEXT);
CREATE TABLE month_end_close_pack_reopen_events(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
reason TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE month_end_close_packs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
year INTEGER,
pack_sha256 TEXT,
check_count INTEGER,
month INTEGER,
financial_statement_pack_id INTEGER,
warning_fail_count INTEGER,
period_close_run_id INTEGER,
checklist_run_id INTEGER,
source_max_document_id INTEGER,
source_max_journal_entry_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE month_end_export_manifest_items(
id INTEGER PRIMARY KEY,
manifest_id INTEGER,
line_no INTEGER,
artifact_kind TEXT,
artifact_ref TEXT,
artifact_sha256 TEXT);
CREATE TABLE month_end_export_manifests(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
stable_uid TEXT,
manifest_sha256 TEXT,
item_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE norvafen_payroll_employee_map(
id INTEGER PRIMARY KEY,
source_installation_id TEXT,
employee_id INTEGER,
source_organization_key TEXT,
employee_source_id TEXT,
organization_id INTEGER,
reason TEXT,
changed_by_user_id INTEGER,
changed_at_utc TEXT);
CREATE TABLE norvafen_payroll_snapshots(
id INTEGER PRIMARY KEY,
source_version INTEGER,
connection_id INTEGER,
payload_json TEXT,
period_from TEXT,
status TEXT,
source_installation_id TEXT,
snapshot_sha256 TEXT,
source_organization_key TEXT,
received_at_utc TEXT,
source_document_id INTEGER,
period_to_exclusive TEXT,
employee_source_id TEXT,
event_id TEXT,
accrued_minor INTEGER,
employee_name TEXT,
payable_minor INTEGER,
cash_movement_source_id INTEGER,
payload_sha256 TEXT,
paid_minor INTEGER);
CREATE TABLE opening_balance_batch_documents(
id INTEGER PRIMARY KEY,
batch_id INTEGER NOT NULL REFERENCES opening_balance_batches(id),
document_role TEXT,
accounting_document_id INTEGER,
group_key TEXT,
linked_at_utc TEXT,
display_name TEXT,
created_at_utc TEXT);
CREATE TABLE opening_balance_batch_events(
id INTEGER PRIMARY KEY,
batch_id INTEGER NOT NULL REFERENCES opening_balance_batches(id),
event_no INTEGER,
event_kind TEXT,
previous_state TEXT,
new_state TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE opening_balance_batch_lines(
id INTEGER PRIMARY KEY,
amount_minor INTEGER,
batch_id INTEGER NOT NULL REFERENCES opening_balance_batches(id),
line_kind TEXT,
line_no INTEGER,
account_id INTEGER,
account_code_snapshot TEXT,
warehouse_stable_uid TEXT,
account_name_snapshot TEXT,
warehouse_name_snapshot TEXT,
side TEXT,
product_stable_uid TEXT,
dimension_type_code TEXT,
product_name_snapshot TEXT,
dimension_value_stable_uid TEXT,
unit_code TEXT,
dimension_value_name_snapshot TEXT,
quantity_microunits INTEGER,
created_at_utc TEXT,
cost_total_minor INTEGER);
CREATE TABLE opening_balance_batches(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
status TEXT,
as_of_date_local TEXT,
organization_id INTEGER,
currency_code TEXT,
last_error TEXT,
inventory_total_minor INTEGER,
memo TEXT,
updated_at_utc TEXT,
plan_sha256 TEXT,
entered_debit_minor INTEGER,
applied_at_utc TEXT,
entered_credit_minor INTEGER,
balancing_debit_minor INTEGER,
balancing_credit_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE opening_balance_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
batch_id INTEGER,
organization_id INTEGER,
status TEXT,
expected_document_count INTEGER,
posted_document_count INTEGER,
expected_journal_debit_minor INTEGER,
actual_journal_debit_minor INTEGER,
expected_journal_credit_minor INTEGER,
actual_journal_credit_minor INTEGER,
expected_stock_quantity_microunits INTEGER,
actual_stock_quantity_microunits INTEGER,
expected_stock_cost_minor INTEGER,
actual_stock_cost_minor INTEGER,
settlement_evidence_gap_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE organization_details(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
legal_address TEXT,
actual_address TEXT,
phone TEXT,
email TEXT,
director_name TEXT,
accountant_name TEXT,
notes TEXT,
updated_at_utc TEXT,
updated_by_user_id INTEGER);
CREATE TABLE organization_user_roles(
id INTEGER PRIMARY KEY,
organization_id INTEGER NOT NULL REFERENCES organizations(id),
user_id INTEGER NOT NULL REFERENCES accounting_users(id),
role_code TEXT NOT NULL CHECK(role_code IN('Administrator','Accountant','Approver','Auditor')),
is_active INTEGER NOT NULL DEFAULT 1,
assigned_at_utc TEXT,
assigned_by_user_id INTEGER);
CREATE TABLE organizations(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
is_active INTEGER,
display_name TEXT,
default_currency_code TEXT,
legal_name TEXT,
created_at_utc TEXT,
legal_form TEXT,
tax_id TEXT,
updated_at_utc TEXT,
vat_number TEXT);
CREATE TABLE payroll_application_items(
id INTEGER PRIMARY KEY,
run_id INTEGER,
calculation_id INTEGER,
accounting_document_id INTEGER,
state TEXT,
error_text TEXT);
CREATE TABLE payroll_calculation_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
run_id INTEGER,
employee_id INTEGER,
policy_revision_id INTEGER,
gross_minor INTEGER,
employee_deductions_minor INTEGER,
net_pay_minor INTEGER,
employer_contributions_minor INTEGER,
currency_code TEXT,
source_input_id INTEGER,
content_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_calculation_rule_evidence(
id INTEGER PRIMARY KEY,
calculation_id INTEGER,
rule_code TEXT,
rule_kind TEXT,
amount_minor INTEGER);
CREATE TABLE payroll_employee_policy_bindings(
id INTEGER PRIMARY KEY,
policy_revision_id INTEGER,
employee_id INTEGER,
effective_from TEXT,
effective_to TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_employees(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
code TEXT,
stable_uid TEXT,
is_active INTEGER,
display_name TEXT,
currency_code TEXT,
dimension_value_id INTEGER,
start_date_local TEXT,
end_date_local TEXT,
default_cost_center_id INTEGER,
default_project_id INTEGER,
created_at_utc TEXT,
updated_at_utc TEXT);
CREATE TABLE payroll_opening_balance_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
deduction_liability_minor INTEGER,
employer_liability_minor INTEGER,
net_payable_minor INTEGER,
organization_id INTEGER,
accounting_document_id INTEGER,
currency_code TEXT,
journal_entry_id INTEGER,
as_of_date_local TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_policy_revisions(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
state TEXT,
code TEXT,
content_sha256 TEXT,
revision_no INTEGER,
approved_at_utc TEXT,
effective_from TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER,
effective_to TEXT);
CREATE TABLE payroll_policy_rules(
id INTEGER PRIMARY KEY,
rule_code TEXT,
stable_uid TEXT,
rule_kind TEXT,
policy_revision_id INTEGER,
basis_kind TEXT,
rate_numerator INTEGER,
rate_denominator INTEGER,
fixed_minor INTEGER,
sort_order INTEGER);
CREATE TABLE payroll_posting_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
employee_deductions_minor INTEGER,
employer_contributions_minor INTEGER,
net_pay_minor INTEGER,
calculation_id INTEGER,
currency_code TEXT,
accounting_document_id INTEGER,
journal_entry_id INTEGER,
gross_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_reconciliation_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
status TEXT,
currency_code TEXT,
as_of_date_local TEXT,
net_subledger_minor INTEGER,
net_ledger_minor INTEGER,
net_difference_minor INTEGER,
deduction_subledger_minor INTEGER,
deduction_ledger_minor INTEGER,
deduction_difference_minor INTEGER,
employer_subledger_minor INTEGER,
employer_ledger_minor INTEGER,
employer_difference_minor INTEGER,
source_max_posting_evidence_id INTEGER,
source_max_opening_evidence_id INTEGER,
source_max_settlement_evidence_id INTEGER,
source_max_reversal_event_id INTEGER,
source_max_journal_line_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_reversal_events(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
evidence_kind TEXT,
evidence_id INTEGER,
reversal_journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE payroll_run_inputs(
id INTEGER PRIMARY KEY,
employee_id INTEGER,
gross_input_minor INTEGER,
run_id INTEGER);
CREATE TABLE payroll_runs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
state TEXT,
year INTEGER,
calculated_at_utc TEXT,
currency_code TEXT,
month INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER,
applied_at_utc TEXT);
CREATE TABLE payroll_settlement_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
amount_minor INTEGER,
organization_id INTEGER,
settlement_kind TEXT,
currency_code TEXT,
employee_id INTEGER,
settlement_date_local TEXT,
accounting_document_id INTEGER,
journal_entry_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE period_close_check_items(
id INTEGER PRIMARY KEY,
check_code TEXT,
run_id INTEGER,
severity TEXT,
result TEXT,
message TEXT,
created_at_utc TEXT);
CREATE TABLE period_close_runs(
id INTEGER PRIMARY KEY,
state TEXT,
stable_uid TEXT,
organization_id INTEGER,
message TEXT,
year INTEGER,
completed_at_utc TEXT,
started_by_user_id INTEGER,
month INTEGER,
started_at_utc TEXT);
CREATE TABLE posting_rule_revisions(
id INTEGER PRIMARY KEY,
handler_key TEXT,
revision_no INTEGER,
posting_rule_id INTEGER,
configuration_json TEXT,
is_approved INTEGER,
configuration_sha256 TEXT,
effective_from TEXT,
effective_to TEXT,
approved_at_utc TEXT,
approved_by_user_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE posting_rules(
id INTEGER PRIMARY KEY,
document_type TEXT,
code TEXT,
is_active INTEGER,
name TEXT,
created_at_utc TEXT);
CREATE TABLE provision_aging_buckets(
id INTEGER PRIMARY KEY,
rate_bps INTEGER,
revision_id INTEGER,
min_days INTEGER,
max_days INTEGER);
CREATE TABLE provision_measurement_lines(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
line_no INTEGER,
counterparty_id INTEGER,
obligation_id INTEGER,
aging_bucket_id INTEGER,
exposure_minor INTEGER,
rate_bps INTEGER,
provision_minor INTEGER,
due_date_local TEXT);
CREATE TABLE provision_measurement_snapshots(
id INTEGER PRIMARY KEY,
policy_revision_id INTEGER,
stable_uid TEXT,
snapshot_sha256 TEXT,
as_of_date_local TEXT,
state TEXT,
target_minor INTEGER,
currency_code TEXT,
sealed_at_utc TEXT,
basis_minor INTEGER,
source_max_obligation_id INTEGER,
source_max_allocation_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE provision_movements(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
delta_minor INTEGER,
policy_id INTEGER,
movement_date_local TEXT,
currency_code TEXT,
journal_entry_id INTEGER,
movement_sha256 TEXT,
movement_kind TEXT,
accounting_document_id INTEGER,
reverses_movement_id INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE provision_policies(
id INTEGER PRIMARY KEY,
currency_code TEXT,
organization_id INTEGER,
provision_kind TEXT,
state TEXT,
stable_uid TEXT,
code TEXT);
CREATE TABLE provision_policy_revisions(
id INTEGER PRIMARY KEY,
policy_id INTEGER,
state TEXT,
measurement_method TEXT,
effective_from TEXT,
effective_to TEXT);
CREATE TABLE provision_posting_evidence(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
run_id INTEGER,
policy_id INTEGER,
accounting_document_id INTEGER,
journal_entry_id INTEGER,
delta_minor INTEGER,
currency_code TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE provision_reconciliation_freshness(
id INTEGER PRIMARY KEY,
is_fresh INTEGER,
run_id INTEGER);
CREATE TABLE provision_reconciliation_runs(
id INTEGER PRIMARY KEY,
policy_id INTEGER,
status TEXT,
as_of_date_local TEXT);
CREATE TABLE provision_runs(
id INTEGER PRIMARY KEY,
organization_id INTEGER,
stable_uid TEXT,
policy_revision_id INTEGER,
accounting_document_id INTEGER,
period_ym TEXT,
state TEXT,
measurement_snapshot_id INTEGER,
delta_minor INTEGER,
error_text TEXT,
current_balance_minor INTEGER,
applied_at_utc TEXT,
target_minor INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE provision_usage_evidence(
id INTEGER PRIMARY KEY,
policy_id INTEGER,
stable_uid TEXT,
journal_entry_id INTEGER,
accounting_document_id INTEGER,
counterparty_id INTEGER,
usage_kind TEXT,
amount_minor INTEGER,
currency_code TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE release_candidate_baselines(
id INTEGER PRIMARY KEY,
schema_sha256 TEXT,
stable_uid TEXT,
state TEXT,
migration_sha256 TEXT,
checkpoint TEXT,
schema_object_count INTEGER,
migration_count INTEGER,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE release_candidate_evidence_freshness(
id INTEGER PRIMARY KEY,
is_fresh INTEGER,
pack_id INTEGER);
CREATE TABLE release_candidate_evidence_packs(
id INTEGER PRIMARY KEY,
checkpoint TEXT,
stable_uid TEXT,
state TEXT,
baseline_id INTEGER,
pack_sha256 TEXT,
backup_proof_id INTEGER,
restore_proof_id INTEGER,
integrity_proof_id INTEGER,
release_readiness_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE release_candidate_migration_items(
id INTEGER PRIMARY KEY,
baseline_id INTEGER,
migration_id TEXT,
script_sha256 TEXT);
CREATE TABLE release_candidate_pack_items(
id INTEGER PRIMARY KEY,
pack_id INTEGER,
item_kind TEXT,
item_key TEXT,
item_sha256 TEXT);
CREATE TABLE release_candidate_proofs(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
evidence_sha256 TEXT,
checkpoint TEXT,
proof_kind TEXT,
passed INTEGER,
migration_count INTEGER,
file_sha256 TEXT,
foreign_key_violation_count INTEGER,
file_size_bytes INTEGER,
notes TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE TABLE release_candidate_schema_items(
id INTEGER PRIMARY KEY,
baseline_id INTEGER,
object_type TEXT,
object_name TEXT,
object_sha256 TEXT);
CREATE TABLE source_document_links(
id INTEGER PRIMARY KEY,
accounting_document_id INTEGER,
source_system TEXT,
source_installation_id TEXT,
source_entity_type TEXT,
source_event_id TEXT,
source_entity_id TEXT,
source_entity_version INTEGER,
occurred_at_utc TEXT,
payload_sha256 TEXT);
CREATE TABLE trial_balance_snapshot_rows(
id INTEGER PRIMARY KEY,
snapshot_id INTEGER,
account_id INTEGER,
account_code TEXT,
account_name TEXT,
account_type TEXT,
closing_debit_minor INTEGER,
closing_credit_minor INTEGER);
CREATE TABLE trial_balance_snapshots(
id INTEGER PRIMARY KEY,
stable_uid TEXT,
organization_id INTEGER,
year INTEGER,
month INTEGER,
as_of_local TEXT,
source_max_journal_entry_id INTEGER,
source_max_journal_line_id INTEGER,
total_debit_minor INTEGER,
total_credit_minor INTEGER,
state TEXT,
content_sha256 TEXT,
created_at_utc TEXT,
created_by_user_id INTEGER);
CREATE UNIQUE INDEX ux_accounting_norvafen_background_import_settings_connection_id ON accounting_norvafen_background_import_settings(connection_id);
CREATE UNIQUE INDEX ux_accounting_internet_counterparties_connection_id_source_entity_type_source_entity_id ON accounting_internet_counterparties(connection_id,source_entity_type,source_entity_id);
CREATE UNIQUE INDEX ux_norvafen_payroll_employee_map_source_installation_id_source_organization_key_employee_source_id_organization_id ON norvafen_payroll_employee_map(source_installation_id,source_organization_key,employee_source_id,organization_id);
CREATE UNIQUE INDEX ux_integration_connection_internet_relay_connection_id ON integration_connection_internet_relay(connection_id);
CREATE UNIQUE INDEX ux_counterparty_settlement_profiles_organization_id_counterparty_id_currency_code ON counterparty_settlement_profiles(organization_id,counterparty_id,currency_code);
CREATE UNIQUE INDEX ux_organization_details_organization_id ON organization_details(organization_id);
CREATE UNIQUE INDEX ux_counterparty_details_counterparty_id ON counterparty_details(counterparty_id);
CREATE UNIQUE INDEX ux_analytic_dimension_values_dimension_type_id_stable_uid ON analytic_dimension_values(dimension_type_id,stable_uid);
CREATE UNIQUE INDEX ux_accrual_recognition_evidence_installment_id ON accrual_recognition_evidence(installment_id);
CREATE UNIQUE INDEX ux_intercompany_posting_evidence_pair_id_side ON intercompany_posting_evidence(pair_id,side);
CREATE UNIQUE INDEX ux_accrual_recognition_reversal_events_recognition_evidence_id ON accrual_recognition_reversal_events(recognition_evidence_id);
CREATE UNIQUE INDEX ux_accrual_settlement_reversal_events_settlement_evidence_id ON accrual_settlement_reversal_events(settlement_evidence_id);
CREATE UNIQUE INDEX ux_financing_principal_reversal_events_principal_evidence_id ON financing_principal_reversal_events(principal_evidence_id);
CREATE UNIQUE INDEX ux_financing_interest_reversal_events_interest_evidence_id ON financing_interest_reversal_events(interest_evidence_id);
CREATE UNIQUE INDEX ux_financing_interest_settlement_reversal_events_settlement_evidence_id ON financing_interest_settlement_reversal_events(settlement_evidence_id);
CREATE UNIQUE INDEX ux_financial_statement_lines_organization_id_statement_code_line_code ON financial_statement_lines(organization_id,statement_code,line_code);
CREATE UNIQUE INDEX ux_trial_balance_snapshots_organization_id_year_month_source_max_journal_entry_id_source_max_journal_line_id ON trial_balance_snapshots(organization_id,year,month,source_max_journal_entry_id,source_max_journal_line_id);
CREATE UNIQUE INDEX ux_trial_balance_snapshot_rows_snapshot_id_account_id ON trial_balance_snapshot_rows(snapshot_id,account_id);
CREATE UNIQUE INDEX ux_accounting_internet_relay_ack_outbox_connection_id_batch_id ON accounting_internet_relay_ack_outbox(connection_id,batch_id);
CREATE UNIQUE INDEX ux_financing_interest_evidence_accounting_document_id ON financing_interest_evidence(accounting_document_id);
CREATE UNIQUE INDEX ux_financing_interest_settlement_evidence_accounting_document_id ON financing_interest_settlement_evidence(accounting_document_id);
CREATE UNIQUE INDEX ux_financing_principal_evidence_accounting_document_id ON financing_principal_evidence(accounting_document_id);
CREATE UNIQUE INDEX ux_management_cost_allocation_runs_rule_revision_id_period_ym_source_snapshot_id_driver_snapshot_id ON management_cost_allocation_runs(rule_revision_id,period_ym,source_snapshot_id,driver_snapshot_id);
CREATE UNIQUE INDEX ux_provision_runs_policy_revision_id_period_ym_measurement_snapshot_id ON provision_runs(policy_revision_id,period_ym,measurement_snapshot_id);
CREATE UNIQUE INDEX ux_payroll_reversal_events_evidence_kind_evidence_id ON payroll_reversal_events(evidence_kind,evidence_id);
CREATE UNIQUE INDEX ux_intercompany_reversal_events_evidence_kind_evidence_id ON intercompany_reversal_events(evidence_kind,evidence_id);
CREATE UNIQUE INDEX ux_accrual_settlement_evidence_accounting_document_id ON accrual_settlement_evidence(accounting_document_id);
CREATE UNIQUE INDEX ux_payroll_application_items_calculation_id ON payroll_application_items(calculation_id);
CREATE UNIQUE INDEX ux_payroll_posting_evidence_calculation_id ON payroll_posting_evidence(calculation_id);
CREATE UNIQUE INDEX ux_financial_statement_packs_organization_id_year_month_trial_balance_snapshot_id ON financial_statement_packs(organization_id,year,month,trial_balance_snapshot_id);
CREATE UNIQUE INDEX ux_financial_statement_pack_items_pack_id_statement_code_line_code ON financial_statement_pack_items(pack_id,statement_code,line_code);
CREATE UNIQUE INDEX ux_provision_posting_evidence_run_id ON provision_posting_evidence(run_id);
CREATE UNIQUE INDEX ux_provision_movements_movement_sha256 ON provision_movements(movement_sha256);
CREATE UNIQUE INDEX ux_counterparty_settlement_obligations_source_journal_entry_line_id ON counterparty_settlement_obligations(source_journal_entry_line_id);
CREATE UNIQUE INDEX ux_counterparty_settlement_sources_source_journal_entry_line_id ON counterparty_settlement_sources(source_journal_entry_line_id);
CREATE UNIQUE INDEX ux_indirect_tax_movements_reverses_movement_id ON indirect_tax_movements(reverses_movement_id);
CREATE UNIQUE INDEX ux_indirect_tax_reversal_evidence_original_movement_id ON indirect_tax_reversal_evidence(original_movement_id);
CREATE UNIQUE INDEX ux_accounting_document_attachments_accounting_document_id_content_sha256 ON accounting_document_attachments(accounting_document_id,content_sha256);
CREATE UNIQUE INDEX ux_bank_transaction_evidence_organization_id_bank_account_id_identity_sha256 ON bank_transaction_evidence(organization_id,bank_account_id,identity_sha256);
CREATE UNIQUE INDEX ux_integration_inbox_event_id ON integration_inbox(event_id);
CREATE UNIQUE INDEX ux_accounts_code ON accounts(code);
CREATE UNIQUE INDEX ux_analytic_dimension_types_code ON analytic_dimension_types(code);
CREATE UNIQUE INDEX ux_posting_rules_code ON posting_rules(code);
CREATE UNIQUE INDEX ux_accounting_periods_organization_id_year_month ON accounting_periods(organization_id,year,month);
CREATE UNIQUE INDEX ux_organization_user_roles_organization_id_user_id_role_code ON organization_user_roles(organization_id,user_id,role_code);
CREATE UNIQUE INDEX ux_cash_flow_categories_stable_uid ON cash_flow_categories(stable_uid);
CREATE UNIQUE INDEX ux_counterparty_settlement_source_reversals_source_id ON counterparty_settlement_source_reversals(source_id);
CREATE UNIQUE INDEX ux_counterparty_settlement_obligation_reversals_obligation_id ON counterparty_settlement_obligation_reversals(obligation_id);
CREATE UNIQUE INDEX ux_counterparty_settlement_allocation_reversals_allocation_id ON counterparty_settlement_allocation_reversals(allocation_id);
CREATE UNIQUE INDEX ux_accountable_settlement_reversal_events_allocation_id ON accountable_settlement_reversal_events(allocation_id);
CREATE UNIQUE INDEX ux_accounting_document_attachment_events_attachment_id_event_no ON accounting_document_attachment_events(attachment_id,event_no);
CREATE UNIQUE INDEX ux_accounting_document_print_events_artifact_id_event_no ON accounting_document_print_events(artifact_id,event_no);
CREATE UNIQUE INDEX ux_opening_balance_batch_events_batch_id_event_no ON opening_balance_batch_events(batch_id,event_no);
CREATE UNIQUE INDEX ux_cash_flow_categories_organization_id_code ON cash_flow_categories(organization_id,code);
CREATE UNIQUE INDEX ux_journal_entry_lines_journal_entry_id_line_no ON journal_entry_lines(journal_entry_id,line_no);
CREATE UNIQUE INDEX ux_bank_match_decisions_bank_statement_line_id_sequence_no ON bank_match_decisions(bank_statement_line_id,sequence_no);
CREATE UNIQUE INDEX ux_month_end_checklist_revisions_template_id_revision_no ON month_end_checklist_revisions(template_id,revision_no);
CREATE UNIQUE INDEX ux_document_number_sequences_organization_id_document_type_year ON document_number_sequences(organization_id,document_type,year);
CREATE INDEX ix_journal_entries_organization_date ON journal_entries(organization_id,entry_date_local);
CREATE INDEX ix_journal_entries_document ON journal_entries(accounting_document_id);
CREATE INDEX ix_journal_line_dimensions_line ON journal_line_dimensions(journal_entry_line_id);
CREATE INDEX ix_accounting_documents_organization_date ON accounting_documents(organization_id,accounting_date_local);
CREATE INDEX ix_accounting_document_components_document ON accounting_document_components(accounting_document_id);
CREATE INDEX ix_account_role_bindings_organization_role ON account_role_bindings(organization_id,role_code);
CREATE UNIQUE INDEX ux_approval_requests_submitted ON accounting_document_approval_requests(accounting_document_id) WHERE state='Submitted';
CREATE TABLE accounting_document_approval_policies(
organization_id INTEGER PRIMARY KEY REFERENCES organizations(id),
enabled INTEGER NOT NULL DEFAULT 0,
threshold_minor INTEGER NOT NULL DEFAULT 0,
require_manual INTEGER NOT NULL DEFAULT 1,
require_import INTEGER NOT NULL DEFAULT 0,
require_norvafen INTEGER NOT NULL DEFAULT 0,
prohibit_self_approval INTEGER NOT NULL DEFAULT 1,
updated_at_utc TEXT NOT NULL,
updated_by_user_id INTEGER);
CREATE TRIGGER trg_access_events_no_update BEFORE UPDATE ON accounting_access_events BEGIN SELECT RAISE(ABORT,'accounting_access_events is append-only'); END;
CREATE TRIGGER trg_access_events_no_delete BEFORE DELETE ON accounting_access_events BEGIN SELECT RAISE(ABORT,'accounting_access_events is append-only'); END;
CREATE TRIGGER trg_print_artifacts_no_update BEFORE UPDATE ON accounting_document_print_artifacts BEGIN SELECT RAISE(ABORT,'accounting_document_print_artifacts is immutable'); END;
CREATE TRIGGER trg_print_artifacts_no_delete BEFORE DELETE ON accounting_document_print_artifacts BEGIN SELECT RAISE(ABORT,'accounting_document_print_artifacts is immutable'); END;
CREATE TRIGGER trg_attachments_no_update BEFORE UPDATE OF stable_uid,organization_id,accounting_document_id,original_file_name,content_type,content_size_bytes,content_sha256,content_blob,memo,retention_kind,retain_until_date_local,created_at_utc,created_by_user_id ON accounting_document_attachments BEGIN SELECT RAISE(ABORT,'accounting_document_attachments content is immutable'); END;
CREATE TRIGGER trg_attachments_no_delete BEFORE DELETE ON accounting_document_attachments BEGIN SELECT RAISE(ABORT,'accounting_document_attachments is append-only'); END;
CREATE TRIGGER trg_opening_lines_no_update BEFORE UPDATE ON opening_balance_batch_lines BEGIN SELECT RAISE(ABORT,'opening_balance_batch_lines is immutable'); END;
CREATE TRIGGER trg_opening_lines_no_delete BEFORE DELETE ON opening_balance_batch_lines BEGIN SELECT RAISE(ABORT,'opening_balance_batch_lines is immutable'); END;
CREATE TRIGGER trg_attachment_added AFTER INSERT ON accounting_document_attachments BEGIN INSERT INTO accounting_document_attachment_events(attachment_id,event_no,event_kind,message,created_at_utc,created_by_user_id) VALUES(NEW.id,1,'Added',NEW.original_file_name,NEW.created_at_utc,NEW.created_by_user_id); END;
CREATE TRIGGER trg_attachment_state AFTER UPDATE OF state ON accounting_document_attachments WHEN NEW.state IS NOT OLD.state BEGIN INSERT INTO accounting_document_attachment_events(attachment_id,event_no,event_kind,message,created_at_utc,created_by_user_id) VALUES(NEW.id,(SELECT COALESCE(MAX(event_no),0)+1 FROM accounting_document_attachment_events WHERE attachment_id=NEW.id),NEW.state,NEW.withdrawal_reason,NEW.withdrawn_at_utc,NEW.withdrawn_by_user_id); END;
CREATE TRIGGER trg_print_artifact_generated AFTER INSERT ON accounting_document_print_artifacts BEGIN INSERT INTO accounting_document_print_events(artifact_id,event_no,event_kind,message,created_at_utc,created_by_user_id) VALUES(NEW.id,1,'Generated',NEW.output_file_name,NEW.created_at_utc,NEW.created_by_user_id); END;
CREATE TRIGGER trg_journal_entry_reversed_settlement AFTER UPDATE OF state ON journal_entries WHEN NEW.state='Reversed' AND OLD.state<>'Reversed' BEGIN INSERT INTO counterparty_settlement_source_reversals(source_id,reversal_journal_entry_id,created_at_utc) SELECT s.id,(SELECT MAX(r.id) FROM journal_entries r WHERE r.reverses_entry_id=NEW.id),NEW.reversed_at_utc FROM counterparty_settlement_sources s JOIN journal_entry_lines l ON l.id=s.source_journal_entry_line_id WHERE l.journal_entry_id=NEW.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_source_reversals x WHERE x.source_id=s.id); INSERT INTO counterparty_settlement_obligation_reversals(obligation_id,reversal_journal_entry_id,created_at_utc) SELECT o.id,(SELECT MAX(r.id) FROM journal_entries r WHERE r.reverses_entry_id=NEW.id),NEW.reversed_at_utc FROM counterparty_settlement_obligations o JOIN journal_entry_lines l ON l.id=o.source_journal_entry_line_id WHERE l.journal_entry_id=NEW.id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligation_reversals x WHERE x.obligation_id=o.id); END;
CREATE TRIGGER trg_settlement_source_reversed AFTER INSERT ON counterparty_settlement_source_reversals BEGIN INSERT INTO counterparty_settlement_allocation_reversals(allocation_id,reason,created_at_utc) SELECT a.id,'SourceReversed',NEW.created_at_utc FROM counterparty_settlement_allocations a WHERE a.source_id=NEW.source_id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals x WHERE x.allocation_id=a.id); END;
CREATE TRIGGER trg_settlement_obligation_reversed AFTER INSERT ON counterparty_settlement_obligation_reversals BEGIN INSERT INTO counterparty_settlement_allocation_reversals(allocation_id,reason,created_at_utc) SELECT a.id,'ObligationReversed',NEW.created_at_utc FROM counterparty_settlement_allocations a WHERE a.obligation_id=NEW.obligation_id AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_allocation_reversals x WHERE x.allocation_id=a.id); END;
CREATE TRIGGER trg_document_reversed_accountable AFTER UPDATE OF status ON accounting_documents WHEN NEW.status='Reversed' AND OLD.status<>'Reversed' BEGIN INSERT INTO accountable_settlement_reversal_events(allocation_id,reversal_document_id,created_at_utc) SELECT a.id,NEW.id,NEW.reversed_at_utc FROM accountable_settlement_allocations a WHERE (a.source_document_id=NEW.id OR a.settlement_document_id=NEW.id) AND NOT EXISTS(SELECT 1 FROM accountable_settlement_reversal_events x WHERE x.allocation_id=a.id); END;
CREATE TRIGGER trg_approval_request_submitted AFTER INSERT ON accounting_document_approval_requests BEGIN INSERT INTO accounting_document_approval_events(request_id,event_kind,message,created_at_utc,created_by_user_id) VALUES(NEW.id,NEW.state,NEW.submission_reason,NEW.submitted_at_utc,NEW.submitted_by_user_id); END;
CREATE TRIGGER trg_approval_request_decided AFTER UPDATE OF state ON accounting_document_approval_requests WHEN NEW.state IS NOT OLD.state BEGIN INSERT INTO accounting_document_approval_events(request_id,event_kind,message,created_at_utc,created_by_user_id) VALUES(NEW.id,NEW.state,NEW.decision_reason,NEW.decided_at_utc,NEW.decided_by_user_id); END;
CREATE TRIGGER trg_opening_batch_created AFTER INSERT ON opening_balance_batches BEGIN INSERT INTO opening_balance_batch_events(batch_id,event_no,event_kind,previous_state,new_state,message,created_at_utc) VALUES(NEW.id,1,'Created',NULL,NEW.status,NEW.memo,NEW.created_at_utc); END;
CREATE TRIGGER trg_opening_batch_status AFTER UPDATE OF status ON opening_balance_batches WHEN NEW.status IS NOT OLD.status BEGIN INSERT INTO opening_balance_batch_events(batch_id,event_no,event_kind,previous_state,new_state,message,created_at_utc) VALUES(NEW.id,(SELECT COALESCE(MAX(event_no),0)+1 FROM opening_balance_batch_events WHERE batch_id=NEW.id),'StatusChanged',OLD.status,NEW.status,NEW.last_error,NEW.updated_at_utc); END;
CREATE TRIGGER trg_opening_batch_document_linked AFTER UPDATE OF accounting_document_id ON opening_balance_batch_documents WHEN NEW.accounting_document_id IS NOT NULL AND OLD.accounting_document_id IS NULL BEGIN INSERT INTO opening_balance_batch_events(batch_id,event_no,event_kind,previous_state,new_state,message,created_at_utc) VALUES(NEW.batch_id,(SELECT COALESCE(MAX(event_no),0)+1 FROM opening_balance_batch_events WHERE batch_id=NEW.batch_id),'DocumentLinked',NULL,NULL,NEW.document_role||' #'||NEW.accounting_document_id,NEW.linked_at_utc); END;
CREATE TRIGGER trg_inventory_count_session_created AFTER INSERT ON inventory_count_sessions BEGIN INSERT INTO inventory_count_events(inventory_count_session_id,inventory_count_line_id,event_type,previous_state,new_state,message,user_id,created_at_utc) VALUES(NEW.id,NULL,'Created',NULL,NEW.status,NEW.memo,NEW.created_by_user_id,NEW.created_at_utc); END;
CREATE TRIGGER trg_inventory_count_session_status AFTER UPDATE OF status ON inventory_count_sessions WHEN NEW.status IS NOT OLD.status BEGIN INSERT INTO inventory_count_events(inventory_count_session_id,inventory_count_line_id,event_type,previous_state,new_state,message,user_id,created_at_utc) VALUES(NEW.id,NULL,'StatusChanged',OLD.status,NEW.status,COALESCE(NEW.cancel_reason,NEW.review_reason),COALESCE(NEW.cancelled_by_user_id,NEW.reviewed_by_user_id),COALESCE(NEW.cancelled_at_utc,NEW.reviewed_at_utc,NEW.frozen_at_utc,NEW.started_at_utc,strftime('%Y-%m-%dT%H:%M:%fZ','now'))); END;
CREATE TRIGGER trg_inventory_count_line_counted AFTER UPDATE OF counted_quantity_microunits ON inventory_count_lines WHEN NEW.counted_quantity_microunits IS NOT OLD.counted_quantity_microunits BEGIN INSERT INTO inventory_count_events(inventory_count_session_id,inventory_count_line_id,event_type,previous_state,new_state,message,user_id,created_at_utc) VALUES(NEW.session_id,NEW.id,'LineCounted',CAST(OLD.counted_quantity_microunits AS TEXT),CAST(NEW.counted_quantity_microunits AS TEXT),NULL,NEW.counted_by_user_id,NEW.counted_at_utc); END;
CREATE TRIGGER trg_stocktake_adjustment_created AFTER INSERT ON inventory_count_adjustment_batches BEGIN INSERT INTO inventory_count_adjustment_events(organization_id,user_id,batch_id,event_type,previous_state,new_state,message,created_at_utc) VALUES(NEW.organization_id,NEW.created_by_user_id,NEW.id,'Created',NULL,NEW.status,NULL,NEW.created_at_utc); END;
CREATE TRIGGER trg_stocktake_adjustment_status AFTER UPDATE OF status ON inventory_count_adjustment_batches WHEN NEW.status IS NOT OLD.status BEGIN INSERT INTO inventory_count_adjustment_events(organization_id,user_id,batch_id,event_type,previous_state,new_state,message,created_at_utc) VALUES(NEW.organization_id,NULL,NEW.id,'StatusChanged',OLD.status,NEW.status,NEW.last_error,NEW.updated_at_utc); END;
CREATE VIEW month_end_checklist_freshness AS
SELECT x.*,CASE WHEN x.state='Finalized' AND x.source_max_document_id=x.current_max_document_id AND x.source_max_journal_entry_id=x.current_max_journal_entry_id AND x.source_max_journal_line_id=x.current_max_journal_line_id THEN 1 ELSE 0 END AS is_fresh FROM (
SELECT r.id AS run_id,r.state,r.source_max_document_id,r.source_max_journal_entry_id,r.source_max_journal_line_id,
(SELECT COALESCE(MAX(d.id),0) FROM accounting_documents d WHERE d.organization_id=r.organization_id AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day')) AS current_max_document_id,
(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=r.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day')) AS current_max_journal_entry_id,
(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=r.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day')) AS current_max_journal_line_id
FROM month_end_checklist_runs r) x;
CREATE VIEW business_month_acceptance_freshness AS
SELECT r.id AS run_id,CASE WHEN
r.source_max_document_id=(SELECT COALESCE(MAX(d.id),0) FROM accounting_documents d WHERE d.organization_id=r.organization_id AND date(d.accounting_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day'))
AND r.source_max_journal_entry_id=(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=r.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day'))
AND r.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=r.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',r.year,r.month),'+1 month','-1 day'))
AND r.source_period_state IS (SELECT p.status FROM accounting_periods p WHERE p.organization_id=r.organization_id AND p.year=r.year AND p.month=r.month)
AND r.source_period_close_run_id IS (SELECT c.id FROM period_close_runs c WHERE c.organization_id=r.organization_id AND c.year=r.year AND c.month=r.month AND c.state='Completed' ORDER BY c.id DESC LIMIT 1)
THEN 1 ELSE 0 END AS is_fresh FROM business_month_acceptance_runs r;
CREATE VIEW intercompany_reconciliation_freshness AS
SELECT r.id AS run_id,CASE WHEN
r.source_max_posting_evidence_id=(SELECT COALESCE(MAX(e.id),0) FROM intercompany_posting_evidence e JOIN accounting_documents ad ON ad.id=e.accounting_document_id WHERE e.organization_id=r.organization_id AND e.partner_id=r.partner_id AND e.currency_code=r.currency_code AND date(ad.accounting_date_local)<=date(r.as_of_date_local))
AND r.source_max_opening_evidence_id=(SELECT COALESCE(MAX(id),0) FROM intercompany_opening_balance_evidence o WHERE o.organization_id=r.organization_id AND o.partner_id=r.partner_id AND o.currency_code=r.currency_code AND date(o.as_of_date_local)<=date(r.as_of_date_local))
AND r.source_max_reversal_event_id=(SELECT COALESCE(MAX(rv.id),0) FROM intercompany_reversal_events rv JOIN journal_entries j ON j.id=rv.reversal_journal_entry_id WHERE rv.organization_id=r.organization_id AND date(j.entry_date_local)<=date(r.as_of_date_local) AND ((rv.evidence_kind='Posting' AND EXISTS(SELECT 1 FROM intercompany_posting_evidence e WHERE e.id=rv.evidence_id AND e.partner_id=r.partner_id)) OR (rv.evidence_kind='Opening' AND EXISTS(SELECT 1 FROM intercompany_opening_balance_evidence e WHERE e.id=rv.evidence_id AND e.partner_id=r.partner_id))))
AND r.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entries j JOIN journal_entry_lines l ON l.journal_entry_id=j.id JOIN account_role_bindings b ON b.organization_id=j.organization_id AND b.account_id=l.account_id AND b.role_code IN('IntercompanyDueFrom','IntercompanyDueTo') AND date(b.effective_from)<=date(j.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(j.entry_date_local)) JOIN journal_line_dimensions ld ON ld.journal_entry_line_id=l.id JOIN intercompany_partners ip ON ip.dimension_value_id=ld.dimension_value_id WHERE j.organization_id=r.organization_id AND ip.id=r.partner_id AND j.state IN('Posted','Reversed') AND l.currency_code=r.currency_code AND date(j.entry_date_local)<=date(r.as_of_date_local))
THEN 1 ELSE 0 END AS is_fresh FROM intercompany_reconciliation_runs r;
CREATE VIEW financing_reconciliation_freshness AS
SELECT r.id AS run_id,CASE WHEN
r.source_max_principal_evidence_id=(SELECT COALESCE(MAX(e.id),0) FROM financing_principal_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(e.movement_date_local)<=date(r.as_of_date_local))
AND r.source_max_interest_evidence_id=(SELECT COALESCE(MAX(e.id),0) FROM financing_interest_evidence e JOIN financing_instruments f ON f.id=e.instrument_id JOIN accounting_documents x ON x.id=e.accounting_document_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(x.accounting_date_local)<=date(r.as_of_date_local))
AND r.source_max_settlement_evidence_id=(SELECT COALESCE(MAX(e.id),0) FROM financing_interest_settlement_evidence e JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(e.settlement_date_local)<=date(r.as_of_date_local))
AND r.source_max_principal_reversal_id=(SELECT COALESCE(MAX(rv.id),0) FROM financing_principal_reversal_events rv JOIN financing_principal_evidence e ON e.id=rv.principal_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(e.movement_date_local)<=date(r.as_of_date_local))
AND r.source_max_interest_reversal_id=(SELECT COALESCE(MAX(rv.id),0) FROM financing_interest_reversal_events rv JOIN financing_interest_evidence e ON e.id=rv.interest_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id JOIN accounting_documents x ON x.id=e.accounting_document_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(x.accounting_date_local)<=date(r.as_of_date_local))
AND r.source_max_settlement_reversal_id=(SELECT COALESCE(MAX(rv.id),0) FROM financing_interest_settlement_reversal_events rv JOIN financing_interest_settlement_evidence e ON e.id=rv.settlement_evidence_id JOIN financing_instruments f ON f.id=e.instrument_id WHERE e.organization_id=r.organization_id AND f.kind=r.kind AND e.currency_code=r.currency_code AND date(e.settlement_date_local)<=date(r.as_of_date_local))
AND r.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code IN(CASE WHEN r.kind='Borrowing' THEN 'FinancingBorrowingPrincipal' ELSE 'FinancingLoanReceivable' END,CASE WHEN r.kind='Borrowing' THEN 'FinancingAccruedInterestPayable' ELSE 'FinancingAccruedInterestReceivable' END) AND b.effective_from<=substr(e.entry_date_local,1,10) AND (b.effective_to IS NULL OR b.effective_to>=substr(e.entry_date_local,1,10)) WHERE e.organization_id=r.organization_id AND e.state IN('Posted','Reversed') AND l.currency_code=r.currency_code AND date(e.entry_date_local)<=date(r.as_of_date_local))
THEN 1 ELSE 0 END AS is_fresh FROM financing_reconciliation_runs r;
CREATE VIEW indirect_tax_reconciliation_freshness AS
SELECT r.id AS run_id,CASE WHEN
r.source_max_movement_id=(SELECT COALESCE(MAX(m.id),0) FROM indirect_tax_movements m WHERE m.organization_id=r.organization_id AND m.currency_code=r.currency_code AND date(m.movement_date_local)<=date(r.as_of_date_local))
AND r.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code IN('InputTaxRecoverable','OutputTaxLiability') AND date(b.effective_from)<=date(e.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(e.entry_date_local)) WHERE e.organization_id=r.organization_id AND e.state IN('Posted','Reversed') AND l.currency_code=r.currency_code AND date(e.entry_date_local)<=date(r.as_of_date_local))
THEN 1 ELSE 0 END AS is_fresh FROM indirect_tax_reconciliation_runs r;
CREATE VIEW payroll_reconciliation_freshness AS
SELECT r.id AS run_id,CASE WHEN
r.source_max_posting_evidence_id=(SELECT COALESCE(MAX(p.id),0) FROM payroll_posting_evidence p JOIN payroll_calculation_evidence ce ON ce.id=p.calculation_id JOIN payroll_runs pr ON pr.id=ce.run_id WHERE pr.organization_id=r.organization_id AND p.currency_code=r.currency_code AND date(printf('%04d-%02d-01',pr.year,pr.month),'start of month','+1 month','-1 day')<=date(r.as_of_date_local))
AND r.source_max_opening_evidence_id=(SELECT COALESCE(MAX(o.id),0) FROM payroll_opening_balance_evidence o WHERE o.organization_id=r.organization_id AND o.currency_code=r.currency_code AND date(o.as_of_date_local)<=date(r.as_of_date_local))
AND r.source_max_settlement_evidence_id=(SELECT COALESCE(MAX(s.id),0) FROM payroll_settlement_evidence s WHERE s.organization_id=r.organization_id AND s.currency_code=r.currency_code AND date(s.settlement_date_local)<=date(r.as_of_date_local))
AND r.source_max_reversal_event_id=(SELECT COALESCE(MAX(x.id),0) FROM payroll_reversal_events x JOIN journal_entries j ON j.id=x.reversal_journal_entry_id WHERE x.organization_id=r.organization_id AND date(j.entry_date_local)<=date(r.as_of_date_local))
AND r.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id JOIN account_role_bindings b ON b.organization_id=e.organization_id AND b.account_id=l.account_id AND b.role_code IN('PayrollEmployeePayable','PayrollEmployeeDeductionLiability','PayrollEmployerContributionLiability') AND date(b.effective_from)<=date(e.entry_date_local) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(e.entry_date_local)) WHERE e.organization_id=r.organization_id AND e.state IN('Posted','Reversed') AND l.currency_code=r.currency_code AND date(e.entry_date_local)<=date(r.as_of_date_local))
THEN 1 ELSE 0 END AS is_fresh FROM payroll_reconciliation_runs r;
CREATE VIEW management_allocation_run_freshness AS
SELECT r.id AS run_id,CASE WHEN s.journal_watermark_entry_id=(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e JOIN journal_entry_lines l ON l.journal_entry_id=e.id WHERE e.organization_id=rv.organization_id AND e.state IN('Posted','Reversed') AND date(e.entry_date_local)>=date(s.period_ym||'-01') AND date(e.entry_date_local)<=date(s.period_ym||'-01','+1 month','-1 day') AND l.account_id=rv.source_account_id AND l.currency_code=s.currency_code AND NOT EXISTS(SELECT 1 FROM journal_line_dimensions d WHERE d.journal_entry_line_id=l.id AND d.dimension_type_id=rv.target_dimension_type_id))
THEN 1 ELSE 0 END AS is_fresh FROM management_cost_allocation_runs r JOIN management_allocation_source_snapshots s ON s.id=r.source_snapshot_id JOIN management_allocation_rule_revisions rv ON rv.id=s.rule_revision_id;
CREATE VIEW consolidated_statement_freshness AS
SELECT cs.id AS snapshot_id,CASE WHEN NOT EXISTS(SELECT 1 FROM consolidated_statement_sources src JOIN financial_statement_packs p ON p.id=src.financial_statement_pack_id WHERE src.snapshot_id=cs.id AND (
p.source_max_journal_entry_id<>(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=src.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',cs.year,cs.month),'start of month','+1 month','-1 day'))
OR p.source_max_journal_line_id<>(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=src.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',cs.year,cs.month),'start of month','+1 month','-1 day'))
OR src.source_intercompany_reconciliation_max_id<>(SELECT COALESCE(MAX(rr.id),0) FROM intercompany_reconciliation_runs rr JOIN intercompany_reconciliation_freshness f ON f.run_id=rr.id JOIN intercompany_partners ip ON ip.id=rr.partner_id WHERE rr.organization_id=src.organization_id AND rr.currency_code=cs.currency_code AND date(rr.as_of_date_local)=date(printf('%04d-%02d-01',cs.year,cs.month),'start of month','+1 month','-1 day') AND rr.status='Match' AND f.is_fresh=1 AND ip.linked_organization_id IN(SELECT m.organization_id FROM consolidation_group_members m WHERE m.group_id=cs.group_id AND m.state='Active' AND date(m.effective_from)<=date(printf('%04d-%02d-01',cs.year,cs.month),'start of month','+1 month','-1 day') AND (m.effective_to IS NULL OR date(m.effective_to)>=date(printf('%04d-%02d-01',cs.year,cs.month),'start of month','+1 month','-1 day'))))))
THEN 1 ELSE 0 END AS is_fresh FROM consolidated_statement_snapshots cs;
CREATE VIEW month_end_close_pack_status AS
SELECT p.id AS pack_id,CASE WHEN EXISTS(SELECT 1 FROM month_end_close_pack_reopen_events e WHERE e.pack_id=p.id) THEN 'SupersededByReopen'
WHEN EXISTS(SELECT 1 FROM month_end_close_packs x WHERE x.organization_id=p.organization_id AND x.year=p.year AND x.month=p.month AND x.id>p.id) THEN 'Superseded'
ELSE 'CurrentCloseEvidence' END AS evidence_state FROM month_end_close_packs p;
CREATE VIEW provision_document_evidence_gaps AS
SELECT d.organization_id,d.id AS document_id,d.accounting_date_local,(SELECT c.dimension_value_stable_uid FROM accounting_document_components c WHERE c.accounting_document_id=d.id AND c.component_code='ProvisionPolicy' AND c.dimension_type_code='ProvisionPolicy' ORDER BY c.id LIMIT 1) AS policy_stable_uid
FROM accounting_documents d WHERE d.status='Posted' AND d.document_type IN('ExpenseProvisionUse','ReceivableAllowanceWriteOff','ExpenseProvisionOpeningBalance','ReceivableAllowanceOpeningBalance')
AND (NOT EXISTS(SELECT 1 FROM provision_movements m WHERE m.accounting_document_id=d.id) OR (d.document_type IN('ExpenseProvisionUse','ReceivableAllowanceWriteOff') AND NOT EXISTS(SELECT 1 FROM provision_usage_evidence u WHERE u.accounting_document_id=d.id)));
CREATE VIEW indirect_tax_evidence_gaps AS
SELECT d.organization_id,d.id AS document_id,d.document_type FROM accounting_documents d WHERE d.status='Posted'
AND d.document_type IN('IndirectTaxInputRecognition','IndirectTaxOutputRecognition','IndirectTaxInputOpeningBalance','IndirectTaxOutputOpeningBalance','IndirectTaxNetting','IndirectTaxPayment','IndirectTaxRefund')
AND NOT EXISTS(SELECT 1 FROM indirect_tax_movements m WHERE m.accounting_document_id=d.id);
