using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingConnectionFactory : IAccountingConnectionFactory
    {
        private readonly string _connectionString;

        public SqliteAccountingConnectionFactory(string databasePath)
        {
            // Blank or whitespace paths are rejected here rather than surfacing as a failed open
            // later.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new System.ArgumentException("Accounting database path is required.", "databasePath");
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath.Trim()
            };
            // The path is trimmed and built into a connection string once, then reused for every
            // Open.
            _connectionString = builder.ToString();
        }

        public SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            // The caller owns and must dispose the returned open connection.
            connection.Open();

            using (var cmd = connection.CreateCommand())
            {
                // Foreign keys and busy timeout apply per connection, so they run on every open;
                // WAL mode persists in the file.
                cmd.CommandText =
@"PRAGMA foreign_keys=ON;
PRAGMA busy_timeout=5000;
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;";
                cmd.ExecuteNonQuery();
            }

            return connection;
        }

        public static SqliteTransaction BeginImmediate(SqliteConnection connection)
        {
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            // Passing false (not deferred) makes Microsoft.Data.Sqlite begin immediately, taking
            // the write lock at start so a later write cannot hit a lock conflict mid-transaction.
            return connection.BeginTransaction(false);
        }
    }
}
