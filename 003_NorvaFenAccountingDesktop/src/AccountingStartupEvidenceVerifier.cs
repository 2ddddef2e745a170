/*
 * Checks a report file against a companion hash file by recomputing the report's SHA-256 and
 * comparing it with the first token of the hash file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupEvidenceVerifier
    {
        public static bool Verify(string reportPath, string hashPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath) || string.IsNullOrWhiteSpace(hashPath)) return false;
            if (!File.Exists(reportPath) || !File.Exists(hashPath)) return false;
            // Only the first space- or tab-separated token is used, so a 64-digit hash followed by
            // a file name still matches; a token that is not exactly 64 characters long fails.
            string[] parts = (File.ReadAllText(hashPath) ?? "").Trim()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].Length != 64) return false;
            using (FileStream s = File.OpenRead(reportPath))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                // Hex case is ignored, so an upper-case stored hash matches the lower-case digest.
                return string.Equals(sb.ToString(), parts[0], StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
