/*
 * Contract that resolves a fiscal profile id to the identity of that profile's operational native
 * profile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroOperationalProfileIdentityResolver
    {
        PrroOperationalNativeProfileIdentity ResolveOperationalNativeProfile(long fiscalProfileId);
    }
}
