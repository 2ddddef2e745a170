/*
 * Checks that AccountingReviewPolicy.DemandResolutionReason rejects a blank reason and a
 * 1001-character reason by throwing InvalidOperationException.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV022SelfTest
    {
        public static void Run()
        {
            ReasonRequired();
            ReasonLengthLimited();
        }

        static void ReasonRequired()
        {
            // The sentinel throw sits inside the try, so the catch rethrows it by matching its
            // message. Any other InvalidOperationException counts as the expected rejection, and
            // exceptions of other types escape.
            try
            {
                AccountingReviewPolicy.DemandResolutionReason(" ");
                throw new InvalidOperationException("Empty review reason was accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Empty review reason was accepted.")
                {
                    throw;
                }
            }
        }

        static void ReasonLengthLimited()
        {
            try
            {
                // A string of 1001 'x' characters must be refused.
                AccountingReviewPolicy.DemandResolutionReason(new string('x', 1001));
                throw new InvalidOperationException("Oversized review reason was accepted.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Oversized review reason was accepted.")
                {
                    throw;
                }
            }
        }
    }
}
