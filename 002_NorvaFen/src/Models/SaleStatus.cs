namespace NorvaFen.Models
{
    /// <summary>The states a sale document is stored with.</summary>
    public static class SaleStatus
    {
        public const string Draft = "Draft";
        public const string Posted = "Posted";
    }
}
