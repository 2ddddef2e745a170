/*
 * Checks that the data-root containment test accepts a file directly inside the root, and rejects
 * a sibling folder whose name merely begins with the root's name.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV332SelfTest
    {
        public static void Run()
        {
            // Nothing is created on disk; the root only has to be a well-formed path under the
            // temp folder.
            var root = Path.Combine(Path.GetTempPath(), "norvafen-path-root");
            if (!AccountingStartupPathPreflight.IsWithinRoot(root, Path.Combine(root, "Accounting.db")))
            {
                throw new InvalidOperationException("Database child path must be accepted.");
            }

            // "norvafen-path-root-other" starts with the root's text, so a plain string prefix test
            // would wrongly accept it.
            var prefixAdjacent = root + "-other" + Path.DirectorySeparatorChar + "Accounting.db";
            if (AccountingStartupPathPreflight.IsWithinRoot(root, prefixAdjacent))
            {
                throw new InvalidOperationException("Prefix-adjacent path must not be treated as inside data root.");
            }
        }
    }
}
