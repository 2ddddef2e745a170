/*
 * Supplies a schema validator that never reports any XML as configured, trusted or valid, plus a
 * helper that turns bytes into a lowercase hex SHA-256 string. The validator ignores its input and
 * returns a fresh result with the same values on every call. The hash helper rejects null and
 * hashes the whole array.
 */
using System;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Fail-closed schema gate. A pinned official XSD validator can be injected instead;
    /// this implementation never reports schema validity.
    /// </summary>
    public sealed class UnconfiguredPrroFiscalXmlSchemaValidator : IPrroFiscalXmlSchemaValidator
    {
        public PrroFiscalXmlSchemaValidationResult Validate(byte[] xmlBytes)
        {
            // Every flag stays false whatever the bytes hold, so a caller that requires all three
            // flags can never pass with this validator.
            return new PrroFiscalXmlSchemaValidationResult
            {
                IsConfigured = false,
                IsTrustedSourceVerified = false,
                IsValid = false,
                SchemaId = "UNCONFIGURED",
                Message = "No official/pinned SZZD XSD is configured. Fail closed."
            };
        }
    }

    /// <summary>
    /// SHA-256 helpers for the PRRO workflow.
    /// </summary>
    public static class PrroHashing
    {
        public static string Sha256Hex(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(data);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                {
                    // "x2" writes two lowercase digits per byte, so byte 0x0A becomes "0a" and a
                    // 32-byte digest always gives 64 characters.
                    builder.Append(item.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
