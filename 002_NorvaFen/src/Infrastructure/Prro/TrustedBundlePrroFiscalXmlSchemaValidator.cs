/*
 * Validates fiscal XML bytes against a locally stored XSD bundle. Validate first re-verifies the
 * bundle's trust and fingerprints it. It then loads the root schema through a resolver that admits
 * only files listed in the bundle manifest and rechecks each file's SHA-256 as it opens it. After
 * compiling the schemas, it reads the whole document and collects every validation error and
 * warning. Failures during schema loading and validation are reported in the result instead of
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Schema;

namespace NorvaFen.Infrastructure.Prro;

/// <summary>
/// Локальний XSD-валідатор з кешу v0.9. Усі include/import приймаються тільки з попередньо
/// перевіреного root/manifest, без DtdProcessing, без мережі і без external schema locations.
/// </summary>
public sealed class TrustedBundlePrroFiscalXmlSchemaValidator : IPrroFiscalXmlSchemaValidator
{
    private readonly PrroNativeSchemaBundle _bundle;

    public TrustedBundlePrroFiscalXmlSchemaValidator(PrroNativeSchemaBundle bundle)
    {
        // The bundle is normalized once here, but its trust is checked again on each Validate
        // call.
        _bundle = PrroNativeSchemaBundlePolicy.Normalize(bundle);
    }

    public PrroFiscalXmlSchemaValidationResult Validate(byte[] xmlBytes)
    {
        var result = new PrroFiscalXmlSchemaValidationResult
        {
            IsConfigured = true,
            SchemaId = _bundle.BundleId,
            SchemaPath = _bundle.RootDirectory + "|" + _bundle.RootSchemaRelativePath
        };
        // Re-verifying on every call catches bundle files changed after this validator was built.
        var trust = PrroNativeSchemaBundlePolicy.VerifyLocalBundle(_bundle);
        if (!trust.Trusted)
        {
            result.Errors.AddRange(trust.Errors);
            result.Message = trust.Message;
            return result;
        }

        // Trust is marked verified before schema loading, so a later blocked result still shows
        // the bundle passed verification.
        result.IsTrustedSourceVerified = true;
        result.SchemaSha256 = PrroNativeSchemaBundleFingerprint.Compute(_bundle);
        try
        {
            var resolver = new ManifestOnlySchemaResolver(_bundle);
            // The schema set and the root reader share one resolver, so every include and import
            // goes through the manifest check.
            var schemas = new XmlSchemaSet { XmlResolver = resolver };
            var rootPath = PrroNativeSchemaBundlePolicy.ResolveInsideRoot(_bundle.RootDirectory, _bundle.RootSchemaRelativePath);
            var schemaSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = resolver
            };
            using (var schemaStream = File.Open(rootPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var schemaReader = XmlReader.Create(schemaStream, schemaSettings, rootPath))
            {
                // A null target namespace means the namespace is taken from the schema itself.
                schemas.Add(null, schemaReader);
            }
            schemas.Compile();

            var errors = new List<string>();
            // The fiscal document may load nothing external, and a limit of 0 characters from
            // entities allows no entity expansion. Going past the 2 MiB cap throws and ends in a
            // BLOCKED result.
            var fiscalSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                ValidationType = ValidationType.Schema,
                Schemas = schemas,
                ValidationFlags = XmlSchemaValidationFlags.ProcessIdentityConstraints | XmlSchemaValidationFlags.AllowXmlAttributes | XmlSchemaValidationFlags.ReportValidationWarnings,
                MaxCharactersFromEntities = 0,
                MaxCharactersInDocument = 2 * 1024 * 1024
            };
            fiscalSettings.ValidationEventHandler += (_, args) =>
            {
                // Warnings are collected with errors, so any warning alone makes IsValid false.
                errors.Add((args.Severity == XmlSeverityType.Warning ? "XSD warning: " : "XSD error: ") + (args.Message ?? string.Empty));
            };
            // Null input becomes an empty stream, and reading that throws for the missing root
            // element, giving a BLOCKED result.
            using (var input = new MemoryStream(xmlBytes ?? Array.Empty<byte>(), writable: false))
            using (var reader = XmlReader.Create(input, fiscalSettings))
            {
                // Validation happens only as the reader moves, so the whole document is read and
                // its content discarded.
                while (reader.Read()) { }
            }
            result.Errors = errors;
            result.IsValid = errors.Count == 0;
            result.Message = result.IsValid
                ? "Trusted pinned XSD bundle validation PASS."
                : "Trusted pinned XSD bundle validation failed.";
            return result;
        }
        catch (Exception ex)
        {
            result.IsValid = false;
            result.Errors.Add(ex.Message);
            result.Message = "Trusted pinned XSD bundle validation BLOCKED: " + ex.Message;
            return result;
        }
    }

    private sealed class ManifestOnlySchemaResolver : XmlResolver
    {
        private readonly string _root;
        /// <summary>
        /// Keys are full paths compared case-insensitively, matching how ResolveUri and GetEntity
        /// normalize paths.
        /// </summary>
        private readonly Dictionary<string, string> _shaByFullPath = new(StringComparer.OrdinalIgnoreCase);

        public ManifestOnlySchemaResolver(PrroNativeSchemaBundle bundle)
        {
            _root = bundle.RootDirectory;
            foreach (var file in bundle.Files)
            {
                var path = PrroNativeSchemaBundlePolicy.ResolveInsideRoot(_root, file.RelativePath);
                _shaByFullPath[path] = file.Sha256;
            }
        }

        public override System.Net.ICredentials Credentials
        {
            set { /* Network credentials are not used. */ }
        }

        public override Uri? ResolveUri(Uri? baseUri, string? relativeUri)
        {
            if (string.IsNullOrWhiteSpace(relativeUri)) throw new InvalidOperationException("Empty XSD include/import URI.");
            // Without a base URI, the relative reference is resolved against a placeholder file
            // inside the root, for example "types.xsd" becomes a file directly in the root folder.
            Uri absolute = baseUri == null
                ? new Uri(new Uri(Path.Combine(_root, "_root.xsd"), UriKind.Absolute), relativeUri)
                : new Uri(baseUri, relativeUri);
            // Non-file schemes such as http are refused before any path check.
            if (!absolute.IsFile) throw new InvalidOperationException("Only local manifest XSD includes/imports are allowed.");
            // GetFullPath collapses ".." segments, so a path that escapes the root cannot match a
            // manifest key.
            var path = Path.GetFullPath(absolute.LocalPath);
            if (!_shaByFullPath.ContainsKey(path))
                throw new InvalidOperationException("XSD include/import is not present in the pinned manifest: " + Path.GetFileName(path) + ".");
            return new Uri(path, UriKind.Absolute);
        }

        public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            if (absoluteUri == null || !absoluteUri.IsFile)
                throw new InvalidOperationException("Only local XSD entities are allowed.");
            var path = Path.GetFullPath(absoluteUri.LocalPath);
            if (!_shaByFullPath.TryGetValue(path, out var expectedSha))
                throw new InvalidOperationException("XSD entity is outside the pinned manifest.");
            // The hash is recomputed when the file is opened, so a file swapped after bundle
            // verification is refused.
            if (!string.Equals(PrroNativeSchemaBundlePolicy.Sha256File(path), expectedSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("XSD entity hash changed after bundle verification.");
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
