using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that AccountingAuditTimeline already holds an Items list the collection initializer
    /// can add to, and that one added item gives a count of one.
    /// </summary>
    public static class AccountingV034SelfTest
    {
        public static void Run()
        {
            var timeline = new AccountingAuditTimeline { Items = { new AccountingAuditTimelineItem { Area = "Audit" } } };
            if (timeline.Items.Count != 1)
            {
                throw new InvalidOperationException("Audit timeline model failed.");
            }
        }
    }
}
