/*
 * Trims startup backups to the newest keepLatest copies and reports the counts. Failures are
 * captured in Error instead of thrown, and Passed requires no error and at most keepLatest files
 * left.
 */
using System;
using System.IO;
using System.Linq;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupBackupRetentionReport
    {
        public int KeepLatest { get; set; }
        public int BeforeCount { get; set; }
        public int DeletedCount { get; set; }
        public int AfterCount { get; set; }
        public string Error { get; set; }
        public bool Passed { get { return String.IsNullOrWhiteSpace(Error) && AfterCount <= KeepLatest; } }
    }
    public static class AccountingStartupBackupRetention
    {
        public static AccountingStartupBackupRetentionReport Prune(string backupRoot,int keepLatest=5)
        {
            if(keepLatest<1) throw new ArgumentOutOfRangeException("keepLatest");
            var r=new AccountingStartupBackupRetentionReport { KeepLatest=keepLatest };
            try
            {
                // A missing Startup folder returns zero counts, which passes. A null or blank root
                // makes GetFullPath throw, and that message ends up in Error.
                var folder=Path.Combine(Path.GetFullPath(backupRoot??String.Empty),"Startup");
                if(!Directory.Exists(folder)) return r;
                // Files are ordered newest first by last write time, with ties broken by name
                // descending. With 8 files and keepLatest 5, the last 3 are deleted along with any
                // .sha256 sidecar, leaving AfterCount 5.
                var files=Directory.GetFiles(folder,"pre-v*.db").Select(x=>new FileInfo(x)).OrderByDescending(x=>x.LastWriteTimeUtc).ThenByDescending(x=>x.Name,StringComparer.Ordinal).ToList();
                r.BeforeCount=files.Count;
                foreach(var x in files.Skip(keepLatest))
                {
                    File.Delete(x.FullName);
                    var hash=x.FullName+".sha256";
                    if(File.Exists(hash)) File.Delete(hash);
                    r.DeletedCount++;
                }
                r.AfterCount=Directory.GetFiles(folder,"pre-v*.db").Length;
            }
            catch(Exception ex){ r.Error=ex.Message; }
            return r;
        }
    }
}
