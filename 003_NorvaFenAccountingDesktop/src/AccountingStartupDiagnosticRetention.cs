/*
 * Deletes all but the newest keep startup-failure-*.log files in the diagnostics folder, plus each
 * deleted log's .sha256 sidecar, and returns how many logs were removed. Unlike backup retention,
 * exceptions propagate.
 */
using System;
using System.IO;
using System.Linq;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupDiagnosticRetention
    {
        public static int Prune(string dataRoot,int keep=20)
        {
            if(keep<1) throw new ArgumentOutOfRangeException("keep");
            var root=AccountingStartupDiagnostics.DiagnosticsRoot(dataRoot);
            if(!Directory.Exists(root)) return 0;
            // Logs are ordered newest first by last write time, with ties broken by name
            // descending. With 23 logs and keep 20, 3 are deleted.
            var files=Directory.GetFiles(root,"startup-failure-*.log").Select(x=>new FileInfo(x)).OrderByDescending(x=>x.LastWriteTimeUtc).ThenByDescending(x=>x.Name,StringComparer.Ordinal).ToList();
            int deleted=0;
            foreach(var x in files.Skip(keep))
            {
                File.Delete(x.FullName);
                var hash=x.FullName+".sha256";
                if(File.Exists(hash)) File.Delete(hash);
                deleted++;
            }
            return deleted;
        }
    }
}
