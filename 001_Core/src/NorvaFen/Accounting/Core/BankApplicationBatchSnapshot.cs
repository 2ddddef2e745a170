/*
 * Records one batch that links a bank statement line and a match decision to a state, an optional
 * accounting document, an attempt count and the last error.
 */
using System.Security.Cryptography;
namespace NorvaFen.Accounting.Core{
public sealed class BankApplicationBatchSnapshot{
public long Id{get;set;}public long OrganizationId{get;set;}public long BankStatementLineId{get;set;}public long BankMatchDecisionId{get;set;}
public string State{get;set;}public long?AccountingDocumentId{get;set;}public int AttemptCount{get;set;}public string LastError{get;set;}
}
}
