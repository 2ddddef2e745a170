/*
 * Checks PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement over its five
 * boolean arguments. Setting the first, fourth or fifth argument to false while the rest are true
 * must give false. All five true must give true.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV065SelfTest
    {
        public static void Run()
        {
            AllProofsRequired();
            EnabledTransportCannotPassEligibility();
            ConfiguredDateTimeCannotPassPreEnablementProof();
            FullPreEnablementProofCanPass();
        }

        private static void AllProofsRequired()
        {
            // Only the first argument is false, so that one false must block eligibility on its
            // own.
            Require(!PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement(
                    false, true, true, true, true),
                "Missing physical evidence still passed enablement eligibility.");
        }

        private static void EnabledTransportCannotPassEligibility()
        {
            // Only the fourth argument is false; the failure message links this case to a
            // transport that is already enabled.
            Require(!PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement(
                    true, true, true, false, true),
                "Already-enabled transport passed pre-enablement eligibility.");
        }

        private static void ConfiguredDateTimeCannotPassPreEnablementProof()
        {
            // Only the fifth argument is false; the message links this case to date_time already
            // being configured.
            Require(!PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement(
                    true, true, true, true, false),
                "Already-configured date_time passed pre-enablement sequencing proof.");
        }

        private static void FullPreEnablementProofCanPass()
        {
            // The only combination in these cases that must return true.
            Require(PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement(
                    true, true, true, true, true),
                "Complete physical/local proof did not become review-eligible.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
