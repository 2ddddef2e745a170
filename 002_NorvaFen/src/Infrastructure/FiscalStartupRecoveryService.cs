/*
 * Runs the repository's recovery after a process restart and returns its summary. A timestamped
 * line goes to the CheckBox log only when recovery changed something or found shift mismatches.
 */
using System;
using System.IO;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class FiscalStartupRecoveryService
    {
        private readonly FiscalRepository _repository = new FiscalRepository();

        public FiscalStartupRecoverySummary Run()
        {
            var summary = _repository.RecoverAfterProcessRestart();
            try
            {
                if (summary.TotalChanges > 0 || summary.ShiftMismatchesDetected > 0)
                {
                    // The "O" round-trip format gives the local time with its offset, so log lines
                    // sort and compare unambiguously.
                    File.AppendAllText(AppPaths.CheckBoxLogPath, DateTime.Now.ToString("O") + " [startup-recovery] " + summary.Display + Environment.NewLine);
                }
            }
            catch
            {
                // Startup recovery must not be blocked by log file issues.
            }
            return summary;
        }
    }
}
