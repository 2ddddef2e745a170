/*
 * Walks the default navigation registry and throws on the first key seen a second time, naming
 * that key in the message.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV350SelfTest
    {
        public static void Run()
        {
            IList<AccountingNavigationItem> items = AccountingNavigationRegistry.CreateDefault();
            // With ordinal comparison, keys that differ only in letter case count as distinct and
            // are not reported.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (!keys.Add(item.Key))
                {
                    throw new InvalidOperationException("Duplicate navigation key: " + item.Key);
                }
            }
        }
    }
}
