/*
 * Contract that inspects XML bytes against an expected previous SHA-256 string and returns an
 * evidence object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroLastChkXmlEvidenceInspector
    {
        PrroLastChkXmlEvidence InspectVerifiedXml(byte[] xmlBytes, string expectedPreviousXmlSha256);
    }
}
