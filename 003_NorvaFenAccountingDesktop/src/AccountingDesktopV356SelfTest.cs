/*
 * Pins UNC detection: a double-backslash server share path counts as UNC, and a drive-letter path
 * does not.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV356SelfTest
    {
        public static void Run()
        {
            if (!AccountingStoragePathPolicy.IsUncPath(@"\\server\share") || AccountingStoragePathPolicy.IsUncPath(@"C:\NorvaFen_Accounting_Data"))
            {
                throw new InvalidOperationException("UNC storage policy changed.");
            }
        }
    }
}
