/*
 * Maps an integer DPS check status to a coarse outcome label and to its symbolic name. Classify
 * treats 1 as Accepted, 0 and -2 to -4 as NeedsReview, -1 and -5 through -16 as Rejected, and
 * every other value as NeedsReview. StatusName spells out each code from 1 down to -16.
 */
namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroDpsCheckResponseClassifier
    {
        public static string Classify(int status, string errorMessage)
        {
            if (status == 1)
                return "Accepted";

            if (status == 0 || status == -2 || status == -3 || status == -4)
                return "NeedsReview";

            if (status <= -5 && status >= -16)
                return "Rejected";

            if (status == -1)
                return "Rejected";

            // Any status not matched above, such as 2 or -17, ends here.
            return "NeedsReview";
        }

        public static string StatusName(int status)
        {
            switch (status)
            {
                case 1: return "OK";
                case 0: return "UNKNOWN";
                case -1: return "ERROR_VERIFY";
                case -2: return "ERROR_CHECK";
                case -3: return "ERROR_SAVE";
                case -4: return "ERROR_UNKNOWN";
                case -5: return "ERROR_TYPE";
                case -6: return "ERROR_NOT_PREV_ZREPORT";
                case -7: return "ERROR_XML";
                case -8: return "ERROR_XML_DATE";
                case -9: return "ERROR_XML_CHK";
                case -10: return "ERROR_XML_ZREPORT";
                case -11: return "ERROR_OFFLINE_168";
                case -12: return "ERROR_BAD_HASH_PREV";
                case -13: return "ERROR_NOT_REGISTERED_RRO";
                case -14: return "ERROR_NOT_REGISTERED_SIGNER";
                case -15: return "ERROR_NOT_OPEN_SHIFT";
                case -16: return "ERROR_OFFLINE_ID";
                // Values outside -16..1 keep the number in the name, so -17 gives
                // UNRECOGNIZED_-17.
                default: return "UNRECOGNIZED_" + status;
            }
        }
    }
}
