/*
 * Contract that builds a prepared fiscal document from a provider request and a profile's runtime
 * state, with a configured flag beside it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroFiscalDocumentFactory
    {
        bool IsConfigured { get; }
        Task<PrroPreparedFiscalDocument> BuildAsync(PrroProviderRequest request, PrroDpsProfileRuntimeState runtimeState, CancellationToken cancellationToken);
    }
}
