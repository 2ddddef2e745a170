/*
 * Inspects an existing SQLite accounting database before migrations without writing to it, and
 * collects the findings in a report. DemandSafe then turns a failing report into an exception.
 * Inspect catches errors and stores their message in Error, which makes Passed false.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupDatabaseInspectionReport
    {
        public bool Exists { get; set; }
        public long FileSizeBytes { get; set; }
        public string IntegrityCheck { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public bool MigrationHistoryPresent { get; set; }
        public int MigrationHistoryCount { get; set; }
        public string LatestMigrationId { get; set; }
        public string Error { get; set; }
        public bool Passed
        {
            get
            {
                // A missing file passes as long as no error occurred, so a first run with no
                // database is allowed. An existing file needs a non-zero size, an integrity result
                // of ok in any case, zero foreign-key violations and no error.
                if(!Exists) return String.IsNullOrWhiteSpace(Error);
                return FileSizeBytes>0
                    && String.Equals(IntegrityCheck,"ok",StringComparison.OrdinalIgnoreCase)
                    && ForeignKeyViolationCount==0
                    && String.IsNullOrWhiteSpace(Error);
            }
        }
    }

    public static class AccountingStartupDatabaseInspection
    {
        public static AccountingStartupDatabaseInspectionReport Inspect(string databasePath)
        {
            var r=new AccountingStartupDatabaseInspectionReport();
            try
            {
                // A null path becomes an empty string, which GetFullPath rejects. The caught
                // exception sets Error, so the report fails.
                string full=Path.GetFullPath(databasePath??String.Empty);
                r.Exists=File.Exists(full);
                if(!r.Exists) return r;
                r.FileSizeBytes=new FileInfo(full).Length;
                // A zero-byte file counts as a failure, not as a missing database.
                if(r.FileSizeBytes<=0)
                {
                    r.Error="Accounting.db is empty.";
                    return r;
                }
                var builder=new SqliteConnectionStringBuilder
                {
                    DataSource=full,
                    Mode=SqliteOpenMode.ReadWrite
                };
                using(var c=new SqliteConnection(builder.ToString()))
                {
                    c.Open();
                    using(var q=c.CreateCommand())
                    {
                        q.CommandText="PRAGMA query_only=ON;";
                        q.ExecuteNonQuery();
                    }
                    using(var q=c.CreateCommand())
                    {
                        q.CommandText="PRAGMA integrity_check;";
                        // ExecuteScalar takes only the first result row, which is ok for a healthy
                        // file.
                        r.IntegrityCheck=Convert.ToString(q.ExecuteScalar());
                    }
                    using(var q=c.CreateCommand())
                    {
                        q.CommandText="PRAGMA foreign_key_check;";
                        using(var rd=q.ExecuteReader())
                            while(rd.Read()) r.ForeignKeyViolationCount++;
                    }
                    using(var q=c.CreateCommand())
                    {
                        q.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='accounting_schema_migrations';";
                        r.MigrationHistoryPresent=Convert.ToInt32(q.ExecuteScalar())==1;
                    }
                    if(r.MigrationHistoryPresent)
                    {
                        using(var q=c.CreateCommand())
                        {
                            q.CommandText="SELECT COUNT(*) FROM accounting_schema_migrations;";
                            r.MigrationHistoryCount=Convert.ToInt32(q.ExecuteScalar());
                        }
                        using(var q=c.CreateCommand())
                        {
                            // The latest id is whichever sorts last in SQLite's ordering. For text
                            // ids, 0010 sorts after 0009 but 10 sorts before 9.
                            q.CommandText="SELECT migration_id FROM accounting_schema_migrations ORDER BY migration_id DESC LIMIT 1;";
                            r.LatestMigrationId=Convert.ToString(q.ExecuteScalar());
                        }
                    }
                }
            }
            catch(Exception ex){ r.Error=ex.Message; }
            return r;
        }

        public static void DemandSafe(AccountingStartupDatabaseInspectionReport report)
        {
            // The message uses Error first, then the integrity result, then unknown. For example,
            // an integrity check returning a corruption line with no Error puts that line in the
            // message.
            if(report==null || !report.Passed)
                throw new InvalidOperationException("Existing Accounting database failed pre-migration safety inspection"
                    + (report==null?".":": "+(report.Error ?? report.IntegrityCheck ?? "unknown")));
        }
    }
}
