/*
 * Carries the document id, movement count, signed totals and projection hash recorded by one
 * inventory write.
 */
namespace NorvaFen.Accounting.Data
{
  public sealed class InventoryRegisterWriteResult
  {
    public long AccountingDocumentId { get; set; }
    public int MovementCount { get; set; }
    public long SignedQuantityMicrounits { get; set; }
    public long SignedCostMinor { get; set; }
    public string ProjectionSha256 { get; set; }
  }
}
