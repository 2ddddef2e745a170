/*
 * Checks payload hash enforcement and inbox state transitions, throwing InvalidOperationException
 * on the first failed expectation. Fixture builds a fixed event envelope whose PayloadSha256 is
 * computed from the given payload. The tamper test then changes the payload while keeping the old
 * hash.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    public static class AccountingV006SelfTest
    {
        public static void Run()
        {
            ExactPayloadHashPasses();
            TamperedPayloadFails();
            StateMachine();
        }

        static void ExactPayloadHashPasses()
        {
            // The hash and payload come from the same string, so the integrity demand must not
            // throw.
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(Fixture("{\"saleId\":1548}"));
        }

        static void TamperedPayloadFails()
        {
            IntegrationEventEnvelope envelope = Fixture("{\"saleId\":1548}");
            // Changing one digit in the payload while keeping the stored hash must make the
            // integrity demand throw.
            envelope.PayloadJson = "{\"saleId\":1549}";
            ExpectFailure(delegate { IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope); });
        }

        static void StateMachine()
        {
            Require(IntegrationInboxStatePolicy.IsLegalTransition("Received", "Processing"), "Received -> Processing became illegal.");
            Require(IntegrationInboxStatePolicy.IsLegalTransition("Processing", "Applied"), "Processing -> Applied became illegal.");
            // This is a negative check: applied must not lead back to received.
            Require(!IntegrationInboxStatePolicy.IsLegalTransition("Applied", "Received"), "Applied event became replayable.");
        }

        static IntegrationEventEnvelope Fixture(string payload)
        {
            return new IntegrationEventEnvelope
            {
                EventId = Guid.Parse("F0C2B17C-D9D2-4D11-8A47-870B490BFE95"),
                EventType = "SALE_POSTED",
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = Guid.Parse("35AAB924-73A6-47A9-BE46-5D031192DA02"),
                SourceEntityType = "Sale",
                SourceEntityId = "1548",
                SourceEntityVersion = 1,
                OccurredAtUtc = DateTime.UtcNow,
                PayloadJson = payload,
                PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(payload)
            };
        }

        /// <summary>
        /// Only InvalidOperationException and its subclasses count as the expected failure. Any
        /// other exception type propagates out of the test.
        /// </summary>
        static void ExpectFailure(Action action)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException("Expected failure did not occur.");
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
