/*
 * Keeps a marker file in the diagnostics folder for the length of a startup, so the next start can
 * tell whether the previous one finished. Begin notes whether a marker already exists and keeps
 * its text, then overwrites it with the start time and process id. Complete deletes the marker and
 * its sibling .sha256 file. If Complete is never reached, the next Begin reports
 * PreviousMarkerFound.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingStartupRunMarkerReport
    {
        public string MarkerPath { get; set; }
        public bool PreviousMarkerFound { get; set; }
        public string PreviousMarkerText { get; set; }
    }

    public static class AccountingStartupRunMarker
    {
        public static AccountingStartupRunMarkerReport Begin(string dataRoot, DateTime utcNow)
        {
            string marker = Path.Combine(AccountingStartupDiagnostics.DiagnosticsRoot(dataRoot), "startup-in-progress.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            AccountingStartupRunMarkerReport report = new AccountingStartupRunMarkerReport { MarkerPath = marker, PreviousMarkerFound = File.Exists(marker) };
            if (report.PreviousMarkerFound)
            {
                // An old marker that cannot be read still counts as found, with empty text.
                try { report.PreviousMarkerText = File.ReadAllText(marker); }
                catch { report.PreviousMarkerText = string.Empty; }
            }
            string data = "checkpoint=0.402" + Environment.NewLine +
                "started_utc=" + utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine +
                "pid=" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + Environment.NewLine;
            AccountingAcceptanceReportWriter.Write(marker, data);
            return report;
        }

        public static void Complete(AccountingStartupRunMarkerReport report)
        {
            // A null report or empty path does nothing, and files that are already missing are
            // skipped.
            if (report == null || string.IsNullOrWhiteSpace(report.MarkerPath)) return;
            if (File.Exists(report.MarkerPath)) File.Delete(report.MarkerPath);
            string sha = report.MarkerPath + ".sha256";
            if (File.Exists(sha)) File.Delete(sha);
        }
    }
}
