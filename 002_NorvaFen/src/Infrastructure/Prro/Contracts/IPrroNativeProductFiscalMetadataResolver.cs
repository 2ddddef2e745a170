/*
 * Contract that returns fiscal metadata for a product id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroNativeProductFiscalMetadataResolver
    {
        PrroNativeProductFiscalMetadata Resolve(long productId);
    }
}
