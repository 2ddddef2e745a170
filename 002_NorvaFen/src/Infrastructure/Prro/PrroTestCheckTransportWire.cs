using System;
using System.Xml.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// A pure, already-validated TEST command. It contains no private-key
    /// operation, token discovery, HTTP client or credential resolver.
    /// </summary>
    public sealed class PrroTestCheckRequestMaterial : IDisposable
    {
        public byte[] RroFnSign { get; set; }
        public string ProviderId { get; set; }
        public string PublicKeyId { get; set; }
        /// <summary>
        /// Dispose zeroes the signature bytes in place before dropping the reference, so other
        /// holders of the same array also see zeros.
        /// </summary>
        public void Dispose()
        {
            Zero(RroFnSign);
            RroFnSign = null;
        }

        internal static void Zero(byte[] bytes)
        {
            // A null array is ignored, so Dispose can be called more than once.
            if (bytes == null) return;
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Independent, read-only proof of the server LastChk.xml before subsequent
    /// signing. Hash, document identity, signer and parent must all match.
    /// </summary>
    public sealed class PrroTestLastChkInspection
    {
        /// <summary>
        /// Each verification flag is independent; a caller needs all of them set, not just the
        /// signature check, before relying on this inspection.
        /// </summary>
        public bool SignatureVerified { get; set; }
        public int? LocalNumber { get; set; }
        public string XmlSha256 { get; set; }
        /// <summary>Real T/S/OFFLINE/L/FN/previous-XML comparison with our artifact.</summary>
        public bool DocumentIdentityVerified { get; set; }
        public string ObservedFiscalNumber { get; set; }
        public string ObservedPreviousXmlSha256 { get; set; }
        public string DocumentType { get; set; }
        public string FiscalDocumentNumber { get; set; }
        /// <summary>
        /// True only after an external sequence arbiter proves observed FN,
        /// T-code and parent/chain all match the durable same-sequence decision.
        /// </summary>
        public bool ChainProofVerified { get; set; }
        public string SignerPublicKeyId { get; set; }
        public string Message { get; set; }
    }
}
