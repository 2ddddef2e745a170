/*
 * Builds a document number from a year and a positive sequence, throwing InvalidOperationException
 * for out-of-range input.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class DocumentNumberPolicy
    {
        /// <summary>
        /// Formats as "YYYY-00000001"; requires year in 2000..2200, sequence positive.
        /// </summary>
        public static string Format(int year, long sequence)
        {
            if (year < 2000 || year > 2200)
            {
                throw new InvalidOperationException("Document-number year is invalid.");
            }

            if (sequence <= 0L)
            {
                throw new InvalidOperationException("Document sequence must be positive.");
            }

            // Example: Format(2031, 57) gives "2031-00000057". D8 pads but never truncates, so a
            // sequence above 99,999,999 prints more than eight digits.
            return year.ToString("D4") + "-" + sequence.ToString("D8");
        }
    }
}
