/*
 * Contract for an emitter that builds sale or return XML bytes from a fiscal payload snapshot and
 * reports its verification state and protocol revision.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroSaleReturnXmlEmitter
    {
        bool IsVerified { get; }
        string ProtocolRevision { get; }
        byte[] BuildXml(PrroFiscalPayloadSnapshot snapshot);
    }
}
