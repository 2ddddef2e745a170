/*
 * Checks three things. Creating the runtime fiscal signer must leave the IIT runtime's armed flag
 * and fiscal profile id unchanged. The compiled TEST send transport flag must be off. The three
 * Unconfigured provider types must report IsConfigured false.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV062SelfTest
    {
        public static void Run()
        {
            RuntimeSignerBridgeDoesNotArm();
            SourceTransportGateStillFalse();
            DefaultProvidersRemainFailClosed();
        }

        private static void RuntimeSignerBridgeDoesNotArm()
        {
            // Snapshots taken before and after creation are compared field by field, so the check
            // holds whether or not the runtime was armed beforehand.
            var before = PrroIitEusignRuntime.GetSnapshot();
            var signer = PrroIitEusignRuntime.CreateFiscalDocumentSigner();
            var after = PrroIitEusignRuntime.GetSnapshot();
            Require(signer != null, "Runtime fiscal signer bridge was not created.");
            Require(before.IsArmed == after.IsArmed && before.FiscalProfileId == after.FiscalProfileId,
                "Creating signer bridge changed IIT Arm state.");
        }
        private static void SourceTransportGateStillFalse()
        {
            Require(!PrroDpsTestSendContract.TransportCompiledEnabled, "v0.62 composition work enabled TEST send transport.");
        }
        private static void DefaultProvidersRemainFailClosed()
        {
            // All three flags must be false. A single true fails the whole expression, and the
            // message does not say which provider it was.
            Require(!new UnconfiguredPrroNativeHeaderProfileProvider().IsConfigured
                && !new UnconfiguredPrroNativeReviewedTaxStrategy().IsConfigured
                && !new UnconfiguredPrroDpsDateTimeWireProvider().IsConfigured,
                "One safe default provider became configured.");
        }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
