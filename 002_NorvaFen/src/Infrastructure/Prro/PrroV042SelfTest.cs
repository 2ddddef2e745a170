/*
 * Checks the send path without reaching the network. The compile-time transport flag must be off
 * and the adapter must refuse with a hard-disabled message. The endpoint check must accept only
 * the exact test host and port, and the check type constants must be 1 through 6. The protobuf
 * encoder must wrap the signature and reject a zero date-time, and response codes must classify to
 * the NeedsReview or Rejected strings. Every byte buffer built here, whether signed input, encoded
 * output or hash, is zeroed in a finally block after use.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV042SelfTest
    {
        public static void Run()
        {
            TransportIsHardDisabled();
            ExactTestEndpointOnly();
            OfficialCheckTypeConstants();
            CheckProtoEncodingIsNonEmpty();
            DateTimeWireMustBeExplicit();
            ErrorSaveRemainsNeedsReview();
            ErrorUnknownRemainsNeedsReview();
            DeterministicValidationErrorsAreRejected();
        }

        private static void TransportIsHardDisabled()
        {
            // The flag is checked before the adapter call, so a compiled-in enable fails here even
            // if the adapter also refuses.
            Require(!PrroDpsTestSendContract.TransportCompiledEnabled, "v0.42 sendChkV2 transport became enabled.");

            byte[] signed = SignedBytes();
            try
            {
                bool disabled = false;
                try
                {
                    // The request is complete and well formed, so a refusal can come only from the
                    // disabled transport rather than from bad input.
                    new DpsTestGrpcSendChkV2Adapter(15)
                        .SendOnceAsync(new PrroDpsTestSendRequest
                        {
                            FiscalProfileId = 7,
                            FiscalNumber = "4000002411",
                            DateTimeWireValue = 123456789L,
                            SignedContainer = signed,
                            SignedContainerSha256 = Sha256Fixture(),
                            LocalNumber = 123,
                            CheckType = PrroDpsCheckType.Sale
                        }, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (InvalidOperationException ex)
                {
                    // Only an InvalidOperationException whose message contains hard-disabled,
                    // compared case-insensitively, sets the flag. Any other message leaves it
                    // false, and other exception types escape.
                    disabled = ex.Message.IndexOf("hard-disabled", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                Require(disabled, "Disabled adapter did not block before network.");
            }
            finally
            {
                // The signature buffer is zeroed even when Require throws.
                PrroTestCheckRequestMaterial.Zero(signed);
            }
        }

        private static void ExactTestEndpointOnly()
        {
            // Matching is on the exact host:port string, and the production host on port 443 must
            // be refused.
            Require(PrroDpsTestSendContract.IsExactTestEndpoint("cabinet.tax.gov.ua:9443"), "TEST endpoint was not accepted.");
            Require(!PrroDpsTestSendContract.IsExactTestEndpoint("prro.tax.gov.ua:443"), "Production endpoint passed TEST boundary.");
        }

        private static void OfficialCheckTypeConstants()
        {
            // All six values are checked in one expression, so the failure message does not say
            // which one changed.
            Require(PrroDpsCheckType.Sale == 1 &&
                    PrroDpsCheckType.Return == 2 &&
                    PrroDpsCheckType.ServiceIn == 3 &&
                    PrroDpsCheckType.ServiceOut == 4 &&
                    PrroDpsCheckType.Indifferent == 5 &&
                    PrroDpsCheckType.CurrencyExchange == 6,
                "Official Check.Type constants drifted.");
        }

        private static void CheckProtoEncodingIsNonEmpty()
        {
            byte[] signed = SignedBytes();
            try
            {
                byte[] encoded = DpsGrpcProtoCodec.EncodeCheck(new DpsGrpcProtoCodec.CheckWireInput
                {
                    RroFiscalNumber = "4000002411",
                    DateTimeWireValue = 123456789L,
                    CheckSign = signed,
                    LocalNumber = 123,
                    CheckType = PrroDpsCheckType.Sale
                });
                try
                {
                    // With a 64-byte signature the result must exceed 64 bytes, which shows the
                    // encoder added fields around CheckSign rather than returning nothing.
                    Require(encoded != null && encoded.Length > signed.Length, "Check protobuf encoder returned no envelope.");
                }
                finally
                {
                    PrroTestCheckRequestMaterial.Zero(encoded);
                }
            }
            finally
            {
                PrroTestCheckRequestMaterial.Zero(signed);
            }
        }

        private static void DateTimeWireMustBeExplicit()
        {
            byte[] signed = SignedBytes();
            try
            {
                ExpectFailure(delegate
                {
                    // Every field matches the successful encoding above except DateTimeWireValue
                    // 0, so the expected failure isolates the date-time check.
                    DpsGrpcProtoCodec.EncodeCheck(new DpsGrpcProtoCodec.CheckWireInput
                    {
                        RroFiscalNumber = "4000002411",
                        DateTimeWireValue = 0L,
                        CheckSign = signed,
                        LocalNumber = 123,
                        CheckType = PrroDpsCheckType.Sale
                    });
                }, "Unreviewed/zero date_time wire value was accepted.");
            }
            finally
            {
                PrroTestCheckRequestMaterial.Zero(signed);
            }
        }

        private static void ErrorSaveRemainsNeedsReview()
        {
            // Codes -3 and -4 must leave the outcome open as NeedsReview, while -7 and -15 below
            // must be definite Rejected results.
            Require(PrroDpsCheckResponseClassifier.Classify(-3, "incorrect hash") == "NeedsReview", "ERROR_SAVE was treated as definitively Rejected.");
        }

        private static void ErrorUnknownRemainsNeedsReview()
        {
            Require(PrroDpsCheckResponseClassifier.Classify(-4, "unknown") == "NeedsReview", "ERROR_UNKNOWN was treated as definitive.");
        }

        private static void DeterministicValidationErrorsAreRejected()
        {
            Require(PrroDpsCheckResponseClassifier.Classify(-7, "xml") == "Rejected", "ERROR_XML was not classified as application rejection.");
            Require(PrroDpsCheckResponseClassifier.Classify(-15, "shift") == "Rejected", "ERROR_NOT_OPEN_SHIFT was not classified as application rejection.");
        }

        /// <summary>
        /// Each call returns a new 64-byte array holding 1 through 64, so zeroing one array never
        /// affects another caller.
        /// </summary>
        private static byte[] SignedBytes()
        {
            byte[] buffer = new byte[64];
            for (int i = 0; i < buffer.Length; i++) { buffer[i] = (byte)(i + 1); }
            return buffer;
        }

        /// <summary>
        /// Hashes a new SignedBytes array and renders the 32-byte digest as 64 lowercase hex
        /// characters with x2; it equals the hash of the request's container because both arrays
        /// hold the same values.
        /// </summary>
        private static string Sha256Fixture()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] signed = SignedBytes();
                try
                {
                    byte[] hash = sha.ComputeHash(signed);
                    try
                    {
                        // Capacity is two characters per byte, which is 64 for a SHA-256 digest.
                        StringBuilder builder = new StringBuilder(hash.Length * 2);
                        for (int i = 0; i < hash.Length; i++) { builder.Append(hash[i].ToString("x2")); }
                        return builder.ToString();
                    }
                    finally
                    {
                        PrroTestCheckRequestMaterial.Zero(hash);
                    }
                }
                finally
                {
                    PrroTestCheckRequestMaterial.Zero(signed);
                }
            }
        }

        /// <summary>
        /// Only InvalidOperationException counts as the expected failure; other exception types
        /// propagate out of Run.
        /// </summary>
        private static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); }
            catch (InvalidOperationException) { failed = true; }
            if (!failed) { throw new InvalidOperationException(message); }
        }

        private static void Require(bool value, string message)
        {
            if (!value) { throw new InvalidOperationException(message); }
        }
    }
}
