/*
 * Groups string constants used as identifiers in accounting code: provision document types,
 * provision kinds and measurement methods, release-candidate states, and stocktake adjustment
 * batch states and document types. Because they are const, each value is copied into calling
 * assemblies at compile time, so changing one means rebuilding every assembly that uses it.
 */
namespace NorvaFen.Accounting.Core;

/// <summary>
/// Several constant names are shorter than their values; for example, AllowanceIncrease holds
/// ReceivableAllowanceIncrease. Match on the constant rather than on a string built from its name.
/// </summary>
public static class ProvisionDocumentTypes
{
    public const string ExpenseIncrease = "ExpenseProvisionIncrease";
    public const string ExpenseRelease = "ExpenseProvisionRelease";
    public const string AllowanceIncrease = "ReceivableAllowanceIncrease";
    public const string AllowanceRelease = "ReceivableAllowanceRelease";
    public const string ExpenseUse = "ExpenseProvisionUse";
    public const string AllowanceWriteOff = "ReceivableAllowanceWriteOff";
    public const string ExpenseOpening = "ExpenseProvisionOpeningBalance";
    public const string AllowanceOpening = "ReceivableAllowanceOpeningBalance";
}

public static class ProvisionKinds
{
    public const string ExpenseProvision = "ExpenseProvision";
    public const string ReceivableAllowance = "ReceivableAllowance";
}

public static class ProvisionMeasurementMethods
{
    public const string ManualTarget = "ManualTarget";
    public const string AgingPercent = "AgingPercent";
}

public static class ReleaseCandidateStates
{
    public const string Draft = "Draft";
    public const string Sealed = "Sealed";
    public const string Superseded = "Superseded";
}

public static class StocktakeAdjustmentBatchStates
{
    public const string Creating = "Creating";
    public const string Prepared = "Prepared";
    public const string PartiallyPosted = "PartiallyPosted";
    public const string Applied = "Applied";
    public const string NeedsReview = "NeedsReview";
    public const string Cancelled = "Cancelled";
}

/// <summary>
/// Both values carry a Stocktake prefix that the constant names leave out.
/// </summary>
public static class StocktakeAdjustmentDocumentTypes
{
    public const string Shortage = "StocktakeShortage";
    public const string Surplus = "StocktakeSurplus";
}
