/*
 * Inspects already-verified lastChk XML for evidence of which cash register produced it and which
 * previous document it chains to. PrroSecureXmlGuard loads the bytes with size limits and DTDs
 * prohibited. The profile-less calls only confirm well-formedness and never report identity or
 * chain proof. The profile-aware overload resolves the profile's expected fiscal number, requires
 * a no-namespace CHECK root with exactly one CHECKHEAD, and reads ORDERNUM, CASHREGISTERNUM and
 * the optional PREVDOCHASH as single direct children. Structural faults throw
 * InvalidOperationException, while a register or hash mismatch is returned in the result's flags
 * and message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Result of one inspection. ChainProofVerified is set only together with
    /// DocumentIdentityVerified, and ObservedPreviousXmlSha256 is null unless a well-formed hash
    /// was present.
    /// </summary>
    public sealed class PrroLastChkXmlEvidence
    {
        public int? LocalNumber { get; set; }
        public bool DocumentIdentityVerified { get; set; }
        public string? ObservedFiscalNumber { get; set; }
        public string? ObservedPreviousXmlSha256 { get; set; }
        public string? DocumentType { get; set; }
        public string? FiscalDocumentNumber { get; set; }
        public string? DocumentUid { get; set; }
        public bool ChainProofVerified { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Fail-closed inspector for callers without a profile identity.</summary>
    public sealed class FailClosedPrroLastChkXmlEvidenceInspector : IPrroLastChkXmlEvidenceInspector
    {
        /// <summary>
        /// Malformed or oversized input throws from the guard. Otherwise both proof flags are
        /// always false.
        /// </summary>
        public PrroLastChkXmlEvidence InspectVerifiedXml(byte[] xmlBytes, string expectedPreviousXmlSha256)
        {
            PrroSecureXmlGuard.ValidateWellFormed(xmlBytes);
            return new PrroLastChkXmlEvidence { DocumentIdentityVerified = false, ChainProofVerified = false, Message = "Verified XML parsed, but fail-closed inspector does not map SZZD fields." };
        }
    }

    public sealed class DpsSzzdPrroLastChkXmlEvidenceInspector : IPrroProfileAwareLastChkXmlEvidenceInspector
    {
        private readonly IPrroFiscalNumberResolver _resolver;

        public DpsSzzdPrroLastChkXmlEvidenceInspector(IPrroFiscalNumberResolver resolver)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        /// <summary>Profile-less convenience call deliberately cannot claim identity or chain proof.</summary>
        public PrroLastChkXmlEvidence InspectVerifiedXml(byte[] xmlBytes, string expectedPreviousXmlSha256)
        {
            // Without a profile id there is no expected register number, so this overload reports
            // no proof even for valid XML.
            PrroSecureXmlGuard.ValidateWellFormed(xmlBytes);
            return new PrroLastChkXmlEvidence
            {
                DocumentIdentityVerified = false,
                ChainProofVerified = false,
                Message = "SZZD XML parsed without fiscalProfileId; identity and chain remain fail-closed."
            };
        }

        /// <summary>
        /// DPS-owned lastChk evidence: CHECK/CHECKHEAD/ORDERNUM + CASHREGISTERNUM + optional PREVDOCHASH.
        /// No SOAP/SDK call is made.
        /// </summary>
        public PrroLastChkXmlEvidence InspectVerifiedXml(long fiscalProfileId, byte[] xmlBytes, string expectedPreviousXmlSha256)
        {
            // Arguments are checked before the resolver is called, so bad input never triggers a
            // lookup.
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));
            if (!PrroTransportHandoffPolicy.IsSha256(expectedPreviousXmlSha256))
                throw new ArgumentException("Expected previous XML SHA-256 is invalid.", nameof(expectedPreviousXmlSha256));

            // The resolved number goes through the same fiscal-number validation used by the
            // diagnostics, so a profile with an invalid stored number throws here instead of being
            // compared.
            string expectedFiscalNumber = DatabasePrroFiscalNumberResolver.ValidateFiscalNumber(
                _resolver.ResolveOperationalNativeFiscalNumber(fiscalProfileId), fiscalProfileId);
            XmlDocument document = PrroSecureXmlGuard.LoadDocument(xmlBytes);
            XmlElement? root = document.DocumentElement;
            // The root name must match exactly, with ordinal case and no namespace. "check" or a
            // namespaced CHECK is rejected.
            if (root == null || !string.Equals(root.LocalName, "CHECK", StringComparison.Ordinal) || !string.IsNullOrEmpty(root.NamespaceURI))
                throw new InvalidOperationException("Verified lastChk XML root must be the no-namespace CHECK element.");

            XmlElement head = RequireSingleDirectChild(root, "CHECKHEAD");
            string localText = RequireSingleDirectText(head, "ORDERNUM", 20);
            // Example: "0005" parses to 5, while "0", "-5" and "12a" all fail.
            if (!TryParsePositiveInt32(localText, out int localNumber)) throw new InvalidOperationException("CHECKHEAD/ORDERNUM is not a valid positive int32 local number.");

            string observedFiscalNumber = RequireSingleDirectText(head, "CASHREGISTERNUM", 32);
            if (!IsDigits(observedFiscalNumber)) throw new InvalidOperationException("CHECKHEAD/CASHREGISTERNUM must contain digits only.");
            // This is an exact string comparison, so "0123" and "123" count as different
            // registers.
            bool profileMatches = string.Equals(expectedFiscalNumber, observedFiscalNumber, StringComparison.Ordinal);

            // A value longer than 64 characters throws rather than being reported as a wrong
            // shape.
            string? observedHashRaw = OptionalSingleDirectText(head, "PREVDOCHASH", 64);
            string expectedHash = NormalizeSha(expectedPreviousXmlSha256);
            string? observedHash = NormalizeSha(observedHashRaw);
            // A whitespace-only PREVDOCHASH counts as absent. The shape check runs on the
            // lowercased value, so an uppercase hex hash still qualifies and can match a lowercase
            // expected hash.
            bool hashPresentAndShape = !string.IsNullOrWhiteSpace(observedHashRaw) && PrroTransportHandoffPolicy.IsSha256(observedHash);
            bool chainMatches = hashPresentAndShape && string.Equals(expectedHash, observedHash, StringComparison.OrdinalIgnoreCase);

            var evidence = new PrroLastChkXmlEvidence
            {
                LocalNumber = localNumber,
                DocumentIdentityVerified = profileMatches,
                ObservedFiscalNumber = observedFiscalNumber,
                ObservedPreviousXmlSha256 = hashPresentAndShape ? observedHash : null,
                DocumentType = OptionalSingleDirectText(head, "DOCTYPE", 32),
                FiscalDocumentNumber = OptionalSingleDirectText(head, "ORDERTAXNUM", 128),
                DocumentUid = OptionalSingleDirectText(head, "UID", 64),
                ChainProofVerified = profileMatches && chainMatches
            };

            var explanation = new StringBuilder();
            explanation.Append("SZZD CHECK/CHECKHEAD parsed; ORDERNUM=").Append(localNumber)
                .Append("; CASHREGISTERNUM=").Append(observedFiscalNumber)
                .Append(profileMatches ? " (profile match)" : " (PROFILE MISMATCH)");
            if (string.IsNullOrWhiteSpace(observedHashRaw)) explanation.Append("; PREVDOCHASH=<absent>; chain proof remains fail-closed");
            else if (!hashPresentAndShape) explanation.Append("; PREVDOCHASH is not 64-hex SHA-256; chain proof remains fail-closed");
            else explanation.Append("; PREVDOCHASH=").Append(chainMatches ? "MATCH" : "MISMATCH");
            if (!string.IsNullOrWhiteSpace(evidence.DocumentType)) explanation.Append("; DOCTYPE=").Append(evidence.DocumentType);
            if (!string.IsNullOrWhiteSpace(evidence.FiscalDocumentNumber)) explanation.Append("; ORDERTAXNUM=").Append(evidence.FiscalDocumentNumber);
            evidence.Message = explanation.ToString();
            return evidence;
        }

        /// <summary>
        /// Only direct element children without a namespace are counted. Same-named elements nested
        /// deeper, or in another namespace, are ignored. Both zero matches and two or more matches
        /// throw.
        /// </summary>
        private static XmlElement RequireSingleDirectChild(XmlElement parent, string name)
        {
            XmlElement? found = null;
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement child && string.Equals(child.LocalName, name, StringComparison.Ordinal) && string.IsNullOrEmpty(child.NamespaceURI))
                {
                    if (found != null) throw new InvalidOperationException("Verified XML contains duplicate direct " + name + " elements.");
                    found = child;
                }
            }
            if (found == null) throw new InvalidOperationException("Verified XML is missing direct " + parent.LocalName + "/" + name + ".");
            return found;
        }

        private static string RequireSingleDirectText(XmlElement parent, string name, int maxLength)
        {
            // An element that is present but empty or whitespace-only is treated the same as a
            // missing one.
            string? value = OptionalSingleDirectText(parent, name, maxLength);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Verified XML is missing direct " + parent.LocalName + "/" + name + " value.");
            return value!;
        }

        private static string? OptionalSingleDirectText(XmlElement parent, string name, int maxLength)
        {
            string? value = null;
            bool found = false;
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement child && string.Equals(child.LocalName, name, StringComparison.Ordinal) && string.IsNullOrEmpty(child.NamespaceURI))
                {
                    if (found) throw new InvalidOperationException("Verified XML contains duplicate direct " + parent.LocalName + "/" + name + " elements.");
                    found = true;
                    // InnerText joins the text of any nested elements. The trimmed result is what
                    // the length limit is checked against.
                    value = (child.InnerText ?? string.Empty).Trim();
                    if (value.Length > maxLength) throw new InvalidOperationException("Verified XML " + parent.LocalName + "/" + name + " exceeds the safety length.");
                }
            }
            return value;
        }

        private static bool TryParsePositiveInt32(string value, out int result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 10 || !IsDigits(value)) return false;
            // At most 10 digits are allowed, and int.MaxValue itself is excluded, so "2147483647"
            // fails and "2147483648" fails in TryParse. NumberStyles.None adds no sign or
            // whitespace handling beyond what IsDigits already rules out.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) && result > 0 && result != int.MaxValue;
        }

        private static bool IsDigits(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Only ASCII 0–9 pass. Digits from other scripts are rejected.
            for (int i = 0; i < value!.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }

        private static string NormalizeSha(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value!.Trim().ToLowerInvariant();
    }

    public static class PrroSecureXmlGuard
    {
        /// <summary>
        /// 1 MiB cap on raw bytes, checked before any parsing.
        /// </summary>
        public const int MaxXmlBytes = 1024 * 1024;

        public static void ValidateWellFormed(byte[]? xmlBytes)
        {
            LoadDocument(xmlBytes);
        }

        public static XmlDocument LoadDocument(byte[]? xmlBytes)
        {
            if (xmlBytes == null || xmlBytes.Length == 0) throw new InvalidOperationException("Verified XML payload is empty.");
            if (xmlBytes.Length > MaxXmlBytes) throw new InvalidOperationException("Verified XML payload exceeds the 1 MiB safety limit.");
            // DTDs make parsing throw, the null resolver stops external resources from being
            // fetched, zero entity characters blocks entity expansion, and decoded text is capped
            // at 2 Mi characters.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                MaxCharactersFromEntities = 0,
                MaxCharactersInDocument = 2L * 1024 * 1024
            };
            try
            {
                using (var ms = new MemoryStream(xmlBytes, false))
                using (var reader = XmlReader.Create(ms, settings))
                {
                    // PreserveWhitespace keeps the text exactly as received. The null resolver on
                    // the document as well as the reader means no external lookups from either.
                    var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    document.Load(reader);
                    return document;
                }
            }
            catch (XmlException ex)
            {
                // XML errors, including a prohibited DTD, are rethrown as
                // InvalidOperationException, so callers handle them like the other structural
                // checks.
                throw new InvalidOperationException("Verified XML payload is not safe well-formed XML.", ex);
            }
        }
    }
}
