/*
 * Tests how submission outcomes are projected. An opening document needs both type 108 and local
 * number 0, a receipt is type 0, and a snapshot in state Sending must fail the
 * terminal-or-uncertain gate. Pending identity compares the shift's pending document UID and XML
 * hash with those of the submission. Each snapshot sets only the fields its check needs and leaves
 * the rest at their defaults.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV053SelfTest
    {
        public static void Run()
        {
            OpeningRecognitionStrict();
            ReceiptRecognitionStrict();
            TerminalGateRejectsSending();
            PendingIdentityMismatchDetected();
            EmptyPendingIdentityCompatible();
        }

        static void OpeningRecognitionStrict()
        {
            // The pair of checks pins both sides: type 108 with local 0 is an opening, while the
            // same type with local 1 is not, so matching on the type alone would fail.
            Require(PrroNativeOutcomeProjectionPolicy.IsOpeningDocument(new PrroNativeSubmissionSnapshot { DocumentTypeCode = 108, LocalNumber = 0 }),
                "DOCTYPE 108/local 0 was not recognized as opening.");
            Require(!PrroNativeOutcomeProjectionPolicy.IsOpeningDocument(new PrroNativeSubmissionSnapshot { DocumentTypeCode = 108, LocalNumber = 1 }),
                "Opening document with non-zero local was accepted.");
        }

        static void ReceiptRecognitionStrict()
        {
            Require(PrroNativeOutcomeProjectionPolicy.IsReceiptDocument(new PrroNativeSubmissionSnapshot { DocumentTypeCode = 0 }),
                "DOCTYPE 0 receipt was not recognized.");
        }

        static void TerminalGateRejectsSending()
        {
            ExpectFailure(() => PrroNativeOutcomeProjectionPolicy.DemandSubmissionTerminalOrUncertain(new PrroNativeSubmissionSnapshot { State = "Sending" }),
                "Sending was projected as a final/uncertain outcome.");
        }

        static void PendingIdentityMismatchDetected()
        {
            // The hashes are equal and only the UIDs differ, A against B, so the rejection must
            // come from the UID comparison.
            var shift = new PrroNativeShiftSnapshot { PendingDocumentUid = "A", PendingXmlSha256 = new string('a', 64) };
            var snap = new PrroNativeSubmissionSnapshot { DocumentUid = "B", XmlSha256 = new string('a', 64) };
            Require(!PrroNativeOutcomeProjectionPolicy.PendingIdentityCompatible(shift, snap),
                "Different pending UID was considered compatible.");
        }

        static void EmptyPendingIdentityCompatible()
        {
            // A shift with its pending fields left unset must count as compatible with a
            // submission that carries a UID and a hash; the check's message ties a refusal here to
            // blocked recovery.
            var shift = new PrroNativeShiftSnapshot();
            var snap = new PrroNativeSubmissionSnapshot { DocumentUid = "A", XmlSha256 = new string('a', 64) };
            Require(PrroNativeOutcomeProjectionPolicy.PendingIdentityCompatible(shift, snap),
                "Empty pending shift identity blocked legitimate recovery.");
        }

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
