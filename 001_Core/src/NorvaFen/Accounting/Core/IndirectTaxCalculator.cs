/*
 * Splits an amount into base, tax and gross at a rate in basis points (10000 = 100%), using
 * integer arithmetic with half-up rounding.
 */
namespace NorvaFen.Accounting.Core;

public sealed class IndirectTaxCalculation
{
    public long BaseMinor { get; set; }
    public long GrossMinor { get; set; }
    public long TaxMinor { get; set; }
}

public static class IndirectTaxCalculator
{
    static long RoundHalfUp(long num, long den)
    {
        if (num < 0 || den <= 0)
        {
            throw new System.InvalidOperationException("Indirect-tax calculator requires nonnegative numerator and positive denominator.");
        }
        // Adds half the denominator before integer division, so 25/10 becomes (25 + 5) / 10 = 3.
        // Inputs must be nonnegative, which rules out a negative sum.
        return checked(num + den / 2L) / den;
    }
    public static IndirectTaxCalculation Calculate(long amountMinor, int rateBps, string mode)
    {
        if (amountMinor < 0 || rateBps < 0 || rateBps > 10000)
        {
            throw new System.InvalidOperationException("Indirect-tax calculation input is invalid.");
        }
        mode = IndirectTaxAmountModes.Demand(mode);
        // In Exclusive mode the amount is the base. 10000 at 2000 bps gives tax 2000 and gross
        // 12000.
        if (mode == IndirectTaxAmountModes.Exclusive)
        {
            long tax = RoundHalfUp(checked(amountMinor * rateBps), 10000);
            return new IndirectTaxCalculation { BaseMinor = amountMinor, TaxMinor = tax, GrossMinor = checked(amountMinor + tax) };
        }
        // In Inclusive mode the amount is the gross, and tax = amount × rate / (10000 + rate).
        // 12000 at 2000 bps gives 24000000 / 12000 = 2000 and base 10000.
        long taxAmount = rateBps == 0 ? 0L : RoundHalfUp(checked(amountMinor * rateBps), 10000 + rateBps);
        return new IndirectTaxCalculation { BaseMinor = checked(amountMinor - taxAmount), TaxMinor = taxAmount, GrossMinor = amountMinor };
    }
}
