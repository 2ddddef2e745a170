using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Fail-closed placeholder for the SZZD/DPS document builder.
    /// </summary>
    public sealed class UnconfiguredPrroFiscalDocumentFactory : IPrroFiscalDocumentFactory
    {
        public bool IsConfigured => false;

        /// <summary>
        /// Returns a faulted task instead of throwing, so the failure surfaces when the task is
        /// awaited.
        /// </summary>
        public Task<PrroPreparedFiscalDocument> BuildAsync(PrroProviderRequest request, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken)
        {
            return Task.FromException<PrroPreparedFiscalDocument>(
                new InvalidOperationException("DPS XML document factory ще не налаштований. v0.4 не вигадує формат фіскального XML."));
        }
    }

    /// <summary>
    /// Fail-closed placeholder for the corresponding KEP adapter.
    /// </summary>
    public sealed class UnconfiguredPrroKepSigner : IPrroKepSigner
    {
        /// <summary>
        /// Unconfigured with an empty key id. The provider's one-signer check skips when a key id
        /// is blank.
        /// </summary>
        public bool IsConfigured => false;
        public string PublicKeyId => string.Empty;
        public string CertificateSerial => string.Empty;

        public Task<PrroKepSignatureResult> SignFiscalDocumentAsync(byte[] xmlBytes, bool requireTimeStamp, CancellationToken cancellationToken)
        {
            return Task.FromException<PrroKepSignatureResult>(new InvalidOperationException("КЕП adapter для NorvaFen ПРРО ще не налаштований."));
        }

        public Task<PrroKepSignatureResult> SignFiscalNumberAsync(string fiscalNumber, CancellationToken cancellationToken)
        {
            return Task.FromException<PrroKepSignatureResult>(new InvalidOperationException("КЕП adapter для NorvaFen ПРРО ще не налаштований."));
        }
    }

    /// <summary>
    /// Runtime adapter over externally supplied KEP signing delegates.
    ///
    /// No certificate/key storage or signing behavior is implemented here: the host application
    /// injects the delegates. The document signer receives the exact XML bytes.
    /// </summary>
    public sealed class DelegatingPrroKepSigner : IPrroKepSigner
    {
        /// <summary>
        /// Injected signers for document bytes and for the fiscal number. Both are required and are
        /// invoked without extra processing of their results.
        /// </summary>
        private readonly Func<byte[], bool, CancellationToken, Task<PrroKepSignatureResult>> _documentSigner;
        private readonly Func<string, CancellationToken, Task<PrroKepSignatureResult>> _fiscalNumberSigner;

        public DelegatingPrroKepSigner(
            string publicKeyId,
            string certificateSerial,
            Func<byte[], bool, CancellationToken, Task<PrroKepSignatureResult>> documentSigner,
            Func<string, CancellationToken, Task<PrroKepSignatureResult>> fiscalNumberSigner)
        {
            // Null key id and serial are stored as empty strings.
            PublicKeyId = publicKeyId ?? string.Empty;
            CertificateSerial = certificateSerial ?? string.Empty;
            _documentSigner = documentSigner ?? throw new ArgumentNullException(nameof(documentSigner));
            _fiscalNumberSigner = fiscalNumberSigner ?? throw new ArgumentNullException(nameof(fiscalNumberSigner));
        }

        /// <summary>
        /// Always reports configured, since both delegates are guaranteed non-null by the
        /// constructor.
        /// </summary>
        public bool IsConfigured => true;
        public string PublicKeyId { get; }
        public string CertificateSerial { get; }

        public Task<PrroKepSignatureResult> SignFiscalDocumentAsync(byte[] xmlBytes, bool requireTimeStamp, CancellationToken cancellationToken)
        {
            // Throws synchronously for null or empty XML; otherwise the exact bytes go to the
            // delegate.
            if (xmlBytes == null || xmlBytes.Length == 0)
                throw new ArgumentException("Fiscal XML is empty.", nameof(xmlBytes));
            return _documentSigner(xmlBytes, requireTimeStamp, cancellationToken);
        }

        public Task<PrroKepSignatureResult> SignFiscalNumberAsync(string fiscalNumber, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(fiscalNumber))
                throw new ArgumentException("Fiscal number is empty.", nameof(fiscalNumber));
            // The delegate receives the fiscal number trimmed of surrounding whitespace.
            return _fiscalNumberSigner(fiscalNumber.Trim(), cancellationToken);
        }
    }
}
