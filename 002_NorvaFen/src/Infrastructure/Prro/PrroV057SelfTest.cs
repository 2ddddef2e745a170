/*
 * Tests the recovery journal policy. Messages must have their line breaks replaced and their
 * length capped. Completed, Failed and Interrupted must count as terminal run states, and Started
 * must not.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV057SelfTest
    {
        public static void Run()
        {
            MessageSanitized();
            MessageTruncated();
            TerminalStatesKnown();
            StartedIsNotTerminal();
        }

        static void MessageSanitized()
        {
            // CR and LF each become one space, so the four-character input a, CR, LF, b becomes a,
            // two spaces, b.
            Require(PrroNativeRecoveryJournalPolicy.SanitizeMessage("a\r\nb") == "a  b", "Recovery journal did not sanitize line breaks.");
        }

        static void MessageTruncated()
        {
            // An input of 1500 characters must come out at exactly 1000.
            Require(PrroNativeRecoveryJournalPolicy.SanitizeMessage(new string('x', 1500)).Length == 1000, "Recovery journal message safety cap failed.");
        }

        static void TerminalStatesKnown()
        {
            Require(PrroNativeRecoveryJournalPolicy.IsTerminalRunState("Completed") && PrroNativeRecoveryJournalPolicy.IsTerminalRunState("Failed") && PrroNativeRecoveryJournalPolicy.IsTerminalRunState("Interrupted"), "Recovery terminal-state policy drifted.");
        }

        static void StartedIsNotTerminal()
        {
            Require(!PrroNativeRecoveryJournalPolicy.IsTerminalRunState("Started"), "Started recovery run became terminal.");
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
