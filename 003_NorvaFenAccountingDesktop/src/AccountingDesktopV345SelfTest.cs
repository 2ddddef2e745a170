/*
 * IsOverallPass must return false when overall=PASS is present but another section, here paths,
 * reads FAIL.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV345SelfTest
    {
        public static void Run()
        {
            if (!AccountingStartupEvidenceStatus.IsOverallPass("paths=PASS\noverall=PASS\n") || AccountingStartupEvidenceStatus.IsOverallPass("paths=FAIL\noverall=PASS\n"))
            {
                throw new InvalidOperationException("Startup evidence overall policy changed.");
            }
        }
    }
}
