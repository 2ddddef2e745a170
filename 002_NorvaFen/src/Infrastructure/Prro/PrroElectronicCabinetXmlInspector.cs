/*
 * Parses service XML bytes with external resolution off, and copies DAT attributes, the command
 * type, TS and MAC into an info object along with the SHA-256 of the input bytes. A missing DAT
 * throws; any other missing part becomes null or an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroElectronicCabinetXmlInspector
    {
        public static PrroElectronicCabinetDocumentInfo Inspect(byte[] xmlBytes)
        {
            if (xmlBytes == null || xmlBytes.Length == 0) throw new ArgumentException("XML is empty.", "xmlBytes");
            // XmlResolver is null, so the document cannot pull in external resources while
            // loading.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (MemoryStream stream = new MemoryStream(xmlBytes, false))
            {
                document.Load(stream);
            }
            XmlElement dat = document.SelectSingleNode("/RQ/DAT") as XmlElement;
            XmlElement command = document.SelectSingleNode("/RQ/DAT/C") as XmlElement;
            XmlNode tsNode = document.SelectSingleNode("/RQ/DAT/TS");
            XmlNode macNode = document.SelectSingleNode("/RQ/MAC");
            if (dat == null) throw new InvalidOperationException("Electronic Cabinet XML has no /RQ/DAT.");
            PrroElectronicCabinetDocumentInfo info = new PrroElectronicCabinetDocumentInfo();
            long dataId;
            int documentType;
            // A missing or non-numeric DI gives null, not an exception. Missing FN, TN and ZN
            // attributes read as empty strings.
            info.DataId = long.TryParse(dat.GetAttribute("DI"), NumberStyles.Integer, CultureInfo.InvariantCulture, out dataId) ? (long?)dataId : null;
            info.FiscalNumber = dat.GetAttribute("FN");
            info.TaxNumber = dat.GetAttribute("TN");
            info.LocalCashRegisterNumber = dat.GetAttribute("ZN");
            // A missing C element or a non-integer T gives a null DocumentType.
            info.DocumentType = command != null && int.TryParse(command.GetAttribute("T"), NumberStyles.Integer, CultureInfo.InvariantCulture, out documentType) ? (int?)documentType : null;
            info.Timestamp = tsNode == null ? string.Empty : tsNode.InnerText;
            info.PreviousHash = macNode == null ? string.Empty : macNode.InnerText;
            // Hashes the exact input bytes, not a re-serialized document.
            info.XmlSha256 = PrroHashing.Sha256Hex(xmlBytes);
            return info;
        }
    }
}
