/*
 * Records a pack's content hash together with the highest journal entry and line IDs present when
 * it was sealed.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialStatementSeal
    {
        public long Id { get; set; }
        public long PackId { get; set; }
        public string ContentSha256 { get; set; }
        public long SourceMaxJournalEntryId { get; set; }
        public long SourceMaxJournalLineId { get; set; }
    }
}
