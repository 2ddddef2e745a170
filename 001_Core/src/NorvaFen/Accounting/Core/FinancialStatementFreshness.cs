/*
 * Tells whether a sealed pack still reflects the journal by comparing the highest entry and line
 * IDs at sealing with the current ones.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialStatementFreshness
    {
        public long PackId { get; set; }
        public long SealedMaxJournalEntryId { get; set; }
        public long CurrentMaxJournalEntryId { get; set; }
        public long SealedMaxJournalLineId { get; set; }
        public long CurrentMaxJournalLineId { get; set; }

        public bool IsFresh
        {
            get
            {
                // Both pairs must match. Any new entry or line that raises a current maximum makes
                // IsFresh false.
                return SealedMaxJournalEntryId == CurrentMaxJournalEntryId &&
                       SealedMaxJournalLineId == CurrentMaxJournalLineId;
            }
        }
    }
}
