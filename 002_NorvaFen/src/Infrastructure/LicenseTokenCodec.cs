/*
 * Builds and checks licence tokens of three dot-separated parts: the prefix, the base64url payload
 * text and the base64url RSA SHA-256 signature of those bytes. Canonical fixes the payload's exact
 * text. CreateToken signs that text, and TryValidate requires a payload to re-serialize to the
 * very bytes it arrived as. TryValidate takes the public key XML from a caller-supplied resolver,
 * looked up by the payload's KeyId, and reports each expected failure as false with one fixed
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Infrastructure
{
    public sealed class NorvafenLicensePayload
    {
        public string KeyId { get; set; }
        public string LicenseId { get; set; }
        public string ComputerId { get; set; }
        public DateTime IssuedOn { get; set; }
        public bool Perpetual { get; set; }
        public string Modules { get; set; }
    }

    /// <summary>
    /// A perpetual licence is "NORVAFEN-LICENSE1.payload.signature": the payload is a fixed
    /// key=value text, signed with the issuer's RSA key (SHA-256). Only the issuer's public key
    /// validates it; this codec holds no key.
    /// </summary>
    public static class LicenseTokenCodec
    {
        public const string Prefix = "NORVAFEN-LICENSE1";

        public static string Base64UrlEncode(byte[] data)
        {
            // Base64url drops the padding and turns '+' and '/' into '-' and '_'.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string text)
        {
            if (text == null) throw new FormatException("Base64url text missing.");
            string s = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding from the length: e.g. 6 characters (6 % 4 = 2) get "==". A
            // remainder of 1 cannot come from any byte count.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; case 1: throw new FormatException("Base64url length."); }
            return Convert.FromBase64String(s);
        }

        public static string Canonical(NorvafenLicensePayload p)
        {
            // The field order, the yyyy-MM-dd date, "1" or "0" for perpetual and the trailing
            // newline are all part of the signed bytes.
            return "format=1\nkeyId=" + p.KeyId + "\nlicenseId=" + p.LicenseId + "\ncomputerId=" + p.ComputerId
                + "\nissuedOn=" + p.IssuedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "\nperpetual=" + (p.Perpetual ? "1" : "0") + "\nmodules=" + (p.Modules ?? "") + "\n";
        }

        public static string CreateToken(NorvafenLicensePayload payload, string privateKeyXml)
        {
            byte[] data = Encoding.UTF8.GetBytes(Canonical(payload));
            using (var rsa = new RSACryptoServiceProvider())
            {
                // PersistKeyInCsp = false keeps the imported key out of the Windows key container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateKeyXml);
                return Prefix + "." + Base64UrlEncode(data) + "." + Base64UrlEncode(rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256")));
            }
        }

        public static bool TryValidate(string token, Func<string, string> publicKeyResolver, out NorvafenLicensePayload payload, out string error)
        {
            payload = null; error = null;
            try
            {
                // Tokens over 16 KiB are refused before any parsing.
                if (token == null || token.Length > 16 * 1024) throw new FormatException("License size.");
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 3 || parts[0] != Prefix) throw new FormatException("License prefix.");
                byte[] data = Base64UrlDecode(parts[1]);
                byte[] signature = Base64UrlDecode(parts[2]);
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                // The strict UTF-8 decoder throws on invalid bytes with DecoderFallbackException,
                // an ArgumentException, which the catch turns into a refusal.
                foreach (string line in new UTF8Encoding(false, true).GetString(data).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int e = line.IndexOf('=');
                    // Lines without a key, and repeated keys, are refused.
                    if (e <= 0 || map.ContainsKey(line.Substring(0, e))) throw new FormatException("License field.");
                    map.Add(line.Substring(0, e), line.Substring(e + 1));
                }
                string Get(string key) { string v; if (!map.TryGetValue(key, out v)) throw new FormatException("License missing field."); return v; }
                // Exactly seven distinct fields must be present, so an extra field is refused.
                if (map.Count != 7 || Get("format") != "1") throw new FormatException("License contract.");
                var parsed = new NorvafenLicensePayload
                {
                    KeyId = Get("keyId"), LicenseId = Get("licenseId"), ComputerId = Get("computerId"),
                    IssuedOn = DateTime.ParseExact(Get("issuedOn"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Perpetual = Get("perpetual") == "1", Modules = Get("modules")
                };
                // Re-serializing must give back the received text, so each payload has one
                // spelling. "perpetual=yes" parses as false and re-serializes as "0", so it is
                // refused, as are blank lines and reordered fields.
                if (Canonical(parsed) != Encoding.UTF8.GetString(data)) throw new FormatException("License noncanonical.");
                string xml = publicKeyResolver == null ? null : publicKeyResolver(parsed.KeyId);
                if (string.IsNullOrWhiteSpace(xml)) throw new CryptographicException("License unknown issuer.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml);
                    // The signature is checked over the decoded payload bytes, the same bytes
                    // CreateToken signed.
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("License signature.");
                }
                payload = parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is OverflowException)
            {
                // Every caught failure gives this same message and leaves payload null.
                error = "Ліцензійний ключ не пройшов перевірку підпису.";
                return false;
            }
        }
    }
}
