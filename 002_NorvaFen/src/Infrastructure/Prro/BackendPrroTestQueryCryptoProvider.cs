/*
 * Wraps a KEP signing and verification backend as the crypto provider for the TEST lastChk query.
 * CreateCheckRequestMaterialAsync asks the backend to sign the fiscal number and copies the signed
 * bytes out of a disposable blob. VerifyAndInspectLastChkAsync checks a returned data_sign with
 * the backend, hashes the extracted content and passes it to an XML evidence inspector. The two
 * blob classes carry backend results and hand their byte buffers to
 * PrroTestCheckRequestMaterial.Zero when disposed, so callers copy anything they keep before the
 * using block ends. A failed signature comes back as an inspection with SignatureVerified false,
 * while bad arguments throw.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Holds opaque SignedContent(version=PROTOCOL) bytes long enough to transport them to CheckRequest.rro_fn_sign.
    /// It is not an XmlDSig writer and must be disposed after the protobuf has been serialized or sent.
    /// </summary>
    public sealed class PrroKepSignedBlob : IDisposable
    {
        public byte[] SignedBytes { get; set; }
        public string PublicKeyId { get; set; }
        public string AlgorithmDisplay { get; set; }

        /// <summary>
        /// Passes the buffer to PrroTestCheckRequestMaterial.Zero, then drops the reference so
        /// later reads of SignedBytes see null.
        /// </summary>
        public void Dispose()
        {
            PrroTestCheckRequestMaterial.Zero(SignedBytes);
            SignedBytes = null;
        }
    }

    /// <summary>
    /// Carries one backend verification result. ContentBytes is the content extracted from
    /// data_sign, which the provider hashes and inspects. Only a true SignatureVerified with
    /// non-empty content lets inspection go ahead.
    /// </summary>
    public sealed class PrroKepVerifiedBlob : IDisposable
    {
        public bool SignatureVerified { get; set; }
        public byte[] ContentBytes { get; set; }
        public string PublicKeyId { get; set; }
        public string AlgorithmDisplay { get; set; }
        public string Message { get; set; }

        public void Dispose()
        {
            // Any array taken from ContentBytes before disposal is the same array that Zero
            // receives here.
            PrroTestCheckRequestMaterial.Zero(ContentBytes);
            ContentBytes = null;
        }
    }

    /// <summary>
    /// Stateless apart from the two injected collaborators, which the constructor requires to be
    /// non-null.
    /// </summary>
    public sealed class BackendPrroTestQueryCryptoProvider : IPrroTestQueryCryptoProvider
    {
        private readonly IPrroKepQueryBackend _backend;
        private readonly IPrroLastChkXmlEvidenceInspector _xmlInspector;

        public BackendPrroTestQueryCryptoProvider(IPrroKepQueryBackend backend, IPrroLastChkXmlEvidenceInspector xmlInspector)
        {
            _backend = backend ?? throw new ArgumentNullException("backend");
            _xmlInspector = xmlInspector ?? throw new ArgumentNullException("xmlInspector");
        }

        public bool IsConfigured { get { return _backend.IsConfigured; } }
        /// <summary>
        /// A backend with a null BackendId still yields an identifier, "KEP-BACKEND/UNKNOWN".
        /// </summary>
        public string ProviderId { get { return "KEP-BACKEND/" + (_backend.BackendId ?? "UNKNOWN"); } }
        public string ConfigurationMessage { get { return _backend.ConfigurationMessage; } }

        public async Task<PrroTestCheckRequestMaterial> CreateCheckRequestMaterialAsync(long fiscalProfileId, CancellationToken cancellationToken)
        {
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException("fiscalProfileId");
            // Fails with the backend's own explanation before any signing call, falling back to a
            // generic text when that is null.
            if (!_backend.IsConfigured) throw new InvalidOperationException(ConfigurationMessage ?? "KEP backend is not configured.");

            // A null blob is allowed by using and is rejected just below, without Dispose being
            // called.
            using (PrroKepSignedBlob blob = await _backend.SignRroFiscalNumberAsync(fiscalProfileId, cancellationToken).ConfigureAwait(false))
            {
                // Anything shorter than 32 bytes is treated as invalid, so a 31-byte container
                // throws while a 32-byte one passes.
                if (blob == null || blob.SignedBytes == null || blob.SignedBytes.Length < 32)
                {
                    throw new InvalidOperationException("KEP backend returned an empty/invalid rro_fn_sign container.");
                }
                // The clone is needed because leaving the using block disposes the blob and hands
                // SignedBytes to Zero. Without it, the returned material would share that same
                // buffer.
                byte[] copy = (byte[])blob.SignedBytes.Clone();
                return new PrroTestCheckRequestMaterial
                {
                    RroFnSign = copy,
                    ProviderId = ProviderId,
                    PublicKeyId = blob.PublicKeyId
                };
            }
        }

        public async Task<PrroTestLastChkInspection> VerifyAndInspectLastChkAsync(long fiscalProfileId, byte[] dataSign, string expectedPreviousXmlSha256, CancellationToken cancellationToken)
        {
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException("fiscalProfileId");
            if (dataSign == null || dataSign.Length == 0) throw new ArgumentException("data_sign is empty.", "dataSign");
            if (!PrroTransportHandoffPolicy.IsSha256(expectedPreviousXmlSha256)) throw new ArgumentException("Expected previous XML SHA-256 is invalid.", "expectedPreviousXmlSha256");

            using (PrroKepVerifiedBlob verified = await _backend.VerifyAndExtractAsync(fiscalProfileId, dataSign, cancellationToken).ConfigureAwait(false))
            {
                // Verification failure is reported as data, not thrown. The message is the
                // backend's own, which may be null.
                if (verified == null || !verified.SignatureVerified || verified.ContentBytes == null || verified.ContentBytes.Length == 0)
                {
                    return new PrroTestLastChkInspection
                    {
                        SignatureVerified = false,
                        Message = verified == null ? "KEP verification returned no result." : verified.Message
                    };
                }

                // Hashed while the blob is still undisposed, giving 64 lowercase hex characters
                // over the exact verified content.
                string xmlSha = Sha256Hex(verified.ContentBytes);
                PrroLastChkXmlEvidence xmlEvidence;
                // An inspector that also implements the profile-aware interface gets the fiscal
                // profile id. Any other inspector uses the plain overload.
                IPrroProfileAwareLastChkXmlEvidenceInspector profileAwareInspector = _xmlInspector as IPrroProfileAwareLastChkXmlEvidenceInspector;
                if (profileAwareInspector != null)
                {
                    xmlEvidence = profileAwareInspector.InspectVerifiedXml(fiscalProfileId, verified.ContentBytes, expectedPreviousXmlSha256);
                }
                else
                {
                    xmlEvidence = _xmlInspector.InspectVerifiedXml(verified.ContentBytes, expectedPreviousXmlSha256);
                }

                // A null inspector result still yields SignatureVerified true, but with its
                // nullable fields null and both proof flags false.
                return new PrroTestLastChkInspection
                {
                    SignatureVerified = true,
                    LocalNumber = xmlEvidence == null ? (int?)null : xmlEvidence.LocalNumber,
                    XmlSha256 = xmlSha,
                    DocumentIdentityVerified = xmlEvidence != null && xmlEvidence.DocumentIdentityVerified,
                    ObservedFiscalNumber = xmlEvidence == null ? null : xmlEvidence.ObservedFiscalNumber,
                    ObservedPreviousXmlSha256 = xmlEvidence == null ? null : xmlEvidence.ObservedPreviousXmlSha256,
                    DocumentType = xmlEvidence == null ? null : xmlEvidence.DocumentType,
                    FiscalDocumentNumber = xmlEvidence == null ? null : xmlEvidence.FiscalDocumentNumber,
                    ChainProofVerified = xmlEvidence != null && xmlEvidence.ChainProofVerified,
                    SignerPublicKeyId = verified.PublicKeyId,
                    Message = Join(verified.Message, xmlEvidence == null ? "XML evidence inspector returned no result." : xmlEvidence.Message)
                };
            }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and a 32-byte hash gives
        /// 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A blank side is dropped and the other side is returned untrimmed. Only when both have
        /// text are they trimmed and joined, so (" ok ", "xml") gives "ok | xml".
        /// </summary>
        private static string Join(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left)) return right;
            if (string.IsNullOrWhiteSpace(right)) return left;
            return left.Trim() + " | " + right.Trim();
        }
    }
}
