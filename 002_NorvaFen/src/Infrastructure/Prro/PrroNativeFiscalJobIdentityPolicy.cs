/*
 * Fixes the immutable identity of a fiscal job and carries it into preparation requests. CreateNew
 * builds an identity from a capture request plus a caller-supplied uid, normalises source kind and
 * local time, and seals the result with a SHA-256 of canonical text. DemandSameImmutableSource
 * checks a later capture request against a stored identity and recomputes the stored hash. The
 * binder then copies the identity's uid and local time into a preparation request after confirming
 * that ids and source kind match.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroNativeFiscalJobIdentityBinder
    {
        /// <summary>
        /// All four ids must match, and the request's trimmed SourceKind must equal the stored one
        /// ordinally, so case differences fail. Only then are DocumentUid and DocumentLocalTime
        /// overwritten from the identity, replacing whatever the caller set.
        /// </summary>
        public static void Apply(PrroNativePreparationRequest request, PrroNativeFiscalJobIdentity identity)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (identity == null) throw new ArgumentNullException("identity");
            if (request.FiscalJobId != identity.FiscalJobId || request.StoreId != identity.StoreId || request.FiscalProfileId != identity.FiscalProfileId
                || request.SourceId != identity.SourceId || !string.Equals((request.SourceKind ?? string.Empty).Trim(), identity.SourceKind, StringComparison.Ordinal))
                throw new InvalidOperationException("Preparation request does not match immutable fiscal-job identity.");
            request.DocumentUid = identity.DocumentUid;
            request.DocumentLocalTime = identity.DocumentLocalTime;
        }
    }
    /// <summary>
    /// IdentitySha256 covers every property except CreatedAtUtc and the hash itself.
    /// </summary>
    public sealed class PrroNativeFiscalJobIdentity
    {
        public long FiscalJobId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string SourceKind { get; set; }
        public long SourceId { get; set; }
        public Guid DocumentUid { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public string IdentitySha256 { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
    /// <summary>
    /// Holds no uid. CreateNew receives the uid separately, and DemandSameImmutableSource never
    /// compares one, relying on the hash check for it.
    /// </summary>
    public sealed class PrroNativeFiscalJobIdentityCaptureRequest
    {
        public long FiscalJobId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string SourceKind { get; set; }
        public long SourceId { get; set; }
        public DateTime DocumentLocalTime { get; set; }
    }
    public static class PrroNativeFiscalJobIdentityPolicy
    {
        /// <summary>
        /// The stored SourceKind is trimmed and the time relabelled Unspecified before hashing.
        /// CreatedAtUtc is set but not hashed, so recapturing at a different moment leaves the hash
        /// unchanged.
        /// </summary>
        public static PrroNativeFiscalJobIdentity CreateNew(PrroNativeFiscalJobIdentityCaptureRequest request, Guid uid, DateTime utcNow)
        {
            DemandRequest(request);
            if (uid == Guid.Empty) throw new InvalidOperationException("Native PRRO document UID cannot be empty.");
            PrroNativeFiscalJobIdentity value = new PrroNativeFiscalJobIdentity
            {
                FiscalJobId = request.FiscalJobId,
                StoreId = request.StoreId,
                FiscalProfileId = request.FiscalProfileId,
                SourceKind = NormalizeSourceKind(request.SourceKind),
                SourceId = request.SourceId,
                DocumentUid = uid,
                DocumentLocalTime = NormalizeLocalTime(request.DocumentLocalTime),
                CreatedAtUtc = utcNow.ToUniversalTime()
            };
            value.IdentitySha256 = ComputeIdentitySha256(value);
            return value;
        }

        public static void DemandSameImmutableSource(PrroNativeFiscalJobIdentity existing, PrroNativeFiscalJobIdentityCaptureRequest request)
        {
            if (existing == null) throw new ArgumentNullException("existing");
            DemandRequest(request);
            // Normalising here mainly validates the incoming time. DateTime equality compares
            // ticks only, so Local and Unspecified values with the same clock time are equal.
            DateTime time = NormalizeLocalTime(request.DocumentLocalTime);
            if (existing.FiscalJobId != request.FiscalJobId || existing.StoreId != request.StoreId || existing.FiscalProfileId != request.FiscalProfileId
                || existing.SourceId != request.SourceId || !string.Equals(existing.SourceKind, NormalizeSourceKind(request.SourceKind), StringComparison.Ordinal)
                || existing.DocumentLocalTime != time)
                throw new InvalidOperationException("Fiscal job already owns a different immutable Native PRRO source/time identity.");
            // The hash is recomputed from the stored fields and compared ignoring case. Any stored
            // field changed after creation, including DocumentUid, fails this check.
            if (!string.Equals(ComputeIdentitySha256(existing), existing.IdentitySha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Durable Native PRRO fiscal-job identity integrity check failed.");
        }

        /// <summary>
        /// The value must be non-default, not Utc kind, and in a year from 2020 to 2100 inclusive.
        /// For example, a Local 2024-03-05 10:00 comes back as the same clock time with Unspecified
        /// kind.
        /// </summary>
        public static DateTime NormalizeLocalTime(DateTime value)
        {
            if (value == default(DateTime)) throw new InvalidOperationException("Native PRRO document local time is required.");
            if (value.Kind == DateTimeKind.Utc) throw new InvalidOperationException("Native PRRO document timestamp must be a local wall-clock value, not UTC.");
            if (value.Year < 2020 || value.Year > 2100) throw new InvalidOperationException("Native PRRO document local time is outside safety range.");
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Fields appear in a fixed order, one per line. The uid is uppercase "D" format and the
        /// time is cut to milliseconds, so 10:00:00.1234567 and 10:00:00.1239 hash alike. Output is
        /// 64 lowercase hex characters. Normalising inside this method makes it throw on a stored
        /// identity with invalid kind or time.
        /// </summary>
        public static string ComputeIdentitySha256(PrroNativeFiscalJobIdentity value)
        {
            if (value == null) throw new ArgumentNullException("value");
            string text = "job=" + value.FiscalJobId.ToString() + "\nstore=" + value.StoreId.ToString() + "\nprofile=" + value.FiscalProfileId.ToString()
                + "\nsourceKind=" + NormalizeSourceKind(value.SourceKind) + "\nsourceId=" + value.SourceId.ToString()
                + "\nuid=" + value.DocumentUid.ToString("D").ToUpperInvariant() + "\nlocal=" + NormalizeLocalTime(value.DocumentLocalTime).ToString("yyyy-MM-ddTHH:mm:ss.fff") + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The input bytes and the hash buffer are handed to PrroTestCheckRequestMaterial.Zero
            // in finally blocks once the hex string is built.
            try { using (SHA256 sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(bytes); try { StringBuilder sb = new StringBuilder(hash.Length * 2); for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2")); return sb.ToString(); } finally { PrroTestCheckRequestMaterial.Zero(hash); } } }
            finally { PrroTestCheckRequestMaterial.Zero(bytes); }
        }

        /// <summary>
        /// The two Normalize calls run only for their throw-on-invalid checks, and their results
        /// are discarded.
        /// </summary>
        private static void DemandRequest(PrroNativeFiscalJobIdentityCaptureRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.FiscalJobId <= 0 || request.StoreId <= 0 || request.FiscalProfileId <= 0 || request.SourceId <= 0)
                throw new InvalidOperationException("Native PRRO fiscal-job identity is incomplete.");
            NormalizeSourceKind(request.SourceKind);
            NormalizeLocalTime(request.DocumentLocalTime);
        }
        private static string NormalizeSourceKind(string value)
        {
            string v = (value ?? string.Empty).Trim();
            if (v.Length == 0 || v.Length > 32) throw new InvalidOperationException("Native PRRO SourceKind is invalid.");
            return v;
        }
    }
}
