/*
 * Turns a PrroFiscalXmlCoreHeader into a deterministic CHECK document that contains only
 * CHECKHEAD, hashes the exact bytes with SHA-256 and describes the result in a manifest.
 * BuildHeadOnly clones and validates the header, serializes it, enforces the 128 KiB limit and
 * returns a PrroFiscalXmlCoreArtifact. BuildManifest and BuildManifestText then read that
 * artifact, using only the length of its bytes. The internal helpers for writer settings,
 * CHECKHEAD writing, validation, hashing and hash normalization are also called by the receipt
 * serializer, so head fields are formed the same way in both outputs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using FormatException = System.FormatException;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Source values for CHECKHEAD; ValidateCore fixes their ranges and lengths, and WriteHead
    /// omits blank optional strings.
    /// </summary>
    public sealed class PrroFiscalXmlCoreHeader
    {
        public int DocumentTypeCode { get; set; }
        public int? DocumentSubTypeCode { get; set; }
        public Guid DocumentUid { get; set; }
        public string TaxId { get; set; }
        public string VatNumber { get; set; }
        public string OrganizationName { get; set; }
        public string PointName { get; set; }
        public string PointAddress { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public int LocalNumber { get; set; }
        public int CashDeskNumber { get; set; }
        public string FiscalNumber { get; set; }
        public string ReturnFiscalDocumentNumber { get; set; }
        public string CashierName { get; set; }
        public string Comment { get; set; }
        public string FormatVersion { get; set; }
        public string FiscalDocumentNumber { get; set; }
        public bool Testing { get; set; }
        public bool Offline { get; set; }
        public string PreviousXmlSha256 { get; set; }

        /// <summary>
        /// Member-wise copy; every property is a value type or an immutable string, so the copy
        /// shares nothing mutable with the original.
        /// </summary>
        public PrroFiscalXmlCoreHeader Clone()
        {
            return new PrroFiscalXmlCoreHeader
            {
                DocumentTypeCode = DocumentTypeCode,
                DocumentSubTypeCode = DocumentSubTypeCode,
                DocumentUid = DocumentUid,
                TaxId = TaxId,
                VatNumber = VatNumber,
                OrganizationName = OrganizationName,
                PointName = PointName,
                PointAddress = PointAddress,
                DocumentLocalTime = DocumentLocalTime,
                LocalNumber = LocalNumber,
                CashDeskNumber = CashDeskNumber,
                FiscalNumber = FiscalNumber,
                ReturnFiscalDocumentNumber = ReturnFiscalDocumentNumber,
                CashierName = CashierName,
                Comment = Comment,
                FormatVersion = FormatVersion,
                FiscalDocumentNumber = FiscalDocumentNumber,
                Testing = Testing,
                Offline = Offline,
                PreviousXmlSha256 = PreviousXmlSha256
            };
        }
    }

    /// <summary>
    /// Owns the serialized bytes plus identity fields copied from the header. Dispose passes
    /// XmlBytes to Zero and drops the reference, so XmlBytes is null afterwards and BuildManifest
    /// rejects the artifact.
    /// </summary>
    public sealed class PrroFiscalXmlCoreArtifact : IDisposable
    {
        public byte[] XmlBytes { get; set; }
        public string XmlSha256 { get; set; }
        public string DocumentUid { get; set; }
        public int DocumentTypeCode { get; set; }
        public int LocalNumber { get; set; }
        public string FiscalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public DateTime DocumentLocalTime { get; set; }
        public bool Testing { get; set; }
        public bool Offline { get; set; }

        public void Dispose()
        {
            PrroTestCheckRequestMaterial.Zero(XmlBytes);
            XmlBytes = null;
        }
    }

    /// <summary>
    /// Descriptive copy of an artifact without the bytes: ByteLength stands in for them, and
    /// DocumentLocalTime is already formatted as text.
    /// </summary>
    public sealed class PrroFiscalXmlCoreManifest
    {
        public string FormatId { get; set; }
        public string XmlSha256 { get; set; }
        public int ByteLength { get; set; }
        public string DocumentUid { get; set; }
        public int DocumentTypeCode { get; set; }
        public int LocalNumber { get; set; }
        public string FiscalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string DocumentLocalTime { get; set; }
        public bool Testing { get; set; }
        public bool Offline { get; set; }
        public string SafetyMessage { get; set; }
    }

    /// <summary>
    /// Deterministic fiscal CHECK serializer.
    ///
    /// This serializer:
    /// 1. emits only fiscal CHECKHEAD fields;
    /// 2. writes UTF-8 without BOM;
    /// 3. computes SHA-256 over the exact emitted bytes for KEP/session manifests.
    /// </summary>
    public sealed class PrroFiscalXmlCoreSerializer
    {
        /// <summary>v0.36 deterministic local core XML format id.</summary>
        public const string FormatId = "SZZD-CHECK-CORE-v0.36";

        /// <summary>
        /// Hard safety limit for the SZZD CHECK-CORE v0.36 artifact.
        /// </summary>
        public const int MaxCoreXmlBytes = 128 * 1024;

        /// <summary>
        /// v0.36 deterministic CHECK-CORE builder. No sale lines.
        /// </summary>
        public PrroFiscalXmlCoreArtifact BuildHeadOnly(PrroFiscalXmlCoreHeader input)
        {
            // The header is null-checked here, then cloned, so validation and serialization both
            // see one snapshot that later changes to input cannot reach.
            if (input == null) throw new ArgumentNullException(nameof(input));
            PrroFiscalXmlCoreHeader header = input.Clone();
            ValidateCore(header);

            byte[] bytes = null;
            try
            {
                // Serialize goes through WriteHead, which validates the header a second time.
                bytes = Serialize(header);
                // The limit is 131072 bytes; zero length is also rejected, before any hash is
                // computed.
                if (bytes.Length == 0 || bytes.Length > MaxCoreXmlBytes)
                    throw new InvalidOperationException("Core CHECK XML is outside the v0.36 byte-size safety range.");

                return new PrroFiscalXmlCoreArtifact
                {
                    XmlBytes = bytes,
                    XmlSha256 = Sha256Hex(bytes),
                    DocumentUid = CanonicalGuid(header.DocumentUid),
                    DocumentTypeCode = header.DocumentTypeCode,
                    LocalNumber = header.LocalNumber,
                    FiscalNumber = header.FiscalNumber.Trim(),
                    PreviousXmlSha256 = NormalizeSha(header.PreviousXmlSha256),
                    DocumentLocalTime = header.DocumentLocalTime,
                    Testing = header.Testing,
                    Offline = header.Offline
                };
            }
            catch
            {
                // Any failure after serialization hands the buffer to Zero and rethrows, so
                // callers never receive a partial artifact.
                if (bytes != null) PrroTestCheckRequestMaterial.Zero(bytes);
                throw;
            }
        }

        public PrroFiscalXmlCoreManifest BuildManifest(PrroFiscalXmlCoreArtifact artifact)
        {
            if (artifact == null) throw new ArgumentNullException(nameof(artifact));
            // A disposed artifact has null XmlBytes and fails here.
            if (artifact.XmlBytes == null || artifact.XmlBytes.Length == 0)
                throw new InvalidOperationException("XML artifact has no bytes.");
            // Only the form of the hash string is checked; it is not recomputed against XmlBytes.
            if (!PrroTransportHandoffPolicy.IsSha256(artifact.XmlSha256))
                throw new InvalidOperationException("XML artifact SHA-256 is invalid.");

            // DocumentLocalTime becomes year-month-day, a literal T, then 24-hour hours, minutes
            // and seconds, with no fraction or offset, using the invariant culture.
            return new PrroFiscalXmlCoreManifest
            {
                FormatId = FormatId,
                XmlSha256 = artifact.XmlSha256,
                ByteLength = artifact.XmlBytes.Length,
                DocumentUid = artifact.DocumentUid,
                DocumentTypeCode = artifact.DocumentTypeCode,
                LocalNumber = artifact.LocalNumber,
                FiscalNumber = artifact.FiscalNumber,
                PreviousXmlSha256 = artifact.PreviousXmlSha256,
                DocumentLocalTime = artifact.DocumentLocalTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                Testing = artifact.Testing,
                Offline = artifact.Offline,
                SafetyMessage = "HEAD-ONLY deterministic artifact. Not KEP-signed and not authorized for DPS send."
            };
        }

        /// <summary>
        /// Renders the manifest as key=value lines in a fixed order, each ending in LF; for
        /// example, a testing artifact yields the line testing=1. Exceptions from BuildManifest
        /// propagate unchanged.
        /// </summary>
        public string BuildManifestText(PrroFiscalXmlCoreArtifact artifact)
        {
            PrroFiscalXmlCoreManifest manifest = BuildManifest(artifact);
            StringBuilder sb = new StringBuilder();
            Add(sb, "format", manifest.FormatId);
            Add(sb, "xmlSha256", manifest.XmlSha256);
            Add(sb, "byteLength", manifest.ByteLength.ToString(CultureInfo.InvariantCulture));
            Add(sb, "uid", manifest.DocumentUid);
            Add(sb, "documentType", manifest.DocumentTypeCode.ToString(CultureInfo.InvariantCulture));
            Add(sb, "localNumber", manifest.LocalNumber.ToString(CultureInfo.InvariantCulture));
            Add(sb, "fiscalNumber", manifest.FiscalNumber);
            Add(sb, "previousXmlSha256", manifest.PreviousXmlSha256);
            Add(sb, "documentLocalTime", manifest.DocumentLocalTime);
            Add(sb, "testing", manifest.Testing ? "1" : "0");
            Add(sb, "offline", manifest.Offline ? "1" : "0");
            Add(sb, "safety", manifest.SafetyMessage);
            return sb.ToString();
        }

        private static byte[] Serialize(PrroFiscalXmlCoreHeader h)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, CreateDeterministicWriterSettings()))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("CHECK");
                    WriteHead(writer, h);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// UTF-8 without a byte-order mark; the second argument makes encoding throw on invalid
        /// characters instead of substituting them, so the hash never covers silently altered text.
        /// </summary>
        internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false, true);

        /// <summary>Creates deterministic settings without a Dispose side effect.</summary>
        internal static XmlWriterSettings CreateDeterministicWriterSettings()
        {
            // With no indentation and no newline translation, the bytes depend only on the written
            // values. CheckCharacters makes the writer throw on characters XML cannot hold.
            // CloseOutput false leaves the underlying stream open after the writer is disposed.
            return new XmlWriterSettings
            {
                Encoding = Utf8NoBom,
                OmitXmlDeclaration = false,
                Indent = false,
                NewLineHandling = NewLineHandling.None,
                CloseOutput = false,
                CheckCharacters = true
            };
        }

        /// <summary>
        /// Writes CHECKHEAD in a fixed element order, which the hash depends on. Required elements
        /// are always written, Optional ones vanish when blank, and DOCSUBTYPE appears only when it
        /// has a value.
        /// </summary>
        internal static void WriteHead(XmlWriter writer, PrroFiscalXmlCoreHeader h)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            if (h == null) throw new ArgumentNullException(nameof(h));
            ValidateCore(h);
            writer.WriteStartElement("CHECKHEAD");
            Element(writer, "DOCTYPE", h.DocumentTypeCode.ToString(CultureInfo.InvariantCulture));
            if (h.DocumentSubTypeCode.HasValue)
                Element(writer, "DOCSUBTYPE", h.DocumentSubTypeCode.Value.ToString(CultureInfo.InvariantCulture));
            // UID is the GUID as upper-case hex in hyphenated 8-4-4-4-12 groups.
            Element(writer, "UID", CanonicalGuid(h.DocumentUid));
            Optional(writer, "TIN", h.TaxId);
            Optional(writer, "IPN", h.VatNumber);
            Optional(writer, "ORGNM", h.OrganizationName);
            Optional(writer, "POINTNM", h.PointName);
            Optional(writer, "POINTADDR", h.PointAddress);
            // Date and time are split: ORDERDATE is day, month and four-digit year with no
            // separators, and ORDERTIME is 24-hour hours, minutes and seconds, with fractions of a
            // second dropped.
            Element(writer, "ORDERDATE", h.DocumentLocalTime.ToString("ddMMyyyy", CultureInfo.InvariantCulture));
            Element(writer, "ORDERTIME", h.DocumentLocalTime.ToString("HHmmss", CultureInfo.InvariantCulture));
            Element(writer, "ORDERNUM", h.LocalNumber.ToString(CultureInfo.InvariantCulture));
            Element(writer, "CASHDESKNUM", h.CashDeskNumber.ToString(CultureInfo.InvariantCulture));
            // Trimmed here and in the artifact, so both carry the same digits that RequireDigits
            // checked.
            Element(writer, "CASHREGISTERNUM", h.FiscalNumber.Trim());
            Optional(writer, "ORDERRETNUM", h.ReturnFiscalDocumentNumber);
            Optional(writer, "CASHIER", h.CashierName);
            Optional(writer, "COMMENT", h.Comment);
            Element(writer, "VER", h.FormatVersion);
            Optional(writer, "ORDERTAXNUM", h.FiscalDocumentNumber);
            Element(writer, "TESTING", h.Testing ? "1" : "0");
            Element(writer, "OFFLINE", h.Offline ? "1" : "0");
            // Written trimmed and lower-cased, or omitted when blank, matching the artifact's
            // PreviousXmlSha256.
            Optional(writer, "PREVDOCHASH", NormalizeSha(h.PreviousXmlSha256));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Throws InvalidOperationException on the first broken rule, checked in the order below;
        /// string length limits apply to the trimmed value.
        /// </summary>
        internal static void ValidateCore(PrroFiscalXmlCoreHeader h)
        {
            if (h.DocumentTypeCode < 0 || h.DocumentTypeCode > 9999) throw new InvalidOperationException("DOCTYPE is outside the v0.36 safety range.");
            if (h.DocumentSubTypeCode.HasValue && (h.DocumentSubTypeCode.Value < 0 || h.DocumentSubTypeCode.Value > 9999)) throw new InvalidOperationException("DOCSUBTYPE is outside the v0.36 safety range.");
            if (h.DocumentUid == Guid.Empty) throw new InvalidOperationException("UID must be supplied by the durable document-preparation layer.");
            // A default DateTime gets its own message before the 2020..2100 year check.
            if (h.DocumentLocalTime == default(DateTime)) throw new InvalidOperationException("Document local time must be supplied.");
            if (h.DocumentLocalTime.Year < 2020 || h.DocumentLocalTime.Year > 2100) throw new InvalidOperationException("Document local time is outside the v0.36 safety range.");
            // Accepts 0 through 2147483646; int.MaxValue is refused with a message reserving it.
            if (h.LocalNumber < 0 || h.LocalNumber == int.MaxValue) throw new InvalidOperationException("Local number must be 0..2147483646. int.MaxValue is reserved for connectivity diagnostics.");
            if (h.CashDeskNumber <= 0) throw new InvalidOperationException("CASHDESKNUM must be positive.");
            // CASHREGISTERNUM must be 1 to 32 ASCII digits after trimming. TIN and IPN are
            // optional, but when given must be at most 20 digits.
            RequireDigits(h.FiscalNumber, "CASHREGISTERNUM", 32);
            OptionalDigits(h.TaxId, "TIN", 20);
            OptionalDigits(h.VatNumber, "IPN", 20);
            RequireText(h.FormatVersion, "VER", 16);
            OptionalText(h.OrganizationName, "ORGNM", 256);
            OptionalText(h.PointName, "POINTNM", 256);
            OptionalText(h.PointAddress, "POINTADDR", 512);
            OptionalText(h.ReturnFiscalDocumentNumber, "ORDERRETNUM", 128);
            OptionalText(h.CashierName, "CASHIER", 256);
            OptionalText(h.Comment, "COMMENT", 512);
            OptionalText(h.FiscalDocumentNumber, "ORDERTAXNUM", 128);
            // Blank means no previous document; otherwise the trimmed, lower-cased value must pass
            // IsSha256.
            if (!string.IsNullOrWhiteSpace(h.PreviousXmlSha256) && !PrroTransportHandoffPolicy.IsSha256(NormalizeSha(h.PreviousXmlSha256)))
                throw new InvalidOperationException("PREVDOCHASH must be a 64-hex SHA-256 when present.");
        }

        private static void Element(XmlWriter writer, string name, string value) { writer.WriteElementString(name, value ?? string.Empty); }
        private static void Optional(XmlWriter writer, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            writer.WriteElementString(name, value.Trim());
        }

        private static string CanonicalGuid(Guid value) { return value.ToString("D").ToUpperInvariant(); }
        /// <summary>
        /// Blank becomes null, so absence has a single representation; any other value is trimmed
        /// and lower-cased.
        /// </summary>
        internal static string NormalizeSha(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant(); }

        /// <summary>
        /// Returns 64 lower-case hex characters, two per hash byte; the hash array is handed to
        /// Zero in finally, whether or not formatting succeeds.
        /// </summary>
        internal static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                try
                {
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
                finally { PrroTestCheckRequestMaterial.Zero(hash); }
            }
        }

        /// <summary>
        /// RequireText first enforces presence, length and control characters. Then every character
        /// of the trimmed value must be '0' to '9', so " 123 " passes and "12-3" fails.
        /// </summary>
        private static void RequireDigits(string value, string name, int maxLength)
        {
            RequireText(value, name, maxLength);
            if (!IsDigits(value.Trim())) throw new InvalidOperationException(name + " must contain digits only.");
        }

        private static void OptionalDigits(string value, string name, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            RequireDigits(value, name, maxLength);
        }

        private static void RequireText(string value, string name, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is required.");
            OptionalText(value, name, maxLength);
        }

        /// <summary>
        /// Length counts UTF-16 chars of the trimmed value. Tab, CR and LF are the only control
        /// characters allowed, so a NUL inside a comment throws.
        /// </summary>
        private static void OptionalText(string value, string name, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            string v = value.Trim();
            if (v.Length > maxLength) throw new InvalidOperationException(name + " exceeds the v0.36 safety length.");
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (char.IsControl(c) && c != '\t' && c != '\r' && c != '\n') throw new InvalidOperationException(name + " contains a prohibited control character.");
            }
        }

        /// <summary>
        /// Compares against the ASCII range '0' to '9' only, so digits from other scripts are
        /// rejected.
        /// </summary>
        private static bool IsDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            for (int i = 0; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so a value cannot spill onto another line; null becomes
        /// an empty value.
        /// </summary>
        private static void Add(StringBuilder b, string key, string value)
        {
            b.Append(key).Append('=').Append((value ?? string.Empty).Replace("\r", " ").Replace("\n", " ")).Append('\n');
        }
    }
}
