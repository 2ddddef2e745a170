/*
 * Turns a PIN into a salted PBKDF2 string of the form "pbkdf2$iterations$salt$hash" and checks a
 * PIN against such a string. Hash validates the PIN length and draws a fresh random salt on every
 * call. Verify reads the iteration count and salt back out of the stored string, so it does not
 * depend on the current Iterations constant.
 */
using System;
using System.Security.Cryptography;

namespace NorvaFen.Security
{
    /// <summary>Salted PBKDF2 of a user's PIN: "pbkdf2$iterations$salt$hash", never the PIN itself.</summary>
    public static class PasswordHasher
    {
        private const int Iterations = 100000;

        /// <summary>
        /// Throws a localized error for a null PIN, an empty PIN, or any PIN outside 4 to 64
        /// characters.
        /// </summary>
        public static void DemandValidPin(string pin)
        {
            if (string.IsNullOrEmpty(pin) || pin.Length < 4 || pin.Length > 64)
                throw new InvalidOperationException(NorvaFen.Infrastructure.LocalizationService.T("PIN має містити від 4 до 64 символів."));
        }

        public static string Hash(string pin)
        {
            DemandValidPin(pin);
            // A new 16-byte salt on each call, so hashing the same PIN twice gives two different
            // strings.
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            // Derives 32 bytes and stores them base64-encoded with the salt and the iteration
            // count.
            using (var kdf = new Rfc2898DeriveBytes(pin, salt, Iterations))
                return "pbkdf2$" + Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        public static bool Verify(string pin, string stored)
        {
            // Verify does not call DemandValidPin, so any non-empty PIN is compared against the
            // stored hash.
            if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(stored)) return false;
            string[] parts = stored.Split('$');
            // Rejects any string that is not four $-separated parts, is not tagged pbkdf2, or
            // holds fewer than 1000 iterations.
            if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out int iterations) || iterations < 1000) return false;
            try
            {
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                using (var kdf = new Rfc2898DeriveBytes(pin, salt, iterations))
                {
                    // Derives exactly as many bytes as the stored hash holds, so the loop below
                    // never reads past either array.
                    byte[] actual = kdf.GetBytes(expected.Length);
                    int difference = 0;
                    // The XOR differences are OR-ed together over every byte with no early exit,
                    // and the result is zero only if all bytes match.
                    for (int i = 0; i < expected.Length; i++) difference |= expected[i] ^ actual[i];
                    return difference == 0;
                }
            }
            catch (FormatException)
            {
                // Invalid base64 in the salt or hash counts as a failed check rather than an
                // error.
                return false;
            }
        }
    }
}
