/*
 * Writes one audit_log row through the caller's connection and transaction, so the audit entry
 * commits or rolls back together with the change it records.
 */
using Microsoft.Data.Sqlite;

namespace NorvaFen.Data
{
    /// <summary>The shared audit writer other repositories call inside their own transactions.</summary>
    public sealed partial class ReplenishmentRepository
    {
        internal static void Audit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details, string at)
        {
            // created_at is written exactly as the caller passes it and is not stamped here.
            Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@t,@id,@d,@at);",
                "@u", userId, "@a", action, "@t", entityType, "@id", entityId, "@d", details, "@at", at);
        }
    }
}
