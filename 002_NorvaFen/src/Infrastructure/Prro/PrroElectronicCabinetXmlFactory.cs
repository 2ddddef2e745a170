/*
 * Builds unsigned service XML documents, type 108 (open shift) and type 111 (ping), as
 * windows-1251 bytes for a fixed cabinet identity. Each builder reads the clock once, so the XML
 * TS element and DateTimeValue describe the same instant. The open-shift document puts the last
 * check hash in MAC, and the SHA-256 of its own bytes becomes the next chain hash. The ping
 * document leaves MAC empty and passes the existing chain hash through unchanged. BuildServiceXml
 * produces the bytes for both.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroElectronicCabinetXmlFactory : IPrroServiceDocumentFactory
    {
        /// <summary>
        /// Names code page 1251, which the constructor loads.
        /// </summary>
        public const string EncodingName = "windows-1251";
        private readonly PrroElectronicCabinetIdentity _identity;
        private readonly IPrroClock _clock;
        private readonly Encoding _encoding;

        /// <summary>
        /// Identity is validated once here, so the builders assume it is complete. The clock
        /// defaults to the system clock.
        /// </summary>
        public PrroElectronicCabinetXmlFactory(PrroElectronicCabinetIdentity identity, IPrroClock clock = null)
        {
            _identity = identity ?? throw new ArgumentNullException("identity");
            _identity.Validate();
            _clock = clock ?? new SystemPrroClock();
            // Built with exception fallbacks, not replacement characters, for both encoding and
            // decoding.
            _encoding = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }

        /// <summary>
        /// Reports configured unconditionally; the factory has no runtime dependency to check.
        /// </summary>
        public bool IsConfigured { get { return true; } }

        /// <summary>
        /// Local number 0 and check type 3 match what the send gate accepts for type 108. A null
        /// last hash becomes an empty previous hash and an empty MAC.
        /// </summary>
        public Task<PrroPreparedFiscalDocument> BuildOpenShiftAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, string signerPublicKeyId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (runtimeState == null) throw new ArgumentNullException("runtimeState");
            DateTimeOffset now = _clock.Now;
            // A single clock read feeds both the XML timestamp and the encoded DateTimeValue.
            byte[] xml = BuildServiceXml(fiscalNumber, 108, now, runtimeState.LastCheckHash);
            return Task.FromResult(new PrroPreparedFiscalDocument
            {
                XmlBytes = xml,
                XmlEncodingName = EncodingName,
                LocalNumber = 0,
                DateTimeValue = PrroDpsDateTimeCodec.Encode(now),
                CheckType = 3,
                ServiceDocumentType = 108,
                PreviousCheckHash = runtimeState.LastCheckHash ?? string.Empty,
                ChainHashForNextDocument = PrroHashing.Sha256Hex(xml),
                RequireTimeStamp = true
            });
        }

        /// <summary>
        /// The ping takes local number int.MaxValue and check type 3. It carries no previous hash,
        /// and ChainHashForNextDocument keeps the runtime's last hash, so a ping does not advance
        /// the chain.
        /// </summary>
        public Task<PrroPreparedFiscalDocument> BuildPingAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (runtimeState == null) throw new ArgumentNullException("runtimeState");
            DateTimeOffset now = _clock.Now;
            byte[] xml = BuildServiceXml(fiscalNumber, 111, now, string.Empty);
            return Task.FromResult(new PrroPreparedFiscalDocument
            {
                XmlBytes = xml,
                XmlEncodingName = EncodingName,
                LocalNumber = int.MaxValue,
                DateTimeValue = PrroDpsDateTimeCodec.Encode(now),
                CheckType = 3,
                ServiceDocumentType = 111,
                PreviousCheckHash = string.Empty,
                ChainHashForNextDocument = runtimeState.LastCheckHash ?? string.Empty,
                RequireTimeStamp = true
            });
        }

        /// <summary>
        /// Writes RQ(V=1) &gt; DAT(TN, FN, DI, optional DT, V, ZN) &gt; C(T) and TS, followed by
        /// MAC as a sibling of DAT. Tax number, fiscal number and format version are trimmed; ZN is
        /// written as stored.
        /// </summary>
        internal byte[] BuildServiceXml(string fiscalNumber, int serviceType, DateTimeOffset time, string mac)
        {
            if (string.IsNullOrWhiteSpace(fiscalNumber)) throw new ArgumentException("Fiscal number is required.", "fiscalNumber");
            // Any service type other than 108 or 111 throws before anything is written.
            if (serviceType != 108 && serviceType != 111)
                throw new InvalidOperationException("v0.4 service XML factory supports only T=108 and T=111.");
            using (MemoryStream stream = new MemoryStream())
            {
                // No indentation and no newline rewriting, so the same inputs and time give the
                // same bytes and therefore the same hash.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = _encoding,
                    Indent = false,
                    OmitXmlDeclaration = false,
                    NewLineHandling = NewLineHandling.None
                };
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RQ");
                    writer.WriteAttributeString("V", "1");
                    writer.WriteStartElement("DAT");
                    writer.WriteAttributeString("TN", _identity.TaxNumber.Trim());
                    writer.WriteAttributeString("FN", fiscalNumber.Trim());
                    writer.WriteAttributeString("DI", _identity.DataId.ToString(CultureInfo.InvariantCulture));
                    if (_identity.DataType.HasValue)
                        writer.WriteAttributeString("DT", _identity.DataType.Value.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("V", _identity.FormatVersion.Trim());
                    writer.WriteAttributeString("ZN", _identity.LocalCashRegisterNumber);
                    writer.WriteStartElement("C");
                    writer.WriteAttributeString("T", serviceType.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteElementString("TS", PrroDpsDateTimeCodec.Format(time));
                    writer.WriteEndElement();
                    writer.WriteStartElement("MAC");
                    // A null or empty mac still writes an empty MAC element.
                    if (!string.IsNullOrEmpty(mac)) writer.WriteString(mac);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                // Read only after the inner using has disposed the writer, which flushes its
                // buffered output into the stream.
                return stream.ToArray();
            }
        }
    }
}
