/*
 * Asserts checkpoint 0.381, then reruns the v0.339 and v0.342 desktop tests and the Integration
 * bridge self-test. Finally it checks that a serialized bridge acknowledgement ends with a line
 * feed and holds no carriage return.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.381 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// Explicitly replays contracts corrected by the v0.381 Windows fix.
    /// </summary>
    public static class AccountingDesktopV381SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.381"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.381 Windows self-test contract fixes.");
            }

            AccountingDesktopV339SelfTest.Run();

            AccountingDesktopV342SelfTest.Run();

            Integration.AccountingBridgeV020SelfTest.Run();
            var ack = Integration.AccountingLocalBridgeCodec.SerializeAck(Guid.Parse("11111111-1111-1111-1111-111111111111"), new string('a', 64), new DateTime(2026, 8, 25, 7, 0, 5, DateTimeKind.Utc));
            // Any CR anywhere in the ACK fails the check, not only a trailing one, so only bare LF
            // line endings are accepted.
            if (ack.IndexOf("\r", StringComparison.Ordinal) >= 0 || !ack.EndsWith("\n", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Accounting bridge ACK must use canonical LF line endings on every OS.");
            }
        }
    }
}
