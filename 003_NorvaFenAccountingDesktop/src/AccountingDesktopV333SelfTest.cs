/*
 * Pins the single-instance mutex name: a fixed Local\ namespace prefix, a fixed total length of
 * 50, and different names for different data roots.
 */
using System;
using System.IO;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV333SelfTest
    {
        public static void Run()
        {
            // Two different temp-folder roots are used so that the distinctness check at the end
            // has something to compare.
            var first = AccountingSingleInstanceGuard.BuildMutexName(Path.Combine(Path.GetTempPath(), "norvafen-a"));
            var second = AccountingSingleInstanceGuard.BuildMutexName(Path.Combine(Path.GetTempPath(), "norvafen-b"));

            // The length 50 is the 26-character "Local\NorvaFen.Accounting." prefix plus a
            // 24-character suffix; changing the suffix scheme breaks this.
            if (!first.StartsWith(@"Local\NorvaFen.Accounting.", StringComparison.Ordinal) || first.Length != 50)
            {
                throw new InvalidOperationException("Single-instance mutex name contract changed.");
            }

            // Equal names would mean one mutex serves two separate data roots.
            if (string.Equals(first, second, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Different data roots must not share a mutex name.");
            }
        }
    }
}
