/*
 * Unit checks of the integration layer's building blocks: the self-test routines, the payload hash
 * rule, the wire codec that carries batches between the two programs, and the inbox state machine.
 * A shared envelope factory gives each check a complete, consistent event, and the test then
 * corrupts one field at a time to show which guard rejects it.
 */
using System;
using NorvaFen.Accounting.Integration;
using Xunit;

namespace NorvaFen.Tests
{
    public class IntegrationTests
    {
        /// <summary>
        /// Builds a complete sale event whose PayloadSha256 is computed from the given payload, so
        /// it passes integrity checks until a test edits it. DocumentLocalTime is built without a
        /// kind, so it is Unspecified, and the codec test relies on that.
        /// </summary>
        internal static IntegrationEventEnvelope Envelope(string payload = "{\"saleId\":10}", string entityId = "10") => new IntegrationEventEnvelope
        {
            EventId = Guid.NewGuid(), EventType = "SALE_POSTED", SchemaVersion = 1, SourceSystem = "NorvaFen",
            SourceInstallationId = Guid.Parse("35AAB924-73A6-47A9-BE46-5D031192DA02"), SourceEntityType = "Sale",
            SourceEntityId = entityId, SourceEntityVersion = 1, OrganizationExternalKey = "FOP-1",
            OccurredAtUtc = new DateTime(2026, 8, 25, 7, 0, 0, DateTimeKind.Utc), DocumentLocalTime = new DateTime(2026, 8, 25, 10, 0, 0),
            PayloadJson = payload, PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(payload)
        };

        [Fact]
        public void IntegrationSelfTestsOfTheCatalogPass()
        {
            AccountingV006SelfTest.Run();
            AccountingV007SelfTest.Run();
            AccountingV013SelfTest.Run();
            AccountingV021SelfTest.Run();
            AccountingBridgeV020SelfTest.Run();
        }

        [Fact]
        public void PayloadHashIsLowerHexSha256OfUtf8AndATamperedPayloadFails()
        {
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", IntegrationEventHashPolicy.ComputePayloadSha256("abc"));
            var envelope = Envelope();
            // Padding the stored hash with spaces and upper-casing it must still pass, so the
            // comparison ignores surrounding whitespace and hex case. Changing the payload
            // afterwards must fail because the digest no longer matches.
            envelope.PayloadSha256 = " " + envelope.PayloadSha256.ToUpperInvariant() + " ";
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            envelope.PayloadJson = "{\"saleId\":11}";
            Assert.Throws<InvalidOperationException>(() => IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope));
            // A missing hash is refused rather than treated as unchecked.
            envelope = Envelope(); envelope.PayloadSha256 = null;
            Assert.Throws<InvalidOperationException>(() => IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope));
        }

        [Fact]
        public void WireCodecKeepsLocalTimeAndRefusesIncompleteEvents()
        {
            var source = new NorvafenSourceBatch { SourceInstallationId = Guid.NewGuid(), ReadCount = 1 };
            source.Events.Add(Envelope());
            var wire = NorvafenSourceGatewayWireCodec.ToWire(source);
            var back = NorvafenSourceGatewayWireCodec.FromWire(wire);
            Assert.Equal(new DateTime(2026, 8, 25, 10, 0, 0), back.Events[0].DocumentLocalTime);
            Assert.Equal(DateTimeKind.Unspecified, back.Events[0].DocumentLocalTime.Value.Kind);
            // Wire-side tampering is caught by FromWire. An envelope with SourceEntityVersion 0 is
            // refused by ToWire, so the codec refuses bad events in both directions.
            wire.Events[0].PayloadSha256 = "not-a-sha";
            Assert.Throws<InvalidOperationException>(() => NorvafenSourceGatewayWireCodec.FromWire(wire));
            var incomplete = new NorvafenSourceBatch();
            incomplete.Events.Add(Envelope()); incomplete.Events[0].SourceEntityVersion = 0;
            Assert.Throws<InvalidOperationException>(() => NorvafenSourceGatewayWireCodec.ToWire(incomplete));
        }

        [Fact]
        public void InboxStatesMoveForwardAndOnlyReviewReturnsToReceived()
        {
            Assert.True(IntegrationInboxStatePolicy.IsLegalTransition("Received", "Processing"));
            Assert.True(IntegrationInboxStatePolicy.IsLegalTransition("Processing", "NeedsReview"));
            // NeedsReview to Received is the one backward step these checks accept. Skipping
            // Processing, or leaving Applied or Rejected for Received, is refused.
            Assert.True(IntegrationInboxStatePolicy.IsLegalTransition("NeedsReview", "Received"));
            Assert.False(IntegrationInboxStatePolicy.IsLegalTransition("Received", "Applied"));
            Assert.False(IntegrationInboxStatePolicy.IsLegalTransition("Applied", "Received"));
            Assert.False(IntegrationInboxStatePolicy.IsLegalTransition("Rejected", "Received"));
        }
    }
}
