/*
 * Blocks anyone but an active super-admin user by throwing UnauthorizedAccessException.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class DirectorAccess
    {
        public static void Demand(User user)
        {
            // A null user is checked as id 0 on a new connection.
            using (SqliteConnection c = Database.OpenConnection())
                Demand(c, null, user?.Id ?? 0);
        }
        internal static void Demand(SqliteConnection c, SqliteTransaction tx, long id)
        {
            using (var q = c.CreateCommand())
            {
                // Runs inside the caller's transaction when one is given, so it sees that
                // transaction's view of the users table; exactly one matching row is required.
                q.Transaction = tx;
                q.CommandText = "SELECT COUNT(*) FROM users WHERE id=@id AND is_active=1 AND is_super_admin=1";
                q.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(q.ExecuteScalar()) != 1)
                    throw new UnauthorizedAccessException("Кабінет директора та зарплатня доступні лише Головному адміністратору.");
            }
        }
    }
}
