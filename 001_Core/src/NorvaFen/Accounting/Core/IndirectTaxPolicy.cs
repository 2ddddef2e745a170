/*
 * Normalizers that treat null as empty and trim the input. Each returns the cleaned value or
 * throws InvalidOperationException.
 */
namespace NorvaFen.Accounting.Core;

public static class IndirectTaxDirections
{
    public const string Input = "Input";
    public const string Output = "Output";
    public static string Demand(string x)
    {
        string v = (x ?? "").Trim();
        // The comparison is case-sensitive after trimming: " Input " passes, but "input" throws.
        if (v != Input && v != Output) { throw new System.InvalidOperationException("Indirect-tax direction must be Input or Output."); }
        return v;
    }
}

public static class IndirectTaxAmountModes
{
    public const string Exclusive = "Exclusive";
    public const string Inclusive = "Inclusive";
    public static string Demand(string x)
    {
        string v = (x ?? "").Trim();
        if (v != Exclusive && v != Inclusive) { throw new System.InvalidOperationException("Indirect-tax amount mode is invalid."); }
        return v;
    }
}

public static class IndirectTaxPolicy
{
    /// <summary>
    /// "   " trims to length 0 and throws, while a 40-character code passes.
    /// </summary>
    public static string Code(string x)
    {
        string v = (x ?? "").Trim();
        if (v.Length == 0 || v.Length > 40) { throw new System.InvalidOperationException("Indirect-tax code is required and <=40 chars."); }
        return v;
    }
    public static string Currency(string x)
    {
        string v = (x ?? "").Trim().ToUpperInvariant();
        // Only the length is checked after upper-casing, so "usd" becomes "USD".
        if (v.Length != 3) { throw new System.InvalidOperationException("Indirect-tax currency must be 3 letters."); }
        return v;
    }
}
