/*
 * Contract that reports configuration, an id and a message, and resolves a header profile source
 * for a fiscal profile id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroNativeHeaderProfileProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }
        PrroNativeHeaderProfileSource Resolve(long fiscalProfileId);
    }
}
