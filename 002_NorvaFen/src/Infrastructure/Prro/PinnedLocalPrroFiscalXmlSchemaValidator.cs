/*
 * Checks XML bytes against one XSD file read from an absolute local path, after confirming that
 * the file's SHA-256 hex digest equals a configured pin. Validate runs its gates in a fixed order:
 * non-empty input, path shape, pin format, file presence and digest match. It then compiles the
 * schema with resolvers and DTDs disabled and streams the document through a validating reader.
 * Any exception along the way becomes a BLOCKED result instead of propagating, while schema errors
 * and warnings collected during reading give a plain failed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Safe local XSD validator. It validates only a pre-downloaded/pinned local XSD file and never fetches
    /// remote schemas. If the pinned XSD is unavailable or does not match its SHA-256 pin, validation is blocked.
    /// </summary>
    public sealed class PinnedLocalPrroFiscalXmlSchemaValidator : IPrroFiscalXmlSchemaValidator
    {
        private readonly string _schemaPath;
        private readonly string _expectedSchemaSha256;
        private readonly string _schemaId;

        public PinnedLocalPrroFiscalXmlSchemaValidator(string schemaPath, string expectedSchemaSha256, string schemaId)
        {
            _schemaPath = schemaPath;
            // Trimmed and lower-cased to match the lowercase hex from Sha256File; a null or blank
            // pin becomes string.Empty and is left to the IsSha256 check in Validate.
            _expectedSchemaSha256 = NormalizeSha(expectedSchemaSha256);
            _schemaId = string.IsNullOrWhiteSpace(schemaId) ? "PINNED-LOCAL-XSD" : schemaId.Trim();
        }

        public PrroFiscalXmlSchemaValidationResult Validate(byte[] xmlBytes)
        {
            // Filled before any check, so even a blocked result names the schema and path;
            // SchemaSha256 starts as the pin.
            var result = new PrroFiscalXmlSchemaValidationResult
            {
                IsConfigured = true,
                SchemaId = _schemaId,
                SchemaPath = _schemaPath,
                SchemaSha256 = _expectedSchemaSha256
            };

            try
            {
                if (xmlBytes == null || xmlBytes.Length == 0)
                    throw new InvalidOperationException("XML bytes are empty.");

                DemandLocalAbsoluteSchemaPath(_schemaPath);

                if (!PrroTransportHandoffPolicy.IsSha256(_expectedSchemaSha256))
                    throw new InvalidOperationException("Expected XSD SHA-256 pin is invalid.");

                if (!File.Exists(_schemaPath))
                    throw new FileNotFoundException("Pinned SZZD XSD file was not found.", _schemaPath);

                var actualSha = Sha256File(_schemaPath);
                // Overwritten with the computed digest before comparing, so a mismatch result
                // reports the file's real digest, not the pin.
                result.SchemaSha256 = actualSha;
                if (!string.Equals(actualSha, _expectedSchemaSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Pinned XSD SHA-256 mismatch.");

                // Set once the digest matches and never reset, so it stays true when compilation
                // or validation later fails.
                result.IsTrustedSourceVerified = true;

                // With null resolvers, includes, imports and external references in the XSD are
                // not loaded.
                var schemaSet = new XmlSchemaSet { XmlResolver = null };
                var schemaReaderSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };

                using (var schemaStream = File.Open(_schemaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var schemaReader = XmlReader.Create(schemaStream, schemaReaderSettings))
                {
                    schemaSet.Add(null, schemaReader);
                }
                schemaSet.Compile();

                var validationErrors = new List<string>();
                // Documents over 2 * 1024 * 1024 = 2,097,152 characters, like malformed XML, throw
                // from Read and end as BLOCKED, not as failed.
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    ValidationType = ValidationType.Schema,
                    Schemas = schemaSet,
                    MaxCharactersFromEntities = 0,
                    MaxCharactersInDocument = 2 * 1024 * 1024
                };
                // Setting the flags replaces the defaults, so the default flags are listed again;
                // warnings are reported and counted as failures.
                readerSettings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings
                    | XmlSchemaValidationFlags.ProcessIdentityConstraints | XmlSchemaValidationFlags.AllowXmlAttributes;
                // Every event adds one prefixed entry, so a document with one warning and no
                // errors ends with a single "XSD warning: " entry and IsValid false.
                readerSettings.ValidationEventHandler += (sender, args) =>
                {
                    var prefix = args.Severity == XmlSeverityType.Warning ? "XSD warning: " : "XSD error: ";
                    validationErrors.Add(prefix + (args.Message ?? string.Empty));
                };

                using (var ms = new MemoryStream(xmlBytes, writable: false))
                using (var reader = XmlReader.Create(ms, readerSettings))
                {
                    while (reader.Read())
                    {
                        // Stream validation; DOM-free by design.
                    }
                }

                result.Errors = validationErrors;
                result.IsValid = validationErrors.Count == 0;
                result.Message = result.IsValid ? "Pinned local XSD validation PASS." : "Pinned local XSD validation failed.";
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the gates, schema compilation or reading land here; their
                // message goes into both Errors and Message.
                result.IsValid = false;
                result.Errors.Add(ex.Message);
                result.Message = "Pinned local XSD validation BLOCKED: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Accepts a non-blank rooted path not starting with two backslashes that Path.GetFullPath
        /// returns unchanged apart from letter case; a path with a ".." segment is rewritten by
        /// GetFullPath and fails the last test.
        /// </summary>
        internal static void DemandLocalAbsoluteSchemaPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("XSD path is empty.");
            if (!Path.IsPathRooted(path))
                throw new InvalidOperationException("XSD path must be absolute.");
            if (path.StartsWith("\\\\", StringComparison.Ordinal))
                throw new InvalidOperationException("UNC/network XSD paths are prohibited.");

            var full = Path.GetFullPath(path);
            if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("XSD path must already be canonical/absolute.");
        }

        /// <summary>
        /// Returns 64 lowercase hex characters for the 32-byte digest; the array goes to
        /// PrroTestCheckRequestMaterial.Zero in finally, after the string is built.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(fs);
                    try
                    {
                        var sb = new StringBuilder(hash.Length * 2);
                        for (var i = 0; i < hash.Length; i++)
                            sb.Append(hash[i].ToString("x2"));
                        return sb.ToString();
                    }
                    finally
                    {
                        PrroTestCheckRequestMaterial.Zero(hash);
                    }
                }
            }
        }

        private static string NormalizeSha(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }
    }
}
