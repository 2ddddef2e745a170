/*
 * Contract for a test reconciliation probe. It reports its configuration, whether its test-only
 * boundary is verified, and its adapter id and endpoint for display, and it runs one probe
 * request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroTestReconciliationProbe
    {
        bool IsConfigured { get; }
        bool IsTestOnlyBoundaryVerified { get; }
        string AdapterId { get; }
        string EndpointDisplay { get; }
        string ConfigurationMessage { get; }
        Task<PrroTestReconciliationProbeResult> ProbeAsync(PrroTestReconciliationProbeRequest request, CancellationToken cancellationToken);
    }
}
