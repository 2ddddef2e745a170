/*
 * Checks the document workbench policy: Draft documents may be posted or cancelled but not
 * reversed, and Posted ones may be reversed but not posted. It also checks that the original
 * posted journal entry is picked from a document that holds its reversal.
 */
using NorvaFen.Accounting.Core;
using System;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV391SelfTest {
    public static void Run() {
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.391"))throw new InvalidOperationException("Accounting document workbench checkpoint identity is missing.");
        if(!AccountingDocumentWorkbenchPolicy.CanPost("Draft")||!AccountingDocumentWorkbenchPolicy.CanCancel("Draft")
            ||AccountingDocumentWorkbenchPolicy.CanReverse("Draft"))throw new InvalidOperationException("Draft document action policy is invalid.");
        if(!AccountingDocumentWorkbenchPolicy.CanReverse("Posted")||AccountingDocumentWorkbenchPolicy.CanPost("Posted"))
            throw new InvalidOperationException("Posted document action policy is invalid.");
        // Entry 81 reverses 70 and is listed first, so a result of 70 shows the reversing entry is
        // skipped rather than the first entry being taken.
        if(AccountingDocumentWorkbenchPolicy.FindOriginalPostedJournalEntryId(new AccountingDocumentDetail{
            JournalEntries={new AccountingJournalEntryDetail{Id=81,State="Posted",ReversesEntryId=70},new AccountingJournalEntryDetail{Id=70,State="Posted"}}})!=70)
            throw new InvalidOperationException("Original journal entry selection is invalid.");
    }
}
}
