/*
 * Keeps the eExcise sandbox API token in a single file, encrypted with DPAPI for the current
 * Windows user and a fixed entropy value. SaveToken normalises the token, encrypts it into a
 * temporary file and then moves that file over the token file. LoadToken reverses the process and
 * turns any failure into null. GetTokenFingerprint derives a short hash prefix from whatever token
 * is currently stored.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure
{
    public sealed class EExciseSettingsService
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.eExcise.Sandbox.v1");
        private readonly string _tokenPath;

        public EExciseSettingsService() : this(AppPaths.EExciseTokenPath) { }

        internal EExciseSettingsService(string tokenPath)
        {
            if (string.IsNullOrWhiteSpace(tokenPath)) throw new ArgumentException("Не вказано файл токена.", "tokenPath");
            // The path is made absolute once, so later changes of the working directory do not
            // move the token file.
            _tokenPath = Path.GetFullPath(tokenPath);
        }

        public bool HasToken { get { return !string.IsNullOrWhiteSpace(LoadToken()); } }

        public string LoadToken()
        {
            if (!File.Exists(_tokenPath)) return null;
            byte[] encrypted = null, plain = null;
            try
            {
                encrypted = File.ReadAllBytes(_tokenPath);
                // A file encrypted for another user, a damaged file or a token that fails
                // normalisation all read as null, which HasToken reports as no token.
                plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return NormalizeToken(Encoding.UTF8.GetString(plain), false);
            }
            catch { return null; }
            finally
            {
                // Both buffers are zeroed on every path, whether the read succeeds or fails.
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }

        public void SaveToken(string token)
        {
            string normalized = NormalizeToken(token, true);
            string directory = Path.GetDirectoryName(_tokenPath);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("Некоректний шлях токена еАкциз.");
            Directory.CreateDirectory(directory);
            byte[] plain = Encoding.UTF8.GetBytes(normalized), encrypted = null;
            // The random suffix keeps concurrent saves from sharing a temporary file. The finally
            // block deletes it if the replace or move did not consume it.
            string temporary = _tokenPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, encrypted);
                if (File.Exists(_tokenPath)) File.Replace(temporary, _tokenPath, null);
                else File.Move(temporary, _tokenPath);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        public void DeleteToken() { if (File.Exists(_tokenPath)) File.Delete(_tokenPath); }

        public string GetTokenFingerprint()
        {
            string token = LoadToken();
            // Returns the first 12 characters of Sha256Hex of the normalised token, or null when
            // no usable token is stored.
            return string.IsNullOrWhiteSpace(token) ? null : EExciseContract.Sha256Hex(token).Substring(0, 12);
        }

        private static string NormalizeToken(string token, bool demand)
        {
            string normalized = (token ?? string.Empty).Trim();
            if (normalized.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(7).Trim();
            // For example, "Bearer " followed by a token loses the prefix and is trimmed. The rest
            // must be at least 20 characters with no CR, LF or NUL, otherwise SaveToken throws and
            // LoadToken returns null.
            if (normalized.Length >= 20 && normalized.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0) return normalized;
            if (demand) throw new InvalidOperationException("Вставте свіжий Sandbox API-токен еАкциз.");
            return null;
        }
    }
}
