/*
 * Contract for a test transport executor used in two steps: PrepareAsync turns an execution
 * context into a prepared request, and SendAsync sends that prepared request and returns the
 * transport result, alongside configuration and boundary flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroTestTransportExecutor
    {
        bool IsConfigured { get; }
        bool IsTestOnlyBoundaryVerified { get; }
        string ExecutorId { get; }
        string EndpointDisplay { get; }
        string ConfigurationMessage { get; }
        Task<PrroTestPreparedTransportRequest> PrepareAsync(PrroTestTransportExecutionContext context, CancellationToken cancellationToken);
        Task<PrroTestTransportResult> SendAsync(PrroTestPreparedTransportRequest request, CancellationToken cancellationToken);
    }
}
