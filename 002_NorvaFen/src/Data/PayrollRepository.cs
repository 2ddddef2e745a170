/*
 * Stores director payroll data in SQLite: per-employee pay rules, a single self-payment policy
 * flag, saved or paid payroll documents, and an audit trail. Previews are always rebuilt from
 * current sales, shifts and rules inside the caller's transaction. Saving or paying recomputes the
 * preview and rejects it if its fingerprint or payable amount no longer matches. Each write opens
 * a write transaction, checks access, makes its changes, queues accounting outbox entries and an
 * audit row, runs the test hook, then commits. Writes that create documents are idempotent per
 * operation GUID: a repeat with the same payload hash returns the existing document id.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Models;
using System;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace NorvaFen.Data
{
    public sealed class PayrollRepository
    {
        /// <summary>
        /// Optional hook run just before each write transaction commits; if it throws, the commit
        /// is skipped and the transaction's changes are not kept.
        /// </summary>
        internal static Action TestBeforeCommit;
        /// <summary>
        /// A new serializer is created per call with a JSON length limit of 16777216 characters, so
        /// large snapshots with many daily facts still fit.
        /// </summary>
        private static JavaScriptSerializer Serializer() => new() { MaxJsonLength = 16777216 };
        internal static string Json(object value) => Serializer().Serialize(value);
        public static PayrollPreview ReadSnapshot(string json)
        {
            var snapshot = Serializer().Deserialize<PayrollPreview>(json);
            // UTC timestamps must be converted back to the local terminal timezone.
            var range = snapshot.Input.Range;
            range.FromLocal = range.FromLocal.ToLocalTime();
            range.ToLocalExclusive = range.ToLocalExclusive.ToLocalTime();
            range.AsOfLocal = range.AsOfLocal.ToLocalTime();
            snapshot.CalculatedAt = snapshot.CalculatedAt.ToLocalTime();
            foreach (var day in snapshot.Facts.Daily)
                day.Day = day.Day.ToLocalTime();
            return snapshot;
        }
        private static string Hash(object value)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // SHA-256 over the UTF-8 JSON text, in Base64. The hash depends on property order and
            // names, so reshaping any hashed object changes every hash built from it.
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Json(value))));
        }
        /// <summary>
        /// The trailing arguments are passed on as alternating parameter names and values, as in
        /// the calls below.
        /// </summary>
        private static SqliteCommand Q(SqliteConnection c, SqliteTransaction tx, string sql, params object[] args)
            => DirectorRepository.Command(c, tx, sql, args);
        /// <summary>
        /// Amounts are stored as invariant-culture text so the decimal separator is always a dot,
        /// whatever the terminal's locale.
        /// </summary>
        private static string D(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        public static void EnsureSchema(SqliteConnection c)
        {
            using var cmd = c.CreateCommand();
            // The policy table is limited to the single row id=1, and INSERT OR IGNORE seeds it
            // with self-payment off without overwriting an existing choice. operation_id is unique
            // for idempotent retries, and cash_movement_id is unique so one cash movement pays at
            // most one document. Period dates are fixed-width yyyy-MM-dd text, so string
            // comparison orders them correctly.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS director_payroll_rules(
user_id INTEGER PRIMARY KEY REFERENCES users(id),rule_json TEXT NOT NULL,revision TEXT NOT NULL,
updated_by INTEGER NOT NULL REFERENCES users(id),updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS director_payroll_policy(id INTEGER PRIMARY KEY CHECK(id=1),allow_self INTEGER NOT NULL DEFAULT 0 CHECK(allow_self IN(0,1)));
INSERT OR IGNORE INTO director_payroll_policy(id,allow_self) VALUES(1,0);
CREATE TABLE IF NOT EXISTS director_payroll_documents(
id INTEGER PRIMARY KEY AUTOINCREMENT,employee_id INTEGER NOT NULL REFERENCES users(id),
from_date TEXT NOT NULL,to_date TEXT NOT NULL,status TEXT NOT NULL CHECK(status IN('Saved','Paid','Cancelled')),
snapshot_json TEXT NOT NULL,accrued TEXT NOT NULL,payable TEXT NOT NULL,
operation_id TEXT NOT NULL UNIQUE,payload_hash TEXT NOT NULL,created_by INTEGER NOT NULL REFERENCES users(id),created_at TEXT NOT NULL,
cancel_reason TEXT, cancelled_by INTEGER REFERENCES users(id),cancelled_at TEXT,
paid_amount TEXT,cash_shift_id INTEGER REFERENCES cash_shifts(id),cash_movement_id INTEGER UNIQUE REFERENCES cash_movements(id),
adjustment_reason TEXT,paid_by INTEGER REFERENCES users(id),paid_at TEXT);
CREATE INDEX IF NOT EXISTS ix_payroll_employee_period ON director_payroll_documents(employee_id,from_date,to_date,status);
CREATE TABLE IF NOT EXISTS director_payroll_audit(
id INTEGER PRIMARY KEY AUTOINCREMENT,employee_id INTEGER REFERENCES users(id),document_id INTEGER REFERENCES director_payroll_documents(id),
action TEXT NOT NULL,reason TEXT NOT NULL,snapshot_json TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),created_at TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
        }
        private static void Audit(SqliteConnection c, SqliteTransaction tx, long actor, long? employee, long? document, string action, string reason, object data)
        {
            // Runs inside the caller's transaction, so the audit row is kept or rolled back
            // together with the change it describes. Times are stored as UTC round-trip strings.
            using var cmd = Q(c, tx, @"INSERT INTO director_payroll_audit(employee_id,document_id,action,reason,snapshot_json,user_id,created_at) VALUES(@e,@d,@a,@r,@s,@u,@now)",
                "@e", employee, "@d", document, "@a", action, "@r", reason ?? "", "@s", Json(data), "@u", actor, "@now", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        private static string Reason(string reason, bool required)
        {
            // Null becomes empty before trimming. A whitespace-only reason counts as empty and
            // fails when a reason is required, and anything over 1000 characters always fails.
            reason = (reason ?? "").Trim();
            if (reason.Length > 1000 || (required && reason.Length == 0))
                throw new InvalidOperationException("Укажіть причину (до 1000 символів).");
            return reason;
        }
        public System.Collections.Generic.List<User> Employees(User actor)
        {
            // A null actor is checked as id 0 by the access check.
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var list = new System.Collections.Generic.List<User>();
            using var cmd = Q(c, tx, @"SELECT id,display_name,login,is_active FROM users ORDER BY is_active DESC,display_name,id");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new User { Id = r.GetInt64(0), DisplayName = r.GetString(1) + (r.GetInt32(3) == 0 ? " (вимкнено)" : ""), Login = r.GetString(2), IsActive = r.GetInt32(3) != 0 });
            tx.Commit();
            return list;
        }
        private static PayrollRule Rule(SqliteConnection c, SqliteTransaction tx, long employee, bool configured = false)
        {
            using var cmd = Q(c, tx, @"SELECT rule_json,revision FROM director_payroll_rules WHERE user_id=@u", "@u", employee);
            using var r = cmd.ExecuteReader();
            // With no stored rule, previews get a default rule carrying only EmployeeId.
            // Self-service callers pass configured=true and are refused instead.
            if (!r.Read())
            {
                if (configured) throw new InvalidOperationException("Головний адміністратор ще не налаштував вашу зарплатню.");
                return new PayrollRule { EmployeeId = employee };
            }
            var rule = Serializer().Deserialize<PayrollRule>(r.GetString(0));
            // The revision column overrides any revision inside the JSON, and stored rules are
            // validated again on every read.
            rule.Revision = r.GetString(1); rule.EmployeeId = employee; rule.Validate();
            return rule;
        }
        public PayrollRule GetRule(User actor, long employee)
        {
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var rule = Rule(c, tx, employee, false);
            tx.Commit();
            return rule;
        }
        public void SaveRule(User actor, PayrollRule rule, string reason)
        {
            rule.Validate(); reason = Reason(reason, true);
            using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var old = Rule(c, tx, rule.EmployeeId);
            // Optimistic concurrency: the caller must send the revision it last read. For an
            // employee with no stored rule, that is the default revision of a new PayrollRule.
            if (old.Revision != rule.Revision) throw new InvalidOperationException("Умови вже змінено. Відкрийте їх заново.");
            // A JSON round-trip copy with a fresh 32-hex-digit revision is stored, so the caller's
            // object is not changed until the commit succeeds.
            var copy = Serializer().Deserialize<PayrollRule>(Json(rule)); copy.Revision = Guid.NewGuid().ToString("N");
            using (var upsert = Q(c, tx, @"INSERT OR REPLACE INTO director_payroll_rules(user_id,rule_json,revision,updated_by,updated_at) VALUES(@e,@s,@r,@u,@now)",
                "@e", copy.EmployeeId, "@s", Json(copy), "@r", copy.Revision, "@u", actor.Id, "@now", DateTime.UtcNow.ToString("o")))
                upsert.ExecuteNonQuery();
            Audit(c, tx, actor.Id, rule.EmployeeId, null, "Умови зарплатні", reason, new { old, copy });
            // The caller's rule takes the new revision only after the commit, so a second save
            // from the same object passes the revision check.
            TestBeforeCommit?.Invoke(); tx.Commit(); rule.Revision = copy.Revision;
        }
        public bool SelfPaymentEnabled(User actor)
        {
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var enabled = Policy(c, tx);
            tx.Commit();
            return enabled;
        }
        private static bool Policy(SqliteConnection c, SqliteTransaction tx)
        {
            using var cmd = Q(c, tx, "SELECT allow_self FROM director_payroll_policy WHERE id=1");
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        public void SetSelfPaymentEnabled(User actor, bool enabled)
        {
            using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var old = Policy(c, tx);
            using (var cmd = Q(c, tx, "UPDATE director_payroll_policy SET allow_self=@v WHERE id=1", "@v", enabled ? 1 : 0)) cmd.ExecuteNonQuery();
            // Audits the previous and new flag values without an employee or document reference.
            Audit(c, tx, actor.Id, null, null, "Самостійна виплата", "Рішення Головного адміністратора", new { old, enabled });
            TestBeforeCommit?.Invoke(); tx.Commit();
        }
        private static void DemandSelf(SqliteConnection c, SqliteTransaction tx, long actor)
        {
            // Self-service needs both the director-network module and the policy flag. Either one
            // missing refuses access before any user lookup.
            if (!ModuleRuntime.IsEnabled("director-network") || !Policy(c, tx))
                throw new UnauthorizedAccessException("Самостійний розрахунок та вилучення зарплатні вимкнено Головним адміністратором.");
            // The inner join on roles means a user with no matching role row is refused. Otherwise
            // the user must be active and be a super admin, have the Admin role, or hold an
            // allowed cash.movement permission.
            using var cmd = Q(c, tx, @"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@u AND u.is_active=1
AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@p AND p.is_allowed=1))",
                "@u", actor, "@p", "cash.movement");
            if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new UnauthorizedAccessException("Недостатньо прав для вилучення коштів.");
        }
        private static long OwnOpenShift(SqliteConnection c, SqliteTransaction tx, long actor, long register)
        {
            using var cmd = Q(c, tx, @"SELECT id,opened_by FROM cash_shifts WHERE cash_register_id=@r AND status='Open'", "@r", register);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) throw new InvalidOperationException("Спочатку відкрийте власну касову зміну.");
            // The first open shift's owner is checked before duplicates, so a foreign shift is
            // reported as unauthorized even when the register also has a second open shift.
            if (reader.GetInt64(1) != actor) throw new UnauthorizedAccessException("Цю зміну відкрив інший працівник. Виплата дозволена лише для власного профілю та зміни.");
            var shift = reader.GetInt64(0); if (reader.Read()) throw new InvalidOperationException("Знайдено кілька відкритих змін однієї каси. Перевірте історію.");
            return shift;
        }
        public bool CanWithdrawOwn(User actor, long register)
        {
            // Runs the same checks as WithdrawOwn without writing. Only unauthorized and
            // invalid-operation failures become false; any other exception propagates.
            try { using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true); DemandSelf(c, tx, actor?.Id ?? 0); OwnOpenShift(c, tx, actor.Id, register); tx.Commit(); return true; }
            catch (UnauthorizedAccessException) { return false; } catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// The range is copied as well, because Build changes the range's filters and must not
        /// alter the caller's input.
        /// </summary>
        private static PayrollInput Copy(PayrollInput input) => new()
        {
            EmployeeId = input.EmployeeId,
            Range = input.Range.Copy(),
            ManualTime = input.ManualTime,
            Days = input.Days,
            Hours = input.Hours,
            Shifts = input.Shifts,
            Bonus = input.Bonus,
            Deduction = input.Deduction,
            Advance = input.Advance,
            Reason = input.Reason
        };
        private static PayrollPreview Build(SqliteConnection c, SqliteTransaction tx, PayrollInput input, bool configured = false)
        {
            input = Copy(input);
            input.Validate();
            // Payroll ignores warehouse and register filters and is scoped to the employee.
            input.Range.UserId = input.EmployeeId; input.Range.WarehouseId = null; input.Range.CashRegisterId = null;
            // ExecuteScalar yields null for an unknown id, which is turned into a missing-profile
            // error.
            string name; using (var cmd = Q(c, tx, "SELECT display_name FROM users WHERE id=@u", "@u", input.EmployeeId)) name = cmd.ExecuteScalar() as string ?? throw new InvalidOperationException("Профіль працівника не знайдено.");
            var rule = Rule(c, tx, input.EmployeeId, configured);
            var range = input.Range.Copy(); range.AsOfLocal = DateTime.Now;
            // A Store revenue scope clears the user filter, so events and shifts for the whole
            // store are read. Any other scope reads only the employee's own data.
            range.UserId = rule.RevenueScope == "Store" ? null : input.EmployeeId;
            var events = DirectorRepository.ReadEvents(c, tx, new DirectorQuery { Range = range, Comparison = "None" });
            var shifts = DirectorRepository.ReadShifts(c, tx, range);
            var preview = PayrollCalculator.Calculate(rule, input, PayrollCalculator.Facts(events, shifts, input, rule.RevenueScope == "Store"));
            // The fingerprint covers the rule, name and raw events and shifts but not the input.
            // That is why CheckPreview also compares Payable.
            preview.Employee = name; preview.Fingerprint = Hash(new { rule, name, events, shifts });
            return preview;
        }
        public PayrollPreview Preview(User actor, PayrollInput input)
        {
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var preview = Build(c, tx, input);
            // Read-only preview: nothing is stored, and the commit only ends the read transaction.
            tx.Commit(); return preview;
        }
        public PayrollPreview PreviewOwn(User actor, long register)
        {
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            // Fails unless self-payment is allowed and the actor owns the register's single open
            // shift.
            DemandSelf(c, tx, actor?.Id ?? 0); OwnOpenShift(c, tx, actor.Id, register);
            var input = new PayrollInput
            {
                EmployeeId = actor.Id,
                Range = new AnalyticsQuery
                {
                    Period = "Today",
                    FromLocal = DateTime.Today,
                    ToLocalExclusive = DateTime.Today.AddDays(1),
                    AsOfLocal = DateTime.Now
                }
            };
            // configured=true refuses employees whose pay rule has not been set up.
            var preview = Build(c, tx, input, true);
            tx.Commit();
            return preview;
        }
        private static void CheckPreview(PayrollPreview expected, PayrollPreview actual)
        {
            if (expected.Fingerprint != actual.Fingerprint || expected.Payable != actual.Payable)
                throw new InvalidOperationException("Продажі, зміни або умови зарплатні вже змінилися. Розрахуйте заново.");
        }
        private static long? Retry(SqliteConnection c, SqliteTransaction tx, Guid operation, string hash)
        {
            // An empty GUID is refused so an unset operation id cannot match an earlier document.
            if (operation == Guid.Empty) throw new InvalidOperationException("Операція повинна мати унікальний ідентифікатор.");
            using var cmd = Q(c, tx, @"SELECT id,payload_hash FROM director_payroll_documents WHERE operation_id=@o", "@o", operation.ToString("N"));
            using var r = cmd.ExecuteReader(); if (!r.Read()) return null;
            // The same operation id with a different payload hash is refused rather than treated
            // as a retry.
            if (r.GetString(1) != hash) throw new InvalidOperationException("Повтор операції має інші дані.");
            return r.GetInt64(0);
        }
        private static long Insert(SqliteConnection c, SqliteTransaction tx, long actor, PayrollPreview p, Guid operation, string hash)
        {
            // Both bounds are day strings and the end is exclusive, so a one-day period from D has
            // to_date D+1.
            var from = p.Input.Range.FromLocal.ToString("yyyy-MM-dd"); var to = p.Input.Range.ToLocalExclusive.ToString("yyyy-MM-dd");
            // Half-open overlap test against saved and paid documents only. Example: an existing D
            // to D+1 and a new D+1 to D+2 give to_date (D+1) > from (D+1) false, so there is no
            // clash. Cancelled documents never block a period.
            using (var overlap = Q(c, tx, @"SELECT COUNT(*) FROM director_payroll_documents WHERE employee_id=@u AND status IN('Saved','Paid') AND from_date<@to AND to_date>@from",
                "@u", p.Input.EmployeeId, "@from", from, "@to", to))
                if (Convert.ToInt32(overlap.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("Цей період працівника вже входить до зафіксованого або виплаченого розрахунку. Повторна виплата заборонена.");
            // New documents always start as Saved, and the snapshot stores the freshly built
            // preview, not the one sent by the client.
            using var cmd = Q(c, tx, @"INSERT INTO director_payroll_documents(employee_id,from_date,to_date,status,snapshot_json,accrued,payable,operation_id,payload_hash,created_by,created_at) VALUES(@e,@f,@t,'Saved',@s,@a,@p,@o,@h,@u,@now);SELECT last_insert_rowid();",
                "@e", p.Input.EmployeeId, "@f", from, "@t", to, "@s", Json(p), "@a", D(p.Accrued), "@p", D(p.Payable), "@o", operation.ToString("N"), "@h", hash, "@u", actor, "@now", DateTime.UtcNow.ToString("o"));
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
        public long SavePreview(User actor, PayrollPreview preview, Guid operation)
        {
            if (preview?.Input == null) throw new InvalidOperationException("Спочатку розрахуйте зарплатню.");
            // The payload hash ties the operation id to this actor, input and fingerprint, with
            // Kind keeping save and pay payloads apart.
            var hash = Hash(new { Kind = "Save", actor?.Id, preview.Input, preview.Fingerprint });
            using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            // The retry check runs before any recomputation, so a repeated request returns the
            // original id even if sales have changed since.
            var retry = Retry(c, tx, operation, hash); if (retry.HasValue) { tx.Commit(); return retry.Value; }
            // The preview is rebuilt from current data inside this write transaction, so the
            // stored snapshot matches what the database held at commit.
            var fresh = Build(c, tx, preview.Input);
            CheckPreview(preview, fresh);
            var id = Insert(c, tx, actor.Id, fresh, operation, hash);
            // Outbox entry and audit row share the transaction with the insert, so accounting sees
            // the document only if it is committed.
            AccountingOutboxWriter.EnqueuePayrollSnapshot(c, tx, id);
            Audit(c, tx, actor.Id, fresh.Input.EmployeeId, id, "Розрахунок зафіксовано", fresh.Input.Reason, fresh);
            TestBeforeCommit?.Invoke(); tx.Commit(); return id;
        }
        public long WithdrawOwn(User actor, long register, PayrollPreview preview, decimal amount, string adjustmentReason, Guid operation)
        {
            // Self-payment is limited to the actor's own profile for today's default range, with
            // no manual time, bonus, deduction or advance. A preview made before midnight is
            // refused after it.
            if (preview?.Input == null || actor == null || preview.Input.EmployeeId != actor.Id ||
                preview.Input.ManualTime || preview.Input.Bonus != 0 || preview.Input.Deduction != 0 || preview.Input.Advance != 0 ||
                preview.Input.Range.FromLocal != DateTime.Today || preview.Input.Range.ToLocalExclusive != DateTime.Today.AddDays(1))
                throw new UnauthorizedAccessException("Самостійна виплата — тільки ваш профіль за сьогодні, без зміни умов розрахунку.");
            // The amount must be positive, at most one billion, and already in the form
            // PayrollCalculator.Money returns it, so no value is changed by rounding.
            if (amount <= 0 || amount > 1000000000m || PayrollCalculator.Money(amount) != amount)
                throw new InvalidOperationException("Сума виплати має бути додатною, до двох знаків після коми.");
            // A reason is required only when the payout differs from the preview. Example: Payable
            // 500 and amount 450 need a reason; amount 500 leaves it optional.
            adjustmentReason = Reason(adjustmentReason, amount != preview.Payable);
            // The register, amount text and reason are hashed too, so a retry with another amount
            // or register is refused by Retry.
            var hash = Hash(new { Kind = "Pay", actor.Id, register, preview.Input, preview.Fingerprint, Amount = D(amount), adjustmentReason });
            using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c);
            DemandSelf(c, tx, actor.Id);
            // As with saving, a matching retry returns before the shift is checked, so it still
            // succeeds after the shift has closed.
            var retry = Retry(c, tx, operation, hash); if (retry.HasValue) { tx.Commit(); return retry.Value; }
            var shift = OwnOpenShift(c, tx, actor.Id, register);
            var fresh = Build(c, tx, preview.Input, true);
            CheckPreview(preview, fresh);
            if (fresh.Payable <= 0) throw new InvalidOperationException("Розрахована зарплатня не має додатної суми до виплати.");
            decimal cash;
            // Cash on hand is the shift's opening balance plus every movement amount on that
            // shift. Cash-outs are stored as negative amounts, as the movement below is.
            using (var balance = Q(c, tx, "SELECT opening_balance FROM cash_shifts WHERE id=@id", "@id", shift)) cash = DirectorRepository.Dec(balance.ExecuteScalar());
            using (var payments = Q(c, tx, "SELECT amount FROM cash_movements WHERE cash_shift_id=@id", "@id", shift)) using (var reader = payments.ExecuteReader()) while (reader.Read()) cash += DirectorRepository.Dec(reader.GetValue(0));
            // A shortfall smaller than 0.004 is tolerated. Example: cash 99.998 and amount 100.00
            // give -0.002, which passes.
            if (cash - amount < -0.004m) throw new InvalidOperationException("У касі недостатньо готівки для виплати зарплатні.");
            // The document is inserted as Saved first so its id can go into the movement note and
            // reference, then it is marked Paid below.
            long id = Insert(c, tx, actor.Id, fresh, operation, hash);
            // The note joins a payroll label, the employee name, today's date, the document number
            // and any adjustment reason.
            var at = DateTime.UtcNow.ToString("o"); var note = "Зарплатня · " + fresh.Employee + " · " + DateTime.Today.ToString("dd.MM.yyyy") + " · розрахунок #" + id + (adjustmentReason.Length > 0 ? " · " + adjustmentReason : "");
            CashRepository.InsertMovement(c, tx, shift, register, "CashOut", -amount, "Payroll", id, note, actor.Id, at);
            // This reads the movement id from last_insert_rowid, so InsertMovement must have
            // inserted the movement as its last row.
            long movement; using (var last = Q(c, tx, "SELECT last_insert_rowid()")) movement = Convert.ToInt64(last.ExecuteScalar());
            // Checks the movement row just written against the expected shift, register, type and
            // signed amount.
            TransactionIntegrity.EnsureCashMovement(c, tx, movement, shift, register, "CashOut", -amount, null);
            // Links the document to the shift and movement. The unique cash_movement_id column
            // stops one movement from paying two documents.
            using var pay = Q(c, tx, @"UPDATE director_payroll_documents SET status='Paid',paid_amount=@a,cash_shift_id=@s,cash_movement_id=@m,adjustment_reason=@r,paid_by=@u,paid_at=@now WHERE id=@id",
                "@a", D(amount), "@s", shift, "@m", movement, "@r", adjustmentReason, "@u", actor.Id, "@now", at, "@id", id); pay.ExecuteNonQuery();
            // Two outbox entries are queued, one for the cash movement and one for the updated
            // payroll document.
            AccountingOutboxWriter.EnqueueCashMovementPosted(c, tx, movement);
            AccountingOutboxWriter.EnqueuePayrollSnapshot(c, tx, id);
            Audit(c, tx, actor.Id, actor.Id, id, "Виплачено з каси", adjustmentReason, new { fresh, amount, movement, shift });
            TestBeforeCommit?.Invoke(); tx.Commit(); return id;
        }
        public System.Collections.Generic.List<PayrollDocument> Documents(User actor)
        {
            using var c = Database.OpenConnection(); using var tx = c.BeginTransaction(true);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            var list = new System.Collections.Generic.List<PayrollDocument>();
            // Returns every document, newest first, with employee and creator names. Cancel reason
            // and adjustment reason come back as empty strings when unset.
            using var cmd = Q(c, tx, @"SELECT d.id,d.employee_id,e.display_name,d.from_date,d.to_date,d.status,d.accrued,d.payable,u.display_name,d.created_at,d.snapshot_json,COALESCE(d.cancel_reason,''),d.paid_amount,d.cash_movement_id,COALESCE(d.adjustment_reason,'') FROM director_payroll_documents d JOIN users e ON e.id=d.employee_id JOIN users u ON u.id=d.created_by ORDER BY d.id DESC");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new PayrollDocument
            {
                Id = r.GetInt64(0),
                EmployeeId = r.GetInt64(1),
                Employee = r.GetString(2),
                FromLocal = DateTime.Parse(r.GetString(3)),
                ToLocalExclusive = DateTime.Parse(r.GetString(4)),
                Period = DateTime.Parse(r.GetString(3)).ToString("dd.MM.yyyy") + " — " + DateTime.Parse(r.GetString(4)).AddDays(-1).ToString("dd.MM.yyyy"),
                Status = r.GetString(5),
                Accrued = DirectorRepository.Dec(r.GetValue(6)),
                Payable = DirectorRepository.Dec(r.GetValue(7)),
                Author = r.GetString(8),
                At = DirectorRepository.Local(r.GetString(9)).ToString("dd.MM.yyyy HH:mm"),
                Snapshot = r.GetString(10),
                CancelReason = r.GetString(11),
                PaidAmount = r.IsDBNull(12) ? null : DirectorRepository.Dec(r.GetValue(12)),
                CashMovementId = r.IsDBNull(13) ? null : r.GetInt64(13),
                AdjustmentReason = r.GetString(14)
            });
            tx.Commit();
            return list;
        }
        public void Cancel(User actor, long id, string reason)
        {
            reason = Reason(reason, true);
            using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c);
            DirectorAccess.Demand(c, tx, actor?.Id ?? 0);
            string oldSnapshot; long employee;
            using (var get = Q(c, tx, "SELECT status,snapshot_json,employee_id FROM director_payroll_documents WHERE id=@id", "@id", id))
            using (var r = get.ExecuteReader())
            {
                // A missing id and a non-Saved status give the same error. Paid documents carry a
                // cash movement and cannot be cancelled here.
                if (!r.Read() || r.GetString(0) != "Saved") throw new InvalidOperationException("Скасувати можна лише невиплачений зафіксований розрахунок. Касова виплата не скасовується цим способом.");
                oldSnapshot = r.GetString(1); employee = r.GetInt64(2);
            }
            // Setting Cancelled removes the document from the overlap check in Insert, so its
            // period can be calculated and paid again.
            using (var cmd = Q(c, tx, @"UPDATE director_payroll_documents SET status='Cancelled',cancel_reason=@r,cancelled_by=@u,cancelled_at=@now WHERE id=@id",
                "@r", reason, "@u", actor.Id, "@now", DateTime.UtcNow.ToString("o"), "@id", id)) cmd.ExecuteNonQuery();
            AccountingOutboxWriter.EnqueuePayrollSnapshot(c, tx, id);
            // The audit keeps the snapshot as it was before cancelling, alongside the reason.
            Audit(c, tx, actor.Id, employee, id, "Розрахунок скасовано", reason, new { snapshot = oldSnapshot });
            TestBeforeCommit?.Invoke(); tx.Commit();
        }
    }
}
