/*
 * Checks that a startup stage exception keeps its stage name and its inner exception, and includes
 * the inner message in its own Message. It also checks that a result whose pre-start database did
 * not exist reports a first database creation.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV340SelfTest
    {
        public static void Run()
        {
            var exception = new AccountingStartupStageException("TEST_STAGE", new InvalidOperationException("synthetic"));
            if (!string.Equals(exception.Stage, "TEST_STAGE", StringComparison.Ordinal) || exception.InnerException == null || exception.Message.IndexOf("synthetic", StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Startup coordinator stage exception must preserve stage and root failure.");
            }

            // Only PreDatabase is set; IsFirstDatabaseCreation has to follow from Exists being
            // false.
            var result = new AccountingStartupResult { PreDatabase = new AccountingStartupDatabaseInspectionReport { Exists = false } };
            if (!result.IsFirstDatabaseCreation)
            {
                throw new InvalidOperationException("Missing pre-start database must remain visible to UX as first creation.");
            }
        }
    }
}
