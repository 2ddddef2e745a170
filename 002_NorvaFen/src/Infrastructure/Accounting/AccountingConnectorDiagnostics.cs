/*
 * Appends one-line connector log entries and keeps a JSON status snapshot next to the log. Write
 * cleans its inputs, rotates the log, appends the line, then merges the new entry with the
 * previous status. The merge carries the last successful request time and last error forward. All
 * of this runs under one lock, and any failure is swallowed so that logging never throws into the
 * caller. LoadStatus returns null when the status file is missing or unreadable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingConnectorRuntimeStatus
    {
        public string State { get; set; }
        public string Detail { get; set; }
        public string UpdatedAtUtc { get; set; }
        public string LastSuccessfulRequestAtUtc { get; set; }
        public string LastError { get; set; }
    }

    internal static class AccountingConnectorDiagnostics
    {
        /// <summary>
        /// Once the log reaches 2 MiB, it is moved aside before the next append.
        /// </summary>
        private const long MaximumLogBytes = 2 * 1024 * 1024;
        private static readonly object Sync = new object();
        public static void Write(string state,Exception details){ Write(state,null,details); }
        public static void Write(string state,string detail,Exception error=null)
        {
            try
            {
                lock(Sync)
                {
                    string now=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
                    // The base exception's type and message are logged, and each part is cut to
                    // its own length limit.
                    string cleanState=Clean(state,64),cleanDetail=Clean(detail,256),cleanError=error==null?null:Clean(error.GetBaseException().GetType().Name+": "+error.GetBaseException().Message,512);
                    RotateIfNeeded(AppPaths.AccountingConnectorLogPath);
                    File.AppendAllText(AppPaths.AccountingConnectorLogPath,now+" ["+cleanState+"] "+cleanDetail+(cleanError==null?string.Empty:" | "+cleanError)+Environment.NewLine,new UTF8Encoding(false));
                    AccountingConnectorRuntimeStatus previous=LoadStatus();
                    // LastSuccessfulRequestAtUtc changes only when the cleaned state is exactly
                    // "request-ok". LastError keeps the previous value when this entry has no
                    // error.
                    var status=new AccountingConnectorRuntimeStatus{State=cleanState,Detail=cleanDetail,UpdatedAtUtc=now,LastSuccessfulRequestAtUtc=string.Equals(cleanState,"request-ok",StringComparison.Ordinal)?now:(previous==null?null:previous.LastSuccessfulRequestAtUtc),LastError=cleanError==null?(previous==null?null:previous.LastError):cleanError};
                    WriteAtomic(AppPaths.AccountingConnectorRuntimeStatusPath,AccountingConnectorJson.Serialize(status));
                }
            }catch{}
        }
        public static AccountingConnectorRuntimeStatus LoadStatus()
        {
            try{ return File.Exists(AppPaths.AccountingConnectorRuntimeStatusPath)?AccountingConnectorJson.Deserialize<AccountingConnectorRuntimeStatus>(File.ReadAllText(AppPaths.AccountingConnectorRuntimeStatusPath,Encoding.UTF8)):null; }
            catch{ return null; }
        }
        /// <summary>
        /// Only one backup (".1") is kept. A failed delete is ignored, but the Move that follows
        /// then throws, and Write swallows that.
        /// </summary>
        private static void RotateIfNeeded(string path){ if(!File.Exists(path)||new FileInfo(path).Length<MaximumLogBytes)return; string old=path+".1"; try{if(File.Exists(old))File.Delete(old);}catch{} File.Move(path,old); }
        private static void WriteAtomic(string path,string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A unique temp name is used, so readers see either the old file or the new file
            // whole. The finally block removes the temp file if the swap did not consume it.
            string tmp=path+".tmp-"+Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp,text,new UTF8Encoding(false));
            try { if(File.Exists(path))File.Replace(tmp,path,null); else File.Move(tmp,path); }
            finally{ try { if(File.Exists(tmp))File.Delete(tmp); } catch {} }
        }
        private static string Clean(string value,int maximumLength)
        {
            if(string.IsNullOrWhiteSpace(value))return string.Empty;
            string cleaned=value.Replace('\r',' ').Replace('\n',' ').Trim();
            // Everything from the first "Bearer " onward is replaced. For example, "401 Bearer
            // abc" becomes "401 Bearer [REDACTED]". Truncation happens after redaction.
            int bearer=cleaned.IndexOf("Bearer ",StringComparison.OrdinalIgnoreCase); if(bearer>=0)cleaned=cleaned.Substring(0,bearer)+"Bearer [REDACTED]";
            return cleaned.Length<=maximumLength?cleaned:cleaned.Substring(0,maximumLength);
        }
    }
}
