/*
 * Tests the backup, licence and cloud sync services against a fresh test database at
 * AppPaths.DatabasePath. The backup and sync tests answer the entitlement check as licensed. The
 * backup test saves data before and after a backup and checks that a damaged file is refused while
 * a real restore brings back the earlier state. The licence test checks that a token signed with a
 * newly generated key is refused and nothing is stored. The sync test checks that nothing is sent
 * before enrolment and that a day is sent once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.StandIns;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The shop services that stand on the shop's database (backup and restore, the licence
    /// service, cloud sync through its service). Kept out of the test build until Database and
    /// the trial guard build (tests/NorvaFen.Tests.csproj).
    /// </summary>
    public partial class ShopServicesTests
    {
        [Fact]
        public void BackupIsMadeAndRestoredAndADamagedCopyIsRefused()
        {
            // Both scopes are disposed at the end of the block.
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath))
            using (DesktopEntitlement.UseQaLicensed())
            {
                var suppliers = new SupplierRepository();
                suppliers.Save(new Supplier { Name = "Before backup", IsActive = true }, 1);
                var service = new BackupService();
                var backup = service.CreateManualBackup();
                // A fresh backup verifies as "ok".
                Assert.Equal("ok", service.VerifyBackup(backup.FilePath));
                // This supplier exists only after the backup, so the restore must remove it.
                suppliers.Save(new Supplier { Name = "After backup", IsActive = true }, 1);

                string damaged = Path.Combine(AppPaths.BackupDirectory, "NorvaFen_MANUAL_2099-01-01_00-00-00-000.zip");
                // These few bytes are not a usable backup.
                File.WriteAllBytes(damaged, new byte[] { 80, 75, 3, 4, 1, 2, 3 });
                Assert.Throws<InvalidDataException>(() => service.Restore(damaged));
                // The refused restore left the current data untouched.
                Assert.Contains(suppliers.GetAll(true), x => x.Name == "After backup");
                // The damaged file is passed over when the latest healthy backup is looked for.
                Assert.Equal(backup.FilePath, service.FindLatestHealthyBackup().FilePath);

                // Restoring the real backup brings back the earlier data; the backup object
                // Restore returns also verifies.
                var safety = service.Restore(backup.FilePath);
                var names = suppliers.GetAll(true).Select(x => x.Name).ToList();
                Assert.Contains("Before backup", names);
                Assert.DoesNotContain("After backup", names);
                Assert.Equal("ok", service.VerifyBackup(safety.FilePath));
            }
        }

        [Fact]
        public void LicenceKeyIsRefusedAndNothingIsStored()
        {
            // A fresh 2048-bit key signs the token, and activation refuses it.
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            {
                var licence = new LicenseService();
                string token = LicenseTokenCodec.CreateToken(new NorvafenLicensePayload { KeyId = "norvafen-web-rsa-2026-08", LicenseId = "L", ComputerId = new ComputerIdentityService().GetComputerId(), IssuedOn = DateTime.Today, Perpetual = true, Modules = "all" }, rsa.ToXmlString(true));
                Assert.Throws<InvalidOperationException>(() => licence.Activate(token));
                // The refused activation leaves no licence file and no perpetual activation.
                Assert.False(File.Exists(AppPaths.LicenseFilePath));
                Assert.False(licence.GetPerpetualStatus().IsActivated);
            }
        }

        [Fact]
        public async Task CloudSyncSendsTheDayOnceAndNotBeforeEnrolment()
        {
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath))
            using (DesktopEntitlement.UseQaLicensed())
            using (var cloud = new CloudSyncStandIn())
            {
                // Points the sync service at the local cloud endpoint.
                Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", cloud.Url);
                new CloudSyncSettingsService().Save(new CloudSyncSettings { Enabled = true });
                var sync = new CloudSyncService();
                // Before enrolment a run performs nothing.
                Assert.False((await sync.RunOnceAsync(CancellationToken.None)).Performed);
                await sync.EnrollAsync(cloud.IssueCode(), CancellationToken.None);
                var first = await sync.RunOnceAsync(CancellationToken.None);
                // After enrolment the first run sends exactly one snapshot.
                Assert.True(first.Performed && first.SnapshotsSent == 1, first.Message);
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // The cloud holds today's day under the store's global id.
                Assert.NotNull(cloud.Day(new NetworkIdentityService().GetSnapshot(false).StoreGlobalId, today));
                // The day is no longer pending after it is sent.
                Assert.False(new SyncRepository().GetDayState(today).IsPending);
                // A second run sends nothing.
                Assert.Equal(0, (await sync.RunOnceAsync(CancellationToken.None)).SnapshotsSent);
            }
        }
    }
}
