using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV120SelfTest{public static void Run(){if(AccountableReimbursementPaymentProjection.Build(1,DateTime.Today,100,Guid.NewGuid().ToString(),"CashAccount","CASH","x").DocumentType!="AccountableReimbursementPayment")throw new InvalidOperationException("Reimbursement projection failed.");}}}
