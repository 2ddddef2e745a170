/*
 * Contract that reports its configuration state and id, and encodes a local document time as a
 * long value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroDpsDateTimeWireProvider
    {
        bool IsConfigured { get; }
        string ProviderId { get; }
        string ConfigurationMessage { get; }
        long EncodeReviewedWireValue(DateTime documentLocalTime);
    }
}
