/*
 * Describes an account offered for opening-balance entry, including its normal balance and any
 * dimension type it requires.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class OpeningBalanceAccountOption
    {
        public long AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
        public string NormalBalance { get; set; }
        public string RequiredDimensionTypeCode { get; set; }
        /// <summary>
        /// Joins code and name with an em dash; a null part contributes nothing.
        /// </summary>
        public string DisplayName { get { return AccountCode + " — " + AccountName; } }
    }
}
