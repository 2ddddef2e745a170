/*
 * Turns a tax-server shift status response into one of three decisions: the shift is confirmed
 * closed, it is already open under the same signing key, or the case is blocked. Any response that
 * is missing, unsuccessful, offline, or that has no signer key to compare against is blocked.
 */
using NorvaFen.Models;
using System;

namespace NorvaFen.Infrastructure.Prro
{
    internal static class PrroDpsShiftStatusPolicy
    {
        internal static PrroDpsShiftStatusDecision Evaluate(PrroDpsStatusResponse? status, string? signerPublicKeyId)
        {
            if (status == null || !status.IsSuccess || !status.Online || string.IsNullOrWhiteSpace(signerPublicKeyId))
                return PrroDpsShiftStatusDecision.Blocked;
            // Online success with no open shift is the only way to reach ConfirmedClosed.
            if (!status.OpenShift)
                return PrroDpsShiftStatusDecision.ConfirmedClosed;
            // A success response that simply reports an open shift must never
            // cause a second key-signed OpenShift invocation.
            if (string.IsNullOrWhiteSpace(status.LastSigner)
                || !string.Equals(status.LastSigner, signerPublicKeyId, StringComparison.OrdinalIgnoreCase))
                return PrroDpsShiftStatusDecision.Blocked;
            // Reached only when the shift is open and the last signer equals the current key,
            // ignoring case; "PK" matches "pk".
            return PrroDpsShiftStatusDecision.AlreadyOpenBySameSigner;
        }
    }
}
