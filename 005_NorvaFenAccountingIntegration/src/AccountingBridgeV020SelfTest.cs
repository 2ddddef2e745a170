/*
 * Runs two checks of the local accounting bridge text format and throws InvalidOperationException
 * on the first mismatch. ParseReferenceEvent builds a complete event by hand and parses it back
 * through AccountingLocalBridgeCodec. AckFormat serializes an acknowledgement and checks its
 * header and hash line.
 */
using System;
using System.Text;

namespace NorvaFen.Accounting.Integration
{
    public static class AccountingBridgeV020SelfTest
    {
        public static void Run()
        {
            ParseReferenceEvent();
            AckFormat();
        }

        static void ParseReferenceEvent()
        {
            // The hash is computed from this exact string, and the parser recomputes it from the
            // decoded PayloadBase64 value. Any change to the payload must therefore go through the
            // same variable.
            var payload = "{\"saleId\":10}";
            string sha = IntegrationEventHashPolicy.ComputePayloadSha256(payload);
            // The header plus eleven key=value lines give twelve lines, which passes the parser's
            // minimum of eleven. Text fields use the 64-suffixed keys and are Base64 of UTF-8, so
            // they must go through B64.
            string text =
                "NORVAFEN-ACCOUNTING-BRIDGE|1\n" +
                "EventId=11111111-1111-1111-1111-111111111111\n" +
                "EventType64=" + B64("SALE_POSTED")+"\n" +
                "SourceInstallationId=22222222-2222-2222-2222-222222222222\n" +
                "SourceEntityType64=" + B64("Sale")+"\n" +
                "SourceEntityId64=" + B64("10")+"\n" +
                "SourceEntityVersion=1\n" +
                "DocumentLocalTime=2026-08-25T10:00:00.000\n" +
                "OccurredAtUtc=2026-08-25T07:00:00.0000000Z\n" +
                "OrganizationExternalKey64=" + B64("FOP-TEST-1")+"\n" +
                "PayloadSha256=" + sha + "\n" +
                "PayloadBase64=" + B64(payload) + "\n";
            var parsed = AccountingLocalBridgeCodec.ParseEvent(text);
            // The local time must come back with Unspecified kind. PayloadSha256 matches sha
            // because the parser returns its recomputed hash, not the declared text.
            if (parsed.EventType != "SALE_POSTED" || parsed.SourceEntityType != "Sale" ||
                parsed.SourceEntityId != "10" || parsed.OrganizationExternalKey != "FOP-TEST-1" ||
                parsed.DocumentLocalTime.Kind != System.DateTimeKind.Unspecified ||
                parsed.PayloadJson != payload || parsed.PayloadSha256 != sha)
                throw new InvalidOperationException("Accounting bridge reference event parsed incorrectly.");
        }

        static void AckFormat()
        {
            // Sixty-four 'a' characters meet SerializeAck's length rule of exactly 64 after
            // trimming. A shorter string would throw before any format check.
            string ack = AccountingLocalBridgeCodec.SerializeAck(
                Guid.Parse("11111111-1111-1111-1111-111111111111"),
                new string('a', 64),
                new DateTime(2026,8,25,7,0,5,DateTimeKind.Utc));
            // Both checks are ordinal and case-sensitive. The hash line matches because
            // SerializeAck lowercases the hash and 'a' is already lowercase.
            if (!ack.StartsWith("NORVAFEN-ACCOUNTING-BRIDGE-ACK|1\n", StringComparison.Ordinal) ||
                ack.IndexOf("PayloadSha256=" + new string('a', 64), StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("Accounting bridge ACK format changed.");
        }

        static string B64(string value)
        {
            // A null value encodes as an empty string, which gives an empty Base64 field.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }
}
