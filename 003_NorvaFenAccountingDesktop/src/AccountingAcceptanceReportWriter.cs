/*
 * Publishes a text file and a matching SHA-256 sidecar so that readers never see a half-written
 * file. Write publishes the text through PublishUtf8, hashes the bytes that landed on disk, then
 * publishes "<report>.sha256" the same way. PublishUtf8 writes to a temporary file in the target
 * directory and swaps it into place, retrying file-lock failures on a fixed schedule.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingAcceptanceWrittenReport
    {
        public string ReportPath { get; set; }
        public string HashPath { get; set; }
        public string Sha256 { get; set; }
    }

    public static class AccountingAcceptanceReportWriter
    {
        public static AccountingAcceptanceWrittenReport Write(string reportPath, string text)
        {
            if (string.IsNullOrWhiteSpace(reportPath))
            {
                throw new ArgumentException("Acceptance report path is required.", "reportPath");
            }

            string fullPath = Path.GetFullPath(reportPath);
            string directory = Path.GetDirectoryName(fullPath);
            // A path with no parent, such as a drive root, yields no directory and is rejected
            // here.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("Acceptance report directory is unavailable.");
            }

            Directory.CreateDirectory(directory);
            PublishUtf8(fullPath, text ?? string.Empty);
            // Hashed from the file rather than the string, so the value covers the exact UTF-8
            // bytes written, which carry no byte-order mark.
            string sha256 = Sha256File(fullPath);
            string hashPath = fullPath + ".sha256";
            // Two spaces between the hash and the bare file name, the line layout of sha256sum
            // check files, e.g. "<64 hex digits>  ACCEPTANCE.txt".
            PublishUtf8(hashPath, sha256 + "  " + Path.GetFileName(fullPath) + Environment.NewLine);

            return new AccountingAcceptanceWrittenReport
            {
                ReportPath = fullPath,
                HashPath = hashPath,
                Sha256 = sha256
            };
        }

        public static string Sha256Text(string text)
        {
            // Encoding.UTF8.GetBytes adds no byte-order mark, so this equals the hash Write
            // records for the same text.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Eight attempts: the first runs immediately, and the later waits total 2775 ms.
        /// </summary>
        private static readonly int[] PublishRetryDelaysMilliseconds = new int[] { 0, 25, 50, 100, 200, 400, 800, 1200 };

        private static void PublishUtf8(string path, string text)
        {
            // The temporary file shares the target's directory, so the final move stays on one
            // volume. The GUID keeps concurrent writers from colliding.
            string temporaryPath = Path.Combine(
                Path.GetDirectoryName(path),
                "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                File.WriteAllText(temporaryPath, text ?? string.Empty, new UTF8Encoding(false));

                Exception lastTransient = null;
                for (int attempt = 0; attempt < PublishRetryDelaysMilliseconds.Length; attempt++)
                {
                    int delayMilliseconds = PublishRetryDelaysMilliseconds[attempt];
                    if (delayMilliseconds > 0)
                    {
                        Thread.Sleep(delayMilliseconds);
                    }

                    try
                    {
                        // File.Move fails if the target exists, so an existing target goes through
                        // File.Replace instead. If a target appears between the check and the
                        // move, the IOException is retried and the next attempt takes the Replace
                        // path.
                        if (File.Exists(path))
                        {
                            File.Replace(temporaryPath, path, null);
                        }
                        else
                        {
                            File.Move(temporaryPath, path);
                        }

                        return;
                    }
                    catch (IOException ex)
                    {
                        lastTransient = ex;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        lastTransient = ex;
                    }
                }

                throw new IOException(
                    "Atomic evidence publish failed after transient file-lock retries: " + path,
                    lastTransient);
            }
            finally
            {
                // After a successful publish the temporary file has already been moved, so this
                // only removes one left behind by a failure.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // Best-effort temporary cleanup only.
                }
            }
        }

        private static string Sha256File(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        private static string Hex(byte[] hash)
        {
            StringBuilder b = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                // Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
                b.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            }

            return b.ToString();
        }
    }
}
