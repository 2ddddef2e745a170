/*
 * Stores accounting users, their per-organization roles, the approval policy and an access journal
 * in SQLite. Every public method opens its own connection. Every write runs in one transaction
 * from SqliteAccountingConnectionFactory.BeginImmediate, so the permission check, the change and
 * its journal event commit together or roll back together. The private helpers take that
 * connection and transaction, which lets checks and writes see the same data. Permission questions
 * all pass through HasPermission, which turns a user's active roles into role codes and asks
 * AccountingRolePermissionPolicy.Grants. Q builds every parameterized command from alternating
 * name and value arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Accounting users, their roles per organization, the document approval policy and the access
    /// journal. Passwords are kept only as a random 32-byte salt and a PBKDF2-SHA256 hash. Five
    /// wrong passwords in a row lock the user for 15 minutes. The initial administrator is the
    /// bootstrap administrator and may do everything in every organization.
    /// </summary>
    public sealed class SqliteAccountingUserAccessService
    {
        /// <summary>
        /// Iterations is the PBKDF2 round count that Hash pays on every password set and every
        /// password check; MaxFailedLogins is the count of consecutive failures that sets a lock.
        /// </summary>
        private const int SaltBytes = 32, HashBytes = 32, Iterations = 100000, MaxFailedLogins = 5;
        /// <summary>
        /// Added to the current UTC time to form locked_until_utc when the fifth failure is
        /// recorded.
        /// </summary>
        private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);
        /// <summary>
        /// A fresh connection is opened per public call and disposed when the call ends.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingUserAccessService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public bool HasUsers()
        {
            // EXISTS yields the integer 0 or 1, so comparing with 1 gives the answer; it returns
            // false while CreateInitialAdministrator would still be allowed.
            using (SqliteConnection c = _connections.Open())
            using (SqliteCommand q = Q(c, null, "SELECT EXISTS(SELECT 1 FROM accounting_users);"))
                return Convert.ToInt64(q.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// An inactive or unknown user has no permission. The bootstrap administrator has every
        /// permission; anyone else needs an active role in the organization that grants it.
        /// </summary>
        public bool HasPermission(long organizationId, long userId, string permissionCode)
        {
            // Runs without a transaction, so it sees only committed roles.
            using (SqliteConnection c = _connections.Open())
                return HasPermission(c, null, organizationId, userId, permissionCode);
        }

        /// <summary>
        /// Public form for callers outside a transaction; methods of this class call the private
        /// overload instead, so the check joins their write transaction.
        /// </summary>
        public void DemandPermission(long organizationId, long userId, string permissionCode)
        {
            if (!HasPermission(organizationId, userId, permissionCode))
                throw new UnauthorizedAccessException("Недостатньо прав для дії «" + permissionCode + "» в цій організації.");
        }

        /// <summary>
        /// An organization without a saved policy requires no approval.
        /// </summary>
        public AccountingDocumentApprovalPolicy GetApprovalPolicy(long organizationId)
        {
            using (SqliteConnection c = _connections.Open())
            using (SqliteCommand q = Q(c, null, "SELECT enabled,threshold_minor,require_manual,require_import,require_norvafen,prohibit_self_approval FROM accounting_document_approval_policies WHERE organization_id=@org;", "@org", organizationId))
            using (SqliteDataReader r = q.ExecuteReader())
            {
                // Without a stored row, only OrganizationId is set and every other member keeps
                // the policy type's defaults.
                if (!r.Read()) return new AccountingDocumentApprovalPolicy { OrganizationId = organizationId };
                // Flags are stored as integers, and only an exact 1 reads as true.
                return new AccountingDocumentApprovalPolicy
                {
                    OrganizationId = organizationId, Enabled = r.GetInt64(0) == 1, ThresholdMinor = r.GetInt64(1),
                    RequireManual = r.GetInt64(2) == 1, RequireImport = r.GetInt64(3) == 1,
                    RequireNorvafen = r.GetInt64(4) == 1, ProhibitSelfApproval = r.GetInt64(5) == 1
                };
            }
        }

        public void SaveApprovalPolicy(AccountingDocumentApprovalPolicy policy, long actorUserId, DateTime nowUtc)
        {
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            // A threshold of zero is accepted. Both checks run before any connection is opened.
            if (policy.ThresholdMinor < 0) throw new InvalidOperationException("Поріг погодження не може бути від’ємним.");
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Checked inside the write transaction, so the permission check, the upsert and
                // the journal entry commit as one unit.
                DemandPermission(c, tx, policy.OrganizationId, actorUserId, AccountingPermissionCodes.ManageAccess);
                // Upserts on organization_id, so each organization keeps at most one policy row,
                // and a save overwrites every column including who saved it and when.
                using (SqliteCommand q = Q(c, tx, @"INSERT INTO accounting_document_approval_policies(organization_id,enabled,threshold_minor,require_manual,require_import,require_norvafen,prohibit_self_approval,updated_at_utc,updated_by_user_id)
VALUES(@org,@enabled,@threshold,@manual,@import,@norvafen,@self,@now,@actor)
ON CONFLICT(organization_id) DO UPDATE SET enabled=excluded.enabled,threshold_minor=excluded.threshold_minor,require_manual=excluded.require_manual,require_import=excluded.require_import,require_norvafen=excluded.require_norvafen,prohibit_self_approval=excluded.prohibit_self_approval,updated_at_utc=excluded.updated_at_utc,updated_by_user_id=excluded.updated_by_user_id;",
                    "@org", policy.OrganizationId, "@enabled", policy.Enabled ? 1 : 0, "@threshold", policy.ThresholdMinor,
                    "@manual", policy.RequireManual ? 1 : 0, "@import", policy.RequireImport ? 1 : 0, "@norvafen", policy.RequireNorvafen ? 1 : 0,
                    "@self", policy.ProhibitSelfApproval ? 1 : 0, "@now", Utc(nowUtc), "@actor", actorUserId))
                    q.ExecuteNonQuery();
                // The journal row names the organization and the actor but no subject user.
                Event(c, tx, policy.OrganizationId, null, actorUserId, "ApprovalPolicySaved", "Політику погодження збережено.", nowUtc);
                tx.Commit();
            }
        }

        /// <summary>
        /// Allowed only while no user exists. The administrator gets the Administrator role in
        /// every existing organization.
        /// </summary>
        public AccountingUserSession CreateInitialAdministrator(string login, string displayName, string password, DateTime nowUtc)
        {
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // The count is read inside the same transaction as the insert; when any user
                // exists it throws, and the uncommitted transaction is rolled back on dispose.
                using (SqliteCommand q = Q(c, tx, "SELECT COUNT(*) FROM accounting_users;"))
                    if (Convert.ToInt64(q.ExecuteScalar()) != 0) throw new InvalidOperationException("Початкового адміністратора вже створено.");
                // InsertUser rejects a blank login or name, a password failing
                // AccountingPasswordPolicy and a login that already exists ignoring case.
                long userId = InsertUser(c, tx, login, displayName, password, true, nowUtc);
                var organizations = new List<long>();
                // Organization ids are collected and the reader is disposed before any role row is
                // written. With zero organizations no role is inserted, yet the bootstrap flag
                // still grants every permission in HasPermission.
                using (SqliteCommand q = Q(c, tx, "SELECT id FROM organizations ORDER BY id;"))
                using (SqliteDataReader r = q.ExecuteReader())
                    while (r.Read()) organizations.Add(r.GetInt64(0));
                // The actor is null because no user existed to make the assignment.
                foreach (long organizationId in organizations) InsertRole(c, tx, organizationId, userId, AccountingRoleCodes.Administrator, null, nowUtc);
                Event(c, tx, null, userId, null, "InitialAdministratorCreated", "Створено початкового адміністратора.", nowUtc);
                tx.Commit();
                // Trim matches what InsertUser stored. A null login or name has already thrown
                // inside InsertUser.
                return new AccountingUserSession { UserId = userId, Login = login.Trim(), DisplayName = displayName.Trim(), IsBootstrapAdministrator = true };
            }
        }

        /// <summary>
        /// The login matches without regard to case. A wrong password counts against the user and
        /// is committed before the failure is thrown.
        /// </summary>
        public AccountingUserSession Authenticate(string login, string password, DateTime nowUtc)
        {
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // Found by login ignoring case, so "Admin" and "admin" reach the same row.
                UserRow user = LoadUser(c, tx, null, login);
                // An unknown or inactive user gets the same message as a wrong password.
                if (user == null || !user.IsActive) throw new InvalidOperationException("Невірний логін або пароль.");
                // The lock is tested before the password, so while locked even the right password
                // fails and no attempt is counted. Both sides are UTC, because ParseUtc and
                // ToUniversalTime normalize them.
                if (user.LockedUntilUtc.HasValue && user.LockedUntilUtc.Value > nowUtc.ToUniversalTime())
                    throw new InvalidOperationException("Обліковий запис тимчасово заблоковано після п’яти невдалих спроб входу. Спробуйте пізніше.");
                if (!Verify(password, user))
                {
                    // Example: a stored count of 3 plus this failure gives 4, which is below 5, so
                    // 4 is saved and no lock is set. A stored count of 4 gives 5, so the lock is
                    // set and the count goes back to 0, and five new failures are needed after the
                    // lock ends.
                    int failed = user.FailedLoginCount + 1;
                    bool lockNow = failed >= MaxFailedLogins;
                    // When no lock is set, locked_until_utc is written as NULL, which clears an
                    // expired lock that the check above let through.
                    using (SqliteCommand q = Q(c, tx, "UPDATE accounting_users SET failed_login_count=@failed,locked_until_utc=@locked WHERE id=@id;",
                        "@failed", lockNow ? 0 : failed, "@locked", lockNow ? Utc(nowUtc.ToUniversalTime().Add(LockDuration)) : null, "@id", user.Id))
                        q.ExecuteNonQuery();
                    Event(c, tx, null, user.Id, null, lockNow ? "LoginLocked" : "LoginFailed", lockNow ? "Вхід заблоковано на 15 хвилин." : "Невдала спроба входу.", nowUtc);
                    // Committing before the throw keeps the new count and the journal row;
                    // throwing first would roll them back on dispose.
                    tx.Commit();
                    throw new InvalidOperationException("Невірний логін або пароль.");
                }
                // Success clears the failure count and any lock and records the login time.
                using (SqliteCommand q = Q(c, tx, "UPDATE accounting_users SET failed_login_count=0,locked_until_utc=NULL,last_login_utc=@now WHERE id=@id;", "@now", Utc(nowUtc), "@id", user.Id))
                    q.ExecuteNonQuery();
                Event(c, tx, null, user.Id, null, "LoginSucceeded", "Успішний вхід.", nowUtc);
                tx.Commit();
                // Login comes from the stored row, so it carries the stored casing rather than the
                // typed one.
                return new AccountingUserSession { UserId = user.Id, Login = user.Login, DisplayName = user.DisplayName, IsBootstrapAdministrator = user.IsBootstrapAdministrator };
            }
        }

        public AccountingUserRow CreateUser(long organizationId, string login, string displayName, string password, string roleCode, long actorUserId, DateTime nowUtc)
        {
            // The role code is validated before any connection is opened.
            DemandKnownRole(roleCode);
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                // The actor needs ManageAccess in the same organization that receives the new
                // user.
                DemandPermission(c, tx, organizationId, actorUserId, AccountingPermissionCodes.ManageAccess);
                long userId = InsertUser(c, tx, login, displayName, password, false, nowUtc);
                InsertRole(c, tx, organizationId, userId, roleCode, actorUserId, nowUtc);
                Event(c, tx, organizationId, userId, actorUserId, "UserCreated", "Створено користувача з роллю " + roleCode + ".", nowUtc);
                tx.Commit();
                // Built from the inputs rather than read back. The trimmed values and the UTC time
                // match what InsertUser wrote.
                return new AccountingUserRow { Id = userId, Login = login.Trim(), DisplayName = displayName.Trim(), IsActive = true, CreatedAtUtc = nowUtc.ToUniversalTime() };
            }
        }

        /// <summary>
        /// A user may hold several roles; assigning a role the user already holds actively throws.
        /// </summary>
        public void AssignRole(long organizationId, long userId, string roleCode, long actorUserId, DateTime nowUtc)
        {
            DemandKnownRole(roleCode);
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                DemandPermission(c, tx, organizationId, actorUserId, AccountingPermissionCodes.ManageAccess);
                UserRow user = LoadUser(c, tx, userId, null);
                // Roles can be assigned only to an existing, active user.
                if (user == null || !user.IsActive) throw new InvalidOperationException("Активного користувача не знайдено.");
                // Only active rows count as duplicates, so a user whose matching role row is
                // inactive gets a second, active row beside it.
                using (SqliteCommand q = Q(c, tx, "SELECT EXISTS(SELECT 1 FROM organization_user_roles WHERE organization_id=@org AND user_id=@user AND role_code=@role AND is_active=1);", "@org", organizationId, "@user", userId, "@role", roleCode))
                    if (Convert.ToInt64(q.ExecuteScalar()) == 1) throw new InvalidOperationException("Користувач уже має цю роль в організації.");
                InsertRole(c, tx, organizationId, userId, roleCode, actorUserId, nowUtc);
                Event(c, tx, organizationId, userId, actorUserId, "RoleAssigned", "Призначено роль " + roleCode + ".", nowUtc);
                tx.Commit();
            }
        }

        public void ChangeOwnPassword(long userId, string currentPassword, string newPassword, DateTime nowUtc)
        {
            // The new password is checked against the policy before the current one is verified.
            AccountingPasswordPolicy.DemandValid(newPassword);
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                UserRow user = LoadUser(c, tx, userId, null);
                // An unknown user, an inactive user and a wrong current password all give one
                // message. This failure neither counts toward the lock nor writes a journal row.
                if (user == null || !user.IsActive || !Verify(currentPassword, user)) throw new InvalidOperationException("Поточний пароль невірний.");
                // SetPassword draws a new salt and also clears the failure count and any lock.
                SetPassword(c, tx, userId, newPassword);
                Event(c, tx, null, userId, userId, "PasswordChanged", "Користувач змінив власний пароль.", nowUtc);
                tx.Commit();
            }
        }

        /// <summary>
        /// The administrator of an organization may reset the password of a user who holds a role
        /// there. The reset also lifts a lock.
        /// </summary>
        public void ResetPassword(long organizationId, long userId, string newPassword, long actorUserId, DateTime nowUtc)
        {
            AccountingPasswordPolicy.DemandValid(newPassword);
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                DemandPermission(c, tx, organizationId, actorUserId, AccountingPermissionCodes.ManageAccess);
                // Membership here is any role row, active or inactive, and the target user's own
                // active flag is not checked.
                using (SqliteCommand q = Q(c, tx, "SELECT EXISTS(SELECT 1 FROM organization_user_roles WHERE organization_id=@org AND user_id=@user);", "@org", organizationId, "@user", userId))
                    if (Convert.ToInt64(q.ExecuteScalar()) != 1) throw new InvalidOperationException("Користувач не належить до цієї організації.");
                // Because SetPassword clears locked_until_utc and the failure count, the user can
                // log in at once with the new password.
                SetPassword(c, tx, userId, newPassword);
                Event(c, tx, organizationId, userId, actorUserId, "PasswordReset", "Адміністратор скинув пароль.", nowUtc);
                tx.Commit();
            }
        }

        public List<AccountingOrganizationUserRoleRow> ListRoles(long organizationId)
        {
            var result = new List<AccountingOrganizationUserRoleRow>();
            // Lists inactive rows as well, ordered by login, then role code, then row id. ParseUtc
            // always returns a value, so .Value is safe; a NULL assigned_at_utc would throw in
            // GetString.
            using (SqliteConnection c = _connections.Open())
            using (SqliteCommand q = Q(c, null, "SELECT r.user_id,u.login,u.display_name,r.role_code,r.is_active,r.assigned_at_utc FROM organization_user_roles r JOIN accounting_users u ON u.id=r.user_id WHERE r.organization_id=@org ORDER BY u.login,r.role_code,r.id;", "@org", organizationId))
            using (SqliteDataReader r = q.ExecuteReader())
                while (r.Read())
                    result.Add(new AccountingOrganizationUserRoleRow { UserId = r.GetInt64(0), Login = r.GetString(1), DisplayName = r.GetString(2), RoleCode = r.GetString(3), IsActive = r.GetInt64(4) == 1, AssignedAtUtc = ParseUtc(r.GetString(5)).Value });
            return result;
        }

        /// <summary>
        /// Gives the bootstrap administrator the Administrator role in an organization created
        /// after the administrator; does nothing when the role is already there.
        /// </summary>
        public void EnsureBootstrapAdministratorForOrganization(long organizationId, long userId, DateTime nowUtc)
        {
            using (SqliteConnection c = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
            {
                UserRow user = LoadUser(c, tx, userId, null);
                // Only an active user carrying the bootstrap flag is accepted.
                if (user == null || !user.IsActive || !user.IsBootstrapAdministrator)
                    throw new UnauthorizedAccessException("Лише початковий адміністратор отримує доступ до нової організації автоматично.");
                using (SqliteCommand q = Q(c, tx, "SELECT EXISTS(SELECT 1 FROM organization_user_roles WHERE organization_id=@org AND user_id=@user AND role_code='Administrator' AND is_active=1);", "@org", organizationId, "@user", userId))
                    if (Convert.ToInt64(q.ExecuteScalar()) == 1) { tx.Commit(); return; }
                // The user is recorded as their own assigner.
                InsertRole(c, tx, organizationId, userId, AccountingRoleCodes.Administrator, userId, nowUtc);
                Event(c, tx, organizationId, userId, userId, "RoleAssigned", "Початковому адміністратору призначено роль Administrator.", nowUtc);
                tx.Commit();
            }
        }

        private static bool HasPermission(SqliteConnection c, SqliteTransaction tx, long organizationId, long userId, string permissionCode)
        {
            var roles = new List<string>();
            // The LEFT JOIN yields one row per active role in the organization, or one row with a
            // NULL role when there is none; an inactive or unknown user yields no rows. For the
            // bootstrap administrator the CASE turns every row into 'Administrator', even the NULL
            // one. Example: an ordinary user with two active roles yields two codes.
            using (SqliteCommand q = Q(c, tx, "SELECT CASE WHEN u.is_bootstrap_administrator=1 THEN 'Administrator' ELSE r.role_code END FROM accounting_users u LEFT JOIN organization_user_roles r ON r.user_id=u.id AND r.organization_id=@org AND r.is_active=1 WHERE u.id=@user AND u.is_active=1;", "@org", organizationId, "@user", userId))
            using (SqliteDataReader r = q.ExecuteReader())
                while (r.Read()) if (!r.IsDBNull(0)) roles.Add(r.GetString(0));
            // One granting role is enough; an empty list gives false.
            foreach (string role in roles) if (AccountingRolePermissionPolicy.Grants(role, permissionCode)) return true;
            return false;
        }

        private static void DemandPermission(SqliteConnection c, SqliteTransaction tx, long organizationId, long userId, string permissionCode)
        {
            if (!HasPermission(c, tx, organizationId, userId, permissionCode))
                throw new UnauthorizedAccessException("Недостатньо прав для дії «" + permissionCode + "» в цій організації.");
        }

        private static void DemandKnownRole(string roleCode)
        {
            // Exact, case-sensitive match against AccountingRoleCodes.All, so a code such as
            // "administrator" is refused.
            if (!System.Linq.Enumerable.Contains(AccountingRoleCodes.All, roleCode)) throw new InvalidOperationException("Невідома роль: " + roleCode + ".");
        }

        private static long InsertUser(SqliteConnection c, SqliteTransaction tx, string login, string displayName, string password, bool bootstrap, DateTime nowUtc)
        {
            // Checks run in this order: blank fields, then password policy, then a login taken
            // ignoring case.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(displayName)) throw new InvalidOperationException("Вкажіть логін та ім’я користувача.");
            AccountingPasswordPolicy.DemandValid(password);
            if (LoadUser(c, tx, null, login) != null) throw new InvalidOperationException("Користувач із таким логіном уже існує.");
            byte[] salt = NewSalt();
            // The insert and SELECT last_insert_rowid() run in one command, and ExecuteScalar
            // returns the new id. Salt and hash are stored as Base64 text.
            using (SqliteCommand q = Q(c, tx, @"INSERT INTO accounting_users(login,display_name,password_hash,password_salt,is_active,is_bootstrap_administrator,failed_login_count,created_at_utc)
VALUES(@login,@name,@hash,@salt,1,@bootstrap,0,@now);SELECT last_insert_rowid();",
                "@login", login.Trim(), "@name", displayName.Trim(), "@hash", Hash(password, salt), "@salt", Convert.ToBase64String(salt), "@bootstrap", bootstrap ? 1 : 0, "@now", Utc(nowUtc)))
                return Convert.ToInt64(q.ExecuteScalar());
        }

        private static void InsertRole(SqliteConnection c, SqliteTransaction tx, long organizationId, long userId, string roleCode, long? actorUserId, DateTime nowUtc)
        {
            // Always inserts a new active row. A null actor is stored as NULL through Q.
            using (SqliteCommand q = Q(c, tx, "INSERT INTO organization_user_roles(organization_id,user_id,role_code,is_active,assigned_at_utc,assigned_by_user_id) VALUES(@org,@user,@role,1,@now,@actor);",
                "@org", organizationId, "@user", userId, "@role", roleCode, "@now", Utc(nowUtc), "@actor", actorUserId))
                q.ExecuteNonQuery();
        }

        private static void SetPassword(SqliteConnection c, SqliteTransaction tx, long userId, string password)
        {
            byte[] salt = NewSalt();
            // Each call draws a new salt. If no row is updated it throws, and the caller's
            // transaction is then rolled back.
            using (SqliteCommand q = Q(c, tx, "UPDATE accounting_users SET password_hash=@hash,password_salt=@salt,failed_login_count=0,locked_until_utc=NULL WHERE id=@id;", "@hash", Hash(password, salt), "@salt", Convert.ToBase64String(salt), "@id", userId))
                if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("Користувача не знайдено.");
        }

        private static void Event(SqliteConnection c, SqliteTransaction tx, long? organizationId, long? userId, long? actorUserId, string kind, string message, DateTime nowUtc)
        {
            // Null organization, user or actor ids are stored as NULL. The time is stored in the
            // same round-trip UTC text as every other column.
            using (SqliteCommand q = Q(c, tx, "INSERT INTO accounting_access_events(organization_id,user_id,actor_user_id,event_type,message,created_at_utc) VALUES(@org,@user,@actor,@kind,@message,@now);",
                "@org", organizationId, "@user", userId, "@actor", actorUserId, "@kind", kind, "@message", message, "@now", Utc(nowUtc)))
                q.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks a user up by id, or else by login without regard to case.
        /// </summary>
        private static UserRow LoadUser(SqliteConnection c, SqliteTransaction tx, long? userId, string login)
        {
            // When an id is given, the login is ignored.
            string where = userId.HasValue ? "id=@id" : "lower(login)=lower(@login)";
            // A null login becomes an empty string, and trimming matches the trimmed login that
            // InsertUser stored.
            using (SqliteCommand q = Q(c, tx, "SELECT id,login,display_name,password_hash,password_salt,is_active,is_bootstrap_administrator,failed_login_count,locked_until_utc FROM accounting_users WHERE " + where + " LIMIT 1;", "@id", userId, "@login", (login ?? string.Empty).Trim()))
            using (SqliteDataReader r = q.ExecuteReader())
            {
                if (!r.Read()) return null;
                return new UserRow
                {
                    Id = r.GetInt64(0), Login = r.GetString(1), DisplayName = r.GetString(2), PasswordHash = r.GetString(3), PasswordSalt = r.GetString(4),
                    IsActive = r.GetInt64(5) == 1, IsBootstrapAdministrator = r.GetInt64(6) == 1, FailedLoginCount = r.GetInt32(7),
                    LockedUntilUtc = r.IsDBNull(8) ? null : ParseUtc(r.GetString(8))
                };
            }
        }

        private static bool Verify(string password, UserRow user)
        {
            // A null password fails before any hashing.
            if (password == null) return false;
            byte[] expected = Convert.FromBase64String(user.PasswordHash);
            // The password is hashed again with the stored salt and compared with the stored hash.
            byte[] actual = Convert.FromBase64String(Hash(password, Convert.FromBase64String(user.PasswordSalt)));
            // diff starts as the XOR of the lengths, and each byte pair over the common length is
            // ORed in. The loop has no early exit, and the result is 0 only when lengths and all
            // bytes match; two equal 32-byte arrays give 0, so it returns true.
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length && i < actual.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        private static string Hash(string password, byte[] salt)
        {
            // PBKDF2 with SHA-256 derives HashBytes (32) bytes, which become 44 Base64 characters.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(kdf.GetBytes(HashBytes));
        }

        private static byte[] NewSalt()
        {
            byte[] salt = new byte[SaltBytes];
            // RandomNumberGenerator gives cryptographic random bytes, so every set password gets
            // its own salt.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            return salt;
        }

        /// <summary>
        /// The round-trip "o" format keeps full precision. A Local or Unspecified value is first
        /// converted as local time.
        /// </summary>
        private static string Utc(DateTime value) { return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }

        /// <summary>
        /// RoundtripKind reads the trailing UTC marker as UTC, so ToUniversalTime leaves the value
        /// unchanged.
        /// </summary>
        private static DateTime? ParseUtc(string value) { return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(); }

        private static SqliteCommand Q(SqliteConnection c, SqliteTransaction tx, string sql, params object[] args)
        {
            var command = c.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            // Arguments alternate name, value; null becomes DBNull.Value. An odd count throws
            // IndexOutOfRangeException. The caller disposes the command.
            for (int i = 0; i < args.Length; i += 2) command.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// In-memory copy of one accounting_users row, including hash and salt, read by LoadUser
        /// and used only inside this class.
        /// </summary>
        private sealed class UserRow
        {
            public long Id { get; set; }
            public string Login { get; set; }
            public string DisplayName { get; set; }
            public string PasswordHash { get; set; }
            public string PasswordSalt { get; set; }
            public bool IsActive { get; set; }
            public bool IsBootstrapAdministrator { get; set; }
            public int FailedLoginCount { get; set; }
            public DateTime? LockedUntilUtc { get; set; }
        }
    }
}
