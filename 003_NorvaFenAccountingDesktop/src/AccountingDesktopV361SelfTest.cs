/*
 * Checks the startup run marker in a fresh temp folder: the first Begin finds no earlier marker,
 * and a second Begin made before any Complete finds the first one.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV361SelfTest
    {
        public static void Run()
        {
            var root = Path.Combine(Path.GetTempPath(), "norvafen-marker-" + Guid.NewGuid().ToString("N"));
            try
            {
                var first = AccountingStartupRunMarker.Begin(root, DateTime.UtcNow);
                // The first marker is left uncompleted, and that is what lets the second Begin see
                // a previous marker.
                var second = AccountingStartupRunMarker.Begin(root, DateTime.UtcNow);
                if (first.PreviousMarkerFound || !second.PreviousMarkerFound) { throw new InvalidOperationException("Startup stale-marker detection changed."); }
                AccountingStartupRunMarker.Complete(second);
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }
    }
}
