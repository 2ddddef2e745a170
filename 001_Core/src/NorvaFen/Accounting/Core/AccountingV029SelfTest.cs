using System;
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Checks that an AccountingDocumentDetail keeps its Id, and that adding one entry to
    /// JournalEntries, a collection already present after construction, gives a count of one.
    /// </summary>
    public static class AccountingV029SelfTest
    {
        public static void Run()
        {
            var document = new AccountingDocumentDetail { Id = 1, DocumentType = "RetailSale" };
            document.JournalEntries.Add(new AccountingJournalEntryDetail { Id = 2 });
            if (document.Id != 1 || document.JournalEntries.Count != 1)
            {
                throw new InvalidOperationException("Document detail model failed.");
            }
        }
    }
}
