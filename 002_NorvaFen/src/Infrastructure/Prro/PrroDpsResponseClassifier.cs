/*
 * Turns a DPS check response into a send result of one of three kinds: Success, PermanentError or
 * Uncertain.
 */
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroDpsResponseClassifier
    {
        public static PrroProviderSendResult ToProviderResult(PrroDpsCheckResponse response)
        {
            // A null response is reported as Uncertain rather than thrown.
            if (response == null)
                return Uncertain("DPS returned an empty response.");

            // The error text is built up front and used by every non-success branch; Success
            // carries no error.
            var error = BuildError(response);
            switch (response.StatusCode)
            {
                case 1: // OK
                    return new PrroProviderSendResult
                    {
                        ResultKind = "Success",
                        ExternalRequestId = response.Id,
                        Error = null
                    };
                // These codes, a null response and any unlisted code give Uncertain, which carries
                // no ExternalRequestId, unlike Success and PermanentError.
                case 0:    // UNKNOWN
                case -3:   // ERROR_SAVE
                case -4:   // ERROR_UNKNOWN
                    return Uncertain(error);
                case -1:   // ERROR_VERIFY
                case -2:   // ERROR_CHECK
                case -5:   // ERROR_TYPE
                case -6:   // ERROR_NOT_PREV_ZREPORT
                case -7:   // ERROR_XML
                case -8:   // ERROR_XML_DATE
                case -9:   // ERROR_XML_CHK
                case -10:  // ERROR_XML_ZREPORT
                case -11:  // ERROR_OFFLINE_168
                case -12:  // ERROR_BAD_HASH_PREV
                case -13:  // ERROR_NOT_REGISTERED_RRO
                case -14:  // ERROR_NOT_REGISTERED_SIGNER
                case -15:  // ERROR_NOT_OPEN_SHIFT
                case -16:  // ERROR_OFFLINE_ID
                    return new PrroProviderSendResult
                    {
                        ResultKind = "PermanentError",
                        ExternalRequestId = response.Id,
                        Error = error
                    };
                default:
                    return Uncertain(error);
            }
        }

        private static PrroProviderSendResult Uncertain(string error)
        {
            return new PrroProviderSendResult
            {
                ResultKind = "Uncertain",
                Error = error
            };
        }

        public static string BuildError(PrroDpsCheckResponse response)
        {
            if (response == null) return "DPS response is empty.";
            // For example, status -7 with message "  bad xml " gives "DPS status -7: bad xml", and
            // a blank message gives "DPS status -7: no message".
            var message = string.IsNullOrWhiteSpace(response.ErrorMessage) ? "no message" : response.ErrorMessage.Trim();
            return "DPS status " + response.StatusCode + ": " + message;
        }
    }
}
