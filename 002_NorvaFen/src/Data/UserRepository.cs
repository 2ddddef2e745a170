/*
 * Reads users with their role code and allowed permission keys, and saves a user's row, role,
 * hashed PIN and permission set in one write transaction. Read, GetById and GetAll share
 * SelectUser and Map, then add permissions through LoadPermissions. Save validates its input
 * before opening the database. It then checks the acting user inside the transaction, writes the
 * user row and rewrites the permission rows before committing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>Users, their role and their explicit permission keys.</summary>
    public sealed class UserRepository
    {
        /// <summary>
        /// Ends with a space so callers can append WHERE or ORDER BY; Map reads the columns by
        /// index in this order.
        /// </summary>
        internal const string SelectUser = "SELECT u.id,u.login,u.display_name,r.code,u.is_active,u.is_super_admin FROM users u JOIN roles r ON r.id=u.role_id ";

        public User GetById(long id)
        {
            // Returns null when no user has this id.
            using (var connection = Database.OpenConnection())
                return Read(connection, SelectUser + "WHERE u.id=@value;", id);
        }

        public List<User> GetAll()
        {
            var result = new List<User>();
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // NOCASE sorts display names without regard to letter case.
                    command.CommandText = SelectUser + "ORDER BY u.display_name COLLATE NOCASE;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) result.Add(Map(reader));
                }
                // Permissions are loaded after the reader is disposed, with one extra query per
                // user.
                foreach (User user in result) LoadPermissions(connection, user);
            }
            return result;
        }

        /// <summary>
        /// Creates or updates a user; the PIN is stored only as a salted hash and is kept when
        /// left empty on an update. Only an active chief administrator may do it.
        /// </summary>
        public long Save(User user, string pin, IEnumerable<string> permissions, long actorUserId)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            // The trimmed login is used both for the uniqueness check and as the stored value.
            string login = (user.Login ?? string.Empty).Trim();
            if (login.Length == 0) throw new InvalidOperationException(LocalizationService.T("Вкажіть логін."));
            if (string.IsNullOrWhiteSpace(user.DisplayName)) throw new InvalidOperationException(LocalizationService.T("Вкажіть ім'я користувача."));
            // A new user (Id 0) needs a PIN. On an update, an empty PIN keeps the stored hash.
            if (user.Id == 0 && string.IsNullOrWhiteSpace(pin)) throw new InvalidOperationException(LocalizationService.T("Вкажіть PIN нового користувача."));
            // Any non-empty PIN, even on an update, must pass DemandValidPin before anything is
            // written.
            if (!string.IsNullOrEmpty(pin)) PasswordHasher.DemandValidPin(pin);
            HashSet<string> known = PermissionKeys.AllKeys();
            // Blank keys are dropped and the rest are trimmed and de-duplicated by ordinal
            // comparison. Any key not in PermissionKeys.AllKeys rejects the whole save before the
            // database is opened.
            var keys = (permissions ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToList();
            string unknown = keys.FirstOrDefault(x => !known.Contains(x));
            if (unknown != null) throw new InvalidOperationException("Unknown permission: " + unknown);

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The actor is re-read inside the write transaction. If this or any later step
                // throws, the uncommitted transaction is disposed without being committed.
                User actor = Read(connection, SelectUser + "WHERE u.id=@value;", actorUserId, tx);
                if (actor == null || !actor.IsActive || !actor.IsSuperAdmin)
                    throw new UnauthorizedAccessException(LocalizationService.T("Користувачами керує лише Головний адміністратор."));
                // A blank role code means "Custom". An unknown code makes Scalar return null,
                // which throws.
                long roleId = Convert.ToInt64(Scalar(connection, tx, "SELECT id FROM roles WHERE code=@value;", string.IsNullOrWhiteSpace(user.RoleCode) ? "Custom" : user.RoleCode)
                    ?? throw new InvalidOperationException("Unknown role: " + user.RoleCode));
                // Another user with the same login blocks the save; the id filter only excludes
                // the user's own row.
                if (Scalar(connection, tx, "SELECT id FROM users WHERE login=@value AND id<>" + user.Id.ToString(CultureInfo.InvariantCulture) + ";", login) != null)
                    throw new InvalidOperationException(LocalizationService.T("Такий логін уже існує."));
                long id = user.Id;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The insert always sets is_super_admin to 0 and the update never touches it,
                    // so this method cannot change that flag. The update sets password_hash only
                    // when a PIN is given.
                    command.CommandText = id == 0
                        ? "INSERT INTO users(login,password_hash,display_name,role_id,is_active,is_super_admin,created_at) VALUES(@login,@hash,@name,@role,@active,0,@now); SELECT last_insert_rowid();"
                        : "UPDATE users SET login=@login,display_name=@name,role_id=@role,is_active=@active" + (string.IsNullOrEmpty(pin) ? "" : ",password_hash=@hash") + " WHERE id=@id; SELECT @id;";
                    command.Parameters.AddWithValue("@id", id);
                    command.Parameters.AddWithValue("@login", login);
                    // When no PIN is given this binds an empty string, but only an update reaches
                    // here without a PIN, and its SQL then contains no @hash.
                    command.Parameters.AddWithValue("@hash", string.IsNullOrEmpty(pin) ? string.Empty : PasswordHasher.Hash(pin));
                    command.Parameters.AddWithValue("@name", user.DisplayName.Trim());
                    command.Parameters.AddWithValue("@role", roleId);
                    command.Parameters.AddWithValue("@active", user.IsActive ? 1 : 0);
                    command.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                    // Returns the new rowid for an insert, or the given id for an update.
                    id = Convert.ToInt64(command.ExecuteScalar());
                }
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The permission set is replaced: every row for the user is deleted, then each
                    // chosen key is inserted with is_allowed 1. The command is reused with @id
                    // still bound.
                    command.CommandText = "DELETE FROM user_permissions WHERE user_id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                    command.CommandText = "INSERT INTO user_permissions(user_id,permission_key,is_allowed) VALUES(@id,@key,1);";
                    SqliteParameter key = command.Parameters.Add("@key", SqliteType.Text);
                    foreach (string value in keys)
                    {
                        key.Value = value;
                        command.ExecuteNonQuery();
                    }
                }
                // No change is kept unless this commit is reached.
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Maps only the first matching row. When a transaction is given, permissions are loaded
        /// inside it.
        /// </summary>
        internal static User Read(SqliteConnection connection, string sql, object value, SqliteTransaction tx = null)
        {
            User user = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@value", value);
                using (var reader = command.ExecuteReader())
                    if (reader.Read()) user = Map(reader);
            }
            if (user != null) LoadPermissions(connection, user, tx);
            return user;
        }

        private static User Map(SqliteDataReader reader)
        {
            // The flags are true only when the stored value is exactly 1.
            return new User
            {
                Id = reader.GetInt64(0),
                Login = reader.GetString(1),
                DisplayName = reader.GetString(2),
                RoleCode = reader.GetString(3),
                IsActive = reader.GetInt64(4) == 1,
                IsSuperAdmin = reader.GetInt64(5) == 1
            };
        }

        private static void LoadPermissions(SqliteConnection connection, User user, SqliteTransaction tx = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Keys stored with is_allowed other than 1 are skipped; the others are added to
                // the user's existing Permissions collection.
                command.CommandText = "SELECT permission_key FROM user_permissions WHERE user_id=@id AND is_allowed=1;";
                command.Parameters.AddWithValue("@id", user.Id);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) user.Permissions.Add(reader.GetString(0));
            }
        }

        private static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, object value)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@value", value);
                object result = command.ExecuteScalar();
                // A missing row and a NULL column both come back as null, which Save relies on for
                // its role and login checks.
                return result == null || result is DBNull ? null : result;
            }
        }
    }
}
