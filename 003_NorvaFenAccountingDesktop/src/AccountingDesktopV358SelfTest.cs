/*
 * AggregateFingerprint must return a string that IsSha256 accepts even for an empty item array, so
 * an empty payload still yields a well-formed digest.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV358SelfTest
    {
        public static void Run()
        {
            if (!AccountingRuntimePayloadInspector.IsSha256(AccountingRuntimePayloadInspector.AggregateFingerprint(new AccountingRuntimePayloadItem[0])))
            {
                throw new InvalidOperationException("Runtime payload fingerprint contract changed.");
            }
        }
    }
}
