/*
 * Rechecks only the Local\NorvaFen.Accounting. prefix of the mutex name for a temp root named a;
 * the length and uniqueness checks are in the v0.333 test.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV351SelfTest
    {
        public static void Run()
        {
            if (!AccountingSingleInstanceGuard.BuildMutexName(Path.Combine(Path.GetTempPath(), "a")).StartsWith(@"Local\NorvaFen.Accounting.", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Mutex namespace changed.");
            }
        }
    }
}
