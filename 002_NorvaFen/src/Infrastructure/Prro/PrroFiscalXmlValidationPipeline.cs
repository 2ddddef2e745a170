/*
 * Runs a fixed series of local checks on one XML artifact and collects their outcomes and error
 * strings into a single report. The checks are: the stored hash against the bytes, a guarded
 * parse, the CHECK/CHECKHEAD identity fields against the artifact metadata, the injected schema
 * validator, and the document shape. Most failures only add an error and let the later checks
 * still run, so one report can list several problems. Only a null artifact or empty bytes returns
 * early. The last step sets the readiness flag, which needs every earlier flag set and an empty
 * error list.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Executes the local XML prechecks before KEP signing:
    /// exact bytes and SHA-256, secure XML parse, core identity matching,
    /// FiscalNumber binding, and schema validation when an XSD is configured.
    /// It never signs, submits or publishes anything.
    /// </summary>
    public sealed class PrroFiscalXmlValidationPipeline
    {
        private readonly IPrroFiscalXmlSchemaValidator _schemaValidator;

        public PrroFiscalXmlValidationPipeline(IPrroFiscalXmlSchemaValidator schemaValidator)
        {
            // A null validator is replaced by the unconfigured one, which leaves SchemaConfigured
            // false, so such a pipeline never reports readiness.
            _schemaValidator = schemaValidator ?? new UnconfiguredPrroFiscalXmlSchemaValidator();
        }

        public PrroFiscalXmlValidationReport Validate(PrroFiscalXmlCoreArtifact artifact, PrroFiscalXmlDocumentShape shape)
        {
            // Only the CompleteCheck shape counts as complete; any other shape adds an error
            // further down.
            PrroFiscalXmlValidationReport report = new PrroFiscalXmlValidationReport
            {
                CompleteDocumentRequired = true,
                DocumentShapeComplete = shape == PrroFiscalXmlDocumentShape.CompleteCheck
            };
            if (artifact == null)
            {
                // These early returns skip the readiness computation, so ReadyForSigning keeps
                // whatever value a new report starts with.
                return Fail(report, "XML artifact is null.");
            }
            if (artifact.XmlBytes == null || artifact.XmlBytes.Length == 0)
            {
                return Fail(report, "XML artifact bytes are empty.");
            }

            // The identity fields are copied from the artifact's own metadata before any check
            // runs, so they show the claimed values even when verification later fails.
            report.XmlSha256 = artifact.XmlSha256;
            report.FiscalNumber = artifact.FiscalNumber;
            report.LocalNumber = artifact.LocalNumber;
            report.DocumentTypeCode = artifact.DocumentTypeCode;
            report.DocumentUid = artifact.DocumentUid;

            string actualHash = Sha256Hex(artifact.XmlBytes);
            // The stored hash must pass IsSha256 and equal the recomputed hex, ignoring case. An
            // uppercase stored digest of the same bytes still verifies, but a missing or malformed
            // one does not.
            report.ExactByteHashVerified = PrroTransportHandoffPolicy.IsSha256(artifact.XmlSha256)
                && string.Equals(actualHash, artifact.XmlSha256, StringComparison.OrdinalIgnoreCase);
            if (!report.ExactByteHashVerified)
            {
                report.Errors.Add("Artifact SHA-256 does not match the exact XML bytes.");
            }

            // The parse and identity checks share one try block. A parse failure therefore leaves
            // both SecureXmlParsed and CoreIdentityVerified unset, and any thrown message becomes
            // a single error entry.
            try
            {
                XmlDocument document = PrroSecureXmlGuard.LoadDocument(artifact.XmlBytes);
                report.SecureXmlParsed = true;
                ValidateCoreIdentity(document, artifact, report);
            }
            catch (Exception ex)
            {
                report.Errors.Add("Secure XML/core validation failed: " + ex.Message);
            }

            // Schema validation runs even when the hash or parse failed. A null result falls back
            // to one that only carries a message, so its flags take that type's defaults.
            PrroFiscalXmlSchemaValidationResult schema = _schemaValidator.Validate(artifact.XmlBytes) ?? new PrroFiscalXmlSchemaValidationResult
            {
                Message = "Schema validator returned no result."
            };
            report.SchemaConfigured = schema.IsConfigured;
            report.SchemaTrusted = schema.IsTrustedSourceVerified;
            report.SchemaValid = schema.IsValid;
            report.SchemaId = schema.SchemaId;
            report.SchemaPath = schema.SchemaPath;
            report.SchemaSha256 = schema.SchemaSha256;
            if (schema.Errors != null)
            {
                report.Errors.AddRange(schema.Errors);
            }
            // These conditions are nested, so at most one of the three schema errors is added:
            // unconfigured, else untrusted, else invalid.
            if (!schema.IsConfigured)
            {
                report.Errors.Add("Official/pinned XSD validator is not configured.");
            }
            if (schema.IsConfigured && !schema.IsTrustedSourceVerified)
            {
                report.Errors.Add("XSD source/hash is not trusted.");
            }
            if (schema.IsConfigured && schema.IsTrustedSourceVerified && !schema.IsValid)
            {
                report.Errors.Add("XML failed XSD validation.");
            }
            if (!report.DocumentShapeComplete)
            {
                report.Errors.Add("Artifact is HEAD-only development shape and cannot be signed/sent.");
            }

            // The final clause also blocks errors that have no matching flag, such as errors the
            // schema validator returns alongside IsValid true.
            report.ReadyForSigning = report.ExactByteHashVerified
                && report.SecureXmlParsed
                && report.CoreIdentityVerified
                && report.DocumentShapeComplete
                && report.SchemaConfigured
                && report.SchemaTrusted
                && report.SchemaValid
                && report.Errors.Count == 0;
            report.Message = report.ReadyForSigning
                ? "LOCAL XML VALIDATION PASS. Artifact is eligible for a later local KEP-signing stage; no network call occurred."
                : "LOCAL XML VALIDATION BLOCKED. Artifact is not eligible for signing/sending.";
            return report;
        }

        private static void ValidateCoreIdentity(
            XmlDocument document,
            PrroFiscalXmlCoreArtifact artifact,
            PrroFiscalXmlValidationReport report)
        {
            // A CHECK root that sits in any namespace is rejected just like a root with a
            // different name. Each failure below throws, and Validate records the message.
            XmlElement root = document.DocumentElement;
            if (root == null ||
                !string.Equals(root.LocalName, "CHECK", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(root.NamespaceURI))
            {
                throw new InvalidOperationException("Root must be no-namespace CHECK.");
            }

            // Only direct, no-namespace children are looked at, so a CHECKHEAD nested deeper, or
            // one in a namespace, counts as missing.
            XmlElement head = RequireSingleDirectChild(root, "CHECKHEAD");
            int docType = ParseInt(RequireSingleDirectText(head, "DOCTYPE"), "DOCTYPE");
            int orderNum = ParseInt(RequireSingleDirectText(head, "ORDERNUM"), "ORDERNUM");
            string cashRegister = RequireSingleDirectText(head, "CASHREGISTERNUM");
            Guid uid;
            // Comparing Guid values rather than strings lets "{...}" braces or upper-case hex in
            // the XML still match the metadata.
            if (!Guid.TryParse(RequireSingleDirectText(head, "UID"), out uid))
            {
                throw new InvalidOperationException("UID is not a valid GUID.");
            }

            if (docType != artifact.DocumentTypeCode)
            {
                throw new InvalidOperationException("DOCTYPE does not match artifact metadata.");
            }
            if (orderNum != artifact.LocalNumber)
            {
                throw new InvalidOperationException("ORDERNUM does not match artifact metadata.");
            }
            if (!string.Equals(cashRegister, artifact.FiscalNumber, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CASHREGISTERNUM does not match artifact metadata.");
            }
            Guid expectedUid;
            // A DocumentUid in the metadata that does not parse is reported as the same mismatch
            // as a different GUID.
            if (!Guid.TryParse(artifact.DocumentUid, out expectedUid) || uid != expectedUid)
            {
                throw new InvalidOperationException("UID does not match artifact metadata.");
            }
            // The flag is set only after all four comparisons pass; any throw above leaves it
            // false.
            report.CoreIdentityVerified = true;
        }

        private static XmlElement RequireSingleDirectChild(XmlElement parent, string name)
        {
            XmlElement found = null;
            // Matching siblings are counted across the whole child list, so a second match throws
            // "Duplicate" even when the first one was valid.
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null ||
                    !string.Equals(element.LocalName, name, StringComparison.Ordinal) ||
                    !string.IsNullOrEmpty(element.NamespaceURI))
                {
                    continue;
                }
                if (found != null)
                {
                    throw new InvalidOperationException("Duplicate " + name + ".");
                }
                found = element;
            }
            if (found == null)
            {
                throw new InvalidOperationException("Missing " + name + ".");
            }
            return found;
        }

        private static string RequireSingleDirectText(XmlElement parent, string name)
        {
            // InnerText joins the text of all descendants, then surrounding whitespace is trimmed,
            // so " 42 " becomes "42".
            string value = (RequireSingleDirectChild(parent, name).InnerText ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                throw new InvalidOperationException(name + " is empty.");
            }
            return value;
        }

        private static int ParseInt(string value, string name)
        {
            int parsed;
            // NumberStyles.None accepts only plain digits. "42" parses, while "-1", "+1" and
            // "1,000" are rejected, as are values above int.MaxValue.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
            {
                throw new InvalidOperationException(name + " is not int32.");
            }
            return parsed;
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(bytes);
                // The digest buffer is passed to Zero in the finally block, after the hex string
                // is built, so the call happens even if formatting throws.
                try
                {
                    StringBuilder builder = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++)
                    {
                        builder.Append(hash[i].ToString("x2"));
                    }
                    return builder.ToString();
                }
                finally
                {
                    PrroTestCheckRequestMaterial.Zero(hash);
                }
            }
        }

        /// <summary>
        /// Only the error and message are set here. The readiness flag is left untouched, and the
        /// report is returned without the later checks.
        /// </summary>
        private static PrroFiscalXmlValidationReport Fail(PrroFiscalXmlValidationReport report, string error)
        {
            report.Errors.Add(error);
            report.Message = "LOCAL XML VALIDATION BLOCKED. Artifact is not eligible for signing/sending.";
            return report;
        }
    }
}
