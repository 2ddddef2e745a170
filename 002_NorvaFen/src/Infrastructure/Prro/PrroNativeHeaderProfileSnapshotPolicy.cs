/*
 * Captures the receipt header (CHECKHEAD) of a fiscal profile as a validated, hash-sealed snapshot
 * owned by one fiscal job. Create cleans and checks each provider field, requires a positive cash
 * desk and at least one taxpayer id, then hashes canonical text. DemandImmutableMatch compares
 * job, profile and hash to keep a job bound to its first snapshot. ToHeaderTemplate turns a
 * snapshot back into an XML header. The unconfigured provider reports IsConfigured false and
 * throws from Resolve.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeHeaderProfileSnapshot
    {
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public string OrganizationName { get; set; }
        public string PointName { get; set; }
        public string PointAddress { get; set; }
        public int CashDeskNumber { get; set; }
        public string CashierName { get; set; }
        public string FormatVersion { get; set; }
        public string SourceProviderId { get; set; }
        public string SourceRevision { get; set; }
        public string IdentitySha256 { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        /// <summary>
        /// Only header fields are copied. Provider id, revision and hash stay behind, and Testing
        /// and Offline are fixed to true and false.
        /// </summary>
        public PrroFiscalXmlCoreHeader ToHeaderTemplate()
        {
            return new PrroFiscalXmlCoreHeader { FiscalNumber = FiscalNumber, TaxId = TaxId, VatNumber = VatNumber, OrganizationName = OrganizationName, PointName = PointName, PointAddress = PointAddress, CashDeskNumber = CashDeskNumber, CashierName = CashierName, FormatVersion = FormatVersion, Testing = true, Offline = false };
        }
    }

    public sealed class PrroNativeHeaderProfileSource
    {
        public long FiscalProfileId { get; set; }
        public string FiscalNumber { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public string OrganizationName { get; set; }
        public string PointName { get; set; }
        public string PointAddress { get; set; }
        public int CashDeskNumber { get; set; }
        public string CashierName { get; set; }
        public string FormatVersion { get; set; }
        public string ProviderId { get; set; }
        public string Revision { get; set; }
    }

    /// <summary>
    /// Resolve always throws with ConfigurationMessage, so callers must check IsConfigured to avoid
    /// an exception.
    /// </summary>
    public sealed class UnconfiguredPrroNativeHeaderProfileProvider : IPrroNativeHeaderProfileProvider
    {
        public bool IsConfigured { get { return false; } }
        public string ProviderId { get { return "UNCONFIGURED-NATIVE-PRRO-HEADER-PROVIDER-v0.47"; } }
        public string ConfigurationMessage { get { return "Native PRRO fiscal-profile CHECKHEAD provider is not wired to the current NorvaFen profile repository."; } }
        public PrroNativeHeaderProfileSource Resolve(long fiscalProfileId) { throw new InvalidOperationException(ConfigurationMessage); }
    }

    public static class PrroNativeHeaderProfileSnapshotPolicy
    {
        /// <summary>
        /// Each field check throws with the field name. FiscalNumber must be 1 to 32 digits, and
        /// blank tax ids become null. For example, " 1234567890 " becomes "1234567890", while
        /// "12-34" fails as non-digit. The cash desk and taxpayer checks run only after every field
        /// passes.
        /// </summary>
        public static PrroNativeHeaderProfileSnapshot Create(long fiscalJobId, PrroNativeHeaderProfileSource source, DateTime utcNow)
        {
            if (fiscalJobId <= 0) throw new ArgumentOutOfRangeException("fiscalJobId");
            if (source == null) throw new ArgumentNullException("source");
            if (source.FiscalProfileId <= 0) throw new InvalidOperationException("FiscalProfileId is invalid.");
            PrroNativeHeaderProfileSnapshot value = new PrroNativeHeaderProfileSnapshot
            {
                FiscalJobId = fiscalJobId,
                FiscalProfileId = source.FiscalProfileId,
                FiscalNumber = Digits(source.FiscalNumber, "FiscalNumber", 32),
                TaxId = OptionalDigits(source.TaxId, "TaxId", 20),
                VatNumber = OptionalDigits(source.VatNumber, "VatNumber", 20),
                OrganizationName = Required(source.OrganizationName, "OrganizationName", 256),
                PointName = Required(source.PointName, "PointName", 256),
                PointAddress = Required(source.PointAddress, "PointAddress", 512),
                CashDeskNumber = source.CashDeskNumber,
                CashierName = Required(source.CashierName, "CashierName", 256),
                FormatVersion = Required(source.FormatVersion, "FormatVersion", 16),
                SourceProviderId = Required(source.ProviderId, "ProviderId", 128),
                SourceRevision = Required(source.Revision, "Revision", 128),
                CapturedAtUtc = utcNow.ToUniversalTime()
            };
            if (value.CashDeskNumber <= 0) throw new InvalidOperationException("CashDeskNumber must be positive.");
            // This works because OptionalDigits returns null for blank input. A profile with
            // neither TaxId nor VatNumber is rejected.
            if (string.IsNullOrWhiteSpace(value.TaxId) && string.IsNullOrWhiteSpace(value.VatNumber)) throw new InvalidOperationException("At least one taxpayer identity field must be present.");
            value.IdentitySha256 = ComputeIdentitySha256(value);
            return value;
        }

        /// <summary>
        /// FiscalJobId and CapturedAtUtc are excluded, while provider id and revision are included.
        /// The same header from a new revision therefore hashes differently and fails
        /// DemandImmutableMatch. Null fields hash as empty text.
        /// </summary>
        public static string ComputeIdentitySha256(PrroNativeHeaderProfileSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            string text =
                "profile=" + snapshot.FiscalProfileId.ToString() +
                "\nfn=" + Clean(snapshot.FiscalNumber) +
                "\ntin=" + Clean(snapshot.TaxId) +
                "\nipn=" + Clean(snapshot.VatNumber) +
                "\norg=" + Clean(snapshot.OrganizationName) +
                "\npoint=" + Clean(snapshot.PointName) +
                "\naddr=" + Clean(snapshot.PointAddress) +
                "\ncashdesk=" + snapshot.CashDeskNumber.ToString() +
                "\ncashier=" + Clean(snapshot.CashierName) +
                "\nver=" + Clean(snapshot.FormatVersion) +
                "\nprovider=" + Clean(snapshot.SourceProviderId) +
                "\nrevision=" + Clean(snapshot.SourceRevision) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            try { using (SHA256 sha = SHA256.Create()) { byte[] hash = sha.ComputeHash(bytes); try { StringBuilder sb = new StringBuilder(hash.Length * 2); for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2")); return sb.ToString(); } finally { PrroTestCheckRequestMaterial.Zero(hash); } } }
            finally { PrroTestCheckRequestMaterial.Zero(bytes); }
        }

        /// <summary>
        /// Job and profile are compared directly, and every other field only through the hash,
        /// compared ignoring case. The null check throws ArgumentNullException without a parameter
        /// name.
        /// </summary>
        public static void DemandImmutableMatch(PrroNativeHeaderProfileSnapshot existing, PrroNativeHeaderProfileSnapshot candidate)
        {
            if (existing == null || candidate == null) throw new ArgumentNullException();
            if (existing.FiscalJobId != candidate.FiscalJobId || existing.FiscalProfileId != candidate.FiscalProfileId || !string.Equals(existing.IdentitySha256, candidate.IdentitySha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Fiscal job already owns a different immutable Native PRRO CHECKHEAD profile snapshot.");
        }
        /// <summary>
        /// Length is measured after Clean, so max applies to the trimmed, newline-flattened text.
        /// Empty after cleaning is invalid.
        /// </summary>
        private static string Required(string value, string name, int max) { string v = Clean(value); if (v.Length == 0 || v.Length > max) throw new InvalidOperationException(name + " is invalid."); return v; }
        private static string OptionalDigits(string value, string name, int max) { if (string.IsNullOrWhiteSpace(value)) return null; return Digits(value, name, max); }
        /// <summary>
        /// Only ASCII '0' to '9' pass, after Required has applied the same cleaning and length
        /// limit.
        /// </summary>
        private static string Digits(string value, string name, int max) { string v = Required(value, name, max); for (int i = 0; i < v.Length; i++) if (v[i] < '0' || v[i] > '9') throw new InvalidOperationException(name + " must contain digits only."); return v; }
        /// <summary>
        /// Trim runs before CR and LF are replaced by spaces, so interior line breaks survive as
        /// spaces, for example "a\r\nb" becomes "a  b".
        /// </summary>
        private static string Clean(string value) { return (value ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " "); }
    }
}
