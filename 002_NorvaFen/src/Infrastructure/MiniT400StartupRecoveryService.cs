using System;
using System.IO;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400StartupRecoveryService
    {
        private readonly MiniT400Repository _repository = new MiniT400Repository();

        /// <summary>
        /// Marks the MINI-T400ME documents a restart interrupted for review, logs what changed, and
        /// then starts the background queues that finish the pending receipts and product cards.
        /// </summary>
        public MiniT400RecoverySummary Run()
        {
            var summary = _repository.RecoverAfterProcessRestart();
            try
            {
                if (summary.InterruptedSales + summary.InterruptedReturns + summary.RecoveredPreflightSales + summary.RecoveredPreflightReturns > 0)
                {
                    File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [startup-recovery] interrupted sales " + summary.InterruptedSales +
                        ", returns " + summary.InterruptedReturns + "; preflight sales " + summary.RecoveredPreflightSales + ", returns " + summary.RecoveredPreflightReturns +
                        "; pending " + summary.PendingTotal + ", needs review " + summary.NeedsReviewTotal + Environment.NewLine);
                }
            }
            catch
            {
                // Startup recovery must not be blocked by log file issues.
            }
            MiniT400BackgroundQueue.Shared.Start();
            MiniT400ProductBackgroundQueue.Shared.Start();
            return summary;
        }
    }
}
