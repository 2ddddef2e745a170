namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// One account of the chart as the desktop lists it.
    /// </summary>
    public sealed class AccountingAccountDirectoryRow
    {
        public long Id { get; set; }
        public string StableUid { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string AccountType { get; set; }
        public string NormalBalance { get; set; }
        public bool AllowManualPosting { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Lines and combos show the code and the name, as the account card's header does.
        /// </summary>
        public override string ToString()
        {
            return Code + " — " + Name;
        }
    }
}
