using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface IPrroAcquiringProviderRegistry
    {
        IPrroAcquiringProvider Resolve(string providerKey);
    }

    /// <summary>No acquiring adapter is registered in this build: every key resolves to none.</summary>
    public sealed class UnconfiguredPrroAcquiringProviderRegistry : IPrroAcquiringProviderRegistry
    {
        public IPrroAcquiringProvider Resolve(string providerKey) { return null; }
    }
}
