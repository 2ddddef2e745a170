/*
 * Splits a debit and credit pair into one non-negative net side: 150 and 100 give debit 50 and
 * credit 0. Checked arithmetic throws OverflowException on overflow.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingSignedBalancePolicy
    {
        public static void SplitDebitCreditNet(
            long debitMinor,
            long creditMinor,
            out long debitNetMinor,
            out long creditNetMinor)
        {
            long signedNet = checked(debitMinor - creditMinor);
            debitNetMinor = signedNet > 0L ? signedNet : 0L;
            creditNetMinor = signedNet < 0L
                ? checked(-signedNet)
                : 0L;
        }
    }
}
