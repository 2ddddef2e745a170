/*
 * Extends the last-check XML evidence inspector with an inspection tied to one fiscal profile,
 * given the XML bytes and the expected previous XML SHA-256.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroProfileAwareLastChkXmlEvidenceInspector : IPrroLastChkXmlEvidenceInspector
    {
        PrroLastChkXmlEvidence InspectVerifiedXml(long fiscalProfileId, byte[] xmlBytes, string expectedPreviousXmlSha256);
    }
}
