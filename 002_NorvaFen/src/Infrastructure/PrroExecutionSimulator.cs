/*
 * Runs an in-memory walk through a shift day for 1 to 64 profiles: open shift, sale, X report,
 * return, then Z report. Each step is logged, and no repository or network is used.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroExecutionSimulator
    {
        public static PrroNativeSimulatorResult Run(int profileCount)
        {
            if (profileCount < 1 || profileCount > 64) throw new ArgumentOutOfRangeException("profileCount");
            var r = new PrroNativeSimulatorResult { ProfileCount = profileCount, Success = true };
            var shifts = new Dictionary<int, string>();
            for (int i = 1; i <= profileCount; i++) shifts[i] = "Closed";
            // Five steps are counted per profile, so 3 profiles give Steps = 15. The last loop
            // only checks and logs nothing unless it fails.
            for (int i = 1; i <= profileCount; i++) { shifts[i] = "Open"; Step(r, "P" + i + ": OpenShift -> Open"); }
            for (int i = 1; i <= profileCount; i++) { if (shifts[i] != "Open") Fail(r, "sale gate"); Step(r, "P" + i + ": Sale job serialized"); }
            for (int i = 1; i <= profileCount; i++) Step(r, "P" + i + ": X-report while Open");
            for (int i = 1; i <= profileCount; i++) { if (shifts[i] != "Open") Fail(r, "return gate"); Step(r, "P" + i + ": Return job serialized"); }
            for (int i = 1; i <= profileCount; i++) { shifts[i] = "Closed"; Step(r, "P" + i + ": Z-report -> Closed"); }
            for (int i = 1; i <= profileCount; i++) { if (shifts[i] != "Closed") Fail(r, "Z close"); }
            return r;
        }

        private static void Step(PrroNativeSimulatorResult r, string s) { r.Steps++; r.Log.Add(s); }
        /// <summary>
        /// Fail logs a "FAIL:" line and clears Success but doesn't count a step; Success starts
        /// true and only Fail changes it.
        /// </summary>
        private static void Fail(PrroNativeSimulatorResult r, string s) { r.Success = false; r.Log.Add("FAIL: " + s); }
    }
}
