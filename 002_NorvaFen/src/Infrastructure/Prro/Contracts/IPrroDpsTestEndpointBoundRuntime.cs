/*
 * Contract exposing a verification flag and an endpoint text for display.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroDpsTestEndpointBoundRuntime
    {
        bool IsTestOnlyBoundaryVerified { get; }
        string EndpointDisplay { get; }
    }
}
