/*
 * Contract describing a regular local-number rule: whether it is verified, its protocol revision,
 * its id and its verification message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroRegularLocalNumberRule
    {
        bool IsVerified { get; }
        string ProtocolRevision { get; }
        string RuleId { get; }
        string VerificationMessage { get; }
    }
}
