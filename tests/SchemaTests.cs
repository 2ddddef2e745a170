using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaFen.Accounting.Data;
using Xunit;

namespace NorvaFen.Tests
{
    public class SchemaTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "NorvaFen-SchemaTests-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(_path + suffix)) File.Delete(_path + suffix);
        }

        [Fact]
        public void FreshDatabaseMigratesOnceAndSecondPassAppliesNothing()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            var report = new SqliteAccountingDatabaseAcceptanceService(factory).Run(new DateTime(2026, 9, 1, 8, 0, 0, DateTimeKind.Utc));
            SqliteAccountingDatabaseAcceptanceService.DemandPassed(report);
            Assert.Equal(0, report.SecondPassApplied);
            Assert.Equal(report.FirstPassApplied, report.SecondPassAlreadyApplied);
            Assert.Equal(report.FirstPassApplied, report.MigrationHistoryCount);
            Assert.Equal(0, new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow).AppliedCount);
        }

        [Fact]
        public void DataLayerStatementsPrepareAgainstMigratedSchema()
        {
            var factory = new SqliteAccountingConnectionFactory(_path);
            new AccountingMigrationRunner(factory).ApplyPending(DateTime.UtcNow);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "004_NorvaFenAccountingData"))) root = Path.GetDirectoryName(root);
            // Whole SQL literals only: not interpolated, not continued by concatenation; the shop's
            // own database is read by the two Norvafen database services.
            var literal = new Regex("(?<![$@])@?\"((?:SELECT|INSERT|UPDATE|DELETE|WITH)\\b[^\"\\\\]*)\"(?!\\s*\\+)");
            var failures = new System.Collections.Generic.List<string>();
            int prepared = 0;
            using (var c = factory.Open())
                foreach (var file in Directory.GetFiles(Path.Combine(root, "004_NorvaFenAccountingData", "src"), "*.cs").Where(f => !Path.GetFileName(f).Contains("NorvafenDatabase")))
                    foreach (Match m in literal.Matches(File.ReadAllText(file)))
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = m.Groups[1].Value;
                            try { cmd.Prepare(); prepared++; }
                            catch (Microsoft.Data.Sqlite.SqliteException ex) { failures.Add(Path.GetFileName(file) + ": " + ex.Message); }
                        }
            Assert.True(prepared > 500, "prepared " + prepared);
            Assert.Empty(failures);
        }
    }
}
