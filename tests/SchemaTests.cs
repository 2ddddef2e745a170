using System;
using System.IO;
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
    }
}
