/*
 * Checks a login and PIN against active users on the authentication connection; on success it
 * stamps last_login_at and returns the user read afresh, and on any failure it returns null rather
 * than throwing.
 */
using System;
using System.Globalization;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>
    /// Sign-in. It reads through the authentication-only connection, so whatever the trial state
    /// a login can only record last_login_at; roles and credentials stay as they are.
    /// </summary>
    public sealed class AuthRepository
    {
        public User Authenticate(string login, string pin)
        {
            string name = (login ?? string.Empty).Trim();
            // Only the login is trimmed; the PIN goes to the verifier exactly as typed.
            if (name.Length == 0 || string.IsNullOrEmpty(pin)) return null;
            using (var connection = Database.OpenAuthenticationMetadataConnection())
            {
                string hash;
                long id;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,password_hash FROM users WHERE login=@login AND is_active=1;";
                    command.Parameters.AddWithValue("@login", name);
                    using (var reader = command.ExecuteReader())
                    {
                        // An unknown or inactive login ends here with null.
                        if (!reader.Read()) return null;
                        id = reader.GetInt64(0);
                        hash = reader.GetString(1);
                    }
                }
                // A wrong PIN returns before the update, so last_login_at changes only on a
                // successful sign-in.
                if (!PasswordHasher.Verify(pin, hash)) return null;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE users SET last_login_at=@now WHERE id=@id;";
                    // Local time in round-trip format.
                    command.Parameters.AddWithValue("@now", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
                return UserRepository.Read(connection, UserRepository.SelectUser + "WHERE u.id=@value;", id);
            }
        }
    }
}
