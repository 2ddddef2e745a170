/*
 * Unvalidated input for an indirect tax code. IndirectTaxPolicy and IndirectTaxDirections hold the
 * normalization rules for its fields.
 */
namespace NorvaFen.Accounting.Core;

public sealed class IndirectTaxCodeDraft
{
    public long OrganizationId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Direction { get; set; }
    public string CurrencyCode { get; set; }
}
