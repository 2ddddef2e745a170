/*
 * Pins a local set of XSD schemas with a manifest and checks the files on disk against it.
 * Normalize validates a bundle's text fields, root directory and file list into a fresh copy.
 * VerifyLocalBundle runs Normalize, then resolves each manifest path under the root through
 * ResolveInsideRoot and compares the SHA-256 from Sha256File with its pin, collecting failures in
 * a verification object instead of stopping at the first one. PrroNativeSchemaBundleFingerprint
 * hashes the normalized identity fields and the manifest into a single digest for the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroNativeSchemaBundleFingerprint
    {
        /// <summary>
        /// Builds key=value lines ending in LF, followed by the manifest entries sorted by path
        /// case-insensitively and written in lowercase, so reordering the file list or changing
        /// path or hash case leaves the digest unchanged. Id, RootDirectory, the official URLs, the
        /// package pin, IsEnabled, Revision, SourceNote and UpdatedAtUtc are not part of the
        /// material, so editing them keeps the same fingerprint.
        /// </summary>
        public static string Compute(PrroNativeSchemaBundle bundle)
        {
            var normalized = PrroNativeSchemaBundlePolicy.Normalize(bundle);
            var material = new StringBuilder();
            material.Append("family=").Append(normalized.Family).Append('\n');
            material.Append("bundle=").Append(normalized.BundleId).Append('\n');
            material.Append("api=").Append(normalized.OfficialApiVersion).Append('\n');
            material.Append("root=").Append(normalized.RootSchemaRelativePath).Append('\n');
            foreach (var file in System.Linq.Enumerable.OrderBy(normalized.Files, x => x.RelativePath, StringComparer.OrdinalIgnoreCase))
                material.Append(file.RelativePath.ToLowerInvariant()).Append('=').Append(file.Sha256.ToLowerInvariant()).Append('\n');
            var data = Encoding.UTF8.GetBytes(material.ToString());
            // The material buffer is handed to PrroTestCheckRequestMaterial.Zero in the outer
            // finally, so that call runs whether hashing succeeds or throws.
            try
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(data);
                    try
                    {
                        var sb = new StringBuilder(hash.Length * 2);
                        // "x2" writes two lowercase hex digits per byte, so the 32-byte digest
                        // becomes a 64-character string.
                        for (var i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                        return sb.ToString();
                    }
                    finally { PrroTestCheckRequestMaterial.Zero(hash); }
                }
            }
            finally { PrroTestCheckRequestMaterial.Zero(data); }
        }
    }

    public static class PrroNativeSchemaBundlePolicy
    {
        public const string OfficialLandingUrl = "https://tax.gov.ua/baneryi/programni-rro/opis-ari-fiskalnogo-servera/opis-ari--kontrolyuyuchogo-organu/";
        public const string OfficialPackageUrl = "https://tax.gov.ua/data/files/523170.zip";

        /// <summary>
        /// Returns a new bundle and leaves the input unmodified. Each manifest path is normalized
        /// and each hash lowercased; the method throws on a null entry, a duplicate path, an empty
        /// manifest, or a root schema that the manifest does not list.
        /// </summary>
        public static PrroNativeSchemaBundle Normalize(PrroNativeSchemaBundle value)
        {
            if (value == null) throw new ArgumentNullException("value");
            var result = new PrroNativeSchemaBundle
            {
                Id = value.Id,
                Family = Required(value.Family, "Family", 64),
                BundleId = Required(value.BundleId, "BundleId", 128),
                RootDirectory = DemandCanonicalLocalDirectory(value.RootDirectory),
                RootSchemaRelativePath = NormalizeRelativeXsd(value.RootSchemaRelativePath),
                OfficialApiVersion = Required(value.OfficialApiVersion, "OfficialApiVersion", 64),
                OfficialLandingUrl = Required(value.OfficialLandingUrl, "OfficialLandingUrl", 512),
                OfficialPackageUrl = Required(value.OfficialPackageUrl, "OfficialPackageUrl", 512),
                OfficialPackageSha256 = OptionalSha(value.OfficialPackageSha256),
                IsEnabled = value.IsEnabled,
                Revision = value.Revision,
                SourceNote = Required(value.SourceNote, "SourceNote", 512),
                UpdatedAtUtc = value.UpdatedAtUtc
            };
            if (result.Files == null) result.Files = new List<PrroNativeSchemaBundleFile>();
            // Paths are compared case-insensitively, so "a/B.xsd" and "A/b.xsd" count as the same
            // file and the second one throws as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null Files list is treated as empty and so ends in the empty-manifest error below.
            foreach (var file in value.Files ?? new List<PrroNativeSchemaBundleFile>())
            {
                if (file == null) throw new InvalidOperationException("Schema manifest contains null file.");
                var rel = NormalizeRelativeXsd(file.RelativePath);
                var sha = RequiredSha(file.Sha256);
                if (!seen.Add(rel)) throw new InvalidOperationException("Duplicate schema manifest path: " + rel + ".");
                result.Files.Add(new PrroNativeSchemaBundleFile { RelativePath = rel, Sha256 = sha });
            }
            if (result.Files.Count == 0) throw new InvalidOperationException("Schema bundle manifest is empty.");
            // Because seen ignores case and both sides went through NormalizeRelativeXsd, a root
            // written with backslashes or in different case still matches its manifest entry.
            if (!seen.Contains(result.RootSchemaRelativePath)) throw new InvalidOperationException("Root schema must be present in the pinned manifest.");
            return result;
        }

        /// <summary>
        /// A null bundle or a manifest error is reported as BLOCKED with the exception message
        /// instead of propagating. Once the manifest is valid, every listed file is checked, so
        /// Errors gathers all missing and mismatched files in one pass.
        /// </summary>
        public static PrroNativeSchemaBundleVerification VerifyLocalBundle(PrroNativeSchemaBundle bundle)
        {
            var result = new PrroNativeSchemaBundleVerification { Configured = bundle != null };
            if (bundle == null)
            {
                result.Errors.Add("Schema bundle is not configured.");
                result.Message = "BLOCKED";
                return result;
            }
            PrroNativeSchemaBundle normalized;
            try { normalized = Normalize(bundle); result.ManifestValid = true; }
            catch (Exception exception)
            {
                result.Errors.Add(exception.Message);
                result.Message = "BLOCKED";
                return result;
            }
            // Both flags start true and only turn false on a failure, so a manifest whose files
            // all match leaves them set.
            result.AllFilesPresent = true;
            result.AllHashesMatch = true;
            foreach (var file in normalized.Files)
            {
                var path = ResolveInsideRoot(normalized.RootDirectory, file.RelativePath);
                // A missing file skips the hash comparison and is reported only as missing.
                if (!File.Exists(path)) { result.AllFilesPresent = false; result.Errors.Add("Pinned XSD file missing: " + file.RelativePath + "."); continue; }
                if (!string.Equals(Sha256File(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    result.AllHashesMatch = false;
                    result.Errors.Add("Pinned XSD SHA mismatch: " + file.RelativePath + ".");
                }
            }
            // The manifest already contains the root, so a missing root file also produced a
            // per-file error above; this adds a second, root-specific error.
            result.RootSchemaPresent = File.Exists(ResolveInsideRoot(normalized.RootDirectory, normalized.RootSchemaRelativePath));
            if (!result.RootSchemaPresent) result.Errors.Add("Root XSD file is missing.");
            // Trusted also requires Errors to be empty, so any recorded error gives the blocked
            // message.
            result.Message = result.Trusted ? "TRUSTED LOCAL XSD BUNDLE" : "BLOCKED LOCAL XSD BUNDLE";
            return result;
        }

        /// <summary>
        /// Both arguments are normalized first; the joined path is then expanded with GetFullPath
        /// and must begin with the root followed by a separator. With root C:\xsd and relative
        /// a/b.xsd the result is C:\xsd\a\b.xsd, and the appended separator means a path under a
        /// sibling such as C:\xsd2 fails the prefix test.
        /// </summary>
        public static string ResolveInsideRoot(string root, string relative)
        {
            var canonicalRoot = DemandCanonicalLocalDirectory(root);
            var rel = NormalizeRelativeXsd(relative);
            var full = Path.GetFullPath(Path.Combine(canonicalRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            var trusted = canonicalRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(trusted, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Schema path escapes the trusted root.");
            return full;
        }

        /// <summary>
        /// Accepts only an absolute path that does not start with two backslashes and is already in
        /// the form GetFullPath produces, ignoring trailing separators and case. For example,
        /// C:\data\xsd\ passes and comes back as C:\data\xsd, while C:\data\..\xsd fails because it
        /// expands to C:\xsd.
        /// </summary>
        public static string DemandCanonicalLocalDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Schema root directory is empty.");
            if (!Path.IsPathRooted(path)) throw new InvalidOperationException("Schema root directory must be absolute.");
            if (path.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidOperationException("UNC/network schema root is prohibited.");
            var full = Path.GetFullPath(path);
            if (!string.Equals(full.TrimEnd('\\', '/'), path.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Schema root directory must already be canonical.");
            return full.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Backslashes become forward slashes before the checks, so the returned form always uses
        /// '/'. Any parent-directory step, leading slash, colon or extension other than .xsd
        /// throws.
        /// </summary>
        public static string NormalizeRelativeXsd(string value)
        {
            var rel = Required(value, "Relative XSD path", 512).Replace('\\', '/');
            if (Path.IsPathRooted(rel) || rel.StartsWith("/", StringComparison.Ordinal) || rel.Contains("../") || rel.Contains("/..") || rel == ".." || rel.Contains(":"))
                throw new InvalidOperationException("Schema manifest path must stay relative to the trusted root.");
            if (!rel.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Only .xsd files are allowed in the schema manifest.");
            return rel;
        }

        /// <summary>
        /// Opens the file read-only with FileShare.Read, so other handles may only read while the
        /// hash is computed, and returns the lowercase hex SHA-256 of the whole content.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                try
                {
                    var sb = new StringBuilder(hash.Length * 2);
                    for (var i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
                finally { PrroTestCheckRequestMaterial.Zero(hash); }
            }
        }
        /// <summary>
        /// Trims and lowercases the value before the PrroTransportHandoffPolicy.IsSha256 check, so
        /// an uppercase pin that passes is stored in lowercase.
        /// </summary>
        private static string RequiredSha(string value)
        {
            var t = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (!PrroTransportHandoffPolicy.IsSha256(t)) throw new InvalidOperationException("Schema SHA-256 pin is invalid.");
            return t;
        }
        /// <summary>
        /// A blank pin becomes null; a non-blank pin must be valid.
        /// </summary>
        private static string OptionalSha(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : RequiredSha(value);
        }
        /// <summary>
        /// Trims the value and then requires 1 to max characters; an empty or over-long value gives
        /// "&lt;name&gt; is invalid." without saying which limit failed.
        /// </summary>
        private static string Required(string value, string name, int max)
        {
            var t = (value ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > max) throw new InvalidOperationException(name + " is invalid.");
            return t;
        }
    }

    /// <summary>
    /// One manifest entry: a path relative to the bundle root and its expected SHA-256.
    /// </summary>
    public sealed class PrroNativeSchemaBundleFile
    {
        public string RelativePath { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Bundle as configured; Normalize turns it into a checked copy.
    /// </summary>
    public sealed class PrroNativeSchemaBundle
    {
        public long Id { get; set; }
        public string Family { get; set; }
        public string BundleId { get; set; }
        public string RootDirectory { get; set; }
        public string RootSchemaRelativePath { get; set; }
        public string OfficialApiVersion { get; set; }
        public string OfficialLandingUrl { get; set; }
        public string OfficialPackageUrl { get; set; }
        public string OfficialPackageSha256 { get; set; }
        public bool IsEnabled { get; set; }
        public int Revision { get; set; }
        public string SourceNote { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly created bundle never has null Files.
        /// </summary>
        public List<PrroNativeSchemaBundleFile> Files { get; set; } = new List<PrroNativeSchemaBundleFile>();
    }

    /// <summary>
    /// Result of VerifyLocalBundle: one flag per check plus the collected error texts.
    /// </summary>
    public sealed class PrroNativeSchemaBundleVerification
    {
        public bool Configured { get; set; }
        public bool ManifestValid { get; set; }
        public bool AllFilesPresent { get; set; }
        public bool AllHashesMatch { get; set; }
        public bool RootSchemaPresent { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public string Message { get; set; }
        /// <summary>
        /// Computed, not stored: true only when every flag is set and no error has been recorded.
        /// </summary>
        public bool Trusted { get { return Configured && ManifestValid && AllFilesPresent && AllHashesMatch && RootSchemaPresent && Errors.Count == 0; } }
    }
}
