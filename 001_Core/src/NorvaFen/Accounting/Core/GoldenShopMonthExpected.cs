/*
 * Fixed expected figures in minor units for a reference month: balanced opening, turnover and
 * closing totals, plus a closing net per account.
 */
namespace NorvaFen.Accounting.Core;

public static class GoldenShopMonthExpected
{
    public const long OpeningDebitMinor = 6000000L;
    public const long OpeningCreditMinor = 6000000L;
    public const long AugustDebitTurnoverMinor = 5170000L;
    public const long AugustCreditTurnoverMinor = 5170000L;
    public const long ClosingDebitMinor = 7850000L;
    public const long ClosingCreditMinor = 7850000L;
    public const long CustomerReceivableMinor = 50000L;
    public const long SupplierPayableMinor = 800000L;
    public const long RevenueMinor = 1050000L;
    public const long ExpenseMinor = 690000L;
    /// <summary>
    /// 1050000 − 690000 = 360000. Revenue matches REVENUE plus OTHER_INC in the map, and expense
    /// matches COGS + ACQ_FEE + OTHER_EXP.
    /// </summary>
    public const long NetResultMinor = 360000L;
    /// <summary>
    /// Nets are debit minus credit, so credit balances are negative (SUPPLIER_PAY is -800000) and
    /// all entries sum to zero. Each call returns a new dictionary.
    /// </summary>
    public static System.Collections.Generic.IDictionary<string, long> ClosingNetByAccount()
    {
        return new System.Collections.Generic.Dictionary<string, long>
        {
            { "CASH", 870000L }, { "BANK", 2340000L }, { "ACQ_REC", 0L }, { "INVENTORY", 3900000L },
            { "CUSTOMER_REC", CustomerReceivableMinor }, { "SUPPLIER_PAY", -SupplierPayableMinor }, { "REVENUE", -1000000L },
            { "COGS", 600000L }, { "ACQ_FEE", 10000L }, { "OTHER_EXP", 80000L }, { "OTHER_INC", -50000L },
            { "EQUITY", -6000000L }
        };
    }
}
