/*
 * Gives this PC a lasting random client id and a printable name, kept as JSON in a file encrypted
 * with DPAPI for the current Windows user. LoadOrCreate reads and checks that file or, when it is
 * absent, creates a new identity and writes it. ApplyTo puts the result on each outgoing request.
 * Unprotect and WriteProtected are shared with the key store, which keeps its own file in the same
 * folder through them.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// The stable identity of this accounting PC, sent to a NorvaFen Gateway with every request.
    /// </summary>
    public sealed class NorvafenAccountingClientIdentity
    {
        /// <summary>
        /// Only version 1 is accepted when the file is read back.
        /// </summary>
        public int FormatVersion { get; set; }
        /// <summary>
        /// Written as an upper-case hyphenated GUID; a missing, unparsable or all-zero value makes
        /// the stored file count as damaged.
        /// </summary>
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// Keeps the client identity in a DPAPI-protected file under the accounting data root
    /// (NORVAFEN_ACCOUNTING_DATA_ROOT, else %USERPROFILE%\NorvaFen_Accounting_Data).
    /// </summary>
    public static class NorvafenAccountingClientIdentityStore
    {
        /// <summary>
        /// DPAPI entropy for this file only, so data protected with the key store's entropy does
        /// not unprotect here.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.Accounting.ClientIdentity.v1");
        /// <summary>
        /// Serialises load-or-create inside this process, so two threads cannot each create and
        /// write a different id.
        /// </summary>
        private static readonly object Sync = new object();

        public static string DataRoot()
        {
            string root = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NorvaFen_Accounting_Data");
            // GetFullPath resolves a relative environment value against the current directory.
            return Path.GetFullPath(root);
        }

        public static string IdentityPath()
        {
            return Path.Combine(DataRoot(), "Integration", "accounting-client-identity.dat");
        }

        public static NorvafenAccountingClientIdentity LoadOrCreate()
        {
            lock (Sync)
            {
                string path = IdentityPath();
                if (File.Exists(path))
                {
                    NorvafenAccountingClientIdentity loaded = NorvafenGatewayJsonSerializer.Deserialize<NorvafenAccountingClientIdentity>(
                        Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path), Entropy)));
                    Guid id;
                    // A bad file throws rather than being replaced, since replacing it would give
                    // the PC a new identity.
                    if (loaded.FormatVersion != 1 || !Guid.TryParse(loaded.ClientId, out id) || id == Guid.Empty)
                        throw new InvalidOperationException("Файл ідентичності Бухгалтерії пошкоджений.");
                    return loaded;
                }
                var identity = new NorvafenAccountingClientIdentity
                {
                    FormatVersion = 1,
                    ClientId = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                    ClientName = ClientName(),
                    CreatedAtUtc = DateTime.UtcNow.ToString("O")
                };
                // WriteProtected clears the byte array it is given, which here is a fresh array
                // from GetBytes.
                WriteProtected(path, Encoding.UTF8.GetBytes(NorvafenGatewayJsonSerializer.Serialize(identity)), Entropy);
                return identity;
            }
        }

        /// <summary>Adds the client id and name headers the Gateway records for each caller.</summary>
        public static void ApplyTo(HttpWebRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Each request reads and unprotects the file again, or creates it on first use.
            NorvafenAccountingClientIdentity identity = LoadOrCreate();
            request.Headers["X-NorvaFen-Accounting-Client-Id"] = identity.ClientId;
            request.Headers["X-NorvaFen-Accounting-Client-Name"] = string.IsNullOrWhiteSpace(identity.ClientName) ? ClientName() : identity.ClientName;
        }

        private static string ClientName()
        {
            // Header values must be printable ASCII, so other characters of the machine name become '_'.
            string name = "NorvaFen Accounting on " + new string(Array.ConvertAll(Environment.MachineName.ToCharArray(), ch => ch < ' ' || ch > '~' ? '_' : ch));
            // The prefix is 23 characters, so up to 97 characters of machine name fit in the
            // 120-character limit.
            return name.Length <= 120 ? name : name.Substring(0, 120);
        }

        internal static byte[] Unprotect(byte[] protectedBytes, byte[] entropy)
        {
            // CurrentUser scope: the file opens only under the Windows account that wrote it.
            try { return ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser); }
            catch (CryptographicException exception)
            {
                throw new InvalidOperationException("Не вдалося прочитати захищений файл під поточним користувачем Windows.", exception);
            }
        }

        /// <summary>Writes to a temporary file first, then swaps it in.</summary>
        internal static void WriteProtected(string path, byte[] plain, byte[] entropy)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random suffix keeps concurrent writers from sharing one temporary file.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser));
                // File.Replace swaps over an existing file and keeps no backup; Move is used when
                // there is none yet, since Replace needs a target.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                // Removes the temporary file if the write or swap failed; errors here are
                // swallowed so the original exception is the one thrown.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }
    }
}
