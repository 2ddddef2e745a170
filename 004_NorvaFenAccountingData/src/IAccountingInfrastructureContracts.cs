/*
 * Declares the data-layer contracts that the accounting services use: a connection source,
 * repositories for documents, ledger entries, periods and source events, and resolvers for
 * analytic dimensions and account roles. Only signatures appear here, and implementations reach
 * callers through their constructors.
 */
using System; 
using Microsoft.Data.Sqlite; 
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

/// <summary>
/// The snapshot service wraps each Open result in a using block and starts its transaction on it,
/// so whoever calls Open owns and disposes the returned connection.
/// </summary>
public interface IAccountingConnectionFactory
{
    SqliteConnection Open();
}

public interface IAccountingDocumentRepository
{
    AccountingDocumentSnapshot CreateDraft(AccountingDocumentDraft draft, long? userId, DateTime utcNow);
    AccountingDocumentSnapshot Get(long documentId);
    AccountingDocumentSnapshot UpdateManualDraft(long documentId, AccountingDocumentDraft draft, long? userId, string reason, DateTime utcNow);
    void CancelDraft(long documentId, long? userId, string reason, DateTime utcNow);
}

public interface IAccountingLedgerRepository
{
    long CreateDraftEntry(JournalEntryDraft draft, DateTime utcNow);
    void MarkPosted(long journalEntryId, DateTime utcNow);
    long CreateExactReversal(long postedJournalEntryId, DateTime utcNow);
    bool HasPostedEntryForDocument(long accountingDocumentId);
}

public interface IAccountingPeriodRepository
{
    /// <summary>
    /// The period state comes back as a string rather than a typed value, so callers must compare
    /// it as text.
    /// </summary>
    string GetPeriodState(long organizationId, DateTime accountingDateLocal);
    void EnsureOpenPeriod(long organizationId, int year, int month);
    void BeginClosing(long organizationId, int year, int month);
    void MarkClosed(long organizationId, int year, int month, long? userId, DateTime utcNow);
    void Reopen(long organizationId, int year, int month, long? userId, string reason, DateTime utcNow);
}

public interface ISourceEventRepository
{
    bool IsAlreadyApplied(long connectionId, Guid eventId);
    void MarkNeedsReview(long inboxId, string reason, DateTime utcNow);
}

public interface IAnalyticDimensionResolver
{
    ResolvedAnalyticDimension Resolve(string dimensionTypeCode, string dimensionValueStableUid);
}

public interface IAccountRoleResolver
{
    AccountRoleResolution Resolve(long organizationId, string roleCode, DateTime accountingDateLocal);
}
