/*
 * Pairs the watermarks recorded for a run with the current ones for documents, journals and
 * journal lines, alongside an IsFresh flag.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class MonthEndFreshnessSnapshot
    {
        public long RunId{get;set;} public bool IsFresh{get;set;}
        public long SourceDocumentWatermark{get;set;} public long CurrentDocumentWatermark{get;set;}
        public long SourceJournalWatermark{get;set;} public long CurrentJournalWatermark{get;set;}
        public long SourceJournalLineWatermark{get;set;} public long CurrentJournalLineWatermark{get;set;}
    }
}
