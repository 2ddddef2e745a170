/*
 * Contract for building prepared open-shift and ping service documents for a fiscal number from
 * the profile's runtime state. Only the open-shift document also takes a signer public key id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroServiceDocumentFactory
    {
        bool IsConfigured { get; }
        Task<PrroPreparedFiscalDocument> BuildOpenShiftAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, string signerPublicKeyId, CancellationToken cancellationToken);
        Task<PrroPreparedFiscalDocument> BuildPingAsync(string fiscalNumber, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken);
    }
}
