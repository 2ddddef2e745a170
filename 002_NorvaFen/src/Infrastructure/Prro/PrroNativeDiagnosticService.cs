using System;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeDiagnosticSnapshot
    {
        public DateTime CapturedAtUtc { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public PrroNativeLocalWorkflowSnapshot Workflow { get; set; }
        public PrroNativeCompositeSendReadinessReport Readiness { get; set; }
        public PrroNativeRecoveryRun LatestRecovery { get; set; }
        public bool KepArmed { get; set; }
        public bool KepIdentityVerified { get; set; }
        public bool KepLocalSmokePassed { get; set; }
        public long? KepFiscalProfileId { get; set; }
        public DateTime? KepExpiresAtUtc { get; set; }
        public string KepBackendId { get; set; }
        public string KepCertificateIdentitySha256 { get; set; }
        public string KepExpectedTaxIdMasked { get; set; }
        public string KepCertificateTaxIdMasked { get; set; }
        public string IitLibraryFileName { get; set; }
        public string IitLibraryVersion { get; set; }
        public string IitLibrarySha256 { get; set; }
        public bool HasPrroManagePermission { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Read-only operator/Codex diagnostic surface.  It must never attempt a
    /// repair, KEP read, IIT write, XSD-only ASCII generation or remote call.
    /// It exists to remove guesswork while the final physical acceptance pass is
    /// still expected to block on IIT/DPS artifacts.
    /// </summary>
    public static class PrroNativeDiagnosticPolicy
    {
        /// <summary>
        /// Values up to 16 characters are shown whole. Longer ones show the first 8 and last 8
        /// characters, e.g. a 64-char hash becomes 8 + "…" + 8.
        /// </summary>
        public static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            string normalized = value.Trim();
            return normalized.Length <= 16 ? normalized : normalized.Substring(0, 8) + "…" + normalized.Substring(normalized.Length - 8);
        }

        public static string FileNameOnly(string path)
        {
            // Only the file name is kept, hiding directory paths. A path that Path.GetFileName
            // rejects shows as "<invalid-path>" instead of throwing.
            if (string.IsNullOrWhiteSpace(path)) return "-";
            try { return System.IO.Path.GetFileName(path.Trim()); }
            catch { return "<invalid-path>"; }
        }
    }
}
