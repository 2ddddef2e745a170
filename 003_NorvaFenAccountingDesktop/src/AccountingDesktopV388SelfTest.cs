/*
 * Checks that the startup safety backup lets go of its files when done. A small database with
 * pooling off is seeded, then CreateIfNeeded runs twice one second apart. Each result must pass
 * DemandPassed, have a published .sha256 sidecar and be openable exclusively, and the two backups
 * must land at different paths.
 */
using System;
using System.IO;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV388SelfTest {
    public static void Run() {
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.388"))throw new InvalidOperationException("Current checkpoint must include the startup backup pooling fix.");
        var root=Path.Combine(Path.GetTempPath(),"NorvaFen-Accounting-V388SelfTest-"+Guid.NewGuid().ToString("N"));
        var databasePath=Path.Combine(root,"Accounting.db");var backupDirectory=Path.Combine(root,"Backups");
        Directory.CreateDirectory(root);
        try{
            // Pooling off and a private cache mean disposing this connection really closes the
            // file, so any lock found later comes from the backup code, not from this seeding
            // step.
            var builder=new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{
                DataSource=databasePath,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,Cache=Microsoft.Data.Sqlite.SqliteCacheMode.Private,Pooling=false};
            using(var connection=new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString())){
                connection.Open();using(var command=connection.CreateCommand()){command.CommandText="CREATE TABLE proof(id INTEGER PRIMARY KEY,value TEXT NOT NULL);INSERT INTO proof(value) VALUES('startup backup');";command.ExecuteNonQuery();}
            }
            var first=AccountingStartupSafetyBackup.CreateIfNeeded(databasePath,backupDirectory,"0.388",new DateTime(2026,8,28,11,30,0,DateTimeKind.Utc),true);
            AccountingStartupSafetyBackup.DemandPassed(first);DemandPublishedAndReleased(first);
            var second=AccountingStartupSafetyBackup.CreateIfNeeded(databasePath,backupDirectory,"0.388",new DateTime(2026,8,28,11,30,1,DateTimeKind.Utc),true);
            AccountingStartupSafetyBackup.DemandPassed(second);DemandPublishedAndReleased(second);
            // Paths are compared ignoring case, so two names that differ only in letter case still
            // count as the same file and fail the check.
            if(string.Equals(first.FilePath,second.FilePath,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Repeated startup backups must have independent immutable paths.");
        }finally{try{Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();}catch{}try{if(Directory.Exists(root))Directory.Delete(root,true);}catch{}}
    }
    /// <summary>
    /// Opening with FileShare.None succeeds only when no other handle, such as a still-pooled
    /// connection, holds the backup; otherwise the IOException propagates and fails the test.
    /// </summary>
    private static void DemandPublishedAndReleased(AccountingStartupSafetyBackupResult result){
        if(!File.Exists(result.FilePath+".sha256"))throw new InvalidOperationException("Verified startup backup SHA-256 sidecar was not published.");
        using(File.Open(result.FilePath,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
    }
}
}
