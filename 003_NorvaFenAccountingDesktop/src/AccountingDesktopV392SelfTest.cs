/*
 * Checks the factory for manually entered documents and the rules around them. A balanced manual
 * operation is built and an unbalanced one is rejected, and other-income and cash-bank transfer
 * documents must get the expected shape. Only manual Draft documents may be edited. An Asset
 * account is kept out of plain manual operations while an Expense account is allowed.
 */
using NorvaFen.Accounting.Core;
using System;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV392SelfTest {
    public static void Run() {
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.392"))throw new InvalidOperationException("Typed manual-document checkpoint identity is missing.");
        var date=new DateTime(2026,8,28);
        // Amounts are in minor units; 12345 debit on account 10 against 12345 credit on account 20
        // balances, and TotalMinor must equal that 12345.
        var manual=ManualAccountingDocumentFactory.ManualOperation(1,date,"UAH","test",new[]{
            new AccountingDirectPostingLineDraft{AccountId=10,DebitMinor=12345},new AccountingDirectPostingLineDraft{AccountId=20,CreditMinor=12345}});
        if(manual.DocumentType!="ManualOperation"||manual.TotalMinor!=12345||manual.DirectLines.Count!=2)throw new InvalidOperationException("Manual-operation factory failed.");
        // Debit 100 against credit 99 is off by one minor unit and must raise
        // InvalidOperationException.
        var rejectedUnbalanced=false;try{ManualAccountingDocumentFactory.ManualOperation(1,date,"UAH",null,new[]{
            new AccountingDirectPostingLineDraft{AccountId=10,DebitMinor=100},new AccountingDirectPostingLineDraft{AccountId=20,CreditMinor=99}});}
        catch(InvalidOperationException){rejectedUnbalanced=true;}
        if(!rejectedUnbalanced)throw new InvalidOperationException("Unbalanced manual operation was accepted.");
        // The check expects the true flag with kind "Cash" to give an OtherIncome document whose
        // single payment uses the CashAccount dimension.
        var other=ManualAccountingDocumentFactory.OtherResult(1,date,true,5000,"Cash","CASH","UAH",null,"income");
        if(other.DocumentType!="OtherIncome"||other.Payments.Count!=1||other.Payments[0].DimensionTypeCode!="CashAccount")
            throw new InvalidOperationException("Other-income factory failed.");
        // A transfer of 7000 from Cash C1 to Bank B1 must come out as exactly two components.
        var transfer=ManualAccountingDocumentFactory.Transfer(1,date,7000,"Cash","C1","Bank","B1","UAH","transfer");
        if(transfer.DocumentType!="CashBankTransfer"||transfer.Components.Count!=2)throw new InvalidOperationException("Money-transfer factory failed.");
        // Only Manual-source Draft documents are editable; posted documents and imported NorvaFen
        // documents are not.
        if(!AccountingDocumentWorkbenchPolicy.CanEdit("Draft","Manual","ManualOperation")||AccountingDocumentWorkbenchPolicy.CanEdit("Posted","Manual","ManualOperation")
            ||AccountingDocumentWorkbenchPolicy.CanEdit("Draft","NorvaFen","ManualOperation"))
            throw new InvalidOperationException("Manual Draft edit policy failed.");
        // Both accounts are active and allow manual posting, so account type alone separates them:
        // Expense passes and Asset is refused.
        if(!AccountingDocumentWorkbenchPolicy.CanUseInPlainManualOperation(new AccountingAccountDirectoryRow{AccountType="Expense",IsActive=true,AllowManualPosting=true}))
            throw new InvalidOperationException("Safe plain-manual account policy failed.");
        if(AccountingDocumentWorkbenchPolicy.CanUseInPlainManualOperation(new AccountingAccountDirectoryRow{AccountType="Asset",IsActive=true,AllowManualPosting=true}))
            throw new InvalidOperationException("Subledger-prone account was allowed in plain manual operation.");
    }
}
}
