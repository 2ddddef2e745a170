/*
 * Checks provision revision sealing: an AgingPercent method with one bucket covering days 1 to 30
 * at 1000 basis points must yield a 64-character seal.
 */
using System;
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV249SelfTest
    {
        public static void Run()
        {
            var draft = new List<ProvisionAgingBucketDraft> { new ProvisionAgingBucketDraft { MinDays = 1, MaxDays = 30, RateBps = 1000 } };
            if (ProvisionRevisionPolicy.Seal("AgingPercent", draft).Length != 64) throw new InvalidOperationException("Provision revision seal failed.");
        }
    }
}
