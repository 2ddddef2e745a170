/*
 * Checks the DPS test execution policy: which remote service operations it executes, how
 * open-shift outcomes are classified, how signer comparison treats a blank value, and that the
 * default runtime is unconfigured. Every call goes to static members. The only shared state
 * involved is the runtime registry, which is reset before it is read.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV012SelfTest
    {
        public static void Run()
        {
            Assert(PrroDpsTestExecutionPolicy.IsSupportedRemoteServiceOperation("OpenShift"), "OpenShift must be TEST-executable.");
            Assert(!PrroDpsTestExecutionPolicy.IsSupportedRemoteServiceOperation("XReport"), "XReport must remain non-executable in v0.12.");
            Assert(!PrroDpsTestExecutionPolicy.IsSupportedRemoteServiceOperation("ZReport"), "ZReport must remain non-executable in v0.12.");

            // The arguments follow the order the messages describe: success flag, optional result
            // code, optional remote-open state, and signer match. Here there is no success and no
            // code, but the shift is open remotely under the same signer, so the job must
            // reconcile to Done and mark the shift open.
            PrroDpsOpenShiftDecision remoteOpenSameSigner = PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(false, null, true, true);
            Assert(remoteOpenSameSigner.FinalState == "Done" && remoteOpenSameSigner.MarkShiftOpen, "Remote-open same signer must reconcile Done without resend.");
            Assert(PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(false, null, true, false).NeedsReview, "Remote-open different signer must require review.");

            PrroDpsOpenShiftDecision confirmedClosed = PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(false, -2, false, true);
            Assert(confirmedClosed.FinalState == "Error" && confirmedClosed.MarkShiftClosed, "Confirmed closed failure must be Error, not blind retry.");
            // A null third argument leaves the remote shift state unknown, so both code -3 and a
            // missing code must stay NeedsReview instead of becoming Error.
            Assert(PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(false, -3, null, true).NeedsReview, "ERROR_SAVE must stay uncertain.");
            Assert(PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(false, null, null, true).NeedsReview, "Unknown transport result must require review.");

            PrroDpsOpenShiftDecision providerSuccess = PrroDpsTestExecutionPolicy.ClassifyOpenShiftResult(true, 1, null, true);
            Assert(providerSuccess.FinalState == "Done" && providerSuccess.MarkShiftOpen, "Provider success must open shift.");
            // An empty first signer counts as a match, so a blank server-side value alone does not
            // produce a mismatch.
            Assert(PrroDpsTestExecutionPolicy.SignerMatches(string.Empty, "abc"), "Blank server signer is not enough to claim mismatch.");
            Assert(!PrroDpsTestExecutionPolicy.SignerMatches("abc", "def"), "Different signer must be detected.");

            // The reset comes first so that Create reflects the registry's default and not a
            // runtime registered earlier in the process.
            PrroDpsTestRuntimeRegistry.ResetForTests();
            Assert(!PrroDpsTestRuntimeRegistry.Create().IsConfigured, "Default v0.12 runtime must be unconfigured and therefore network-safe.");
        }

        private static void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.12 self-test: " + message);
        }
    }
}
