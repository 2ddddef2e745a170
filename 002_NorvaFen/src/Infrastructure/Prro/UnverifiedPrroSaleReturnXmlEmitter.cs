using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Fail-closed XML emitter placeholder.
    ///
    /// It reports itself as unverified and refuses to build any fiscal XML, so that no
    /// structurally plausible but wrong fiscal document is produced.
    /// </summary>
    public sealed class UnverifiedPrroSaleReturnXmlEmitter : IPrroSaleReturnXmlEmitter
    {
        public bool IsVerified => false;
        public string ProtocolRevision => "SZZD_RRO_2.1.7";

        /// <summary>
        /// Always throws, whatever the snapshot.
        /// </summary>
        public byte[] BuildXml(PrroFiscalPayloadSnapshot snapshot)
        {
            throw new InvalidOperationException(
                "Sale/Return XML emitter не верифіковано за офіційним SZZD RRO 2.1.7. " +
                "NorvaFen v0.14 забороняє генерувати або відправляти приблизний фіскальний XML.");
        }
    }
}
