/*
 * Checks the shortening rules of PrroNativeDiagnosticPolicy. A 64-character hash must come back
 * shorter while keeping eight characters at each end. A full DLL path must reduce to the bare file
 * name. A three-character value must come back unchanged.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV061SelfTest
    {
        public static void Run()
        {
            HashRedaction();
            FilePathRedaction();
            ShortValuePreserved();
        }
        private static void HashRedaction()
        {
            // Every character is 'a', so the prefix and suffix checks only show that at least
            // eight characters remain at each end, not which ones.
            var hash = new string('a', 64);
            var redacted = PrroNativeDiagnosticPolicy.ShortHash(hash);
            Require(redacted.Length < hash.Length && redacted.StartsWith("aaaaaaaa") && redacted.EndsWith("aaaaaaaa"), "Diagnostic hash was not shortened.");
        }
        private static void FilePathRedaction()
        {
            // The comparison ignores case, so the casing of the returned name is not part of the
            // expectation.
            Require(string.Equals(PrroNativeDiagnosticPolicy.FileNameOnly(@"C:\Program Files\IIT\EUSignCP.dll"), "EUSignCP.dll", StringComparison.OrdinalIgnoreCase), "Diagnostic report leaked/full-path handling failed.");
        }
        private static void ShortValuePreserved()
        {
            Require(PrroNativeDiagnosticPolicy.ShortHash("abc") == "abc",
                "Short diagnostic token was changed.");
        }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
