/*
 * Checks signed trial tokens of the form prefix.payload.signature and defines the trial access
 * decision. TryValidate decodes the base64url parts and parses the payload as newline-separated
 * key=value fields. It checks the fixed contract fields, rebuilds the text with Canonical and
 * requires an exact match, and only then verifies the RSA SHA-256 signature with the key resolved
 * from keyId. The computer id is compared last. Any format, crypto, argument or overflow failure
 * returns false with a user-facing message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorvaFen.Infrastructure
{
    public sealed class VerifiedTrialEntitlement
    {
        public string Id { get; }
        public string ComputerId { get; }
        public DateTimeOffset IssuedAtUtc { get; }
        public DateTimeOffset ExpiresAtUtc { get; }
        public string Modules => "all";

        internal VerifiedTrialEntitlement(string id, string computerId,
            long issued, long expires)
        {
            Id=id; ComputerId=computerId;
            IssuedAtUtc=DateTimeOffset.FromUnixTimeSeconds(issued);
            ExpiresAtUtc=DateTimeOffset.FromUnixTimeSeconds(expires);
        }
    }

    public static class TrialTokenCodec
    {
        /// <summary>
        /// 7 × 24 × 60 × 60 = 604800 seconds.
        /// </summary>
        public const long DurationSeconds = 7 * 24 * 60 * 60;
        public const string Prefix = "NORVAFEN-TRIAL1";

        public static bool TryValidate(string token, string expectedComputerId,
            Func<string,string> publicKeyResolver, out VerifiedTrialEntitlement entitlement,
            out string error)
        {
            entitlement=null; error=null;
            try
            {
                // The length cap is checked before splitting, so a huge input is rejected before
                // any work is done on it.
                if (token == null || token.Length > 16 * 1024)
                    throw new FormatException("Trial token size.");
                string[] parts = token.Split('.');
                if (parts.Length != 3 || parts[0] != Prefix)
                    throw new FormatException("Trial token prefix.");
                byte[] payload = LicenseTokenCodec.Base64UrlDecode(parts[1]);
                byte[] signature = LicenseTokenCodec.Base64UrlDecode(parts[2]);
                if (payload.Length > 4096 || signature.Length < 128 || signature.Length > 1024)
                    throw new FormatException("Trial payload size.");
                // The throwing UTF-8 decoder rejects invalid bytes with a
                // DecoderFallbackException, which is an ArgumentException and therefore lands in
                // the catch below.
                string canonical = new UTF8Encoding(false, true).GetString(payload);
                var map = new Dictionary<string,string>(StringComparer.Ordinal);
                foreach (string line in canonical.Split(new[] { '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    int e=line.IndexOf('=');
                    // Rejects lines without '=' or starting with '=', and duplicate keys. Only the
                    // first '=' splits, so a value may itself contain '='.
                    if (e <= 0 || map.ContainsKey(line.Substring(0,e)))
                        throw new FormatException("Trial duplicate/invalid field.");
                    map.Add(line.Substring(0,e), line.Substring(e+1));
                }
                string Get(string key)
                { string v; if (!map.TryGetValue(key,out v)) throw new FormatException("Trial missing field."); return v; }
                // Exactly seven fields, matching the seven lines Canonical writes.
                if (map.Count != 7 || Get("format") != "1" || Get("modules") != "all"
                    || Get("keyId") != "norvafen-web-rsa-2026-08"
                    || !Guid.TryParseExact(Get("trialId"), "N", out _)
                    || !Regex.IsMatch(Get("computerId"),
                        "^OPC1-(?:[A-Z2-9]{4}-){5}[A-Z2-9]{4}$", RegexOptions.CultureInvariant))
                    throw new FormatException("Trial contract mismatch.");
                // NumberStyles.None rejects signs and whitespace; an out-of-range value throws
                // OverflowException, which is caught.
                long issued=long.Parse(Get("issuedAt"), NumberStyles.None, CultureInfo.InvariantCulture);
                long expires=long.Parse(Get("expiresAt"), NumberStyles.None, CultureInfo.InvariantCulture);
                // For example, issued 1000 requires expires 605800; any other span fails.
                if (issued < 0 || expires-issued != DurationSeconds || expires <= issued)
                    throw new FormatException("Trial duration.");
                string expectedCanonical=Canonical(Get("trialId"), Get("computerId"), issued, expires);
                // Split with RemoveEmptyEntries would accept reordered fields or blank lines, so
                // exact equality with Canonical forces one byte layout. Re-encoding the parts also
                // rejects alternative base64url spellings of the same bytes.
                if (canonical != expectedCanonical || parts[1] != LicenseTokenCodec.Base64UrlEncode(payload)
                    || parts[2] != LicenseTokenCodec.Base64UrlEncode(signature))
                    throw new FormatException("Trial noncanonical.");
                // A null resolver or an unknown keyId yields no key and fails as an unknown
                // issuer.
                string xml = publicKeyResolver == null ? null : publicKeyResolver(Get("keyId"));
                if (string.IsNullOrWhiteSpace(xml))
                    throw new CryptographicException("Trial unknown issuer.");
                using (var rsa=new RSACryptoServiceProvider())
                {
                    // The imported public key is not persisted in the CSP key container.
                    rsa.PersistKeyInCsp=false; rsa.FromXmlString(xml);
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new CryptographicException("Trial signature.");
                }
                // Checked only after the signature is verified, so a token for another computer is
                // refused even when its signature is genuine.
                if (!string.Equals(Get("computerId"), expectedComputerId, StringComparison.Ordinal))
                    throw new FormatException("Trial belongs to another computer.");
                entitlement=new VerifiedTrialEntitlement(Get("trialId"), Get("computerId"), issued, expires);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException
                || ex is ArgumentException || ex is OverflowException)
            {
                error="Не вдалося перевірити пробний доступ. Підключіться до сервера "
                    +"активації або введіть чинну ліцензію.";
                return false;
            }
        }

        /// <summary>
        /// Fields in fixed order, each ending with '\n', including a trailing newline after
        /// modules.
        /// </summary>
        public static string Canonical(string id, string computerId, long issued, long expires)
        {
            return "format=1\nkeyId=norvafen-web-rsa-2026-08\ntrialId=" + id
                +"\ncomputerId=" + computerId + "\nissuedAt=" + issued.ToString(CultureInfo.InvariantCulture)
                +"\nexpiresAt=" + expires.ToString(CultureInfo.InvariantCulture)+"\nmodules=all\n";
        }
    }

    public sealed class TrialAccessDecision
    {
        public TrialAccessState State { get; internal set; }
        public DateTimeOffset? ExpiresAtUtc { get; internal set; }
        public TimeSpan Remaining { get; internal set; }
        /// <summary>
        /// Only an active trial or a licence permits writes.
        /// </summary>
        public bool CanWrite => State == TrialAccessState.TrialActive || State == TrialAccessState.Licensed;

        public bool Allows(EntitlementAction action)
        {
            // Enum.IsDefined refuses values cast to the enum that aren't declared members. Every
            // defined action except NewBusinessWrite is allowed regardless of state.
            return Enum.IsDefined(typeof(EntitlementAction), action)
                && (action != EntitlementAction.NewBusinessWrite || CanWrite);
        }
    }
}
