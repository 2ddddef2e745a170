/*
 * Writes startup failure logs under the data root's Diagnostics folder, or a temp folder as
 * fallback, with names matching the pattern AccountingStartupDiagnosticRetention prunes.
 * BuildFailureText builds the text, which is handed to AccountingAcceptanceReportWriter, and that
 * writer's ReportPath is returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupDiagnostics
    {
        public static string DiagnosticsRoot(string dataRoot)
        {
            if(string.IsNullOrWhiteSpace(dataRoot))
                throw new ArgumentException("Accounting data root is required.","dataRoot");
            return Path.Combine(Path.GetFullPath(dataRoot.Trim()),"Diagnostics");
        }

        public static string SanitizeStage(string stage)
        {
            // Upper-cases the stage and replaces every character outside A-Z, 0-9, underscore and
            // hyphen with an underscore. For example, " post db.health " becomes POST_DB_HEALTH,
            // and a blank stage becomes UNKNOWN.
            var value=string.IsNullOrWhiteSpace(stage)?"UNKNOWN":stage.Trim().ToUpperInvariant();
            var sb=new StringBuilder(value.Length);
            foreach(var ch in value)
            {
                if((ch>='A' && ch<='Z') || (ch>='0' && ch<='9') || ch=='_' || ch=='-')
                    sb.Append(ch);
                else sb.Append('_');
            }
            return sb.Length==0?"UNKNOWN":sb.ToString();
        }

        public static string TryWriteFailure(string dataRoot,string stage,Exception error)
        {
            // Does not throw: it tries the data root, then a temp-folder fallback, and returns an
            // empty string if both fail.
            try { return WriteFailure(dataRoot,stage,error,DateTime.UtcNow); }
            catch
            {
                try
                {
                    var fallback=Path.Combine(Path.GetTempPath(),"NorvaFen-Accounting-Diagnostics");
                    Directory.CreateDirectory(fallback);
                    return WriteFailureToDirectory(fallback,stage,error,DateTime.UtcNow);
                }
                catch { return String.Empty; }
            }
        }

        public static string WriteFailure(string dataRoot,string stage,Exception error,DateTime utcNow)
        {
            var folder=DiagnosticsRoot(dataRoot);
            Directory.CreateDirectory(folder);
            return WriteFailureToDirectory(folder,stage,error,utcNow);
        }

        public static string BuildFailureText(string stage,Exception error,DateTime utcNow)
        {
            // A null error is replaced so the report still has type, message and details lines.
            var ex=error??new InvalidOperationException("Unknown startup failure.");
            var text=new StringBuilder();
            text.AppendLine("NorvaFen Accounting startup failure");
            text.AppendLine("checkpoint=0.402");
            // The timestamp is written in round-trip ISO 8601 form in UTC.
            text.AppendLine("utc="+utcNow.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture));
            text.AppendLine("stage="+SanitizeStage(stage));
            text.AppendLine("exception="+ex.GetType().FullName);
            text.AppendLine("message="+(ex.Message ?? String.Empty));
            text.AppendLine("details:");
            text.AppendLine(ex.ToString());
            return text.ToString();
        }

        private static string WriteFailureToDirectory(string directory,string stage,Exception error,DateTime utcNow)
        {
            var stamp=utcNow.ToUniversalTime().ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture);
            // A millisecond UTC stamp plus a GUID keeps two failures in the same millisecond from
            // sharing a file name.
            var file=Path.Combine(directory,"startup-failure-"+stamp+"-"+Guid.NewGuid().ToString("N")+".log");
            var written=AccountingAcceptanceReportWriter.Write(file,BuildFailureText(stage,error,utcNow));
            return written.ReportPath;
        }
    }
}
